/*
 * A clickable control built on Border that raises Clic on a left-button release inside its bounds,
 * or on Enter or Space while focused, in both cases only when effectively enabled. Peindre applies
 * every visual state: hover, keyboard focus and enabled. The constructor wires it to pointer,
 * focus and IsEnabled changes and calls it once at the end. Colours come from the CharteNm
 * instance passed in, which the button keeps and reads on each repaint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace GardaDex;

// Bouton sur Border (pas sur Button) : rien d'autre que Peindre ne le peint.
// Principal = couleur d'action pleine, secondaire = contour seul.
public sealed class BoutonNm : Border
{
    private readonly CharteNm _t;
    private readonly bool _principal;
    private readonly TextBlock _texte;
    /// <summary>
    /// Set only by pointer enter and exit; read only by Peindre.
    /// </summary>
    private bool _survol;

    public BoutonNm(CharteNm t, string texte, bool principal = true, double hauteur = 40)
    {
        _t = t;
        _principal = principal;
        Height = hauteur;
        MinWidth = principal ? 132 : 96;
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(principal ? 24 : 18, 0);
        Cursor = new Cursor(StandardCursorType.Hand);
        // Navigation au clavier : Tab donne le focus (anneau de la couleur principale, cf. Peindre) et Entrée
        // ou Espace déclenche l'action — indispensable pour utiliser l'écran sans souris (accessibilité).
        Focusable = true;
        IsTabStop = true;
        _texte = new TextBlock { Text = texte, FontFamily = CharteNm.Famille, FontSize = 14, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        Child = _texte;
        // The event argument is unused; only the enter or exit flag matters.
        void Survoler(bool on, PointerEventArgs? _)
        {
            _survol = on;
            Peindre();
        }
        PointerEntered += (_, e) => Survoler(true, e);
        PointerExited += (_, e) => Survoler(false, e);
        PointerReleased += (_, e) =>
        {
            // The release position is relative to this control and checked against a rectangle at
            // (0,0) of the control's size, so pressing and then dragging off the button before
            // release does not click.
            if (!IsEffectivelyEnabled || e.InitialPressMouseButton != MouseButton.Left) return;
            var pos = e.GetPosition(this);
            if (new Rect(Bounds.Size).Contains(pos)) Clic?.Invoke();
        };
        KeyDown += (_, e) =>
        {
            // Marking the key handled stops Enter or Space from also reaching parent handlers.
            if (IsEffectivelyEnabled && (e.Key == Key.Enter || e.Key == Key.Space)) { e.Handled = true; Clic?.Invoke(); }
        };
        GotFocus += (_, _) => Peindre();
        LostFocus += (_, _) => Peindre();
        PropertyChanged += (_, e) => { if (e.Property == InputElement.IsEnabledProperty) Peindre(); };
        Peindre();
    }

    public event System.Action? Clic;

    /// <summary>
    /// Write-only; changing the label does not repaint, because colours do not depend on the text.
    /// </summary>
    public string Texte { set => _texte.Text = value; }

    private void Peindre()
    {
        if (_principal)
        {
            var c = _t.P;
            // On hover each channel is scaled to 90% and truncated: R 200 gives 180, and 0 stays
            // 0.
            var fond = _survol ? Color.FromRgb((byte)(c.R * .9), (byte)(c.G * .9), (byte)(c.B * .9)) : c;
            Background = new SolidColorBrush(fond);
            // Couleur d'action pleine, sans contour, avec une ombre douce.
            BorderThickness = new Thickness(0);
            _texte.Foreground = new SolidColorBrush(_t.SurP);
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 8, Blur = 20,
                Color = CharteNm.Alpha(_t.P, _survol ? .34 : .26) });
        }
        else
        {
            // Hover raises the values passed for the background from 0.78 to 0.96 and for the
            // border from .34 to .55.
            Background = CharteNm.B(Colors.White, _survol ? 0.96 : 0.78);
            BorderBrush = CharteNm.B(_t.P, _survol ? .55 : .34);
            BorderThickness = new Thickness(1);
            _texte.Foreground = new SolidColorBrush(_t.Slogan);
            BoxShadow = default;
        }
        // Focus clavier : anneau de la couleur principale autour du bouton.
        if (IsFocused && IsKeyboardFocusWithin)
            BoxShadow = new BoxShadows(new BoxShadow { Spread = 3, Color = CharteNm.Alpha(_t.P, 0.35) });
        // Aucune action disponible (p. ex. Terminer tant que l'installation tourne encore) : bouton atténué
        // qui ignore le clic.
        Opacity = IsEnabled ? 1 : 0.45;
    }
}
