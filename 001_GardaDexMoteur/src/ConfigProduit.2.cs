/*
 * Reads the product configuration from a JSON file into lists of shortcuts, profiles, permissions,
 * firewall rules and services. Charger deserializes through the source-generated ConfigJson
 * context, whose options apply to every type it lists: camelCase property names, comments skipped,
 * trailing commas accepted, nulls omitted when writing.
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
    public string? Cible { get; set; } = "";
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

[JsonSerializable(typeof(ConfigProduit))]
[JsonSerializable(typeof(ManifesteInstallation))]
[JsonSerializable(typeof(IndexCharge))]
[JsonSerializable(typeof(OptionsInstallation))]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, string>>))]
[JsonSerializable(typeof(List<string>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public partial class ConfigJson : JsonSerializerContext;
