/*
 * What Installateur.Analyser finds before an installation, the outcome of the product's Windows
 * service, and the installation's own failure with its exit code.
 */
namespace GardaDex.Moteur;

/// <summary>Nature de l'installation : première installation, mise à jour, réparation (même
/// version), réinstallation d'une version plus ancienne, ou migration d'un autre installeur.</summary>
public enum ModeInstallation { Nouvelle, Mise_a_jour, Reparation, Reinstallation, Migration }

/// <summary>Plan d'installation établi par <see cref="Installateur.Analyser"/>.</summary>
public sealed class Analyse
{
    public ModeInstallation Mode { get; set; }
    public InstallationExistante? Existante { get; set; }
    public IReadOnlyList<InstallationExistante> Anciennes { get; set; } = [];
    public string Dossier { get; set; } = "";
    public Portee Portee { get; set; }
    public bool DossierImpose { get; set; }
    public bool PorteeModifiable { get; set; }
    public bool BesoinAdministrateur { get; set; }
    public bool AfficherContrat { get; set; }
    public long EspaceNecessaire { get; set; }
    public bool ServiceInstalle { get; set; }

    /// <summary>Installation pour l'utilisateur courant remplacée par une installation pour tous les utilisateurs.</summary>
    public bool ChangementPortee => Existante?.Dossier is not null
                                    && Existante.Portee == Portee.Utilisateur && Portee == Portee.Machine;
}

/// <summary>État du service Windows du produit en fin d'installation.</summary>
public enum EtatFinalService { SansObjet, EnMarche, Arrete, NonInstalle, EchecDemarrage }

/// <summary>Bilan du service Windows du produit, affiché en fin d'installation.</summary>
public sealed record BilanService(EtatFinalService Etat, string Nom, string? Detail)
{
    /// <summary>Produit sans service.</summary>
    public static readonly BilanService SansObjet = new(EtatFinalService.SansObjet, "", null);

    /// <summary>Phrase du bilan ; <c>null</c> sans service.</summary>
    public string? Texte => Etat switch
    {
        EtatFinalService.EnMarche => Textes.T("Service Windows {0} : en marche.", Nom),
        EtatFinalService.Arrete => Textes.T("Service Windows {0} : installé, arrêté.", Nom),
        EtatFinalService.NonInstalle => Textes.T("Service Windows {0} non installé : {1}", Nom, Detail ?? ""),
        EtatFinalService.EchecDemarrage => Textes.T("Service Windows {0} installé mais non démarré : {1}", Nom, Detail ?? ""),
        _ => null,
    };
}

/// <summary>Échec de l'installation ou de la désinstallation, avec son code de sortie.</summary>
public sealed class InstallationEchouee(string message, int code, Exception? interne = null)
    : Exception(message, interne)
{
    public int Code { get; } = code;
}
