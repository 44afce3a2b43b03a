/*
 * Where the program keeps its files and settings: folders per user and per machine, the installed
 * program path, the relay address (the RelaisWs setting of Onyx.exe.config, or the ONYX_RELAIS
 * variable), JSON files written whole, the log, the per-user vault of secrets, the workstation
 * identity, and the update check against the relay's /maj address.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Onyx
{
    public static class Config
    {
        public static string RelaisWs => (Environment.GetEnvironmentVariable("ONYX_RELAIS") ?? ConfigurationManager.AppSettings["RelaisWs"] ?? "").TrimEnd('/');

        public static string DossierUtilisateur => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Onyx");
        public static string DossierMachine => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Onyx");
        public static string DossierProgramme => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Onyx");
        public static string ProgrammeInstalle => Path.Combine(DossierProgramme, "Onyx.exe");
        public static string Executable => typeof(Config).Assembly.Location;
        public static bool EstInstalle => string.Equals(Path.GetFullPath(Executable), Path.GetFullPath(ProgrammeInstalle), StringComparison.OrdinalIgnoreCase);
        public static string VersionTexte => typeof(Config).Assembly.GetName().Version.ToString(3);

        /// <summary>Crée le dossier, réservé aux administrateurs et au système.</summary>
        public static void DossierProtege(string dossier)
        {
            var s = new DirectorySecurity();
            s.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                s.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(dossier).SetAccessControl(s);
        }

        /// <summary>Écrit le fichier en entier, par un fichier voisin renommé ensuite.</summary>
        public static void Ecrire(string chemin, Json j)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            var neuf = chemin + ".neuf";
            File.WriteAllBytes(neuf, j.Octets());
            if (File.Exists(chemin)) File.Delete(chemin);
            File.Move(neuf, chemin);
        }

        /// <summary>Un fichier absent ou illisible donne un objet vide.</summary>
        public static Json Lire(string chemin)
        {
            try { var b = File.ReadAllBytes(chemin); return Json.Lire(b, 0, b.Length) ?? new Json(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return new Json(); }
        }
    }

    public static class Journal
    {
        static readonly object verrou = new object();
        public static string Chemin { get; private set; }

        public static void Ouvrir(string dossier, string nom)
        {
            Directory.CreateDirectory(dossier);
            Chemin = Path.Combine(dossier, nom + ".log");
        }

        public static void Ecrire(string texte)
        {
            lock (verrou)
                try { if (Chemin != null) File.AppendAllText(Chemin, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + texte + Environment.NewLine); }
                catch (IOException) { }
        }

        public static void Erreur(string quoi, Exception e) => Ecrire(quoi + " : " + e.GetType().Name + " : " + e.Message);
    }

    /// <summary>Les secrets de l'utilisateur, chiffrés pour lui seul par Windows (DPAPI).</summary>
    public static class Coffre
    {
        static readonly object verrou = new object();
        static string Fichier => Path.Combine(Config.DossierUtilisateur, "coffre.json");

        public static string Lire(string cle)
        {
            lock (verrou)
            {
                var v = Config.Lire(Fichier).Texte(cle, null);
                if (v == null) return null;
                try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(v), null, DataProtectionScope.CurrentUser)); }
                catch (Exception e) when (e is CryptographicException || e is FormatException) { return null; }
            }
        }

        /// <summary>Null efface l'entrée.</summary>
        public static void Ecrire(string cle, string valeur)
        {
            lock (verrou)
            {
                var j = Config.Lire(Fichier);
                if (valeur == null) j.Remove(cle);
                else j[cle] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(valeur), null, DataProtectionScope.CurrentUser));
                Config.Ecrire(Fichier, j);
            }
        }
    }

    /// <summary>
    /// L'identité du poste dans poste.json : le secret qui lui garde son numéro auprès du relais, ce
    /// numéro, le vérificateur de l'accès permanent et celui de la reprise promise avant un redémarrage
    /// ou une mise à jour.
    /// </summary>
    public sealed class Identite
    {
        readonly string fichier;
        public Identite(string dossier) { fichier = Path.Combine(dossier, "poste.json"); }

        void Changer(Action<Json> a) { var j = Config.Lire(fichier); a(j); Config.Ecrire(fichier, j); }

        /// <summary>Créé au premier usage : 32 octets au hasard, 44 caractères en base 64.</summary>
        public string SecretBrut
        {
            get
            {
                var s = Config.Lire(fichier).Texte("secret", "");
                if (s != "") return s;
                s = Convert.ToBase64String(Crypto.Hasard(32));
                Changer(j => j["secret"] = s);
                return s;
            }
        }

        public long Numero
        {
            get => Config.Lire(fichier).Long("numero", 0);
            set => Changer(j => j["numero"] = (double)value);
        }

        Verificateur Lire(string cle) => Verificateur.DepuisJson(Config.Lire(fichier).Objet(cle));
        void Ecrire(string cle, Verificateur v) => Changer(j => { if (v == null) j.Remove(cle); else j[cle] = v.EnJson(); });

        /// <summary>Null retire l'accès permanent.</summary>
        public Verificateur Permanent { get => Lire("permanent"); set => Ecrire("permanent", value); }

        /// <summary>La reprise qu'un redémarrage ou une mise à jour laisse au technicien ; null l'efface.</summary>
        public Verificateur Reprise { get => Lire("reprise"); set => Ecrire("reprise", value); }
    }

    /// <summary>La dernière version publiée, lue à l'adresse /maj du relais.</summary>
    public sealed class MiseAJour
    {
        public string VersionTexte, Fichier;
        public long Taille;
        public List<string> Nouveautes = new List<string>();

        public bool PlusRecente => Version.TryParse(VersionTexte, out var v) && v > Version.Parse(Config.VersionTexte);

        static string Http(string chemin) => (Config.RelaisWs.StartsWith("wss:") ? "https:" + Config.RelaisWs.Substring(4) : "http:" + Config.RelaisWs.Substring(3)) + chemin;

        public static async Task<MiseAJour> Chercher()
        {
            using (var w = new WebClient())
            {
                var b = await w.DownloadDataTaskAsync(Http("/maj"));
                var j = Json.Lire(b, 0, b.Length) ?? throw new InvalidDataException("Réponse illisible du serveur de mises à jour");
                return new MiseAJour
                {
                    VersionTexte = j.Texte("version", ""), Taille = j.Long("taille", 0), Fichier = j.Texte("fichier", ""),
                    Nouveautes = j.Textes("nouveautes")
                };
            }
        }

        /// <summary>Télécharge le programme dans le dossier ; renvoie son chemin.</summary>
        public static async Task<string> Telecharger(MiseAJour m, string dossier, Action<long, long> avance = null, CancellationToken arret = default)
        {
            Directory.CreateDirectory(dossier);
            var cible = Path.Combine(dossier, "Onyx-" + m.VersionTexte + ".exe");
            using (var w = new WebClient())
            using (arret.Register(w.CancelAsync))
            {
                if (avance != null) w.DownloadProgressChanged += (_, e) => avance(e.BytesReceived, m.Taille);
                await w.DownloadFileTaskAsync(new Uri(Http("/maj/" + Uri.EscapeDataString(m.Fichier))), cible);
            }
            if (new FileInfo(cible).Length != m.Taille) { File.Delete(cible); throw new InvalidDataException("Le fichier téléchargé est incomplet."); }
            return cible;
        }
    }
}
