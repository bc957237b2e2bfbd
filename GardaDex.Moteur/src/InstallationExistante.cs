/*
 * A registered installation record, whose scope is derived from its registry hive.
 */
namespace GardaDex.Moteur;

/// <summary>
/// Installation enregistrée dans Windows, telle que l'installeur la lit : sa ruche,
/// sa clé, son dossier, sa version et son désinstalleur.
/// </summary>
public sealed record InstallationExistante(string Type, Ruche Ruche, string Cle,
    string Dossier, string? Version, string Desinstalleur,
    string? NomRaccourci = null, string? DossierMenu = null)
{
    /// <summary>
    /// The machine hive means machine scope; any other hive counts as per-user.
    /// </summary>
    public Portee Portee => Ruche == Ruche.Machine ? Portee.Machine : Portee.Utilisateur;
}
