/*
 * Stand-in for the Onyx relay server, which cannot be had: a small working replacement on
 * loopback. /ws registers workstations (number kept per secret), forwards calls, keeps technician
 * accounts, invitations (in upper case), saved machines and history in donnees/relais.json, and
 * answers rpc calls; /s?k=… pairs the two ends that give the same key, says {"t":"pret"} to both,
 * forwards their messages and stamps the call's end in the history when they close; /maj serves
 * the update described by maj/maj.json and its file.
 * Start: dotnet run --project stubs/Relais -- --port 8765 [--invitation CODE] [--donnees DIR] [--maj DIR]
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Command-line arguments are read as --name value pairs, and one Relais object holds the whole
// JSON store in memory, changes it under a lock on that object and rewrites relais.json after
// changes. On /ws, each JSON message received goes through Traiter; a reply, when there is one,
// gets the request's "n" copied in and goes back through the link's semaphore, which keeps replies
// and presence notices from being sent at the same time on one socket. On /s, the first end to
// give a key waits up to 30 seconds in attente for the second. Once the two are paired, each
// handler copies the other end's messages onto its own socket, so the two handlers together carry
// both directions. When a /ws link drops, it stops being a technician, and its workstation number
// is freed only if it still points to that link; technicians who saved that number are then told
// it is offline.
var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Option(string nom, string defaut) => options.TryGetValue(nom, out var v) ? v : defaut;

var relais = new Relais(Path.GetFullPath(Option("donnees", "donnees")));
if (options.TryGetValue("invitation", out var invitation)) relais.Inviter(invitation);
var majDossier = Path.GetFullPath(Option("maj", "maj"));

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + Option("port", "8765"));
var app = builder.Build();
app.UseWebSockets();

app.Map("/ws", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    await relais.Lien(await c.WebSockets.AcceptWebSocketAsync());
});

var attente = new ConcurrentDictionary<string, (WebSocket Ws, TaskCompletionSource<WebSocket> Autre)>();
app.Map("/s", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    var cle = c.Request.Query["k"].ToString();
    var ws = await c.WebSockets.AcceptWebSocketAsync();
    WebSocket autre;
    var moi = new TaskCompletionSource<WebSocket>();
    (WebSocket Ws, TaskCompletionSource<WebSocket> Autre) premier = default;
    lock (attente) if (!attente.TryRemove(cle, out premier)) attente[cle] = (ws, moi);
    if (premier.Ws != null) { premier.Autre.SetResult(ws); autre = premier.Ws; }
    else
    {
        var fini = await Task.WhenAny(moi.Task, Task.Delay(30000));
        if (fini != moi.Task) { attente.TryRemove(cle, out _); ws.Abort(); relais.Finir(cle); return; }
        autre = moi.Task.Result;
    }
    await Relais.Dire(ws, new JsonObject { ["t"] = "pret" });
    await Relais.Copier(autre, ws);
    relais.Finir(cle);
});

app.MapGet("/maj", () =>
{
    var f = Path.Combine(majDossier, "maj.json");
    return File.Exists(f) ? Results.Text(File.ReadAllText(f), "application/json") : Results.NotFound();
});
app.MapGet("/maj/{fichier}", (string fichier) =>
{
    var f = Path.Combine(majDossier, Path.GetFileName(fichier));
    return File.Exists(f) ? Results.File(f, "application/octet-stream") : Results.NotFound();
});

Console.WriteLine("Relais Onyx (remplaçant) sur http://127.0.0.1:" + Option("port", "8765"));
app.Run();

sealed class Lien
{
    public WebSocket Ws;
    public readonly SemaphoreSlim Envoi = new(1);
    public long Numero;
    public string Machine = "", Compte, Jeton;
}

sealed class Relais
{
    readonly string fichier;
    readonly JsonObject donnees;
    readonly ConcurrentDictionary<long, Lien> postes = new();
    readonly ConcurrentDictionary<Lien, bool> techniciens = new();
    /// <summary>The history entry of each call whose pipe is still open, by pipe key.</summary>
    readonly ConcurrentDictionary<string, JsonObject> ouvertes = new();

    public Relais(string dossier)
    {
        Directory.CreateDirectory(dossier);
        fichier = Path.Combine(dossier, "relais.json");
        donnees = File.Exists(fichier) ? JsonNode.Parse(File.ReadAllText(fichier)).AsObject() : new JsonObject();
        foreach (var k in new[] { "postes", "comptes", "jetons", "invitations", "carnets", "historique" })
            donnees[k] ??= new JsonObject();
    }

    JsonObject Table(string nom) => donnees[nom].AsObject();
    void Sauver() { lock (donnees) File.WriteAllText(fichier, donnees.ToJsonString()); }

    /// <summary>Invitation codes are kept in upper case, as the account form types them.</summary>
    public void Inviter(string code) { lock (donnees) Table("invitations")[code.ToUpperInvariant()] = true; Sauver(); }

    /// <summary>Stamps the end of the call whose pipe closed.</summary>
    public void Finir(string cle)
    {
        if (!ouvertes.TryRemove(cle, out var e)) return;
        lock (donnees) e["fin"] = Maintenant();
        Sauver();
    }

    public static async Task Dire(WebSocket ws, JsonObject j)
    {
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(j.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { }
    }

    static async Task Dire(Lien l, JsonObject j)
    {
        await l.Envoi.WaitAsync();
        try { await Dire(l.Ws, j); } finally { l.Envoi.Release(); }
    }

    /// <summary>Forwards every message from one end of a pair to the other until either closes.</summary>
    public static async Task Copier(WebSocket de, WebSocket vers)
    {
        var tampon = new byte[1 << 16];
        try
        {
            while (true)
            {
                var r = await de.ReceiveAsync(tampon, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                await vers.SendAsync(new ArraySegment<byte>(tampon, 0, r.Count), r.MessageType, r.EndOfMessage, CancellationToken.None);
            }
        }
        catch (Exception) { }
        // A graceful close lets the last forwarded message reach the other end before it ends.
        try { await vers.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (Exception) { vers.Abort(); }
    }

    static async Task<JsonObject> Recevoir(WebSocket ws)
    {
        var tampon = new byte[1 << 16];
        using var m = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(tampon, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            m.Write(tampon, 0, r.Count);
            if (r.EndOfMessage) break;
        }
        try { return JsonNode.Parse(m.ToArray()) as JsonObject; } catch (Exception) { return new JsonObject(); }
    }

    public async Task Lien(WebSocket ws)
    {
        var l = new Lien { Ws = ws };
        try
        {
            JsonObject j;
            while ((j = await Recevoir(ws)) != null)
            {
                var reponse = Traiter(l, j);
                if (reponse == null) continue;
                if (j["n"] != null) reponse["n"] = j["n"].GetValue<double>();
                await Dire(l, reponse);
            }
        }
        catch (Exception) { }
        techniciens.TryRemove(l, out _);
        if (l.Numero != 0 && postes.TryRemove(new KeyValuePair<long, Lien>(l.Numero, l))) Presence(l.Numero, false);
    }

    static string Texte(JsonObject j, string cle) => j[cle] is JsonValue v && v.TryGetValue(out string s) ? s : "";
    static string Hasard(int octets) => Convert.ToHexString(RandomNumberGenerator.GetBytes(octets)).ToLowerInvariant();
    static string Empreinte(string mdp, string sel) => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(mdp, Convert.FromBase64String(sel), 100000, HashAlgorithmName.SHA256, 32));
    static double Maintenant() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static JsonObject Non(string t, string motif) => new() { ["t"] = t, ["motif"] = motif };

    JsonObject Traiter(Lien l, JsonObject j)
    {
        lock (donnees)
            switch (Texte(j, "t"))
            {
                case "battement": return new JsonObject { ["t"] = "battement" };
                case "poste": return Poste(l, j);
                case "tech": l.Jeton = Texte(j, "jeton"); return Entrer(l, Table("jetons")[l.Jeton]?.GetValue<string>(), null);
                case "connexion":
                    var c = Table("comptes")[Texte(j, "identifiant").ToLowerInvariant()]?.AsObject();
                    if (c == null || Empreinte(Texte(j, "mdp"), Texte(c, "sel")) != Texte(c, "empreinte")) return Non("tech.non", "identifiants");
                    return Entrer(l, Texte(j, "identifiant").ToLowerInvariant(), Nouveau(Texte(j, "identifiant").ToLowerInvariant()));
                case "creer": return Creer(l, j);
                case "appel": return Appel(l, j);
                case "rpc": return l.Compte == null ? Non("rpc", "compte") : Rpc(l, j);
                default: return null;
            }
    }

    JsonObject Poste(Lien l, JsonObject j)
    {
        var secret = Texte(j, "secret");
        if (secret.Length < 40) return null;
        var connu = Table("postes")[secret]?.AsObject();
        if (connu == null)
        {
            long n;
            do n = 100000000 + RandomNumberGenerator.GetInt32(900000000); while (Table("postes").Any(p => p.Value["numero"].GetValue<long>() == n));
            Table("postes")[secret] = connu = new JsonObject { ["numero"] = n };
        }
        connu["machine"] = Texte(j, "machine");
        connu["permanent"] = j["permanent"] is JsonValue p && p.TryGetValue(out bool b) && b;
        connu["vu"] = Maintenant();
        Sauver();
        l.Numero = connu["numero"].GetValue<long>();
        l.Machine = Texte(j, "machine");
        postes[l.Numero] = l;
        Presence(l.Numero, true);
        return new JsonObject { ["t"] = "numero", ["numero"] = l.Numero };
    }

    void Presence(long numero, bool enLigne)
    {
        foreach (var t in techniciens.Keys)
            if (Table("carnets")[t.Compte]?.AsObject().ContainsKey(numero.ToString()) == true)
                _ = Dire(t, new JsonObject { ["t"] = "presence", ["id"] = numero, ["enLigne"] = enLigne });
    }

    string Nouveau(string compte) { var jeton = Hasard(32); Table("jetons")[jeton] = compte; Sauver(); return jeton; }

    JsonObject Entrer(Lien l, string identifiant, string jeton)
    {
        var c = identifiant == null ? null : Table("comptes")[identifiant]?.AsObject();
        if (c == null) return new JsonObject { ["t"] = "tech.non" };
        l.Compte = identifiant;
        techniciens[l] = true;
        var r = new JsonObject { ["t"] = "tech.ok", ["compte"] = new JsonObject { ["identifiant"] = identifiant, ["nom"] = Texte(c, "nom"), ["admin"] = c["admin"]?.GetValue<bool>() ?? false } };
        if (jeton != null) r["jeton"] = l.Jeton = jeton;
        return r;
    }

    JsonObject Creer(Lien l, JsonObject j)
    {
        var id = Texte(j, "identifiant").ToLowerInvariant();
        var invitation = Texte(j, "invitation").ToUpperInvariant();
        if (Table("invitations")[invitation] == null) return Non("tech.non", "invitation");
        if (!Regex.IsMatch(id, "^[a-z0-9]{3,40}$")) return Non("tech.non", "identifiant");
        if (Texte(j, "mdp").Length < 10) return Non("tech.non", "mdp");
        if (Table("comptes").ContainsKey(id)) return Non("tech.non", "pris");
        Table("invitations").Remove(invitation);
        var sel = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        Table("comptes")[id] = new JsonObject { ["nom"] = Texte(j, "nom"), ["sel"] = sel, ["empreinte"] = Empreinte(Texte(j, "mdp"), sel), ["admin"] = Table("comptes").Count == 0 };
        return Entrer(l, id, Nouveau(id));
    }

    JsonObject Appel(Lien l, JsonObject j)
    {
        if (l.Compte == null) return Non("appel.non", "compte");
        var cible = Texte(j, "cible");
        if (!Regex.IsMatch(cible, "^[0-9]{9}$")) return Non("appel.non", "numero");
        long n = long.Parse(cible);
        if (!Table("postes").Any(p => p.Value["numero"].GetValue<long>() == n)) return Non("appel.non", "inconnu");
        if (!postes.TryGetValue(n, out var poste)) return Non("appel.non", "absent");
        string cle = Hasard(24), session = Hasard(16);
        var nom = Texte(Table("comptes")[l.Compte].AsObject(), "nom");
        _ = Dire(poste, new JsonObject { ["t"] = "appel", ["cle"] = cle, ["session"] = session, ["technicien"] = nom });
        var historique = (Table("historique")[l.Compte] ??= new JsonArray()).AsArray();
        var entree = new JsonObject { ["id"] = n, ["nom"] = poste.Machine, ["debut"] = Maintenant() };
        historique.Add(entree);
        ouvertes[cle] = entree;
        Sauver();
        return new JsonObject { ["t"] = "appel.ok", ["cle"] = cle, ["session"] = session, ["machine"] = poste.Machine };
    }

    /// <summary>Every token of the account but the one kept stops signing in.</summary>
    void Revoquer(string compte, string garde)
    {
        foreach (var k in Table("jetons").Where(p => p.Value.GetValue<string>() == compte && p.Key != garde).Select(p => p.Key).ToList()) Table("jetons").Remove(k);
    }

    JsonObject Rpc(Lien l, JsonObject j)
    {
        var compte = Table("comptes")[l.Compte].AsObject();
        var carnet = (Table("carnets")[l.Compte] ??= new JsonObject()).AsObject();
        var ok = new JsonObject { ["t"] = "rpc", ["ok"] = true };
        switch (Texte(j, "m"))
        {
            case "postes":
                ok["postes"] = new JsonArray(carnet.Select(p =>
                {
                    long n = long.Parse(p.Key);
                    var connu = Table("postes").Select(x => x.Value.AsObject()).FirstOrDefault(x => x["numero"].GetValue<long>() == n);
                    var e = p.Value.DeepClone().AsObject();
                    e["id"] = n;
                    e["machine"] = connu?["machine"]?.GetValue<string>() ?? "";
                    e["permanent"] = connu?["permanent"]?.GetValue<bool>() ?? false;
                    e["vu"] = connu?["vu"]?.GetValue<double>() ?? 0;
                    e["enLigne"] = postes.ContainsKey(n);
                    return (JsonNode)e;
                }).ToArray());
                return ok;
            case "poste.enregistrer":
                var id = Texte(j, "id").Replace(" ", "");
                if (!Regex.IsMatch(id, "^[0-9]{9}$") || Texte(j, "nom").Trim() == "") return Non("rpc", "champs");
                if (carnet.Count >= 2000 && !carnet.ContainsKey(id)) return Non("rpc", "plein");
                carnet[id] = new JsonObject { ["nom"] = Texte(j, "nom"), ["groupe"] = Texte(j, "groupe"), ["note"] = Texte(j, "note") };
                break;
            case "poste.retirer":
                carnet.Remove(((long)(j["id"]?.GetValue<double>() ?? 0)).ToString());
                break;
            case "historique":
                ok["sessions"] = (Table("historique")[l.Compte] ?? new JsonArray()).DeepClone();
                return ok;
            case "mdp":
                if (Empreinte(Texte(j, "ancien"), Texte(compte, "sel")) != Texte(compte, "empreinte")) return Non("rpc", "identifiants");
                if (Texte(j, "nouveau").Length < 10) return Non("rpc", "mdp");
                compte["empreinte"] = Empreinte(Texte(j, "nouveau"), Texte(compte, "sel"));
                Revoquer(l.Compte, l.Jeton);
                break;
            case "inviter":
                var code = string.Join("-", Hasard(6).ToUpperInvariant().Chunk(4).Select(c => new string(c)));
                Table("invitations")[code] = true;
                ok["code"] = code;
                break;
            case "deconnexion":
                Revoquer(l.Compte, null);
                techniciens.TryRemove(l, out _);
                l.Compte = null;
                break;
            default: return Non("rpc", "inconnu");
        }
        Sauver();
        return ok;
    }
}
