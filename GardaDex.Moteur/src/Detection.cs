/*
 * Finds what is already installed from the Uninstall keys of the registry: the product's own
 * install (key CleDesinstallation, machine hive first) and the older installs named in produit.json.
 */
namespace GardaDex.Moteur;

public static class Detection
{
    const string Desinstallation = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>L'installation du produit par ce moteur ; <c>null</c> si aucune n'est enregistrée.</summary>
    public static InstallationExistante? Nm(ConfigProduit cfg, IRegistre reg)
    {
        foreach (var ruche in new[] { Ruche.Machine, Ruche.Utilisateur })
            if (Lire("nm", ruche, cfg.CleDesinstallation, reg) is { Dossier: not null } i)
                return i;
        return null;
    }

    /// <summary>Les installations laissées par d'autres installeurs (<see cref="ConfigProduit.Anciennes"/>).</summary>
    public static IReadOnlyList<InstallationExistante> Anciennes(ConfigProduit cfg, IRegistre reg)
        => [.. from a in cfg.Anciennes
               from ruche in new[] { Ruche.Utilisateur, Ruche.Machine, Ruche.Machine32 }
               let i = Lire(a.Type, ruche, a.Cle, reg)
               where i is not null
               select i];

    private static InstallationExistante? Lire(string type, Ruche ruche, string cle, IRegistre reg)
    {
        var c = Desinstallation + cle;
        if (!reg.CleExiste(ruche, c)) return null;
        // UninstallString : chemin entre guillemets, éventuellement suivi d'arguments.
        var commande = reg.LireTexte(ruche, c, "UninstallString")?.Trim();
        string? desinstalleur = commande is null ? null
            : commande.StartsWith('"') ? commande[1..].Split('"')[0]
            : commande;
        var dossier = reg.LireTexte(ruche, c, "InstallLocation")?.Trim('"') is { Length: > 0 } d ? d
            : desinstalleur is null ? null : Path.GetDirectoryName(desinstalleur);
        return new InstallationExistante(type, ruche, cle, dossier!, reg.LireTexte(ruche, c, "DisplayVersion"), desinstalleur!,
            type == "nsis" ? reg.LireTexte(ruche, c, "DisplayName") : null);
    }

    /// <summary>Compare deux versions partie par partie (« 1.10 » suit « 1.9 ») ; une version
    /// absente précède toutes les autres.</summary>
    public static int ComparerVersions(string a, string? b)
    {
        if (b is null) return 1;
        var pa = a.Split('.', '-', '+');
        var pb = b.Split('.', '-', '+');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : "0";
            var y = i < pb.Length ? pb[i] : "0";
            int r = long.TryParse(x, out var nx) && long.TryParse(y, out var ny)
                ? nx.CompareTo(ny) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            if (r != 0) return Math.Sign(r);
        }
        return 0;
    }
}
