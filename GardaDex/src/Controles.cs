/*
 * Three self-drawn input controls built from Avalonia primitives, each taking a theme object for
 * colours and fonts. The checkbox keeps its state in a field and repaints its box and tick through
 * the Cochee setter. A left-button release or the Space key flips the checkbox and raises Change
 * with the new value. The link and the window button raise a parameterless Clic on a left-button
 * release, the link also on Enter or Space. Both swap their hover look on pointer enter and exit.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GardaDex;

// ── Case à cocher personnalisée ─────────────────────────────────────────

/// <summary>Case à cocher dessinée (boîte arrondie et coche en trait) suivie de son libellé.</summary>
public sealed class CaseNm : StackPanel
{
    /// <summary>
    /// Kept after construction because the Cochee setter reads its colours every time the state is
    /// repainted.
    /// </summary>
    private readonly CharteNm _t;
    private readonly Border _boite;
    private readonly Path _coche;
    private bool _cochee;
    public event Action<bool>? Change;

    public CaseNm(CharteNm t, string texte, bool cochee, double taille = 13)
    {
        _t = t;
        Orientation = Orientation.Horizontal;
        Spacing = 10;
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        IsTabStop = true;
        Background = Brushes.Transparent; // toute la ligne est cliquable, pas seulement la petite boîte

        // The tick's coordinates fit an 18 by 18 frame, but the box's 1.5 border leaves 18 − 2 ×
        // 1.5 = 15 inside, so the −1.5 margin widens the path back to 18 and lines it up with the
        // box's outer edge.
        _coche = new Path
        {
            Data = Geometry.Parse("M4.6 9.3 L7.6 12.3 L13.4 6.1"),
            Width = 18,
            Height = 18,
            Margin = new Thickness(-1.5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stroke = new SolidColorBrush(t.SurP),
            StrokeThickness = 2.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        _boite = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1.5),
            Child = _coche,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Children.Add(_boite);
        var lb = t.Texte(texte, taille, FontWeight.Medium, t.Fonce);
        lb.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(lb);
        // Assigned through the property, not the field, so the initial colours and tick visibility
        // match the starting state.
        Cochee = cochee;

        // IsEffectivelyEnabled is also false under a disabled ancestor, and checking the button
        // that began the press keeps right-clicks from toggling.
        PointerReleased += (_, e) => { if (IsEffectivelyEnabled && e.InitialPressMouseButton == MouseButton.Left) Basculer(); };
        // Marking Space handled stops ancestors from also acting on the same key press.
        KeyDown += (_, e) => { if (IsEffectivelyEnabled && e.Key == Key.Space) { e.Handled = true; Basculer(); } };
        PropertyChanged += (_, e) =>
        {
            // Dimming follows only this control's own IsEnabled, so a disabled ancestor blocks
            // input but leaves the opacity at 1.
            if (e.Property == InputElement.IsEnabledProperty) Opacity = IsEnabled ? 1 : 0.5;
        };
    }

    public bool Cochee
    {
        get => _cochee;
        set
        {
            // The setter raises no Change, so assignments from code are silent and only Basculer
            // notifies listeners.
            _cochee = value;
            _boite.Background = value ? new SolidColorBrush(_t.P) : CharteNm.B(Colors.White, 0.9);
            _boite.BorderBrush = value ? new SolidColorBrush(_t.P) : CharteNm.B(_t.Meta, 0.45);
            _coche.IsVisible = value;
        }
    }

    private void Basculer()
    {
        // Listeners get the state after the flip, so going from unchecked to checked invokes
        // Change(true).
        Cochee = !Cochee;
        Change?.Invoke(Cochee);
    }
}

/// <summary>Lien discret, souligné au survol.</summary>
public sealed class LienNm : TextBlock
{
    public event Action? Clic;

    public LienNm(CharteNm t, string texte, double taille = 13)
    {
        Text = texte;
        FontFamily = CharteNm.Famille;
        FontSize = taille;
        FontWeight = FontWeight.SemiBold;
        Foreground = new SolidColorBrush(t.Slogan);
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        IsTabStop = true;
        PointerEntered += (_, _) => TextDecorations = Avalonia.Media.TextDecorations.Underline;
        PointerExited += (_, _) => TextDecorations = null;
        PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) Clic?.Invoke(); };
        // Handling the key keeps Enter or Space from also reaching ancestors once the link has
        // acted on it.
        KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { e.Handled = true; Clic?.Invoke(); } };
    }
}

/// <summary>Petit bouton carré de fenêtre : une icône dessinée en contour, un fond léger au survol.</summary>
public sealed class BoutonFenetre : Border
{
    public event Action? Clic;

    public BoutonFenetre(CharteNm t, string geometrie, string infobulle)
    {
        Width = 28;
        Height = 28;
        CornerRadius = new CornerRadius(6);
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(this, infobulle);
        var p = new Path
        {
            Data = Geometry.Parse(geometrie),
            Stroke = CharteNm.B(t.Fonce, 0.72),
            StrokeThickness = 1.4,
            StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Child = p;
        PointerEntered += (_, _) => Background = CharteNm.B(t.Fonce, 0.08);
        PointerExited += (_, _) => Background = Brushes.Transparent;
        PointerPressed += (_, e) => e.Handled = true; // ne pas glisser la fenêtre depuis un bouton
        // The press was already marked handled above, but the release is still raised on this
        // control, so the click still fires.
        PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) Clic?.Invoke(); };
    }
}
