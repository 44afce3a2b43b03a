/*
 * Keeps one WebSocket link to the relay hub alive in a background loop: it opens, sends every
 * announcement from the annonces callback, reports online, then listens until the link drops and
 * waits before trying again. Incoming JSON is split three ways: a "tech." message completes the
 * pending Identifier call, a message whose "n" matches a pending Demander completes it, and
 * anything else goes to Message. Sends go one at a time through a semaphore; a 10 s timer sends
 * heartbeats and drops the link after 26 s without traffic. When a link ends, every pending
 * request is completed with null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Onyx
{
    // La liaison sortante du service vers le hub du relais (OnyxRelais). Le
    // service étant le seul à tourner en permanence, c'est lui qui annonce
    // chaque session ouverte : le hub sait ainsi que le poste est en ligne
    // hors de toute prise en main. La connexion suit le réseau : attente
    // croissante sur panne, nouvelle tentative immédiate à un retour de
    // réseau ou de veille.
    public sealed class ClientRelais : IDisposable
    {
        /// <summary>
        /// Called again on each new connection.
        /// </summary>
        readonly Func<IEnumerable<Json>> annonces;

        public event Action<EtatRelais> EtatChange;
        // Les messages de l'autre côté qui ne répondent à aucune demande. Les
        // réponses d'un Demander sont cueillies avant, dans Ecouter.
        public event Action<Json> Message;
        public EtatRelais Etat { get; private set; }

        readonly CancellationTokenSource arret = new CancellationTokenSource();
        /// <summary>
        /// Pending Demander calls keyed by their number "n".
        /// </summary>
        readonly ConcurrentDictionary<int, TaskCompletionSource<Json>> demandes =
            new ConcurrentDictionary<int, TaskCompletionSource<Json>>();
        /// <summary>
        /// The single pending Identifier call, null when none; Ecouter takes it atomically.
        /// </summary>
        TaskCompletionSource<Json> identification;
        TuyauWs tuyau;
        /// <summary>
        /// One send at a time on the socket.
        /// </summary>
        readonly SemaphoreSlim envoi = new SemaphoreSlim(1);
        /// <summary>
        /// Lets Reveiller end the wait between attempts early.
        /// </summary>
        readonly SemaphoreSlim reveil = new SemaphoreSlim(0);
        /// <summary>
        /// Only one Identifier runs at a time.
        /// </summary>
        readonly SemaphoreSlim entree = new SemaphoreSlim(1);
        int compteur;
        /// <summary>
        /// Tick count of the last message received, checked by Battre.
        /// </summary>
        int dernierRecu;

        public ClientRelais(Func<IEnumerable<Json>> annonces) => this.annonces = annonces;

        public void Demarrer()
        {
            // Hooks address changes and starts the loop; meant to be called once.
            NetworkChange.NetworkAddressChanged += ReseauChange;
            Task.Run(Boucle);
        }

        void ReseauChange(object s, EventArgs e) => Reveiller();

        public void Reveiller()
        {
            // Wakes only while not online, and never lifts the count past one, so a burst of
            // network changes shortens at most one wait.
            if (Etat != EtatRelais.EnLigne && reveil.CurrentCount == 0) reveil.Release();
        }

        // Au réveil la liaison est souvent un socket mort qui reste désigné
        // comme vivant jusqu'au prochain envoi : on le coupe, la liaison se
        // refait aussitôt au lieu d'attendre le délai du silence.
        public void Reprendre()
        {
            // Ending Ecouter's receive sends Boucle into its short delay after a lost link;
            // Reveiller only helps if the state is not EnLigne.
            tuyau?.Dispose();
            Reveiller();
        }

        async Task Boucle()
        {
            // Seeded from a new GUID rather than the clock, so instances started in the same tick
            // draw different sequences.
            var hasard = new Random(Guid.NewGuid().GetHashCode());
            int essai = 0;
            while (!arret.IsCancellationRequested)
            {
                bool ouvert = false;
                int attente;
                try
                {
                    // The token lets Dispose cancel a connection attempt in progress.
                    using (var t = await TuyauWs.Ouvrir(new Uri(Config.RelaisWs + "/ws"), arret.Token))
                    {
                        tuyau = t;
                        dernierRecu = Environment.TickCount;
                        // Announcements go out before the state turns online; a failed send
                        // returns false and is not retried here.
                        foreach (var a in annonces()) await Dire(a);
                        Changer(EtatRelais.EnLigne);
                        ouvert = true;
                        // essai resets only once a connection has opened.
                        essai = 0;
                        // First heartbeat after 10 s, then every 10 s; the timer is disposed when
                        // Ecouter returns.
                        using (var battement = new System.Threading.Timer(_ => Battre(t), null, 10000, 10000))
                            await Ecouter(t);
                    }
                }
                catch (Exception e)
                {
                    if (!arret.IsCancellationRequested)
                        Journal.Ecrire("Relais injoignable : " + (e.InnerException ?? e).Message);
                }
                // The field is cleared first so new sends fail fast, then every waiting Demander
                // and Identifier is given null.
                tuyau = null;
                foreach (var d in demandes)
                    if (demandes.TryRemove(d.Key, out var p)) p.TrySetResult(null);
                identification?.TrySetResult(null);
                if (arret.IsCancellationRequested) break;
                // Only a failed attempt reports offline; after a link that had opened, Etat stays
                // as it was during the short reconnect delay.
                if (!ouvert) Changer(EtatRelais.HorsLigne);
                // Après une liaison perdue, reprise presque immédiate ; après un
                // échec, attente croissante jusqu'à 30 s, avec un peu de hasard
                // pour que les postes ne reviennent pas tous ensemble.
                attente = ouvert ? hasard.Next(150, 900)
                    : Math.Min(30000, 1000 << Math.Min(essai, 5)) * (70 + hasard.Next(60)) / 100;
                // Example: a lost link waits 150 to 899 ms. After failures, essai 0 gives 1000 ms
                // times 0.70 to 1.29, so 700 to 1290 ms; essai 1 gives 1400 to 2580 ms; from essai
                // 5 on the base is capped at 30000, so 21000 to 38700 ms. essai also rises after a
                // lost link, so a failure right after it starts from 2000 ms.
                essai++;
                // Returns after the delay or when Reveiller releases; Dispose's cancel ends the
                // loop.
                try { await reveil.WaitAsync(attente, arret.Token); }
                catch (OperationCanceledException) { break; }
            }
        }

        void Battre(TuyauWs t)
        {
            // 26 s without any message drops the socket, which ends Ecouter; this check runs on
            // the heartbeat timer.
            if (Environment.TickCount - dernierRecu > 26000) { t.Dispose(); return; }
            // Not awaited; a failed send is ignored.
            Dire(new Json { ["t"] = "battement" });
        }

        async Task Ecouter(TuyauWs t)
        {
            while (true)
            {
                var m = await t.Recevoir();
                // null means the link closed; Boucle then reconnects.
                if (m == null) return;
                dernierRecu = Environment.TickCount;
                var j = Json.Lire(m, 0, m.Length);
                // Messages that parse to null are skipped.
                if (j == null) continue;
                switch (j.Texte("t", ""))
                {
                    case "battement":
                        break;
                    // CompareExchange sets identification to null only if it still holds the value
                    // read, so only the first "tech." message completes an identification; with
                    // none pending, the message falls through to the numbered or general routes.
                    // Exceptions from Message handlers are logged so they do not end the listen
                    // loop.
                    default:
                        // Réponse à une identification, à une demande numérotée,
                        // ou message de l'autre côté.
                        if (j.Texte("t", "").StartsWith("tech.") && Interlocked.CompareExchange(ref identification, null, identification) is TaskCompletionSource<Json> id)
                            id.TrySetResult(j);
                        else if (j.ContainsKey("n") && demandes.TryRemove(j.Entier("n", 0), out var p))
                            p.TrySetResult(j);
                        else try { Message?.Invoke(j); } catch (Exception e) { Journal.Erreur("message du relais", e); }
                        break;
                }
            }
        }

        async Task<bool> Dire(Json j)
        {
            // The field is read once so a reconnect does not change the socket mid-send; any send
            // error returns false instead of throwing.
            var t = tuyau;
            if (t == null) return false;
            await envoi.WaitAsync();
            try { await t.EnvoyerTexte(j.ToString()); return true; }
            catch (Exception) { return false; }
            finally { envoi.Release(); }
        }

        // Une demande numérotée sur la liaison établie, réponse attendue
        // delaiMs au plus. Sans liaison, null tout de suite.
        public async Task<Json> Demander(Json j, int delaiMs = 12000)
        {
            // Numbers come from an atomic counter, are written into the message as "n" and are the
            // key the reply must echo.
            int n = Interlocked.Increment(ref compteur);
            // RunContinuationsAsynchronously keeps the caller's continuation off the receive
            // loop's thread when Ecouter completes it.
            var tcs = new TaskCompletionSource<Json>(TaskCreationOptions.RunContinuationsAsynchronously);
            j["n"] = (double)n;
            demandes[n] = tcs;
            // The entry is registered before sending so a fast reply is not missed.
            if (!await Dire(j)) { demandes.TryRemove(n, out _); return null; }
            if (await Task.WhenAny(tcs.Task, Task.Delay(delaiMs)) == tcs.Task) return tcs.Task.Result;
            // On timeout the entry is removed, so a late reply goes to Message instead.
            demandes.TryRemove(n, out _);
            return null;
        }

        // Une identification à la fois : la réponse est le premier message
        // « tech. » reçu, attendu 15 s au plus.
        public async Task<Json> Identifier(Json j)
        {
            await entree.WaitAsync();
            try
            {
                // Set before sending, so a reply arriving during the send is matched.
                var tcs = identification = new TaskCompletionSource<Json>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!await Dire(j)) { identification = null; return null; }
                // On timeout null; the finally clears identification so a late "tech." message
                // goes to Message.
                return await Task.WhenAny(tcs.Task, Task.Delay(15000)) == tcs.Task ? tcs.Task.Result : null;
            }
            finally { identification = null; entree.Release(); }
        }

        // Un message sans réponse attendue, sur la liaison établie. Sans
        // liaison rien.
        public void Signaler(Json j) => Dire(j);

        void Changer(EtatRelais e)
        {
            // Repeated states raise nothing.
            if (Etat == e) return;
            Etat = e;
            EtatChange?.Invoke(e);
        }

        public void Dispose()
        {
            // Unhooked first so a network change no longer wakes a stopping loop; the cancel ends
            // the wait or connection attempt, and disposing the socket ends the listen.
            NetworkChange.NetworkAddressChanged -= ReseauChange;
            arret.Cancel();
            tuyau?.Dispose();
        }
    }
}
