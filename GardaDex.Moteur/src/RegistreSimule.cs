/*
 * The registry of the simulated system: every key is an entry of registre.json, named after its
 * hive and path ("Machine\Software\..."), holding its values as text ("" is the default value).
 * The file is read again on each call, so what one run writes the next one reads back. Key and
 * value names ignore case, as in Windows.
 */
using System.Text.Json;

namespace GardaDex.Moteur;

/// <summary>Registre simulé, tenu dans un fichier JSON du bac à sable.</summary>
public sealed class RegistreSimule(string fichier) : IRegistre
{
    private Dictionary<string, Dictionary<string, string>> Lire()
    {
        var lu = File.Exists(fichier)
            ? JsonSerializer.Deserialize(File.ReadAllText(fichier), ConfigJson.Default.DictionaryStringDictionaryStringString) ?? []
            : [];
        return lu.ToDictionary(kv => kv.Key, kv => new Dictionary<string, string>(kv.Value, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
    }

    private void Ecrire(Dictionary<string, Dictionary<string, string>> d)
        => File.WriteAllText(fichier, JsonSerializer.Serialize(d, ConfigJson.Default.DictionaryStringDictionaryStringString));

    private static string Chemin(Ruche ruche, string cle) => ruche + "\\" + cle.Trim('\\');

    /// <summary>Toutes les clés tenues, avec leur ruche.</summary>
    public IEnumerable<(Ruche ruche, string cle)> Cles()
        => Lire().Keys.Select(k => (Enum.Parse<Ruche>(k[..k.IndexOf('\\')]), k[(k.IndexOf('\\') + 1)..])).ToList();

    public string? LireTexte(Ruche ruche, string cle, string? nom = null)
        => Lire().TryGetValue(Chemin(ruche, cle), out var v) && v.TryGetValue(nom ?? "", out var t) ? t : null;

    public void EcrireTexte(Ruche ruche, string cle, string? nom, string valeur)
    {
        var d = Lire();
        var c = Chemin(ruche, cle);
        if (!d.TryGetValue(c, out var v)) d[c] = v = new(StringComparer.OrdinalIgnoreCase);
        v[nom ?? ""] = valeur;
        Ecrire(d);
    }

    public void EcrireNombre(Ruche ruche, string cle, string nom, int valeur)
        => EcrireTexte(ruche, cle, nom, valeur.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public void SupprimerValeur(Ruche ruche, string cle, string nom)
    {
        var d = Lire();
        if (d.TryGetValue(Chemin(ruche, cle), out var v) && v.Remove(nom)) Ecrire(d);
    }

    /// <summary>Supprime la clé et ses sous-clés.</summary>
    public void SupprimerArbre(Ruche ruche, string cle)
    {
        var d = Lire();
        var c = Chemin(ruche, cle);
        var n = d.Keys.Where(k => k.Equals(c, StringComparison.OrdinalIgnoreCase)
                                  || k.StartsWith(c + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var k in n) d.Remove(k);
        if (n.Count > 0) Ecrire(d);
    }

    /// <summary>Une clé existe dès qu'elle, ou une de ses sous-clés, tient une valeur.</summary>
    public bool CleExiste(Ruche ruche, string cle)
    {
        var c = Chemin(ruche, cle);
        return Lire().Keys.Any(k => k.Equals(c, StringComparison.OrdinalIgnoreCase)
                                    || k.StartsWith(c + "\\", StringComparison.OrdinalIgnoreCase));
    }
}
