/*
 * The Windows side of the workstation, through Win32: who this process runs as, the session on
 * screen, launching the program as SYSTEM or as the user in a given session, Ctrl+Alt+Del, and
 * following the input desktop so capture and input reach the secure desktop too.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Onyx
{
    public static class Processus
    {
        public static bool EstSysteme { get { using (var u = WindowsIdentity.GetCurrent()) return u.IsSystem; } }
        public static bool EstAdministrateur { get { using (var u = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(u).IsInRole(WindowsBuiltInRole.Administrator); } }
        public static int SessionCourante => Process.GetCurrentProcess().SessionId;
        /// <summary>La session de la console, celle qui est à l'écran.</summary>
        public static int SessionAffichee() => (int)WTSGetActiveConsoleSessionId();

        /// <summary>Le nom de l'utilisateur de la session affichée, ou vide.</summary>
        public static string Utilisateur()
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, SessionAffichee(), 5, out IntPtr p, out _)) return Environment.UserName;
            try { return Marshal.PtrToStringUni(p) ?? ""; } finally { WTSFreeMemory(p); }
        }

        /// <summary>Ce programme, en SYSTEM, dans la session donnée : le jeton du service y est transposé.</summary>
        public static Process LancerSysteme(int session, string arguments)
        {
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x01EF, out IntPtr jeton)) throw new Win32Exception();
            try
            {
                if (!DuplicateTokenEx(jeton, 0x02000000, IntPtr.Zero, 2, 1, out IntPtr copie)) throw new Win32Exception();
                try
                {
                    if (!SetTokenInformation(copie, 12, ref session, 4)) throw new Win32Exception();
                    return Creer(copie, "\"" + Config.Executable + "\" " + arguments);
                }
                finally { CloseHandle(copie); }
            }
            finally { CloseHandle(jeton); }
        }

        /// <summary>Une commande au nom de l'utilisateur de la session. False si personne n'y est connecté.</summary>
        public static bool LancerUtilisateur(int session, string ligne)
        {
            if (!WTSQueryUserToken(session, out IntPtr jeton)) return false;
            try { Creer(jeton, ligne)?.Dispose(); return true; }
            finally { CloseHandle(jeton); }
        }

        static Process Creer(IntPtr jeton, string ligne)
        {
            var si = new Demarrage { Taille = Marshal.SizeOf(typeof(Demarrage)), Bureau = "winsta0\\default" };
            if (!CreateProcessAsUser(jeton, null, new StringBuilder(ligne), IntPtr.Zero, IntPtr.Zero, false, 0x08000000 | 0x00000400, IntPtr.Zero, null, ref si, out Infos pi))
                throw new Win32Exception();
            CloseHandle(pi.Thread);
            CloseHandle(pi.Processus);
            try { return Process.GetProcessById(pi.Id); } catch (ArgumentException) { return null; }
        }

        /// <summary>Ctrl+Alt+Suppr, possible seulement depuis un service (session 0).</summary>
        public static void CtrlAltSuppr() => SendSAS(false);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Demarrage
        {
            public int Taille; public string Reserve, Bureau, Titre;
            public int X, Y, L, H, Colonnes, Lignes, Remplissage, Drapeaux; public short Montrer, Reserve2;
            public IntPtr Reserve3, Entree, Sortie, Erreur;
        }
        struct Infos { public IntPtr Processus, Thread; public int Id, IdThread; }

        [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(int session, out IntPtr jeton);
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)] static extern bool WTSQuerySessionInformation(IntPtr serveur, int session, int classe, out IntPtr tampon, out int octets);
        [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr p);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr processus, int acces, out IntPtr jeton);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool DuplicateTokenEx(IntPtr jeton, int acces, IntPtr attributs, int niveau, int type, out IntPtr copie);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool SetTokenInformation(IntPtr jeton, int classe, ref int valeur, int taille);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessAsUser(IntPtr jeton, string application, StringBuilder ligne, IntPtr ap, IntPtr at, bool heriter, int drapeaux, IntPtr environnement, string dossier, ref Demarrage si, out Infos pi);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("sas.dll")] static extern void SendSAS(bool asUser);
    }

    /// <summary>Suit le bureau qui reçoit les entrées : l'ouverture de session, l'UAC et l'écran verrouillé en ont un autre.</summary>
    public static class Bureau
    {
        [ThreadStatic] static string actuel;

        /// <summary>
        /// Attache le fil au bureau d'entrée. False si ce bureau n'est pas accessible (bureau sécurisé
        /// sans les droits du système) ; nouveau dit qu'il a changé depuis l'appel précédent.
        /// </summary>
        public static bool Suivre(out bool nouveau)
        {
            nouveau = false;
            IntPtr b = OpenInputDesktop(0, false, 0x01FF);
            if (b == IntPtr.Zero) return false;
            var nom = new StringBuilder(256);
            GetUserObjectInformation(b, 2, nom, 512, out _);
            if (nom.ToString() == actuel) { CloseDesktop(b); return true; }
            if (!SetThreadDesktop(b)) { CloseDesktop(b); return false; }
            nouveau = actuel != null;
            actuel = nom.ToString();
            return true;
        }

        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(int drapeaux, bool heriter, int acces);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetUserObjectInformation(IntPtr objet, int index, StringBuilder info, int taille, out int besoin);
        [DllImport("user32.dll")] static extern bool SetThreadDesktop(IntPtr bureau);
        [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr bureau);
    }
}
