using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GardaDex;
using GardaDex.Moteur;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(GardaDex.Tests.TravauxTests))]

namespace GardaDex.Tests;

/// <summary>Each job run as its user runs it: Program.Main in simulation with the sample product.</summary>
public class TravauxTests : IDisposable
{
    static readonly string Depot = Remonter(AppContext.BaseDirectory);
    static readonly string Charge = Path.Combine(Depot, "exemple", "exemple.nmcharge");
    readonly string _racine = Path.Combine(Path.GetTempPath(), "nm-tests-" + Guid.NewGuid().ToString("N"));

    static string Remonter(string d) => File.Exists(Path.Combine(d, "GardaDex.sln")) ? d : Remonter(Path.GetDirectoryName(d)!);

    public void Dispose() { if (Directory.Exists(_racine)) Directory.Delete(_racine, true); }

    int Lancer(params string[] args) => Program.Main([.. args, "--racine-simulation=" + _racine, "--journal=" + Path.Combine(_racine, "journal.log")]);
    string Journal => File.ReadAllText(Path.Combine(_racine, "journal.log"));
    string Dossier => Path.Combine(_racine, "Utilisateur", "AppData", "Local", "Programs", "PelsaVel", "Exemple NM");

    public static AppBuilder BuildAvaloniaApp()
        => Program.BuildAvaloniaApp(Contexte.Charger(["--simulation"])).UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    // Opens the window as App does; Attendre then pumps the dispatcher until the given text shows.
    static FenetreInstalleur Ouvrir(params string[] args)
    {
        var f = new FenetreInstalleur(Contexte.Charger(args), null);
        f.Show();
        return f;
    }

