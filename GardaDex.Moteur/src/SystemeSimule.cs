/*
 * Imitates the operating system inside the sandbox root given to the constructor, so an installer
 * can run against it without touching the machine. Known folders map to subfolders of that root
 * and are created on request. Processes, registry and services are kept in JSON files there and
 * are read again on each call. Commands are appended to commandes.log, while launches and
 * relaunches are only collected in Lances. Executer passes uninstaller-like files to
 * SimulerDesinstalleur, which removes their folder and the matching Uninstall registry keys.
 */
using System.Text.Json;

namespace GardaDex.Moteur;

/// <summary>
/// Un système simulé dans un dossier bac à sable : dossiers, registre, services et
/// processus y sont tenus, les commandes y sont consignées et rien n'est lancé.
/// </summary>
public sealed class SystemeSimule : ISysteme
{
    public string Racine { get; }
    public bool EstAdministrateur { get; set; }
    public List<string> Lances { get; } = [];

    /// <summary>Le programme de la simulation : les opérations sont consignées, rien n'est lancé.</summary>
    public string Nom => "simulation";
    public string Architecture => "x64";
    public string NomOrdinateur => "POSTE-NM";
    public Func<string, string, int>? Executeur { get; }
    public bool RefuserElevation { get; }
    public bool ProcessusRecalcitrants { get; }

    public SystemeSimule(string racine, bool administrateur = false)
    {
        // Made absolute so that every derived path, and the prefix match in ProcessusDans, works
        // on full paths.
        Racine = Path.GetFullPath(racine);
        EstAdministrateur = administrateur;
        Directory.CreateDirectory(Racine);
        Registre = new RegistreSimule(Path.Combine(Racine, "registre.json"));
        Services = new ServicesSimules(Racine);
    }

    public IRegistre Registre { get; }
    public IServicesWindows Services { get; }

    public string ProgrammeSysteme(string relatif) => @"C:\Windows\" + relatif;
    public string Dossier(DossierConnu dossier, Portee portee)
    {
        var utilisateur = Path.Combine(Racine, "Utilisateur");
        var commun = Path.Combine(Racine, "Commun");
        // Machine scope moves Programmes, Bureau and MenuDemarrer under Commun or the root.
        // AppData, LocalAppData and Temp always stay under Utilisateur, and DonneesCommunes always
        // stays under the root, whatever the scope: Programmes in user scope gives
        // Racine/Utilisateur/AppData/Local/Programs.
        string chemin = dossier switch
        {
            DossierConnu.Programmes => portee == Portee.Machine
                ? Path.Combine(Racine, "Program Files")
                : Path.Combine(utilisateur, "AppData", "Local", "Programs"),
            DossierConnu.Bureau => Path.Combine(portee == Portee.Machine ? commun : utilisateur, "Bureau"),
            DossierConnu.MenuDemarrer => Path.Combine(portee == Portee.Machine ? commun : utilisateur, "Menu Démarrer", "Programmes"),
            DossierConnu.AppData => Path.Combine(utilisateur, "AppData", "Roaming"),
            DossierConnu.LocalAppData => Path.Combine(utilisateur, "AppData", "Local"),
            DossierConnu.Temp => Path.Combine(utilisateur, "AppData", "Local", "Temp"),
            DossierConnu.DonneesCommunes => Path.Combine(Racine, "ProgramData"),
            _ => throw new ArgumentOutOfRangeException(nameof(dossier)),
        };
        // The folder is created on every call, so a caller can write into any known folder right
        // away.
        Directory.CreateDirectory(chemin);
        return chemin;
    }

