/*
 * Drives a fixed 760×460 borderless window through install or uninstall: startup analysis on a
 * worker task, then a series of pages that each clear and refill one shared content canvas through
 * Page and register their Enter and Escape actions. Engine calls from Installateur and
 * Desinstallateur run under Task.Run, and their progress, results and errors are posted back to
 * the UI thread through the Dispatcher. The _occupe and _verification flags block closing and
 * re-entry while work is in progress, and _code holds the exit code that Quitter hands to
 * Shutdown. Elevation relaunches the process with "--reprendre" and closes this instance once the
 * new one signals that it is ready. A capture mode walks through the pages with sample data and
 * saves a PNG of each.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GardaDex.Moteur;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GardaDex;

/// <summary>
/// Fenêtre unique sans décoration système (Designs/installeur.svg) : le visuel des écrans est
/// composé en C#/Avalonia pour rester net à toute échelle de Windows. Les textes, contrôles et formes
/// sont placés (Canvas) au pixel.
/// Le moteur (Installateur, Desinstallateur) tourne hors du thread d'interface via <see cref="Task.Run"/>.
/// </summary>
public sealed class FenetreInstalleur : Window
{
    /// <summary>
    /// Status colours: green for success pages, orange for warnings (downgrade, running
    /// application) and red for failures, refused elevation and a rejected folder field.
    /// </summary>
    private static readonly Color Vert = Color.Parse("#22c55e");
    private static readonly Color Orange = Color.Parse("#f59e0b");
    private static readonly Color Rouge = Color.Parse("#ef4444");

    private readonly Contexte _ctx;
    private readonly ConfigProduit _cfg;
    private readonly CharteNm _t;
    private readonly IClassicDesktopStyleApplicationLifetime? _vie;
    /// <summary>
    /// _racine holds every layer. _entete is the logo, title and slogan layer that each page shows
    /// or hides. _zone is the layer Page clears and each page refills with its own controls.
    /// </summary>
    private readonly Canvas _racine, _entete, _zone;
    private readonly TextBlock _metaG, _metaD, _etape, _pied;
    /// <summary>
    /// _rail is the 652-px track, _barre is its width-animated fill, and _pastille is the status
    /// dot shown beside the right-hand meta text.
    /// </summary>
    private readonly Border _rail, _barre, _pastille;
    private readonly StackPanel _metaDroite;
    private readonly BoutonFenetre _fermer;
    private readonly Bitmap _logo;
    /// <summary>
    /// The engine objects stay null until Demarrer or Captures creates them. Pages dereference them
    /// with !, so a page may only be shown after the matching object exists.
    /// </summary>
    private Installateur? _inst;
    private Analyse? _analyse;
    private Desinstallateur? _desinst;
    private Installee? _installee;
    /// <summary>
    /// Shared options from the command line. Check boxes write to them immediately, and the same
    /// object later goes to the engine and to ArgumentsRelance, so choices are carried into an
    /// elevated relaunch.
    /// </summary>
    private readonly OptionsInstallation _opt;
    /// <summary>
    /// _occupe is true while the engine runs, and it blocks Quitter, Escape (but for a page's cancel
    /// action) and every Closing request. _dossierParDefaut stays true until the folder text
    /// changes, and it is passed to ChangerPortee.
    /// </summary>
    private bool _occupe, _dossierParDefaut = true;
    /// <summary>
    /// Exit code passed to Shutdown. It is set to 0 on success pages and to the engine's failure
    /// code, or 1, on error pages.
    /// </summary>
    private int _code;
    /// <summary>
    /// Enter and Escape handlers of the current page. Page resets both to null. Bouton fills the
    /// Enter handler with the first principal button, and a page may override either one
    /// afterwards.
    /// </summary>
    private Action? _actionPrincipale, _actionAnnuler;
    /// <summary>
    /// _verification stops the pre-install and pre-uninstall checks from running twice while they
    /// await. _fermetureAnnulee records that the user cancelled a close prompt raised by the
    /// engine, so the resulting failure with code 4 leads back to the welcome page.
    /// </summary>
    private bool _verification, _fermetureAnnulee;
    private string _libelleProgression = "";

    /// <summary>
    /// Builds the static layers once, in z-order: background, signature, header, content zone, meta
    /// row, progress rail, step text, footer and window buttons. Each layer is 760×460 or
    /// positioned on the root Canvas, so all coordinates below share one pixel space.
    /// </summary>
    public FenetreInstalleur(Contexte ctx, IClassicDesktopStyleApplicationLifetime? vie)
    {
        _ctx = ctx;
        _cfg = ctx.Config;
        _vie = vie;
        _t = new CharteNm(_cfg.Couleurs);
        _opt = ctx.Args.Options;
        // The title is chosen by mode and localised through Textes.T, with the product name
        // substituted for {0}.
        Title = ctx.Desinstallation ? Textes.T("fenêtre\u0004Désinstallation de {0}", _cfg.Nom) : Textes.T("Installation de {0}", _cfg.Nom);
        Width = 760;
        Height = 460;
        CanResize = false;
        // With no system chrome, the minimise and close buttons and window dragging are provided
        // by the controls added further down.
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(_t.Fond);
        FontFamily = CharteNm.Famille;
        // The icon is optional. The logo and background bytes are decoded unconditionally, so
        // ctx.Logo and ctx.Fond must hold valid image data.
        if (ctx.Icone is not null)
            Icon = new WindowIcon(new MemoryStream(ctx.Icone));
        _logo = new Bitmap(new MemoryStream(ctx.Logo));

        _racine = new() { Width = 760, Height = 460, ClipToBounds = true, Background = new SolidColorBrush(_t.Fond) };
        Content = _racine;

        // The background is stretched to exactly the window size with high-quality interpolation,
        // so it stays sharp at any scaling.
        var fond = new Avalonia.Controls.Image { Source = new Bitmap(new MemoryStream(ctx.Fond)), Width = 760, Height = 460, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapInterpolationMode(fond, BitmapInterpolationMode.HighQuality);
        _racine.Children.Add(fond);
        _racine.Children.Add(Signature(_t));

        _entete = new() { Width = 760, Height = 460 };
        var vignette = new Avalonia.Controls.Image { Source = _logo, Width = 92, Height = 92 };
        RenderOptions.SetBitmapInterpolationMode(vignette, BitmapInterpolationMode.HighQuality);
        // Header logo shadow: 14 px down, blur 26, primary colour at 35 % alpha, recomputed for
        // the display scaling by Ombre.
        Ombre(vignette, 14, 26, CharteNm.Alpha(_t.P, 0.35));
        _entete.Children.Add(CharteNm.Pos(vignette, 54, 64));
        _entete.Children.Add(CharteNm.Pos(Titre(46), 54, 182));
        // The slogan is upper-cased with French culture rules whatever the current UI culture,
        // then spaced out by 2.86 px per letter.
        var slogan = _t.Texte(ctx.Slogan.ToUpper(CultureInfo.GetCultureInfo("fr-FR")), 13, FontWeight.SemiBold, _t.Slogan);
        slogan.LetterSpacing = 2.86;
        _entete.Children.Add(CharteNm.Pos(slogan, 54, 242));
        _racine.Children.Add(_entete);

        _zone = new() { Width = 760, Height = 460 };
        _racine.Children.Add(_zone);

        // Rail de progression + méta + contrôles
        _metaG = _t.Texte("", 13, FontWeight.Normal, _t.Meta);
        // Meta row at y = 370. The left text sits at x = 54, and the dot-plus-text group is
        // anchored 54 px from the right edge.
        _racine.Children.Add(CharteNm.Pos(_metaG, 54, 370));
        _pastille = new() { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };
        _metaD = _t.Texte("", 13, FontWeight.Normal, _t.Meta);
        _metaDroite = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _metaDroite.Children.Add(_pastille);
        _metaDroite.Children.Add(_metaD);
        _racine.Children.Add(CharteNm.Pos(_metaDroite, droite: 54, haut: 370));

        // The rail is 652 px wide, which is 760 minus a 54-px margin on each side. Barre scales
        // fractions against the same 652.
        _rail = new() { Width = 652, Height = 4, CornerRadius = new CornerRadius(2), Background = CharteNm.B(_t.Ombre, 0.12), ClipToBounds = true };
        // The fill starts at width 0 and animates every width change over 500 ms with sine easing,
        // so progress updates glide instead of jumping.
        _barre = new() { Height = 4, Width = 0, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left,
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(_t.P, 0), new GradientStop(_t.FinBarre, 1) } },
            Transitions = new Transitions { new DoubleTransition { Property = WidthProperty, Duration = TimeSpan.FromMilliseconds(500), Easing = new SineEaseInOut() } }
        };
        _rail.Child = _barre;
        _racine.Children.Add(CharteNm.Pos(_rail, 54, 400));

        _etape = _t.Texte("", 12, FontWeight.Normal, _t.Etape);
        // The step text is capped at 330 px with an ellipsis so it cannot run into the
        // right-anchored footer on the same line.
        _etape.MaxWidth = 330;
        _etape.TextTrimming = TextTrimming.CharacterEllipsis;
        _racine.Children.Add(CharteNm.Pos(_etape, 54, 415));
        _pied = _t.Texte(Textes.Copyright, 11.5, FontWeight.Normal, _t.Pied, 0.85);
        _racine.Children.Add(CharteNm.Pos(_pied, null, 416, 54));

        // The minimise and close buttons sit 48 px and 16 px from the right edge. Close goes
        // through Quitter, so it does nothing while _occupe is set.
        var mini = new BoutonFenetre(_t, "M0 5 L10 5", Textes.T("Réduire"));
        mini.Clic += () => WindowState = WindowState.Minimized;
        _fermer = new BoutonFenetre(_t, "M0 0 L10 10 M10 0 L0 10", Textes.T("Fermer"));
        _fermer.Clic += Quitter;
        _racine.Children.Add(CharteNm.Pos(mini, null, 14, 48));
        _racine.Children.Add(CharteNm.Pos(_fermer, null, 14, 16));

        // Interactions
        _racine.PointerPressed += (_, e) =>
        {
            // A drag starts only when a left press lands directly on a Canvas or an Image
            // (background, logo). Buttons, check boxes and text boxes keep their own clicks.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.Source is Canvas or Avalonia.Controls.Image) BeginMoveDrag(e);
        };
        KeyDown += (_, e) =>
        {
            // Ignore keys already consumed by a focused control.
            if (e.Handled) return;
            // Escape runs the page's cancel action, or Quitter when the page set none. While busy
            // it runs only a cancel action, which the engine's closing page sets. Enter runs the
            // main action only when focus is not on a button, text box or link, since those handle
            // Enter themselves.
            if (e.Key == Key.Escape && (!_occupe || _actionAnnuler is not null)) { e.Handled = true; (_actionAnnuler ?? Quitter)(); }
            else if (e.Key == Key.Enter && _actionPrincipale is not null
                     && FocusManager?.GetFocusedElement() is not (BoutonNm or TextBox or LienNm))
            { e.Handled = true; _actionPrincipale(); }
        };
        // Cancel every close request, including system ones, while the engine is working.
        Closing += (_, e) => { if (_occupe) e.Cancel = true; };

        // Au premier affichage : démonstration des captures, ou démarrage du moteur.
        Opened += async (_, _) =>
        {
            // With a captures folder, the window only runs the screenshot tour and never starts
            // the real engine.
            if (ctx.Args.Captures is not null) await Captures(ctx.Args.Captures);
            else
            {
                // Relancé sous les droits d'administrateur : signale à l'instance d'origine que la fenêtre est prête.
                if (ctx.Args.Reprendre) InstanceUnique.SignalerPret(_cfg.Id);
                Demarrer();
            }
        };
    }

    /// <summary>
    /// Sets a DropShadowEffect scaled to the current RenderScaling. It is recomputed when the
    /// scaling changes and once the window opens, because the scaling known before opening can
    /// differ. Example: blur 26 at scale 1 gives d = 39 and BlurRadius ≈ (39 − 0.5) / 0.57735 ≈
    /// 66.7. At scale 2, d = 78, BlurRadius ≈ 134.2 and the offset becomes 28.
    /// </summary>
    private void Ombre(Avalonia.Controls.Image img, double dy, double flou, Color c)
    {
        void Appliquer()
        {
            // Flou gaussien équivalent (σ = rayon×1,5) dans l'espace image agrandi, mis à l'échelle d'affichage.
            var s = RenderScaling;
            var d = 3 * flou / 2 * s;
            img.Effect = new DropShadowEffect { OffsetX = 0, OffsetY = dy * s, BlurRadius = Math.Max(0, (d - 0.5) / 0.57735), Color = c };
        }
        Appliquer();
        EventHandler maj = (_, _) => Appliquer();
        ScalingChanged += maj;
        Opened += maj;
        // An image of a page goes with the page, and its handlers with it.
        img.DetachedFromVisualTree += (_, _) => { ScalingChanged -= maj; Opened -= maj; };
    }

    /// <summary>
    /// Static and parameterised by theme so it can be built without a window instance. It places
    /// the vector brand mark at (54, 22) and gives it an accessible name for screen readers.
    /// </summary>
    public static Control Signature(CharteNm t)
    {
        var marque = new MarqueNm { Width = 77.45, Height = 16, Encre = CharteNm.B(t.Fonce, 0.82) };
        AutomationProperties.SetName(marque, "PelsaVel");
        return CharteNm.Pos(marque, 54, 22);
    }

    /// <summary>
    /// Builds the title from two coloured runs: "NM" in the title colour and NomSansNm in the dark
    /// colour. NmALaFin swaps their order and moves the separating space. Letter spacing is −3 % of
    /// the size, so 46 gives −1.38.
    /// </summary>
    private TextBlock Titre(double taille)
        => new() { FontFamily = CharteNm.Famille, FontSize = taille, FontWeight = FontWeight.ExtraBold, LetterSpacing = -0.03 * taille,
            Inlines = !_cfg.NmALaFin
                ? [new Run("NM") { Foreground = new SolidColorBrush(_t.Titre) }, new Run(" " + _cfg.NomSansNm) { Foreground = new SolidColorBrush(_t.Fonce) }]
                : [new Run(_cfg.NomSansNm + " ") { Foreground = new SolidColorBrush(_t.Fonce) }, new Run("NM") { Foreground = new SolidColorBrush(_t.Titre) }] };

    /// <summary>
    /// Redessine la zone de contenu et met à jour les textes de méta, la pastille, la barre de
    /// progression, le texte d'étape et la visibilité du bouton de fermeture.
    /// </summary>
    private void Page(bool entete, string metaG, string metaD, Color? pastille, double barre, string etape, bool fermable = true)
    {
        // Removes the previous page's controls and actions before the caller adds new ones.
        // Callers must therefore set _actionPrincipale or _actionAnnuler after calling Page, not
        // before.
        _zone.Children.Clear();
        _actionPrincipale = _actionAnnuler = null;
        _entete.IsVisible = entete;
        _metaG.Text = metaG;
        _metaD.Text = metaD;
        _metaDroite.IsVisible = metaG.Length > 0 || metaD.Length > 0;
        _metaG.IsVisible = metaG.Length > 0;
        // The dot is shown only when there is both a colour and right-hand text. When no colour is
        // given, the previous brush stays but the dot is hidden.
        _pastille.IsVisible = pastille is not null && metaD.Length > 0;
        if (pastille is { } p)
        {
            _pastille.Background = new SolidColorBrush(p);
            _pastille.BoxShadow = new BoxShadows(new BoxShadow { Blur = 10, Color = p });
        }
        // Also sets the progress fill. Pages that are not progress pages pass 0 to empty the bar,
        // and success pages pass 1 to fill it.
        Barre(barre);
        _etape.Text = etape;
        _etape.Foreground = CharteNm.B(_t.Etape, 1);  // clears a red left by the previous page
        // fermable = false hides the close button. It is used by the progress page, where quitting
        // is blocked anyway.
        _fermer.IsVisible = fermable;
        Apparition(_zone);
    }

    /// <summary>
    /// Fractions are clamped to 0–1 before scaling. For example, 0.42 gives 273.84 px, and 1.3 is
    /// pinned to the full 652 px.
    /// </summary>
    private void Barre(double f) => _barre.Width = Math.Clamp(f, 0, 1) * 652;

    /// <summary>
    /// Fades a control in while sliding it up 10 px over 450 ms.
    /// </summary>
    private static void Apparition(Control c)
    {
        // Monte et apparaît du bas ; le départ opacité 0 / décalé est posé sans transition, l'animation
        // est déclenchée en différé pour qu'elle s'exécute de façon fiable.
        c.Transitions = null;
        c.Opacity = 0;
        c.RenderTransform = TransformOperations.Parse("translateY(10px)");
        Dispatcher.UIThread.Post(() =>
        {
            c.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(450), Easing = new CubicEaseOut() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(450), Easing = new CubicEaseOut() }
            };
            c.Opacity = 1;
            c.RenderTransform = TransformOperations.Parse("translateY(0px)");
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Lays out buttons in a horizontal row at (54, 282) with 12-px spacing. It returns the panel
    /// so a caller can adjust it, as PageAccueil does with the spacing.
    /// </summary>
    private StackPanel Actions(params Control[] c)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        foreach (var x in c) s.Children.Add(x);
        _zone.Children.Add(CharteNm.Pos(s, 54, 282));
        return s;
    }

    /// <summary>
    /// Creates a themed button. Thanks to ??=, only the first principal button created since the
    /// last Page call becomes the Enter action, and later ones do not replace it.
    /// </summary>
    private BoutonNm Bouton(string texte, Action action, bool principal = true, double hauteur = 40)
    {
        var b = new BoutonNm(_t, texte, principal, hauteur);
        b.Clic += action;
        if (principal) _actionPrincipale ??= action;
        return b;
    }

    /// <summary>
    /// Message area at (54, 334): it wraps to at most two 16-px lines and ends with an ellipsis, so
    /// it stays above the meta row at y = 370.
    /// </summary>
    private TextBlock Info(string texte, double largeur = 600)
    {
        var t = _t.Texte(texte, 12.5, FontWeight.Normal, _t.Meta);
        t.TextWrapping = TextWrapping.Wrap;
        t.MaxLines = 2;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.Width = largeur;
        t.LineHeight = 16;
        _zone.Children.Add(CharteNm.Pos(t, 54, 334));
        return t;
    }

    private string Version => Textes.T("Version {0}", _cfg.Version);

    //--- pages ------------------------------------------------------------------------------------

    private async void Demarrer()
    {
        _etape.Text = Textes.T("Préparation…");
        try
        {
            if (_ctx.Desinstallation)
            {
                _desinst = new Desinstallateur(_cfg, _ctx.Sys, _ctx.Journal);
                // The folder to uninstall is the explicit argument if given. Otherwise it is null
                // when running from a temporary copy, or else the folder containing the running
                // executable.
                var dossier = _ctx.Args.DossierDesinstallation ?? (_ctx.Args.DepuisTemp ? null : Path.GetDirectoryName(_ctx.Exe));
                // Copied to a local so the worker lambda captures a non-null reference.
                var desinst = _desinst;
                _installee = await Task.Run(() => desinst.Trouver(dossier));
                if (_installee is null) { PageErreur(Textes.T("{0} n'est pas installé sur cet ordinateur.", _cfg.Nom), true); return; }
                // An elevated relaunch skips confirmation, because the user already confirmed in
                // the original instance.
                if (_ctx.Args.Reprendre) { LancerDesinstallation(); return; }
                PageConfirmation();
                return;
            }
            _inst = new Installateur(_cfg, _ctx.Sys, _ctx.Charge, _ctx.Journal);
            var inst = _inst;
            _analyse = await Task.Run(() => inst.Analyser(_opt));
            // Portée par défaut appliquée, sauf à la reprise (--reprendre).
            if (!_ctx.Args.Reprendre)
                _inst.AppliquerPorteeParDefaut(_analyse, _opt);
            // An elevated relaunch resumes directly at the running-application check, skipping the
            // welcome, options and contract pages; the choices came in through the relaunch
            // arguments.
            if (_ctx.Args.Reprendre) { VerifierOuvertPuisInstaller(); return; }
            PageAccueil();
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while only its message is shown to the user.
            _ctx.Journal.Ecrire("Erreur : " + ex);
            PageErreur(ex.Message, _ctx.Desinstallation);
        }
    }

    /// <summary>
    /// Stops the application lifetime with the current exit code and closes the window. It is a
    /// no-op while the engine is working.
    /// </summary>
    private void Quitter()
    {
        if (_occupe) return;
        _vie?.Shutdown(_code);
        Close();
    }

    /// <summary>
    /// Install button label chosen from the analysed mode. It requires _analyse, so it is only
    /// valid after Analyser has run.
    /// </summary>
    private string TexteBoutonInstaller => _analyse!.Mode switch
    {
        ModeInstallation.Mise_a_jour or ModeInstallation.Migration => Textes.T("Mettre à jour"),
        ModeInstallation.Reparation => Textes.T("Mettre à jour"),
        ModeInstallation.Reinstallation => Textes.T("Installer cette version"),
        _ => Textes.T("Installer")
    };

    public void PageAccueil()
    {
        var a = _analyse!;
        string meta;
        // For updates, the installed version comes from Existante, then from the first entry of
        // Anciennes, and finally "?". For a fresh install, the required disk space is shown
        // instead.
        if (a.Mode is ModeInstallation.Mise_a_jour or ModeInstallation.Migration)
            meta = Textes.T("Version installée : {0}", a.Existante?.Version ?? a.Anciennes.FirstOrDefault()?.Version ?? "?");
        else if (a.Mode == ModeInstallation.Reparation) meta = Textes.T("Cette version est déjà installée");
        else if (a.Mode == ModeInstallation.Reinstallation) meta = Textes.T("Version plus récente installée : {0}", a.Existante?.Version);
        else meta = Textes.T("Espace nécessaire : {0}", Textes.Taille(EspaceAffiche));

        // Only a downgrade gets a coloured (orange) dot. The step text warns in advance when
        // administrator rights will be requested.
        Page(true, Version, meta, a.Mode == ModeInstallation.Reinstallation ? Orange : null, 0,
            a.BesoinAdministrateur ? Textes.T("Droits d'administrateur demandés à l'étape suivante") : Textes.T("Prêt à installer"));

        var options = new LienNm(_t, Textes.T("Options d'installation"), 13);
        options.Clic += PageOptions;
        options.VerticalAlignment = VerticalAlignment.Center;
        // The install button is principal, so it becomes the Enter action. The options link is
        // spaced 22 px from it instead of the default 12.
        Actions(Bouton(TexteBoutonInstaller, Continuer), options).Spacing = 22;

        // The scope-change message takes precedence over the mode messages. A fresh install or a
        // downgrade shows the product description.
        Info(a.ChangementPortee ? Textes.T("{0} sera installé pour tous les utilisateurs et l'installation actuelle retirée. Vos documents, réglages et votre licence sont conservés.", _cfg.Nom)
            : a.Mode is ModeInstallation.Mise_a_jour or ModeInstallation.Migration
                ? Textes.T("{0} {1} remplacera la version installée. Vos documents, réglages et votre licence sont conservés.", _cfg.Nom, _cfg.Version)
            : a.Mode == ModeInstallation.Reparation ? Textes.T("Les fichiers de {0} sont remplacés par ceux de cet installeur. Vos documents, réglages et votre licence sont conservés.", _cfg.Nom)
            : _ctx.Description);
    }

    /// <summary>Espace affiché : valeur de l'option --taille-affichee= si présente, sinon l'espace nécessaire.</summary>
    private long EspaceAffiche
        => _ctx.Args.Inconnus.FirstOrDefault(x => x.StartsWith("--taille-affichee=", StringComparison.Ordinal)) is { } s
           && long.TryParse(s["--taille-affichee=".Length..], out var t) ? t : _analyse?.EspaceNecessaire ?? 0;

    /// <summary>▸ bouton Installer : contrat de licence d'abord, s'il doit être affiché.</summary>
    private void Continuer()
    {
        // The contract page is shown only when the product requires one and the options do not
        // already mark it as accepted.
        if (_analyse!.AfficherContrat && !_opt.ContratAccepte) PageContrat();
        else VerifierOuvertPuisInstaller();
    }

    /// <summary>
    /// Rebuilds the options page from the current analysis and options. It is called again after a
    /// scope change, so everything here must be derived from a and _opt.
    /// </summary>
    public void PageOptions()
    {
        var a = _analyse!;
        // The header is hidden (entete = false) because this page draws its own small logo and
        // title.
        Page(false, Version, Textes.T("Espace nécessaire : {0}", Textes.Taille(EspaceAffiche)), null, 0, Textes.T("Options d'installation"));

        // En-tête : logo du produit, titre et version
        var logo = new Avalonia.Controls.Image { Source = _logo, Width = 44, Height = 44 };
        Ombre(logo, 8, 16, CharteNm.Alpha(_t.P, 0.3));
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
        _zone.Children.Add(CharteNm.Pos(logo, 54, 62));
        _zone.Children.Add(CharteNm.Pos(_t.Texte(Textes.T("Options d'installation"), 22, FontWeight.ExtraBold, _t.Fonce), 112, 62));
        _zone.Children.Add(CharteNm.Pos(_t.Texte(_cfg.Nom + " " + _cfg.Version, 12.5, FontWeight.Normal, _t.Meta), 112, 92));

        // Dossier d'installation : le chemin est saisissable (validé à l'appui sur Valider)
        _zone.Children.Add(CharteNm.Pos(_t.Texte(Textes.T("Dossier d'installation"), 12, FontWeight.SemiBold, _t.Fonce), 54, 126));
        // The initial Text is set before TextChanging is subscribed, so opening the page does not
        // clear _dossierParDefaut.
        var dossier = new TextBox
        {
            Text = a.Dossier,
            Width = 268, Height = 32,
            FontFamily = CharteNm.Famille,
            FontSize = 12.5,
            Padding = new Thickness(10, 7),
            CornerRadius = new CornerRadius(7),
            Background = CharteNm.B(Colors.White, 0.92),
            BorderBrush = CharteNm.B(_t.P, 0.35),
            Foreground = new SolidColorBrush(_t.Fonce),
            IsReadOnly = a.DossierImpose
        };
        dossier.VerticalContentAlignment = VerticalAlignment.Center;
        // Any text change clears the default-folder flag, including assignments made in code, such
        // as after the folder picker. TextChanging is raised during the change itself (TextChanged
        // is posted and would arrive after the flag was read or reset).
        dossier.TextChanging += (_, _) => _dossierParDefaut = false;
        _zone.Children.Add(CharteNm.Pos(dossier, 54, 144));
        // Browse starts in the parent of the current folder and passes the picked local path
        // through DossierChoisi before showing it. Cancelling the picker leaves the field
        // unchanged.
        var parcourir = Bouton(Textes.T("Parcourir…"), async () =>
        {
            var sp = StorageProvider;
            var options = new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = Textes.T("Dossier d'installation"),
                SuggestedStartLocation = await sp.TryGetFolderFromPathAsync(Path.GetDirectoryName(a.Dossier) ?? a.Dossier)
            };
            var choix = await sp.OpenFolderPickerAsync(options);
            if (choix.Count > 0 && choix[0].TryGetLocalPath() is { } chemin)
                dossier.Text = _inst!.DossierChoisi(chemin);
        }, false, hauteur: 32);
        // When the folder is imposed, the field is read-only, browsing is disabled, and a note
        // below explains why.
        parcourir.IsEnabled = !a.DossierImpose;
        _zone.Children.Add(CharteNm.Pos(parcourir, 330, 144));
        if (a.DossierImpose)
            _zone.Children.Add(CharteNm.Pos(_t.Texte(a.ChangementPortee ? Textes.T("Installation actuelle (utilisateur courant) retirée, données conservées") : Textes.T("Mise à jour : dossier de l'installation existante"), 11.5, FontWeight.Normal, _t.Meta), 54, 180));

        // The scope check box is offered when the folder is free to choose or the scope can still
        // change.
        bool portee = !a.DossierImpose || a.PorteeModifiable;
        var y = 202.0;
        bool service = _inst!.ServicePropose(a);

        // Toutes les cases tiennent dans la carte grâce à un pas réduit au-delà de quatre lignes.
        var lignes = (_cfg.Raccourcis.Any(r => r.Menu) ? 1 : 0) + (_cfg.Raccourcis.Any(r => r.Bureau) ? 1 : 0)
                     + (_cfg.Associations.Count > 0 ? 1 : 0) + (_cfg.OuvrirAvec.Count > 0 ? 1 : 0) + (portee ? 1 : 0) + (service ? 1 : 0);
        var pas = lignes > 4 ? 24.0 : 28.0;

        // Places a check box at the running y and advances y by the step. Its Change handler
        // writes straight into the options.
        CaseNm ajouter(string texte, bool val, Action<bool> maj)
        {
            var c = new CaseNm(_t, texte, val);
            c.Change += maj;
            _zone.Children.Add(CharteNm.Pos(c, 54, y));
            y += pas;
            return c;
        }

        if (_cfg.Raccourcis.Any(r => r.Bureau)) ajouter(Textes.T("Créer un raccourci sur le Bureau"), _opt.RaccourciBureau, v => _opt.RaccourciBureau = v);
        if (_cfg.Raccourcis.Any(r => r.Menu)) ajouter(Textes.T("Ajouter au menu Démarrer (dossier PelsaVel)"), _opt.MenuDemarrer, v => _opt.MenuDemarrer = v);
        if (_cfg.Associations.Count > 0)
        {
            var ext = string.Join(", ", _cfg.Associations.Select(x => x.Extension));
            ajouter(Textes.T("Ouvrir les fichiers {0} avec {1}", ext, _cfg.Nom), _opt.Associations, v => _opt.Associations = v);
        }
        if (_cfg.OuvrirAvec.Count > 0)
        {
            // Shows the first two "Open with" entries joined by commas, followed by an ellipsis
            // when there are more than two.
            var exts = string.Join(", ", _cfg.OuvrirAvec.Take(2)) + (_cfg.OuvrirAvec.Count > 2 ? "…" : "");
            ajouter(Textes.T("Proposer {0} dans « Ouvrir avec » ({1})", _cfg.Nom, exts), _opt.OuvrirAvec, v => _opt.OuvrirAvec = v);
        }
        if (portee)
            ajouter(Textes.T("Installer pour tous les utilisateurs (administrateur)"), a.Portee == Portee.Machine, v =>
            {
                // A folder typed or picked by the user is kept: it becomes the analysis folder,
                // which ChangerPortee then leaves in place and the rebuilt page shows again.
                var defaut = _dossierParDefaut;
                if (!defaut && !string.IsNullOrWhiteSpace(dossier.Text)) a.Dossier = _inst!.DossierChoisi(dossier.Text);
                // ChangerPortee updates the analysis scope and may move the folder, depending on
                // whether it is still the default. The field is then reloaded from a.Dossier.
                _inst!.ChangerPortee(a, v ? Portee.Machine : Portee.Utilisateur, defaut);
                _opt.Portee = v ? "machine" : "utilisateur";
                dossier.Text = a.Dossier;
                // Put back after assigning Text, because that assignment raises TextChanging and
                // clears the flag. A default folder therefore keeps following later scope changes.
                _dossierParDefaut = defaut; // le dossier suit la portée choisie tant qu'il n'est pas choisi à la main
                // With a configured service, the page is rebuilt so ServicePropose and the service
                // default are evaluated again for the new scope. The rebuild is posted so it runs
                // after this Change handler returns.
                if (_cfg.Service is not null) Dispatcher.UIThread.Post(PageOptions);
            });
        if (service)
            ajouter(Textes.T("Installer le service Windows « {0} »", _cfg.Service!.NomAffiche), _opt.Service ?? Installateur.ServiceParDefaut(a), v => _opt.Service = v);

        // Valider passes the typed folder through DossierChoisi. Path errors of the three listed
        // types turn the border red and keep the page open; a blank or imposed field leaves the
        // folder unchanged.
        var valider = Bouton(Textes.T("Valider"), () =>
        {
            if (!a.DossierImpose && !string.IsNullOrWhiteSpace(dossier.Text))
            {
                try { a.Dossier = _inst!.DossierChoisi(dossier.Text); }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                { dossier.BorderBrush = new SolidColorBrush(Rouge); return; }
                _opt.Dossier = a.Dossier;
            }
            PageAccueil();
        }, hauteur: lignes > 4 ? 32 : 36);
        // The button sits 4 or 8 px below the last check box, but never above y = 318.
        _zone.Children.Add(CharteNm.Pos(valider, 54, Math.Max(y + (lignes > 4 ? 4 : 8), 318)));
        // Escape returns to the welcome page without applying a folder typed since the last scope
        // change. Check-box choices were already written to _opt.
        _actionAnnuler = PageAccueil;
    }

    // Page contrat (Designs/installeur.svg) : texte du contrat, case à cocher obligatoire.
    public void PageContrat()
    {
        // Empty meta texts hide the whole meta row, leaving room for the 284-px contract card.
        Page(false, "", "", null, 0, Textes.T("Contrat de licence"));

        var carte = new Border
        {
            Width = 652, Height = 284, CornerRadius = new CornerRadius(10),
            Background = CharteNm.B(Colors.White, 0.97),
            BorderBrush = CharteNm.B(_t.P, 0.32), BorderThickness = new Thickness(1),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 20, Blur = 50, Color = CharteNm.Alpha(_t.Ombre, 0.18) })
        };
        // Grid rows: a header, a 1-px rule, and the scrollable text that takes the remaining
        // height.
        var grille = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        var entete = new DockPanel { Margin = new Thickness(18, 14, 18, 12) };
        var miniLogo = new Avalonia.Controls.Image { Source = _logo, Width = 28, Height = 28, Margin = new Thickness(0, 0, 12, 0) };
        RenderOptions.SetBitmapInterpolationMode(miniLogo, BitmapInterpolationMode.HighQuality);
        DockPanel.SetDock(miniLogo, Dock.Left);
        entete.Children.Add(miniLogo);
        var produit = _t.Texte(_cfg.Nom + " · PelsaVel", 12, FontWeight.SemiBold, _t.Slogan);
        produit.VerticalAlignment = VerticalAlignment.Center;
        // The right-docked name is added before the title. The title, as the last child, then
        // fills the space left between the logo and the name.
        DockPanel.SetDock(produit, Dock.Right);
        entete.Children.Add(produit);
        var contrat = _t.Texte(Textes.T("Contrat de licence utilisateur final"), 15, FontWeight.ExtraBold, _t.Fonce);
        contrat.VerticalAlignment = VerticalAlignment.Center;
        entete.Children.Add(contrat);
        grille.Children.Add(entete);
        var filet = new Border { Height = 1, Background = CharteNm.B(_t.P, 0.18) };
        Grid.SetRow(filet, 1);
        grille.Children.Add(filet);
        var texteContrat = new SelectableTextBlock
        {
            FontFamily = CharteNm.Famille, FontSize = 12.5, LineHeight = 19, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(18, 12, 22, 16),
            Foreground = new SolidColorBrush(_t.Fonce),
            Inlines = MiseEnFormeCluf(_ctx.ClufAffiche)
        };
        var defil = new ScrollViewer { Content = texteContrat, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, AllowAutoHide = false };
        Grid.SetRow(defil, 2);
        grille.Children.Add(defil);
        carte.Child = grille;
        _zone.Children.Add(CharteNm.Pos(carte, 54, 52));
        // When the flag is set, a notice under the card states which language version of the
        // contract prevails.
        if (Textes.ClufEnAnglaisDansAutreLangue)
            _zone.Children.Add(CharteNm.Pos(_t.Texte(Textes.T("Version anglaise du contrat (traduction de courtoisie) : la version française prévaut."), 11, FontWeight.Normal, _t.Meta), 54, 339));

        // The install button stays disabled until the acceptance box is checked. Unchecking it
        // disables the button again.
        var installer = Bouton(TexteBoutonInstaller, () => { _opt.ContratAccepte = true; VerifierOuvertPuisInstaller(); }, hauteur: 36);
        installer.IsEnabled = false;
        var accord = new CaseNm(_t, Textes.T("J'accepte les termes du contrat de licence"), cochee: false, taille: 13);
        accord.Change += v => installer.IsEnabled = v;
        _zone.Children.Add(CharteNm.Pos(accord, 54, 360));

        var retour = Bouton(Textes.T("Retour"), PageAccueil, principal: false, hauteur: 36);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(retour);
        actions.Children.Add(installer);
        _zone.Children.Add(CharteNm.Pos(actions, null, 351, 54));
        // Replaces the Enter action set by Bouton. It re-checks IsEnabled, because Enter would
        // otherwise install without acceptance.
        _actionPrincipale = () => { if (installer.IsEnabled) { _opt.ContratAccepte = true; VerifierOuvertPuisInstaller(); } };
        _actionAnnuler = PageAccueil;
        // Focus moves to the scroll viewer after layout, so the arrow keys scroll the contract and
        // Enter reaches the guarded action above.
        Dispatcher.UIThread.Post(() => defil.Focus());
    }

    /// <summary>
    /// Met en forme le texte CLUF : première ligne en gras, deuxième ligne en couleur du slogan,
    /// titres de section « … : » et « N. titre » en gras, le reste en texte normal.
    /// </summary>
    private InlineCollection MiseEnFormeCluf(string texte)
    {
        var ins = new InlineCollection();
        var lignes = texte.Replace("\r\n", "\n").TrimEnd().Split('\n');
        for (var i = 0; i < lignes.Length; i++)
        {
            var l = lignes[i];
            if (i == 0) ins.Add(new Run(l) { FontWeight = FontWeight.ExtraBold, FontSize = 14, Foreground = new SolidColorBrush(_t.Fonce) });
            else if (i == 1) ins.Add(new Run(l) { Foreground = new SolidColorBrush(_t.Slogan), FontWeight = FontWeight.SemiBold });
            else if (Regex.IsMatch(l, @"^\S.{0,60} :\s*$") || Regex.IsMatch(l, @"^\d+\.\s.{0,60}$"))
                ins.Add(new Run(l) { FontWeight = FontWeight.Bold });
            else ins.Add(new Run(l));
            if (i < lignes.Length - 1) ins.Add(new LineBreak());
        }
        return ins;
    }

    /// <summary>
    /// async void check before installing. _verification and the disabled zone block a second click
    /// while it awaits. The finally block restores both even when an early return happens inside
    /// the try.
    /// </summary>
    private async void VerifierOuvertPuisInstaller()
    {
        if (_verification) return;
        var a = _analyse!;
        var inst = _inst!;
        _verification = true;
        _zone.IsEnabled = false;
        _etape.Text = Textes.T("Préparation…");
        // Processus ouverts depuis l'installation visée et depuis les anciennes installations.
        List<ProcessusOuvert> lister() => inst.ProcessusOuverts(a)
            .Concat(a.Anciennes.Where(x => x.Dossier is not null && Directory.Exists(x.Dossier)).SelectMany(x => _ctx.Sys.ProcessusDans(x.Dossier)))
            .DistinctBy(p => p.Id).ToList();
        List<ProcessusOuvert> ouverts;
        try
        {
            if (a.BesoinAdministrateur)
            {
                // Elever returns false both when elevation is refused and after handing over to
                // the relaunched instance. In either case this instance must not go on to install.
                if (!await Elever(false)) return;
            }
            ouverts = await Task.Run(lister);
        }
        catch (Exception ex)
        {
            _ctx.Journal.Ecrire("Erreur : " + ex);
            PageErreur(ex.Message, false);
            return;
        }
        finally { _verification = false; _zone.IsEnabled = true; }
        // With running processes, the closing page continues to the install or returns to the
        // welcome page. Otherwise installation starts at once.
        if (ouverts.Count > 0) PageFermeture(ouverts, LancerInstallation, PageAccueil, lister);
        else LancerInstallation();
    }

    private async Task<bool> Elever(bool desinstallation)
    {
        _ctx.Journal.Ecrire("Relance avec les droits d'administrateur");
        // An uninstall relaunch also passes the uninstall, temporary-copy and installed-folder
        // flags, so the new instance finds the same installation.
        var args = desinstallation
            ? _ctx.ArgumentsRelance(_opt, "--reprendre", "--desinstaller", "--depuis-temp", "--dossier-installe=" + _installee!.Dossier)
            : _ctx.ArgumentsRelance(_opt, "--reprendre");
        // With the simulated system, elevation happens in-process: the instance becomes
        // administrator, the analysis no longer needs elevation, and the flow continues in this
        // window.
        if (_ctx.Sys is SystemeSimule simule)
        {
            if (!simule.RelancerEnAdministrateur(args)) { RefusElevation(); return false; }
            simule.EstAdministrateur = true;
            if (_analyse is not null) _analyse.BesoinAdministrateur = false;
            return true;
        }
        // When the option to disable elevation is set, the request is treated as a refusal.
        if (_ctx.Args.SansElevation) { RefusElevation(); return false; }
        // Signal posé par l'instance relancée quand sa fenêtre est affichée.
        using var pret = InstanceUnique.CreerSignalPret(_cfg.Id);
        pret?.Reset();
        bool lance;
        // The launch runs off the UI thread. An exception is logged and treated like a refusal.
        try { lance = await Task.Run(() => _ctx.Sys.RelancerEnAdministrateur(args)); }
        catch (Exception ex) { _ctx.Journal.Ecrire("Relance impossible : " + ex); lance = false; }
        if (!lance) { RefusElevation(); return false; }
        // L'instance relancée prend le relais.
        InstanceUnique.Liberer();
        _etape.Text = Textes.T("Ouverture avec les droits d'administrateur…");
        // Waits up to 30 s for the new window, then exits this instance with code 0. It returns
        // false so the caller stops.
        if (pret is not null) await Task.Run(() => pret.WaitOne(TimeSpan.FromSeconds(30)));
        _code = 0;
        _vie?.Shutdown(0);
        Close();
        return false;
    }

    private void RefusElevation()
    {
        // Shown in the step line in red. Nothing else changes, so the user stays on the current
        // page.
        _etape.Text = Textes.T("Droits d'administrateur refusés : installation impossible pour tous les utilisateurs.");
        _etape.Foreground = new SolidColorBrush(Rouge);
    }

    /// <summary>
    /// Asks the user to close running copies. suite runs once none remain, and annuler runs on
    /// cancel or Escape. lister polls for processes that are still running.
    /// </summary>
    public void PageFermeture(IReadOnlyList<ProcessusOuvert> ouverts, Action suite, Action annuler, Func<IReadOnlyList<ProcessusOuvert>>? lister = null)
    {
        Page(true, Version, Textes.T("{0} est ouvert", _cfg.Nom), Orange, 0, Textes.T("Fermeture de {0}", _cfg.Nom));
        var info = Info(Textes.T("Enregistrez votre travail : {0} va être fermé pour continuer.", _cfg.Nom));
        // Par défaut, les processus sont recherchés dans les dossiers de ceux déjà trouvés.
        var dossiers = ouverts.Select(p => Path.GetDirectoryName(p.Chemin)).Distinct().ToList();
        lister ??= () => dossiers.SelectMany(d => _ctx.Sys.ProcessusDans(d)).DistinctBy(p => p.Id).ToList();
        // forcer switches the next click from a polite close to termination. quittee, set by
        // cancel, stops the wait loop and suppresses suite.
        bool forcer = false, quittee = false;
        BoutonNm? fermer = null;
        fermer = Bouton(Textes.T("Fermer {0} et continuer", _cfg.Nom), async () =>
        {
            // The button disables itself to ignore repeated clicks while a close or termination is
            // in progress.
            if (!fermer!.IsEnabled) return;
            fermer.IsEnabled = false;
            if (forcer)
            {
                // Forced mode terminates every process in a fresh list, then continues unless the
                // user has cancelled in the meantime.
                await Task.Run(() => { foreach (var p in lister()) _ctx.Sys.Terminer(p); });
                if (!quittee) suite();
                return;
            }
            var ok = await Task.Run(async () =>
            {
                // Sends a close request to each process, then polls every 500 ms, at most 60 times
                // (about 30 s), until none remain or the user cancels. Success means the last list
                // is empty.
                foreach (var p in ouverts) _ctx.Sys.DemanderFermeture(p);
                for (var i = 0; i < 60 && !quittee && lister().Count > 0; i++) await Task.Delay(500);
                return lister().Count == 0;
            });
            // After a cancel, the page has already been replaced by annuler, so nothing more is
            // done here.
            if (quittee) return;
            if (ok) { suite(); return; }
            // After the timeout, the message and label change and forced mode is enabled for the
            // next click.
            info.Text = Textes.T("{0} ne répond pas. Vous pouvez forcer sa fermeture (les modifications non enregistrées seront perdues).", _cfg.Nom);
            fermer.Texte = Textes.T("Forcer la fermeture");
            forcer = true;
            fermer.IsEnabled = true;
        });
        // The cancel button and Escape both set quittee before cancelling, so a pending wait
        // cannot call suite afterwards.
        Actions(fermer, Bouton(Textes.T("Annuler"), () => { quittee = true; annuler(); }, principal: false));
        _actionAnnuler = () => { quittee = true; annuler(); };
    }

    /// <summary>
    /// Marks the window busy, shows the progress page, and runs Installer on a pool thread without
    /// awaiting it. Every UI change from the worker is posted to the Dispatcher.
    /// </summary>
    private void LancerInstallation()
    {
        var a = _analyse!;
        _occupe = true;
        PageProgression(Textes.T("Installation"));
        // Each progress report is posted to the UI thread, where Avancer updates the bar, the
        // percentage and the step text.
        var progression = new ProgressionSynchrone<Avancement>(x => Dispatcher.UIThread.Post(() => Avancer(x, Textes.T("Installation"))));
        Task.Run(() =>
        {
            try
            {
                // FermerDepuisMoteur lets the engine pause on this worker thread and ask the user
                // to close running copies.
                _inst!.Installer(a, _opt, progression, FermerDepuisMoteur);
                Dispatcher.UIThread.Post(() => { _occupe = false; PageFin(); });
            }
            catch (InstallationEchouee ex) when (ex.Code == 4 && _fermetureAnnulee)
            {
                Dispatcher.UIThread.Post(() => { _occupe = false; _fermetureAnnulee = false; PageAccueil(); });
            }
            catch (Exception ex)
            {
                _ctx.Journal.Ecrire("Échec : " + ex);
                // The exit code comes from InstallationEchouee when available, otherwise 1.
                Dispatcher.UIThread.Post(() => { _occupe = false; _code = (ex as InstallationEchouee)?.Code ?? 1; PageErreur(ex.Message, false); });
            }
        });
    }

    // Fermeture des logiciels en cours demandée par le moteur (thread de travail).
    private bool FermerDepuisMoteur(IReadOnlyList<ProcessusOuvert> ouverts)
    {
        var fermeture = new TaskCompletionSource<bool>();
        Dispatcher.UIThread.Post(() =>
        {
            // Busy stays set, so the close button and every close request are refused while the
            // engine waits; the page's cancel button and Escape answer it. Continuing restores the
            // progress page.
            PageFermeture(ouverts, () =>
            {
                PageProgression(_libelleProgression);
                fermeture.TrySetResult(true);
            }, () =>
            {
                _fermetureAnnulee = true;
                fermeture.TrySetResult(false);
            });
        });
        return fermeture.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Hides the close button and shows the bar at 2 % so the rail is visibly started before the
    /// first report.
    /// </summary>
    public void PageProgression(string libelle)
    {
        _libelleProgression = libelle;
        Page(true, Version, libelle + " · 0 %", _t.P, 0.02, Textes.T("Préparation…"), false);
    }

    /// <summary>
    /// Example: a fraction of 0.42 with the label "Installation" gives a 273.84-px fill and
    /// "Installation · 42 %", with the engine's step text below.
    /// </summary>
    public void Avancer(Avancement a, string libelle)
    {
        Barre(a.Fraction);
        _metaD.Text = $"{libelle} · {Math.Round(a.Fraction * 100)} %";
        _etape.Text = a.Etape;
    }

    public void PageFin()
    {
        var a = _analyse!;
        // The configured executable path is relative, with backslashes converted to the platform
        // separator and joined to the installation folder, so "bin\app.exe" becomes "bin/app.exe"
        // under the folder on Linux.
        string exe = Path.Combine(a.Dossier, _cfg.Executable.Replace('\\', Path.DirectorySeparatorChar));
        Page(true, Version, a.Mode is ModeInstallation.Mise_a_jour or ModeInstallation.Migration
            ? Textes.T("Mise à jour réussie")
            : Textes.T("Installation réussie"), Vert, 1, Textes.T("{0} est installé", _cfg.Nom));
        _code = 0;

        // A launch failure is only logged. The window quits either way.
        var lancer = Bouton(Textes.T("Lancer {0}", _cfg.Nom), () =>
        {
            try { _ctx.Sys.Lancer(exe, _cfg.ArgumentsLancement); }
            catch (Exception ex) { _ctx.Journal.Ecrire("Lancement impossible : " + ex.Message); }
            Quitter();
        });
        // A module product shows only Fermer, made principal. Otherwise Lancer is created first
        // and takes Enter.
        var fermer = Bouton(Textes.T("Fermer"), Quitter, principal: _cfg.Module, hauteur: 40);
        if (_cfg.Module) Actions(fermer);
        else Actions(lancer, fermer);

        var finTexte = _ctx.TexteFin;
        // A product-specific end text is rendered with the computer name. Otherwise the default
        // Desktop and Start menu hint is shown.
        var message = finTexte is not null
            ? ConfigProduit.Rendre(finTexte, _ctx.Sys.NomOrdinateur)
            : Textes.T("Retrouvez {0} sur le Bureau et dans le menu Démarrer, dossier PelsaVel.", _cfg.Nom);
        // The engine's service summary replaces the step text, in red when the service ended in
        // failure.
        if (_inst!.Bilan.Texte is { } bilan)
        {
            _etape.Text = bilan;
            if (_inst.Bilan.Etat == EtatFinalService.EchecDemarrage) _etape.Foreground = new SolidColorBrush(Rouge);
        }
        // Message de fin, suivi du lien optionnel [LienFin] du produit.
        if (_cfg.LienFin is not null)
        {
            // The English link text is used when the product is shown in English and an English
            // text exists. The target is expanded with the paths for the chosen scope and folder.
            var lien = new LienNm(_t, Textes.ProduitEnAnglais && _cfg.LienFin.TexteEn is not null ? _cfg.LienFin.TexteEn : _cfg.LienFin.Texte, 12.5);
            var cible = _cfg.LienFin.CibleDeveloppee(new Chemins(_ctx.Sys, a.Portee, a.Dossier), _ctx.Sys.NomOrdinateur);
            lien.Clic += () => { try { _ctx.Sys.Ouvrir(cible); } catch (Exception ex) { _ctx.Journal.Ecrire("Ouverture impossible : " + ex.Message); } };
            var txt = _t.Texte(message, 12.5, FontWeight.Normal, _t.Meta);
            txt.TextTrimming = TextTrimming.CharacterEllipsis;
            txt.MaxWidth = 420;
            var ligne = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            ligne.Children.Add(txt);
            ligne.Children.Add(lien);
            _zone.Children.Add(CharteNm.Pos(ligne, 54, 334));
        }
        else Info(message);
        _actionAnnuler = Quitter;
        // Brings the window to the front at the end of the install.
        Activate();
    }

    public void PageErreur(string message, bool desinstallation)
    {
        Page(true, Version, desinstallation ? Textes.T("Échec de la désinstallation") : Textes.T("Échec de l'installation"),
            Rouge, 0, Textes.T("Rien n'a été modifié sur votre ordinateur, sauf indication contraire dans le journal."));
        // A nonzero code already set by the engine is kept; otherwise the code becomes 1.
        if (_code == 0) _code = 1;
        var actions = new List<Control>();
        actions.Add(Bouton(Textes.T("Fermer"), Quitter, true, 40));
        // The log button appears only when the journal writes to a file. Any failure to open the
        // log is ignored.
        if (_ctx.Journal.Fichier is not null) actions.Add(Bouton(Textes.T("Voir le journal"), () => { try { _ctx.Sys.Ouvrir(_ctx.Journal.Fichier!); } catch { } }, false, 40));
        Actions(actions.ToArray());
        Info(message);
        _actionAnnuler = Quitter;
    }

    //--- désinstallation --------------------------------------------------------------------------

    public void PageConfirmation()
    {
        var i = _installee!;
        var texteV = Textes.T("Version {0} installée", i.Version ?? _cfg.Version);
        var texteProtegees = _ctx.TexteProtegees;
        Page(true, texteProtegees ?? texteV, "", null, 0, Textes.T("Désinstallation de {0}", _cfg.Nom) + (texteProtegees is not null ? " · " + texteV : ""));
        // Same flow as VerifierOuvertPuisInstaller: re-entry guard, optional elevation, process
        // check, then the closing page or the uninstall itself.
        Actions(Bouton(Textes.T("Désinstaller"), async () =>
        {
            if (_verification) return;
            var desinst = _desinst!;
            _verification = true;
            _zone.IsEnabled = false;
            _etape.Text = Textes.T("Préparation…");
            IReadOnlyList<ProcessusOuvert> ouverts;
            try
            {
                if (desinst.BesoinAdministrateur(i))
                {
                    if (!await Elever(true)) return;
                }
                ouverts = await Task.Run(() => desinst.ProcessusOuverts(i));
            }
            catch (Exception ex)
            {
                _ctx.Journal.Ecrire("Erreur : " + ex);
                PageErreur(ex.Message, true);
                return;
            }
            finally { _verification = false; _zone.IsEnabled = true; }
            // Cancelling the closing page returns here, and polling asks the uninstaller again for
            // processes of this installation.
            if (ouverts.Count > 0) PageFermeture(ouverts, LancerDesinstallation, PageConfirmation, () => desinst.ProcessusOuverts(i));
            else LancerDesinstallation();
        }), Bouton(Textes.T("Annuler"), Quitter, principal: false));
        // The choice to keep data is written straight into the options and later read by the
        // engine and by the final page.
        var conserver = new CaseNm(_t, Textes.T("Conserver mes données (documents, réglages, licence)"), _opt.ConserverDonnees);
        conserver.Change += v => _opt.ConserverDonnees = v;
        _zone.Children.Add(CharteNm.Pos(conserver, 54, 336));
        _actionAnnuler = Quitter;
    }

    /// <summary>
    /// Records the installation, marks the window busy and runs the uninstall on a pool thread. The
    /// running executable's path is passed so the engine knows which file is in use.
    /// </summary>
    private void LancerDesinstallation()
    {
        var i = _installee!;
        _occupe = true;
        var libelle = Textes.T("Désinstallation");
        PageProgression(libelle);
        var progression = new ProgressionSynchrone<Avancement>(x => Dispatcher.UIThread.Post(() => Avancer(x, libelle)));
        Task.Run(() =>
        {
            try
            {
                _desinst!.Desinstaller(i, _opt, progression, FermerDepuisMoteur, _ctx.Exe);
                // A temporary copy schedules its own deletion after the process exits.
                if (_ctx.Args.DepuisTemp) _ctx.Sys.SupprimerApresSortie(_ctx.Exe);
                Dispatcher.UIThread.Post(() => { _occupe = false; PageFinDesinstallation(); });
            }
            catch (Exception ex)
            {
                _ctx.Journal.Ecrire("Échec : " + ex);
                Dispatcher.UIThread.Post(() => { _occupe = false; _code = (ex as InstallationEchouee)?.Code ?? 1; PageErreur(ex.Message, true); });
            }
        });
    }

    /// <summary>
    /// Final message: kept data comes first, then the protected-data note when one exists, and
    /// otherwise full removal.
    /// </summary>
    public void PageFinDesinstallation()
    {
        var texteProtegees = _ctx.TexteProtegees;
        Page(true, Version, Textes.T("Désinstallation terminée"), Vert, 1, Textes.T("{0} a été désinstallé", _cfg.Nom));
        _code = 0;
        Actions(Bouton(Textes.T("Fermer"), Quitter));
        Info(_opt.ConserverDonnees
            ? Textes.T("{0} a été supprimé de votre ordinateur. Vos données sont conservées : elles seront reprises si vous le réinstallez.", _cfg.Nom)
            : texteProtegees is not null
                ? Textes.T("{0} et ses réglages ont été supprimés. {1}", _cfg.Nom, texteProtegees)
                : Textes.T("{0} et ses données ont été supprimés de votre ordinateur. Merci d'avoir utilisé {1} !", _cfg.Nom, _cfg.Nom));
        _actionAnnuler = Quitter;
    }

    //--- démonstration des captures ---------------------------------------------------------------

    /// <summary>Revue des écrans : affiche chaque page, puis en exporte une image PNG.</summary>
    private async Task Captures(string dossier)
    {
        Directory.CreateDirectory(dossier);
        var nomScenario = _ctx.Args.Inconnus.FirstOrDefault(x => x.StartsWith("--scenario=", StringComparison.Ordinal))?["--scenario=".Length..] ?? "complet";
        var prefixe = _cfg.Id + "-";

        // Waits 1300 ms by default so the entry animation finishes, then saves "<id>-<name>.png"
        // in the folder.
        async Task Capturer(string nom, int attente = 1300)
        {
            await Task.Delay(attente);
            var chemin = Path.Combine(dossier, prefixe + nom + ".png");
            // Capture de l'affichage réel avec /usr/bin/import quand un écran X est disponible ;
            // rendu interne à défaut.
            var s = RenderScaling;
            // With an X display and the import command, the real screen region at the window's
            // position is grabbed, sized by the scaling; at 1.5 that is 1140×690. Otherwise the
            // root is rendered internally at 2×, which gives 1520×920 at 192 dpi.
            if (Environment.GetEnvironmentVariable("DISPLAY") is not null && File.Exists("/usr/bin/import"))
            {
                using var p = Process.Start(new ProcessStartInfo("/usr/bin/import",
                    $"-window root -crop {(int)(760 * s)}x{(int)(460 * s)}+{Position.X}+{Position.Y} +repage \"{chemin}\""));
                p?.WaitForExit(15000);
            }
            else
            {
                RenderOptions.SetTextRenderingMode(_racine, TextRenderingMode.Antialias);  // net, indépendant du rendu sous-pixel
                using var bmp = new RenderTargetBitmap(new PixelSize(760 * 2, 460 * 2), new Avalonia.Vector(192, 192));
                bmp.Render(_racine);
                bmp.Save(chemin);
            }
        }

        // The analysis runs synchronously on the UI thread here, unlike Demarrer, and uses the
        // same default scope.
        _inst = new Installateur(_cfg, _ctx.Sys, _ctx.Charge, _ctx.Journal);
        _analyse = _inst.Analyser(_opt);
        _inst.AppliquerPorteeParDefaut(_analyse, _opt);
        PageAccueil(); await Capturer("1-installation-accueil");
        if (nomScenario == "complet")
        {
            PageOptions(); await Capturer("2-installation-options");
            PageContrat(); await Capturer("3-installation-contrat");
            PageProgression(Textes.T("Installation")); await Task.Delay(300);
            Avancer(new Avancement(0.42, Textes.T("Copie des fichiers…")), Textes.T("Installation"));
            await Capturer("4-installation-progression");
            // A sample process with Id 1 at the target executable's path, with no-op actions, only
            // to draw the closing page.
            PageFermeture([new ProcessusOuvert(1, Path.Combine(_analyse.Dossier, _cfg.Executable))], () => { }, () => { });
            await Capturer("4b-installation-logiciel-ouvert");
            _occupe = false; PageFin(); await Capturer("5-installation-fin");
            // A sample installed record built from the analysis lets the uninstall pages render
            // without a real installation.
            _installee = new Installee(_analyse.Dossier, _analyse.Portee, _cfg.Version, null);
            PageConfirmation(); await Capturer("6-desinstallation-confirmation");
            PageProgression(Textes.T("Désinstallation")); await Task.Delay(300);
            Avancer(new Avancement(0.64, Textes.T("Suppression des fichiers…")), Textes.T("Désinstallation"));
            await Capturer("7-desinstallation-progression");
            _occupe = false; PageFinDesinstallation(); await Capturer("8-desinstallation-fin");
            _code = 1; PageErreur(Textes.T("Le fichier d'installation est incomplet ou endommagé. Téléchargez-le de nouveau."), false); await Capturer("9-installation-erreur");
        }
        _occupe = false;
        // The tour always ends the application with exit code 0, whatever _code the last page set.
        _vie?.Shutdown(0);
    }
}
