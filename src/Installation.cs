/*
 * Installs, updates and removes the program in two halves joined by a request file. The unelevated
 * side writes its options as JSON into a fresh temp folder, starts an executable with "runas" and
 * a verb, and waits up to two minutes. The elevated side enters Executer, reads that file,
 * dispatches on the verb and, on failure, writes the error into "<request>.retour" for the caller
 * to show. Copier places the program file, shortcuts and uninstall entry. Acces adds the secret,
 * verifier, Ctrl+Alt+Del policy, Run value and auto-restarting service, and RetirerService and
 * Retirer undo them. The service is stopped before the program file is replaced, because it holds
 * that file open.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace Onyx
{
    /// <summary>
    /// Installation, service, démarrage automatique, raccourcis et
    /// désinstallation. Un poste sans console : on le fait ici plutôt que
    /// demander à quelqu'un de lancer des commandes.
    /// </summary>
    public static class Installation
    {
        /// <summary>
        /// Uninstall entry under HKLM. Copier fills it, ApresMiseAJour refreshes only
        /// DisplayVersion, and Retirer deletes the whole tree.
        /// </summary>
        private const string CleDesinstallation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Onyx";
        /// <summary>
        /// HKLM Run key. Acces adds a "--veille" launch for every logon and RetirerService removes
        /// it.
        /// </summary>
        private const string CleDemarrage = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// With a null target and flag 4 (MOVEFILE_DELAY_UNTIL_REBOOT), the file is deleted at the
        /// next boot. Remplacer and Retirer use this for files still held open.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool MoveFileEx(string a, string b, int f);

        /// <summary>
        /// Called on the path with its ":Zone.Identifier" stream suffix. The result is ignored, so
        /// a file that never had the stream is not an error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool DeleteFile(string f);

        #region Raccourcis

        /// <summary>Lien posé dans le menu de démarrage, toujours.</summary>
        private static string RaccourciMenu => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Onyx.lnk");

        /// <summary>Icône du bureau, seulement quand on le demande.</summary>
        private static string RaccourciBureau => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Onyx.lnk");
        #endregion

        #region État

        /// <summary>
        /// Only checks that the program file exists at the install path. It says nothing about the
        /// service or the registry entries.
        /// </summary>
        public static bool Presente => File.Exists(Config.ProgrammeInstalle);

        /// <summary>Version du programme déjà posé.</summary>
        public static string VersionInstallee()
        {
            // Gives null when the program is absent or reading its version info throws
            // IOException. ProductVersion can itself be null when the file carries no version
            // resource.
            try { return Presente ? FileVersionInfo.GetVersionInfo(Config.ProgrammeInstalle).ProductVersion : null; }
            catch (IOException) { return null; }
        }
        #endregion

        #region Actions élevées

        /// <summary>Pose les fichiers et le raccourci du bureau. Avec un <paramref name="acces"/>, reçoit aussi le service : c'est tout un, comme à la première installation.</summary>
        public static string Installer(string source, bool bureau, Verificateur acces, string secret, Action pendant = null)
        {
            // "bureau" is always sent. "acces" and "secret" are added only with a verifier, which
            // makes Executer chain Acces after Copier, just as on a first install.
            var opts = new Json { ["bureau"] = bureau };
            if (acces != null) { opts["acces"] = acces.EnJson(); opts["secret"] = secret; }
            // The optional callback runs once the elevated process has started and before the
            // wait, so the caller can update its display.
            return Elever(source, "--installer", opts, pendant);
        }

        /// <summary>Pose le nouveau programme. La prise de main est coupée un instant : le service reprend dès que le nouveau est installé.</summary>
        public static string MettreAJour(string source) =>
            Elever(source, "--installer", new Json { ["maj"] = true }, null);

        /// <summary>
        /// The installed copy runs "--acces". If the program is missing there, or the running copy
        /// is not the installed one, Executer copies it first.
        /// </summary>
        public static string PoserAcces(Verificateur v, string secret) =>
            Elever(Config.Executable, "--acces", new Json { ["acces"] = v.EnJson(), ["secret"] = secret }, null);

        /// <summary>
        /// Both verbs send an empty request, because Executer reads nothing from it for them.
        /// </summary>
        public static string RetirerAcces() => Elever(Config.Executable, "--acces-retirer", new Json(), null);
        public static string Desinstaller() => Elever(Config.Executable, "--retirer", new Json(), null);

        /// <summary>Lance le programme avec droits administrateur et attend. Retourne null si tout est allé au bout, sinon la raison.</summary>
        private static string Elever(string exe, string verbe, Json options, Action pendant)
        {
            // Each call gets its own folder named with 32 hex digits, so parallel or leftover
            // requests never share a file. The elevated side writes its reply next to the request
            // as "demande.json.retour".
            string dossier = Path.Combine(Path.GetTempPath(), "Onyx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            string demande = Path.Combine(dossier, "demande.json");
            try
            {
                Config.Ecrire(demande, options);
                // Verb "runas" brings up the elevation prompt and needs UseShellExecute. Example
                // arguments: --installer "…\Onyx-<hex>\demande.json", with the path quoted because
                // the temp path may hold spaces.
                using (var p = Process.Start(new ProcessStartInfo(exe, verbe + " \"" + demande + "\"") { UseShellExecute = true, Verb = "runas" }))
                {
                    pendant?.Invoke();
                    // 120000 ms is two minutes. On timeout the elevated process is not killed; the
                    // caller just gets the message.
                    if (!p.WaitForExit(120000)) return "L'installation ne répond plus.";
                    if (p.ExitCode == 0) return null;
                }
                // A nonzero exit means Executer failed. Its message is taken from the reply file,
                // and a generic message is used when no message is found, such as exit code 2 for
                // an unknown verb.
                string dit = Config.Lire(demande + ".retour").Texte("erreur", "");
                return dit != "" ? dit : "Windows a interrompu l'opération.";
            }
            catch (Win32Exception e)
            {
                // 1223 is ERROR_CANCELLED, which Process.Start reports when the user declines the
                // elevation prompt. The elevated side never ran, so nothing was changed.
                return e.NativeErrorCode == 1223 ? "Autorisation refusée : rien n'a été modifié." : e.Message;
            }
            finally
            {
                // Removing the temp folder is best effort, so a failure here never replaces the
                // real result.
                try { Directory.Delete(dossier, true); }
                catch (Exception) { }
            }
        }
        #endregion
        #region Action élevée

        /// <summary>Reprend le démarrage, comme l'installateur le ferait : ni raccourci, ni désinstalleur, ni le registre réservé au SYSTEM. Le service, lui, redémarre tout seul.</summary>
        public static void ReprendreAuDemarrage(bool service)
        {
            // A running service restarts by itself, so nothing is written. Otherwise the per-user
            // RunOnce value starts the program with "--reprise" once at the next logon, after
            // which Windows removes that value. Only UnauthorizedAccessException is logged; other
            // errors reach the caller.
            if (service) return;
            try { using (var k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce")) k.SetValue("Onyx", "\"" + Config.Executable + "\" --reprise"); }
            catch (UnauthorizedAccessException e) { Journal.Erreur("reprise au démarrage", e); }
        }
        #endregion

        #region Côté administrateur
        /// <summary>Le travail réel. Consigne tout ce qu'il fait : l'installateur lit ce fichier pour savoir ce qui s'est passé.</summary>
        public static int Executer(string verbe, string demande)
        {
            try
            {
                // Checked before anything is touched. The exception takes the common path: it is
                // logged, the reply file is written and 1 is returned.
                if (!Processus.EstAdministrateur) throw new InvalidOperationException("Les droits administrateur sont nécessaires.");
                Journal.Ouvrir(Path.Combine(Path.GetTempPath(), "Onyx"), "installation");
                Journal.Ecrire(verbe + " " + Config.VersionTexte);
                var r = Config.Lire(demande);
                // Exit codes: 0 on success, 1 on any exception (with the message in the reply
                // file), and 2 for an unknown verb with no reply.
                switch (verbe)
                {
                    case "--installer":
                        // Copier has stopped any existing service. Without "acces" in the request,
                        // only the already registered service is started again on the new file.
                        Copier(r.Vrai("bureau"), r.Vrai("maj"));
                        if (r.Objet("acces") != null) Acces(r);
                        else if (Services.Existe(Services.Nom)) Services.Demarrer(Services.Nom);
                        break;
                    case "--acces":
                        if (!Presente || !Config.EstInstalle) Copier(false); // un poste resté sur la version d'avant
                        Acces(r);
                        break;
                    case "--acces-retirer": RetirerService(); break;
                    case "--retirer": Retirer(); break;
                    default: return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                Journal.Erreur(verbe, e);
                // If even the reply cannot be written, the caller falls back to its generic
                // message.
                try { Config.Ecrire(demande + ".retour", new Json { ["erreur"] = e.Message }); }
                catch (Exception) { }
                return 1;
            }
        }

        /// <summary>
        /// Order matters: stop the service, close other instances on a first install, clear
        /// *.ancien leftovers, replace the file, drop the download marker, then write the shortcuts
        /// and uninstall entry that point to the installed path.
        /// </summary>
        private static void Copier(bool bureau, bool miseAJour = false)
        {
            // Le service garde le fichier ouvert : il faut l'arrêter avant de remplacer.
            if (Services.Existe(Services.Nom)) Services.Arreter(Services.Nom);
            // Closing other instances is skipped for updates and when the installed copy itself is
            // running, because the service was already stopped above.
            if (!Config.EstInstalle && !miseAJour) FermerOuverts();

            Directory.CreateDirectory(Config.DossierProgramme);
            // Restes d'une mise à jour précédente, fermés ou non.
            foreach (string f in Directory.GetFiles(Config.DossierProgramme, "*.ancien")) { try { File.Delete(f); } catch (Exception) { } }
            // When the running program is already the installed one, there is nothing to copy and
            // the rest only refreshes shortcuts and registry.
            if (!Config.EstInstalle)
            {
                Remplacer(Config.Executable, Config.ProgrammeInstalle);
                // Les réglages (l'adresse du relais) suivent le programme ; une mise à jour sans eux garde ceux en place.
                if (File.Exists(Config.Executable + ".config")) File.Copy(Config.Executable + ".config", Config.ProgrammeInstalle + ".config", true);
            }
            DeleteFile(Config.ProgrammeInstalle + ":Zone.Identifier"); // fichier téléchargé : SmartScreen bloquerait le démarrage du service
            Raccourci(RaccourciMenu);
            if (bureau) Raccourci(RaccourciBureau);

            // Version et chemin figurent parmi les programmes installés
            using (var cle = Registry.LocalMachine.CreateSubKey(CleDesinstallation))
            {
                cle.SetValue("DisplayName", "Onyx");
                cle.SetValue("DisplayVersion", Config.VersionTexte);
                cle.SetValue("Publisher", "Onyx");
                cle.SetValue("DisplayIcon", Config.ProgrammeInstalle);
                cle.SetValue("InstallLocation", Config.DossierProgramme);
                // Eight digits, year then month then day, as the Programs list expects.
                cle.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                cle.SetValue("UninstallString", "\"" + Config.ProgrammeInstalle + "\" --desinstaller");
                // The quiet form runs "--retirer", the verb Executer maps to Retirer, while
                // UninstallString launches "--desinstaller" instead.
                cle.SetValue("QuietUninstallString", "\"" + Config.ProgrammeInstalle + "\" --retirer");
                cle.SetValue("URLInfoAbout", "https://remote-help.example/support");
                // Size in kilobytes as a DWORD. For example, a 3 145 728-byte program gives 3072.
                cle.SetValue("EstimatedSize", (int)(new FileInfo(Config.ProgrammeInstalle).Length / 1024), RegistryValueKind.DWord);
                // Together with NoRepair, this hides the Modify and Repair buttons in the Programs
                // list, leaving only Uninstall.
                cle.SetValue("NoModify", 1, RegistryValueKind.DWord);
                cle.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>Remplace un fichier en cours d'exécution. MoveFileEx seul ne suffit pas : l'ancien fichier peut rester coincé sous le nouveau, en « Accès interdit », jusqu'au prochain démarrage.</summary>
        public static void Remplacer(string source, string cible)
        {
            // Example for Onyx.exe: the source is copied to Onyx.exe.neuf, then Onyx.exe is
            // renamed to Onyx.exe.1a2b3c4d.ancien, which works even while it runs. Then .neuf
            // takes the real name, and the .ancien file is deleted or queued for deletion at
            // reboot.
            string neuf = cible + ".neuf";
            File.Copy(source, neuf, true);
            string ancien = null;
            if (File.Exists(cible))
            {
                // Eight random hex digits, so a second update never collides with an .ancien file
                // still locked from the previous one.
                ancien = cible + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ancien";
                File.Move(cible, ancien);
            }
            try { File.Move(neuf, cible); }
            catch (Exception)
            {
                // If the new file cannot take the name, the old one is moved back so the install
                // path is never left empty, and the error still propagates.
                if (ancien != null) File.Move(ancien, cible); // on remet l'ancien, rien n'est perdu
                throw;
            }
            if (ancien != null)
            {
                try { File.Delete(ancien); }
                catch (Exception) { MoveFileEx(ancien, null, 4); } // il sera effacé au prochain démarrage
            }
        }
        /// <summary>Ménage d'une mise à jour : les anciens fichiers mis de côté et la version affichée.</summary>
        public static void ApresMiseAJour()
        {
            try
            {
                // Each deletion is attempted separately, so one still-locked file does not stop
                // the rest. The uninstall key may be missing, in which case only the files are
                // cleared.
                foreach (string f in Directory.GetFiles(Config.DossierProgramme, "*.ancien"))
                    try { File.Delete(f); } catch (Exception) { }
                using (var cle = Registry.LocalMachine.OpenSubKey(CleDesinstallation, true))
                    cle?.SetValue("DisplayVersion", Config.VersionTexte);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Journal.Erreur("ménage", e); }
        }

        private static void FermerOuverts()
        {
            // Matches by process name, then keeps only processes whose main module is exactly the
            // installed path, ignoring case. Each one gets a polite close, is killed after 1.5 s
            // and is given 3 s more to exit. Processes whose module cannot be read throw
            // Win32Exception and are skipped, as is the current process.
            foreach (var p in Process.GetProcessesByName("Onyx"))
                using (p)
                    try
                    {
                        if (p.Id == Process.GetCurrentProcess().Id
                            || !string.Equals(p.MainModule.FileName, Config.ProgrammeInstalle, StringComparison.OrdinalIgnoreCase)) continue;
                        p.CloseMainWindow();
                        if (!p.WaitForExit(1500)) p.Kill();
                        p.WaitForExit(3000);
                    }
                    catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
        }

        /// <summary>Le service et ce qu'il faut pour le rester : démarrage avec Windows, politique SoftwareSAS. Le mot de passe est posé avant toute chose : il faut que la porte soit ouverte avant le premier démarrage du service.</summary>
        private static void Acces(Json j)
        {
            // A secret is stored only when the machine has none and the incoming one is at least
            // 40 characters. A reinstall therefore keeps the existing machine secret instead of
            // overwriting it.
            Config.DossierProtege(Config.DossierMachine);
            string p = Path.Combine(Config.DossierMachine, "poste.json");
            if (Config.Lire(p).Texte("secret", "") == "" && j.Texte("secret", "").Length >= 40)
                Config.Ecrire(p, new Json { ["secret"] = j.Texte("secret", "") });
            // An unreadable verifier aborts here, before the policy, Run value or service are
            // touched. Executer reports the message.
            Verificateur v = Verificateur.DepuisJson(j.Objet("acces")) ?? throw new InvalidDataException("Mot de passe illisible");
            new Identite(Config.DossierMachine).Permanent = v;
            PolitiqueSas.Poser();
            using (var cle = Registry.LocalMachine.CreateSubKey(CleDemarrage))
                cle.SetValue("Onyx", "\"" + Config.ProgrammeInstalle + "\" --veille");
            // The service is created with automatic start, which also gives it the
            // restart-on-failure actions in Services.Creer.
            if (!Services.Existe(Services.Nom))
                Services.Creer(Services.Nom, Services.Nom + ", accès à distance",
                    "Permet au technicien choisi par le propriétaire de ce PC de s'y connecter à distance.",
                    "\"" + Config.ProgrammeInstalle + "\" --service", true);
            else Services.Arreter(Services.Nom); // un exemplaire tourne déjà : il doit repartir sur le nouveau programme
            // Waits up to 20 s for Running. A timeout throws and reaches Executer's reply file.
            Services.Demarrer(Services.Nom);
        }

        private static void RetirerService()
        {
            // The service is stopped before deletion, so the service control manager can remove it
            // instead of leaving it pending.
            if (Services.Existe(Services.Nom))
            {
                Services.Arreter(Services.Nom);
                Services.Supprimer(Services.Nom);
            }
            // The key may be missing (null) or the value absent (false means no exception), so
            // removing access twice is harmless.
            using (var cle = Registry.LocalMachine.OpenSubKey(CleDemarrage, true)) cle?.DeleteValue("Onyx", false);
            PolitiqueSas.Rendre();
            // Le mot de passe permanent ne doit pas traîner dans le dossier protégé si plus personne ne peut s'y connecter
            if (File.Exists(Path.Combine(Config.DossierMachine, "poste.json")))
                new Identite(Config.DossierMachine).Permanent = null;
        }

        /// <summary>
        /// The service goes first so it releases the program file. Then shortcuts, uninstall entry
        /// and machine folder are removed, remaining instances are closed and every "Onyx.exe*"
        /// file (.neuf and .ancien included) is deleted. File.Delete on a missing shortcut is not
        /// an error.
        /// </summary>
        private static void Retirer()
        {
            RetirerService();
            File.Delete(RaccourciMenu);
            File.Delete(RaccourciBureau);
            Registry.LocalMachine.DeleteSubKeyTree(CleDesinstallation, false);
            try { Directory.Delete(Config.DossierMachine, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            FermerOuverts();
            if (!Directory.Exists(Config.DossierProgramme)) return;
            foreach (string f in Directory.GetFiles(Config.DossierProgramme, "Onyx.exe*"))
                try { File.Delete(f); }
                catch (Exception)
                {
                    // Fichier encore tenu : on le met de côté et on le supprime au prochain démarrage
                    string tombe = Path.Combine(Path.GetTempPath(), "onyx-" + Guid.NewGuid().ToString("N") + ".tmp");
                    // Moving to temp frees the name in the program folder at once. If the move
                    // also fails, the file is queued for deletion in place.
                    try { File.Move(f, tombe); MoveFileEx(tombe, null, 4); }
                    catch (Exception) { MoveFileEx(f, null, 4); }
                }
            // Non-recursive, so the folder is removed only once empty. Files queued for reboot
            // leave it in place, and the IOException is ignored.
            try { Directory.Delete(Config.DossierProgramme, false); } catch (IOException) { }
        }
        #endregion
        #region Raccourcis

        /// <summary>
        /// Builds a .lnk through the shell link COM object: target, working directory, description
        /// and the program's first icon. It is then saved through IPersistFile and released.
        /// </summary>
        private static void Raccourci(string chemin)
        {
            var lien = (IShellLinkW)new ShellLink();
            lien.SetPath(Config.ProgrammeInstalle);
            lien.SetWorkingDirectory(Config.DossierProgramme);
            lien.SetDescription("Prise en main à distance");
            lien.SetIconLocation(Config.ProgrammeInstalle, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)lien).Save(chemin, true);
            Marshal.FinalReleaseComObject(lien);
        }

        /// <summary>
        /// COM class of the shell link. Instances are created with "new" through ComImport and cast
        /// to the interface below.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")] private class ShellLink { }

        /// <summary>
        /// Methods must stay in this exact order, because COM interop calls them by position in the
        /// vtable. Unused methods are still declared to keep the later slots correct.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder f, int n, IntPtr d, int o);
            void GetIDList(out IntPtr p); void SetIDList(IntPtr p);
            void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int n);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string s);
            void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int n);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string s);
            void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int n);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string s);
            void GetHotkey(out short k); void SetHotkey(short k);
            void GetShowCmd(out int c); void SetShowCmd(int c);
            void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int n, out int i);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string s, int i);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string s, int r);
            void Resolve(IntPtr f, int o);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string s);
        }
        #endregion
    }
}
