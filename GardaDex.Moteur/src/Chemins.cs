namespace GardaDex.Moteur;

/// <summary>
/// Les chemins qui dépendent de l'installeur : le dossier d'application, les dossiers
/// connus du système et le menu de la gamme.
/// </summary>
public sealed class Chemins(ISysteme sys, Portee portee, string dossierApp)
{
    /// <summary>La portée de l'installation : utilisateur ou machine.</summary>
    public Portee Portee { get; } = portee;

    /// <summary>Le dossier d'application.</summary>
    public string App { get; } = dossierApp;

    /// <summary>Le dossier du menu de la gamme, dans le menu Démarrer de la portée.</summary>
    public string MenuGamme => Path.Combine(sys.Dossier(DossierConnu.MenuDemarrer, Portee), "PelsaVel");

    /// <summary>
    /// Les chemins écrits dans un modèle, résolus : {app}, {programmes}, {appdata},
    /// {localappdata}, {bureau}, {menu}, {temp} et {programdata} remplacés, les
    /// séparateurs ramenés à ceux du système.
    /// </summary>
    public string Developper(string chemin) => chemin
        .Replace("{app}", App, StringComparison.OrdinalIgnoreCase)
        .Replace("{programmes}", sys.Dossier(DossierConnu.Programmes, Portee), StringComparison.OrdinalIgnoreCase)
        .Replace("{appdata}", sys.Dossier(DossierConnu.AppData, Portee.Utilisateur), StringComparison.OrdinalIgnoreCase)
        .Replace("{localappdata}", sys.Dossier(DossierConnu.LocalAppData, Portee.Utilisateur), StringComparison.OrdinalIgnoreCase)
        .Replace("{bureau}", sys.Dossier(DossierConnu.Bureau, Portee), StringComparison.OrdinalIgnoreCase)
        .Replace("{menu}", sys.Dossier(DossierConnu.MenuDemarrer, Portee), StringComparison.OrdinalIgnoreCase)
        .Replace("{temp}", sys.Dossier(DossierConnu.Temp, Portee.Utilisateur), StringComparison.OrdinalIgnoreCase)
        .Replace("{programdata}", sys.Dossier(DossierConnu.DonneesCommunes, Portee.Machine), StringComparison.OrdinalIgnoreCase)
        .Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
}
