/*
 * Reads the product configuration from a JSON file into lists of shortcuts, profiles, permissions,
 * firewall rules and services. Charger deserializes through the source-generated ConfigJson
 * context, whose options apply to every type it lists: camelCase property names, comments skipped,
 * trailing commas accepted, nulls omitted when writing.
 * The product also declares its names, texts, colours, file associations, data folders and Windows
 * service; Lire reads the same JSON from text, and Rendre fills the computer name into a text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaDex.Moteur;

public sealed class ConfigProduit
{
    public List<Raccourci> Raccourcis { get; set; } = [];
    public List<string> Profils { get; set; } = [];
    public List<PermissionChemin> Permissions { get; set; } = [];
    /// <summary>
    /// Under camelCase naming this list is read from the key "regleParefeu".
    /// </summary>
    public List<RegleParefeu> RegleParefeu { get; set; } = [];
    public List<ServiceInstalle> Services { get; set; } = [];

    public static ConfigProduit Charger(string chemin)
    {
        var json = File.ReadAllText(chemin);
        // A file holding only the JSON literal null deserializes to null, so an empty
        // configuration is returned instead.
        return JsonSerializer.Deserialize<ConfigProduit>(json, ConfigJson.Default.ConfigProduit) ?? new();
    }

    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Version { get; set; } = "";
    public string Editeur { get; set; } = "";
    public string Description { get; set; } = "";
    public string? DescriptionEn { get; set; }
    public string Slogan { get; set; } = "";
    public string? SloganEn { get; set; }
    public string? Site { get; set; }
    /// <summary>Chemin de l'exécutable, relatif au dossier d'installation.</summary>
    public string Executable { get; set; } = "";
    public string ArgumentsLancement { get; set; } = "";
    /// <summary>Dossier de l'installation sous le dossier des programmes, p. ex. « PelsaVel\Exemple ».</summary>
    public string DossierRelatif { get; set; } = "";
    /// <summary>Module d'un autre logiciel : rien à lancer à la fin de l'installation.</summary>
    public bool Module { get; set; }
    public bool ParMachine { get; set; }
    public ServiceProduit? Service { get; set; }
    public List<Association> Associations { get; set; } = [];
    public List<string> OuvrirAvec { get; set; } = [];
    public List<string> Protocoles { get; set; } = [];
    public List<string> Donnees { get; set; } = [];
    public List<string> DonneesProtegees { get; set; } = [];
    public string? TexteDonneesProtegees { get; set; }
    public string? TexteDonneesProtegeesEn { get; set; }
    public List<string> SupprimerALaDesinstallation { get; set; } = [];
    /// <summary>Anciens fichiers du produit, supprimés lors d'une migration.</summary>
    public List<string> NettoyerAnciennes { get; set; } = [];
    /// <summary>Installations laissées par d'autres installeurs, retirées à l'installation.</summary>
    public List<AncienneInstallation> Anciennes { get; set; } = [];
    /// <summary>Nom de la clé de désinstallation ; l'identifiant du produit par défaut.</summary>
    public string CleDesinstallation { get => string.IsNullOrEmpty(field) ? Id : field; set; } = "";
    public LienFin? LienFin { get; set; }
    public string? TexteFin { get; set; }
    public string? TexteFinEn { get; set; }
    /// <summary>Null : les langues proposées par défaut.</summary>
    public List<string>? LanguesProposees { get; set; }
    public string? AppUserModelId { get; set; }
    public CouleursProduit Couleurs { get; set; } = new();

    /// <summary>Nom sans la marque « NM », en tête ou en fin : « NM Exemple » donne « Exemple ».</summary>
    [JsonIgnore]
    public string NomSansNm => NmALaFin ? Nom[..^3] : Nom.StartsWith("NM ", StringComparison.Ordinal) ? Nom[3..] : Nom;
    [JsonIgnore]
    public bool NmALaFin => Nom.EndsWith(" NM", StringComparison.Ordinal);

    public static ConfigProduit Lire(string json)
        => JsonSerializer.Deserialize(json, ConfigJson.Default.ConfigProduit) ?? new();

    /// <summary>Remplace {ordinateur} par le nom de l'ordinateur.</summary>
    public static string Rendre(string modele, string nomOrdinateur)
        => modele.Replace("{ordinateur}", nomOrdinateur, StringComparison.OrdinalIgnoreCase);
}

public sealed class Raccourci
{
    public Raccourci()
    {
    }

    /// <summary>
    /// Copies each property one by one, so a property added to the class must be added here too.
    /// </summary>
    public Raccourci(Raccourci autre)
    {
        Nom = autre.Nom;
        Cible = autre.Cible;
        Arguments = autre.Arguments;
        Description = autre.Description;
        Bureau = autre.Bureau;
        Menu = autre.Menu;
        Icone = autre.Icone;
        SiExiste = autre.SiExiste;
    }

    public string Nom { get; set; } = "";
    public string? Cible { get; set; }
    public string? Arguments { get; set; }
    public string? Description { get; set; }
    public bool Bureau { get; set; }
    public bool Menu { get; set; } = true;
    public string? Icone { get; set; }
    public bool SiExiste { get; set; } = true;
}

public sealed class RegleParefeu
{
    public string Type { get; set; } = "programme";
    public string Protocole { get; set; } = "TCP";
    /// <summary>
    /// A rule that omits fields keeps these defaults, e.g. {"type":"port"} reads as TCP port 50555
    /// on "domaine,prive".
    /// </summary>
    public int Port { get; set; } = 50555;
    public string Profils { get; set; } = "domaine,prive";
}

/// <summary>Règle de pare-feu ouverte pour un service.</summary>
public sealed class PareFeuService
{
    public string Protocole { get; set; }
    /// <summary>
    /// An absent key leaves 0, and 0 is still written, because only nulls are skipped.
    /// </summary>
    public int Port { get; set; }
    public string Profils { get; set; }
}


/// <summary>Service Windows déclaré par le produit.</summary>
public sealed class ServiceProduit
{
    public string Nom { get; set; } = "";
    public string NomAffiche { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Programme lancé par l'hôte du service, avec les jetons de <see cref="Chemins"/>.</summary>
    public string Commande { get; set; } = "";
    public List<string> Arguments { get; set; } = [];
    public string? DossierTravail { get; set; }
    public Dictionary<string, string> Environnement { get; set; } = [];
    /// <summary>Secondes laissées au programme pour s'arrêter.</summary>
    public int DelaiArret { get; set; } = 30;
    public string? DossierDonnees { get; set; }
    public string CompteWindows { get; set; } = @"NT AUTHORITY\LocalService";
    /// <summary>« automatique », « automatique-differe » ou « manuel ».</summary>
    public string Demarrage { get; set; } = "automatique";
    public bool RedemarrerSiEchec { get; set; } = true;
    public PareFeuService? PareFeu { get; set; }
}

/// <summary>Type de fichier ouvert par le logiciel.</summary>
public sealed class Association
{
    public string Extension { get; set; } = "";
    public string ProgId { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Icone { get; set; }
    public bool ParDefaut { get; set; }
}

/// <summary>Installation d'un autre installeur (« nsis » ou « inno ») sous sa clé de désinstallation.</summary>
public sealed class AncienneInstallation
{
    public string Type { get; set; } = "";
    public string Cle { get; set; } = "";
}

/// <summary>Lien de la page de fin.</summary>
public sealed class LienFin
{
    public string Texte { get; set; } = "";
    public string? TexteEn { get; set; }
    /// <summary>Adresse ou chemin, avec {ordinateur} et les jetons de <see cref="Chemins"/>.</summary>
    public string Cible { get; set; } = "";

    public string CibleDeveloppee(Chemins ch, string nomOrdinateur) => Cible.Contains("://")
        ? ConfigProduit.Rendre(Cible, Uri.EscapeDataString(nomOrdinateur))
        : ch.Developper(ConfigProduit.Rendre(Cible, nomOrdinateur));
}

/// <summary>Couleurs de l'installeur, en notation #rrggbb.</summary>
public sealed class CouleursProduit
{
    public string Principale { get; set; } = "#0067d6";
    public string TexteSurPrincipale { get; set; } = "#ffffff";
    public string FinBarre { get; set; } = "#38bdf8";
    public string TexteFonce { get; set; } = "#0a1128";
    public string Slogan { get; set; } = "#0b3a8f";
    public string TexteMeta { get; set; } = "#5b6478";
    public string TexteEtape { get; set; } = "#5b6478";
    public string Ombre { get; set; } = "#0a1128";
    public string Fond { get; set; } = "#f4f7fb";
    public string? Titre { get; set; }
    public string? Pied { get; set; }
}

public sealed class PermissionChemin;

[JsonSerializable(typeof(ConfigProduit))]
[JsonSerializable(typeof(ManifesteInstallation))]
[JsonSerializable(typeof(IndexCharge))]
[JsonSerializable(typeof(OptionsInstallation))]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, string>>))]
[JsonSerializable(typeof(List<string>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true,
    ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public partial class ConfigJson : JsonSerializerContext { }
