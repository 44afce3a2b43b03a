/*
 * The file engine shared by both ends of a session. The sending side reads the file in pieces and
 * sends FichierDonnees frames (id, then bytes), never more than Fenetre bytes ahead of the last
 * FichierAccuse (id, then total received), then a "fin" operation; the receiving side writes the
 * pieces to a ".partiel" file, acknowledges them, and on "fin" checks the size and renames the
 * file into place. Callbacks go through the runner given to the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Onyx
{
    public sealed class Transferts : IDisposable
    {
        const int Morceau = 60 * 1024, Fenetre = 1 << 20;

        public sealed class Transfert
        {
            public uint Id;
            public bool Envoi, Fini;
            public string Nom, Chemin, Erreur;
            public long Taille, Fait;
            internal FileStream Flux;
            internal long Accuse;
            internal readonly SemaphoreSlim Signal = new SemaphoreSlim(0);
        }

        readonly Action<byte[], Priorite> envoyer;
        readonly Action<Action> executer;
        readonly ConcurrentDictionary<uint, Transfert> encours = new ConcurrentDictionary<uint, Transfert>();
        volatile bool arret;

        public event Action<Transfert> Avance;

        public Transferts(Action<byte[], Priorite> envoyer, Action<Action> executer)
        {
            this.envoyer = envoyer;
            this.executer = executer;
        }

        void Signaler(Transfert t) => executer(() => Avance?.Invoke(t));
        void Dire(Json j) => envoyer(Ecrivain.Json(Msg.Fichier, j), Priorite.Normale);

        public static string Raison(Exception e) => e switch
        {
            UnauthorizedAccessException _ => "Accès refusé",
            FileNotFoundException _ => "Fichier introuvable",
            DirectoryNotFoundException _ => "Dossier introuvable",
            _ => e.Message
        };

        /// <summary>Côté émetteur : le fichier part en tâche de fond, puis « fin ».</summary>
        public void Envoyer(Transfert t)
        {
            encours[t.Id] = t;
            Task.Run(async () =>
            {
                try
                {
                    using (var f = new FileStream(t.Chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var tampon = new byte[Morceau];
                        int n;
                        while (!t.Fini && !arret && (n = f.Read(tampon, 0, tampon.Length)) > 0)
                        {
                            while (t.Fait - Interlocked.Read(ref t.Accuse) > Fenetre && !t.Fini && !arret) await t.Signal.WaitAsync(500);
                            var d = new byte[n];
                            Buffer.BlockCopy(tampon, 0, d, 0, n);
                            envoyer(new Ecrivain(Msg.FichierDonnees, n + 4).U32(t.Id).Brut(d).Fin(), Priorite.Normale);
                            t.Fait += n;
                            Signaler(t);
                        }
                    }
                    if (!t.Fini && !arret) Dire(new Json { ["op"] = "fin", ["id"] = (double)t.Id });
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Dire(new Json { ["op"] = "echec", ["id"] = (double)t.Id, ["motif"] = Raison(e) });
                    Echec(t.Id, Raison(e));
                }
            });
        }

        /// <summary>Côté récepteur : ouvre le fichier partiel dans le dossier.</summary>
        public void Recevoir(Transfert t, string dossier)
        {
            t.Chemin = Path.Combine(dossier, t.Nom);
            Directory.CreateDirectory(Path.GetDirectoryName(t.Chemin));
            t.Flux = new FileStream(t.Chemin + ".partiel", FileMode.Create, FileAccess.Write);
            encours[t.Id] = t;
        }

        public void Donnees(byte[] m)
        {
            var l = new Lecteur(m, 1);
            uint id = l.U32();
            if (!encours.TryGetValue(id, out var t) || t.Flux == null) return;
            int n = l.Reste;
            if (t.Fait + n > t.Taille) { Dire(new Json { ["op"] = "echec", ["id"] = (double)id, ["motif"] = "Taille dépassée" }); Echec(id, "Taille dépassée"); return; }
            t.Flux.Write(m, l.Pos, n);
            t.Fait += n;
            envoyer(new Ecrivain(Msg.FichierAccuse, 12).U32(id).U32((uint)(t.Fait >> 16)).U16((int)(t.Fait & 0xFFFF)).Fin(), Priorite.Haute);
            Signaler(t);
        }

        public void Accuse(byte[] m)
        {
            var l = new Lecteur(m, 1);
            if (!encours.TryGetValue(l.U32(), out var t)) return;
            Interlocked.Exchange(ref t.Accuse, ((long)l.U32() << 16) | (uint)l.U16());
            t.Signal.Release();
        }

        /// <summary>Côté récepteur : l'émetteur a tout envoyé ; un fichier incomplet lui est signalé en échec.</summary>
        public void Fin(uint id)
        {
            if (!encours.TryRemove(id, out var t)) return;
            t.Flux?.Dispose();
            if (t.Fait != t.Taille)
            {
                t.Erreur = "Fichier incomplet";
                File.Delete(t.Chemin + ".partiel");
                Dire(new Json { ["op"] = "echec", ["id"] = (double)id, ["motif"] = t.Erreur });
            }
            else
            {
                if (File.Exists(t.Chemin)) File.Delete(t.Chemin);
                File.Move(t.Chemin + ".partiel", t.Chemin);
            }
            t.Fini = true;
            Signaler(t);
        }

        /// <summary>Côté émetteur : le récepteur a bien tout reçu.</summary>
        public void Recu(uint id)
        {
            if (!encours.TryRemove(id, out var t)) return;
            t.Fini = true;
            Signaler(t);
        }

        public void Echec(uint id, string motif)
        {
            if (!encours.TryRemove(id, out var t)) return;
            if (t.Flux != null) { t.Flux.Dispose(); try { File.Delete(t.Chemin + ".partiel"); } catch (IOException) { } }
            if (!t.Fini) { t.Fini = true; t.Erreur = motif; }
            t.Signal.Release();
            Signaler(t);
        }

        public void Dispose()
        {
            arret = true;
            foreach (var id in encours.Keys) Echec(id, "Connexion coupée");
        }
    }
}