    static IEnumerable<string?> Affiches(Window f) => f.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    static void Attendre(Window f, string texte)
    {
        for (var fin = DateTime.Now.AddSeconds(20); !Affiches(f).Contains(texte); Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < fin, "absent : " + texte + " | " + string.Join(" / ", Affiches(f)));
            Dispatcher.UIThread.RunJobs();
        }
    }

    static void Touche(Interactive cible, Key k) => cible.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = k });

    [AvaloniaFact]
    public void FenetreInstallePuisDesinstalle()
    {
        var f = Ouvrir("--charge=" + Charge, "--racine-simulation=" + _racine);
        Attendre(f, "Prêt à installer");
        Touche(f, Key.Enter);
        // Enter does nothing until the licence box is ticked.
        Touche(f, Key.Enter);
        Assert.DoesNotContain("Préparation…", Affiches(f));
        Touche(f.GetVisualDescendants().OfType<CaseNm>().Single(), Key.Space);
        Touche(f, Key.Enter);
        Attendre(f, "Installation réussie");
        Assert.True(File.Exists(Path.Combine(Dossier, "Exemple.exe")));
        f.Close();

        var d = Ouvrir("--desinstaller", "--depuis-temp", "--racine-simulation=" + _racine);
        Attendre(d, "Désinstaller");
        Touche(d, Key.Enter);
        Attendre(d, "Désinstallation terminée");
        Assert.False(Directory.Exists(Dossier));
    }

    // Welcome page, then the options page; the scope box and the folder field are found again
    // after each tick, since the page is rebuilt for the sample's service.
    static FenetreInstalleur Options(params string[] args)
    {
        var f = Ouvrir(args);
        Attendre(f, "Prêt à installer");
        Touche(f.GetVisualDescendants().OfType<LienNm>().Single(), Key.Enter);
        Attendre(f, "Valider");
        Dispatcher.UIThread.RunJobs();  // events the page posted run, as they would on screen
        return f;
    }

    // Ticks or unticks "for all users" and returns the folder the field then shows.
    static string? BasculerPortee(Window f)
    {
        Touche(f.GetVisualDescendants().OfType<CaseNm>().Single(c => c.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text == "Installer pour tous les utilisateurs (administrateur)")), Key.Space);
        Dispatcher.UIThread.RunJobs();
        return Champ(f).Text;
    }

    static TextBox Champ(Window f) => f.GetVisualDescendants().OfType<TextBox>().Single();

    [AvaloniaFact]
    public void FenetreLeDossierSuitLaPortee()
    {
        string[] args = ["--charge=" + Charge, "--racine-simulation=" + _racine, "--simulation-admin"];
        var machine = Path.Combine(_racine, "Program Files", "PelsaVel", "Exemple NM");

        // A folder the user typed is kept across a scope change.
        var f = Options(args);
        var saisi = Path.Combine(_racine, "Ailleurs");
        Champ(f).Text = saisi;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(saisi, BasculerPortee(f));
        f.Close();

        // The default folder follows each tick and untick of the scope box.
        f = Options(args);
        Assert.Equal(machine, BasculerPortee(f));
        Assert.Equal(Dossier, BasculerPortee(f));
        Assert.Equal(machine, BasculerPortee(f));
        Touche(f, Key.Enter);
        Attendre(f, "Prêt à installer");
        Touche(f, Key.Enter);
        Touche(f.GetVisualDescendants().OfType<CaseNm>().Single(), Key.Space);
        Touche(f, Key.Enter);
        Attendre(f, "Installation réussie");
        Assert.True(File.Exists(Path.Combine(machine, "Exemple.exe")));
        Assert.False(Directory.Exists(Dossier));
    }

    [Fact]
    public void InstallationPuisDesinstallationSilencieuses()
    {
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge));
        Assert.True(File.Exists(Path.Combine(Dossier, "Exemple.exe")));
        Assert.True(File.Exists(Path.Combine(_racine, "Utilisateur", "Bureau", "Exemple NM.lnk")));
        var reg = new RegistreSimule(Path.Combine(_racine, "registre.json"));
        Assert.Equal(Dossier, reg.LireTexte(Ruche.Utilisateur, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\exemple-nm", "InstallLocation"));

        // A second start reads back what the first wrote: same version, so a repair.
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge));
        Assert.Contains("Analyse : Reparation", Journal);

        Assert.Equal(0, Lancer("/S", "--desinstaller", "--depuis-temp"));
        Assert.False(Directory.Exists(Dossier));
        Assert.False(reg.CleExiste(Ruche.Utilisateur, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\exemple-nm"));
    }

    [Fact]
    public void ChargeEndommageeArreteLInstallation()
    {
        Directory.CreateDirectory(_racine);
        var abimee = Path.Combine(_racine, "abimee.nmcharge");
        var octets = File.ReadAllBytes(Charge);
        octets[40] ^= 0xFF;  // inside the archive, after the base
        File.WriteAllBytes(abimee, octets);
        Assert.Equal(1, Lancer("/S", "--charge=" + abimee));
        Assert.Contains("incomplet ou endommagé", Journal);
        Assert.False(Directory.Exists(Dossier));
    }

    [Fact]
    public void AideEtServiceSansInstallationMachine()
    {
        Assert.Equal(0, Lancer("--help"));
        Assert.Contains("Codes de sortie", Journal);
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge));
        // The service needs an installation for all users: code 5 on a per-user one.
        Assert.Equal(5, Lancer("--installer-service", "--simulation-admin", "--dossier-installe=" + Dossier));
        // The host finds no manifest next to the test runner.
        Assert.Equal(1, HoteService.Lancer("ExempleNM"));
    }

    [Fact]
    public void InstallationMachineAvecService()
    {
        Assert.Equal(0, Lancer("/S", "--tous-les-utilisateurs", "--simulation-admin", "--charge=" + Charge));
        var dossier = Path.Combine(_racine, "Program Files", "PelsaVel", "Exemple NM");
        var m = ManifesteInstallation.Lire(dossier)!;
        Assert.Equal("ExempleNM", m.Service!.Nom);
        Assert.True(File.Exists(Path.Combine(dossier, "nm-service.exe")));
        Assert.Equal(EtatService.Execution, new ServicesSimules(_racine).Etat("ExempleNM"));
        Assert.Contains("advfirewall firewall add rule name=\"Exemple NM Service\"", File.ReadAllText(Path.Combine(_racine, "commandes.log")));
        // --installer-service repairs and restarts it.
        Assert.Equal(0, Lancer("--installer-service", "--simulation-admin", "--dossier-installe=" + dossier));
    }

    [Fact]
    public void TextesEnAnglais()
    {
        Assert.Equal("Installation complete", Textes.Traduire("en", "Installation terminée"));
        Assert.Equal("Version 1.2", Textes.Traduire("en", "Version {0}", "1.2"));
        Assert.Equal("Installation terminée", Textes.Traduire("fr", "Installation terminée"));
    }

    [Fact]
    public void ChaqueTexteDesSourcesEstTraduitDansChaqueLangue()
    {
        const string litteral = @"""((?:[^""\\]|\\.)*)""";
        var appel = new Regex(@"\b(?:T|Traduire)\((?:\w+,\s*)?(" + litteral + @"(?:\s*\+\s*" + litteral + ")*)");
        var textes = new[] { "001_GardaDexMoteur", "002_GardaDex" }
            .SelectMany(p => Directory.EnumerateFiles(Path.Combine(Depot, p, "src"), "*.cs", SearchOption.AllDirectories))
            .SelectMany(f => appel.Matches(File.ReadAllText(f)))
            .Select(m => Regex.Unescape(string.Concat(Regex.Matches(m.Groups[1].Value, litteral).Select(l => l.Groups[1].Value))))
            .Distinct().ToList();
        Assert.True(textes.Count > 90, textes.Count + " textes");
        static string Marques(string t) => string.Join(" ", Regex.Matches(t, @"\{\d+\}").Select(x => x.Value).Order());
        foreach (var fr in textes)
        {
            Assert.True(TextesCatalogue.Textes.TryGetValue(fr, out var t), "absent du catalogue : " + fr);
            foreach (var (langue, texte) in new[] { ("en", t.En), ("de", t.De), ("es", t.Es), ("it", t.It) })
                Assert.True(texte.Length > 0 && Marques(texte) == Marques(fr), $"{langue} : « {fr} » → « {texte} »");
        }
    }
}
