/*
 * Turns installer command-line arguments into a LigneDeCommande, whose nested OptionsInstallation
 * holds the user's installation choices. Those choices travel between processes: EncoderOptions
 * packs them as Base64 JSON, and a receiving process passes that text back through "--options",
 * where LireOptions copies every field over the current options. Arguments are applied strictly
 * left to right, so whichever flag or "--options" payload comes last wins. Journal stamps each
 * line with the local time, keeps it in memory and appends it to a file when one could be created,
 * and Avancement pairs a progress fraction with a step label.
 */
using System.Text;
using System.Text.Json;

namespace GardaDex.Moteur;

// --- IProgress immédiat : le « Progress<T> » de .NET passe par un SynchronizationContext asynchrone ;
//     celui-ci livre la valeur directement sur le thread appelant. ---
public sealed class ProgressionSynchrone<T>(System.Action<T> a) : IProgress<T> {
    private readonly System.Action<T> _a = a;
    /// <summary>
    /// The callback runs inside Report itself, so an exception it throws reaches whoever called
    /// Report.
    /// </summary>
    public void Report(T value) => _a.Invoke(value);
}

// --- Les réponses de l'installateur (choix explicites, jamais implicites dans le manifeste lui‑même). ---
public sealed class OptionsInstallation
{
    public string? Dossier { get; set; }                 // null = chemin suggéré
    public string? Portee { get; set; }                  // "utilisateur" / "machine" / null = suggérée
    /// <summary>
    /// The four display and integration choices start enabled, and the parser can only switch them
    /// off, so leaving a flag out keeps the feature.
    /// </summary>
    public bool RaccourciBureau { get; set; } = true;
    public bool MenuDemarrer { get; set; } = true;
    public bool Associations { get; set; } = true;
    public bool OuvrirAvec { get; set; } = true;
    public bool ConserverDonnees { get; set; } = true;
    /// <summary>
    /// Starts false and becomes true only through "--accepter-contrat" or a decoded "--options"
    /// payload.
    /// </summary>
    public bool ContratAccepte { get; set; }
    public bool? Service { get; set; }                   // null = suggestion du manifeste
}

// --- Ligne de commande (compatible avec les options usuelles des installateurs). ---
public sealed class LigneDeCommande
{
    public bool Silencieux { get; set; }              // /S
    public bool Desinstaller { get; set; }            // --uninstall
    public bool InstallerService { get; set; }        // --installer-service
    public bool Lancer { get; set; }                  // --lancer
    public string? Journal { get; set; }
    public bool Simulation { get; set; }
    public string? RacineSimulation { get; set; }
    public bool SimulationAdministrateur { get; set; }
    public string? DossierProduit { get; set; }
    public string? Charge { get; set; }
    public string? Captures { get; set; }             // --captures
    public bool Reprendre { get; set; }
    public bool DepuisTemp { get; set; }
    public string? DossierDesinstallation { get; set; }
    public bool SansElevation { get; set; }           // --sans-elevation
    public bool Aide { get; set; }
    /// <summary>
    /// Get-only and created with the instance, so parsing changes this object in place instead of
    /// replacing it.
    /// </summary>
    public OptionsInstallation Options { get; } = new();
    /// <summary>
    /// Receives every argument that matched no case, is not ignored and is not a folder fragment,
    /// plus the literal "--options" when its payload cannot be decoded.
    /// </summary>
    public List<string> Inconnus { get; } = new();
    // Langue imposée (« en », « fr »), mise en minuscules.
    public string? Langue { get; set; }
    // --apercu-langues
    public bool ApercuLangues { get; set; }

    // Options d'autres installateurs : acceptées sans effet plutôt que déclarées inconnues.
    private static readonly HashSet<string> OptionsIgnorees = new(StringComparer.OrdinalIgnoreCase)
    {
        "--force-run", "/suppressmsgboxes", "/norestart", "/sp-", "/nocancel",
    };

