/*
 * Routes the one executable by its first argument to the service, a helper, an agent, installation
 * or the interactive app, and loads libraries from resources embedded in the executable. The
 * interactive app allows one instance per user folder through a session-local named mutex, and a
 * second launch signals the first to show itself. TubeMessages carries length-prefixed messages
 * over a pipe, with one writer thread draining a bounded queue and one reader thread raising Recu.
 * AgentDistant starts a helper process with a random pipe name, replays remembered settings on
 * every connection, and relaunches the helper or raises Perdu when its pipe closes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Onyx
{
    internal static class Bulles
    {
        /// <summary>
        /// Own messages (moi) sit on the right with a 40-unit left margin and the Texte background
        /// on Fond text. Other messages sit on the left on Surface3. A key that is missing or not a
        /// Brush gives a null brush. WPF requires this to run on the UI thread.
        /// </summary>
        public static void Ajouter(System.Windows.Controls.StackPanel liste, System.Windows.Controls.ScrollViewer defil, string texte, bool moi)
        {
            var r = System.Windows.Application.Current.Resources;
            liste.Children.Add(new System.Windows.Controls.Border
            {
                Background = r[moi ? "Texte" : "Surface3"] as System.Windows.Media.Brush,
                CornerRadius = new System.Windows.CornerRadius(12), Padding = new System.Windows.Thickness(12, 7, 12, 8),
                Margin = new System.Windows.Thickness(moi ? 40 : 0, 0, moi ? 0 : 40, 7),
                HorizontalAlignment = moi ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
                Child = new System.Windows.Controls.TextBlock { Text = texte, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13,
                    Foreground = r[moi ? "Fond" : "Texte"] as System.Windows.Media.Brush }
            });
            defil.ScrollToEnd();
        }
    }

    internal static class Programme
    {
        /// <summary>
        /// WPF needs the UI thread to be STA.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The handler is attached before any method that uses embedded libraries is compiled,
            // which is why Aiguiller and Application are NoInlining.
            AppDomain.CurrentDomain.AssemblyResolve += Bibliotheque;
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Journal.Erreur("fatale", e.ExceptionObject as Exception ?? new Exception("inconnue"));
            return Aiguiller(args);
        }

        static System.Reflection.Assembly Bibliotheque(object s, ResolveEventArgs e)
        {
            // A request for "SharpDX, Version=…, Culture=neutral" looks for the resource
            // "dll/SharpDX.dll". Returning null lets normal resolution fail as usual.
            var nom = new System.Reflection.AssemblyName(e.Name).Name + ".dll";
            using var flux = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("dll/" + nom);
            if (flux == null) return null;
            var octets = new byte[flux.Length];
            // Stream.Read may return fewer bytes than asked, so reading loops until the buffer is
            // full.
            for (var l = 0; l < octets.Length;) l += flux.Read(octets, l, octets.Length - l);
            return System.Reflection.Assembly.Load(octets);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Aiguiller(string[] args)
        {
            var verbe = args.Length > 0 ? args[0] : "";
            switch (verbe)
            {
                case "--service":
                    System.ServiceProcess.ServiceBase.Run(new ServiceOnyx());
                    return 0;
                // The when guards demand an exact argument count. Otherwise the verb falls through
                // to Application, so "--agent" with no name starts the app.
                case "--service-renfort" when args.Length == 3:
                    Renfort.Executer(args[1], args[2]);
                    return 0;
                case "--renfort" when args.Length == 3:
                    try { return Renfort.Preparer(args[1], args[2]); }
                    catch (System.Exception ex) { Journal.Ouvrir(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Onyx"), "renfort"); Journal.Erreur("renfort", ex); return 1; }
                case "--agent" when args.Length == 2:
                    // Logging to the machine folder happens only when running as system.
                    if (Processus.EstSysteme) Journal.Ouvrir(Config.DossierMachine, "agent");
                    AgentDistant.Executer(args[1]);
                    return 0;
                case "--desinstaller":
                    return Installation.Desinstaller() == null ? 0 : 1;
                case "--retirer":
                case "--acces":
                case "--installer":
                case "--acces-retirer":
                    // With no second argument, the request file defaults to onyx-demande.json in
                    // the temp folder.
                    return Installation.Executer(verbe, args.Length > 1 ? args[1] : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "onyx-demande.json"));
            }
            return Application(verbe);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Application(string verbe)
        {
            Journal.Ouvrir(Config.DossierUtilisateur, "onyx");
            var fil = System.Threading.Thread.CurrentThread;
            var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            fil.CurrentCulture = culture;
            string nom;
            // The name uses the first 8 SHA-256 bytes (16 hex digits) of the lowercased user
            // folder. Folders differing only in case share one instance, and Local scopes the name
            // to the session.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                nom = "Local\\Onyx-" + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Config.DossierUtilisateur.ToLowerInvariant())), 0, 8).Replace("-", "");
            using var verrou = new Mutex(false, nom);
            using var montrer = new EventWaitHandle(false, EventResetMode.AutoReset, nom + "-montrer");
            bool premier;
            // "--relance" waits up to 12 s for the previous instance to let go, while any other
            // verb only tests. An abandoned mutex is still acquired, so its previous owner dying
            // counts as success.
            try { premier = verrou.WaitOne(verbe == "--relance" ? 12000 : 0); }
            catch (AbandonedMutexException) { premier = true; }
            // A second instance wakes the first unless launched with "--veille", then exits with
            // 0.
            if (!premier) { if (verbe != "--veille") montrer.Set(); return 0; }
            try
            {
                Journal.Ecrire(("Onyx " + Config.VersionTexte + " démarré " + verbe).Trim());
                // With OnExplicitShutdown, closing windows does not end Run. Only an explicit
                // Shutdown does.
                var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                app.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new System.Uri("pack://application:,,,/Onyx;component/Interface/Styles.xaml", System.UriKind.Absolute) });
                // Marking the exception handled keeps the dispatcher running after logging.
                app.DispatcherUnhandledException += (_, e) => { Journal.Erreur("interface", e.Exception); Journal.Ecrire(e.Exception.StackTrace ?? ""); e.Handled = true; };
                using var appli = new Appli(app, verbe);
                // The wait repeats for every signal and marshals Montrer onto the UI thread. It is
                // unregistered once Run returns.
                var appel = ThreadPool.RegisterWaitForSingleObject(montrer, (_, __) => app.Dispatcher.BeginInvoke(new Action(appli.Montrer)), null, Timeout.Infinite, false);
                appli.Demarrer();
                app.Run();
                appel.Unregister(null);
            }
            finally { verrou.ReleaseMutex(); }
            return 0;
        }
    }

    /// <summary>Flux d'octets encadrés, lus et écrits dans l'ordre, déconnexion silencieuse à la moindre erreur.</summary>
    public sealed class TubeMessages : IDisposable
    {
        /// <summary>
        /// 8 &lt;&lt; 20 = 8,388,608 bytes, the largest length accepted on read.
        /// </summary>
        const int Max = 8 << 20;
        readonly System.IO.Pipes.PipeStream tube;
        /// <summary>
        /// When 4096 messages are queued, Add blocks the sender until the writer drains the queue.
        /// </summary>
        readonly BlockingCollection<(byte[] M, Priorite P)> file = new BlockingCollection<(byte[], Priorite)>(4096);
        /// <summary>
        /// 0 while open, 1 once closed, switched only by Dispose.
        /// </summary>
        int ferme;
        public event Action<byte[], Priorite> Recu;
        public event Action Ferme;

        public TubeMessages(System.IO.Pipes.PipeStream tube) { this.tube = tube; }

        /// <summary>
        /// Subscribe to Recu and Ferme first, because the reader may raise them at once on its own
        /// thread.
        /// </summary>
        public void Demarrer()
        {
            new Thread(Ecrire) { IsBackground = true, Name = "tube, écriture" }.Start();
            new Thread(Lire) { IsBackground = true, Name = "tube, lecture" }.Start();
        }

        public void Envoyer(byte[] m, Priorite p = Priorite.Haute)
        {
            // After closing, messages are dropped. InvalidOperationException covers adding that
            // races with CompleteAdding.
            try { if (ferme == 0) file.Add((m, p)); } catch (InvalidOperationException) { }
        }

        void Ecrire()
        {
            try
            {
                // Each frame is a 4-byte length in BitConverter order, then the priority byte,
                // then the payload. A 300-byte message starts 2C 01 00 00.
                var tete = new byte[5];
                foreach (var (m, p) in file.GetConsumingEnumerable())
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(m.Length), 0, tete, 0, 4);
                    tete[4] = (byte)p;
                    tube.Write(tete, 0, 5);
                    tube.Write(m, 0, m.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
            // When either thread ends, the whole pipe closes, which also stops the other thread.
            Dispose();
        }

        void Lire()
        {
            try
            {
                var tete = new byte[5];
                while (Remplir(tete, 5))
                {
                    var n = BitConverter.ToInt32(tete, 0);
                    // A zero, negative or oversized length is treated as a corrupt stream, and
                    // reading stops.
                    if (n <= 0 || n > Max) break;
                    var m = new byte[n];
                    if (!Remplir(m, n)) break;
                    // The priority byte is capped at 2, so 7 becomes 2. A slow Recu handler stalls
                    // all reading.
                    Recu?.Invoke(m, (Priorite)Math.Min((int)tete[4], 2));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
            Dispose();
        }

        bool Remplir(byte[] b, int n)
        {
            int lu = 0;
            // A zero-byte read means the other end closed, possibly mid-frame.
            while (lu < n) { int k = tube.Read(b, lu, n - lu); if (k <= 0) return false; lu += k; }
            return true;
        }

        public void Dispose()
        {
            // Only the first call proceeds. Completing the queue ends the writer, disposing the
            // pipe unblocks the reader, and then Ferme fires once.
            if (Interlocked.Exchange(ref ferme, 1) != 0) return;
            file.CompleteAdding();
            tube.Dispose();
            Ferme?.Invoke();
        }

        // Utilisateur + SYSTEM, INTERACTIVE si des droits publics sont demandés, jamais NETWORK.
        public static NamedPipeServerStream Serveur(string nom, PipeAccessRights publics = 0, int instances = 1)
        {
            var s = new PipeSecurity();
            using (var u = System.Security.Principal.WindowsIdentity.GetCurrent())
                s.AddAccessRule(new PipeAccessRule(u.User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            s.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            if (publics != 0)
                s.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.InteractiveSid, null), publics, System.Security.AccessControl.AccessControlType.Allow));
            s.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
            // Buffers are 1 << 18 = 262,144 bytes each way, in byte mode with asynchronous I/O.
            return new NamedPipeServerStream(nom, PipeDirection.InOut, instances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1 << 18, 1 << 18, s);
        }

        public static NamedPipeClientStream Client(string nom, int delaiMs)
        {
            // Anonymous impersonation keeps the server from acting as the client. On timeout or
            // failure, the stream is disposed and the exception rethrown.
            var c = new NamedPipeClientStream(".", nom, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Anonymous);
            try { c.Connect(delaiMs); return c; }
            catch (Exception) { c.Dispose(); throw; }
        }
    }

    /// <summary>Agent lancé dans un processus séparé, joint par un tube au nom aléatoire, et relancé s'il tombe.</summary>
    public sealed class AgentDistant : IAgent, IDisposable
    {
        /// <summary>
        /// Receives the pipe name and returns the started process, which may be null.
        /// </summary>
        readonly Func<string, Process> lancer;
        /// <summary>
        /// Enables the session watch and relaunching, and cuts the connection wait from 90 s to 10
        /// s.
        /// </summary>
        readonly bool suivreSession;
        TubeMessages tube;
        Process processus;
        volatile bool arret;
        /// <summary>
        /// echecs counts closely spaced falls, and dernierLancement holds the TickCount of the last
        /// launch.
        /// </summary>
        int session, echecs, dernierLancement;
        Timer garde;
        public event Action<byte[], Priorite> Sortie;
        public event Action Perdu;
        // Dernière valeur de chacun, rejouée à chaque reprise de l'agent, pour que tout reparte de l'état voulu.
        readonly System.Collections.Concurrent.ConcurrentDictionary<Msg, byte[]> memoire = new System.Collections.Concurrent.ConcurrentDictionary<Msg, byte[]>();

        public AgentDistant(Func<string, Process> lancer, bool suivreSession)
        {
            this.lancer = lancer;
            this.suivreSession = suivreSession;
        }

        /// <summary>
        /// Preparer connects without starting pipe threads. Demarrer must follow to start them.
        /// </summary>
        public bool Preparer() { return Lancer(false); }
        public void Demarrer()
        {
            tube?.Demarrer();
            if (suivreSession) garde = new Timer(_ => VerifierSession(), null, 1000, 1000);
        }

        bool Lancer(bool demarrer)
        {
            if (arret) return false;
            dernierLancement = Environment.TickCount;
            // Recorded so VerifierSession can spot a change of displayed session.
            session = Processus.SessionAffichee();
            var nom = "Onyx-" + Guid.NewGuid().ToString("N");
            // A fresh random name is used per launch, with no public rights, so only the current
            // user and SYSTEM may connect.
            var serveur = TubeMessages.Serveur(nom, 0);
            try
            {
                processus?.Dispose();
                processus = lancer(nom);
                var connexion = serveur.WaitForConnectionAsync();
                var fin = Environment.TickCount + (suivreSession ? 10000 : 90000);
                // Polls every 200 ms. The difference test stays correct across TickCount
                // wraparound, and a helper that exits with a nonzero code fails early.
                while (!connexion.Wait(200))
                {
                    if (Environment.TickCount - fin > 0) throw new TimeoutException("l'agent n'a pas répondu");
                    if (processus != null && processus.HasExited && processus.ExitCode != 0)
                        throw new IOException("l'agent n'a pas pu démarrer");
                }
            }
            catch (Exception ex)
            {
                Journal.Erreur("lancement de l'agent", ex is System.AggregateException a ? a.InnerException : ex); serveur.Dispose();
                // A helper that did not answer in time is ended, not left behind.
                try { if (processus != null && !processus.HasExited) processus.Kill(); } catch (Exception) { }
                return false;
            }

            var t = new TubeMessages(serveur);
            t.Recu += (m, p) => Sortie?.Invoke(m, p);
            // ReferenceEquals ignores closes of older pipes. The relaunch runs on a task, off the
            // pipe thread that fired Ferme.
            t.Ferme += () => { if (!arret && ReferenceEquals(tube, t)) System.Threading.Tasks.Task.Run(() => Reprendre()); };
            tube = t;
            if (demarrer) t.Demarrer();
            // Replays the last settings so a new helper starts from the wanted state. Before
            // Demarrer they wait in the queue.
            foreach (var m in memoire.Values) t.Envoyer(m, Priorite.Haute);
            return true;
        }

        void Reprendre()
        {
            if (arret) return;
            // The counter restarts at 1 if the last launch was over 30 s ago, else grows. A third
            // quick fall sleeps 900 ms. Without suivreSession, or on a failed launch, Perdu is
            // raised.
            echecs = Environment.TickCount - dernierLancement > 30000 ? 1 : echecs + 1;
            Journal.Ecrire("Agent tombé, relance " + echecs);
            // Au-delà de cinq tombées rapprochées, mieux vaut que l'appelant s'en aperçoive plutôt que de boucler dans le noir.
            if (suivreSession && echecs <= 5) { Thread.Sleep(300 * echecs); if (Lancer(true)) return; }
            if (!arret) Perdu?.Invoke();
        }

        void VerifierSession()
        {
            // On a session change, closing the pipe fires Ferme, then Reprendre. With echecs
            // reset, relaunch follows after 300 ms in the new session.
            if (arret || Processus.SessionAffichee() == session) return;
            Journal.Ecrire("La session affichée a changé");
            session = Processus.SessionAffichee();
            echecs = 0;
            tube?.Dispose();
        }

        public void Entree(byte[] m)
        {
            var t = (Msg)m[0];
            // The first byte is the type. Only these three types are remembered, the latest of
            // each winning. With no pipe, the message is not sent now but still replayed at the
            // next launch.
            if (t == Msg.ChoixEcran || t == Msg.Reglage || t == Msg.Verrous) memoire[t] = m;
            tube?.Envoyer(m, Priorite.Haute);
        }

        public void Dispose()
        {
            if (arret) return;
            // Setting arret first keeps the pipe close from triggering a relaunch.
            arret = true;
            garde?.Dispose();
            tube?.Dispose();
            var p = processus;
            if (p != null)
                System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ => { try { if (!p.HasExited) p.Kill(); } catch (Exception) { } p.Dispose(); });
        }

        /// <summary>
        /// Helper side: connects within 15 s, bridges the pipe to AgentPoste, skips messages
        /// rejected with InvalidDataException, and blocks until the pipe closes.
        /// </summary>
        public static void Executer(string nom)
        {
            var fini = new ManualResetEventSlim();
            using (var tube = new TubeMessages(TubeMessages.Client(nom, 15000)))
            using (var agent = new AgentPoste())
            {
                tube.Ferme += () => fini.Set();
                agent.Sortie += tube.Envoyer;
                tube.Recu += (m, p) => { try { agent.Entree(m); } catch (InvalidDataException) { } };
                tube.Demarrer();
                agent.Demarrer();
                fini.Wait();
            }
            Thread.Sleep(200);
        }
    }
}
