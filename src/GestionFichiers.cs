/*
 * Schedules file transfers in both directions over the screen connection, running at most two at a
 * time and queuing the rest. Envoyer and Recuperer create Transfert entries, and Avancer asks the
 * workstation to start each one with "ecrire" or "lire". Traiter hands raw data and
 * acknowledgements to the Transferts engine, and its JSON operations start, end or fail transfers.
 * Every completion goes through Finir, which frees the slot and starts the next item. A folder
 * download first requests a tree listing and then queues each listed file on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Onyx
{
    /// <summary>
    /// Les fichiers passent par le même tuyau que l'écran. Chaque transfert a son identifiant
    /// et son sens. Le moteur de Transferts fait le reste.
    /// </summary>
    public sealed class GestionFichiers : IDisposable
    {
        private readonly Action<byte[], Priorite> envoyer;
        /// <summary>
        /// Nombre de transferts menés en même temps.
        /// </summary>
        private const int EnMemeTemps = 2;
        /// <summary>
        /// Held around changes to the queue, the active map and the id counter. compteur numbers
        /// both transfers and tree requests, so an id means one or the other.
        /// </summary>
        private readonly object verrou = new object();
        private readonly Queue<Attente> file = new Queue<Attente>();
        private readonly Dictionary<uint, Attente> actifs = new Dictionary<uint, Attente>();
        private readonly Dictionary<uint, string> arbres = new Dictionary<uint, string>();
        private Transferts moteur;
        private uint compteur;

        public readonly List<Transferts.Transfert> Tous = new List<Transferts.Transfert>();

        public GestionFichiers(Action<byte[], Priorite> envoyer)
        {
            this.envoyer = envoyer;
            Moteur();
        }

        private void Moteur()
        {
            // The engine gets the same send delegate and a runner that invokes each callback
            // directly; its Avance event leads to Finir only once the transfer is marked finished.
            moteur = new Transferts(envoyer, a => a());
            moteur.Avance += t => { if (t.Fini) Finir(t); };
        }

        public event Action<Json> Listage;
        public event Action<string> Probleme;            // arbres et fichiers ignorés
        public event Action<Transferts.Transfert> Termine;  // journal

        private void Dire(Json j) => envoyer(Ecrivain.Json(Msg.Fichier, j), Priorite.Normale);

        public void Lister(string chemin) => Dire(new Json { ["op"] = "liste", ["chemin"] = chemin });
        public void NouveauDossier(string chemin, string nom) => Dire(new Json { ["op"] = "dossier", ["chemin"] = chemin, ["nom"] = nom });

        public void Envoyer(IEnumerable<string> chemins, string dossierDistant)
        {
            foreach (var brut in chemins)
            {
                // Trailing backslashes are removed so that GetFileName of a folder such as
                // C:\A\Photos\ gives Photos rather than an empty name.
                string chemin = Path.GetFullPath(brut).TrimEnd('\\');
                try
                {
                    if (!Directory.Exists(chemin)) Ajouter(chemin, Path.GetFileName(chemin), dossierDistant);
                    else
                    {
                        string parent = Path.GetDirectoryName(chemin) ?? chemin;
                        foreach (var f in Directory.EnumerateFiles(chemin, "*", SearchOption.AllDirectories))
                            Ajouter(f, f.Substring(parent.TrimEnd('\\').Length + 1), dossierDistant);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Probleme?.Invoke(Path.GetFileName(chemin) + " : " + Transferts.Raison(e));
                }
            }
            Avancer();
        }

        private void Ajouter(string local, string nom, string dossier)
        {
            lock (verrou)
            {
                var t = new Transferts.Transfert { Id = ++compteur, Envoi = true, Nom = nom, Chemin = local, Taille = new FileInfo(local).Length };
                Tous.Add(t);
                file.Enqueue(new Attente { T = t, Dossier = dossier });
            }
        }

        public void Recuperer(string distant, string nom, bool dossier, long taille, string local)
        {
            lock (verrou)
            {
                if (dossier)
                {
                    // A folder is not a transfer. Only the local destination is remembered under a
                    // new id, and the "arbre" reply later turns into one download per file, so
                    // Avancer is not needed here.
                    arbres[++compteur] = local;
                    Dire(new Json { ["op"] = "arbre", ["id"] = (double)compteur, ["chemin"] = distant });
                    return;
                }
                else
                {
                    var t = new Transferts.Transfert { Id = ++compteur, Nom = nom, Taille = taille };
                    Tous.Add(t);
                    file.Enqueue(new Attente { T = t, Distant = distant, Dossier = local });
                }
            }
            Avancer();
        }

        /// <summary>Lance les transferts en attente, jusqu'à EnMemeTemps à la fois.</summary>
        private void Avancer()
        {
            lock (verrou)
            {
                while (actifs.Count < EnMemeTemps && file.Count > 0)
                {
                    var a = file.Dequeue();
                    // Items cancelled while still queued are already finished; they are dropped
                    // here without taking a slot.
                    if (a.T.Fini) continue;
                    actifs[a.T.Id] = a;
                    Dire(!a.T.Envoi
                        ? new Json { ["op"] = "lire", ["id"] = (double)a.T.Id, ["chemin"] = a.Distant }
                        : new Json { ["op"] = "ecrire", ["id"] = (double)a.T.Id, ["nom"] = a.T.Nom, ["taille"] = (double)a.T.Taille, ["dossier"] = a.Dossier });
                }
            }
        }

        public void Traiter(byte[] m)
        {
            // The first byte is the message type; data and acknowledgement frames skip JSON
            // parsing and go straight to the engine.
            switch ((Msg)m[0])
            {
                case Msg.FichierDonnees: moteur.Donnees(m); return;
                case Msg.FichierAccuse: moteur.Accuse(m); return;
            }
            var j = new Lecteur(m, 1).Json();
            // A missing id reads as 0, which no entry uses because ids start at 1, so a stays
            // null.
            uint id = (uint)j.Nombre("id", 0);
            Attente a;
            lock (verrou) { actifs.TryGetValue(id, out a); }

            switch (j.Texte("op", ""))
            {
                case "liste": Listage?.Invoke(j); break;
                case "pret": if (a != null) moteur.Envoyer(a.T); break;
                case "recu": moteur.Recu(id); break;
                case "debut":
                    if (a != null)
                    {
                        // The size announced by the workstation replaces the one given to
                        // Recuperer before the engine opens the local file. A local IO failure is
                        // reported back as "refusé" and fails the transfer here.
                        a.T.Taille = j.Long("taille", 0);
                        try { moteur.Recevoir(a.T, a.Dossier); }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        { Dire(new Json { ["op"] = "echec", ["id"] = (double)id, ["motif"] = "refusé" }); Echouer(a.T, Transferts.Raison(e)); }
                    }
                    break;
                case "fin": moteur.Fin(id); Dire(new Json { ["op"] = "recu", ["id"] = (double)id }); break;
                case "echec":
                    // An id found in arbres means a failed tree request, which has no Transfert
                    // and is only reported through Probleme.
                    bool arbre;
                    lock (verrou) arbre = arbres.Remove(id);
                    if (arbre) Probleme?.Invoke(j.Texte("motif", ""));
                    else if (a != null) { moteur.Echec(id, j.Texte("motif", "")); Echouer(a.T, j.Texte("motif", "")); }
                    break;
                case "arbre":
                    string local;
                    lock (verrou) { if (arbres.TryGetValue(id, out local)) arbres.Remove(id); }
                    if (local != null)
                    {
                        foreach (var e in j.Liste("elements"))
                            Recuperer(e.Texte("c", ""), e.Texte("r", ""), false, e.Long("t", 0), local);
                    }
                    break;
            }
        }

        /// <summary>Annule un transfert des deux côtés.</summary>
        public void Annuler(Transferts.Transfert t)
        {
            if (t.Fini) return;
            Dire(new Json { ["op"] = "echec", ["id"] = (double)t.Id, ["motif"] = "Annulé" });
            moteur.Echec(t.Id, "Annulé");
            Echouer(t, "Annulé");
        }

        /// <summary>
        /// Dossier holds the remote target folder for an upload but the local destination folder
        /// for a download.
        /// </summary>
        private sealed class Attente { public Transferts.Transfert T; public string Distant, Dossier; }

        private void Echouer(Transferts.Transfert t, string motif)
        {
            // The first reason is kept if the transfer had already ended. Finir raises Termine
            // only if the transfer was still active, so cancelling a queued item raises nothing.
            if (!t.Fini) { t.Fini = true; t.Erreur = motif; }
            Finir(t);
        }

        /// <summary>S'il reste quelque chose en file ou en cours.</summary>
        public bool EnCours { get { lock (verrou) return actifs.Count > 0 || file.Count > 0; } }

        /// <summary>Nouvelle connexion au même poste : on repart de rien, les transferts
        /// inachevés sont marqués « Connexion coupée ».</summary>
        public void Reinitialiser()
        {
            lock (verrou)
            {
                file.Clear();
                actifs.Clear();
                arbres.Clear();
                // Unfinished entries are marked without going through Finir, so Termine is not
                // raised for them; the old engine is then replaced by a fresh one.
                foreach (var t in Tous.Where(t => !t.Fini)) { t.Fini = true; t.Erreur = "Connexion coupée"; }
            }
            moteur.Dispose();
            Moteur();
        }

        public void Dispose() => moteur.Dispose();

        private void Finir(Transferts.Transfert t)
        {
            // Removal from actifs decides which caller wins: when the engine and Echouer both
            // report the same transfer, only the first raises Termine and frees a slot.
            lock (verrou) { if (!actifs.Remove(t.Id)) return; }
            Termine?.Invoke(t);
            Avancer();
        }
    }
}
