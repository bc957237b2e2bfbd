/*
 * The operating-system layer that the installer and uninstaller go through: known folders,
 * registry, Windows services, processes, shortcuts and launches. SystemeWindows implements it for
 * Windows and SystemeSimule inside a sandbox folder.
 */
namespace GardaDex.Moteur;

/// <summary>Portée d'une installation : l'utilisateur courant ou tous les utilisateurs.</summary>
public enum Portee { Utilisateur, Machine }

/// <summary>Ruche du registre : HKLM (vue 64 bits), HKLM vue 32 bits, HKCU.</summary>
public enum Ruche { Machine, Machine32, Utilisateur }

/// <summary>Dossiers connus de Windows.</summary>
public enum DossierConnu { Programmes, Bureau, MenuDemarrer, AppData, LocalAppData, Temp, DonneesCommunes }

/// <summary>État d'un service Windows.</summary>
public enum EtatService { Absent, Arrete, Demarrage, Execution, Autre }

/// <summary>Type de démarrage d'un service Windows.</summary>
public enum DemarrageService { Automatique, Manuel, Desactive }

/// <summary>Processus ouvert : identifiant et chemin de son exécutable.</summary>
public sealed record ProcessusOuvert(int Id, string Chemin);

/// <summary>Le système sur lequel l'installeur agit.</summary>
public interface ISysteme
{
    bool EstAdministrateur { get; }
    string Nom { get; }
    string Architecture { get; }
    string NomOrdinateur { get; }
    IRegistre Registre { get; }
    IServicesWindows Services { get; }
    string ProgrammeSysteme(string relatif);
    string Dossier(DossierConnu dossier, Portee portee = Portee.Utilisateur);
    void CreerRaccourci(string chemin, string cible, string arguments, string dossierTravail, string icone, string description, string appUserModelId);
    IReadOnlyList<ProcessusOuvert> ProcessusDans(string dossier);
    IReadOnlyList<string> ApplicationsBloquant(string dossier);
    bool DemanderFermeture(ProcessusOuvert p);
    void Terminer(ProcessusOuvert p);
    int Executer(string fichier, string arguments, TimeSpan delai);
    void Lancer(string fichier, string arguments);
    void Ouvrir(string chemin);
    bool RelancerEnAdministrateur(IEnumerable<string> arguments);
    void Relancer(string exe, IEnumerable<string> arguments);
    void NotifierAssociations();
    void SupprimerApresSortie(string fichier);
}

/// <summary>Le registre ; <c>nom</c> vide ou <c>null</c> désigne la valeur par défaut de la clé.</summary>
public interface IRegistre
{
    string? LireTexte(Ruche ruche, string cle, string? nom = null);
    void EcrireTexte(Ruche ruche, string cle, string? nom, string valeur);
    void EcrireNombre(Ruche ruche, string cle, string nom, int valeur);
    void SupprimerValeur(Ruche ruche, string cle, string nom);
    void SupprimerArbre(Ruche ruche, string cle);
    bool CleExiste(Ruche ruche, string cle);
}

/// <summary>Le gestionnaire des services Windows.</summary>
public interface IServicesWindows
{
    EtatService Etat(string nom);
    bool CreerOuMettreAJour(DefinitionService d);
    bool Arreter(string nom, TimeSpan delai);
    void Demarrer(string nom);
    DemarrageService? Demarrage(string nom);
    void ChangerDemarrage(string nom, DemarrageService demarrage);
    bool ArreteSurErreur(string nom);
    void Supprimer(string nom);
    void PreparerDossier(string dossier, string compte);
}