    /// <summary>
    /// Each argument is trimmed and split at its first '=' into a key and a value, and the key is
    /// matched in lower case. Flags that need no value ignore anything after '='. An argument that
    /// begins with '=' is kept whole as its own key.
    /// </summary>
    public static LigneDeCommande Analyser(IEnumerable<string> args)
    {
        var r = new LigneDeCommande();
        foreach (var arg in args)
        {
            var a = arg.Trim();
            string cle = a, val = "";
            int eq = a.IndexOf('=');
            // Quotes around the value are stripped, so `--dossier="C:\Apps"` gives the key
            // "--dossier" and the value `C:\Apps`. Without '=', the value stays empty.
            if (eq > 0) { cle = a[..eq]; val = a[(eq + 1)..].Trim('"'); }
            switch (cle.ToLowerInvariant())
            {
                case "/s" or "/q" or "/silent" or "/verysilent" or "--silent" or "--silencieux" or "/quiet":
                    r.Silencieux = true; break;
                case "/d" or "/dir" or "--dossier" or "--dir": r.Options.Dossier = val; break;
                case "--all-users" or "/allusers" or "--tous-les-utilisateurs":
                    r.Options.Portee = "machine"; break;
                case "/currentuser" or "--utilisateur-courant" or "--current-user":
                    r.Options.Portee = "utilisateur"; break;
                case "--sans-raccourci-bureau" or "--no-desktop-shortcut": r.Options.RaccourciBureau = false; break;
                case "--sans-menu-demarrer" or "--no-start-menu": r.Options.MenuDemarrer = false; break;
                case "--sans-associations" or "--no-file-associations": r.Options.Associations = false; break;
                case "--no-open-with" or "--sans-ouvrir-avec": r.Options.OuvrirAvec = false; break;
                case "--install-service" or "--service": r.Options.Service = true; break;
                case "--no-service" or "--sans-service": r.Options.Service = false; break;
                case "--lancer" or "--launch": r.Lancer = true; break;
                // An empty value leaves Journal null rather than an empty path.
                case "/log" or "--journal" or "--log": r.Journal = val.Length > 0 ? val : null; break;
                case "--uninstall" or "/uninstall" or "--desinstaller": r.Desinstaller = true; break;
                case "--installer-service": r.InstallerService = true; break;
                case "--supprimer-donnees" or "--delete-data": r.Options.ConserverDonnees = false; break;
                case "--accepter-contrat": r.Options.ContratAccepte = true; break;
                case "--simulation": r.Simulation = true; break;
                // Setting a simulation root or administrator simulation also switches simulation
                // on, even without "--simulation".
                case "--racine-simulation": r.Simulation = true; r.RacineSimulation = val; break;
                case "--simulation-admin": r.Simulation = true; r.SimulationAdministrateur = true; break;
                case "--produit": r.DossierProduit = val; break;
                case "--charge": r.Charge = val; break;
                case "--captures": r.Captures = val; break;
                case "--reprendre": r.Reprendre = true; break;
                case "--depuis-temp": r.DepuisTemp = true; break;
                case "--dossier-installe": r.DossierDesinstallation = val; break;
                // Replaces every field of Options, so options given before it are lost while
                // options after it still apply.
                case "--options": r.LireOptions(val); break;
                case "--langue" or "--language" or "/lang":
                    r.Langue = val.ToLowerInvariant();
                    break;
                case "--apercu-langues": r.ApercuLangues = true; break;
                case "--sans-elevation": r.SansElevation = true; break;
                case "/?" or "-h" or "/h" or "--help" or "--aide": r.Aide = true; break;
                default:
                    // The ignore set compares without regard to case, and these keys are dropped
                    // without going to Inconnus.
                    if (OptionsIgnorees.Contains(cle)) break;
                    // Un dossier sans guillemets arrive en plusieurs mots : on raccroche tout fragment
                    // qui suit au dossier déjà donné.
                    if (r.Options.Dossier is not null && !a.StartsWith('/') && !a.StartsWith('-'))
                        r.Options.Dossier += " " + a;
                    else
                        r.Inconnus.Add(a);
                    break;
            }
        }
        return r;
    }

    // --- Passage des options entre deux processus de l'installateur : JSON encodé en Base64. ---
    public static string EncoderOptions(OptionsInstallation o)
        => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(o, ConfigJson.Default.OptionsInstallation)));

    /// <summary>
    /// Works in the reverse order of EncoderOptions: Base64 to bytes, bytes to UTF-8 text, then
    /// JSON. A JSON null leaves Options as it is. Bad Base64 raises FormatException and bad JSON
    /// raises JsonException. Either one is recorded in Inconnus, so parsing goes on.
    /// </summary>
    private void LireOptions(string b64)
    {
        try
        {
            var o = JsonSerializer.Deserialize(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64)),
                                               ConfigJson.Default.OptionsInstallation);
            if (o is null) return;
            Options.Dossier = o.Dossier;
            Options.Portee = o.Portee;
            Options.RaccourciBureau = o.RaccourciBureau;
            Options.MenuDemarrer = o.MenuDemarrer;
            Options.Associations = o.Associations;
            Options.OuvrirAvec = o.OuvrirAvec;
            Options.ConserverDonnees = o.ConserverDonnees;
            Options.ContratAccepte = o.ContratAccepte;
            Options.Service = o.Service;
        }
        catch (FormatException) { Inconnus.Add("--options"); }
        catch (JsonException) { Inconnus.Add("--options"); }
    }
}

// --- Journal : garde les lignes en mémoire et les copie dans un fichier quand c'est possible. ---
public sealed class Journal
{
    /// <summary>
    /// Holds every timestamped line, including lines that could not be written to the file.
    /// </summary>
    public List<string> Lignes { get; } = new();
    public string? Fichier { get; private set; }
    private readonly object _verrou = new();

    /// <summary>
    /// Creates the parent folder and empties or creates the file with a UTF-8 byte-order mark. If
    /// either step raises an IO or access error, Fichier becomes null and logging continues in
    /// memory only.
    /// </summary>
    public Journal(string? fichier)
    {
        Fichier = fichier;
        if (fichier is not null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fichier))!);
                File.WriteAllText(fichier, "", new UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Fichier = null; } // on garde les lignes en mémoire seulement.
        }
    }

    public void Ecrire(string texte)
    {
        // Local time to the millisecond, then two spaces, then the text.
        string l = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {texte}";
        // The lock keeps concurrent writers from interleaving, so the list and the file receive
        // lines in the same order.
        lock (_verrou)
        {
            Lignes.Add(l);
            if (Fichier is null) return;
            // Lines end with CRLF. An append that fails is silently skipped, but the line stays in
            // Lignes.
            try { File.AppendAllText(Fichier, l + "\r\n"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
    // --- Chemin d'un journal horodaté par produit et par action, sous le profil local de l'utilisateur. ---
    public static string Chemin(ISysteme sys, string id, string action)
        => Path.Combine(sys.Dossier(DossierConnu.LocalAppData, Portee.Utilisateur),
                        "Editeur Exemple", "Journaux", $"{id}-{action}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
}

/// <summary>
/// Pairs a progress fraction with the label of the current step. Nothing here checks the fraction's
/// range.
/// </summary>
public readonly record struct Avancement(double Fraction, string Etape);
