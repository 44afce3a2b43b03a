/*
 * Carries messages between two ends over an ITuyau, sealing each outgoing message with one key and
 * opening each incoming packet with another. Envoyer only queues; a send loop takes from the first
 * non-empty queue, seals and writes, while a receive loop opens packets, answers and measures
 * heartbeats itself and hands everything else to Recu. A timer sends heartbeats and closes the
 * channel after 12 s without any packet. Demarrer must run once before anything flows, and Fermer,
 * reached from Dispose, errors, silence or FermerProprement, closes only once and raises Ferme
 * with its reason.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Onyx
{
    // Un canal chiffré entre deux postes. Les messages partent par file de
    // priorité : un bloc de calcul attend derrière un mouvement de souris.
    public sealed class Canal : IDisposable
    {
        /// <summary>
        /// One Scelleur per direction, so each side's sending key must be the other side's
        /// receiving key.
        /// </summary>
        readonly ITuyau tuyau;
        readonly Scelleur envoi;
        readonly Scelleur reception;

        // Premier octet d'un battement, et de la réponse qui le renvoie.
        const byte QuestionBattement = (byte)Msg.Battement;
        const byte ReponseBattement = 15;

        /// <summary>
        /// Plaintext bytes queued and not yet written, read by FermerProprement through
        /// OctetsEnAttente.
        /// </summary>
        long enAttente;
        /// <summary>
        /// 0 while open, 1 once Fermer has run; swapped atomically so closing happens once.
        /// </summary>
        int ferme;
        /// <summary>
        /// Tick count of the last packet of any kind, heartbeats included, checked by Battre.
        /// </summary>
        int derniereReception;
        System.Threading.Timer battement;

        /// <summary>
        /// Both count plaintext lengths, not the sealed sizes on the wire.
        /// </summary>
        public long OctetsEnvoyes, OctetsRecus;

        public event Action<byte[]> Recu;
        public event Action<string> Ferme;

        public long OctetsEnAttente => Interlocked.Read(ref enAttente);
        public bool Ouvert => ferme == 0;

        /// <summary>
        /// One queue per Priorite value, indexed by its integer; the send loop always serves the
        /// lowest non-empty index first.
        /// </summary>
        readonly Queue<byte[]>[] files = { new Queue<byte[]>(), new Queue<byte[]>(), new Queue<byte[]>() };
        /// <summary>
        /// Released once per queued message and once more by Fermer, so each wake of the send loop
        /// matches one message or the close.
        /// </summary>
        readonly SemaphoreSlim signal = new SemaphoreSlim(0);

        // Temps d'un aller-retour, mesuré à partir du battement auquel
        // l'autre a répondu. Moyenne ajustée, elle résiste à un point isolé
        // sans retarder un lien qui se dégrade. -1 tant que rien n'est mesuré.
        public int LatenceMs { get; private set; } = -1;

        public Canal(ITuyau tuyau, byte[] cleEnvoi, byte[] cleReception)
        {
            this.tuyau = tuyau;
            envoi = new Scelleur(cleEnvoi);
            reception = new Scelleur(cleReception);
        }

        public void Demarrer()
        {
            // Set before the timer starts so the first Battre does not see a stale time and close
            // at once.
            derniereReception = Environment.TickCount;
            Task.Run(BoucleEnvoi);
            Task.Run(BoucleReception);
            // Des battements réguliers : ils gardent la voie vivante quand
            // l'écran, le clavier et la souris sont silencieux, mesurent
            // l'aller-retour, et un silence trop long ferme le canal.
            battement = new System.Threading.Timer(_ => Battre(), null, 500, 2000);
        }

        /// <summary>
        /// Runs on the timer thread every 2 s, first after 500 ms.
        /// </summary>
        void Battre()
        {
            // Example: last packet at tick 100000, now 112001 gives 12001 ms, over 12000, so the
            // channel closes with "silence". Subtracting ints keeps the difference right across a
            // TickCount wrap.
            if (Environment.TickCount - derniereReception > 12000)
            { Fermer("silence"); return; }
            // The heartbeat carries the local tick count; the peer sends it back with its first
            // byte changed, and the difference becomes the latency.
            Envoyer(new Ecrivain(Msg.Battement, 64).U32((uint)Environment.TickCount).Fin());
        }

        // Met le message dans la file de sa priorité ; la boucle d'envoi le
        // scelle et l'expédie.
        public void Envoyer(byte[] message, Priorite p = Priorite.Haute)
        {
            // After closing, new messages are dropped without error.
            if (ferme != 0) return;
            lock (files) files[(int)p].Enqueue(message);
            Interlocked.Add(ref enAttente, message.Length);
            signal.Release();
        }

        async Task BoucleEnvoi()
        {
            try
            {
                while (ferme == 0)
                {
                    // A wake with no message, from Fermer, finds the queues empty and loops back
                    // to the closed check.
                    await signal.WaitAsync();
                    byte[] m = null;
                    lock (files)
                    {
                        foreach (var f in files)
                            if (f.Count > 0) { m = f.Dequeue(); break; }
                    }
                    if (m == null) continue;
                    // Sealing happens here, in dequeue order, so messages are sealed in the order
                    // they are written.
                    await tuyau.Envoyer(envoi.Sceller(m, 0, m.Length));
                    // enAttente drops only after the write completes, so FermerProprement waits
                    // for bytes really handed to the pipe.
                    Interlocked.Add(ref enAttente, -m.Length);
                    Interlocked.Add(ref OctetsEnvoyes, m.Length);
                }
            }
            catch (Exception e)
            {
                // A disposed pipe, which Fermer itself causes, is reported as "fermé"; any other
                // failure carries its message.
                Fermer(e is ObjectDisposedException ? "fermé" : "réseau : " + e.Message);
            }
        }

        async Task BoucleReception()
        {
            try
            {
                while (ferme == 0)
                {
                    var paquet = await tuyau.Recevoir();
                    // A null packet means the other end closed the link.
                    if (paquet == null) { Fermer("coupure"); return; }
                    // Any exception from opening or handling a packet ends the loop and closes the
                    // channel as "protocole".
                    var m = reception.Ouvrir(paquet, paquet.Length);
                    Interlocked.Add(ref OctetsRecus, m.Length);
                    derniereReception = Environment.TickCount;
                    // A heartbeat is exactly 5 bytes: the type byte and a 32-bit tick count.
                    if (m.Length == 5 && m[0] == QuestionBattement)
                    {
                        // L'autre mesure son aller-retour : on lui renvoie son horodatage.
                        m[0] = ReponseBattement;
                        // The same buffer goes back, queued at the default high priority.
                        Envoyer(m);
                    }
                    else if (m.Length == 5 && m[0] == ReponseBattement)
                    {
                        // Example: stamp 50000 sent, reply read at 50080 gives 80 ms; a negative
                        // result is clamped to 0.
                        int mesure = Math.Max(0, Environment.TickCount - (int)new Lecteur(m, 1).U32());
                        // Weighted 3 to 1 toward the old value: old 100, new 200 gives (300 + 200)
                        // / 4 = 125; the first sample is taken as is.
                        LatenceMs = LatenceMs < 0 ? mesure : (LatenceMs * 3 + mesure) / 4;
                    }
                    else if (m.Length != 0)
                        Recu?.Invoke(m);
                }
            }
            catch (Exception e)
            {
                // Exceptions after the channel is closed are expected, since Fermer disposes the
                // pipe, and are not logged.
                if (ferme == 0) Journal.Erreur("réception", e);
                Fermer("protocole");
            }
        }

        // Laisse partir ce qui attend encore, delaiMs au plus, puis ferme.
        public async Task FermerProprement(int delaiMs = 600)
        {
            // The deadline is compared by subtraction so a TickCount wrap does not end the wait
            // early. With 600 ms it polls every 15 ms for up to about 600 ms, less if the queue
            // empties or the channel closes first.
            int fin = Environment.TickCount + delaiMs;
            while (OctetsEnAttente > 0 && ferme == 0 && Environment.TickCount - fin < 0)
                await Task.Delay(15);
            Fermer("fin");
        }

        public void Fermer(string motif)
        {
            // Only the first caller passes; later calls, including Dispose, return at once.
            if (Interlocked.Exchange(ref ferme, 1) != 0) return;
            battement?.Dispose();
            tuyau.Dispose();
            // Wakes a send loop waiting on the semaphore so it sees ferme and ends.
            signal.Release();
            Ferme?.Invoke(motif);
        }

        public void Dispose() => Fermer("fermé");
    }
}
