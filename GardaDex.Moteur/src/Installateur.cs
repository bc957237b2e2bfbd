/*
 * Plans and carries out an installation of the configured product from the payload carried by the
 * installer. Analyser reads what is already registered: an install made by this engine, older
 * installs from other installers, or nothing. From that it picks the mode, scope and folder and
 * returns them in an Analyse; AppliquerPorteeParDefaut and ChangerPortee may then adjust that
 * Analyse before Installer consumes it. Installer checks the architecture and payload integrity
 * and suspends an existing Windows service. It then closes running copies, removes older installs,
 * extracts into a sibling staging folder and swaps it in through a second sibling folder. After
 * that it writes the manifest, shortcuts, associations, URL schemes, firewall rules and uninstall
 * entry, and finally creates, updates or removes the service, leaving the outcome in Bilan. A
 * suspended service's original start type is kept in a machine-hive registry value, so an
 * interrupted run can restore it on the next attempt.
 */
using System.Globalization;

namespace GardaDex.Moteur;

/// <summary>Installer, mettre à jour ou changer la portée d'un logiciel.</summary>
public sealed class Installateur
{
    private readonly ConfigProduit _cfg;
    private readonly ISysteme _sys;
    /// <summary>
    /// Read by VerifierArchitecture, Analyser and Installer through its Index; the private
    /// constructor leaves it null.
    /// </summary>
    private readonly ChargeUtile _charge;
    private readonly Journal _j;

    /// <summary>Bilan du service Windows du produit (installé, non installé, échec du démarrage).</summary>
    public BilanService Bilan { get; private set; } = BilanService.SansObjet;

    public Installateur(ConfigProduit cfg, ISysteme sys, ChargeUtile charge, Journal journal)
    {
        _cfg = cfg;
        _sys = sys;
        _charge = charge;
        _j = journal;
    }

    /// <summary>Désinstallateur seul (paquet final sans charge utile).</summary>
    private Installateur(ConfigProduit cfg, ISysteme sys, Journal journal)
    {
        _cfg = cfg;
        _sys = sys;
        // The null-forgiving assignment leaves the field null, so on an instance built this way
        // any member that reads _charge.Index (VerifierArchitecture, Analyser, Installer) would
        // throw NullReferenceException.
        _charge = null!;
        _j = journal;
    }

    /// <summary>Architectures de l'installeur et de Windows doivent concorder (ARM64 : installeur ARM64).</summary>
    public void VerifierArchitecture()
    {
        // Compares the architecture the payload was built for with the running Windows. For
        // example, payload "arm64" on Windows "x64" fails the first test, payload "x64" on Windows
        // "arm64" passes both tests, and any Windows value other than "x64" or "arm64" fails the
        // second.
        var pour = _charge.Index.Architecture;
        var windows = _sys.Architecture;
        _j.Ecrire($"Architecture : installeur {pour}, Windows {windows}");
        // The ARM64 test comes first so that an ARM64 payload on a non-ARM64 machine gets the
        // message pointing to the x64 build rather than the generic 64-bit one.
        if (pour == "arm64" && windows != "arm64")
            throw new InstallationEchouee(
                Textes.T("Cet installeur est destiné aux PC Windows ARM64 (Windows détecté : {0}). Téléchargez la version x64.",
                         windows), 1);
        if (windows != "x64" && windows != "arm64")
            throw new InstallationEchouee(
                Textes.T("Windows 64 bits est nécessaire (Windows détecté : {0}).", windows), 1);
    }

    /// <summary>Désinstalleur du produit : nom du fichier copié à côté du logiciel et dans la clé
    /// de désinstallation.</summary>
    public string NomDesinstalleur => NomDesinstalleurDe(_cfg);

    /// <inheritdoc cref="NomDesinstalleur"/>
    public static string NomDesinstalleurDe(ConfigProduit c) => $"Désinstaller {c.Nom}.exe";

