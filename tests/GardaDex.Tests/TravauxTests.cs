using System.Diagnostics;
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
    string DossierMachine => Path.Combine(_racine, "Program Files", "PelsaVel", "Exemple NM");
    const string CleDesinstallation = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    RegistreSimule Registre => new(Path.Combine(_racine, "registre.json"));

    // A file of the user's data, in the folder that the sample lists under "donnees".
    string Donnees()
    {
        var f = Path.Combine(_racine, "Utilisateur", "AppData", "Roaming", "Exemple NM", "reglages.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, "réglages");
        return f;
    }

    // The sample product in a folder of its own, its produit.json changed; gives the --produit= argument.
    string Produit(Func<string, string> changer)
    {
        var d = Directory.CreateDirectory(Path.Combine(_racine, "produit")).FullName;
        foreach (var f in Directory.GetFiles(Path.Combine(Depot, "exemple")))
            File.Copy(f, Path.Combine(d, Path.GetFileName(f)), true);
        var json = File.ReadAllText(Path.Combine(d, "produit.json"));
        var change = changer(json);
        Assert.NotEqual(json, change);
        File.WriteAllText(Path.Combine(d, "produit.json"), change);
        return "--produit=" + d;
    }

    // The GardaDex program of the build, started as its own process (under Xvfb for a window).
    static Process Demarrer(bool fenetre, params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "GardaDex");
        return Process.Start(fenetre ? "xvfb-run" : exe, fenetre ? ["-a", exe, .. args] : args)!;
    }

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

        // A folder the user typed is kept across a scope change.
        var f = Options(args);
        var saisi = Path.Combine(_racine, "Ailleurs");
        Champ(f).Text = saisi;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(saisi, BasculerPortee(f));
        f.Close();

        // The default folder follows each tick and untick of the scope box.
        f = Options(args);
        Assert.Equal(DossierMachine, BasculerPortee(f));
        Assert.Equal(Dossier, BasculerPortee(f));
        Assert.Equal(DossierMachine, BasculerPortee(f));
        Touche(f, Key.Enter);
        Attendre(f, "Prêt à installer");
        Touche(f, Key.Enter);
        Touche(f.GetVisualDescendants().OfType<CaseNm>().Single(), Key.Space);
        Touche(f, Key.Enter);
        Attendre(f, "Installation réussie");
        Assert.True(File.Exists(Path.Combine(DossierMachine, "Exemple.exe")));
        Assert.False(Directory.Exists(Dossier));
    }

    [AvaloniaFact]
    public void FenetreAttendLaReponseDuMoteurPourFermer()
    {
        // The service's program still runs once the service is stopped: the engine asks, mid-update,
        // to close it (after waiting 10 s for it to end).
        Assert.Equal(0, Lancer("/S", "--tous-les-utilisateurs", "--simulation-admin", "--charge=" + Charge));
        File.WriteAllText(Path.Combine(_racine, "processus.json"), $"[\"{Path.Combine(DossierMachine, "nm-service.exe")}\"]");
        var f = Ouvrir("--charge=" + Charge, "--racine-simulation=" + _racine, "--simulation-admin");
        Attendre(f, "Prêt à installer");
        Touche(f, Key.Enter);
        Attendre(f, "Exemple NM est ouvert");
        // The close button and a close request leave the window open while the engine waits.
        var x = f.GetVisualDescendants().OfType<BoutonFenetre>().Last().TranslatePoint(new Point(14, 14), f)!.Value;
        f.MouseDown(x, MouseButton.Left);
        f.MouseUp(x, MouseButton.Left);
        f.Close();
        Assert.True(f.IsVisible);
        // Escape answers it: the update stops, and the service runs again.
        Touche(f, Key.Escape);
        Attendre(f, "Prêt à installer");
        Assert.Equal(EtatService.Execution, new ServicesSimules(_racine).Etat("ExempleNM"));
    }

    [Fact]
    public void InstallationPuisDesinstallationSilencieuses()
    {
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge));
        Assert.True(File.Exists(Path.Combine(Dossier, "Exemple.exe")));
        Assert.True(File.Exists(Path.Combine(_racine, "Utilisateur", "Bureau", "Exemple NM.lnk")));
        var reg = new RegistreSimule(Path.Combine(_racine, "registre.json"));
        Assert.Equal(Dossier, reg.LireTexte(Ruche.Utilisateur, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\exemple-nm", "InstallLocation"));

        // A second start reads back what the first wrote: same version, so a repair, which
        // applies an option changed since.
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge, "--sans-raccourci-bureau"));
        Assert.Contains("Analyse : Reparation", Journal);
        Assert.False(File.Exists(Path.Combine(_racine, "Utilisateur", "Bureau", "Exemple NM.lnk")));

        // The user's data stays unless asked; a second uninstall finds nothing to remove.
        var donnees = Donnees();
        Assert.Equal(0, Lancer("/S", "--desinstaller", "--depuis-temp"));
        Assert.False(Directory.Exists(Dossier));
        Assert.False(reg.CleExiste(Ruche.Utilisateur, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\exemple-nm"));
        Assert.True(File.Exists(donnees));
        Assert.Equal(1, Lancer("/S", "--desinstaller", "--depuis-temp"));
        Assert.Contains("Exemple NM n'est pas installé.", Journal);
        // An entry whose folder is the drive root is refused before anything is read or deleted.
        Registre.EcrireTexte(Ruche.Utilisateur, CleDesinstallation + "exemple-nm", "InstallLocation", "/");
        Assert.Equal(1, Lancer("/S", "--desinstaller", "--depuis-temp"));
        Assert.Contains("inattendu", Journal);
    }

    [Fact]
    public void ChargeEndommageeTronqueeOuAbsenteArreteLInstallation()
    {
        Directory.CreateDirectory(_racine);
        var abimee = Path.Combine(_racine, "abimee.nmcharge");
        var octets = File.ReadAllBytes(Charge);
        octets[40] ^= 0xFF;  // inside the archive, after the base: the hash no longer matches
        File.WriteAllBytes(abimee, octets);
        Assert.Equal(1, Lancer("/S", "--charge=" + abimee));
        Assert.Contains("incomplet ou endommagé", Journal);
        Assert.False(Directory.Exists(Dossier));

        // A download cut short has lost its footer, and a missing file has nothing: no payload,
        // so the program is an uninstaller that finds nothing installed.
        var tronquee = Path.Combine(_racine, "tronquee.nmcharge");
        File.WriteAllBytes(tronquee, octets[..(octets.Length / 2)]);
        foreach (var charge in new[] { tronquee, Path.Combine(_racine, "absente.nmcharge") })
        {
            Assert.Equal(1, Lancer("/S", "--charge=" + charge));
            Assert.Contains("désinstalleur", Journal);
            Assert.False(Directory.Exists(Dossier));
        }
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
        var dossier = DossierMachine;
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
        var textes = new[] { "GardaDex.Moteur", "GardaDex" }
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

    [Fact]
    public void HoteDuServiceLanceLaCommandeDuManifeste()
    {
        // A service whose command writes its environment where it runs, then waits on its input
        // (closed by the host when told to stop); with a file "fin" there, it exits with 3.
        var produit = Produit(j => j.Replace("""
            "commande": "{app}/Exemple.exe",
                "arguments": [ "--service" ],
            """, """
            "commande": "/bin/sh",
                "arguments": [ "-c", "if [ -e fin ]; then exit 3; fi; echo \"$ESSAI\" > sortie.txt; read x" ],
                "environnement": { "ESSAI": "{app}" },
            """));
        Assert.Equal(0, Lancer("/S", "--tous-les-utilisateurs", "--simulation-admin", "--charge=" + Charge, produit));
        // The folder of the built program stands for the installed folder: the manifest goes
        // next to it, as the installer writes it next to nm-service.exe.
        var manifeste = Path.Combine(AppContext.BaseDirectory, "nm-installation.json");
        File.Copy(Path.Combine(DossierMachine, "nm-installation.json"), manifeste, true);
        try
        {
            using var hote = Demarrer(false, "--service=ExempleNM");
            var sortie = Path.Combine(DossierMachine, "sortie.txt");
            for (var fin = DateTime.Now.AddSeconds(20); !File.Exists(sortie) || File.ReadAllText(sortie).Length == 0; Thread.Sleep(50))
                Assert.True(DateTime.Now < fin && !hote.HasExited, "la commande du service n'a pas démarré");
            Assert.Equal(DossierMachine, File.ReadAllText(sortie).Trim());
            Process.Start("kill", ["-TERM", hote.Id.ToString()]).WaitForExit();
            Assert.True(hote.WaitForExit(20000));
            Assert.Equal(0, hote.ExitCode);

            File.WriteAllText(Path.Combine(DossierMachine, "fin"), "");
            using var echec = Demarrer(false, "--service=ExempleNM");
            Assert.True(echec.WaitForExit(20000));
            Assert.Equal(3, echec.ExitCode);
        }
        finally { File.Delete(manifeste); }
    }

    [Fact]
    public void ReprendUneAncienneInstallationPuisMetAJour()
    {
        // An install left by another installer, listed in the product's "anciennes".
        var ancien = Path.Combine(_racine, "Ancien");
        Directory.CreateDirectory(ancien);
        File.WriteAllText(Path.Combine(ancien, "unins000.exe"), "");
        Registre.EcrireTexte(Ruche.Utilisateur, CleDesinstallation + "ExempleNM_is1", "InstallLocation", ancien);
        Registre.EcrireTexte(Ruche.Utilisateur, CleDesinstallation + "ExempleNM_is1", "UninstallString", $"\"{ancien}/unins000.exe\"");
        var produit = Produit(j => j.Replace("\"version\": \"1.2.0\"", "\"version\": \"1.0.0\"")
            .Replace("\"protocoles\"", "\"anciennes\": [ { \"type\": \"inno\", \"cle\": \"ExempleNM_is1\" } ],\n  \"protocoles\""));

        // Version 1.0.0 takes it over: its uninstaller runs, its key goes, the install lands in its folder.
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge, produit));
        Assert.Contains("Analyse : Migration", Journal);
        Assert.Contains("unins000.exe /VERYSILENT", File.ReadAllText(Path.Combine(_racine, "commandes.log")));
        Assert.False(Registre.CleExiste(Ruche.Utilisateur, CleDesinstallation + "ExempleNM_is1"));
        Assert.False(File.Exists(Path.Combine(ancien, "unins000.exe")));
        Assert.True(File.Exists(Path.Combine(ancien, "Exemple.exe")));

        // The sample, 1.2.0, updates it in place.
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge));
        Assert.Contains("Analyse : Mise_a_jour", Journal);
        Assert.Equal("1.2.0", Registre.LireTexte(Ruche.Utilisateur, CleDesinstallation + "exemple-nm", "DisplayVersion"));
        Assert.Equal(ancien, Registre.LireTexte(Ruche.Utilisateur, CleDesinstallation + "exemple-nm", "InstallLocation"));
    }

    [Fact]
    public void PasseAuxTousLesUtilisateursPuisDesinstalleAvecLesDonnees()
    {
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge));
        var donnees = Donnees();
        // Per user to all users: the per-user install goes, the user's data stays.
        Assert.Equal(0, Lancer("/S", "--tous-les-utilisateurs", "--simulation-admin", "--charge=" + Charge));
        Assert.Contains("changement de portée", Journal);
        Assert.False(Directory.Exists(Dossier));
        Assert.False(Registre.CleExiste(Ruche.Utilisateur, CleDesinstallation + "exemple-nm"));
        Assert.True(File.Exists(Path.Combine(DossierMachine, "Exemple.exe")));
        Assert.True(File.Exists(donnees));

        Assert.Equal(0, Lancer("/S", "--desinstaller", "--depuis-temp", "--simulation-admin", "--supprimer-donnees"));
        Assert.False(Directory.Exists(DossierMachine));
        Assert.False(File.Exists(donnees));
    }

    [Fact]
    public void UnFichierQuiResisteNArretePasLeNettoyage()
    {
        // A file listed for deletion that cannot be deleted: immutable here, as a locked or
        // read-only one is on Windows.
        var produit = Produit(j => j.Replace("\"donnees\"", "\"supprimerALaDesinstallation\": [ \"{localappdata}/Exemple NM.log\" ],\n  \"donnees\""));
        Assert.Equal(0, Lancer("/S", "--charge=" + Charge, produit));
        var donnees = Donnees();
        var fichier = Path.Combine(_racine, "Utilisateur", "AppData", "Local", "Exemple NM.log");
        File.WriteAllText(fichier, "");
        int chattr(string drapeau) { using var p = Process.Start("chattr", [drapeau, fichier])!; p.WaitForExit(); return p.ExitCode; }
        Assert.Equal(0, chattr("+i"));
        try
        {
            Assert.Equal(0, Lancer("/S", "--desinstaller", "--depuis-temp", "--supprimer-donnees", produit));
            Assert.Contains(fichier + " non supprimé", Journal);
            Assert.False(File.Exists(donnees));
        }
        finally { chattr("-i"); }
    }

    [Fact]
    public void CapturesEnregistrentChaquePage()
    {
        var captures = Path.Combine(_racine, "captures");
        using var p = Demarrer(true, "--captures=" + captures, "--charge=" + Charge, "--racine-simulation=" + _racine);
        Assert.True(p.WaitForExit(120000));
        Assert.Equal(0, p.ExitCode);
        Assert.Equal(10, Directory.GetFiles(captures, "exemple-nm-*.png").Length);
    }

    [Fact]
    public void UnSecondLancementLaisseLaFenetreOuverte()
    {
        var journal = Path.Combine(_racine, "fenetre.log");
        using var fenetre = Demarrer(true, "--charge=" + Charge, "--racine-simulation=" + _racine, "--journal=" + journal);
        try
        {
            for (var fin = DateTime.Now.AddSeconds(60); !File.Exists(journal) || !File.ReadAllText(journal).Contains("Analyse :"); Thread.Sleep(100))
                Assert.True(DateTime.Now < fin && !fenetre.HasExited, "la fenêtre ne s'est pas ouverte");
            Assert.Equal(0, Lancer("--charge=" + Charge));
            Assert.Contains("déjà ouvert", Journal);
            Assert.False(fenetre.HasExited);
        }
        finally { fenetre.Kill(true); }
    }

    [Fact]
    public void AnalyseDeLaLigneDeCommande()
    {
        var relance = LigneDeCommande.EncoderOptions(new OptionsInstallation { Portee = "machine", MenuDemarrer = false });
        var l = LigneDeCommande.Analyser(["/S", "--sans-menu-demarrer", "--options=" + relance, "--sans-raccourci-bureau",
            "/D=\"C:\\Mes Programmes\\a=b\"", "Exemple", "/norestart", "--LANGUE=EN", "--inconnue", "--options=pas du base64"]);
        Assert.True(l.Silencieux);
        // --options replaces what came before it; what follows still applies.
        Assert.Equal("machine", l.Options.Portee);
        Assert.False(l.Options.MenuDemarrer);
        Assert.False(l.Options.RaccourciBureau);
        Assert.True(l.Options.Associations);
        // A value is what follows the first '=', unquoted; a folder in several words is joined again.
        Assert.Equal("C:\\Mes Programmes\\a=b Exemple", l.Options.Dossier);
        Assert.Equal("en", l.Langue);
        // Another installer's options are dropped; unknown ones and an unreadable --options are kept aside.
        Assert.Equal(["--inconnue", "--options"], l.Inconnus);
        Assert.False(l.Desinstaller || l.Aide || l.Simulation);
    }

    [Theory]
    [InlineData("de-CH", null, null, false, "en")]      // German is not offered by default
    [InlineData("de-CH", "fr,en,de", null, false, "de")]
    [InlineData("", null, null, false, "fr")]           // invariant culture
    [InlineData("fr-FR", null, "it", false, "en")]      // imposed but not offered
    [InlineData("fr-FR", null, "it", true, "it")]       // preview
    [InlineData("en-US", null, "xx", false, "en")]      // unknown imposed code: the culture decides
    [InlineData("en-US", "de", null, false, "fr")]      // fallback without English
    public void ChoixDeLaLangue(string culture, string? proposees, string? imposee, bool apercu, string attendue)
        => Assert.Equal(attendue, Textes.Choisir(culture, proposees?.Split(','), imposee, apercu));

    [Theory]
    [InlineData("1.1.9", ModeInstallation.Mise_a_jour)]
    [InlineData("1.2", ModeInstallation.Reparation)]
    [InlineData("1.10.0", ModeInstallation.Reinstallation)]  // 1.10 follows 1.2
    [InlineData(null, ModeInstallation.Mise_a_jour)]         // no version recorded
    public void ModeSelonLaVersionInstallee(string? installee, ModeInstallation attendu)
    {
        var sys = new SystemeSimule(_racine);
        sys.Registre.EcrireTexte(Ruche.Utilisateur, CleDesinstallation + "exemple-nm", "InstallLocation", Dossier);
        if (installee is not null) sys.Registre.EcrireTexte(Ruche.Utilisateur, CleDesinstallation + "exemple-nm", "DisplayVersion", installee);
        var cfg = ConfigProduit.Lire(File.ReadAllText(Path.Combine(Depot, "exemple", "produit.json")));
        var analyse = new Installateur(cfg, sys, ChargeUtile.Ouvrir(Charge)!, new Journal(null)).Analyser(new OptionsInstallation());
        Assert.Equal(attendu, analyse.Mode);
        Assert.Equal(Dossier, analyse.Dossier);
    }
}
