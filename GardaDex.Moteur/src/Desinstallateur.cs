/*
 * Removes one detected installation in a fixed order. Trouver builds an Installee from the given
 * folder or from the registered one. Desinstaller then checks rights and rejects an unexpected
 * folder or data path before touching anything. After that it stops and deletes the service, asks
 * the caller to close running copies, removes integration through RetirerIntegration, deletes the
 * uninstall key and the files, and finally cleans the configured data. Without a manifest,
 * ManifesteParDefaut rebuilds one from the product configuration, so the same steps apply.
 * Protected patterns, matched with * and ? by Correspond, guard every data deletion, including
 * protected paths nested inside a data folder.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GardaDex.Moteur;

/// <summary>
/// Installation détectée sur la machine : sa portée, son dossier, sa version et,
/// quand il existe, son manifeste, qui décrit ce qui a été posé.
/// </summary>
public sealed record Installee(string Dossier, Portee Portee, string? Version, ManifesteInstallation? Manifeste);

/// <summary>
/// Retire une installation : arrête et supprime le service, ferme le logiciel, retire
/// les raccourcis, les associations, les clés de registre et les fichiers. Les données
/// de l'utilisateur sont conservées sauf demande contraire, et les données protégées
/// ne sont jamais supprimées.
///
/// Sans manifeste, la désinstallation travaille d'après la configuration du produit.
/// Un dossier système ou une racine de lecteur n'est jamais supprimé.
/// </summary>
public sealed class Desinstallateur(ConfigProduit cfg, ISysteme sys, Journal journal)
{
    /// <summary>
    /// The primary-constructor parameters are kept in readonly fields, so every instance method
    /// shares the same configuration, system access and log.
    /// </summary>
    private readonly ConfigProduit _cfg = cfg;
    private readonly ISysteme _sys = sys;
    private readonly Journal _j = journal;

    /// <summary>
    /// Installation à retirer : celle du dossier désigné, ou, à défaut, celle que
    /// Windows enregistre ; <c>null</c> quand il n'y en a aucune.
    /// </summary>
    public Installee? Trouver(string? dossier)
    {
        // The registered installation supplies the folder only when the caller passes none.
        var existante = Detection.Nm(_cfg, _sys.Registre);
        dossier ??= existante?.Dossier;

        // A missing folder cannot hold a manifest, so only the registered data is returned,
        // without a manifest. When nothing is registered either, the result is null.
        if (dossier == null || !Directory.Exists(dossier))
        {
            return existante?.Dossier == null ? null : new Installee(
                existante.Dossier, existante.Portee, existante.Version, null);
        }

        var m = ManifesteInstallation.Lire(dossier);
        // Scope comes from the manifest when there is one, where only the text "machine" means
        // machine scope. Otherwise it comes from the registration, and last from the product's
        // ParMachine setting.
        var portee = m != null ? (m.Portee == "machine" ? Portee.Machine : Portee.Utilisateur)
            : existante?.Portee ?? (_cfg.ParMachine ? Portee.Machine : Portee.Utilisateur);
        // The folder is made a full path, and the manifest's version wins over the registered one.
        return new Installee(Path.GetFullPath(dossier), portee, m?.Version ?? existante?.Version, m);
    }

    /// <summary>Une installation machine se retire avec des droits d'administrateur.</summary>
    public bool BesoinAdministrateur(Installee i) =>
        i.Portee == Portee.Machine && !_sys.EstAdministrateur;

    /// <summary>Processus du logiciel encore ouverts depuis le dossier de l'installation.</summary>
    public IReadOnlyList<ProcessusOuvert> ProcessusOuverts(Installee i) =>
        Installateur.ProcessusDuLogiciel(_cfg, _sys, i.Dossier);

    /// <summary>
    /// Désinstalle. <paramref name="fermer"/> reçoit les processus encore ouverts et
    /// rend <c>true</c> une fois le logiciel fermé, sans quoi la désinstallation
    /// s'arrête. <paramref name="exeEnCours"/> est l'exécutable en cours, supprimé
    /// après sa sortie.
    /// </summary>
    public void Desinstaller(Installee i, OptionsInstallation o, IProgress<Avancement>? p,
        Func<IReadOnlyList<ProcessusOuvert>, bool> fermer, string? exeEnCours = null,
        CancellationToken annulation = default, bool toutConserver = false)
    {
        // This check runs before anything is read or deleted and fails with code 3, the same code
        // as the service check below.
        if (BesoinAdministrateur(i))
            throw new InstallationEchouee(Textes.T("Droits d'administrateur nécessaires."), 3);

        // A missing manifest is replaced by one rebuilt from configuration, and that manifest
        // drives every later step.
        var m = i.Manifeste ?? ManifesteParDefaut(i);
        // An existing folder must show traces of this product; otherwise the run stops with code 1
        // before any change.
        if (Directory.Exists(i.Dossier) && !DossierSur(i.Dossier, m))
            throw new InstallationEchouee(
                Textes.T("Dossier « {0} » inattendu : rien n'a été supprimé.", i.Dossier), 1);
        var c = new Chemins(_sys, i.Portee, i.Dossier);
        // Data folders and files to delete are expanded and checked up front. A configuration
        // pointing at a system folder or drive root aborts the whole run before the service or
        // files are touched.
        var donnees = _cfg.Donnees.Concat(_cfg.SupprimerALaDesinstallation).Select(c.Developper);
        foreach (var d in donnees)
            if (DossierConnuOuRacine(d))
                throw new InstallationEchouee(
                    Textes.T("Données « {0} » inattendues (dossier système) : " +
                        "rien n'a été supprimé.", d), 1);

        _j.Ecrire($"Désinstallation de {_cfg.Nom} {i.Version} : « {i.Dossier} » " +
            $"({i.Portee}), données conservées : {o.ConserverDonnees}");

        // A service needs administrator rights even in a per-user installation, because this check
        // is separate from BesoinAdministrateur.
        if (m.Service is { } svc)
        {
            if (!_sys.EstAdministrateur)
                throw new InstallationEchouee(
                    Textes.T("Droits d'administrateur nécessaires."), 3);
            p?.Report(new Avancement(0.01,
                Textes.T("Arrêt du service {0}…", svc.NomAffiche)));
            // The service is stopped and its end awaited before it is deleted, and all of this
            // happens before the file loop below.
            Installateur.ArreterService(_sys, svc, _j);
            Installateur.AttendreFinDuService(_cfg, _sys, i.Dossier);
            _sys.Services.Supprimer(svc.Nom);
            // Le service n'existe plus : son état de suspension ne vaut plus rien.
            _sys.Registre.SupprimerValeur(Ruche.Machine,
                "Software\\PelsaVel\\ZalneVo\\Services suspendus", svc.Nom);
            Installateur.RetirerRegleService(_sys, svc, _j);
            _j.Ecrire("Service « " + svc.Nom + " » supprimé" +
                (svc.DossierDonnees != null ? " ; données conservées : " + svc.DossierDonnees : ""));
        }

        p?.Report(new Avancement(0.02, Textes.T("Fermeture de {0}…", _cfg.Nom)));
        // Running copies are listed only after the service is handled. The callback chooses how to
        // close them, and a false answer aborts with code 4 before any file is deleted.
        var ouvertsAvant = ProcessusOuverts(i);
        if (ouvertsAvant.Count > 0 && !fermer(ouvertsAvant))
            throw new InstallationEchouee(
                Textes.T("{0} est encore ouvert.", _cfg.Nom), 4);

        p?.Report(new Avancement(0.10, Textes.T("Raccourcis et registre…")));
        // Shortcuts, registry entries, URL schemes and firewall rules go before the files.
        RetirerIntegration(_sys, m, _j);

        var ruche = i.Portee == Portee.Machine ? Ruche.Machine : Ruche.Utilisateur;
        // The uninstall entry is removed from the hive matching the scope: machine hive for a
        // machine installation, user hive otherwise.
        _sys.Registre.SupprimerArbre(ruche,
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + _cfg.CleDesinstallation);
        // The shell is notified only when associations or "open with" entries may have changed.
        if (m.Associations || _cfg.OuvrirAvec.Count > 0)
            _sys.NotifierAssociations();

        var texteFichiers = Textes.T("Suppression des fichiers…");
        if (Directory.Exists(i.Dossier))
        {
            // The file list is taken once, so progress is measured against a fixed count.
            var fichiers = Directory.EnumerateFiles(i.Dossier, "*", SearchOption.AllDirectories)
                .ToList();
            var fait = 0;
            foreach (var f in fichiers)
            {
                // Cancellation is checked before each file, and files already deleted stay
                // deleted.
                annulation.ThrowIfCancellationRequested();
                fait++;
                // L'exécutable en cours peut être dans le dossier : il est supprimé
                // après sa sortie.
                if (exeEnCours != null &&
                    string.Equals(Path.GetFullPath(f), Path.GetFullPath(exeEnCours),
                        StringComparison.OrdinalIgnoreCase))
                {
                    _sys.SupprimerApresSortie(f);
                    continue;
                }

                // A file that cannot be deleted is logged and the loop goes on.
                SupprimerFichier(f);

                // Progress is reported every 20 files and mapped onto 0.15 to 0.85. For example,
                // 40 of 200 files gives 0.15 + 0.7 × 40 / 200 = 0.29.
                if (fait % 20 == 0)
                    p?.Report(new Avancement(0.15 + 0.7 * fait / fichiers.Count, texteFichiers));
            }

            // Ordering by descending path length visits each subfolder before its parent, so a
            // parent is handled only after its children.
            foreach (var d in Directory.EnumerateDirectories(i.Dossier, "*", SearchOption.AllDirectories)
                .OrderByDescending(x => x.Length))
                Installateur.SupprimerSiVide(d);
            Installateur.SupprimerSiVide(i.Dossier);
            // When the relative folder has several levels, its first level may be the parent of
            // the installation folder. For example, with "A\B" and folder "…\A\B", "…\A" is also
            // tried, but only because its name matches "A".
            if (_cfg.DossierRelatif.Contains(Path.DirectorySeparatorChar))
            {
                var parent = Path.GetDirectoryName(i.Dossier);
                if (parent != null &&
                    string.Equals(Path.GetFileName(parent),
                        _cfg.DossierRelatif.Split(Path.DirectorySeparatorChar)[0],
                        StringComparison.OrdinalIgnoreCase))
                    Installateur.SupprimerSiVide(parent);
            }
            _j.Ecrire($"{fichiers.Count} fichiers supprimés");
        }

        // When toutConserver is set, the run stops after the files, keeping all data, including
        // the files listed for deletion.
        if (toutConserver)
        {
            _j.Ecrire("Désinstallation terminée (changement de portée : " +
                "toutes les données conservées)");
            return;
        }

        p?.Report(new Avancement(0.88, Textes.T("Nettoyage…")));
        // Protected patterns are expanded with the same Chemins as the data paths, so both compare
        // in the same form.
        var protegees = _cfg.DonneesProtegees.Select(c.Developper).ToList();
        // Listed files are deleted whatever ConserverDonnees says, unless protected. Only a plain
        // file is deleted here; a folder at such a path is left alone.
        foreach (var d in _cfg.SupprimerALaDesinstallation.Select(c.Developper))
        {
            if (EstProtege(d, protegees)) { _j.Ecrire("Conservé (donnée protégée) : " + d); continue; }
            if (File.Exists(d) && SupprimerFichier(d)) _j.Ecrire("Supprimé : " + d);
        }
        // User data is removed only when the options do not ask to keep it.
        if (!o.ConserverDonnees)
            foreach (var d in _cfg.Donnees.Select(c.Developper))
            {
                if (EstProtege(d, protegees)) { _j.Ecrire("Données conservées (protégées) : " + d); continue; }
                if (Directory.Exists(d))
                {
                    // Des données protégées à l'intérieur d'une donnée : on retire
                    // tout ce qui n'est pas protégé, récursivement.
                    if (protegees.Any(x => Contient(d, x)))
                    {
                        SupprimerSaufProtegees(d, protegees);
                        _j.Ecrire("Données supprimées, sauf les données protégées : " + d);
                    }
                    else
                        _j.Ecrire(Installateur.SupprimerDossier(d)
                            ? "Données supprimées : " + d
                            : "Avertissement : données non supprimées entièrement : " + d);
                }
                else if (File.Exists(d)) SupprimerFichier(d);
            }
        // Every protected pattern is logged, whether or not anything matched it.
        foreach (var d in protegees) _j.Ecrire("Donnée protégée, jamais supprimée : " + d);

        p?.Report(new Avancement(1, Textes.T("Désinstallation terminée")));
        _j.Ecrire("Désinstallation terminée");
    }

    /// <summary>
    /// Retire ce qu'un manifeste décrit hors des fichiers de l'installation :
    /// raccourcis, valeurs de registre, clés propres à l'installation, schémas d'URL
    /// et règles de pare-feu.
    /// </summary>
    public static void RetirerIntegration(ISysteme sys, ManifesteInstallation m, Journal j)
    {
        // Only the manifest text "machine" selects the machine hive.
        var ruche = m.Portee == "machine" ? Ruche.Machine : Ruche.Utilisateur;

        // The case-insensitive set checks each shortcut folder once, even when paths differ only
        // in case.
        var dossiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in m.Raccourcis)
        {
            try
            {
                if (File.Exists(r)) File.Delete(r);
                // Le dossier d'un raccourci peut exister depuis avant l'installation :
                // on ne l'enlève que s'il est vide.
                dossiers.Add(Path.GetDirectoryName(r)!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                j.Ecrire($"Avertissement : raccourci {r} non supprimé ({ex.Message})");
            }
        }
        // Only folders whose own name equals the fixed name compared here are considered, and each
        // is removed only if empty.
        foreach (var d in dossiers.Where(d => Path.GetFileName(d) == "PelsaVel"))
            Installateur.SupprimerSiVide(d);

        // Each entry is "key|value". The key's default value is removed only while it still equals
        // that value. For example, "Software\Classes\.ext|Prog.Id" clears the default only if it
        // is still "Prog.Id".
        foreach (var s in m.Defauts)
        {
            var (cle, valeur) = Couper(s);
            if (sys.Registre.LireTexte(ruche, cle) == valeur)
                sys.Registre.SupprimerValeur(ruche, cle, "");
        }
        // Each entry is "key|name", and the named value is removed whatever its content.
        foreach (var s in m.Valeurs)
        {
            var (cle, nom) = Couper(s);
            sys.Registre.SupprimerValeur(ruche, cle, nom);
        }
        // Each listed key is removed together with its subkeys.
        foreach (var c in m.Cles) sys.Registre.SupprimerArbre(ruche, c);

        foreach (var protocole in m.Protocoles)
        {
            // L'entrée peut avoir été réécrite par une autre installation qui
            // ouvre l'URL à sa place : on ne la retire alors que si elle pointe
            // encore vers cette installation.
            var cle = @"Software\Classes\" + protocole;
            // URL schemes are always read and removed in the user hive, whatever the
            // installation's scope.
            var commande = sys.Registre.LireTexte(Ruche.Utilisateur, cle + @"\shell\open\command");
            // The scheme is removed when it has no command, when the manifest has no folder, or
            // when the command holds the folder followed by a separator. The separator keeps
            // "C:\App" from matching "C:\App2".
            if (string.IsNullOrEmpty(commande) || string.IsNullOrEmpty(m.Dossier) ||
                commande.Contains(m.Dossier.TrimEnd('\\', '/') + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                sys.Registre.SupprimerArbre(Ruche.Utilisateur, cle);
                j.Ecrire("Schéma d'URL retiré : " + protocole + "://");
            }
            else
                j.Ecrire($"Schéma d'URL {protocole}:// conservé : il ouvre une autre " +
                    $"installation ({commande})");
        }

        // Les règles de pare-feu sont nommées d'après le produit.
        if (m.PareFeu)
        {
            if (sys.EstAdministrateur)
            {
                // Quotes are stripped because the name is placed inside double quotes on the netsh
                // command line.
                var nom = NomPareFeu(m)?.Replace("\"", "");
                // netsh deletes the rules with that name, given a 30-second timeout. Its exit code
                // is only logged.
                var code = sys.Executer(sys.ProgrammeSysteme(@"System32\netsh.exe"),
                    $"advfirewall firewall delete rule name=\"{nom}\"", TimeSpan.FromSeconds(30));
                j.Ecrire($"Pare-feu : règles « {nom} » supprimées ({code})");
            }
            else
                j.Ecrire("Avertissement : règles du pare-feu conservées " +
                    "(droits d'administrateur nécessaires)");
        }
        j.Ecrire($"Intégration retirée : {m.Raccourcis.Count} raccourcis, " +
            $"{m.Cles.Count} clés, {m.Valeurs.Count + m.Defauts.Count} valeurs");
    }

    /// <summary>
    /// Nom des règles de pare-feu d'une installation : le nom du produit, à défaut
    /// son identifiant.
    /// </summary>
    private static string NomPareFeu(ManifesteInstallation m) =>
        m.NomProduit ?? m.Produit;

    /// <summary>
    /// Splits at the last '|', so the key may contain '|' but the value or name cannot. For
    /// example, "A|B|C" gives ("A|B", "C").
    /// </summary>
    private static (string cle, string valeur) Couper(string s)
    {
        var p = s.LastIndexOf('|');
        return (s[..p], s[(p + 1)..]);
    }

    /// <summary>
    /// Installation sans manifeste : reconstituée depuis la configuration du produit,
    /// c'est-à-dire ce que l'installeur aurait posé.
    /// </summary>
    private ManifesteInstallation ManifesteParDefaut(Installee i)
    {
        // Menu paths are expanded for the installation's own scope and folder.
        var c = new Chemins(_sys, i.Portee, i.Dossier);
        // The firewall and association flags are set only when the configuration lists such
        // entries.
        var m = new ManifesteInstallation
        {
            Produit = _cfg.Id,
            NomProduit = _cfg.Nom,
            Portee = i.Portee == Portee.Machine ? "machine" : "utilisateur",
            Dossier = i.Dossier,
            PareFeu = _cfg.RegleParefeu.Count > 0,
            Associations = _cfg.Associations.Count > 0,
        };
        // Each configured shortcut is expected in two places: the product's menu folder and the
        // desktop for the scope.
        foreach (var r in _cfg.Raccourcis)
        {
            m.Raccourcis.Add(Path.Combine(c.MenuGamme, r.Nom + ".lnk"));
            m.Raccourcis.Add(Path.Combine(_sys.Dossier(DossierConnu.Bureau, i.Portee),
                r.Nom + ".lnk"));
        }
        // For each association, the ProgId key is removed whole and the OpenWithProgids value by
        // name. The extension's default is cleared only if it still names the ProgId.
        foreach (var a in _cfg.Associations)
        {
            m.Cles.Add($@"Software\Classes\{a.ProgId}");
            m.Valeurs.Add($@"Software\Classes\{a.Extension}\OpenWithProgids|{a.ProgId}");
            m.Defauts.Add($@"Software\Classes\{a.Extension}|{a.ProgId}");
        }
        // Only the executable's file name is used in the Applications and OpenWithList keys.
        var exe = Path.GetFileName(_cfg.Executable);
        m.Cles.Add($@"Software\Classes\Applications\{exe}");
        foreach (var ext in _cfg.OuvrirAvec.Concat(
            _cfg.Associations.Select(a => a.Extension)))
            m.Cles.Add($@"Software\Classes\{ext}\OpenWithList\{exe}");
        m.Protocoles.AddRange(_cfg.Protocoles);

        // Le service n'est décrit par aucun manifeste ici : on le retient s'il est
        // installé sur la machine.
        if (_cfg.Service is { } s && i.Portee == Portee.Machine)
        {
            try
            {
                if (_sys.Services.Etat(s.Nom) != EtatService.Absent)
                    m.Service = new ServiceInstalle
                    {
                        Nom = s.Nom,
                        NomAffiche = s.NomAffiche,
                        DelaiArret = s.DelaiArret,
                        RegleParefeu = s.PareFeu != null ? s.NomAffiche : null
                    };
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Les droits d'administrateur sont contrôlés par l'appelant dès
                // qu'il y a un service à retirer.
            }
        }
        _j.Ecrire("Manifeste absent : désinstallation d'après la configuration du produit");
        return m;
    }

    /// <summary>
    /// Vrai quand le dossier est un dossier connu du système ou une racine de
    /// lecteur : jamais supprimé.
    /// </summary>
    private bool DossierConnuOuRacine(string dossier)
    {
        // Trailing separators are trimmed, so "C:\" becomes "C:" and equals its trimmed root. An
        // empty result also counts as a root.
        var d = Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar);
        if (d.Length == 0 || Path.GetPathRoot(d)?.TrimEnd(Path.DirectorySeparatorChar)
            == d)
            return true;
        // Each of the 6 known folders is compared in both scopes, whatever the installation's own
        // scope.
        foreach (var connu in new[]
        {
            DossierConnu.Programmes, DossierConnu.AppData, DossierConnu.LocalAppData,
            DossierConnu.Bureau, DossierConnu.MenuDemarrer, DossierConnu.Temp
        })
            foreach (var portee in new[] { Portee.Utilisateur, Portee.Machine })
                if (string.Equals(Path.GetFullPath(_sys.Dossier(connu, portee))
                    .TrimEnd(Path.DirectorySeparatorChar), d,
                    StringComparison.OrdinalIgnoreCase))
                    return true;
        return false;
    }

    /// <summary>
    /// Vrai quand le dossier porte les traces d'une installation du produit : la
    /// désinstallation ne supprime jamais un dossier qui n'est pas le sien.
    /// </summary>
    private bool DossierSur(string dossier, ManifesteInstallation m)
    {
        var d = Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar);
        // Given untrimmed: a trimmed "C:" would resolve against the current folder.
        if (DossierConnuOuRacine(dossier)) return false;
        // Any one trace is enough: the manifest file, the configured executable, or a manifest
        // listing files.
        return File.Exists(Path.Combine(d, "nm-installation.json")) ||
            File.Exists(Path.Combine(d, _cfg.Executable)) || m.Fichiers.Count > 0;
    }

    // Motif de chemin : * vaut pour une suite de caractères et ? pour un seul, sans
    // franchir de séparateur ; la casse est ignorée.
    public static bool Correspond(string chemin, string motif)
    {
        // The pattern is escaped, then the escaped * and ? become classes excluding both
        // separators. For example, "C:\Data\*.db" matches "C:\Data\a.db" but not
        // "C:\Data\sub\a.db". Trailing separators are trimmed on both sides.
        var re = "^" + Regex.Escape(motif.TrimEnd('\\', '/'))
            .Replace(@"\*", @"[^\\/]*").Replace(@"\?", @"[^\\/]") + "$";
        return Regex.IsMatch(chemin.TrimEnd('\\', '/'), re, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Leaves exactly one trailing separator, so prefix tests compare whole path segments.
    /// </summary>
    private static string Sep(string c) => c.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

    /// <summary>
    /// A path is protected when it or one of its ancestors matches a pattern. Protected paths
    /// beneath it are not considered here, which is why Desinstaller also uses Contient.
    /// </summary>
    private static bool EstProtege(string c, List<string> protegees) =>
        protegees.Any(p => Correspond(c, p) || Ancetre(p, c));

    /// <summary>
    /// Vrai quand un ancêtre du chemin correspond au motif : la protection d'un
    /// dossier vaut pour tout son contenu.
    /// </summary>
    private static bool Ancetre(string motif, string c)
    {
        var m = motif.TrimEnd('\\', '/');
        // Walks the parents up to the root. For example, "C:\D\E\f" tries "C:\D\E", then "C:\D",
        // then "C:\".
        for (var d = Path.GetDirectoryName(c.TrimEnd('\\', '/')); !string.IsNullOrEmpty(d);
            d = Path.GetDirectoryName(d))
            if (Correspond(d, m)) return true;
        return false;
    }

    /// <summary>
    /// True only for a strict descendant: "C:\D\x" is inside "C:\D", but "C:\D" is not inside
    /// itself and "C:\DD" is not inside "C:\D". The pattern is compared as plain text.
    /// </summary>
    private static bool Contient(string d, string motif) =>
        Sep(motif).StartsWith(Sep(d), StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(Sep(motif), Sep(d), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Deletes a file, read-only included: attributes are reset first. A file that cannot be
    /// deleted is only logged, and false is returned.
    /// </summary>
    private bool SupprimerFichier(string f)
    {
        try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _j.Ecrire($"Avertissement : {f} non supprimé ({ex.Message})");
            return false;
        }
    }

    private void SupprimerSaufProtegees(string d, List<string> protegees)
    {
        // Entries are copied to a list first, so the folder is not changed while it is being
        // enumerated.
        foreach (var e in Directory.EnumerateFileSystemEntries(d).ToList())
        {
            // An entry matching a protected pattern is kept whole, with everything beneath it.
            if (protegees.Any(p => Correspond(e, p)))
            {
                _j.Ecrire("Conservé (donnée protégée) : " + e);
                continue;
            }
            var dossier = Directory.Exists(e);
            // A folder holding a protected path is recursed into rather than deleted. Any other
            // entry is removed, and failures are only logged.
            if (dossier && protegees.Any(p => Contient(e, p)))
                SupprimerSaufProtegees(e, protegees);
            else if (dossier) Installateur.SupprimerDossier(e);
            else SupprimerFichier(e);
        }
    }
}