    /// <summary>
    /// Builds the Analyse from the registry state and the options; the caller then hands it to
    /// ProcessusOuverts, ServiceDemande, ChangerPortee and Installer, which all read its Portee,
    /// Dossier and Mode.
    /// </summary>
    public Analyse Analyser(OptionsInstallation o)
    {
        // existante holds what Detection.Nm reports, and its non-null Dossier decides the first
        // branch below. anciennes lists the installs left by older installers and may be empty.
        var existante = Detection.Nm(_cfg, _sys.Registre);
        var anciennes = Detection.Anciennes(_cfg, _sys.Registre);
        Portee cible;
        string dossier;
        ModeInstallation mode;
        var dossierImpose = false;
        var porteeModifiable = false;
        // The branches are checked in priority order: an existing install by this engine wins over
        // older installs, which win over a fresh install.
        if (existante?.Dossier is not null)
        {
            // Already installed: reinstall / update at that scope. The scope can change
            // from the current user to the machine.
            cible = existante.Portee;
            dossier = existante.Dossier;
            dossierImpose = true;
            // The sign of the comparison picks the mode. A positive result (configured version
            // ahead of the installed one) gives an update, zero gives a repair, and a negative one
            // gives a reinstallation over a newer version.
            var cmp = Detection.ComparerVersions(_cfg.Version, existante.Version);
            mode = cmp > 0 ? ModeInstallation.Mise_a_jour
                 : cmp == 0 ? ModeInstallation.Reparation
                 : ModeInstallation.Reinstallation;
            // porteeModifiable becomes Analyse.PorteeModifiable whatever o.Portee holds. Only
            // an explicit "machine" option switches the target right away; otherwise
            // AppliquerPorteeParDefaut or ChangerPortee may switch it later.
            if (existante.Portee == Portee.Utilisateur && _cfg.Service is not null)
            {
                // Service product at the current user: the scope may change to the machine,
                // which the service needs.
                porteeModifiable = true;
                if (o.Portee == "machine")
                {
                    cible = Portee.Machine;
                    // Passing the user folder lets DossierMachine reject a typed folder that is
                    // the same as the per-user install and fall back to the machine default.
                    dossier = DossierMachine(existante.Dossier, o.Dossier);
                }
            }
        }
        else if (anciennes.FirstOrDefault(a => a.Dossier is not null)
                 is { } anc)
        {
            // No installation of this manager, but an old application (Inno, NSIS): the manager is
            // installed at that scope in the same folder, and the old one is removed.
            cible = anc.Portee;
            // Only the first older install that has a folder is used for scope and folder; all of
            // anciennes are still removed during Installer.
            dossier = anc.Dossier!;
            dossierImpose = true;
            mode = ModeInstallation.Migration;
        }
        else
        {
            // New installation: scope proposed by the product, folder in the choice.
            cible = o.Portee == "machine" || (o.Portee is null && _cfg.ParMachine) ? Portee.Machine : Portee.Utilisateur;
            // An empty or blank folder option gives the known Programmes folder for the chosen
            // scope joined with DossierRelatif; a typed folder goes through DossierChoisi.
            dossier = string.IsNullOrWhiteSpace(o.Dossier)
                ? Path.Combine(_sys.Dossier(DossierConnu.Programmes, cible), _cfg.DossierRelatif)
                : DossierChoisi(o.Dossier);
            mode = ModeInstallation.Nouvelle;
        }

        // Administrator rights are counted as required for a machine target and also when any
        // older install sits in a machine hive, because RetirerAncienne runs its uninstaller and
        // deletes its keys there.
        var administrateur = cible == Portee.Machine || anciennes.Any(x => x.Portee == Portee.Machine);
        // ServiceInstalle is true only when the scope stays the same and a service is known for
        // the existing folder, either from its manifest or because Windows still reports the
        // configured service. It feeds the default of the service checkbox.
        var serviceInstalle = existante?.Dossier is not null && cible == existante.Portee
                              && ServiceExistant(ManifesteInstallation.Lire(existante.Dossier)) is not null;
        // Compares major versions only. For example, configured "3.2.1" becomes "3.0.0" and
        // installed "2.9.0" becomes "2.0.0", so the result is positive and the licence is shown
        // again. A missing installed version counts as "0", which becomes "0.0.0".
        var nouvelleMajeure = existante is not null
                              && Detection.ComparerVersions(Majeure(_cfg.Version), Majeure(existante.Version ?? "0")) > 0;

        // Dossier is normalised with GetFullPath here, so later MemeDossier checks and the
        // staging-folder names work on absolute paths. BesoinAdministrateur stays false when the
        // process is already elevated.
        var analyse = new Analyse
        {
            Mode = mode,
            Existante = existante,
            Anciennes = anciennes,
            Dossier = Path.GetFullPath(dossier),
            Portee = cible,
            DossierImpose = dossierImpose,
            PorteeModifiable = porteeModifiable,
            BesoinAdministrateur = administrateur && !_sys.EstAdministrateur,
            AfficherContrat = mode is ModeInstallation.Nouvelle or ModeInstallation.Migration || nouvelleMajeure,
            EspaceNecessaire = _charge.Index.TailleTotale,
            ServiceInstalle = serviceInstalle,
        };
        _j.Ecrire(
            $"Analyse : {mode}, portée {cible}{(analyse.ChangementPortee ? $" (changement de portée : installation de l'utilisateur courant « {existante!.Dossier} » remplacée)" : "")}, dossier « {analyse.Dossier} », " +
            $"installée : {existante?.Version ?? "non"}, " +
            $"anciennes : {(anciennes.Count == 0 ? "aucune" : string.Join(", ", anciennes.Select(x => $"{x.Type} {x.Version} ({x.Ruche})")))}, " +
            $"administrateur : {_sys.EstAdministrateur}");
        return analyse;
    }

    /// <summary>
    /// Keeps the text before the first dot and appends ".0.0": "2.5.1" gives "2.0.0" and "10" gives
    /// "10.0.0".
    /// </summary>
    private static string Majeure(string v) => v.Split('.')[0] + ".0.0";

    /// <summary>
    /// Chooses the folder for a move to machine scope. A typed folder is normalised by
    /// DossierChoisi, but an empty one, or one equal to the current per-user folder, is replaced by
    /// Programmes (machine) joined with DossierRelatif, so the machine install never lands in the
    /// user's folder.
    /// </summary>
    private string DossierMachine(string dossierUtilisateur, string? saisi)
    {
        var dossier = string.IsNullOrWhiteSpace(saisi) ? "" : DossierChoisi(saisi);
        if (dossier.Length == 0 || MemeDossier(dossier, dossierUtilisateur))
            dossier = Path.Combine(_sys.Dossier(DossierConnu.Programmes, Portee.Machine), _cfg.DossierRelatif);
        return dossier;
    }

    /// <summary>
    /// Paths are made absolute, trailing separators are trimmed and the comparison ignores case, so
    /// "C:\App\" and "c:\app" count as the same folder.
    /// </summary>
    private static bool MemeDossier(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>Case « pour tous les utilisateurs » cochée par défaut dans l'installeur GUI.</summary>
    public void AppliquerPorteeParDefaut(Analyse a, OptionsInstallation o)
    {
        // Acts only when the scope is modifiable (a per-user install of a service product), no
        // scope was given in the options, and the product prefers machine scope.
        if (!a.PorteeModifiable || o.Portee is not null || !_cfg.ParMachine)
            return;
        // Writing o.Portee records the choice, so a second call returns at the guard above.
        o.Portee = "machine";
        // dossierParDefaut has no effect in ChangerPortee's modifiable branch, which always
        // derives the folder from the existing install.
        ChangerPortee(a, Portee.Machine, dossierParDefaut: true);
        _j.Ecrire("Portée proposée : pour tous les utilisateurs (produit « machine ») ; dossier « " + a.Dossier + " »");
    }

    /// <summary>Service proposé (service configuré et installation pour tous les utilisateurs demandée).</summary>
    public bool ServicePropose(Analyse a) => _cfg.Service is not null && a.Portee == Portee.Machine;

    /// <summary>Case « Installer le compagnon de service Windows » : service proposé, droits
    /// d'administrateur, et case cochée (à défaut de choix, <see cref="ServiceParDefaut"/>).</summary>
    public bool ServiceDemande(Analyse a, OptionsInstallation o) =>
        ServicePropose(a) && _sys.EstAdministrateur && (o.Service ?? ServiceParDefaut(a));

    /// <summary>Défaut de la case du service : cochée pour une nouvelle installation et une
    /// migration, si le service est déjà installé, ou au changement de portée.</summary>
    public static bool ServiceParDefaut(Analyse a) =>
        a.Mode is ModeInstallation.Nouvelle or ModeInstallation.Migration
        || a.ServiceInstalle || a.ChangementPortee;

    /// <summary>Le service à maintenir : celui du manifeste, sinon la description du produit tant
    /// que le service Windows existe.</summary>
    private ServiceInstalle? ServiceExistant(ManifesteInstallation? precedent)
    {
        // A service recorded in the manifest takes priority. Otherwise the configured service is
        // used only while Windows still reports it, and a Win32Exception from the query (for
        // example access refused) counts as no service.
        if (precedent?.Service is not null)
            return precedent.Service;
        if (_cfg.Service is null)
            return null;
        try
        {
            if (_sys.Services.Etat(_cfg.Service.Nom) == EtatService.Absent)
                return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
        // Only the fields needed to stop the service and remove its firewall rule are filled.
        // Commande and the other launch fields stay unset because they are not known here.
        return new ServiceInstalle
        {
            Nom = _cfg.Service.Nom,
            NomAffiche = _cfg.Service.NomAffiche,
            DelaiArret = _cfg.Service.DelaiArret,
            RegleParefeu = _cfg.Service.PareFeu is not null ? _cfg.Service.NomAffiche : null,
        };
    }

    /// <summary>Le service à installer pour ce dossier (manifeste complété avec les jetons).</summary>
    public ServiceInstalle DecrireService(Chemins ch)
    {
        // Throws when the product declares no service, so callers must first check
        // ConfigProduit.Service, as ServicePropose does.
        var s = _cfg.Service ?? throw new InvalidOperationException("aucun service déclaré");
        // Every path-like field goes through Chemins.Developper, so tokens resolve against the
        // folder and scope given to the Chemins. A missing working folder defaults to the "{app}"
        // token.
        return new ServiceInstalle
        {
            Nom = s.Nom,
            NomAffiche = s.NomAffiche,
            Commande = ch.Developper(s.Commande),
            Arguments = s.Arguments.Select(ch.Developper).ToList(),
            DossierTravail = ch.Developper(s.DossierTravail ?? "{app}"),
            Environnement = s.Environnement.ToDictionary(kv => kv.Key, kv => ch.Developper(kv.Value)),
            DelaiArret = s.DelaiArret,
            DossierDonnees = s.DossierDonnees is null ? null : ch.Developper(s.DossierDonnees),
            Compte = s.CompteWindows,
            RegleParefeu = s.PareFeu is not null ? s.NomAffiche : null,
        };
    }

    /// <summary>Ligne de commande enregistrée dans **ImagePath** : un seul espace avant
    /// `--service=` (format réellement exécutable).</summary>
    public static string LigneDeCommandeService(string dossierApp, string nom)
        => "\"" + Path.Combine(dossierApp, "nm-service.exe") + "\" --service=" + nom;

    /// <summary>Valeur placée entre guillemets dans une commande netsh (guillemets retirés).</summary>
    private static string EntreGuillemets(string? v) => (v ?? "").Replace("\"", "");

    /// <summary>Arrêt du service (désinstallation, migration, mise à jour). Délai : le délai déclaré + 30 s de marge.</summary>
    internal static void ArreterService(ISysteme sys, ServiceInstalle s, Journal j)
    {
        bool arrete;
        try
        {
            // The timeout is the declared stop delay plus 30 seconds; for example, DelaiArret 15
            // gives a 45-second wait.
            arrete = sys.Services.Arreter(s.Nom, TimeSpan.FromSeconds(s.DelaiArret + 30));
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // A Win32Exception from the stop and a plain false result both end as
            // InstallationEchouee with the value 4 and the same message; the Win32Exception is
            // kept as the inner exception.
            throw new InstallationEchouee(
                Textes.T("Le service Windows {0} ne s'est pas arrêté. Arrêtez-le dans « Services », puis relancez l'opération.", s.NomAffiche), 4, e);
        }
        if (!arrete)
            throw new InstallationEchouee(
                Textes.T("Le service Windows {0} ne s'est pas arrêté. Arrêtez-le dans « Services », puis relancez l'opération.", s.NomAffiche), 4);
        j.Ecrire($"Service « {s.Nom} » arrêté");
    }

    /// <summary>Suspend le service pour la copie des fichiers : démarrage « désactivé » (sauvegarde du
    /// démarrage d'origine dans le registre), puis arrêt – sans redémarrage automatique : après
    /// l'installation, le redémarrage n'est fait que si le service était en marche.</summary>
    private ServiceSuspendu? SuspendreService(ServiceInstalle s, string? dossier, IProgress<Avancement>? p)
    {
        // Reprise d'une installation interrompue : remet le démarrage mémorisé avant tout.
        RetablirDemarrage(_sys, s.Nom, _j);
        // Called before any file is touched. The start-type restore on the line above clears a
        // value left by an earlier interrupted run, so the start type saved below is the real one
        // and not "disabled".
        var etat = _sys.Services.Etat(s.Nom);
        if (etat == EtatService.Absent)
            return null;
        // A service that stopped on an error still counts as running, so it is restarted after the
        // installation or after a failure.
        var enMarche = etat != EtatService.Arrete || _sys.Services.ArreteSurErreur(s.Nom);
        var demarrage = _sys.Services.Demarrage(s.Nom);
        // The original start type is saved to the machine hive, under a value named after the
        // service, before the service is disabled. RetablirDemarrage can then put it back even if
        // this process dies. Nothing is saved when the start type is unknown or already disabled.
        if (demarrage is { } d and not DemarrageService.Desactive)
        {
            try
            {
                _sys.Registre.EcrireTexte(Ruche.Machine, "Software\\PelsaVel\\ZalneVo\\Services suspendus", s.Nom, d.ToString());
                _sys.Services.ChangerDemarrage(s.Nom, DemarrageService.Desactive);
                _j.Ecrire($"Service « {s.Nom} » suspendu pendant l'installation (démarrage {d} → désactivé ; {etat}{(etat == EtatService.Arrete && enMarche ? ", arrêté sur erreur" : "")})");
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException
                                           or UnauthorizedAccessException or System.Security.SecurityException)
            {
                _j.Ecrire($"Avertissement : service « {s.Nom} » non suspendu ({e.Message})");
                // Deleting the saved value after a failure means no later RetablirDemarrage
                // changes the start type, since the change to disabled may not have happened.
                _sys.Registre.SupprimerValeur(Ruche.Machine, "Software\\PelsaVel\\ZalneVo\\Services suspendus", s.Nom);
            }
        }
        // An already stopped service is not stopped again; one that stopped on an error is still
        // returned with EtaitEnMarche true.
        if (etat != EtatService.Arrete)
        {
            p?.Report(new Avancement(0.06, Textes.T("Arrêt du service {0}…", s.NomAffiche)));
            try { ArreterService(_sys, s, _j); }
            catch (InstallationEchouee)
            {
                // The start type is restored before rethrowing, so a failed stop does not leave
                // the service disabled.
                RetablirDemarrage(_sys, s.Nom, _j);
                throw;
            }
            // Waits up to 10 seconds for service processes in the old folder to exit before any
            // folder is moved.
            AttendreFinDuService(_cfg, _sys, dossier);
        }
        return new ServiceSuspendu(s, enMarche);
    }

    /// <summary>Rétablit le démarrage mémorisé d'un service suspendu (par une opération
    /// interrompue) ; ne fait rien sinon. Ne ramène le type que s'il est toujours « désactivé ».</summary>
    internal static void RetablirDemarrage(ISysteme sys, string nom, Journal j)
    {
        // The value exists only while a suspension is pending; without it there is nothing to
        // restore.
        var memo = sys.Registre.LireTexte(Ruche.Machine, "Software\\PelsaVel\\ZalneVo\\Services suspendus", nom);
        if (memo is null)
            return;
        // The saved start type is put back only if the service is still disabled, so a start type
        // changed since the suspension is kept. The saved value is deleted in every case, even
        // when it cannot be parsed.
        if (Enum.TryParse<DemarrageService>(memo, out var type)
            && sys.Services.Demarrage(nom) == DemarrageService.Desactive)
        {
            sys.Services.ChangerDemarrage(nom, type);
            j.Ecrire($"Service « {nom} » : démarrage {type} rétabli");
        }
        sys.Registre.SupprimerValeur(Ruche.Machine, "Software\\PelsaVel\\ZalneVo\\Services suspendus", nom);
    }

    /// <summary>Supprime la règle pare-feu du service ; ne fait rien s'il n'y en a pas.</summary>
    internal static void RetirerRegleService(ISysteme sys, ServiceInstalle s, Journal j)
    {
        // A null rule name means no firewall rule was recorded for this service.
        if (s.RegleParefeu is null)
            return;
        // netsh's exit code is only logged, so removing a rule that does not exist does not stop
        // the caller.
        var code = sys.Executer(sys.ProgrammeSysteme(@"System32\netsh.exe"),
            $"advfirewall firewall delete rule name=\"{EntreGuillemets(s.RegleParefeu)}\"", TimeSpan.FromSeconds(30));
        j.Ecrire($"Pare-feu : règle « {s.RegleParefeu} » du service supprimée ({code})");
    }

    /// <summary>Échec de l'installation alors que le service avait été arrêté pour la copie :
    /// rétablit le démarrage mémorisé et redémarre le service s'il était en marche pendant la copie.
    /// Retourne toujours <c>false</c> (« pas réalisée ») ; les problèmes de relance sont
    /// notés dans le journal et n'écrasent pas l'erreur d'origine.</summary>
    private bool RelancerServiceApresEchec(ServiceSuspendu? suspendu, Exception e)
    {
        // Runs as the exception filter around the body of Installer. It always returns false, so
        // the original exception keeps propagating, and its side effects run before the stack
        // unwinds.
        if (suspendu == null)
            return false;
        var s = suspendu.Service;
        try
        {
            RetablirDemarrage(_sys, s.Nom, _j);
            // The start type is restored even for a service that was stopped before the copy; only
            // a service that was running is started again.
            if (!suspendu.EtaitEnMarche)
                return false;
            _sys.Services.Demarrer(s.Nom);
            _j.Ecrire($"Installation interrompue ({e.Message}) : service « {s.Nom} » redémarré");
        }
        catch (Exception r) when (r is System.ComponentModel.Win32Exception or InvalidOperationException
                                      or IOException or UnauthorizedAccessException)
        {
            // Failures while restoring are logged instead of thrown, so the caller still sees the
            // installation's own error.
            _j.Ecrire($"Avertissement : service « {s.Nom} » non rétabli après l'échec ({r.Message})");
        }
        return false;
    }

    /// <summary>Gestion du service en fin de mise en place : retrait (case décochée ou service
    /// abandonné par le produit) ou création/mise à jour + démarrage selon les cases.</summary>
    private void IntegrerService(Analyse a, OptionsInstallation o, ManifesteInstallation m,
        ServiceInstalle? existant, bool etaitEnMarche, IProgress<Avancement>? p)
    {
        // ServiceDemande requires a configured service, machine scope, administrator rights and
        // the checkbox (or its default), so any of these missing leads here.
        if (!ServiceDemande(a, o))
        {
            // Removal needs administrator rights. Without them the existing service is left in
            // place and only the reason is logged.
            if (existant is not null && _sys.EstAdministrateur)
            {
                ArreterService(_sys, existant, _j);
                _sys.Services.Supprimer(existant.Nom);
                RetirerRegleService(_sys, existant, _j);
                _j.Ecrire($"Service « {existant.Nom} » retiré (case décochée ou service abandonné par le produit) ; données conservées");
            }
            else if (_cfg.Service is not null)
            {
                // The reasons are tested in order: per-user scope, then no administrator rights,
                // then the box being unchecked.
                _j.Ecrire(a.Portee != Portee.Machine
                    ? "Service Windows non installé : installation pour l'utilisateur courant (il faut une installation pour tous les utilisateurs)"
                    : !_sys.EstAdministrateur
                        ? "Service Windows non installé : droits d'administrateur absents"
                        : "Service Windows non installé : case décochée");
            }
            // Bilan is set only when the product declares a service. A product that dropped its
            // service leaves Bilan at SansObjet even after the old service is removed.
            if (_cfg.Service is not null)
                Bilan = new BilanService(EtatFinalService.NonInstalle, _cfg.Service.NomAffiche,
                    a.Portee != Portee.Machine ? Textes.T("installation pour l'utilisateur courant seulement.") :
                    !_sys.EstAdministrateur ? Textes.T("droits d'administrateur absents.") : Textes.T("option décochée."));
            return;
        }
        p?.Report(new Avancement(0.96, Textes.T("Installation du service Windows…")));
        // Passing null for demarrer lets PoserService decide: start on creation unless the start
        // mode is manual, otherwise start only if the service was running before the installation.
        Bilan = PoserService(a.Dossier, m, existant, demarrer: null, etaitEnMarche);
    }

    /// <summary>Crée ou met à jour le service Windows et son manifeste, pose la règle
    /// du pare-feu, et démarre le service si `demarrer` le demande : <c>true</c> → démarrage,
    /// <c>false</c> → pas de démarrage, <c>null</c> → à la création, démarrage si le démarrage
    /// n'est pas manuel ; sinon, démarrage si le service était en marche.</summary>
    internal BilanService PoserService(string dossier, ManifesteInstallation m,
        ServiceInstalle? existant, bool? demarrer, bool etaitEnMarche)
    {
        // Requires ConfigProduit.Service; IntegrerService only calls this after ServiceDemande,
        // which checks it.
        var s = _cfg.Service!;
        // Service paths are always expanded for machine scope, matching ServicePropose, which
        // offers the service only for machine installs.
        var sI = DecrireService(new Chemins(_sys, Portee.Machine, dossier));
        bool cree;
        try
        {
            // Restores a start type left disabled by a suspension before CreerOuMettreAJour runs,
            // so the update starts from the real start type.
            if (existant is not null)
                RetablirDemarrage(_sys, existant.Nom, _j);
            // When the service name changed between versions, the old service and its rule are
            // removed, and existant is cleared so the later rule removal does not run again for
            // it.
            if (existant is not null && !string.Equals(existant.Nom, sI.Nom, StringComparison.OrdinalIgnoreCase))
            {
                // Nom du service modifié entre deux versions : l'ancien service et sa règle sont retirés.
                _sys.Services.Supprimer(existant.Nom);
                RetirerRegleService(_sys, existant, _j);
                existant = null;
            }
            // CreerOuMettreAJour returns true when it created the service. The flags come from the
            // configured start mode: automatic unless "manuel", and delayed only for
            // "automatique-differe".
            cree = _sys.Services.CreerOuMettreAJour(new DefinitionService(
                sI.Nom, sI.NomAffiche, s.Description, LigneDeCommandeService(dossier, sI.Nom),
                sI.Compte, s.Demarrage != "manuel", s.Demarrage == "automatique-differe", s.RedemarrerSiEchec));
            _j.Ecrire($"Service « {sI.Nom} » {(cree ? "créé" : "mis à jour (compte et démarrage du poste conservés)")} : {sI.Commande} ({sI.Compte})");
            // The data folder is prepared for the service account only on creation or when it is
            // missing, so an existing folder keeps its permissions.
            if (sI.DossierDonnees is not null)
            {
                // Dossier des données préparé pour le compte du service à la création du service,
                // ou s'il manque.
                if (cree || !Directory.Exists(sI.DossierDonnees))
                {
                    _sys.Services.PreparerDossier(sI.DossierDonnees, sI.Compte);
                    _j.Ecrire($"Dossier des données du service : {sI.DossierDonnees} (modification pour {sI.Compte})");
                }
            }
            // Reached only when the existing service keeps the same name; its recorded rule name
            // may differ from the new one, so it is deleted here.
            if (existant is not null)
                RetirerRegleService(_sys, existant, _j);
            // Any rule with the new name is deleted first so repeated installs do not stack
            // duplicates. Spaces are stripped from the profiles, so "private, public" becomes
            // "private,public" for netsh.
            if (s.PareFeu is { } fw)
            {
                var netsh = _sys.ProgrammeSysteme(@"System32\netsh.exe");
                _sys.Executer(netsh, $"advfirewall firewall delete rule name=\"{EntreGuillemets(sI.RegleParefeu)}\"",
                    TimeSpan.FromSeconds(30));
                var comm = $"advfirewall firewall add rule name=\"{EntreGuillemets(sI.RegleParefeu)}\" dir=in action=allow " +
                           $"program=\"{EntreGuillemets(sI.Commande)}\" protocol={fw.Protocole} localport={fw.Port} " +
                           $"profile={fw.Profils.Replace(" ", "")} enable=yes";
                var codeFw = _sys.Executer(netsh, comm, TimeSpan.FromSeconds(30));
                _j.Ecrire($"Pare-feu du service : {comm} → {codeFw}");
                // Unlike the product rules in Integrer, a non-zero netsh code here is turned into
                // an exception, which the catch below converts into an installation failure.
                if (codeFw != 0)
                    throw new InvalidOperationException($"règle du pare-feu non créée (netsh : code {codeFw})");
            }
            m.Service = sI;
            // nm-service.exe is inserted just before the last entry, which in the list built by
            // Installer is the manifest file itself. Math.Max gives index 0 on an empty list.
            if (!m.Fichiers.Contains("nm-service.exe", StringComparer.OrdinalIgnoreCase))
                m.Fichiers.Insert(Math.Max(0, m.Fichiers.Count - 1), "nm-service.exe");
            m.Ecrire(dossier);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
                                      or IOException or UnauthorizedAccessException
                                      or System.Security.Principal.IdentityNotMappedException)
        {
            // The full exception, including its stack trace, goes to the log, while the user
            // message carries only e.Message.
            _j.Ecrire($"Échec du service « {sI.Nom} » : {e}");
            throw new InstallationEchouee(Textes.T("Le service Windows {0} n'a pas pu être installé : {1}", sI.NomAffiche, e.Message), 1, e);
        }
        // An explicit true or false wins. With null, a new service starts unless its start mode is
        // manual, and an updated one starts only if it was running; for example, an update of a
        // service that was stopped leaves it stopped.
        var aDemarrer = demarrer ?? (cree ? s.Demarrage != "manuel" : etaitEnMarche);
        if (aDemarrer)
        {
            try
            {
                _sys.Services.Demarrer(sI.Nom);
                _j.Ecrire($"Service « {sI.Nom} » démarré");
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                _j.Ecrire($"Avertissement : service « {sI.Nom} » installé mais non démarré : {e.Message}");
                // A failed start is reported in the result rather than thrown, because the service
                // itself is installed.
                return new BilanService(EtatFinalService.EchecDemarrage, sI.NomAffiche, e.Message);
            }
        }
        EtatService final;
        // A query failure is recorded as Autre, which the result then reports as stopped.
        try { final = _sys.Services.Etat(sI.Nom); } catch (System.ComponentModel.Win32Exception) { final = EtatService.Autre; }
        _j.Ecrire($"État du service « {sI.Nom} » : {final}");
        // Only the starting and running states count as running.
        return new BilanService(final is EtatService.Demarrage or EtatService.Execution
                                    ? EtatFinalService.EnMarche
                                    : EtatFinalService.Arrete,
                                sI.NomAffiche, null);
    }
    /// <summary>--installer-service : installe ou répare le service déclaré d'une installation pour
    /// tous les utilisateurs, puis le démarre. Codes : 0, 3 droits d'administrateur absents, 5 aucune
    /// installation pour tous les utilisateurs, 6 aucun service déclaré, 7 service non démarré.</summary>
    public static int InstallerOuReparerService(ConfigProduit cfg, ISysteme sys, Journal j, string? dossier,
        string exe, out BilanService bilan)
    {
        bilan = BilanService.SansObjet;
        // Sans dossier désigné : celui du programme s'il porte le manifeste, sinon celui enregistré.
        var ici = Path.GetDirectoryName(exe);
        dossier ??= ici is not null && File.Exists(Path.Combine(ici, "nm-installation.json")) ? ici : null;
        var i = new Desinstallateur(cfg, sys, j).Trouver(dossier);
        if (i?.Manifeste is null || i.Portee != Portee.Machine)
        {
            j.Ecrire("Service Windows : aucune installation pour tous les utilisateurs");
            return 5;
        }
        if (cfg.Service is null)
        {
            j.Ecrire("Service Windows : aucun service déclaré par le produit");
            return 6;
        }
        if (!sys.EstAdministrateur)
        {
            j.Ecrire("Service Windows : droits d'administrateur absents");
            return 3;
        }
        var ins = new Installateur(cfg, sys, j);
        try
        {
            // Compagnon du service : copie du désinstalleur, s'il manque.
            var compagnon = Path.Combine(i.Dossier, "nm-service.exe");
            if (!File.Exists(compagnon))
                File.Copy(Path.Combine(i.Dossier, i.Manifeste.Desinstalleur ?? NomDesinstalleurDe(cfg)), compagnon);
            bilan = ins.PoserService(i.Dossier, i.Manifeste, ins.ServiceExistant(i.Manifeste), demarrer: true, etaitEnMarche: false);
        }
        catch (Exception e) when (e is InstallationEchouee or IOException or UnauthorizedAccessException)
        {
            j.Ecrire("Échec : " + e.Message);
            Console.Error.WriteLine(e.Message);
            return (e as InstallationEchouee)?.Code ?? 1;
        }
        return bilan.Etat == EtatFinalService.EnMarche ? 0 : 7;
    }

    /// <summary>Normalise le dossier saisi : ajoute le dossier du produit à un dossier existant non
    /// vide qui ne contient pas déjà le produit.</summary>
    public string DossierChoisi(string saisi)
    {
        // Whitespace and then quotes are trimmed, and environment variables are expanded before
        // the path is made absolute. For example, "%ProgramFiles%\Tools" becomes a full path under
        // Program Files.
        var dossier = Path.GetFullPath(Environment.ExpandEnvironmentVariables(saisi.Trim().Trim('"')));
        // Dossier existant et non vide, sans manifeste ni exécutable du produit : le dossier du
        // produit y est ajouté.
        var nonVide = Directory.Exists(dossier) && Directory.EnumerateFileSystemEntries(dossier).Any();
        // A non-empty folder that holds neither this product's manifest nor its executable gets
        // the last segment of DossierRelatif appended. For example, with DossierRelatif
        // "Vendor\App", "D:\Tools" becomes "D:\Tools\App". Missing or empty folders are kept as
        // typed.
        if (nonVide
            && !File.Exists(Path.Combine(dossier, "nm-installation.json"))
            && !File.Exists(Path.Combine(dossier, _cfg.Executable)))
            dossier = Path.Combine(dossier, Path.GetFileName(_cfg.DossierRelatif));
        return dossier;
    }

    /// <summary>Choix de la portée. Le dossier suit la portée tant qu'il n'est pas choisi à la main.</summary>
    public void ChangerPortee(Analyse a, Portee p, bool dossierParDefaut)
    {
        // Installation existante d'un produit à service : la portée change, le dossier suit
        // (dossier machine, ou celui de l'installation existante).
        if (a.PorteeModifiable)
        {
            // For a modifiable scope with a known existing folder, the folder follows the scope:
            // the machine default from DossierMachine, or back to the per-user folder.
            // dossierParDefaut is ignored in this branch.
            if (a.Existante?.Dossier is not null)
            {
                a.Portee = p;
                a.Dossier = Path.GetFullPath(p == Portee.Machine
                    ? DossierMachine(a.Existante.Dossier, null) : a.Existante.Dossier);
                // Recomputed with the same rule as in Analyser, so the elevation prompt follows
                // the new choice.
                a.BesoinAdministrateur = (p == Portee.Machine || a.Anciennes.Any(x => x.Portee == Portee.Machine))
                                         && !_sys.EstAdministrateur;
                return;
            }
        }
        // Dossier imposé (installation existante, migration) : portée et dossier inchangés.
        if (a.DossierImpose)
            return;
        // New installs only: the scope always changes, but a folder chosen by hand is kept unless
        // dossierParDefaut asks for the default of the new scope.
        a.Portee = p;
        if (dossierParDefaut)
            a.Dossier = Path.Combine(_sys.Dossier(DossierConnu.Programmes, p), _cfg.DossierRelatif);
        a.BesoinAdministrateur = (p == Portee.Machine || a.Anciennes.Any(x => x.Portee == Portee.Machine))
                                 && !_sys.EstAdministrateur;
    }

    /// <summary>Processus ouverts du logiciel dans le dossier d'installation et, au changement de
    /// portée, dans le dossier de l'installation pour l'utilisateur courant. Les processus du
    /// service sont exclus (voir <see cref="ProcessusDuLogiciel"/>).</summary>
    public IReadOnlyList<ProcessusOuvert> ProcessusOuverts(Analyse a)
    {
        // Service processes are already excluded by ProcessusDuLogiciel, so the callback in
        // FermerLogiciel is never asked to close the service.
        var procs = ProcessusDuLogiciel(_cfg, _sys, a.Dossier);
        // On a scope change the old per-user folder is searched too, unless it is gone or resolves
        // to the target folder. Processes found in both folders are counted once by Id.
        if (a.ChangementPortee
            && a.Existante?.Dossier is { } ancien
            && Directory.Exists(ancien)
            && !MemeDossier(ancien, a.Dossier))
            procs = procs.Concat(ProcessusDuLogiciel(_cfg, _sys, ancien))
                         .DistinctBy(x => x.Id).ToList();
        return procs;
    }

    /// <summary>Programmes du service pour ce dossier, selon le manifeste, sinon selon le produit :
    /// son nom, le compagnon `nm-service.exe` et sa commande. <c>null</c> sans service.</summary>
    private static ProgrammesService? ProgrammesDuService(ConfigProduit cfg, ISysteme sys, string dossier)
    {
        // The manifest in the folder takes priority. The configured service name is the fallback,
        // and null is returned when neither names a service.
        var m = ManifesteInstallation.Lire(dossier);
        var nom = m?.Service?.Nom ?? cfg.Service?.Nom;
        if (string.IsNullOrEmpty(nom))
            return null;
        // A non-empty command from the manifest is used as is; otherwise the configured command is
        // expanded for machine scope against this folder.
        var commande = m?.Service?.Commande is { Length: > 0 } c
            ? c
            : cfg.Service is { } s ? new Chemins(sys, Portee.Machine, dossier).Developper(s.Commande) : null;
        // The list holds the companion nm-service.exe in the folder plus the service command, with
        // empty entries dropped and all paths made absolute for comparison in Contient.
        var fichiers = new[] { Path.Combine(dossier, "nm-service.exe"), commande }
            .Where(x => !string.IsNullOrEmpty(x))
            .Select(x => Path.GetFullPath(x!)).ToArray();
        return new ProgrammesService(nom, fichiers);
    }

    /// <summary>Processus ouverts pour ce dossier, hors ceux du service. Service inconnu
    /// (manifeste et produit sans service), absent, arrêté ou refusant l'accès : aucune exclusion.</summary>
    public static IReadOnlyList<ProcessusOuvert> ProcessusDuLogiciel(ConfigProduit cfg, ISysteme sys, string dossier)
    {
        // A missing folder yields an empty list without querying processes.
        if (!Directory.Exists(dossier))
            return [];
        var procs = sys.ProcessusDans(dossier);
        if (procs.Count == 0
            || ProgrammesDuService(cfg, sys, dossier) is not { } service)
            return procs;
        try
        {
            // Exclusion happens only while the service is active. When the service is absent,
            // stopped or cannot be queried, its executables count as ordinary open programs that
            // must be closed.
            if (sys.Services.Etat(service.Nom) is EtatService.Absent or EtatService.Arrete)
                return procs;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return procs;
        }
        return [.. procs.Where(p => !service.Contient(p))];
    }

    /// <summary>Attend (10 s au plus) la fin des processus du service dans ce dossier.</summary>
    internal static void AttendreFinDuService(ConfigProduit cfg, ISysteme sys, string? dossier)
    {
        // Returns at once when there is no folder, the folder is missing, or no service is known
        // for it.
        if (dossier is null || !Directory.Exists(dossier)
            || ProgrammesDuService(cfg, sys, dossier) is not { } service)
            return;
        var limite = DateTime.UtcNow.AddSeconds(10);
        // Polls every 250 ms and returns once no process matches or 10 seconds have passed; a
        // timeout does not raise an error.
        while (sys.ProcessusDans(dossier).Any(service.Contient) && DateTime.UtcNow < limite)
            Thread.Sleep(250);
    }

    /// <summary>
    /// Returned by SuspendreService. EtaitEnMarche decides whether the service is restarted after
    /// success or failure.
    /// </summary>
    private sealed record ServiceSuspendu(ServiceInstalle Service, bool EtaitEnMarche);

    private sealed record ProgrammesService(string Nom, string[] Fichiers)
    {
        /// <summary>
        /// Matches on the absolute path of the process's executable, ignoring case.
        /// </summary>
        public bool Contient(ProcessusOuvert p) => Fichiers.Contains(Path.GetFullPath(p.Chemin), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects the Analyse from Analyser (optionally adjusted). fermer is asked to close listed
    /// processes and returns false when they stay open. Returns the manifest written into the
    /// install folder.
    /// </summary>
    public ManifesteInstallation Installer(Analyse a, OptionsInstallation o, IProgress<Avancement>? p,
        Func<IReadOnlyList<ProcessusOuvert>, bool> fermer, CancellationToken annulation = default)
    {
        if (a.BesoinAdministrateur)
            throw new InstallationEchouee(Textes.T("Droits d'administrateur nécessaires."), 3);
        // Bilan is reset first, so a failed run does not show a service result from an earlier
        // run.
        Bilan = BilanService.SansObjet;
        VerifierArchitecture();
        _j.Ecrire($"Installation de {_cfg.Nom} {_cfg.Version} ({_charge.Index.NombreFichiers} fichiers, {Textes.Taille(_charge.Index.TailleTotale)}) dans « {a.Dossier} »");

        // Charge vérifiée entièrement avant toute modification.
        p?.Report(new Avancement(0.01, Textes.T("Vérification de l'installeur…")));
        // The integrity check reports progress from 0.01 to 0.06; a fraction of 0.5, for example,
        // reports 0.035. A failure stops the run before anything on disk or in the registry has
        // changed.
        if (!_charge.VerifierIntegrite(new ProgressionSynchrone<double>(f =>
                p?.Report(new Avancement(0.01 + f * 0.05, Textes.T("Vérification de l'installeur…")))), annulation))
            throw new InstallationEchouee(Textes.T("Le fichier d'installation est incomplet ou endommagé. Téléchargez-le de nouveau."), 1);
        _j.Ecrire("Charge vérifiée (SHA-256)");

        // Service existant (à maintenir) et état du service de la version installée avant arrêt.
        var existant = (a.Existante?.Dossier is not null || _cfg.Service is not null)
            ? ServiceExistant(a.Existante?.Dossier is null ? null : ManifesteInstallation.Lire(a.Existante.Dossier))
            : null;
        // The service to keep is looked up only when there is an existing install or a configured
        // service. It is suspended only when running elevated, because changing its start type and
        // stopping it need administrator rights.
        var suspendu = existant is not null && _sys.EstAdministrateur
            ? SuspendreService(existant, a.Existante?.Dossier, p) : null;

        // The filter on this try calls RelancerServiceApresEchec on any exception. It restores and
        // restarts the suspended service, then lets the exception propagate unchanged.
        try
        {
        p?.Report(new Avancement(0.06, Textes.T("Fermeture de {0}…", _cfg.Nom)));
        // The first close also covers processes running from the folders of older installs, before
        // their uninstallers run.
        FermerLogiciel(a, fermer, anciennes: true);

        // Retrait des actions de l'ancienne version (anciennes installations, migration).
        foreach (var anc in a.Anciennes)
        {
            // Cancellation is checked before each older install, so a cancel never interrupts an
            // uninstaller already running.
            annulation.ThrowIfCancellationRequested();
            p?.Report(new Avancement(0.08, Textes.T("Retrait de l'ancienne version…")));
            RetirerAncienne(anc);
        }

        // Copie des fichiers dans `.nm-nouveau` à côté du dossier d'installation ; l'ancien n'est
        // remplacé qu'après la copie complète.
        var parent = Path.GetDirectoryName(a.Dossier)
                     ?? throw new InstallationEchouee(Textes.T("Dossier d'installation invalide."), 1);
        // Both working folders sit next to the install folder. For "C:\Program Files\App" they are
        // "C:\Program Files\.App.nm-nouveau" and "C:\Program Files\.App.nm-ancien", so the swap
        // stays within one parent directory.
        var nom = Path.GetFileName(a.Dossier);
        var nouveau = Path.Combine(parent, $".{nom}.nm-nouveau");
        var ancien = Path.Combine(parent, $".{nom}.nm-ancien");
        try
        {
            Directory.CreateDirectory(parent);
            // Leftovers from an interrupted run are removed before extraction.
            SupprimerDossier(nouveau);
            SupprimerDossier(ancien);
        }
        catch (UnauthorizedAccessException e)
        {
            throw new InstallationEchouee(Textes.T("Accès refusé au dossier « {0} ».", parent), 1, e);
        }

        var etape = Textes.T("Copie des fichiers…");
        List<string> fichiers;
        try
        {
            // Avancement signalé tous les 25 fichiers et au dernier.
            var n = 0;
            // Progress runs from 0.15 to 0.88, using the first two tuple values as done and total.
            // For example, 50 of 200 reports 0.15 + 0.73 × 0.25 = 0.3325. A total of zero reports
            // 0.88 at once.
            fichiers = _charge.Extraire(nouveau,
                new ProgressionSynchrone<(long, long, string)>(x =>
                {
                    // Reports only on every 25th callback or when done equals total, which limits
                    // UI updates.
                    if (++n % 25 != 0 && x.Item1 != x.Item2)
                        return;
                    p?.Report(new Avancement(0.15 + 0.73 * (x.Item2 == 0 ? 1 : (double)x.Item1 / x.Item2), etape));
                }), annulation);
            // nm-service.exe is a copy of the uninstaller written into the staging folder, made
            // only when the service is requested.
            _charge.EcrireDesinstalleur(Path.Combine(nouveau, NomDesinstalleur));
            // Compagnon du service : copie du désinstalleur.
            if (ServiceDemande(a, o))
                File.Copy(Path.Combine(nouveau, NomDesinstalleur), Path.Combine(nouveau, "nm-service.exe"), true);
        }
        catch (Exception e) when (e is not OperationCanceledException and not InstallationEchouee)
        {
            // Any other failure leaves no staging folder behind and becomes an installation
            // failure. Cancellations and existing InstallationEchouee pass through unchanged after
            // the same cleanup below.
            SupprimerDossier(nouveau);
            throw new InstallationEchouee(Textes.T("La copie des fichiers a échoué : {0}", e.Message), 1, e);
        }
        catch
        {
            SupprimerDossier(nouveau);
            throw;
        }
        _j.Ecrire($"{fichiers.Count} fichiers extraits");

        p?.Report(new Avancement(0.88, Textes.T("Mise en place…")));
        // Without an existing folder there is nothing to move aside, so only the staging folder is
        // moved in.
        var remplace = Directory.Exists(a.Dossier);
        if (remplace)
        {
            try
            {
                // Service redémarré pendant la copie : nouvel arrêt avant le déplacement du dossier.
                if (suspendu != null && _sys.Services.Etat(suspendu.Service.Nom) is var etatSvc
                    && etatSvc is not (EtatService.Absent or EtatService.Arrete))
                {
                    // Reached when the suspended service was started again during the copy, for
                    // example by something else outside the installer. It is stopped again so its
                    // files are not locked during the move.
                    _j.Ecrire($"Service « {suspendu.Service.Nom} » démarré pendant la copie");
                    ArreterService(_sys, suspendu.Service, _j);
                    AttendreFinDuService(_cfg, _sys, a.Dossier);
                }
                // This second close catches copies of the program launched during the copy; older
                // installs are not searched again.
                FermerLogiciel(a, fermer, anciennes: false);
            }
            catch
            {
                SupprimerDossier(nouveau);
                throw;
            }
            // The old folder is moved aside first. If that fails within the retry window, the
            // staging folder is removed and the message names the blocking programs when the
            // system can list them.
            if (!Deplacer(a.Dossier, ancien))
            {
                SupprimerDossier(nouveau);
                var bloquants = _sys.ApplicationsBloquant(a.Dossier);
                throw new InstallationEchouee(bloquants.Count > 0
                    ? Textes.T("Des fichiers de {0} sont encore utilisés par {1}. Fermez ce programme, puis relancez l'installation.",
                               _cfg.Nom, string.Join(", ", bloquants))
                    : Textes.T("Des fichiers de {0} sont encore utilisés. Redémarrez l'ordinateur puis relancez l'installation.",
                               _cfg.Nom), 4);
            }
        }
        // If the staging folder cannot be moved in, the old folder is moved back so the product
        // stays installed.
        if (!Deplacer(nouveau, a.Dossier))
        {
            if (remplace)
                Deplacer(ancien, a.Dossier);
            SupprimerDossier(nouveau);
            throw new InstallationEchouee(Textes.T("Impossible de créer le dossier « {0} ».", a.Dossier), 1);
        }
        // The previous manifest is read from the set-aside folder before it is deleted, so its
        // registry and shortcut entries can be undone below.
        var precedent = remplace ? ManifesteInstallation.Lire(ancien) : null;
        // A partial deletion is only logged, since the new files are already in place.
        if (remplace && !SupprimerDossier(ancien))
            _j.Ecrire($"Avertissement : ancien dossier « {ancien} » non supprimé entièrement");

        p?.Report(new Avancement(0.92, Textes.T("Raccourcis et registre…")));
        // The manifest's file list ends with the manifest file itself, which PoserService relies
        // on when it inserts nm-service.exe before the last entry.
        var m = new ManifesteInstallation
        {
            Produit = _cfg.Id,
            NomProduit = _cfg.Nom,
            Version = _cfg.Version,
            Moteur = "1.12.2",
            Architecture = _charge.Index.Architecture,
            Portee = a.Portee == Portee.Machine ? "machine" : "utilisateur",
            Dossier = a.Dossier,
            Date = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            Desinstalleur = NomDesinstalleur,
            Fichiers = [.. fichiers, NomDesinstalleur, .. ServiceDemande(a, o) ? new[] { "nm-service.exe" } : [], "nm-installation.json"],
            RaccourciBureau = o.RaccourciBureau,
            MenuDemarrer = o.MenuDemarrer,
            Associations = o.Associations,
        };
        // Integration recorded by the previous version is removed before Integrer writes it again,
        // so entries the new version no longer declares do not remain.
        if (precedent is not null)
            Desinstallateur.RetirerIntegration(_sys, precedent, _j);
        // Anciens fichiers connus du produit, retirés en migration (dossier remplacé).
        if (a.Mode == ModeInstallation.Migration)
        {
            // In a migration, the configured leftover paths are expanded for the new scope and
            // folder. Only existing files are deleted; folders are not touched.
            var ch = new Chemins(_sys, a.Portee, a.Dossier);
            foreach (var rel in _cfg.NettoyerAnciennes)
            {
                var dp = ch.Developper(rel);
                if (File.Exists(dp)) { File.Delete(dp); _j.Ecrire("Ancien fichier supprimé : " + dp); }
            }
        }
        // Integrer adds shortcuts, keys and values to the manifest, so the manifest is written
        // only after it.
        Integrer(a, o, m);
        m.Ecrire(a.Dossier);

        // Abandon de l'installation pour l'utilisateur courant (changement de portée).
        if (a.ChangementPortee)
            RetirerInstallationUtilisateur(a, fermer, annulation);

        // The start type is restored before IntegrerService, so creating, updating or removing the
        // service starts from the original setting.
        if (suspendu != null)
            RetablirDemarrage(_sys, suspendu.Service.Nom, _j);
        // Without a suspension the service counts as not running, so an update leaves a stopped
        // service stopped.
        IntegrerService(a, o, m, existant, suspendu?.EtaitEnMarche == true, p);

        p?.Report(new Avancement(1, Textes.T("Installation terminée")));
        _j.Ecrire("Installation terminée");

        return m;
        }
        catch (Exception e) when (RelancerServiceApresEchec(suspendu, e))
        {
            throw;
        }
    }

    /// <summary>Ferme le logiciel (avec les processus des anciennes installations si `anciennes`)
    /// après accord de l'utilisateur ; échec s'il reste ouvert.</summary>
    private void FermerLogiciel(Analyse a, Func<IReadOnlyList<ProcessusOuvert>, bool> fermer, bool anciennes)
    {
        // ProcessusOuverts already leaves out the service's processes.
        var procs = ProcessusOuverts(a);
        if (anciennes)
        {
            foreach (var anc in a.Anciennes.Where(x => x.Dossier != null && Directory.Exists(x.Dossier)))
                procs = procs.Concat(_sys.ProcessusDans(anc.Dossier!)).DistinctBy(x => x.Id).ToList();
        }
        if (procs.Count == 0)
            return;
        _j.Ecrire($"{_cfg.Nom} est ouvert ({procs.Count} processus{(anciennes ? "" : ", relancé pendant la copie")})");
        // The callback decides how to close the processes; a false result stops the installation
        // with the value 4.
        if (!fermer(procs))
            throw new InstallationEchouee(Textes.T("{0} est encore ouvert.", _cfg.Nom), 4);
        _j.Ecrire(_cfg.Nom + " fermé");
    }

    /// <summary>Retire l'installation pour l'utilisateur courant remplacée par une installation
    /// pour tous les utilisateurs (changement de portée) : désinstallation avec conservation des
    /// données ; en cas d'échec, l'entrée de désinstallation de l'utilisateur est supprimée.</summary>
    private void RetirerInstallationUtilisateur(Analyse a, Func<IReadOnlyList<ProcessusOuvert>, bool> fermer,
        CancellationToken annulation)
    {
        // Existante and its Dossier are non-null here because ChangementPortee is true.
        var existante = a.Existante!;
        var dossier = existante.Dossier!;
        _j.Ecrire("Changement de portée : retrait de l'installation pour l'utilisateur courant « " + dossier + " » (données conservées)");
        try
        {
            var d = new Desinstallateur(_cfg, _sys, _j);
            var ancien = new Installee(Path.GetFullPath(dossier), Portee.Utilisateur, existante.Version,
                ManifesteInstallation.Lire(dossier));
            // The old per-user folder is uninstalled with data kept, using the same close callback
            // and cancellation token as the installation.
            d.Desinstaller(ancien, new OptionsInstallation { ConserverDonnees = true }, null, fermer, null, annulation, true);
        }
        catch (Exception e) when (e is InstallationEchouee or IOException or UnauthorizedAccessException)
        {
            _j.Ecrire($"Avertissement : installation pour l'utilisateur courant non retirée entièrement ({e.Message}) ; entrée « Applications installées » de l'utilisateur supprimée");
            // On failure, only the per-user uninstall key is deleted, so the list of installed
            // applications does not show the abandoned per-user install next to the machine one.
            _sys.Registre.SupprimerArbre(Ruche.Utilisateur,
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + _cfg.CleDesinstallation);
        }
    }

    /// <summary>Raccourcis, associations, « Ouvrir avec », schémas d'URL, pare-feu et entrée de
    /// désinstallation, notés dans le manifeste.</summary>
    private void Integrer(Analyse a, OptionsInstallation o, ManifesteInstallation m)
    {
        // Per-user installs write under the current user's hive, machine installs under the
        // machine hive; URL schemes below always use the current user.
        var ruche = a.Portee == Portee.Machine ? Ruche.Machine : Ruche.Utilisateur;
        var reg = _sys.Registre;
        var ch = new Chemins(_sys, a.Portee, a.Dossier);
        // Backslashes in the configured executable path are converted to the platform separator
        // before joining.
        var exe = Path.Combine(a.Dossier, _cfg.Executable.Replace('\\', Path.DirectorySeparatorChar));
        var desinst = Path.Combine(a.Dossier, NomDesinstalleur);

        // Raccourcis
        foreach (var r in _cfg.Raccourcis)
        {
            // A shortcut without a target points to the executable. With SiExiste, a target that
            // is neither an existing file nor a folder is skipped and logged.
            var cible = r.Cible is null ? exe : ch.Developper(r.Cible);
            if (r.SiExiste && !File.Exists(cible) && !Directory.Exists(cible))
            {
                _j.Ecrire($"Raccourci « {r.Nom} » non créé : cible absente ({cible})");
                continue;
            }
            // Icône déclarée, sinon celle du logiciel
            var icone = r.Icone is not null ? ch.Developper(r.Icone) : exe + ",0";
            // AppUserModelId seulement pour le logiciel lancé sans arguments
            var relance = string.Equals(cible, exe, StringComparison.OrdinalIgnoreCase)
                          && string.IsNullOrEmpty(r.Arguments)
                ? _cfg.AppUserModelId : null;
            var copies = new List<string>();
            // Each shortcut is created only in the places that both the configuration and the
            // user's options allow, and each one created is recorded in the manifest for removal.
            if (r.Menu && o.MenuDemarrer)
                copies.Add(Path.Combine(ch.MenuGamme, r.Nom + ".lnk"));
            if (r.Bureau && o.RaccourciBureau)
                copies.Add(Path.Combine(_sys.Dossier(DossierConnu.Bureau, a.Portee), r.Nom + ".lnk"));
            foreach (var chemin in copies)
            {
                try
                {
                    // The working folder is the target's parent; a shortcut that cannot be created
                    // is logged and does not stop the installation.
                    _sys.CreerRaccourci(chemin, cible, r.Arguments,
                        Path.GetDirectoryName(cible), icone, r.Description ?? _cfg.Description, relance);
                    m.Raccourcis.Add(chemin);
                    _j.Ecrire("Raccourci : " + chemin);
                }
                catch (Exception e)
                {
                    // Un raccourci non créé n'empêche pas l'installation.
                    _j.Ecrire($"Avertissement : raccourci « {chemin} » non créé ({e.Message})");
                }
            }
        }

        // Ouverture de ses propres extensions + affiliation « Ouvrir avec … »
        if (o.Associations)
        {
            foreach (var assoc in _cfg.Associations)
            {
                // Each association writes a class with description, icon (the declared one or the
                // executable's first icon) and an open command passing the file as "%1". The class
                // key is recorded for removal.
                var classe = @"Software\Classes\" + assoc.ProgId;
                reg.EcrireTexte(ruche, classe, null, assoc.Description);
                reg.EcrireTexte(ruche, classe + @"\DefaultIcon", null, assoc.Icone != null ? ch.Developper(assoc.Icone) : exe + ",0");
                reg.EcrireTexte(ruche, classe + @"\shell\open\command", null, "\"" + exe + "\" \"%1\"");
                m.Cles.Add(classe);
                var ext = @"Software\Classes\" + assoc.Extension;
                // The ProgId is added under OpenWithProgids and recorded as "key|value", so
                // removal deletes only this value.
                reg.EcrireTexte(ruche, ext + @"\OpenWithProgids", assoc.ProgId, "");
                m.Valeurs.Add(ext + @"\OpenWithProgids|" + assoc.ProgId);
                // Défaut posé seulement s'il n'y en a pas ou s'il est déjà le nôtre.
                var actuel = reg.LireTexte(ruche, ext, null);
                // The extension's default is set only when it is empty or already this ProgId, so
                // another program's default is never replaced. Each default set is recorded for
                // removal.
                if (assoc.ParDefaut && (string.IsNullOrEmpty(actuel) || actuel == assoc.ProgId))
                {
                    reg.EcrireTexte(ruche, ext, null, assoc.ProgId);
                    m.Defauts.Add(ext + "|" + assoc.ProgId);
                }
                _j.Ecrire("Association : " + assoc.Extension + " → " + assoc.ProgId);
            }
        }
        var cibles = o.OuvrirAvec ? _cfg.OuvrirAvec : new List<string>();
        // The Applications key is written when there is at least one "Open with" target or at
        // least one active association.
        if (cibles.Count > 0 || (o.Associations && _cfg.Associations.Count > 0))
        {
            var appli = "Software\\Classes\\Applications\\" + Path.GetFileName(exe);
            reg.EcrireTexte(ruche, appli, "FriendlyAppName", _cfg.Nom);
            reg.EcrireTexte(ruche, appli + @"\shell\open\command", null, "\"" + exe + "\" \"%1\"");
            m.Cles.Add(appli);
            // Extensions from both lists are merged case-insensitively, so ".txt" and ".TXT" are
            // registered once.
            var types = cibles.Concat(o.Associations ? _cfg.Associations.Select(x => x.Extension) : [])
                              .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var ext in types)
            {
                // `SupportedTypes` inscrit le logiciel parmi les « Ouvrir avec » de l'Explorateur.
                reg.EcrireTexte(ruche, appli + @"\SupportedTypes", ext, "");
                var liste = @"Software\Classes\" + ext + @"\OpenWithList\" + Path.GetFileName(exe);
                reg.EcrireTexte(ruche, liste, null, "");
                m.Cles.Add(liste);
            }
        }
        // The shell is notified once, only when file-type keys were written.
        if ((o.Associations && _cfg.Associations.Count > 0) || cibles.Count > 0)
            _sys.NotifierAssociations();

        // Schémas d'URL (protocoles du produit)
        foreach (var proto in _cfg.Protocoles)
        {
            // URL schemes are always written under the current user, whatever the install scope.
            var cle = @"Software\Classes\" + proto;
            reg.EcrireTexte(Ruche.Utilisateur, cle, null, "URL:" + _cfg.Nom);
            reg.EcrireTexte(Ruche.Utilisateur, cle, "URL Protocol", "");
            reg.EcrireTexte(Ruche.Utilisateur, cle + @"\DefaultIcon", null, "\"" + exe + "\",0");
            reg.EcrireTexte(Ruche.Utilisateur, cle + @"\shell\open\command", null, "\"" + exe + "\" \"%1\"");
            m.Protocoles.Add(proto);
            _j.Ecrire("Schéma d'URL : " + proto + "://");
        }

        // Pare-feu : avec des droits d'administrateur seulement
        if (_cfg.RegleParefeu.Count > 0)
        {
            // Without administrator rights no rule is created and the manifest flag stays false.
            if (_sys.EstAdministrateur)
            {
                var netsh = _sys.ProgrammeSysteme(@"System32\netsh.exe");
                // Every rule named after the product is deleted first, so reinstalling replaces
                // the rules instead of adding more.
                _sys.Executer(netsh,
                    "advfirewall firewall delete rule name=\"" + EntreGuillemets(_cfg.Nom) + "\"",
                    TimeSpan.FromSeconds(30));
                foreach (var r in _cfg.RegleParefeu)
                {
                    // A "programme" rule allows the executable; any other type allows the given
                    // protocol and local port.
                    var comm = r.Type == "programme"
                        ? $"advfirewall firewall add rule name=\"{EntreGuillemets(_cfg.Nom)}\" dir=in action=allow program=\"{exe}\" enable=yes profile={r.Profils}"
                        : $"advfirewall firewall add rule name=\"{EntreGuillemets(_cfg.Nom)}\" dir=in action=allow protocol={r.Protocole} localport={r.Port} enable=yes profile={r.Profils}";
                    var code = _sys.Executer(netsh, comm, TimeSpan.FromSeconds(30));
                    // Exit codes are only logged, and the manifest flag is set even if an add
                    // failed.
                    _j.Ecrire($"Pare-feu : {comm} → {code}");
                }
                m.PareFeu = true;
            }
            else
            {
                _j.Ecrire("Pare-feu : règles non créées (installation sans droits d'administrateur ; le logiciel les proposera)");
            }
        }

        // Désinstallation (icône du logiciel, portée de l'installation)
        var desinstCle = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + _cfg.CleDesinstallation;
        // The whole uninstall key is deleted first, so values from an earlier version do not
        // remain.
        reg.SupprimerArbre(ruche, desinstCle);
        reg.EcrireTexte(ruche, desinstCle, "DisplayName", _cfg.Nom);
        reg.EcrireTexte(ruche, desinstCle, "DisplayVersion", _cfg.Version);
        reg.EcrireTexte(ruche, desinstCle, "Publisher", _cfg.Editeur);
        // Module products show the uninstaller's icon; others show the executable's icon.
        reg.EcrireTexte(ruche, desinstCle, "DisplayIcon", (_cfg.Module ? desinst : exe) + ",0");
        reg.EcrireTexte(ruche, desinstCle, "InstallLocation", a.Dossier);
        reg.EcrireTexte(ruche, desinstCle, "UninstallString", "\"" + desinst + "\" --desinstaller");
        reg.EcrireTexte(ruche, desinstCle, "QuietUninstallString", "\"" + desinst + "\" --desinstaller --silencieux");
        reg.EcrireTexte(ruche, desinstCle, "InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        reg.EcrireTexte(ruche, desinstCle, "Comments", _cfg.Description);
        if (_cfg.Site is not null)
        {
            reg.EcrireTexte(ruche, desinstCle, "URLInfoAbout", _cfg.Site);
            reg.EcrireTexte(ruche, desinstCle, "HelpLink", _cfg.Site);
        }
        // The version is split on dots and dashes. "2.5-beta" gives major 2 and minor 5; a
        // non-numeric first part such as "v2" writes no major value.
        var parties = _cfg.Version.Split('.', '-');
        if (int.TryParse(parties[0], out var maj))
            reg.EcrireNombre(ruche, desinstCle, "VersionMajor", maj);
        if (parties.Length > 1 && int.TryParse(parties[1], out var min))
            reg.EcrireNombre(ruche, desinstCle, "VersionMinor", min);
        // EstimatedSize is in kilobytes, computed from the installed folder and capped at
        // int.MaxValue.
        reg.EcrireNombre(ruche, desinstCle, "EstimatedSize", (int)Math.Min(int.MaxValue, TailleDossier(a.Dossier) / 1024));
        reg.EcrireNombre(ruche, desinstCle, "NoModify", 1);
        reg.EcrireNombre(ruche, desinstCle, "NoRepair", 1);
        reg.EcrireTexte(ruche, desinstCle, "GardaDex", "1.12.2");
        _j.Ecrire("Registre : " + (ruche == Ruche.Machine ? "HKLM" : "HKCU") + "\\" + desinstCle);
    }

    /// <summary>Retire les actions d'une ancienne installation (anciennes installations recherchées).</summary>
    private void RetirerAncienne(InstallationExistante anc)
    {
        _j.Ecrire($"Ancienne installation {anc.Type} {anc.Version} : {anc.Dossier} ({anc.Desinstalleur})");
        // For the "nsis" type with a known shortcut name, the desktop and Start menu shortcuts are
        // deleted first, and the menu folder only if it is left empty.
        if (anc.Type == "nsis" && anc.NomRaccourci is not null)
        {
            var chemins = new List<string>();
            chemins.Add(Path.Combine(_sys.Dossier(DossierConnu.Bureau, anc.Portee), anc.NomRaccourci + ".lnk"));
            var menu = _sys.Dossier(DossierConnu.MenuDemarrer, anc.Portee);
            chemins.Add(Path.Combine(string.IsNullOrEmpty(anc.DossierMenu) ? menu : Path.Combine(menu, anc.DossierMenu), anc.NomRaccourci + ".lnk"));
            foreach (var c in chemins.Where(File.Exists))
            {
                File.Delete(c);
                _j.Ecrire("Ancien raccourci supprimé : " + c);
            }
            if (!string.IsNullOrEmpty(anc.DossierMenu))
                SupprimerSiVide(Path.Combine(menu, anc.DossierMenu));
        }
        // When the old uninstaller is missing, only the registry keys are removed; the old files
        // stay.
        if (anc.Desinstalleur is null || !File.Exists(anc.Desinstalleur))
        {
            _j.Ecrire("Désinstalleur de l'ancienne version introuvable : sa clé est simplement retirée");
            OublierAncienne(anc);
            return;
        }
        var cle = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + anc.Cle;
        if (anc.Type == "nsis")
        {
            // Copie temporaire du désinstalleur NSIS, lancé sur le dossier de l'ancienne installation (`_?=`).
            var copie = Path.Combine(_sys.Dossier(DossierConnu.Temp, Portee.Utilisateur), $"nm-{Guid.NewGuid():N}");
            // The uninstaller is copied to a unique temporary folder and run with "_?=" pointing
            // to the old folder, with a 5-minute timeout. The copy is deleted afterwards, and
            // deletion errors are ignored.
            Directory.CreateDirectory(copie);
            var dest = Path.Combine(copie, "old-uninstaller.exe");
            File.Copy(anc.Desinstalleur, dest, true);
            var portee = anc.Portee == Portee.Machine ? "/allusers" : "/currentuser";
            var code = _sys.Executer(dest, "/S /KEEP_APP_DATA " + portee + " --updated _?=" + anc.Dossier, TimeSpan.FromMinutes(5));
            _j.Ecrire($"Désinstalleur NSIS : code {code}");
            try { Directory.Delete(copie, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        else
        {
            // Inno Setup : attente du retrait de sa clé de désinstallation (3 min au plus).
            var code = _sys.Executer(anc.Desinstalleur, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", TimeSpan.FromMinutes(5));
            // The other type is assumed finished once its uninstall key is gone; the key is polled
            // every 500 ms for up to 3 minutes.
            _j.Ecrire($"Désinstalleur Inno : code {code}");
            var limite = DateTime.UtcNow.AddMinutes(3);
            while (_sys.Registre.CleExiste(anc.Ruche, cle) && DateTime.UtcNow < limite)
                Thread.Sleep(500);
        }
        // For both types, a key still present after the uninstaller is removed here.
        if (_sys.Registre.CleExiste(anc.Ruche, cle))
        {
            _j.Ecrire("Avertissement : l'ancienne version n'a pas retiré sa clé de désinstallation ; retrait forcé");
            OublierAncienne(anc);
        }
    }

    /// <summary>Retire la clé de désinstallation d'une ancienne installation (et la clé du produit
    /// pour NSIS) ; rien pour la vue 32 bits de la machine.</summary>
    private void OublierAncienne(InstallationExistante anc)
    {
        var ruche = anc.Ruche;
        // Keys in the 32-bit machine view are never deleted.
        if (ruche == Ruche.Machine32)
            return;
        _sys.Registre.SupprimerArbre(ruche, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + anc.Cle);
        // The "nsis" type also has its product key removed, under Software and the same key name
        // as its uninstall entry.
        if (anc.Type == "nsis")
            _sys.Registre.SupprimerArbre(ruche, @"Software\" + anc.Cle);
    }

    /// <summary>Déplacement de dossier : réessai pendant 30 s (processus en cours d'arrêt).</summary>
    internal static bool Deplacer(string de, string vers)
    {
        // At least one attempt is made. Waits grow by 100 ms from 250 ms up to 1000 ms (250, 350,
        // ... 950, then 1000) until 30 seconds have passed.
        var limite = DateTime.UtcNow.AddSeconds(30);
        for (var i = 0; ; i++)
        {
            try { Directory.Move(de, vers); return true; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (DateTime.UtcNow >= limite)
                return false;
            Thread.Sleep(Math.Min(250 + i * 100, 1000));
        }
    }

    /// <summary>Suppression de l'ancien dossier (lecture seule, processus en cours d'arrêt, antivirus).</summary>
    internal static bool SupprimerDossier(string d)
    {
        // A missing folder counts as deleted.
        if (!Directory.Exists(d))
            return true;
        for (var i = 0; i < 5; i++)
        {
            try
            {
                // Attributes are reset first so read-only files do not block the recursive delete.
                // Up to five attempts are made, with waits of 200, 400, 600, 800 and 1000 ms.
                foreach (var f in Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                    File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(d, true);
                return true;
            }
            catch (IOException) { Thread.Sleep(200 * (i + 1)); }
            catch (UnauthorizedAccessException) { Thread.Sleep(200 * (i + 1)); }
        }
        // The final result checks whether the folder still exists.
        return !Directory.Exists(d);
    }

    /// <summary>
    /// Deletes the folder only if it is empty; I/O and access errors are ignored.
    /// </summary>
    internal static void SupprimerSiVide(string d)
    {
        try
        {
            if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any())
                Directory.Delete(d);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Adds up the sizes in bytes of all files under the folder, in every subfolder; a missing
    /// folder gives 0.
    /// </summary>
    internal static long TailleDossier(string d)
        => !Directory.Exists(d) ? 0L : Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
}
