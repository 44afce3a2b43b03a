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
        /// <summary>Le poste redémarre ou Onyx se met à jour : une reprise attend le programme d'après.</summary>
        volatile bool redemarre;
        /// <summary>Mauvais essais de suite, et fermeture, par genre d'accès.</summary>
        readonly Dictionary<string, (int Echecs, DateTime Jusque)> essais = new Dictionary<string, (int, DateTime)>();
        /// <summary>Après cinq mauvais essais de suite : le code est bloqué deux minutes, le permanent verrouillé dix.</summary>
        static readonly Dictionary<string, (int Minutes, string Motif)> Fermetures = new Dictionary<string, (int, string)>
        { ["code"] = (2, "bloque"), ["permanent"] = (10, "verrouille") };
        const int EssaisPermis = 5, SessionsPermises = 3;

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
            // La reprise promise avant un redémarrage ou une mise à jour ne sert qu'au programme qui suit.
            verifReprise = identite.Reprise;
            if (verifReprise != null) identite.Reprise = null;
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
            string demande = null;
            try
            {
                tuyau = await TuyauWs.OuvrirSession(new Uri(Config.RelaisWs + "/s?k=" + Uri.EscapeDataString(j.Texte("cle", ""))), CancellationToken.None);
                var (cles, genre) = await Echange.CotePoste(tuyau, j.Texte("session", ""), g => Trouver(demande = g));
                Essai(genre, true);
                var s = new SessionPoste(this, tuyau, cles, genre, j.Texte("technicien", "Technicien"));
                lock (sessions) sessions.Add(s);
                s.Demarrer();
            }
            catch (Exception e)
            {
                tuyau?.Dispose();
                if ((e as RefusException)?.Motif == "code") Essai(demande, false);
                Journal.Erreur("appel", e);
            }
        }

        Verificateur Trouver(string genre)
        {
            lock (sessions) if (sessions.Count >= SessionsPermises) throw new RefusException("plein");
            lock (essais)
                if (Fermetures.TryGetValue(genre, out var f) && essais.TryGetValue(genre, out var e) && DateTime.UtcNow < e.Jusque)
                    throw new RefusException(f.Motif);
            switch (genre)
            {
                case "code": lock (sessions) return verifCode;
                case "permanent": return identite.Permanent ?? throw new RefusException("sans-permanent");
                case "accord": return verifAccord.Value;
                case "reprise": return redemarre ? throw new RefusException("patience") : verifReprise ?? throw new RefusException("reprise");
                default: throw new RefusException("version");
            }
        }

        /// <summary>Un bon essai remet le compte à zéro ; le cinquième mauvais de suite ferme ce genre d'accès, et un code fermé est remplacé.</summary>
        void Essai(string genre, bool bon)
        {
            if (genre == null || !Fermetures.TryGetValue(genre, out var f)) return;
            bool ferme;
            lock (essais)
            {
                essais.TryGetValue(genre, out var e);
                ferme = !bon && e.Echecs + 1 >= EssaisPermis;
                essais[genre] = bon ? default : ferme ? (0, DateTime.UtcNow.AddMinutes(f.Minutes)) : (e.Echecs + 1, e.Jusque);
            }
            if (ferme && genre == "code") NouveauCode();
        }

        /// <summary>Un redémarrage ou une mise à jour garde la session : le programme suivant accepte sa reprise, celui-ci fait patienter.</summary>
        internal void LaisserReprise(SessionPoste s)
        {
            redemarre = true;
            identite.Reprise = Verificateur.Creer(s.Reprise);
        }

        internal void Redemarrage(SessionPoste s) { LaisserReprise(s); Installation.ReprendreAuDemarrage(EstService); }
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
            // Venu par accord, le technicien attend que la personne accepte à l'écran ; la fenêtre
            // se referme après 60 s sans réponse, et le poste le dit alors au technicien.
            if (genre == "accord")
            {
                EnAttente = true;
                Dire(Msg.Accord, new Json { ["etat"] = "attente" });
                core.Attend(this);
                Task.Delay(TimeSpan.FromSeconds(60)).ContinueWith(_ => Repondre("sans-reponse"));
            }
            else Ouvrir();
        }

        internal void Repondre(bool oui) => Repondre(oui ? "accepte" : "refuse");

        void Repondre(string etat)
        {
            lock (canal) { if (!EnAttente) return; EnAttente = false; }
            if (etat == "accepte") Ouvrir();
            else { fin = true; Dire(Msg.Accord, new Json { ["etat"] = etat }); canal.FermerProprement(); }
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
            bool pret = nouveau.Preparer();
            // Sans le nouvel agent (élévation refusée), l'ancien reste en place.
            if (!pret && ancien != null) { nouveau.Dispose(); Avis("Les droits d'administrateur n'ont pas été accordés sur ce poste."); return; }
            if (ancien != null) Droits = true;
            nouveau.Sortie += (m, p) => canal.Envoyer(m, p);
            nouveau.Perdu += () => Couper("capture");
            agent = nouveau;
            ancien?.Dispose();
            if (pret) nouveau.Demarrer();
            core.Actualiser();
        }

        /// <summary>Un avis pour le technicien.</summary>
        public void Avis(string texte) => Dire(Msg.Avis, new Json { ["texte"] = texte });

        internal void Chat(string texte) => Dire(Msg.Chat, new Json { ["texte"] = texte });

        /// <summary>Fin voulue côté poste : le motif dit au technicien pourquoi.</summary>
        public void Couper(string motif)
        {
            // La reprise s'ouvre sans accord : une session qui attend encore le sien n'y a pas droit.
            if (motif == "maj" && !EnAttente) core.LaisserReprise(this);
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
                case Msg.Commande: Commande(m, new Lecteur(m, 1).Json()); break;
                case Msg.Fichier: Fichier(new Lecteur(m, 1).Json()); break;
                case Msg.FichierDonnees: fichiers.Donnees(m); break;
                case Msg.FichierAccuse: fichiers.Accuse(m); break;
                default: if (!EnAttente) agent?.Entree(m); break;
            }
        }

        void Commande(byte[] m, Json j)
        {
            switch (j.Texte("cmd", ""))
            {
                case "redemarrer": core.Redemarrage(this); Couper("redemarrage"); Machine.Redemarrer(); break;
                // Verrouiller et lancer agissent sur le bureau de l'utilisateur : l'agent y est, même quand le service ne l'est pas.
                case "verrouiller": case "lancer": agent?.Entree(m); break;
                // Seul un service, en session 0, peut déclencher Ctrl+Alt+Suppr ; ailleurs, l'agent le demande au renfort.
                case "ctrlaltsuppr": if (core.EstService) Processus.CtrlAltSuppr(); else agent?.Entree(m); break;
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

    /// <summary>L'agent dans ce processus : l'écran par Diffuseur, le curseur, la souris et le clavier par SendInput, les commandes sur le bureau de l'utilisateur.</summary>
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
            diffuseur.EcransChanges += () => Sortie?.Invoke(new Ecrivain(Msg.Ecrans, 1).U8(diffuseur.Ecrans.Count).Fin(), Priorite.Normale);
            diffuseur.BureauProtege += oui => Avis(oui ? "Le poste montre un écran protégé de Windows : l'image reviendra ensuite." : "L'écran du poste est de nouveau visible.");
            diffuseur.EcranMuet += oui => Avis(oui ? "L'écran du poste ne donne plus d'image." : "L'image du poste est revenue.");
            curseur = new Timer(_ => Curseur());
        }

        public bool Preparer() => true;
        public void Demarrer() { diffuseur.Demarrer(); curseur.Change(30, 30); }

        void Avis(string texte) => Sortie?.Invoke(Ecrivain.Json(Msg.Avis, new Json { ["texte"] = texte }), Priorite.Normale);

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
                    // 3 et 4 sont les boutons latéraux : XBUTTON1 et XBUTTON2.
                    Souris(l.U16(), l.U16(), 0x0001 | (b == 0 ? 0x0002 : b == 1 ? 0x0008 : b == 2 ? 0x0020 : 0x0080) << (bas ? 0 : 1), b >= 3 ? b - 2 : 0);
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
                case Msg.Touche: Touche(l.U16(), l.U16(), l.U8()); break;
                case Msg.Verrous: Verrous(l.U8()); break;
                case Msg.Commande: Commande(l.Json()); break;
            }
        }

        void Commande(Json j)
        {
            switch (j.Texte("cmd", ""))
            {
                case "verrouiller": Machine.LockWorkStation(); break;
                case "lancer": var e = Machine.Lancer(j.Texte("quoi", "")); if (e != null) Avis(e); break;
                case "ctrlaltsuppr":
                    // Le renfort, service en session 0, attend cet événement pour déclencher la combinaison.
                    if (EventWaitHandle.TryOpenExisting(Renfort.EvenementSas, out var sas)) using (sas) sas.Set();
                    else Avis("Ctrl+Alt+Suppr demande les droits d'administrateur sur ce poste.");
                    break;
            }
        }

        /// <summary>Par le code de balayage quand il est connu : la disposition du clavier du poste s'applique.</summary>
        static void Touche(int vk, int balayage, int drapeaux)
        {
            Bureau.Suivre(out _);
            var e = new[] { new SaisieClavier { Type = 1, C = new EntreeClavier { Vk = (short)vk, Balayage = (short)balayage, Drapeaux = (drapeaux & 3) | (balayage != 0 ? 0x0008 : 0) } } };
            SendInput(1, e, Marshal.SizeOf(typeof(SaisieClavier)));
        }

        /// <summary>Met Verr. Maj (1), Verr. Num (2) et Arrêt défil (4) dans l'état du technicien.</summary>
        static void Verrous(int etat)
        {
            foreach (var (bit, vk) in new[] { (1, 0x14), (2, 0x90), (4, 0x91) })
                if (((GetKeyState(vk) & 1) != 0) != ((etat & bit) != 0))
                {
                    int etendue = vk == 0x90 ? 1 : 0;
                    Touche(vk, 0, etendue);
                    Touche(vk, 0, etendue | 2);
                }
        }

        /// <summary>rx, ry : la position dans l'écran diffusé, sur 65536 ; SendInput veut le bureau virtuel entier.</summary>
        void Souris(int rx, int ry, int drapeaux, int donnee = 0)
        {
            var z = Zone;
            if (z.L <= 0) return;
            int vx = GetSystemMetrics(76), vy = GetSystemMetrics(77), vl = Math.Max(1, GetSystemMetrics(78)), vh = Math.Max(1, GetSystemMetrics(79));
            int x = z.G + (int)((long)rx * z.L >> 16), y = z.Ht + (int)((long)ry * z.H >> 16);
            Envoyer((int)((x - vx) * 65535L / (vl - 1)), (int)((y - vy) * 65535L / (vh - 1)), donnee, drapeaux | 0x8000 | 0x4000);
        }

        /// <summary>Sur le bureau qui reçoit les entrées, comme la capture : l'écran sécurisé aussi.</summary>
        static void Envoyer(int x, int y, int donnee, int drapeaux)
        {
            Bureau.Suivre(out _);
            var e = new[] { new Saisie { Type = 0, S = new EntreeSouris { X = x, Y = y, Donnee = donnee, Drapeaux = drapeaux } } };
            SendInput(1, e, Marshal.SizeOf(typeof(Saisie)));
        }

        public void Dispose() { curseur.Dispose(); diffuseur.Dispose(); }

        [StructLayout(LayoutKind.Sequential)]
        struct EntreeSouris { public int X, Y, Donnee, Drapeaux, Temps; public IntPtr Extra; }
        /// <summary>INPUT : le MOUSEINPUT suit le type à l'alignement d'un pointeur.</summary>
        struct Saisie { public int Type; public EntreeSouris S; }
        /// <summary>KEYBDINPUT, complété à la taille du MOUSEINPUT pour que SendInput reçoive la taille d'un INPUT.</summary>
        struct EntreeClavier { public short Vk, Balayage; public int Drapeaux, Temps; public IntPtr Extra; int reserve1, reserve2; }
        struct SaisieClavier { public int Type; public EntreeClavier C; }
        [DllImport("user32.dll")] static extern int SendInput(int n, Saisie[] e, int taille);
        [DllImport("user32.dll")] static extern int SendInput(int n, SaisieClavier[] e, int taille);
        [DllImport("user32.dll")] static extern short GetKeyState(int vk);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    }
}
