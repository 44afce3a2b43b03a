/*
 * Runs the Windows service that owns a PosteCore and relays its state over a named pipe to
 * processes in user sessions. OnStart opens the log, builds the core with an agent factory and an
 * update handler, and hooks session opening to launching the banner. It then creates the
 * PontService and only after that starts the core. PontService accepts pipe clients in a loop,
 * pushes state, request and chat messages to each, and turns their messages into calls on the
 * core; ClientService is the other end of that pipe. Renfort is a separate, temporary service that
 * launches one agent, relays Ctrl+Alt+Del requests until it exits, then removes itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Onyx
{
    // Le service. Il détient la liaison, les secrets et l'autorité. A
    // l'extérieur, il ne montre qu'un état aux autres processus.

    // Le service est lancé par le gestionnaire de services, et non par
    // l'utilisateur. Il ne peut rien afficher lui-même, aussi lance-t-il
    // le bandeau dans la session affichée, qui le questionne par le pont.
    public sealed class ServiceOnyx : ServiceBase
    {
        /// <summary>
        /// Set in OnStart; OnPowerEvent and OnStop reach it with ?. so they do nothing if OnStart
        /// never assigned it.
        /// </summary>
        PosteCore core;
        PontService pont;

        public ServiceOnyx()
        {
            ServiceName = Services.Nom;
            // With CanShutdown the service control manager calls OnShutdown at system shutdown,
            // and CanHandlePowerEvent makes it deliver OnPowerEvent; without these the two
            // overrides below would never run.
            CanShutdown = true;
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            // The log opens first so that ApresMiseAJour and every later step can write to it.
            Journal.Ouvrir(Config.DossierMachine, "service");
            Journal.Ecrire("Service démarré, version " + Config.VersionTexte);
            Installation.ApresMiseAJour();

            // Each agent the core asks for is started through Processus.LancerSysteme in the
            // session Processus.SessionAffichee returns, with "--agent" followed by the pipe name
            // AgentDistant passes to the lambda.
            core = new PosteCore(new Identite(Config.DossierMachine), true,
                s => new AgentDistant(tube => Processus.LancerSysteme(Processus.SessionAffichee(),
                    "--agent " + tube), true));
            // The update runs on the thread pool so the request returns at once; the requesting
            // session receives the outcome only as notices.
            core.DemanderMiseAJour = s => Task.Run(() => MettreAJour(s));
            // Une session s'ouvre. Le bandeau ne peut pas s'afficher depuis
            // le service, il est dans la session 0 : on le lance dans la
            // session affichée.
            core.SessionOuverte += MontrerBandeau;

            // PontService subscribes to the core's Change, Demande and Chat events in its
            // constructor, so it is created before Demarrer to catch them from the start.
            pont = new PontService(core);
            core.Demarrer();
        }

        // Une interface déjà rattachée au pont montre elle-même la demande.
        void MontrerBandeau()
        {
            // Any connected pipe client means an interface is already attached, so no second
            // banner is started.
            if (pont.Clients > 0) return;
            try
            {
                // The executable path is quoted so a path with spaces stays a single argument.
                Processus.LancerUtilisateur(Processus.SessionAffichee(),
                    "\"" + Config.Executable + "\" --veille");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // A failed launch is only logged; the session opening that raised the event goes
                // on without a banner.
                Journal.Erreur("bandeau", e);
            }
        }

        async Task MettreAJour(SessionPoste demandeur)
        {
            try
            {
                // A null result is treated like an up-to-date one: the requester is told there is
                // nothing to install.
                var maj = await MiseAJour.Chercher();
                if (maj == null || !maj.PlusRecente)
                {
                    demandeur.Avis("Onyx est déjà à jour sur ce poste.");
                    return;
                }

                // Le service, jamais l'utilisateur, remplace le programme.
                demandeur.Avis("Mise à jour d'Onyx en cours sur ce poste. "
                    + "La session reprend toute seule.");
                // The machine folder goes through DossierProtege before the new program is
                // downloaded into it.
                Config.DossierProtege(Config.DossierMachine);
                var nouveau = await MiseAJour.Telecharger(maj,
                    Config.DossierMachine);
                // Installation.Remplacer puts the download in place of the installed program, then
                // the downloaded file is deleted; an exception anywhere up to here lands in the
                // catch below with the sessions still running.
                Installation.Remplacer(nouveau, Config.ProgrammeInstalle);
                File.Delete(nouveau);
                // Every session is cut with reason "maj" before the process ends; the 800 ms delay
                // after it gives those cuts time to go out.
                core.PourChaque(s => s.Couper("maj"));
                // Les sessions partent proprement, puis le service se
                // termine. SCM le relance avec le nouveau programme.
                await Task.Delay(800);
                // Environment.Exit ends the process with code 1 without going through OnStop.
                Environment.Exit(1);
            }
            catch (Exception e)
            {
                // The error is logged and its message is sent back to the session that asked.
                Journal.Erreur("mise à jour", e);
                demandeur.Avis("La mise à jour d'Onyx a échoué sur ce poste : " + e.Message);
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus e)
        {
            // Only the two resume statuses trigger ClientRelais.Reprendre; returning true accepts
            // every power broadcast.
            if (e == PowerBroadcastStatus.ResumeAutomatic
                || e == PowerBroadcastStatus.ResumeSuspend)
                core?.ClientRelais.Reprendre();
            return true;
        }

        protected override void OnStop()
        {
            // The core is disposed before the bridge; both calls tolerate a null field when
            // OnStart did not get that far.
            core?.Dispose();
            pont?.Dispose();
            // Les sessions actives ont annoncé leur fin au relais ; le temps
            // que l'envoi parte avant de couper la connexion.
            Thread.Sleep(300);
            Journal.Ecrire("Service arrêté");
        }

        /// <summary>
        /// A system shutdown runs the same teardown as a normal stop.
        /// </summary>
        protected override void OnShutdown() => OnStop();
    }

    // Le pont vers les processus de l'utilisateur (bandeau, interface) : l'état
    // du relais et des sessions, les demandes en attente et le chat y sortent ;
    // les réponses, les coupures et les messages du chat y rentrent. Plusieurs
    // interfaces peuvent s'y rattacher à la fois.
    public sealed class PontService : IDisposable
    {
        /// <summary>
        /// The pipe name ClientService connects to.
        /// </summary>
        public const string Nom = "OnyxPoste";
        readonly PosteCore core;
        /// <summary>
        /// Set by Dispose and read by the accept loop on another thread, hence volatile.
        /// </summary>
        volatile bool arret;

        /// <summary>
        /// Counted under the same lock that guards every add and remove, so MontrerBandeau reads a
        /// consistent number.
        /// </summary>
        public int Clients { get { lock (clients) return clients.Count; } }
        readonly List<TubeMessages> clients = new List<TubeMessages>();

        public PontService(PosteCore core)
        {
            this.core = core;
            // Every core change is pushed as a full "etat" snapshot, not a delta; "demande"
            // carries the one session awaiting an answer and "chat" carries session id, name and
            // text.
            core.Change += () => Diffuser(Etat());
            core.Demande += s => Diffuser(new Json { ["t"] = "demande", ["s"] = EnJson(s) });
            core.Chat += (s, nom, txt) => Diffuser(new Json {
                ["t"] = "chat", ["id"] = s, ["nom"] = nom, ["texte"] = txt });
            // The accept loop runs on the thread pool for the life of the bridge.
            Task.Run(Accueillir);
        }

        async Task Accueillir()
        {
            while (!arret)
            {
                System.IO.Pipes.NamedPipeServerStream s = null;
                try
                {
                    // A fresh server instance is created for each client, so one connected
                    // interface does not keep the next from connecting.
                    s = TubeMessages.Serveur(Nom, System.IO.Pipes.PipeAccessRights.ReadWrite, 16);
                    await s.WaitForConnectionAsync();
                    var t = new TubeMessages(s);
                    // A client leaves the list when its pipe closes, so Diffuser only sees live
                    // tubes.
                    t.Ferme += () => { lock (clients) clients.Remove(t); };
                    // A message that parses to null is ignored by Traiter.
                    t.Recu += (m, _) => Traiter(Json.Lire(m, 0, m.Length));
                    lock (clients) clients.Add(t);
                    t.Demarrer();
                    // A new client gets the current state straight away instead of waiting for the
                    // next core event to fill its view.
                    t.Envoyer(Etat().Octets(), Priorite.Haute);
                }
                catch (Exception e) when (e is IOException
                    || e is UnauthorizedAccessException || e is ObjectDisposedException)
                {
                    // On error the half-made server stream is disposed; while stopping, the error
                    // is expected and is neither logged nor followed by the one-second pause.
                    s?.Dispose();
                    if (!arret)
                    {
                        Journal.Erreur("pont", e);
                        await Task.Delay(1000);
                    }
                }
            }
        }

        void Traiter(Json j)
        {
            // A null message or an unknown "t" matches no case and does nothing; a missing "id" or
            // "texte" is passed on as an empty string.
            switch (j?.Texte("t", ""))
            {
                case "repondre":
                    core.Repondre(j.Texte("id", ""), j.Vrai("oui"));
                    break;
                case "couper":
                    core.Couper(j.Texte("id", ""));
                    break;
                case "chat":
                    core.EnvoyerChat(j.Texte("id", ""), j.Texte("texte", ""));
                    break;
                case "code":
                    core.NouveauCode();
                    break;
            }
        }

        /// <summary>
        /// Debut is sent as its tick count cast to double; DepuisJson rebuilds it with new DateTime
        /// over Long("debut", 0), so a missing value gives tick zero.
        /// </summary>
        static Json EnJson(SessionVue v) => new Json
        {
            ["id"] = v.Id,
            ["technicien"] = v.Technicien,
            ["verification"] = v.Verification,
            ["debut"] = (double)v.Debut.Ticks,
            ["attente"] = v.EnAttente,
            ["droits"] = v.Droits
        };

        /// <summary>
        /// The reverse of EnJson, used by ClientService to rebuild each session view; absent text
        /// fields become empty strings.
        /// </summary>
        internal static SessionVue DepuisJson(Json j) => new SessionVue
        {
            Id = j.Texte("id", ""), Technicien = j.Texte("technicien", ""),
            Verification = j.Texte("verification", ""), Debut = new DateTime(j.Long("debut", 0)),
            EnAttente = j.Vrai("attente"), Droits = j.Vrai("droits")
        };

        /// <summary>
        /// The complete state: number, code, relay state as its integer value, permanence flag and
        /// one EnJson object per session; ClientService reads relais back with a cast to
        /// EtatRelais.
        /// </summary>
        Json Etat()
        {
            return new Json
            {
                ["t"] = "etat",
                ["numero"] = (double)core.Numero,
                ["code"] = core.Code,
                ["relais"] = (double)(int)core.Relais,
                ["permanent"] = core.Permanent,
                ["sessions"] = core.Sessions.Select(EnJson).ToList()
            };
        }
        void Diffuser(Json j)
        {
            // Sérialisé une fois, envoyé tel quel à chaque interface ouverte.
            var octets = j.Octets();
            List<TubeMessages> snap;
            // The list is copied under the lock and sent outside it, so a slow send or a client
            // removing itself mid-loop neither holds nor changes the list being walked.
            lock (clients) snap = clients.ToList();
            foreach (var t in snap) t.Envoyer(octets, Priorite.Haute);
        }

        public void Dispose()
        {
            arret = true;
            // Connecting a throwaway client completes the pending WaitForConnectionAsync so the
            // accept loop wakes, sees arret and ends; the 200 ms timeout and the swallowed error
            // cover the case where no server is waiting.
            try { using (TubeMessages.Client(Nom, 200)) { } }
            catch (Exception) { }
            // Disposal walks a copy because a tube's Ferme handler removes it from clients.
            lock (clients) foreach (var t in clients.ToList()) t.Dispose();
        }
    }

    // Le bandeau et l'interface d'une session utilisateur se rattachent au
    // service par le tube du pont. Sans service en marche, Essayer rend null.
    public sealed class ClientService : IPosteVue
    {
        /// <summary>
        /// Defaults until the first "etat" arrives: number 0, empty code, Permanent true.
        /// </summary>
        public long Numero { get; private set; }
        public string Code { get; private set; } = "";
        public EtatRelais Relais { get; private set; }
        public bool Permanent { get; private set; } = true;
        /// <summary>
        /// Replaced by a new list on each "etat" and on pipe loss rather than edited, so a caller
        /// holding Sessions keeps an unchanging list.
        /// </summary>
        List<SessionVue> sessions = new List<SessionVue>();
        public IReadOnlyList<SessionVue> Sessions => sessions;
        public bool EstService => true;
        public event Action Change;
        public event Action<SessionVue> Demande;
        public event Action<string, string, string> Chat;

        TubeMessages tube;
        volatile bool arret;

        /// <summary>
        /// Returns null without touching the pipe when the "Onyx" service is not running, and also
        /// when the pipe cannot be opened within delaiMs.
        /// </summary>
        public static ClientService Essayer(int delaiMs = 2500)
        {
            if (!Services.EnMarche(Services.Nom)) return null;
            var c = new ClientService();
            return c.Ouvrir(delaiMs) ? c : null;
        }

        bool Ouvrir(int delaiMs)
        {
            try
            {
                // The exceptions caught below mean no bridge could be reached in time and turn
                // into false.
                var t = new TubeMessages(TubeMessages.Client(PontService.Nom, delaiMs));
                t.Recu += (m, _) => Recevoir(Json.Lire(m, 0, m.Length));
                t.Ferme += () =>
                {
                    // Le service s'est arrêté : état vide et une nouvelle
                    // tentative, pour reprendre au redémarrage.
                    if (arret) return;
                    // Number and code keep their last values; only sessions and relay state are
                    // cleared before Change tells the interface.
                    sessions = new List<SessionVue>();
                    Relais = EtatRelais.HorsLigne;
                    Change?.Invoke();
                    // Reconnection runs apart from the close callback; the bridge sends a full
                    // "etat" to each new client, which refills every field.
                    Task.Run(Retrouver);
                };
                tube = t;
                t.Demarrer();
                return true;
            }
            catch (Exception e) when (e is IOException || e is System.TimeoutException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Retries once per second, each attempt with a one-second connect timeout, until a
        /// connection opens or Dispose sets arret.
        /// </summary>
        async Task Retrouver()
        {
            while (!arret && !Ouvrir(1000)) await Task.Delay(1000);
        }

        void Recevoir(Json j)
        {
            switch (j?.Texte("t", ""))
            {
                case "etat":
                    Numero = j.Long("numero", 0);
                    Code = j.Texte("code", "");
                    // The relay state comes back from its integer value, the reverse of Etat() on
                    // the service side.
                    Relais = (EtatRelais)j.Entier("relais", 0);
                    Permanent = j.Vrai("permanent");
                    // The whole session list is rebuilt from the snapshot each time.
                    sessions = j.Liste("sessions").Select(PontService.DepuisJson).ToList();
                    Change?.Invoke();
                    break;
                case "demande":
                    Demande?.Invoke(PontService.DepuisJson(j.Objet("s")));
                    break;
                case "chat":
                    Chat?.Invoke(j.Texte("id", ""), j.Texte("nom", ""), j.Texte("texte", ""));
                    break;
            }
        }

        /// <summary>
        /// Does nothing while tube is null; sends use TubeMessages' default priority.
        /// </summary>
        void Dire(Json j) => tube?.Envoyer(j.Octets());

        public void NouveauCode() => Dire(new Json { ["t"] = "code" });
        public void Repondre(string session, bool accepte) =>
            Dire(new Json { ["t"] = "repondre", ["id"] = session, ["oui"] = accepte });
        public void Couper(string session) => Dire(new Json { ["t"] = "couper", ["id"] = session });
        public void EnvoyerChat(string session, string texte) =>
            Dire(new Json { ["t"] = "chat", ["id"] = session, ["texte"] = texte });

        /// <summary>
        /// arret is set first so the Ferme handler raised by the dispose returns without starting a
        /// reconnection.
        /// </summary>
        public void Dispose()
        {
            arret = true;
            tube?.Dispose();
        }
    }

    // Droits temporaires élevés : un service dédié, créé pour la session, le
    // temps qu'elle dure, et qui se supprime à l'arrêt.
    public sealed class Renfort : ServiceBase
    {
        // L'événement par lequel l'agent demande la combinaison Ctrl+Alt+Suppr :
        // seul le service, en session 0, peut la déclencher.
        public const string EvenementSas = @"Global\OnyxCtrlAltSuppr";

        /// <summary>
        /// The pipe name passed to the agent and the session it is launched in, both from the
        /// service command line.
        /// </summary>
        readonly string tube;
        readonly int session;

        Renfort(string tube, int session)
        {
            this.tube = tube;
            this.session = session;
            // A fixed service name, so only one such service can exist at a time; Preparer removes
            // any leftover with this name before creating it.
            ServiceName = Services.NomRenfort;
        }

        // Relance le programme en administrateur pour préparer le service de
        // renfort de la session courante.
        public static System.Diagnostics.Process Demander(string tube) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Config.Executable, "--renfort " + tube + " " + Processus.SessionCourante) {
                UseShellExecute = true, Verb = "runas" });

        /// <summary>
        /// Folder under the machine folder that holds the executable copies.
        /// </summary>
        static string Racine => System.IO.Path.Combine(Config.DossierMachine, "Renfort");

        // Crée et démarre le service de renfort. La copie du programme passe par
        // un dossier réservé aux administrateurs, pour que le service ne puisse
        // pas être détourné vers autre chose. Les copies des précédentes
        // élévations sont supprimées.
        public static int Preparer(string tube, string session)
        {
            // tube must be "Onyx-" followed by a GUID in "N" form, 32 hex digits without dashes,
            // and session must parse as an integer; otherwise 2 is returned and nothing is
            // created. A dashed GUID, for example, fails TryParseExact.
            if (!Guid.TryParseExact(tube.Replace("Onyx-", ""), "N", out _)
                || !int.TryParse(session, out var numero)) return 2;
            if (!Directory.Exists(Config.DossierMachine))
                Config.DossierProtege(Config.DossierMachine);
            Config.DossierProtege(Racine);
            // Old copies are removed before a new one is written; a copy that cannot be deleted
            // stays in place.
            Nettoyer();
            // A fresh random name for each copy, so it never collides with one Nettoyer could not
            // remove.
            var copie = System.IO.Path.Combine(Racine, Guid.NewGuid().ToString("N") + ".exe");
            System.IO.File.Copy(Config.Executable, copie);
            // Un service qui n'a pas pu s'effacer d'une session précédente : on
            // l'arrête et on le supprime avant de le recréer.
            if (Services.Existe(Services.NomRenfort))
            {
                // A stop failure is ignored; the deletion that follows is not wrapped and would
                // end Preparer with an exception.
                try { Services.Arreter(Services.NomRenfort); } catch (Exception) { }
                Services.Supprimer(Services.NomRenfort);
            }
            // The command line points at the copy and carries "--service-renfort", the pipe name
            // and the parsed session number.
            Services.Creer(Services.NomRenfort, "Onyx, droits temporaires",
                "Actif le temps d'une prise en main. Se supprime seul.",
                "\"" + copie + "\" --service-renfort " + tube + " " + numero, false);
            Services.Demarrer(Services.NomRenfort);
            // 0 after the service was created and asked to start; 2 for bad arguments.
            return 0;
        }
        static void Nettoyer()
        {
            // No folder means nothing to clean.
            if (!Directory.Exists(Racine)) return;
            foreach (var f in Directory.GetFiles(Racine, "*.exe"))
                try { System.IO.File.Delete(f); } catch (Exception) { }
        }

        /// <summary>
        /// ServiceBase.Run blocks until this service stops; int.Parse throws if session is not a
        /// number.
        /// </summary>
        public static void Executer(string tube, string session) =>
            Run(new Renfort(tube, int.Parse(session)));

        protected override void OnStart(string[] args)
        {
            // La politique est posée avant l'agent : au Ctrl+Alt+Suppr, le garde
            // de l'hôte trouverait l'interdiction et ne lancerait pas la boîte.
            PolitiqueSas.Poser();
            // The agent gets the same "--agent <pipe>" argument the main service uses, in the
            // session given at creation.
            var agent = Processus.LancerSysteme(session, "--agent " + tube);
            // A background thread, so it does not keep the process alive by itself; it ends either
            // when the agent exits or when waiting fails, and both paths stop the service.
            new Thread(() =>
            {
                try
                {
                    // The event is auto-reset, so each signal from the agent wakes one wait and
                    // yields one Ctrl+Alt+Del; the 500 ms wait lets the loop check HasExited twice
                    // a second. A null agent skips the loop and stops the service at once.
                    using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset, EvenementSas))
                        while (agent != null && !agent.HasExited)
                            if (ev.WaitOne(500)) Processus.CtrlAltSuppr();
                }
                catch (Exception e) { EventLog.WriteEntry("Onyx : " + e.Message, EventLogEntryType.Warning); }
                // Stop leads to OnStop, which removes this service once its agent is gone.
                Stop();
            }) { IsBackground = true }.Start();
        }

        protected override void OnStop()
        {
            // Rendue en session 0 au nettoyage, pas seulement dans l'agent : si le
            // service se termine sans passer par l'agent, la politique resterait.
            if (!Services.Existe(Services.Nom)) PolitiqueSas.Rendre();
            // The service entry is removed while this process is still running.
            Services.Effacer(Services.NomRenfort);
            // Flag 0x00000004 with a null destination asks MoveFileEx to delete Config.Executable
            // at the next restart rather than now.
            Installation.MoveFileEx(Config.Executable, null, 0x00000004);
        }
    }
}
