/*
 * Install choices and a service firewall rule, plus the source-generated ConfigJson context that
 * serializes them along with the manifest types.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaDex.Moteur;

public sealed class OptionsInstallation
{
    public string? Dossier { get; set; }
    public string? Portee { get; set; }
    public bool RaccourciBureau { get; set; }
    public bool MenuDemarrer { get; set; }
    public bool Associations { get; set; }
    public bool OuvrirAvec { get; set; }
    public bool ConserverDonnees { get; set; }
    public bool ContratAccepte { get; set; }
    /// <summary>
    /// Nullable so that no answer stays distinct from false: null is skipped on write and stays
    /// null when the key is absent.
    /// </summary>
    public bool? Service { get; set; }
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
