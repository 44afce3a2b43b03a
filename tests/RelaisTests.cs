/*
 * Integration tests that run the Relais program as a child process on loopback and drive real
 * ClientRelais, PosteCore, SessionTech and MiseAJour objects against it. One RelaisLocal is shared
 * by the whole class, so accounts, invitations and update files written by one test stay visible
 * to the others. Each test therefore uses its own account identifier. The first account is created
 * once, from a static task, and hands out the invitations every later account needs. Tests cover
 * joining a workstation by number and code, exchanging messages and files, refusing wrong codes
 * and extra technicians, resuming a session across a restart, accounts and passwords, and update
 * lookup and download.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Onyx;
using Xunit;

/// <summary>Starts the relay stand-in of stubs/Relais on a free loopback port and points Config at it.</summary>
public sealed class RelaisLocal : IDisposable
{
    /// <summary>
    /// The relay child process. Its standard output is redirected, but only its first line is ever
    /// read.
    /// </summary>
    readonly Process processus;
    /// <summary>
    /// A fresh directory per fixture; "N" gives 32 hex digits with no dashes. It holds the relay's
    /// data, the update folder and every file the tests write.
    /// </summary>
    public readonly string Dossier = Path.Combine(Path.GetTempPath(), "onyx-essais-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Passed to the relay as --maj; the update test puts maj.json and the program file here.
    /// </summary>
    public string Maj => Path.Combine(Dossier, "maj");
    /// <summary>
    /// The relay's own invitation, passed on its command line; only the first account uses it.
    /// </summary>
    public const string Invitation = "bienvenue";

    public RelaisLocal()
    {
        // Climbs from the test binaries toward the root until a folder holds stubs/Relais; at the
        // root GetDirectoryName returns null and Path.Combine then throws ArgumentNullException.
        var racine = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(racine, "stubs", "Relais"))) racine = Path.GetDirectoryName(racine);
        // Port 0 makes the OS choose a free port; the listener is stopped again so the relay can
        // bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Directory.CreateDirectory(Maj);
        // Runs the Debug net10.0 build of Relais.dll through dotnet, so that build must exist
        // before the tests run.
        processus = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(racine, "stubs", "Relais", "bin", "Debug", "net10.0", "Relais.dll")}\" --port {port} --donnees \"{Path.Combine(Dossier, "donnees")}\" --maj \"{Maj}\" --invitation {Invitation}")
        { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the relay prints its first line, so no client connects before it is up.
        processus.StandardOutput.ReadLine();
        // Process-wide, so every client created afterwards in this test process targets this
        // relay's WebSocket address.
        Environment.SetEnvironmentVariable("ONYX_RELAIS", "ws://127.0.0.1:" + port);
    }

    /// <summary>
    /// Kill throws InvalidOperationException when the process has already exited; that case is
    /// ignored.
    /// </summary>
    public void Dispose() { try { processus.Kill(); } catch (InvalidOperationException) { } }
}

/// <summary>The agent of these tests: remembers what the technician sent it.</summary>
sealed class AgentEssai : IAgent
{
    /// <summary>
    /// Filled from Entree while test threads poll it with Any, hence the concurrent queue.
    /// </summary>
    public readonly ConcurrentQueue<byte[]> Entrees = new ConcurrentQueue<byte[]>();
    public event Action<byte[], Priorite> Sortie;
    public event Action Perdu;
    public bool Preparer() => true;
    /// <summary>
    /// Raises exactly one Ecran message when started; the first test expects it to reach the
    /// technician.
    /// </summary>
    public void Demarrer() => Sortie?.Invoke(new Ecrivain(Msg.Ecran, 8).U8(0).U16(64).U16(64).Fin(), Priorite.Normale);
    public void Entree(byte[] m) => Entrees.Enqueue(m);
    public void Dispose() { }
}

/// <summary>
/// xUnit builds one RelaisLocal before the first test of the class and disposes it after the last.
/// </summary>
public class RelaisTests : IClassFixture<RelaisLocal>
{
    readonly RelaisLocal relais;
    public RelaisTests(RelaisLocal r) { relais = r; }

    /// <summary>
    /// Connects without identifying and returns once the client reports EnLigne.
    /// </summary>
    static ClientRelais Technicien()
    {
        var c = new ClientRelais(() => new Json[0]);
        c.Demarrer();
        Attendre.Que(() => c.Etat == EtatRelais.EnLigne);
        return c;
    }

    /// <summary>
    /// Creates and signs in the account in one request and fails the test unless the reply type is
    /// tech.ok.
    /// </summary>
    static async Task<ClientRelais> Creer(string identifiant, string invitation)
    {
        var c = Technicien();
        var r = await c.Identifier(new Json { ["t"] = "creer", ["invitation"] = invitation, ["identifiant"] = identifiant, ["nom"] = "Tech " + identifiant, ["mdp"] = "motdepasse-long", ["appareil"] = "essai" });
        Assert.Equal("tech.ok", r.Texte("t", ""));
        return c;
    }

    /// <summary>The first account takes the relay's own invitation and invites the others.</summary>
    static Task<ClientRelais> premier;
    static readonly object verrou = new object();
    static Task<ClientRelais> Premier() { lock (verrou) return premier ?? (premier = Creer("premier", RelaisLocal.Invitation)); }

    /// <summary>
    /// Asks the first account for a new invitation; an absent code yields "".
    /// </summary>
    static async Task<string> Invitation() => (await (await Premier()).Demander(new Json { ["t"] = "rpc", ["m"] = "inviter" })).Texte("code", "");

    static async Task<ClientRelais> Connecte(string identifiant) => await Creer(identifiant, await Invitation());

    /// <summary>
    /// Without a path, each call gets a new identity under Dossier; passing the same path again
    /// reuses an identity. Returns once the relay has given it a number and it is online.
    /// </summary>
    PosteCore Poste(AgentEssai agent, string identite = null)
    {
        var p = new PosteCore(new Identite(identite ?? Path.Combine(relais.Dossier, Guid.NewGuid().ToString("N"))), false, s => agent);
        p.Demarrer();
        Attendre.Que(() => p.Numero != 0 && p.Relais == EtatRelais.EnLigne);
        return p;
    }

    [Fact]
    public async Task UnTechnicienJointLePosteParNumeroEtCodePuisEchangeMessagesEtFichiers()
    {
        var agent = new AgentEssai();
        using (var poste = Poste(agent))
        using (var tech = await Connecte("cinquieme"))
        using (var s = new SessionTech(tech, poste.Numero, null, "code", poste.Code))
        using (var fichiers = new GestionFichiers(s.Envoyer))
        {
            // Messages whose type lies between Fichier and FichierAccuse in the enum go to
            // GestionFichiers; all others are queued for the assertions.
            var recus = new BlockingCollection<byte[]>();
            s.Recu += m => { if ((Msg)m[0] >= Msg.Fichier && (Msg)m[0] <= Msg.FichierAccuse) fichiers.Traiter(m); else recus.Add(m); };
            s.Demarrer();
            // Waiting for Finie as well keeps a refused session from hanging the test; s.Texte
            // then explains the failure.
            Attendre.Que(() => s.Etat == EtatTech.Active || s.Etat == EtatTech.Finie);
            Assert.True(s.Etat == EtatTech.Active, s.Texte);
            // Single also checks that the workstation holds exactly one session.
            Assert.Equal(poste.Sessions.Single().Verification, s.Verification);

            // The first non-file message, due within 10 s, must be the agent's screen message.
            Assert.True(recus.TryTake(out var ecran, 10000));
            Assert.Equal(Msg.Ecran, (Msg)ecran[0]);
            s.Envoyer(new Ecrivain(Msg.SourisPos, 4).U16(100).U16(200).Fin());
            Attendre.Que(() => agent.Entrees.Any(m => (Msg)m[0] == Msg.SourisPos));
            // Lancer agit sur le bureau de l'utilisateur : la commande passe à l'agent.
            s.Commande("lancer", "taches");
            Attendre.Que(() => agent.Entrees.Any(m => (Msg)m[0] == Msg.Commande && new Lecteur(m, 1).Json().Texte("quoi", "") == "taches"));
            poste.EnvoyerChat(poste.Sessions[0].Id, "bonjour");
            Attendre.Que(() => recus.Any(m => (Msg)m[0] == Msg.Chat && new Lecteur(m, 1).Json().Texte("texte", "") == "bonjour"));

            // Un fichier part vers le poste, puis revient par le dossier distant.
            var local = Path.Combine(relais.Dossier, "local");
            var distant = Path.Combine(relais.Dossier, "distant");
            Directory.CreateDirectory(local);
            Directory.CreateDirectory(distant);
            // Seed 3 makes the 300000 bytes the same on every run.
            var contenu = new byte[300000];
            new Random(3).NextBytes(contenu);
            File.WriteAllBytes(Path.Combine(local, "a.bin"), contenu);
            var termines = new BlockingCollection<Transferts.Transfert>();
            fichiers.Termine += termines.Add;
            fichiers.Envoyer(new[] { Path.Combine(local, "a.bin") }, distant);
            Assert.True(termines.TryTake(out var envoi, 30000));
            Assert.Null(envoi.Erreur);
            Assert.Equal(contenu, File.ReadAllBytes(Path.Combine(distant, "a.bin")));
            var retour = Path.Combine(relais.Dossier, "retour");
            // The copy lands under retour/distant, so the remote folder's name is kept.
            fichiers.Recuperer(distant, "distant", true, 0, retour);
            Assert.True(termines.TryTake(out var reception, 30000));
            Assert.Null(reception.Erreur);
            Assert.Equal(contenu, File.ReadAllBytes(Path.Combine(retour, "distant", "a.bin")));

            s.Terminer();
            Attendre.Que(() => poste.Sessions.Count == 0);
            // Done once every session in the relay's history has a positive fin; .Result blocks
            // inside the condition.
            Attendre.Que(() => tech.Demander(new Json { ["t"] = "rpc", ["m"] = "historique" }).Result.Liste("sessions").All(h => h.Nombre("fin", 0) > 0));
        }
    }

    /// <summary>
    /// Returns the session either opened or ended; the caller disposes it.
    /// </summary>
    static SessionTech Essayer(ClientRelais tech, PosteCore poste, string code)
    {
        var s = new SessionTech(tech, poste.Numero, null, "code", code);
        s.Demarrer();
        Attendre.Que(() => s.Etat == EtatTech.Finie || s.Etat == EtatTech.Active);
        return s;
    }

    [Fact]
    public async Task UnMauvaisCodeEstRefuseEtLeCinquiemeBloqueLeCodeQuiChange()
    {
        using (var poste = Poste(new AgentEssai()))
        using (var tech = await Connecte("second"))
        {
            var premier = poste.Code;
            // Any code differing from the real one works; "111111" only covers a real code of
            // "000000".
            string faux = premier == "000000" ? "111111" : "000000";
            // Four wrong tries are refused without renewing the code or opening a session.
            for (int i = 0; i < 4; i++) using (var s = Essayer(tech, poste, faux)) Assert.True(s.CodeRefuse);
            Assert.Equal(premier, poste.Code);
            Assert.Empty(poste.Sessions);
            // The fifth wrong try makes the workstation show a new code.
            using (Essayer(tech, poste, faux)) Attendre.Que(() => poste.Code != premier);
            // Even the new, correct code is then refused with a two-minute wait.
            using (var s = Essayer(tech, poste, poste.Code))
                Assert.Equal("Trop de mauvais codes. Le poste en a affiché un nouveau, réessayez dans deux minutes.", s.Texte);
        }
    }

    [Fact]
    public async Task UnQuatriemeTechnicienEstRefuse()
    {
        using (var poste = Poste(new AgentEssai()))
        using (var tech = await Connecte("sixieme"))
        {
            // Three sessions on one workstation are all accepted.
            var ouvertes = Enumerable.Range(0, 3).Select(_ => Essayer(tech, poste, poste.Code)).ToList();
            Assert.All(ouvertes, s => Assert.Equal(EtatTech.Active, s.Etat));
            using (var s = Essayer(tech, poste, poste.Code))
                Assert.Equal("Trois personnes sont déjà connectées à ce poste.", s.Texte);
            // Disposed explicitly because the list is not in a using.
            ouvertes.ForEach(s => s.Dispose());
        }
    }

    [Theory]
    [InlineData("redemarrer")]
    [InlineData("maj")]
    public async Task UnRedemarrageGardeLaSessionQueLeProgrammeSuivantReprend(string commande)
    {
        // A fixed identity path lets the second PosteCore come back as the same workstation.
        var identite = Path.Combine(relais.Dossier, Guid.NewGuid().ToString("N"));
        var poste = Poste(new AgentEssai(), identite);
        // The update request is replaced so that it only calls Couper("maj") on each session
        // through PourChaque, with no download.
        poste.DemanderMiseAJour = _ => poste.PourChaque(p => p.Couper("maj"));
        using (var tech = await Connecte("septieme" + commande))
        using (var s = Essayer(tech, poste, poste.Code))
        using (var sansAccord = new SessionTech(tech, poste.Numero, null, "accord", null))
        {
            // Une demande que la personne n'a pas acceptée ne reçoit pas la reprise.
            sansAccord.Demarrer();
            Attendre.Que(() => sansAccord.Etat == EtatTech.Attente);
            s.Commande(commande);
            Attendre.Que(() => s.Etat == EtatTech.Reprise);
            // Tant que l'ancien programme tourne, la reprise patiente.
            await Task.Delay(2500);
            Assert.Equal(EtatTech.Reprise, s.Etat);
            // Disposed by hand here, not by a using, because the next instance needs its identity.
            poste.Dispose();
            using (var suivant = Poste(new AgentEssai(), identite))
            {
                // Up to 60 s for the next program to take the session back; Single shows the
                // unaccepted request was not carried over.
                Attendre.Que(() => s.Etat == EtatTech.Active || s.Etat == EtatTech.Finie, 60000);
                Assert.True(s.Etat == EtatTech.Active, s.Texte);
                Assert.Single(suivant.Sessions);
            }
        }
    }

    [Fact]
    public async Task UnAppelSansCompteOuVersUnNumeroInconnuEstRefuse()
    {
        using (var tech = Technicien())
        {
            // Before any sign-in, a call is refused with motif "compte".
            Assert.Equal("compte", (await tech.Demander(new Json { ["t"] = "appel", ["cible"] = "123456789" })).Texte("motif", ""));
            // Makes sure the first account exists before signing in with it.
            await Premier();
            await tech.Identifier(new Json { ["t"] = "connexion", ["identifiant"] = "premier", ["mdp"] = "motdepasse-long" });
            // A two-digit target fails with "numero"; a nine-digit number with no workstation
            // behind it fails with "inconnu".
            Assert.Equal("numero", (await tech.Demander(new Json { ["t"] = "appel", ["cible"] = "12" })).Texte("motif", ""));
            Assert.Equal("inconnu", (await tech.Demander(new Json { ["t"] = "appel", ["cible"] = "000000001" })).Texte("motif", ""));
        }
    }

    [Fact]
    public async Task UnCompteCreeSeConnecteEtUnMauvaisMotDePasseEstRefuse()
    {
        using (var tech = await Connecte("troisieme"))
        {
            // A workstation saved by one account is then listed with its name by the same account.
            Assert.True((await tech.Demander(new Json { ["t"] = "rpc", ["m"] = "poste.enregistrer", ["id"] = "123456789", ["nom"] = "Bureau" })).Vrai("ok"));
            var postes = await tech.Demander(new Json { ["t"] = "rpc", ["m"] = "postes" });
            Assert.Equal("Bureau", postes.Liste("postes").Single().Texte("nom", ""));
            // A wrong current password leaves the password unchanged.
            Assert.False((await tech.Demander(new Json { ["t"] = "rpc", ["m"] = "mdp", ["ancien"] = "faux", ["nouveau"] = "nouveau-mot-de-passe" })).Vrai("ok"));
            Assert.True((await tech.Demander(new Json { ["t"] = "rpc", ["m"] = "deconnexion" })).Vrai("ok"));
        }
        using (var c = Technicien())
        {
            var bon = await c.Identifier(new Json { ["t"] = "connexion", ["identifiant"] = "troisieme", ["mdp"] = "motdepasse-long" });
            Assert.Equal("tech.ok", bon.Texte("t", ""));
            Assert.NotEqual("", bon.Texte("jeton", ""));
            var faux = await c.Identifier(new Json { ["t"] = "connexion", ["identifiant"] = "troisieme", ["mdp"] = "mauvais-mot" });
            Assert.Equal("identifiants", faux.Texte("motif", ""));
            // Invitation codes read as the account form shows them, and match whatever their case.
            var code = await Invitation();
            // Three groups of four upper-case hex digits separated by dashes.
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", code);
            var pris = await c.Identifier(new Json { ["t"] = "creer", ["invitation"] = code.ToLowerInvariant(), ["identifiant"] = "troisieme", ["nom"] = "x", ["mdp"] = "motdepasse-long" });
            // The lowercased code passes the invitation check, so the reply names the taken
            // identifier, "pris".
            Assert.Equal("pris", pris.Texte("motif", ""));
            var invitation = await c.Identifier(new Json { ["t"] = "creer", ["invitation"] = "inconnue", ["identifiant"] = "quatrieme", ["nom"] = "x", ["mdp"] = "motdepasse-long" });
            Assert.Equal("invitation", invitation.Texte("motif", ""));

            // A new password signs the account's other devices out, not the one that changed it.
            using (var autre = Technicien())
            {
                // A second device signs in to the same account and keeps its token.
                var jeton = (await autre.Identifier(new Json { ["t"] = "connexion", ["identifiant"] = "troisieme", ["mdp"] = "motdepasse-long" })).Texte("jeton", "");
                Assert.True((await c.Demander(new Json { ["t"] = "rpc", ["m"] = "mdp", ["ancien"] = "motdepasse-long", ["nouveau"] = "nouveau-mot-de-passe" })).Vrai("ok"));
                // After c changes the password, autre's token gets tech.non while c's own token
                // from bon still gets tech.ok.
                Assert.Equal("tech.non", (await autre.Identifier(new Json { ["t"] = "tech", ["jeton"] = jeton })).Texte("t", ""));
                Assert.Equal("tech.ok", (await autre.Identifier(new Json { ["t"] = "tech", ["jeton"] = bon.Texte("jeton", "") })).Texte("t", ""));
            }
        }
    }

    [Fact]
    public async Task UneMiseAJourPlusRecenteEstTrouveeEtTelechargee()
    {
        var programme = new byte[5000];
        new Random(5).NextBytes(programme);
        // Seed 5 fixes the 5000 bytes that the download must reproduce.
        File.WriteAllBytes(Path.Combine(relais.Maj, "Onyx-9.9.9.exe"), programme);
        // Version 9.9.9 is announced with the exact size of the file written above.
        File.WriteAllText(Path.Combine(relais.Maj, "maj.json"), "{\"version\":\"9.9.9\",\"taille\":5000,\"fichier\":\"Onyx-9.9.9.exe\",\"nouveautes\":[\"Plus rapide\"]}");
        var m = await MiseAJour.Chercher();
        Assert.True(m.PlusRecente);
        Assert.Equal("Plus rapide", m.Nouveautes.Single());
        var f = await MiseAJour.Telecharger(m, Path.Combine(relais.Dossier, "telechargement"));
        Assert.Equal(programme, File.ReadAllBytes(f));

        // A declared size of 4000 against a 5000-byte file makes Telecharger throw
        // InvalidDataException.
        m.Taille = 4000;
        await Assert.ThrowsAsync<InvalidDataException>(() => MiseAJour.Telecharger(m, Path.Combine(relais.Dossier, "telechargement")));
        // Announcing the running version means Chercher no longer reports a newer one; this
        // maj.json stays in the shared folder.
        File.WriteAllText(Path.Combine(relais.Maj, "maj.json"), "{\"version\":\"" + Config.VersionTexte + "\",\"taille\":5000,\"fichier\":\"Onyx-9.9.9.exe\"}");
        Assert.False((await MiseAJour.Chercher()).PlusRecente);
    }
}
