/*
 * Plain data holders with no logic of their own, read and written through the ConfigJson context,
 * so each property name becomes a camelCase key (NomProduit as "nomProduit") and null strings or
 * lists are left out of the text. ServiceInstalle sits inside the manifest under Service.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaDex.Moteur;

/// <summary>Manifeste écrit dans HKLM après installation, lu par le désinstalleur.</summary>
public sealed class ManifesteInstallation
{
    public string? Produit { get; set; }
    public string? NomProduit { get; set; }
    public string? Version { get; set; }
    public string? Moteur { get; set; }
    public string? Architecture { get; set; }
    public string? Portee { get; set; }
    public string? Dossier { get; set; }
    /// <summary>
    /// Kept as text rather than a date type, so it reads back in whatever format the writer stored.
    /// </summary>
    public string? Date { get; set; }
    public string? Desinstalleur { get; set; }
    public List<string> Fichiers { get; set; } = [];
    public List<string> Raccourcis { get; set; } = [];
    public List<string> Cles { get; set; } = [];
    public List<string> Valeurs { get; set; } = [];
    public List<string> Defauts { get; set; } = [];
    public List<string> Protocoles { get; set; } = [];
    /// <summary>
    /// These flags are written even when false, since only nulls are skipped; a key missing on read
    /// leaves them false.
    /// </summary>
    public bool PareFeu { get; set; }
    public ServiceInstalle? Service { get; set; }
    public bool RaccourciBureau { get; set; }
    public bool MenuDemarrer { get; set; }
    public bool Associations { get; set; }

    /// <summary>Le manifeste <c>nm-installation.json</c> du dossier ; <c>null</c> s'il manque ou
    /// s'il est illisible.</summary>
    public static ManifesteInstallation? Lire(string dossier)
    {
        var f = Path.Combine(dossier, "nm-installation.json");
        if (!File.Exists(f)) return null;
        try { return JsonSerializer.Deserialize(File.ReadAllText(f), ConfigJson.Default.ManifesteInstallation); }
        catch (JsonException) { return null; }
    }

    public void Ecrire(string dossier)
        => File.WriteAllText(Path.Combine(dossier, "nm-installation.json"), JsonSerializer.Serialize(this, ConfigJson.Default.ManifesteInstallation));
}

/// <summary><c>service.json</c> embarqué, recopié dans le manifeste.</summary>
public sealed class ServiceInstalle
{
    public string Nom { get; set; } = "";
    public string NomAffiche { get; set; } = "";
    public string? Executable { get; set; }
    public string? Description { get; set; }
    public string? Commande { get; set; }
    public List<string> Arguments { get; set; } = [];
    public string Compte { get; set; } = "";
    public string? DossierTravail { get; set; }
    public string? DossierDonnees { get; set; }
    public Dictionary<string, string> Environnement { get; set; } = [];
    public int DelaiArret { get; set; }
    public string? RegleParefeu { get; set; }
}

/// <summary>Aiguillage du désinstalleur : le manifeste du produit courant + le produit principal.</summary>
public sealed class IndexDesinstallation
{
    public string? Courant { get; set; }
    public string? Racine { get; set; }
}

/// <summary>Aiguillage des produits : quel produit embarque les moteurs. Dossier rangé sous HKLM.</summary>
public sealed class IndexProduits
{
    public string? Courant { get; set; }
    public string? Racine { get; set; }
    public string? Dossier { get; set; }
}
