/*
 * Ties the running program together: a relay client, a workstation view that is either the service
 * found by ClientService.Essayer or an in-process PosteCore, and the windows, tray icon and banner
 * they drive. Each relay announcement is rebuilt from the in-process workstation, if any, and the
 * stored technician token, if any. Most events from the relay and the workstation are handed to
 * Sur so windows are touched on the dispatcher thread. Demarrer must follow construction to start
 * the relay, tray icon, update checks and cleanup; Quitter ends the application and Dispose
 * releases the relay, workstation and icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using MouseButtons = System.Windows.Forms.MouseButtons;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Application = System.Windows.Application;

namespace Onyx {
/// <summary>
/// Colle les morceaux du programme tant qu'il tourne. Quitter ferme les fenêtres
/// et arrête l'application.
/// </summary>
public sealed class Appli : IDisposable {
    readonly Application app;
    /// <summary>
    /// True only when started with the argument --veille. No main window is then shown at start,
    /// and PeutQuitter stays false, so closing windows or ending sessions never stops the process;
    /// only Quitter does.
    /// </summary>
    readonly bool veille;
    readonly string verbe;
    FenetrePrincipale fenetre;
    Bandeau bandeau;
    NotifyIcon zone;
    /// <summary>Le lien serveur.</summary>
    public readonly ClientRelais Relais;
    /// <summary>Le service s'il tourne, sinon ce programme lui-même.</summary>
    public IPosteVue Poste { get; private set; }
    /// <summary>
    /// Key under which Coffre stores the token, and also the JSON field that carries the token in
    /// announcements and in tech.ok replies.
    /// </summary>
    const string CleJeton = "jeton";
    /// <summary>L'identité de ce poste, quand il tourne sans le service.</summary>
    public Identite Identite { get; private set; }
    /// <summary>Le compte connecté, ou rien s'il ne l'est pas.</summary>
    public Compte Compte { get; private set; }
    /// <summary>
    /// Technician session token, null when signed out: read from Coffre at construction, replaced
    /// when a tech.ok reply brings a non-empty one, cleared by Sortir.
    /// </summary>
    string jeton;
    public bool JetonPresent => jeton != null;
    /// <summary>La mise à jour trouvée lors de la vérification automatique.</summary>
    public MiseAJour MiseAJourPrete { get; private set; }
    DispatcherTimer rythmeMaj;

    public Appli(Application app, string verbe) {
        this.app = app;
        this.verbe = verbe;
        veille = verbe == "--veille";
        jeton = Coffre.Lire(CleJeton);
        // The announcement callback captures this variable itself, so announcements built while it
        // is null omit the workstation and those built after it is assigned include it.
        PosteCore local = null;
        // Le jeton part avec chaque annonce.
        Relais = new ClientRelais(() => {
            // Rebuilt on every call, so a token received or cleared later shows up in the next
            // announcement.
            var annonces = new List<Json>();
            if (local != null) annonces.Add(local.Annonce());
            if (jeton != null) annonces.Add(new Json { ["t"] = "tech", [CleJeton] = jeton });
            return annonces;
        });
        Relais.Message += MessageRelais;
        Relais.EtatChange += _ => Dire();
        // A null result means no service answered, and this process then acts as the workstation
        // itself.
        Poste = ClientService.Essayer(2500);
        if (Poste == null) {
            Identite = new Identite(Config.DossierUtilisateur);
            // When a session asks for rights, its agent is replaced on a pool thread by an
            // AgentDistant built on Renfort.Demander; a technician's update request runs
            // MajDemandee on the dispatcher.
            local = new PosteCore(Identite, false, _ => new AgentPoste(), Relais) {
                DemanderDroits = s => Task.Run(() => s.Remplacer(new AgentDistant(Renfort.Demander, false))),
                DemanderMiseAJour = s => Sur(() => MajDemandee(s))
            };
            Poste = local;
        }
        Poste.Change += () => Sur(PosteChange);
        Poste.Demande += v => Sur(() => new FenetreDemande(this, v).Show());
        Poste.Chat += (id, nom, texte) => Sur(() => Bandeau().Message(id, nom, texte));
    }

    public event Action Change;
    /// <summary>Présence d'un poste que le relais transmet.</summary>
    public event Action<long, bool> Presence;

    /// <summary>
    /// BeginInvoke returns at once, so any thread may call this; queued actions run later on the UI
    /// thread in posting order.
    /// </summary>
    public void Sur(Action a) => app.Dispatcher.BeginInvoke(a);
    void Dire() => Sur(() => Change?.Invoke());

    public void Demarrer() {
        Relais.Demarrer();
        CreerZone();
        if (!veille) Montrer();
        SystemEvents.PowerModeChanged += Alimentation;
        // La vérification courante est silencieuse.
        rythmeMaj = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        rythmeMaj.Tick += async (_, __) => await ChercherMaj();
        rythmeMaj.Start();
        // The first check runs four seconds after start and is posted back to the dispatcher so
        // Change fires on the UI thread; the timer then repeats it every four hours. The returned
        // message is dropped, so these checks only set MiseAJourPrete.
        _ = Task.Delay(4000).ContinueWith(_ => Sur(async () => await ChercherMaj()));
        Nettoyer();
    }

    /// <summary>
    /// Au réveil, le lien avec le relais est repris.
    /// </summary>
    void Alimentation(object s, PowerModeChangedEventArgs e) {
        if (e.Mode == PowerModes.Resume) Relais.Reprendre();
    }

    /// <summary>L'exécutable renommé lors de la dernière mise à jour traîne un instant.</summary>
    static void Nettoyer() {
        // Dossiers concernés : à côté de l'exécutable (ancien installé juste renommé),
        // et le cache de mises à jour (exécutable d'installation téléchargé).
        foreach (var (dossier, motif) in new[] {
            (Path.GetDirectoryName(Config.Executable), Path.GetFileName(Config.Executable) + ".*.ancien"),
            (DossierMaj, "*.exe") })
            try { foreach (var f in Directory.GetFiles(dossier, motif)) File.Delete(f); }
            catch (Exception) { /* bientôt */ }
    }

    /// <summary>
    /// Download folder for installers under the user folder: Installer downloads into it, and
    /// Nettoyer deletes any .exe left there at the next start.
    /// </summary>
    static string DossierMaj => System.IO.Path.Combine(Config.DossierUtilisateur, "maj");

    public void Montrer() {
        // Created on demand and forgotten when closed; closing it ends the program only when
        // PeutQuitter holds: not started with --veille, and no technician or workstation sessions
        // left.
        if (fenetre == null) {
            fenetre = new FenetrePrincipale(this);
            fenetre.Closed += (_, __) => { fenetre = null; if (PeutQuitter) Quitter(); };
        }
        Fenetres.Montrer(fenetre);
    }

    bool PeutQuitter => !veille && Sessions.Count == 0 && Poste.Sessions.Count == 0;

    public void SessionFermee(FenetreSession f) {
        Sessions.Remove(f);
        // Once the last session window closes while the main window is already gone, the program
        // quits instead of raising Change.
        if (fenetre == null && PeutQuitter) { Quitter(); return; }
        Change?.Invoke();
    }

    public void Quitter() {
        // A copy is iterated so the loop is unaffected if closing a window removes it from
        // Sessions.
        foreach (var f in Sessions.ToList()) f.Close();
        app.Shutdown();
    }

    // --- prise en main -------------------------------------------------------

    public readonly List<FenetreSession> Sessions = new List<FenetreSession>();

    public FenetreSession Ouvrir(SessionTech s) {
        var f = new FenetreSession(this, s);
        Sessions.Add(f);
        f.Show();
        return f;
    }

    // --- mises à jour --------------------------------------------------------

    /// <summary>
    /// Cherche une mise à jour, sans question. Renvoie null, ou un message d'erreur.
    /// </summary>
    public async Task<string> ChercherMaj() {
        try {
            var m = await MiseAJour.Chercher();
            // Only an update reported as newer is kept; otherwise any earlier find is cleared.
            MiseAJourPrete = m.PlusRecente ? m : null;
            Change?.Invoke();
            return null;
        } catch (WebException e) when (((e.Response as HttpWebResponse)?.StatusCode)
                                       == HttpStatusCode.NotFound) {
            return null;   // rien encore publié : ce n'est pas un problème
        } catch (Exception e) {
            Journal.Erreur("recherche de mise à jour", e);
            // The error is logged; network failures become a fixed message, and any other error
            // shows its own text.
            return e is WebException ? "Le serveur de mises à jour est injoignable." : e.Message;
        }
    }

    /// <summary>
    /// Télécharge puis remplace l'exécutable, et relance.
    /// Renvoie null si tout s'est bien passé (la relance prend le relais), ou un
    /// message. Annulé par l'utilisateur : renvoie une chaîne vide.
    /// </summary>
    public async Task<string> Installer(MiseAJour m, Action<long, long> avance,
                                         Action installation, CancellationToken arret) {
        try {
            // Progress goes through Sur, so avance runs on the UI thread. Cancelling through the
            // token ends here as OperationCanceledException or a cancelled WebException, and both
            // give an empty string.
            var exe = await MiseAJour.Telecharger(m, DossierMaj,
                (a, t) => Sur(() => avance(a, t)), arret);
            // Signals that the download is over before replacement starts; MajDemandee passes null
            // here.
            installation?.Invoke();
            // An installed copy goes through Installation.MettreAJour, whose non-null result is
            // returned as the error without restarting. A standalone copy has its executable
            // replaced by the download instead. Both run on a pool thread.
            if (Config.EstInstalle) {
                var erreur = await Task.Run(() => Installation.MettreAJour(exe));
                if (erreur != null) return erreur;
            } else await Task.Run(() => {
                Installation.Remplacer(exe, Config.Executable);
            });
            // On success the new executable starts and this one quits, so null comes back while
            // shutdown is under way.
            Relancer(Config.Executable);
            return null;
        } catch (OperationCanceledException) { return ""; }
        catch (WebException e) when (e.Status == WebExceptionStatus.RequestCanceled) {
            return "";                    // annulé par l'utilisateur
        } catch (UnauthorizedAccessException) {
            // Access denied while replacing gets advice to move the program, and, unlike the
            // general case below, it is not logged.
            return "Windows empêche de remplacer Onyx dans ce dossier. "
                 + "Déplacez-le sur le bureau, puis réessayez.";
        }
        catch (Exception e) {
            Journal.Erreur("mise à jour", e);
            return e is WebException ? "Le téléchargement a été interrompu." : e.Message;
        }
    }

    /// <summary>
    /// Un technicien demande la mise à jour de ce poste.
    /// </summary>
    async void MajDemandee(SessionPoste s) {
        // Checks again first so MiseAJourPrete reflects the server now. The technician is told
        // through the session when the check fails, before installation and, if it fails, after
        // it; no progress or cancellation is offered.
        var echec = await ChercherMaj();
        if (echec != null) { s.Avis("La recherche de mise à jour a échoué sur ce poste : " + echec); return; }
        if (MiseAJourPrete == null) { s.Avis("Onyx est déjà à jour sur ce poste."); return; }
        s.Avis("Mise à jour d'Onyx en cours sur ce poste.");
        var erreur = await Installer(MiseAJourPrete, (_, __) => { }, null, CancellationToken.None);
        // A successful install has already restarted the program, and cancellation returns an
        // empty string, so only a non-empty message is reported.
        if (!string.IsNullOrEmpty(erreur)) s.Avis("La mise à jour a échoué sur ce poste : " + erreur);
    }

    // --- compte (un compte, plusieurs postes) ---

    void MessageRelais(Json j) {
        // Routes relay messages by their t field: tech.ok signs in, tech.non signs out, and
        // presence is forwarded on the UI thread with id defaulting to 0. Other types are ignored.
        switch (j.Texte("t", "")) {
            case "tech.ok": Entrer(j); break;
            case "tech.non": Sortir(); break;
            case "presence":
                Sur(() => Presence?.Invoke(j.Long("id", 0L), j.Vrai("enLigne")));
                break;
        }
    }

    void Entrer(Json j) {
        var compte = j.Objet("compte");
        // A tech.ok without a compte object changes nothing, not even the token.
        if (compte == null) return;
        // The token is replaced and saved only if the reply carries a non-empty one; otherwise the
        // current token stays.
        if (j.Texte(CleJeton, "") != "") {
            jeton = j.Texte(CleJeton, "");
            Coffre.Ecrire(CleJeton, jeton);
        }
        Compte = new Compte {
            Identifiant = compte.Texte("identifiant", ""),
            Nom = compte.Texte("nom", ""),
            Admin = compte.Vrai("admin")
        };
        Dire();
    }

    void Sortir() {
        jeton = null;
        Compte = null;
        // Writes null under the token key in Coffre as well as clearing it in memory.
        Coffre.Ecrire(CleJeton, null);
        Dire();
    }

    public async Task<string> SeConnecter(string identifiant, string mdp) {
        var reponse = await Relais.Identifier(new Json {
            ["t"] = "connexion", ["identifiant"] = identifiant.Trim(), ["mdp"] = mdp,
            ["appareil"] = Environment.MachineName
        });
        // The identifier is trimmed and the password sent as typed, with the machine name as
        // appareil.
        return Reponse(reponse);
    }

    public async Task<string> CreerCompte(string invitation, string identifiant, string nom, string mdp) {
        var reponse = await Relais.Identifier(new Json {
            ["t"] = "creer", ["invitation"] = invitation.Trim(), ["identifiant"] = identifiant.Trim(),
            ["nom"] = nom.Trim(), ["mdp"] = mdp, ["appareil"] = Environment.MachineName
        });
        return Reponse(reponse);
    }

    /// <summary>
    /// No reply means the relay could not be reached. tech.ok signs in through Entrer and returns
    /// null; anything else is turned into a message by Raison.
    /// </summary>
    string Reponse(Json j) {
        if (j == null) return "Le relais Onyx est injoignable. Vérifiez votre connexion Internet.";
        if (j.Texte("t", "") == "tech.ok") { Entrer(j); return null; }
        return Raison(j.Texte("motif", ""));
    }

    /// <summary>
    /// Maps a refusal code to the text shown to the user; an unknown or empty code falls back to a
    /// generic refusal. For example, motif "pris" gives the message that the identifier is already
    /// taken.
    /// </summary>
    public static string Raison(string motif) {
        switch (motif) {
            case "identifiants": return "Identifiant ou mot de passe incorrect.";
            case "trop": return "Trop d'essais. Réessayez dans un quart d'heure.";
            case "identifiant": return "L'identifiant doit avoir de 3 à 40 lettres ou chiffres, sans espace.";
            case "mdp": return "Le mot de passe doit avoir au moins 10 caractères.";
            case "invitation": return "Ce code d'invitation n'est pas valable, ou il a déjà servi.";
            case "pris": return "Cet identifiant est déjà pris.";
            case "champs": return "Donnez un nom et un numéro de neuf chiffres.";
            case "plein": return "Votre carnet est plein (2000 postes).";
            default: return "Le relais a refusé la demande.";
        }
    }

    /// <summary>
    /// Reuses the caller's object, overwriting any t and m keys already in it, and passes 12000 to
    /// Relais.Demander as its wait.
    /// </summary>
    public Task<Json> Rpc(string methode, Json j = null) {
        j = j ?? new Json();
        j["t"] = "rpc";
        j["m"] = methode;
        return Relais.Demander(j, 12000);
    }

    public async Task SeDeconnecter() {
        // The server is told first; if this call throws, Sortir is not reached and local sign-in
        // remains.
        await Rpc("deconnexion");
        Sortir();
    }

    /// <summary>
    /// Coupe les sessions en cours, démarre le programme à jour et quitte.
    /// </summary>
    public void Relancer(string exe) {
        (Poste as PosteCore)?.PourChaque(s => s.Couper("maj"));
        // Sessions of an in-process workstation were just cut with reason maj; with the service
        // the cast gives null and nothing is cut here. The new process starts with --relance and
        // its handle is released at once, before this one quits.
        Process.Start(new ProcessStartInfo(exe, "--relance") { UseShellExecute = false })?.Dispose();
        Quitter();
    }

    // --- bandeau -------------------------------------------------------------

    Bandeau Bandeau() {
        // Built on demand and forgotten when it closes, so the next call makes a fresh banner.
        if (bandeau != null) return bandeau;
        bandeau = new Bandeau(this);
        bandeau.Closed += (_, __) => bandeau = null;
        return bandeau;
    }

    void PosteChange() {
        // The banner shows while any session has EnAttente false and closes otherwise. Close
        // raises Closed, which sets bandeau to null, so the check that follows sees the banner
        // gone; the program then quits if nothing else holds it, unless started with --reprise.
        if (Poste.Sessions.Any(s => !s.EnAttente)) Bandeau().Actualiser();
        else {
            bandeau?.Close();
            if (fenetre == null && PeutQuitter && bandeau == null && verbe != "--reprise") Quitter();
        }
        Change?.Invoke();
    }

    // --- zone de notification ------------------------------------------------

    void CreerZone() {
        // The icon is loaded from application resources at the system small-icon size, and the
        // stream is disposed once the NotifyIcon is built.
        using (var flux = Application.GetResourceStream(new Uri("pack://application:,,,/Onyx;component/Ressources/onyx.ico")).Stream) {
            zone = new NotifyIcon {
                // L'icône à la taille de la barre.
                Icon = new System.Drawing.Icon(flux, System.Windows.Forms.SystemInformation.SmallIconSize),
                Text = "Onyx",
                Visible = true
            };
        }
        zone.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Montrer(); };
        zone.ContextMenuStrip = new ContextMenuStrip { ShowImageMargin = false };
        zone.ContextMenuStrip.Items.Add("Ouvrir Onyx", null, (_, __) => Montrer());
        zone.ContextMenuStrip.Items.Add("Quitter", null, (_, __) => Quitter());
    }

    public void Dispose() {
        // Reverses Demarrer: unhooks power events, stops the timer, hides and disposes the tray
        // icon, and disposes the workstation. It then waits 250 ms when the workstation runs
        // in-process, not at all with the service, before disposing the relay.
        SystemEvents.PowerModeChanged -= Alimentation;
        rythmeMaj?.Stop();
        if (zone != null) { zone.Visible = false; zone.Dispose(); }
        Poste.Dispose();
        System.Threading.Thread.Sleep(Poste.EstService ? 0 : 250);
        Relais.Dispose();
    }
}
}
