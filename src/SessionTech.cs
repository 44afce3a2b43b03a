/*
 * Runs a technician's remote session from first call to final close, resuming on its own after
 * dropouts. Demarrer starts Derouler on the thread pool. Derouler connects once with the initial
 * access, then waits for each connection's end cause and either finishes or calls Reprendre, which
 * retries Connecter with the resumption key until a deadline. Connecter asks the relay for a call,
 * opens the pipe, runs the key exchange, then waits on an accord state that may pass through
 * "attente" before "accepte". Recevoir handles end, info and accord messages and hands the rest to
 * Livrer. Every state change goes through Passer, and Finie is final.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Onyx {
  /// <summary>Une session côté technicien : canal, écran reçu, envoi des événements.</summary>
  public sealed class SessionTech : IDisposable {
    public EtatTech Etat { get; private set; }
    public string Texte { get; private set; } = "Recherche du poste";
    public string Verification { get; private set; }
    public Json Infos { get; private set; }
    public DateTime Debut { get; private set; }
    /// <summary>
    /// -1 and 0 are what these report before any channel exists.
    /// </summary>
    public int LatenceMs => canal?.LatenceMs ?? -1;
    public long OctetsRecus => canal?.OctetsRecus ?? 0L;

    public event Action EtatChange;
    /// <summary>Les messages reçus avant l'abonnement sont conservés : le premier affichage n'attend pas la vue.</summary>
    public event Action<byte[]> Recu {
      // The new handler gets the buffered messages inside the lock, so a Livrer running at the
      // same time waits and cannot deliver a newer message ahead of older ones.
      add { lock (retenus) { recu += value; while (retenus.Count > 0) value(retenus.Dequeue()); } }
      remove { lock (retenus) recu -= value; }
    }
    void Livrer(byte[] m) {
      Action<byte[]> a;
      lock (retenus) {
        a = recu;
        // Messages are buffered only while nobody listens and the session is not finished, and
        // only up to 4000 of them; beyond that they are dropped.
        if (a == null && Etat != EtatTech.Finie && retenus.Count < 4000) retenus.Enqueue(m);
      }
      // The handler is called outside the lock, so the view's work does not hold back subscribing
      // or unsubscribing.
      if (a != null) a(m);
    }
    public event Action InfosChange;

    readonly ClientRelais relais;
    readonly CancellationTokenSource arret = new CancellationTokenSource();
    Canal canal;
    Cles cles;
    /// <summary>
    /// Set by Terminer; once the connection ends, Derouler sees it and returns instead of resuming.
    /// </summary>
    volatile string finDemandee;   // demandée ici ? on n'attend plus le redémarrage ni la reprise
    /// <summary>
    /// The last screen choice, sent again after every connection when it is non-zero, as mode is.
    /// </summary>
    int ecran;
    string mode = "auto";
    public readonly long Cible;
    public string Nom;
    readonly string genreInitial, secretInitial;   // l'accès utilisé pour la première connexion
    Action<byte[]> recu;
    readonly Queue<byte[]> retenus = new Queue<byte[]>();
    /// <summary>
    /// Each connection completes fini with its end cause; suite replaces an accord source that
    /// already resolved to "attente".
    /// </summary>
    TaskCompletionSource<string> fini, suite;   // la connexion courante, pour les reprises
    /// <summary>
    /// An accord state that arrived while no source was waiting; Connecter applies it at once to
    /// the next source.
    /// </summary>
    string dejaVu;
    /// <summary>
    /// Set by the "redemarrer" command, so the next resumption gets the long deadline even when the
    /// cause given is something else.
    /// </summary>
    bool redemarrage;

    public SessionTech(ClientRelais relais, long cible, string nom, string genre, string secret) {
      this.relais = relais; Cible = cible; Nom = nom; genreInitial = genre; secretInitial = secret;
    }

    /// <summary>
    /// Not awaited: Derouler catches its own errors and ends the session through Finir.
    /// </summary>
    public void Demarrer() { Task.Run(Derouler); }

    void Passer(EtatTech e, string texte) {
      // Once finished, later calls change neither the state nor the text and raise no event.
      if (Etat == EtatTech.Finie) return;
      Etat = e; Texte = texte;
      EtatChange?.Invoke();
    }

    /// <summary>Prise en main qui ne s'arrête pas d'elle-même : le technicien coupe. Une panne passagère,
    /// un poste qui redémarre, c'est la reprise.</summary>
    async Task Derouler() {
      try {
        // When the first connection fails, Connecter has already called Finir with the reason.
        if (!await Connecter(genreInitial, secretInitial).ConfigureAwait(false)) return;
        while (!arret.IsCancellationRequested) {
          // Each successful Connecter replaces fini, so this always waits on the connection now in
          // place.
          string cause = await fini.Task.ConfigureAwait(false);
          if (arret.IsCancellationRequested || finDemandee != null) return;   // le technicien a fermé lui-même
          if (cause == "poste") { Finir("La personne a mis fin à la prise en main."); return; }
          if (cause == "fermeture") { Finir("Onyx a été fermé sur le poste."); return; }
          if (cause == "capture") { Finir("L'écran du poste ne peut pas être capturé."); return; }
          // A "coupure" cause with the flag set still counts as a restart, and the flag is cleared
          // so it applies once.
          bool redemarre = cause == "redemarrage" || redemarrage;
          redemarrage = false;
          if (!await Reprendre(redemarre).ConfigureAwait(false)) return;
        }
      } catch (Exception e) { Journal.Erreur("session", e); Finir("La session s'est arrêtée : " + e.Message); }
    }

    /// <summary>Attend que le poste reprenne la session. Une panne ou un poste éteint le temps d'un
    /// redémarrage, ça revient tout seul.</summary>
    async Task<bool> Reprendre(bool redemarre) {
      var debut = DateTime.UtcNow;
      // 14 minutes for a restarting station, 4.5 minutes for an ordinary dropout.
      var limite = debut.AddMinutes(redemarre ? 14 : 4.5);
      // Read once before the loop, because every successful exchange in Connecter replaces cles.
      string secret = cles.Reprise;
      Passer(EtatTech.Reprise, redemarre ? "Le poste redémarre. La session reprendra toute seule." : "Connexion perdue, reprise en cours");
      int essai = 0;
      while (DateTime.UtcNow < limite) {
        // 700 ms before the first try, then 4000 ms per try for a restart; otherwise 1000 + 500 ×
        // try, capped at 5000: 1500, 2000, … up to 5000 from the eighth try on.
        try { await Task.Delay(essai == 0 ? 700 : redemarre ? 4000 : Math.Min(5000, 1000 + essai * 500), arret.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
        // Connecter lets RefusException through only during a resumption and only when the motif
        // is not "patience".
        try { if (await Connecter("reprise", secret, true).ConfigureAwait(false)) return true; }
        catch (RefusException) { Finir("Le poste n'accepte plus la reprise. Relancez la connexion."); return false; }
        essai++;
      }
      Finir("Le poste n'est pas revenu."); return false;
    }

    /// <summary>Ouvre le canal. True si la session est en place.</summary>
    async Task<bool> Connecter(string genre, string secret, bool reprise = false) {
      Json rep = await relais.Demander(new Json { ["t"] = "appel", ["cible"] = Cible.ToString() }, 12000).ConfigureAwait(false);
      if (rep == null || rep.Texte("t", "") != "appel.ok") {
        if (reprise) return false;                                  // demandé dans la boucle, on réessaiera
        // A null reply gives a null motif, which Raison turns into the relay-unreachable message.
        Finir(Raison(rep?.Texte("motif", ""))); return false;
      }
      // The station's name from the relay is used only when none was given.
      if (string.IsNullOrEmpty(Nom)) Nom = rep.Texte("machine", "");
      if (!reprise) Passer(EtatTech.Appel, "Connexion chiffrée");
      TuyauWs tuyau = null;
      try {
        tuyau = await TuyauWs.OuvrirSession(new Uri(Config.RelaisWs + "/s?k=" + Uri.EscapeDataString(rep.Texte("cle", ""))), arret.Token).ConfigureAwait(false);
        cles = await Echange.CoteTechnicien(tuyau, rep.Texte("session", ""), genre, genre == "accord" ? "onyx" : secret).ConfigureAwait(false);
      } catch (RefusException ex) {
        tuyau?.Dispose();
        if (reprise && ex.Motif == "patience") return false;
        if (reprise) throw;                                         // le poste a dit non : la boucle s'arrête
        // Only the first connection sets this flag, and only for a "code" or "preuve" refusal.
        CodeRefuse = ex.Motif == "code" || ex.Motif == "preuve";
        Finir(Raison(ex.Motif)); return false;
      } catch (Exception e) {
        tuyau?.Dispose();
        if (reprise) return false;                                  // c'est justement pour ça qu'on réessaie
        Journal.Erreur("connexion", e);
        Finir(arret.IsCancellationRequested ? "Connexion annulée." : "Le poste ne répond pas. Vérifiez qu'Onyx y est bien ouvert.");
        return false;
      }
      Verification = cles.Verification;

      // Avant l'accord : alors, c'est la connexion qui échoue, pas la personne qui refuse.
      fini = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Resolved by an accord message, or by "coupure" if the channel closes first.
      var accord = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
      var c = new Canal(tuyau, cles.VersPoste, cles.VersTechnicien);
      // The handlers capture this connection's own fini, so a late close of an older channel
      // cannot complete a newer connection's source.
      var term = fini;
      c.Ferme += m => { accord.TrySetResult("coupure"); term.TrySetResult(m); };
      c.Recu += m => Recevoir(m, accord, term, c);
      canal = c;
      c.Demarrer();
      string resultat;
      // "attente" means the person must accept: a new source goes into suite so Recevoir routes
      // the next state there, and a state already kept in dejaVu completes it at once.
      while (true) {
        resultat = await accord.Task.ConfigureAwait(false);
        if (resultat != "attente") break;
        accord = suite = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (dejaVu != null) accord.TrySetResult(dejaVu);
        Passer(EtatTech.Attente, "La personne doit accepter sur son écran");
      }
      suite = null; dejaVu = null;
      // During a resumption a non-accepted result only closes this channel and returns false so
      // Reprendre tries again; on the first connection it ends the session with a message for that
      // result.
      if (resultat != "accepte") { if (reprise) { c.Fermer("fin"); return false; } Finir(resultat == "refuse" ? "La personne a refusé la prise en main." : resultat == "sans-reponse" ? "Personne n'a répondu sur le poste." : "La connexion a été coupée avant l'ouverture."); return false; }

      // Debut is kept from the first connection, so the session's start survives resumptions.
      if (!reprise) Debut = DateTime.Now;
      // Mode and screen choice are sent again so a resumed station gets back the technician's
      // settings.
      Envoyer(Ecrivain.Json(Msg.Mode, new Json { ["mode"] = mode }), Priorite.Haute);
      if (ecran != 0) Envoyer(new Ecrivain(Msg.ChoixEcran, 64).U8(ecran).Fin(), Priorite.Haute);
      Passer(EtatTech.Active, "Connecté");
      return true;
    }

    void Recevoir(byte[] m, TaskCompletionSource<string> accord, TaskCompletionSource<string> fini, Canal canal) {
      // The first byte is the message type; the payload starts at offset 1.
      switch ((Msg)m[0]) {
        case Msg.Fin:
          // Without a motif the cause is "poste", which Derouler reports as the person ending the
          // session; the close that follows finds fini already set.
          fini.TrySetResult(new Lecteur(m, 1).Json().Texte("motif", "poste"));
          canal.Fermer("fin"); break;
        case Msg.Infos: Infos = new Lecteur(m, 1).Json(); InfosChange?.Invoke(); break;
        case Msg.Accord: {
          string e = new Lecteur(m, 1).Json().Texte("etat", "");
          // If accord already resolved, for instance to "attente", the state goes to suite, or is
          // kept in dejaVu until Connecter installs one.
          if (accord.TrySetResult(e)) break;
          var s = suite;
          if (s != null) s.TrySetResult(e); else dejaVu = e;
          break;
        }
        default: Livrer(m); break;
      }
    }

    /// <summary>
    /// Without a channel the message is silently dropped.
    /// </summary>
    public void Envoyer(byte[] m, Priorite p = Priorite.Haute) => canal?.Envoyer(m, p);

    public void Commande(string cmd, string quoi = null) {
      if (cmd == "redemarrer") redemarrage = true;          // le redémarrage ne coupe pas la prise en main
      var p = new Json { ["cmd"] = cmd }; if (quoi != null) p["quoi"] = quoi;
      Envoyer(Ecrivain.Json(Msg.Commande, p));
    }
    public void Mode(string m) { mode = m; Envoyer(Ecrivain.Json(Msg.Mode, new Json { ["mode"] = m })); }
    public string ModeActuel => mode;
    public void ChoisirEcran(int i) { ecran = i; Envoyer(new Ecrivain(Msg.ChoixEcran, 64).U8(i).Fin()); }

    public bool CodeRefuse { get; private set; }

    /// <summary>
    /// A null motif means the relay gave no answer at all.
    /// </summary>
    static string Raison(string motif) => motif switch {
      null => "Le relais Onyx est injoignable. Vérifiez votre connexion Internet.",
      "compte" => "Connectez-vous à votre compte technicien.",
      "numero" => "Un numéro de poste a neuf chiffres.",
      "inconnu" => "Aucun poste n'a ce numéro.",
      "absent" => "Ce poste est hors ligne. Onyx doit être ouvert dessus.",
      "verrouille" => "Trop de mauvais codes sur ce poste. Réessayez dans dix minutes.",
      "bloque" => "Trop de mauvais codes. Le poste en a affiché un nouveau, réessayez dans deux minutes.",
      "trop" => "Trop d'appels à la suite. Patientez une minute.",
      "code" or "preuve" => "Le code ne correspond pas. Demandez à la personne de le relire.",
      "sans-permanent" => "Ce poste n'a pas d'accès permanent. Utilisez le code affiché dessus.",
      "personne" => "Personne n'est devant ce poste pour accepter. Utilisez un code.",
      "patience" => "Ce poste redémarre. Réessayez dans un instant.",
      "plein" => "Trois personnes sont déjà connectées à ce poste.",
      "version" => "Onyx n'a pas la même version sur les deux postes. Mettez-les à jour.",
      _ => "Connexion refusée par le poste."
    };

    void Finir(string texte) { Passer(EtatTech.Finie, texte); canal?.Fermer("fin"); }

    /// <summary>Fermeture demandée ici.</summary>
    public void Terminer() {
      if (Etat == EtatTech.Finie) return;
      finDemandee = "technicien";
      var c = canal;
      // The departure message and a graceful close are attempted only on a channel that is still
      // open.
      if (c != null && c.Ouvert) { c.Envoyer(Ecrivain.Json(Msg.Depart, new Json { ["motif"] = "technicien" })); c.FermerProprement(600); }
      // Cancelling makes a pending Reprendre delay return false and stops the Derouler loop.
      arret.Cancel();
      Passer(EtatTech.Finie, "Session terminée.");
    }
    public void Dispose() => Terminer();
  }
}
