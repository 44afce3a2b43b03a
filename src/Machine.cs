/*
 * Collects facts about the computer into a Json: product name and build from the 64-bit registry
 * view, memory, fixed drives, IPv4 addresses, uptime and version. It also launches a fixed set of
 * administration tools and restarts the computer. Lancer chooses its path by the caller's
 * identity. Under SYSTEM it asks Processus to start cmd's "start" in the active user session;
 * otherwise it uses shell execute in the current session. SessionVue only carries the fields the
 * local display needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Onyx
{
    /// <summary>
    /// Informations du poste et applications d'administration. Tous les
    /// raccourcis d'un technicien Windows y passent : gestionnaire de
    /// tâches, services, observateur d'événements...
    /// </summary>
    public static class Machine
    {
        #region Informations

        /// <summary>
        /// Layout of MEMORYSTATUSEX. Taille must hold the struct size before the call, and Total
        /// and Libre are the physical memory figures.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct Memoire { public int Taille, Charge; public ulong Total, Libre, P1, P2, V1, V2, E; }

        [DllImport("user32.dll")] public static extern bool LockWorkStation();

        [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref Memoire m);

        public static string Systeme
        {
            get
            {
                // Example: "Windows 10 Pro" with build 22631 (22000 or above) becomes "Windows 11
                // Pro", and DisplayVersion is appended. Missing values give "", and Trim removes
                // the leftover space.
                string produit = Registre(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
                // Windows 11 annonce encore Windows 10 dans le registre
                if (int.TryParse(Registre(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber"), out int b) && b >= 22000)
                    produit = produit.Replace("Windows 10", "Windows 11");
                return (produit + " " + Registre(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")).Trim();
            }
        }

        /// <summary>
        /// Opens the 64-bit view so a 32-bit process still reads the real keys instead of the
        /// redirected ones. A missing key or value gives "".
        /// </summary>
        public static string Registre(string chemin, string nom)
        {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var cle = hive.OpenSubKey(chemin))
                return cle?.GetValue(nom)?.ToString() ?? "";
        }

        public static Json Infos()
        {
            var memoire = new Memoire { Taille = Marshal.SizeOf(typeof(Memoire)) };
            // The result is not checked. If the call fails, Total and Libre stay 0.
            GlobalMemoryStatusEx(ref memoire);

            var disques = new List<object>();
            foreach (var d in DriveInfo.GetDrives())
                try
                {
                    // Only fixed drives that are ready are listed. A drive that throws IOException
                    // while being read is skipped instead of failing the whole report.
                    if (d.DriveType == DriveType.Fixed && d.IsReady)
                        disques.Add(new Json { ["nom"] = d.Name.TrimEnd('\\'), ["total"] = (double)d.TotalSize, ["libre"] = (double)d.AvailableFreeSpace });
                }
                catch (IOException) { }

            var ip = new List<object>();
            try
            {
                // Keeps IPv4 addresses only. If resolving the host name fails, the list stays
                // empty.
                foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (a.AddressFamily == AddressFamily.InterNetwork) ip.Add(a.ToString());
            }
            catch (SocketException) { }

            string fabricant = Registre(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer");
            string modele = Registre(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");

            return new Json
            {
                ["nom"] = Environment.MachineName,
                ["utilisateur"] = Processus.Utilisateur(),
                ["systeme"] = Systeme,
                ["build"] = Registre(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber")
                    + "." + Registre(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR"),
                ["modele"] = modele.StartsWith(fabricant, StringComparison.OrdinalIgnoreCase) ? modele : (fabricant + " " + modele).Trim(),
                ["processeur"] = Registre(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString").Trim(),
                ["coeurs"] = (double)Environment.ProcessorCount,
                ["memoire"] = (double)memoire.Total, ["memoireLibre"] = (double)memoire.Libre,
                ["disques"] = disques, ["ip"] = ip,
                ["demarre"] = (double)(GetTickCount64() / 1000),
                ["version"] = Config.VersionTexte,
            };
        }
        #endregion
        #region Raccourcis d'administration

        /// <summary>
        /// Only these keys can be launched. An unknown key gets a message instead of being passed
        /// on as a command.
        /// </summary>
        private static readonly Dictionary<string, string> Raccourcis = new Dictionary<string, string>
        {
            ["taches"] = "taskmgr.exe",
            ["parametres"] = "ms-settings:",
            ["applications"] = "ms-settings:appsfeatures",
            ["maj"] = "ms-settings:windowsupdate",
            ["reseau"] = "ms-settings:network-status",
            ["panneau"] = "control.exe",
            ["peripheriques"] = "devmgmt.msc",
            ["disques"] = "diskmgmt.msc",
            ["services"] = "services.msc",
            ["evenements"] = "eventvwr.msc",
            ["registre"] = "regedit.exe",
            ["invite"] = "cmd.exe",
            ["powershell"] = "powershell.exe",
            ["explorateur"] = "explorer.exe",
            ["systeme"] = "msinfo32.exe",
        };

        [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();

        /// <summary>Ouvre une application dans la session de l'utilisateur, depuis le service en SYSTEM comme depuis l'exécutable en administrateur.</summary>
        public static string Lancer(string nom)
        {
            if (!Raccourcis.TryGetValue(nom, out string cible)) return "Raccourci inconnu";
            try
            {
                // A service running as SYSTEM has no desktop of its own, so the program must be
                // started in the user's session instead.
                if (Processus.EstSysteme)
                {
                    string exe = System.IO.Path.Combine(Environment.SystemDirectory, "cmd.exe");
                    // The empty "" is start's window title, so the target is not taken as the
                    // title. Going through start also opens "ms-settings:" URIs. False from the
                    // session launch means no one is logged on.
                    return Processus.LancerUtilisateur(Processus.SessionCourante, "\"" + exe + "\" /d /c start \"\" " + cible)
                        ? null : "Personne n'a ouvert de session sur ce PC";
                }
                // Shell execute handles .exe, .msc and "ms-settings:" targets alike. The process
                // handle is released at once, without waiting.
                Process.Start(new ProcessStartInfo(cible) { UseShellExecute = true })?.Dispose();
                return null;
            }
            catch (System.ComponentModel.Win32Exception e) { return e.NativeErrorCode == 1223 ? "Refusé sur le poste" : e.Message; }
        }

        /// <summary>Redémarre l'ordinateur. Le délai est volontaire : la réponse doit partir avant que le contrôle ne disparaisse.</summary>
        public static void Redemarrer()
        {
            // Returns at once. shutdown.exe restarts after 3 s without a window, leaving time for
            // the reply to be sent.
            Process.Start(new ProcessStartInfo(System.IO.Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                "/r /t 3 /d p:4:2") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }
        #endregion
    }

    /// <summary>
    /// Une session telle que le local veut la voir : qui est en ligne, et si le technicien est attendu.
    /// </summary>
    public sealed class SessionVue
    {
        public string Id, Technicien, Verification;
        public DateTime Debut;
        public bool EnAttente, Droits;
    }
}
