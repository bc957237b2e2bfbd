/*
 * The host behind "nm-service.exe --service=<name>": it reads the service that the manifest next to
 * the program declares, runs its command with its arguments, working folder and environment, and
 * stops it on request. Under the Windows service control manager it runs as a ServiceBase and ends
 * with the command's exit code, so that a command that fails leaves the service "stopped on error";
 * anywhere else it runs in the foreground until the command ends or Ctrl+C / SIGTERM stops it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace GardaDex.Moteur;

/// <summary>Hôte du service Windows d'un produit.</summary>
public static class HoteService
{
    /// <summary>Exécute le service <paramref name="nom"/> ; renvoie le code de sortie.</summary>
    public static int Lancer(string nom)
    {
        var dossier = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        var s = ManifesteInstallation.Lire(dossier)?.Service;
        if (s is null || !s.Nom.Equals(nom, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(s.Commande))
        {
            Console.Error.WriteLine($"Service « {nom} » inconnu dans « {dossier} ».");
            return 1;
        }
        var hote = new Hote(s);
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            using var service = new ServiceHote(nom, hote);
            ServiceBase.Run(service);
            return service.ExitCode;
        }
        // Hors du gestionnaire des services : Ctrl+C ou SIGTERM arrêtent la commande.
        using var signal = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; hote.Arreter(); });
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; hote.Arreter(); };
        hote.Demarrer();
        return hote.Attendre();
    }

    /// <summary>La commande du service : l'arrêt ferme son entrée standard, puis la termine
    /// après <see cref="ServiceInstalle.DelaiArret"/> secondes.</summary>
    private sealed class Hote(ServiceInstalle s)
    {
        private Process? _p;
        private volatile bool _arret;

        /// <summary>Appelé avec le code de sortie quand la commande s'arrête d'elle-même.</summary>
        public Action<int>? Fin { get; set; }

        public void Demarrer()
        {
            var info = new ProcessStartInfo(s.Commande!)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                WorkingDirectory = s.DossierTravail ?? Path.GetDirectoryName(s.Commande) ?? "",
            };
            foreach (var a in s.Arguments) info.ArgumentList.Add(a);
            foreach (var (cle, valeur) in s.Environnement) info.Environment[cle] = valeur;
            var p = new Process { StartInfo = info, EnableRaisingEvents = true };
            p.Exited += (_, _) => { if (!_arret) Fin?.Invoke(p.ExitCode); };
            p.Start();
            _p = p;
        }

        /// <summary>0 après un arrêt demandé, sinon le code de la commande.</summary>
        public int Attendre()
        {
            _p!.WaitForExit();
            return _arret ? 0 : _p.ExitCode;
        }

        public void Arreter()
        {
            _arret = true;
            if (_p is not { HasExited: false } p) return;
            p.StandardInput.Close();
            if (!p.WaitForExit(TimeSpan.FromSeconds(s.DelaiArret)))
                p.Kill(entireProcessTree: true);
        }
    }

    private sealed class ServiceHote : ServiceBase
    {
        private readonly Hote _hote;

        public ServiceHote(string nom, Hote hote)
        {
            ServiceName = nom;
            _hote = hote;
            // La commande finit seule : le service s'arrête avec son code (arrêt sur erreur).
            _hote.Fin = code => { ExitCode = code; Stop(); };
        }

        protected override void OnStart(string[] args) => _hote.Demarrer();
        protected override void OnStop() => _hote.Arreter();
    }
}
