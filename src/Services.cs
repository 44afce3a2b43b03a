/*
 * Queries, starts and stops services through ServiceController, and creates or deletes them
 * through advapi32 calls. Installation uses Existe, Arreter, Demarrer, Creer and Supprimer in that
 * pattern: check, stop before replacing files, create when missing, then start. Start and stop
 * wait up to 20 s, and a timeout throws to the caller. Creer also sets the description and, for
 * automatic services, three restart actions after a crash.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Onyx
{
    /// <summary>
    /// Pilote le gestionnaire des services via advapi32, sans lancer sc.exe.
    /// </summary>
    internal static class Services
    {
        public const string Nom = "Onyx";
        public const string NomRenfort = "OnyxRenfort";

        /// <summary>
        /// Compares names case-insensitively across every installed service. Supprimer uses it to
        /// poll until a deletion has finished.
        /// </summary>
        public static bool Existe(string nom)
        {
            foreach (var s in ServiceController.GetServices())
                using (s) if (string.Equals(s.ServiceName, nom, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Counts StartPending as running. A missing service makes ServiceController throw
        /// InvalidOperationException, which is reported as false.
        /// </summary>
        public static bool EnMarche(string nom)
        {
            try
            {
                using (var s = new ServiceController(nom))
                    return s.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
            }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>Attend que le service soit bien arrêté : le fichier ne peut être recopié avant, la mise à jour échouerait dans le vide.</summary>
        public static void Arreter(string nom)
        {
            using (var s = new ServiceController(nom))
            {
                if (s.Status == ServiceControllerStatus.Stopped) return;
                // No second stop request is sent while a stop is already under way. Both cases
                // then wait for Stopped.
                if (s.Status != ServiceControllerStatus.StopPending) s.Stop();
                // After 20 s this throws System.ServiceProcess.TimeoutException, which Executer
                // turns into the error reply.
                s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
        }

        public static void Demarrer(string nom)
        {
            using (var s = new ServiceController(nom))
            {
                if (s.Status == ServiceControllerStatus.Running) return;
                // A start already under way is waited for, not requested again.
                if (s.Status != ServiceControllerStatus.StartPending) s.Start();
                s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            }
        }

        public static void Creer(string nom, string affiche, string description, string ligne, bool auto)
        {
            // Full access (0xF01FF) on the new service, normal error control (1), and a null
            // account, which makes it run as LocalSystem. A failure throws Win32Exception with the
            // last Win32 error.
            IntPtr scm = OpenSCManager(null, null, 0x2); // CREATE_SERVICE
            if (scm == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
            try
            {
                IntPtr svc = CreateService(scm, nom, affiche, 0xF01FF, 0x10 /* OWN_PROCESS */,
                    auto ? 2 /* AUTO_START */ : 3 /* DEMAND_START */,
                    1, ligne, null, IntPtr.Zero, null, null, null);
                if (svc == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
                try
                {
                    var d = new Description { Texte = description };
                    // Level 1 sets the description shown in the services console. Its result is
                    // ignored, so the service still exists if this fails.
                    ChangeServiceConfig2(svc, 1, ref d);
                    if (auto)
                    {
                        // Redémarrage automatique après un plantage
                        int[] actions = { 1 /* RESTART */, 2000, 1, 10000, 1, 60000 };
                        // Six ints of 4 bytes give a 24-byte unmanaged block. It can be freed
                        // right after the call, which copies the settings into the service
                        // configuration.
                        IntPtr p = Marshal.AllocHGlobal(actions.Length * 4);
                        try
                        {
                            Marshal.Copy(actions, 0, p, actions.Length);
                            // Remise 3600 resets the failure count after an hour without a crash,
                            // so the 2 s delay applies again.
                            var echecs = new Echecs { Remise = 3600, Nombre = 3, Actions = p };
                            ChangeServiceConfig2(svc, 2, ref echecs);
                        }
                        finally { Marshal.FreeHGlobal(p); }
                    }
                }
                finally { CloseServiceHandle(svc); }
            }
            finally { CloseServiceHandle(scm); }
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about 5 s. If the service is still pending deletion
        /// after that, it returns without error.
        /// </summary>
        public static void Supprimer(string nom)
        {
            Effacer(nom);
            // Le service reste en DELETE_PENDING tant que les services connectés dessus ne sont pas arrêtés
            for (int i = 0; i < 50 && Existe(nom); i++) System.Threading.Thread.Sleep(100);
        }

        public static void Effacer(string nom)
        {
            IntPtr scm = OpenSCManager(null, null, 0x1); // CONNECT
            if (scm == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
            try
            {
                // A missing service, or one that cannot be opened, returns silently. DeleteService
                // only marks it for deletion, and it disappears once stopped and no longer open
                // anywhere.
                IntPtr svc = OpenService(scm, nom, 0x10000 /* DELETE */);
                if (svc == IntPtr.Zero) return;
                DeleteService(svc);
                CloseServiceHandle(svc);
            }
            finally { CloseServiceHandle(scm); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Description { public string Texte; }

        /// <summary>
        /// Field order follows SERVICE_FAILURE_ACTIONS: reset period in seconds, reboot message,
        /// command, action count and pointer to the action pairs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Echecs
        {
            public int Remise;
            public string Message; // nul : pas d'action à la place du redémarrage
            public string Commande; // nul
            public int Nombre;
            public IntPtr Actions;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string m, string b, int acces);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr scm, string nom, string affiche, int acces, int type, int demarrage,
            int erreur, string ligne, string groupe, IntPtr tag, string dep, string compte, string mdp);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scm, string nom, int acces);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DeleteService(IntPtr s);
        [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr s);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr s, int n, ref Description d);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr s, int n, ref Echecs e);
    }
}
