namespace GardaDex.Moteur;

/// <summary>
/// Un service : nom, affichage, description, commande et compte d'ouverture.
/// </summary>
public sealed record DefinitionService(
    string Nom,
    string NomAffiche,
    string Description,
    string LigneDeCommande,
    string Compte,
    bool Automatique,
    bool Differe,
    bool RedemarrerSiEchec);
