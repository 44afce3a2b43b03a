/*
 * Carries whole messages between this program and the relay over a client WebSocket. Ouvrir
 * connects within 12 seconds, and OuvrirSession then waits up to 20 seconds for a {"t":"pret"}
 * message; both release the socket on any failure. Recevoir assembles frames into one array.
 * Dispose is the one way to break a pending receive, and the timeouts here and in Echange rely on
 * it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Onyx
{
    /// <summary>
    /// Tuyau vers le relais sur une WebSocket cliente : un message binaire par envoi, un
    /// message complet par réception.
    /// </summary>
    public sealed class TuyauWs : ITuyau, IDisposable
    {
        private const int MessageMax = 8 * 1024 * 1024;
        private readonly ClientWebSocket ws;
        private int ferme;
        private byte[] tampon = new byte[65536];

        private TuyauWs(ClientWebSocket ws)
        {
            this.ws = ws;
        }

        static TuyauWs()
        {
            // These are process-wide ServicePointManager settings, applied once before the first
            // use of this type, and they affect every HTTP connection the process makes.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.DefaultConnectionLimit = 64;
        }

        /// <summary>Ouvre la connexion au relais.</summary>
        public static async Task<TuyauWs> Ouvrir(Uri adresse, CancellationToken arret)
        {
            var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            ws.Options.SetBuffer(65536, 65536);
            try
            {
                // Un relais éteint ne doit pas bloquer l'interface : passé ce délai, la
                // connexion est abandonnée.
                using (var delai = CancellationTokenSource.CreateLinkedTokenSource(arret))
                {
                    // The linked source cancels on the caller's token or after 12 seconds,
                    // whichever comes first.
                    delai.CancelAfter(TimeSpan.FromSeconds(12));
                    await ws.ConnectAsync(adresse, delai.Token).ConfigureAwait(false);
                }
                return new TuyauWs(ws);
            }
            catch (Exception)
            {
                ws.Dispose();
                throw;
            }
        }

        /// <summary>Ouvre la connexion puis attend que l'autre poste se déclare prêt.</summary>
        public static async Task<TuyauWs> OuvrirSession(Uri adresse, CancellationToken arret)
        {
            var t = await Ouvrir(adresse, arret).ConfigureAwait(false);
            try
            {
                // Fermer la socket débloque la réception en attente.
                using (var minuteur = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                using (minuteur.Token.Register(t.Dispose))
                using (arret.Register(t.Dispose))
                {
                    // The 20-second timer and the caller's token both dispose the pipe, which
                    // makes this pending Recevoir return null and end in the IOException below.
                    var m = await t.Recevoir().ConfigureAwait(false);
                    if (m == null || Json.Lire(m, 0, m.Length)?.Texte("t", "") != "pret")
                        throw new IOException("L'autre poste n'a pas répondu.");
                }
                return t;
            }
            catch (Exception)
            {
                t.Dispose();
                throw;
            }
        }

        public Task Envoyer(byte[] donnees)
            => ws.SendAsync(new ArraySegment<byte>(donnees), WebSocketMessageType.Binary, true, CancellationToken.None);

        public Task EnvoyerTexte(string texte)
            => ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(texte)), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>Un message complet, ou null si la connexion est fermée ou le message trop gros.</summary>
        public async Task<byte[]> Recevoir()
        {
            int n = 0;
            while (true)
            {
                WebSocketReceiveResult r;
                try
                {
                    // Each read fills the buffer after the n bytes already received, so the
                    // fragments of one message land contiguously. Only one receive may be pending
                    // at a time, because the buffer is shared.
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(tampon, n, tampon.Length - n), CancellationToken.None)
                                .ConfigureAwait(false);
                }
                catch (Exception) { return null; }

                if (r.MessageType == WebSocketMessageType.Close) return null;
                n += r.Count;
                if (r.EndOfMessage)
                {
                    var message = new byte[n];
                    Buffer.BlockCopy(tampon, 0, message, 0, n);
                    return message;
                }
                // The buffer doubles when full: 64 KiB, then 128 KiB, and so on up to 8 MiB after
                // seven doublings. A message still unfinished at 8 MiB returns null. The grown
                // buffer is kept for later messages.
                if (n == tampon.Length)
                {
                    if (tampon.Length >= MessageMax) return null;
                    Array.Resize(ref tampon, tampon.Length * 2);
                }
            }
        }

        public void Dispose()
        {
            // The atomic flag lets timers, cancellation callbacks and callers dispose
            // concurrently; only the first call aborts and disposes the socket.
            if (Interlocked.Exchange(ref ferme, 1) != 0) return;
            try { ws.Abort(); }
            catch (Exception) { }
            ws.Dispose();
        }
    }
}
