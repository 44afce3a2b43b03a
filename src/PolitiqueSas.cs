/*
 * Sets bit 1 of the HKLM policy value SoftwareSASGeneration, the bit that lets services send
 * Ctrl+Alt+Del. If the bit is not set yet, the earlier value is first saved under SOFTWARE\Onyx as
 * "Sas", with -1 meaning the value did not exist. Rendre puts back exactly that earlier state and
 * removes the saved copy.
 */
using Microsoft.Win32;

namespace Onyx
{
    /// <summary>
    /// Permettre à une application ordinaire d'envoyer Ctrl+Alt+Suppr, comme
    /// le font TeamViewer ou AnyDesk. Le réglage précédent est gardé pour être
    /// rendu à la désinstallation.
    /// </summary>
    internal static class PolitiqueSas
    {
        private const string Cle = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string Nom = "SoftwareSASGeneration";
        private const string Garde = @"SOFTWARE\Onyx";

        public static void Poser()
        {
            using (var cle = Registry.LocalMachine.CreateSubKey(Cle))
            {
                object valeur = cle.GetValue(Nom);
                // If the bit is already set, nothing is saved, so Rendre later finds no "Sas" and
                // leaves the value as it is.
                if (valeur is int actuel && (actuel & 1) != 0) return; // déjà autorisé : le réglage précédent est conservé
                using (var garde = Registry.LocalMachine.CreateSubKey(Garde))
                    garde.SetValue("Sas", cle.GetValue(Nom) as int? ?? -1, RegistryValueKind.DWord);
                // Example: 2 is saved and becomes 3, then Rendre writes 2 back. An absent value is
                // saved as -1 and becomes 1, then Rendre deletes it.
                cle.SetValue(Nom, (cle.GetValue(Nom) as int? ?? 0) | 1, RegistryValueKind.DWord);
            }
        }

        public static void Rendre()
        {
            using (var garde = Registry.LocalMachine.OpenSubKey(Garde))
            {
                // Without a saved earlier value there is nothing to restore, and the policy is
                // left as it is.
                if (garde?.GetValue("Sas") is not int avant) return;
                using (var cle = Registry.LocalMachine.CreateSubKey(Cle))
                {
                    if (avant == -1) cle.DeleteValue(Nom, false);
                    else cle.SetValue(Nom, avant, RegistryValueKind.DWord);
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(Garde, false);
        }
    }
}
