/*
 * Keeps imitated Windows services in services.json under the sandbox root, one entry per service
 * name, each entry a set of string fields such as etat, compte, demarrage and ligne, plus optional
 * erreur and differe fields. Every operation reads the whole file, changes it and writes it back,
 * so instances on the same root see each other's changes. Actions are also appended to the shared
 * commandes.log.
 */
using System.Text.Json;

namespace GardaDex.Moteur;

/// <summary>
/// Les services figurent dans un fichier JSON du bac à sable, à la façon du
/// <see cref="SystemeSimule"/>.
/// </summary>
public sealed class ServicesSimules(string racine) : IServicesWindows
{
    private string Fichier => Path.Combine(_racine, "services.json");
    private readonly string _racine = racine;

    public bool RefuserArret { get; }
    public bool RefuserDemarrage { get; }

    /// <summary>Appelé après un arrêt réussi, avec le nom du service.</summary>
    public Action<string>? SurArret { get; }

    public Dictionary<string, Dictionary<string, string>> Lire()
        => File.Exists(Fichier) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Fichier), ConfigJson.Default.DictionaryStringDictionaryStringString) ?? new Dictionary<string, Dictionary<string, string>>() : new();
    private void Ecrire(Dictionary<string, Dictionary<string, string>> d)
        => File.WriteAllText(Fichier, JsonSerializer.Serialize(d, ConfigJson.Default.DictionaryStringDictionaryStringString));
    private void Consigner(string t) => File.AppendAllText(Path.Combine(_racine, "commandes.log"), t + "\n");

    /// <summary>
    /// Only "en marche" and "arrêté" map to a known state; any other value gives Autre, and a
    /// missing service gives Absent.
    /// </summary>
    public EtatService Etat(string nom)
        => Lire().TryGetValue(nom, out var it)
            ? (it["etat"] == "en marche" ? EtatService.Execution : it["etat"] == "arrêté" ? EtatService.Arrete : EtatService.Autre)
            : EtatService.Absent;
    public bool CreerOuMettreAJour(DefinitionService d)
    {
        var services = Lire();
        // State, account and start mode are set only when the service is created. An update keeps
        // them and replaces only the display name, description, command line and recovery flag.
        // The method returns true when the service was new.
        bool creee = !services.TryGetValue(d.Nom, out var it);
        if (creee) it = new()
        {
            ["etat"] = "arrêté",
            ["compte"] = d.Compte,
            ["demarrage"] = d.Automatique ? (d.Differe ? "automatique-differe" : "automatique") : "manuel",
        };
        it!["nomAffiche"] = d.NomAffiche;
        it["description"] = d.Description;
        it["ligne"] = d.LigneDeCommande;
        it["reprise"] = d.RedemarrerSiEchec ? "oui" : "non";
        services[d.Nom] = it;
        Ecrire(services);
        Consigner($"service {(creee ? "créé" : "mis à jour")} {d.Nom} : {d.LigneDeCommande} ({it["compte"]}, {it["demarrage"]})");
        return creee;
    }
    public bool Arreter(string nom, TimeSpan delai)
    {
        var d = Lire();
        // Stopping a service that does not exist counts as success.
        if (!d.TryGetValue(nom, out var it)) return true;
        Consigner("service arrêt " + nom);
        // The stop attempt is logged before the refusal check, so a refused stop still appears in
        // the log.
        if (RefuserArret) return false;
        it["etat"] = "arrêté";
        it.Remove("erreur");
        Ecrire(d);
        SurArret?.Invoke(nom);
        return true;
    }
    public void Demarrer(string nom)
    {
        var d = Lire();
        if (!d.TryGetValue(nom, out var it)) throw new InvalidOperationException("service " + nom + " absent");
        if (RefuserDemarrage) throw new InvalidOperationException("le service " + nom + " n'a pas démarré (simulation)");
        // A disabled service cannot start; an absent service or a refused start throws before this
        // check.
        if (it["demarrage"] == "désactivé") throw new InvalidOperationException("le service " + nom + " est désactivé (simulation)");
        it["etat"] = "en marche";
        it.Remove("erreur");
        Ecrire(d);
        Consigner("service démarrage " + nom);
    }
    public DemarrageService? Demarrage(string nom)
        => Lire().TryGetValue(nom, out var it)
            ? (it["demarrage"] == "désactivé" ? DemarrageService.Desactive : it["demarrage"] == "manuel" ? DemarrageService.Manuel : DemarrageService.Automatique)
            : null;
    public void ChangerDemarrage(string nom, DemarrageService demarrage)
    {
        var d = Lire();
        // An unknown service name throws KeyNotFoundException.
        var it = d[nom];
        // A delayed automatic start is remembered in differe, so switching back to Automatique
        // restores it: automatique-differe, then Manuel, then Automatique gives
        // automatique-differe again. Nothing here clears differe.
        if (it["demarrage"] == "automatique-differe") it["differe"] = "oui"; // le simulateur conserve ce qu'il faut pour le rétablir
        it["demarrage"] = demarrage == DemarrageService.Manuel ? "manuel"
            : demarrage == DemarrageService.Desactive ? "désactivé"
            : it.GetValueOrDefault("differe") == "oui" ? "automatique-differe" : "automatique";
        Ecrire(d);
        Consigner("service démarrage " + it["demarrage"] + " " + nom);
    }
    public bool ArreteSurErreur(string nom)
        => Lire().TryGetValue(nom, out var it) && it["etat"] == "arrêté" && it.GetValueOrDefault("erreur") == "oui";
    public void Supprimer(string nom)
    {
        var d = Lire();
        // The file is written and the removal logged only when the service existed.
        if (d.Remove(nom)) { Ecrire(d); Consigner("service supprimé " + nom); }
    }
    public void PreparerDossier(string dossier, string compte)
    {
        Directory.CreateDirectory(dossier);
        // Only the folder is created and the change is logged; no permissions are changed.
        Consigner($"dossier du service {dossier} : modification pour {compte}, héritage coupé");
    }
}
