/*
 * The workstation: PosteCore keeps its number and code, announces itself to the relay, and for
 * each call opens the session pipe the relay names, checks the technician's secret by SRP and
 * starts a SessionPoste. A session asks the person first when the technician came by consent,
 * then sends the machine details, starts an agent for screen and input, and handles commands,
 * chat and files. AgentPoste is that agent in this process: Diffuseur for the screen, the cursor,
 * and SendInput for the mouse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Onyx
{
    public sealed class PosteCore : IPosteVue
    {
        readonly Identite identite;
        readonly Func<SessionPoste, IAgent> fabrique;
        readonly bool relaisPropre;
        readonly List<SessionPoste> sessions = new List<SessionPoste>();
        Verificateur verifCode, verifReprise;
        readonly Lazy<Verificateur> verifAccord = new Lazy<Verificateur>(() => Verificateur.Creer("onyx"));

        public readonly ClientRelais ClientRelais;
        public readonly bool EstService;
        bool IPosteVue.EstService => EstService;
        public long Numero { get; private set; }
        public string Code { get; private set; }
        public EtatRelais Relais => ClientRelais.Etat;
        public bool Permanent => identite.Permanent != null;
        public IReadOnlyList<SessionVue> Sessions { get { lock (sessions) return sessions.Select(s => s.Vue()).ToList(); } }

        public Action<SessionPoste> DemanderDroits, DemanderMiseAJour;
        public event Action Change, SessionOuverte;
        public event Action<SessionVue> Demande;
        public event Action<string, string, string> Chat;

        /// <summary>Sans relais donné, le poste a le sien, annoncé et démarré par Demarrer.</summary>
        public PosteCore(Identite identite, bool service, Func<SessionPoste, IAgent> fabrique, ClientRelais relais = null)
        {
            this.identite = identite;
            this.fabrique = fabrique;
            EstService = service;
            Numero = identite.Numero;
            relaisPropre = relais == null;
            ClientRelais = relais ?? new ClientRelais(() => new[] { Annonce() });
            ClientRelais.Message += MessageRelais;
            ClientRelais.EtatChange += _ => Change?.Invoke();
            NouveauCode();
        }

        public void Demarrer() { if (relaisPropre) ClientRelais.Demarrer(); }

        public Json Annonce() => new Json
        {
            ["t"] = "poste", ["secret"] = identite.SecretBrut, ["numero"] = (double)Numero,
            ["machine"] = Environment.MachineName, ["permanent"] = Permanent
        };

        /// <summary>Six chiffres au hasard ; le vérificateur est calculé une fois par code.</summary>
        public void NouveauCode()
        {
            var code = (BitConverter.ToUInt32(Crypto.Hasard(4), 0) % 1000000).ToString("000000");
            var v = Verificateur.Creer(code);
            lock (sessions) { Code = code; verifCode = v; }
            Change?.Invoke();
        }

        void MessageRelais(Json j)
        {
            switch (j.Texte("t", ""))
            {
                case "numero":
                    Numero = j.Long("numero", 0);
                    identite.Numero = Numero;
                    Change?.Invoke();
                    break;
                case "appel":
                    Task.Run(() => Accueillir(j));
                    break;
            }
        }

        async Task Accueillir(Json j)
        {
            TuyauWs tuyau = null;
            try
            {
                tuyau = await TuyauWs.OuvrirSession(new Uri(Config.RelaisWs + "/s?k=" + Uri.EscapeDataString(j.Texte("cle", ""))), CancellationToken.None);
                var (cles, genre) = await Echange.CotePoste(tuyau, j.Texte("session", ""), Trouver);
                var s = new SessionPoste(this, tuyau, cles, genre, j.Texte("technicien", "Technicien"));
                lock (sessions) sessions.Add(s);
                s.Demarrer();
            }
            catch (Exception e)
            {
                tuyau?.Dispose();
                Journal.Erreur("appel", e);
            }
        }

        Verificateur Trouver(string genre)
        {
            switch (genre)
            {
                case "code": lock (sessions) return verifCode;
                case "permanent": return identite.Permanent ?? throw new RefusException("sans-permanent");
                case "accord": return verifAccord.Value;
                case "reprise": return verifReprise ?? throw new RefusException("reprise");
                default: throw new RefusException("version");
            }
        }

        internal IAgent Fabriquer(SessionPoste s) => fabrique(s);
        internal void Ouverte() => SessionOuverte?.Invoke();
        internal void Actualiser() => Change?.Invoke();
        internal void Attend(SessionPoste s) { Demande?.Invoke(s.Vue()); Change?.Invoke(); }
        internal void Message(SessionPoste s, string texte) => Chat?.Invoke(s.Id, s.Technicien, texte);

        /// <summary>Une session perdue sans fin demandée laisse au technicien de quoi la reprendre.</summary>
        internal void Finie(SessionPoste s, bool reprendre)
        {
            lock (sessions) sessions.Remove(s);
            if (reprendre) verifReprise = Verificateur.Creer(s.Reprise);
            Change?.Invoke();
        }

        SessionPoste Trouver(Func<SessionPoste, bool> f) { lock (sessions) return sessions.FirstOrDefault(f); }
        public void PourChaque(Action<SessionPoste> a) { List<SessionPoste> l; lock (sessions) l = sessions.ToList(); l.ForEach(a); }
        public void Repondre(string session, bool accepte) => Trouver(s => s.Id == session)?.Repondre(accepte);
        public void Couper(string session) => Trouver(s => s.Id == session)?.Couper("poste");
        public void EnvoyerChat(string session, string texte) => Trouver(s => s.Id == session)?.Chat(texte);

        public void Dispose()
        {
            PourChaque(s => s.Couper("fermeture"));
            if (relaisPropre) ClientRelais.Dispose();
        }
    }

    public sealed class SessionPoste
    {
        readonly PosteCore core;
        readonly Canal canal;
        readonly string genre;
        readonly Transferts fichiers;
        IAgent agent;
        bool fin;

        public readonly string Id = Guid.NewGuid().ToString("N"), Technicien, Verification, Reprise;
        public DateTime Debut = DateTime.Now;
        public bool EnAttente { get; private set; }
        public bool Droits { get; private set; }

        internal SessionPoste(PosteCore core, ITuyau tuyau, Cles cles, string genre, string technicien)
        {
            this.core = core;
            this.genre = genre;
            Technicien = technicien;
            Verification = cles.Verification;
            Reprise = cles.Reprise;
            canal = new Canal(tuyau, cles.VersTechnicien, cles.VersPoste);
            canal.Recu += Recevoir;
            canal.Ferme += _ => { agent?.Dispose(); fichiers.Dispose(); core.Finie(this, !fin); };
            fichiers = new Transferts(canal.Envoyer, a => a());
        }

        public SessionVue Vue() => new SessionVue { Id = Id, Technicien = Technicien, Verification = Verification, Debut = Debut, EnAttente = EnAttente, Droits = Droits };

        void Dire(Msg type, Json j) => canal.Envoyer(Ecrivain.Json(type, j));

        internal void Demarrer()
        {
            canal.Demarrer();
            // Venu par accord, le technicien attend que la personne accepte à l'écran.
            if (genre == "accord") { EnAttente = true; Dire(Msg.Accord, new Json { ["etat"] = "attente" }); core.Attend(this); }
            else Ouvrir();
        }

        internal void Repondre(bool oui)
        {
            if (!EnAttente) return;
            EnAttente = false;
            if (oui) Ouvrir();
            else { fin = true; Dire(Msg.Accord, new Json { ["etat"] = "refuse" }); canal.FermerProprement(); }
        }

        void Ouvrir()
        {
            Dire(Msg.Accord, new Json { ["etat"] = "accepte" });
            try { Dire(Msg.Infos, Machine.Infos()); }
            catch (Exception e) { Journal.Erreur("informations", e); }
            Remplacer(core.Fabriquer(this));
            core.Ouverte();
        }

        /// <summary>Met un autre agent à la place du premier, par exemple avec des droits élevés.</summary>
        public void Remplacer(IAgent nouveau)
        {
            var ancien = agent;
            if (ancien != null) Droits = true;
            nouveau.Sortie += (m, p) => canal.Envoyer(m, p);
            nouveau.Perdu += () => Couper("capture");
            agent = nouveau;
            ancien?.Dispose();
            if (nouveau.Preparer()) nouveau.Demarrer();
            core.Actualiser();
        }

        /// <summary>Un avis pour le technicien.</summary>
        public void Avis(string texte) => Dire(Msg.Avis, new Json { ["texte"] = texte });

        internal void Chat(string texte) => Dire(Msg.Chat, new Json { ["texte"] = texte });

        /// <summary>Fin voulue côté poste : le motif dit au technicien pourquoi.</summary>
        public void Couper(string motif)
        {
            fin = true;
            Dire(Msg.Fin, new Json { ["motif"] = motif });
            canal.FermerProprement();
        }

        void Recevoir(byte[] m)
        {
            switch ((Msg)m[0])
            {
                case Msg.Depart: fin = true; canal.Fermer("fin"); break;
                case Msg.Chat: core.Message(this, new Lecteur(m, 1).Json().Texte("texte", "")); break;
                case Msg.Commande: Commande(new Lecteur(m, 1).Json()); break;
                case Msg.Fichier: Fichier(new Lecteur(m, 1).Json()); break;
                case Msg.FichierDonnees: fichiers.Donnees(m); break;
                case Msg.FichierAccuse: fichiers.Accuse(m); break;
                default: if (!EnAttente) agent?.Entree(m); break;
            }
        }

        void Commande(Json j)
        {
            switch (j.Texte("cmd", ""))
            {
                case "redemarrer": Couper("redemarrage"); Machine.Redemarrer(); break;
                case "verrouiller": Machine.LockWorkStation(); break;
                case "lancer": var e = Machine.Lancer(j.Texte("quoi", "")); if (e != null) Avis(e); break;
                case "droits": core.DemanderDroits?.Invoke(this); break;
                case "maj": core.DemanderMiseAJour?.Invoke(this); break;
            }
        }

        void Fichier(Json j)
        {
            uint id = (uint)j.Nombre("id", 0);
            string chemin = j.Texte("chemin", "");
            try
            {
                switch (j.Texte("op", ""))
                {
                    case "dossier": Directory.CreateDirectory(Path.Combine(chemin, j.Texte("nom", ""))); Lister(chemin); break;
                    case "liste": Lister(chemin); break;
                    case "ecrire":
                        fichiers.Recevoir(new Transferts.Transfert { Id = id, Nom = j.Texte("nom", ""), Taille = j.Long("taille", 0) }, j.Texte("dossier", ""));
                        Dire(Msg.Fichier, new Json { ["op"] = "pret", ["id"] = (double)id });
                        break;
                    case "lire":
                        var t = new Transferts.Transfert { Id = id, Envoi = true, Chemin = chemin, Nom = Path.GetFileName(chemin), Taille = new FileInfo(chemin).Length };
                        Dire(Msg.Fichier, new Json { ["op"] = "debut", ["id"] = (double)id, ["taille"] = (double)t.Taille });
                        fichiers.Envoyer(t);
                        break;
                    case "arbre":
                        var parent = Path.GetDirectoryName(chemin.TrimEnd('\\', '/')) ?? "";
                        Dire(Msg.Fichier, new Json
                        {
                            ["op"] = "arbre", ["id"] = (double)id,
                            ["elements"] = Directory.EnumerateFiles(chemin, "*", SearchOption.AllDirectories).Select(f => new Json
                            { ["c"] = f, ["r"] = f.Substring(parent.Length).TrimStart('\\', '/'), ["t"] = (double)new FileInfo(f).Length }).ToList()
                        });
                        break;
                    case "fin": fichiers.Fin(id); Dire(Msg.Fichier, new Json { ["op"] = "recu", ["id"] = (double)id }); break;
                    case "recu": fichiers.Recu(id); break;
                    case "echec": fichiers.Echec(id, j.Texte("motif", "")); break;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Dire(Msg.Fichier, new Json { ["op"] = "echec", ["id"] = (double)id, ["motif"] = Transferts.Raison(e) });
            }
        }

        /// <summary>Le contenu d'un dossier ; un chemin vide donne les lecteurs.</summary>
        void Lister(string chemin)
        {
            var elements = chemin == ""
                ? DriveInfo.GetDrives().Select(d => new Json { ["n"] = d.Name, ["c"] = d.Name, ["d"] = true, ["t"] = 0d })
                : new DirectoryInfo(chemin).EnumerateFileSystemInfos().Select(f => new Json
                { ["n"] = f.Name, ["c"] = f.FullName, ["d"] = f is DirectoryInfo, ["t"] = (double)((f as FileInfo)?.Length ?? 0) });
            Dire(Msg.Fichier, new Json { ["op"] = "liste", ["chemin"] = chemin, ["elements"] = elements.ToList() });
        }
    }

    /// <summary>L'agent dans ce processus : l'écran par Diffuseur, le curseur, la souris par SendInput.</summary>
    public sealed class AgentPoste : IAgent
    {
        readonly Diffuseur diffuseur = new Diffuseur();
        readonly Timer curseur;
        IntPtr formeEnvoyee;
        (int X, int Y, int Etat) dernierePosition = (-1, -1, -1);

        public event Action<byte[], Priorite> Sortie;
        public event Action Perdu;

        public AgentPoste()
        {
            diffuseur.Sortie += (m, p) => { Sortie?.Invoke(m, p); if ((Msg)m[0] == Msg.Arret) Perdu?.Invoke(); };
            curseur = new Timer(_ => Curseur());
        }

        public bool Preparer() => true;
        public void Demarrer() { diffuseur.Demarrer(); curseur.Change(30, 30); }

        Rect32 Zone { get { var e = diffuseur.Ecrans; int i = diffuseur.Ecran; return i < e.Count ? e[i].Zone : default; } }

        void Curseur()
        {
            var z = Zone;
            if (z.L <= 0 || !FormeCurseur.Position(out Point32 p, out bool visible, out IntPtr forme)) return;
            if (visible && forme != formeEnvoyee)
            {
                var f = FormeCurseur.Lire(forme);
                if (f != null) { formeEnvoyee = forme; Sortie?.Invoke(f.EnMessage(), Priorite.Haute); }
            }
            bool dedans = p.X >= z.G && p.X < z.D && p.Y >= z.Ht && p.Y < z.B;
            int x = Math.Max(0, Math.Min(65535, (p.X - z.G) * 65536 / z.L)), y = Math.Max(0, Math.Min(65535, (p.Y - z.Ht) * 65536 / z.H));
            int etat = (visible ? 1 : 0) | (dedans ? 2 : 0);
            if (dernierePosition == (x, y, etat)) return;
            dernierePosition = (x, y, etat);
            Sortie?.Invoke(new Ecrivain(Msg.CurseurPos, 8).U16(x).U16(y).U8(etat).Fin(), Priorite.Haute);
        }

        public void Entree(byte[] m)
        {
            var l = new Lecteur(m, 1);
            switch ((Msg)m[0])
            {
                case Msg.SourisPos: Souris(l.U16(), l.U16(), 0x0001); break;
                case Msg.SourisBouton:
                    int b = l.U8(); bool bas = l.U8() != 0;
                    Souris(l.U16(), l.U16(), 0x0001 | (b == 0 ? 0x0002 : b == 1 ? 0x0008 : 0x0020) << (bas ? 0 : 1));
                    break;
                case Msg.Molette:
                    int v = (short)l.U16(), hz = (short)l.U16();
                    if (v != 0) Envoyer(0, 0, v, 0x0800);
                    if (hz != 0) Envoyer(0, 0, hz, 0x1000);
                    break;
                case Msg.ChoixEcran: diffuseur.ChoisirEcran(l.U8()); break;
                case Msg.ImageCle: diffuseur.ToutRenvoyer(); formeEnvoyee = IntPtr.Zero; break;
                case Msg.Accuse: diffuseur.Accuse(l.U32(), l.U16()); break;
                case Msg.Mode: diffuseur.Mode(l.Json().Texte("mode", "auto")); break;
            }
        }

        /// <summary>rx, ry : la position dans l'écran diffusé, sur 65536 ; SendInput veut le bureau virtuel entier.</summary>
        void Souris(int rx, int ry, int drapeaux)
        {
            var z = Zone;
            if (z.L <= 0) return;
            int vx = GetSystemMetrics(76), vy = GetSystemMetrics(77), vl = Math.Max(1, GetSystemMetrics(78)), vh = Math.Max(1, GetSystemMetrics(79));
            int x = z.G + (int)((long)rx * z.L >> 16), y = z.Ht + (int)((long)ry * z.H >> 16);
            Envoyer((int)((x - vx) * 65535L / (vl - 1)), (int)((y - vy) * 65535L / (vh - 1)), 0, drapeaux | 0x8000 | 0x4000);
        }

        static void Envoyer(int x, int y, int donnee, int drapeaux)
        {
            var e = new[] { new Saisie { Type = 0, S = new EntreeSouris { X = x, Y = y, Donnee = donnee, Drapeaux = drapeaux } } };
            SendInput(1, e, Marshal.SizeOf(typeof(Saisie)));
        }

        public void Dispose() { curseur.Dispose(); diffuseur.Dispose(); }

        [StructLayout(LayoutKind.Sequential)]
        struct EntreeSouris { public int X, Y, Donnee, Drapeaux, Temps; public IntPtr Extra; }
        /// <summary>INPUT : le MOUSEINPUT suit le type à l'alignement d'un pointeur.</summary>
        struct Saisie { public int Type; public EntreeSouris S; }
        [DllImport("user32.dll")] static extern int SendInput(int n, Saisie[] e, int taille);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    }
}
