/*
 * Builds the startup context from the command line and the product's resources, then hands it to
 * the Avalonia application, which opens FenetreInstalleur as its main window. Contexte.Charger
 * parses the arguments and reads the product files, either from a product folder named on the
 * command line or from embedded manifest resources. It then sets up the display language, picks a
 * real or simulated system, and tries to open the payload to decide between installing and
 * uninstalling. It starts the log before building the Contexte. The Contexte's properties are
 * init-only; its text properties re-check the language each time they are read, and
 * ArgumentsRelance rebuilds a restart command line from the raw arguments.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using GardaDex.Moteur;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace GardaDex;

public sealed class App : Application
{
    private readonly Contexte _ctx;

    public App(Contexte ctx)
    {
        _ctx = ctx;
    }

    public override void Initialize()
    {
        // The theme is added here so its styles exist before OnFrameworkInitializationCompleted
        // builds the window; the light variant is forced whatever the system setting.
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime cycle)
        {
            // Closing the main window ends the application.
            cycle.ShutdownMode = ShutdownMode.OnMainWindowClose;
            cycle.MainWindow = new FenetreInstalleur(_ctx, cycle);
        }
        base.OnFrameworkInitializationCompleted();
    }
}

public sealed class Contexte
{
    public required ConfigProduit Config { get; init; }
    public required byte[] Logo { get; init; }
    public required byte[] Fond { get; init; }
    public byte[]? Icone { get; init; }
    public required string Cluf { get; init; }
    // CLUF anglais (« cluf-en.txt ») — affiché quand le produit est présenté en anglais.
    public string? ClufEn { get; init; }
    public required ISysteme Sys { get; init; }
    public required LigneDeCommande Args { get; init; }
    // Arguments AVANT analyse — base des relances, qui doivent conserver les options d'origine.
    public required string[] ArgsBruts { get; init; }
    public ChargeUtile? Charge { get; init; }
    public required Journal Journal { get; init; }
    public bool Desinstallation { get; init; }

    // Exécutable de l'installeur (pour la relance avec élévation).
    public required string Exe { get; init; }

    // Textes à l'affichage : la version anglaise du fichier s'il y en a une, sinon le même fichier.
    public string ClufAffiche => Textes.ProduitEnAnglais && ClufEn is not null ? ClufEn : Cluf;
    /// <summary>
    /// Same pattern as ClufAffiche: the English text is used only when the product is shown in
    /// English and that text exists, otherwise the default text.
    /// </summary>
    public string Slogan => Textes.ProduitEnAnglais && Config.SloganEn is not null ? Config.SloganEn : Config.Slogan;
    public string Description => Textes.ProduitEnAnglais && Config.DescriptionEn is not null ? Config.DescriptionEn : Config.Description;
    /// <summary>
    /// Null when no protected data is listed. In English, a missing English text falls back to the
    /// built-in sentence below rather than to the default-language text.
    /// </summary>
    public string? TexteProtegees => Config.DonneesProtegees.Count > 0
        ? (Textes.ProduitEnAnglais ? Config.TexteDonneesProtegeesEn ?? "Some data (database, legal records) is always kept. Delete it yourself if needed." : Config.TexteDonneesProtegees)
        : null;
    public string TexteFin => Textes.ProduitEnAnglais && Config.TexteFinEn is not null ? Config.TexteFinEn : Config.TexteFin;

    // Reconstitue la ligne de relance : arguments d'origine sans les options internes, + --options=<JSON>,
    // + termes supplémentaires (--depuis-temp …).
    public System.Collections.Generic.List<string> ArgumentsRelance(OptionsInstallation o, params string[] ajout)
    {
        // Matching is by case-insensitive prefix, so "--options=…" and "--OPTIONS=…" are both
        // dropped. For raw args ["-q", "--options=A"] and ajout ["--depuis-temp"], the result is
        // ["-q", "--options=<new JSON>", "--depuis-temp"].
        string[] internes = { "--reprendre", "--options", "--depuis-temp", "--dossier-installe" };
        var r = ArgsBruts.Where(a => !internes.Any(i => a.StartsWith(i, StringComparison.OrdinalIgnoreCase))).ToList();
        r.Add("--options=" + LigneDeCommande.EncoderOptions(o));
        r.AddRange(ajout);
        return r;
    }

    public static Contexte Charger(string[] args)
    {
        var l = LigneDeCommande.Analyser(args);
        string exe = Environment.ProcessPath ?? AppContext.BaseDirectory;
        // In folder mode only the file is tried, and embedded resources are never read; otherwise
        // the manifest resource is looked up by its exact name. A missing required resource
        // throws; a missing optional one gives an empty array.
        byte[] Ressource(string nom, bool requis = true)
        {
            if (l.DossierProduit is not null)
            {
                string f = Path.Combine(l.DossierProduit, nom);
                if (File.Exists(f)) return File.ReadAllBytes(f);
            }
            else
            {
                using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(nom);
                if (s is not null) { using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }
            }
            if (requis) throw new InvalidOperationException(
                "Ressource du produit absente : " + nom + " (installeur mal fabriqué ; en développement : --produit=<dossier>)");
            return Array.Empty<byte>();
        }

        // produit.json must be read first, because Textes.Initialiser needs its proposed
        // languages. Every language-dependent property of Contexte reads Textes when accessed, so
        // it depends on this call.
        var config = ConfigProduit.Lire(Encoding.UTF8.GetString(Ressource("produit.json")));
        Textes.Initialiser(config.LanguesProposees, l.Langue, l.ApercuLangues);
        byte[] clufEn = Ressource("cluf-en.txt", requis: false), icone = Ressource("icone.ico", requis: false);
        // Without an explicit root, the simulated system lives under the temp folder in
        // gardadex-simulation/<product Id>, one folder per product.
        ISysteme sys = l.Simulation
            ? new SystemeSimule(l.RacineSimulation ?? Path.Combine(Path.GetTempPath(),
                "gardadex-simulation", config.Id), l.SimulationAdministrateur)
            : new SystemeWindows();

        // Un installeur sans charge n'est pas une erreur ici : c'est le désinstalleur.
        ChargeUtile? charge = null;
        // The payload is taken from the explicit option, else from the running executable. Only
        // IO, invalid-data and access errors are swallowed; any other exception stops loading.
        try { charge = ChargeUtile.Ouvrir(l.Charge ?? exe); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { charge = null; }
        // No readable payload forces uninstall mode, even without the uninstall option.
        bool desinstall = l.Desinstaller || charge is null;
        // "service" wins over both other names, even when uninstalling.
        string nomJournal = l.InstallerService ? "service" : (desinstall ? "desinstallation" : "installation");
        var journal = new Journal(l.Journal ?? Journal.Chemin(sys, config.Id, nomJournal));
        journal.Ecrire($"{config.Nom} {config.Version} — {(desinstall ? "désinstalleur" : "installeur")} NM 1.12.2, {sys.Nom}, " +
            $"arguments : {string.Join(' ', args)}");

        // Logo, background and cluf.txt are required here, so a missing one throws after the log
        // has already been started. Empty optional files count as absent.
        return new Contexte
        {
            Config = config, Logo = Ressource("logo.png"), Fond = Ressource("fond.png"), Icone = icone.Length > 0 ? icone : null,
            Cluf = Encoding.UTF8.GetString(Ressource("cluf.txt")), ClufEn = clufEn.Length > 0 ? Encoding.UTF8.GetString(clufEn) : null,
            Sys = sys, Args = l, ArgsBruts = args, Charge = charge, Journal = journal,
            Desinstallation = desinstall, Exe = exe
        };
    }
}