    public void CreerRaccourci(string chemin, string cible, string arguments, string dossierTravail, string icone, string description, string appUserModelId)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        // The shortcut is a text file of key=value lines, one per parameter, and it overwrites any
        // earlier file at that path.
        File.WriteAllText(chemin, $"cible={cible}\narguments={arguments}\ndossier={dossierTravail}\nicone={icone}\ndescription={description}\naumid={appUserModelId}\n");
    }

    private string FichierProcessus => Path.Combine(Racine, "processus.json");

    public List<string> LireProcessus()
        => File.Exists(FichierProcessus) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FichierProcessus), ConfigJson.Default.ListString) ?? new List<string>() : new();
    public void EcrireProcessus(List<string> chemins)
        => File.WriteAllText(FichierProcessus, JsonSerializer.Serialize(chemins, ConfigJson.Default.ListString));
    public IReadOnlyList<ProcessusOuvert> ProcessusDans(string dossier)
    {
        char separateur = Path.DirectorySeparatorChar;
        // The trailing separator keeps a sibling such as C:\App2 from matching C:\App.
        var prefixe = Path.GetFullPath(dossier).TrimEnd(separateur) + separateur;
        // Each identifier is 1000 plus the entry's position in processus.json, so identifiers
        // shift when an earlier entry is removed.
        return LireProcessus().Select((c, i) => new ProcessusOuvert(1000 + i, c))
            .Where(p => p.Chemin.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase)).ToList();
    }
    public IReadOnlyList<string> ApplicationsBloquant(string dossier) => [];
    public bool DemanderFermeture(ProcessusOuvert p)
    {
        // When ProcessusRecalcitrants is set, success is reported but the process stays in the
        // list.
        if (ProcessusRecalcitrants) return true;
        Terminer(p);
        return true;
    }
    public void Terminer(ProcessusOuvert p)
    {
        var liste = LireProcessus();
        // Every entry with that path is removed, ignoring case, so duplicates go together.
        liste.RemoveAll(c => string.Equals(c, p.Chemin, StringComparison.OrdinalIgnoreCase));
        EcrireProcessus(liste);
    }
    public int Executer(string fichier, string arguments, TimeSpan delai)
    {
        File.AppendAllText(Path.Combine(Racine, "commandes.log"), fichier + " " + arguments + "\n");
        // The command is logged first, then given to Executeur when one is set, or else to the
        // uninstaller simulation.
        return Executeur is null ? SimulerDesinstalleur(fichier, arguments) : Executeur(fichier, arguments);
    }

    /// <summary>
    /// Les désinstalleurs simulés retirent le dossier visé (argument "_?=" ou dossier du
    /// fichier) et les entrées du registre qui s'y rapportent.
    /// </summary>
    public int SimulerDesinstalleur(string fichier, string arguments)
    {
        // Only file names starting with Uninstall, unins or old-uninstaller take effect; any other
        // command returns 0 and changes nothing.
        var nom = Path.GetFileName(fichier);
        if (!nom.StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase)
            && !nom.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
            && !nom.StartsWith("old-uninstaller", StringComparison.OrdinalIgnoreCase))
            return 0;
        string? dossier = null;
        var attrape = arguments.IndexOf("_?=", StringComparison.Ordinal);
        // The text after _?= becomes the folder, trimmed and unquoted: /S _?="C:\Apps\Outil" gives
        // C:\Apps\Outil. Without that argument, the uninstaller's own folder is used.
        if (attrape >= 0) dossier = arguments[(attrape + 3)..].Trim().Trim('"');
        dossier ??= Path.GetDirectoryName(fichier);
        var registre = (RegistreSimule)Registre;
        var debut = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        foreach (var (ruche, cle) in registre.Cles())
        {
            if (!cle.StartsWith(debut, StringComparison.OrdinalIgnoreCase)) continue;
            var emplacement = registre.LireTexte(ruche, cle, "InstallLocation");
            var desinstalleur = registre.LireTexte(ruche, cle, "UninstallString");
            // A key matches when its InstallLocation is the same folder, ignoring case and
            // trailing separators, or when its UninstallString contains the folder path.
            if (!(emplacement is not null && MemeDossier(emplacement, dossier!) || desinstalleur is not null && dossier is not null && desinstalleur.Contains(dossier, StringComparison.OrdinalIgnoreCase))) continue;
            registre.SupprimerArbre(ruche, cle);
            // This also removes the Software key named like the Uninstall subkey:
            // ...\Uninstall\Outil deletes Software\Outil in the same hive, and the +1 skips the
            // backslash.
            registre.SupprimerArbre(ruche, @"Software\" + cle[(@"Software\Microsoft\Windows\CurrentVersion\Uninstall".Length + 1)..]);
        }
        // The folder is deleted with everything inside it.
        if (dossier is not null && Directory.Exists(dossier)) Directory.Delete(dossier, recursive: true);
        return 0;
    }
    private static bool MemeDossier(string a, string b) => string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);
    public void Lancer(string fichier, string arguments) => Lances.Add((fichier + " " + arguments).Trim());
    public void Ouvrir(string chemin) => Lances.Add("ouvrir " + chemin);
    public bool RelancerEnAdministrateur(IEnumerable<string> arguments)
    {
        Lances.Add("élévation " + string.Join(' ', arguments));
        return !RefuserElevation;
    }
    public void Relancer(string exe, IEnumerable<string> arguments) => Lances.Add("relance " + exe + " " + string.Join(' ', arguments));
    public void NotifierAssociations() => File.AppendAllText(Path.Combine(Racine, "commandes.log"), "SHChangeNotify(SHCNE_ASSOCCHANGED)\n");
    public void SupprimerApresSortie(string fichier) => File.AppendAllText(Path.Combine(Racine, "commandes.log"), "suppression différée " + fichier + "\n");
}
