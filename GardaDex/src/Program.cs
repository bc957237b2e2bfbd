/*
 * Routes each start to one path: a service host when the only argument is --service=, help text, a
 * service install or repair, a self-copy of the uninstaller to a temporary folder, a silent
 * install or uninstall, or the Avalonia window. InstanceUnique keeps a named mutex in static
 * state, so a successful Prendre comes before the window and Liberer runs in Main's finally block.
 * One instance can create a named ready event and another can set it. Silencieux turns the outcome
 * of an install or uninstall into an exit code. It asks processes to close, then terminates those
 * still running from the install folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using GardaDex.Moteur;

namespace GardaDex
{
    /// <summary>Une seule instance d'installeur à la fois (session courante).</summary>
    public static class InstanceUnique
    {
        /// <summary>
        /// Mutex owned after a successful Prendre; null when none is held, which makes Liberer do
        /// nothing.
        /// </summary>
        private static Mutex? _verrou;

        // Le nom du mutex : Local\ = session courante seulement.
        private static string Nom(string id, string suffixe = "") => $"Local\\GardaDex.{id}{suffixe}";

        /// <summary>Prend l'instance unique ; attend au plus <paramref name="attente"/>.
        /// Faux : un autre est bien là.</summary>
        public static bool Prendre(string id, TimeSpan attente)
        {
            try
            {
                // Created without initial ownership; if the name already exists the existing mutex
                // is opened, and ownership comes only from WaitOne.
                var mutex = new Mutex(false, Nom(id));
                bool acquis;
                // An abandoned mutex means the previous owner exited without releasing it; WaitOne
                // still grants ownership then, so it counts as acquired.
                try { acquis = mutex.WaitOne(attente); }
                catch (AbandonedMutexException) { acquis = true; }
                // With a zero wait this fails at once when another instance holds the lock; the
                // handle is disposed so this process keeps no reference to the name.
                if (!acquis)
                {
                    mutex.Dispose();
                    return false;
                }
                _verrou = mutex;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Accès refusé (mutex créé avec d'autres droits) : un autre installeur
                // tourne, sauf lors d'une reprise avec attente, où l'on continue.
                return attente > TimeSpan.Zero;
            }
            catch (Exception e) when (e is IOException or WaitHandleCannotBeOpenedException
                                          or PlatformNotSupportedException)
            {
                // Pas de verrou disponible : on continue.
                return true;
            }
        }

        /// <summary>Libère le verrou (à faire à chaque sortie de l'installeur).</summary>
        public static void Liberer()
        {
            if (_verrou is null) return;
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex; the handle is disposed either way.
            try { _verrou.ReleaseMutex(); } catch (ApplicationException) { }
            _verrou.Dispose();
            _verrou = null;
        }

        /// <summary>Crée (ou ouvre) l'événement nommé « prêt » ; null s'il est indisponible.</summary>
        public static EventWaitHandle? CreerSignalPret(string id)
        {
            try
            {
                // Manual reset, so once set it stays signalled for every waiter; the name adds a
                // .pret suffix to the mutex name, e.g. id abc gives Local\GardaDex.abc.pret.
                return new EventWaitHandle(false, EventResetMode.ManualReset, Nom(id, ".pret"));
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException
                                          or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
            {
                return null;
            }
        }

        /// <summary>Signale l'événement « prêt » s'il existe ; sinon ne fait rien.</summary>
        public static void SignalerPret(string id)
        {
            try
            {
                // TryOpenExisting returns false when no instance created the event, so signalling
                // is skipped; the opened handle is disposed right after Set.
                if (EventWaitHandle.TryOpenExisting(Nom(id, ".pret"), out var signal))
                    using (signal) signal.Set();
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException
                                          or PlatformNotSupportedException) { }
        }
    }

    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // A single --service= argument skips context loading; the prefix test ignores case,
            // and for --service=abc the slice keeps abc, whose result becomes the exit code.
            if (args.Length == 1 && args[0].StartsWith("--service=", StringComparison.OrdinalIgnoreCase))
            {
                return HoteService.Lancer(args[0]["--service=".Length..]);
            }
            Contexte ctx;
            // Since ctx does not exist yet, a loading failure cannot go to the journal: its
            // message goes to standard error with exit code 1.
            try { ctx = Contexte.Charger(args); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }

            // Help is printed and journaled, then exits with 0 before any lock is taken.
            if (ctx.Args.Aide)
            {
                var aide = """
                    Installeur NM — options de la ligne de commande

                      /S, --silencieux, /SILENT, /VERYSILENT   installation (ou désinstallation) sans fenêtre
                      /D=<dossier>, --dossier=<dossier>         dossier d'installation (/DIR= accepté)
                      --tous-les-utilisateurs, /ALLUSERS        installer pour tous les utilisateurs (droits d'administrateur)
                      --utilisateur-courant, /CURRENTUSER       installer pour l'utilisateur courant (par défaut)
                      --sans-raccourci-bureau                   pas de raccourci sur le Bureau
                      --sans-menu-demarrer                      pas de raccourci dans le menu Démarrer
                      --sans-associations                       ne pas associer les types de fichiers
                      --sans-ouvrir-avec                        ne pas proposer le logiciel dans « Ouvrir avec »
                      --service, --sans-service                 installer (ou non) le service Windows du logiciel s'il en déclare un
                                                                (tous les utilisateurs seulement ; défaut : oui à la première
                                                                installation, état actuel conservé lors d'une mise à jour)
                      --lancer                                  lancer le logiciel après une installation silencieuse
                      --journal=<fichier>, /LOG=<fichier>       journal détaillé à cet emplacement
                      --desinstaller                            désinstaller (option du désinstalleur)
                      --installer-service                       nm-service.exe ou désinstalleur d'une installation pour tous les
                                                                utilisateurs, en administrateur : installe ou répare le service
                                                                Windows déclaré, puis le démarre (sans fenêtre)
                      --supprimer-donnees                       désinstallation : supprimer aussi les données de l'utilisateur
                      --langue=fr|en|de|es|it                   langue des textes (défaut : celle de Windows si elle est proposée, sinon anglais)
                      --apercu-langues                          autorise de, es, it, non proposées tant que leur relecture n'est pas faite
                      --sans-elevation                          ne jamais demander les droits d'administrateur (échec si nécessaires)

                    Codes de sortie : 0 réussite, 1 erreur, 2 annulé, 3 droits d'administrateur nécessaires ou refusés,
                                      4 le logiciel (ou son service) n'a pas pu être fermé ;
                                      --installer-service : 5 aucune installation pour tous les utilisateurs, 6 aucun service
                                      déclaré, 7 service installé mais non démarré.
                    """;
                Console.WriteLine(aide);
                ctx.Journal.Ecrire(aide);
                return 0;
            }

            if (ctx.Args.InstallerService)
            {
                // Runs before the self-copy and the single-instance check, so it needs no window
                // and no lock; the returned code, 5 to 7 per the help text for the specific cases,
                // is logged and returned.
                int code = Installateur.InstallerOuReparerService(
                    ctx.Config, ctx.Sys, ctx.Journal, ctx.Args.DossierDesinstallation, ctx.Exe,
                    out var bilanService);
                if (bilanService.Texte is { } texte) Console.WriteLine(texte);
                ctx.Journal.Ecrire($"Code de sortie : {code}");
                return code;
            }

            // Un désinstalleur lancé depuis son dossier d'installation se copie dans le
            // dossier temporaire et s'y relance : le dossier installé peut alors être supprimé.
            if (ctx.Desinstallation && !ctx.Args.DepuisTemp
                && ctx.Sys is SystemeWindows
                && Path.GetDirectoryName(ctx.Exe) is { } d
                && File.Exists(Path.Combine(d, "nm-installation.json")))
            {
                // A new folder per run, named with a GUID in N format (32 hex digits, no hyphens),
                // keeps this copy apart from earlier runs.
                string tampon = Path.Combine(ctx.Sys.Dossier(DossierConnu.Temp), $"nm-desinstallation-{Guid.NewGuid():N}");
                Directory.CreateDirectory(tampon);
                string copie = Path.Combine(tampon, Path.GetFileName(ctx.Exe));
                File.Copy(ctx.Exe, copie, true);
                // The relaunch keeps the original arguments and adds --depuis-temp, which fails
                // the check above so the copy does not copy itself again, plus the installed
                // folder, since the copy's own folder is now the temporary one.
                var relance = args.ToList();
                relance.Add("--depuis-temp");
                relance.Add("--dossier-installe=" + d);
                if (!relance.Contains("--desinstaller")) relance.Add("--desinstaller");
                ctx.Sys.Relancer(copie, relance);
                // Returns 0 right after starting the copy, so this process ends and stops running
                // from the installed folder.
                return 0;
            }

            // Silent runs return here, before the single-instance lock is taken.
            if (ctx.Args.Silencieux)
            {
                int code = ctx.Desinstallation ? Silencieux.Desinstaller(ctx) : Silencieux.Installer(ctx);
                ctx.Journal.Ecrire($"Code de sortie : {code}");
                return code;
            }

            // La reprise (après une demande de droits) passe le relais à la nouvelle
            // instance : l'ancienne n'a pas fini de sortir, son mutex est encore à elle.
            if (ctx.Args.Captures is null
                && !InstanceUnique.Prendre(ctx.Config.Id, ctx.Args.Reprendre ? TimeSpan.FromSeconds(30) : TimeSpan.Zero))
            {
                // When Captures is set no lock is taken; with Reprendre the wait is 30 seconds,
                // otherwise zero, so a second ordinary launch stops here at once with exit code 0.
                ctx.Journal.Ecrire("Un installeur ou un désinstalleur de ce logiciel est déjà ouvert : arrêt.");
                return 0;
            }

            try
            {
                // StartWithClassicDesktopLifetime blocks until the application shuts down and its
                // result is the exit code; the finally releases the lock on every exit from this
                // block, including an interface exception logged as code 1.
                return BuildAvaloniaApp(ctx)
                    .StartWithClassicDesktopLifetime(args);
            }
            catch (Exception e)
            {
                ctx.Journal.Ecrire($"Erreur de l'interface : {e}");
                return 1;
            }
            finally { InstanceUnique.Liberer(); }
        }

        public static AppBuilder BuildAvaloniaApp(Contexte ctx)
        {
            // The default font is the same embedded family as CharteNm.Famille, so controls without
            // an explicit font match the themed ones.
            return AppBuilder.Configure(() => new App(ctx))
                .UsePlatformDetect()
                // Police par défaut : celle incluse dans les ressources de l'application.
                .With(new FontManagerOptions
                {
                    DefaultFamilyName = "avares://GardaDex/Polices#Inter NM",
                })
                .LogToTrace();
        }
    }

    /// <summary>Mode silencieux : aucune fenêtre.</summary>
    internal static class Silencieux
    {
        public static int Installer(Contexte ctx)
        {
            var ins = new Installateur(ctx.Config, ctx.Sys, ctx.Charge, ctx.Journal);
            try
            {
                // Aucune question : les options de la ligne de commande décident.
                var analyse = ins.Analyser(ctx.Args.Options);
                // Silent mode never asks for elevation: when the analysis needs administrator
                // rights it logs the reason and returns 3, as the help text lists.
                if (analyse.BesoinAdministrateur)
                {
                    ctx.Journal.Ecrire($"Droits d'administrateur nécessaires (installation pour tous les utilisateurs ou "
                        + "ancienne version installée pour tous) : relancez la commande en administrateur.");
                    return 3;
                }
                // No progress target and a default cancellation token; the callback receives the
                // open processes and hands them to Fermer.
                ins.Installer(analyse, ctx.Args.Options, null, p => Silencieux.Fermer(ctx, p), default);
                if (ins.Bilan.Texte is { } bilan) ctx.Journal.Ecrire(bilan);
                // Launch only with --lancer and when the product is not a module; the path joins
                // the analysed install folder with the configured executable name.
                if (ctx.Args.Lancer && !ctx.Config.Module)
                    ctx.Sys.Lancer(Path.Combine(analyse.Dossier, ctx.Config.Executable), ctx.Config.ArgumentsLancement);
                return 0;
            }
            catch (InstallationEchouee e)
            {
                // InstallationEchouee carries its own exit code; the inner exception, when
                // present, is appended after a dash.
                ctx.Journal.Ecrire($"Échec : {e.Message}" + (e.InnerException is null ? "" : $" — {e.InnerException}"));
                return e.Code;
            }
            catch (Exception e)
            {
                ctx.Journal.Ecrire($"Erreur : {e}");
                return 1;
            }
        }

        public static int Desinstaller(Contexte ctx)
        {
            var desinstallateur = new Desinstallateur(ctx.Config, ctx.Sys, ctx.Journal);
            try
            {
                // An explicit uninstall folder wins; otherwise the executable's folder is used,
                // except for the temporary copy, whose folder is the temp one, so null is passed
                // instead.
                var cible = desinstallateur.Trouver(ctx.Args.DossierDesinstallation
                    ?? (ctx.Args.DepuisTemp ? null : Path.GetDirectoryName(ctx.Exe)));
                if (cible is null)
                {
                    ctx.Journal.Ecrire($"{ctx.Config.Nom} n'est pas installé.");
                    return 1;
                }
                if (desinstallateur.BesoinAdministrateur(cible))
                {
                    ctx.Journal.Ecrire("Droits d'administrateur nécessaires.");
                    return 3;
                }
                desinstallateur.Desinstaller(cible, ctx.Args.Options, null, p => Silencieux.Fermer(ctx, p), ctx.Exe, default);
                // Only the temporary copy is handed to SupprimerApresSortie; a run from elsewhere
                // leaves its executable in place.
                if (ctx.Args.DepuisTemp) ctx.Sys.SupprimerApresSortie(ctx.Exe);
                return 0;
            }
            catch (InstallationEchouee e)
            {
                ctx.Journal.Ecrire($"Échec : {e.Message}");
                return e.Code;
            }
            catch (Exception e)
            {
                ctx.Journal.Ecrire($"Erreur : {e}");
                return 1;
            }
        }

        internal static bool Fermer(Contexte ctx, IReadOnlyList<ProcessusOuvert> ouverts)
        {
            // Asks each listed process to close, then watches the folder of the first one's
            // executable rather than the list, so any process running from that folder counts.
            foreach (var p in ouverts)
                ctx.Sys.DemanderFermeture(p);
            string dossier = Path.GetDirectoryName(ouverts[0].Chemin)!;
            // Polls at most 60 times with 500 ms sleeps, about 30 seconds, and stops early once no
            // process runs from the folder.
            for (int t = 0; t < 60 && ctx.Sys.ProcessusDans(dossier).Count > 0; t++)
                Thread.Sleep(500);
            // Whatever still runs after the wait is terminated, each logged with its id and path.
            foreach (var p in ctx.Sys.ProcessusDans(dossier))
            {
                ctx.Journal.Ecrire($"Fermeture forcée du processus {p.Id} ({p.Chemin})");
                ctx.Sys.Terminer(p);
            }
            // True only when no process remains in the folder after termination; this answer goes
            // back to the installer or uninstaller through the callback.
            return ctx.Sys.ProcessusDans(dossier).Count == 0;
        }
    }
}
