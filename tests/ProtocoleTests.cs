/*
 * Exercises the protocol layers in isolation. The SRP exchange runs between the two ends of a
 * TuyauMemoire pair, with the post's verifier supplied by a lambda, and it must end in matching
 * keys or in a refusal on both sides. Other tests cover the group's check of public values, a
 * round trip through two Canal ends, and the Scelleur's refusal of altered, reordered, replayed or
 * foreign packets. They also cover the tile codec on every kind of tile and on bad input, and the
 * Json and Lecteur parsers on malformed or short data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Onyx;
using Xunit;

public class ProtocoleTests
{
    [Fact]
    public async Task EchangeSrpAvecLeBonCodeDonneLesMemesCles()
    {
        var (t, p) = TuyauMemoire.Paire();
        var v = Verificateur.Creer("123456");
        // The post side is started first and awaited only after the technician side, since each
        // end waits on the other's messages; the lambda ignores the genre it is given and hands
        // back the one verifier.
        var poste = Echange.CotePoste(p, "s1", g => v);
        var cles = await Echange.CoteTechnicien(t, "s1", "code", "123456");
        var (clesPoste, genre) = await poste;
        Assert.Equal("code", genre);
        Assert.Equal(cles.VersPoste, clesPoste.VersPoste);
        Assert.Equal(cles.VersTechnicien, clesPoste.VersTechnicien);
        Assert.Equal(cles.Verification, clesPoste.Verification);
        // Each direction has its own key, so the two keys must differ.
        Assert.NotEqual(cles.VersPoste, cles.VersTechnicien);
    }

    [Fact]
    public async Task EchangeSrpAvecUnMauvaisCodeEstRefuseDesDeuxCotes()
    {
        var (t, p) = TuyauMemoire.Paire();
        var v = Verificateur.Creer("123456");
        var poste = Echange.CotePoste(p, "s1", g => v);
        var refus = await Assert.ThrowsAsync<RefusException>(() => Echange.CoteTechnicien(t, "s1", "code", "654321"));
        Assert.Equal("code", refus.Motif);
        // A wrong code must fail on the post's end as well, so that its task ends instead of
        // waiting.
        await Assert.ThrowsAsync<RefusException>(() => poste);
    }

    [Fact]
    public async Task EchangeRefuseUneAutreVersion()
    {
        var (t, p) = TuyauMemoire.Paire();
        // The verifier lambda throws, so a refusal with motif "version" shows that the version is
        // checked before any verifier is asked for.
        var poste = Echange.CotePoste(p, "s1", g => throw new InvalidOperationException());
        await t.Envoyer(new Json { ["v"] = "onyx-0", ["genre"] = "code", ["engagement"] = "" }.Octets());
        Assert.Equal("version", (await Assert.ThrowsAsync<RefusException>(() => poste)).Motif);
        // The refusal is also sent back over the pipe, as an object whose refus field names the
        // same motif.
        var r = await t.Recevoir();
        Assert.Equal("version", Json.Lire(r, 0, r.Length).Texte("refus", ""));
    }

    [Fact]
    public void UneValeurPubliqueNulleOuHorsDuGroupeEstRefusee()
    {
        Assert.False(Srp.Standard.Valide(0));
        // 256 bytes of 0xFF make the largest 2048-bit value, which is expected to fall outside the
        // group, and zero is refused too; a verifier computed by the group itself must pass.
        var trop = new byte[256];
        for (int i = 0; i < trop.Length; i++) trop[i] = 0xFF;
        Assert.False(Srp.Standard.Valide(Srp.DepuisOctets(trop)));
        Assert.True(Srp.Standard.Valide(Srp.Standard.Verificateur(12345)));
    }

    [Fact]
    public async Task CanalScelleFaitLAllerRetourDUnMessage()
    {
        var (a, b) = TuyauMemoire.Paire();
        byte[] k1 = Crypto.Hasard(32), k2 = Crypto.Hasard(32);
        // The two keys are given in opposite order at the two ends, so each end's first key is the
        // other end's second.
        using (var tech = new Canal(a, k1, k2))
        using (var poste = new Canal(b, k2, k1))
        {
            var recu = new TaskCompletionSource<byte[]>();
            poste.Recu += m => recu.TrySetResult(m);
            tech.Demarrer(); poste.Demarrer();
            var message = Ecrivain.Json(Msg.Chat, new Json { ["texte"] = "bonjour" });
            tech.Envoyer(message);
            Assert.Equal(message, await recu.Task);
        }
    }

    [Fact]
    public void LeScelleurRefuseUnPaquetAltereOuRejoue()
    {
        var k = Crypto.Hasard(32);
        var envoi = new Scelleur(k);
        var p1 = envoi.Sceller(new byte[] { 1, 2, 3 }, 0, 3);
        var p2 = envoi.Sceller(new byte[] { 4 }, 0, 1);
        var reception = new Scelleur(k);
        var altere = (byte[])p1.Clone();
        // Flipping a single bit must make authentication fail.
        altere[30] ^= 1;
        Assert.Throws<CryptographicException>(() => reception.Ouvrir(altere, altere.Length));
        // p2 is refused while p1 is still due, and since neither failure moved the receiver on, p1
        // still opens next. Opening p1 a second time is then refused as a replay, and a receiver
        // with another key refuses it outright.
        Assert.Throws<CryptographicException>(() => reception.Ouvrir(p2, p2.Length));
        Assert.Equal(new byte[] { 1, 2, 3 }, reception.Ouvrir(p1, p1.Length));
        Assert.Throws<CryptographicException>(() => reception.Ouvrir(p1, p1.Length));
        Assert.Throws<CryptographicException>(() => new Scelleur(Crypto.Hasard(32)).Ouvrir(p1, p1.Length));
    }

    [Fact]
    public unsafe void CodecTuilesRestitueChaqueGenreDeCarreau()
    {
        // 150 × 70 : des carreaux entiers et des bords ; une couleur, une petite palette, une grande, et du bruit.
        var g = new Grille(150, 70);
        var image = new byte[g.L * g.H * 4];
        var hasard = new Random(7);
        for (int y = 0; y < g.H; y++)
            for (int x = 0; x < g.L; x++)
            {
                int o = (y * g.L + x) * 4;
                // The decoded pixels use a row stride of 256 bytes, which is 64 pixels of four
                // bytes, and the colour regions split at x 64 and 128 and at y 64 to match; 150
                // and 70 are not multiples of 64.
                uint c = x < 64 && y < 64 ? 0x123456u : x < 128 && y < 64 ? (uint)((x + y) % 3) * 0x404040u : y < 64 ? (uint)(x * 13 + y * 7) % 200u * 0x010203u : (uint)hasard.Next();
                image[o] = (byte)c; image[o + 1] = (byte)(c >> 8); image[o + 2] = (byte)(c >> 16); image[o + 3] = 0xFF;
            }
        var tuiles = new List<int>();
        for (int i = 0; i < g.N; i++) tuiles.Add(i);
        byte[] message;
        fixed (byte* p = image) message = CodecTuiles.Message(42, CodecTuiles.Encoder(p, g, tuiles));
        int poses = 0;
        // Every tile index from 0 to g.N − 1 was encoded, so the callback must run g.N times, and
        // each tile's pixels must match the source rectangle that g.Rect gives.
        CodecTuiles.Decoder(message, g, out uint numero, (i, pixels) =>
        {
            poses++;
            g.Rect(i, out int x, out int y, out int l, out int h);
            for (int r = 0; r < h; r++)
                for (int c = 0; c < l * 4; c++)
                    Assert.Equal(image[((y + r) * g.L + x) * 4 + c], pixels[r * 256 + c]);
        });
        Assert.Equal(42u, numero);
        Assert.Equal(g.N, poses);
    }

    [Fact]
    public unsafe void CodecTuilesRefuseUnCarreauHorsDeLEcranOuTronque()
    {
        var g = new Grille(64, 64);
        var image = new byte[64 * 64 * 4];
        byte[] message;
        fixed (byte* p = image) message = CodecTuiles.Message(1, CodecTuiles.Encoder(p, g, new List<int> { 0 }));
        var hors = (byte[])message.Clone();
        hors[9] = 1;   // le numéro du premier carreau, alors que la grille n'en a qu'un
        Assert.Throws<InvalidDataException>(() => CodecTuiles.Decoder(hors, g, out _, (i, px) => { }));
        // Cutting three bytes off the end truncates the message; any exception type is accepted
        // here, unlike the exact InvalidDataException required for the bad tile index.
        Array.Resize(ref message, message.Length - 3);
        Assert.ThrowsAny<Exception>(() => CodecTuiles.Decoder(message, g, out _, (i, px) => { }));
    }

    [Fact]
    public void JsonFaitLAllerRetourEtRefuseLeMalForme()
    {
        // The string mixes a quote, a backslash, a newline and a non-ASCII letter, to check
        // escaping in both directions.
        var j = new Json { ["t"] = "a\"b\\c\né", ["n"] = 1.5, ["oui"] = true, ["l"] = new List<Json> { new Json { ["x"] = 2d } } };
        var o = j.Octets();
        var r = Json.Lire(o, 0, o.Length);
        Assert.Equal("a\"b\\c\né", r.Texte("t", ""));
        Assert.Equal(1.5, r.Nombre("n", 0));
        Assert.True(r.Vrai("oui"));
        Assert.Equal(2, r.Liste("l")[0].Entier("x", 0));
        Assert.Equal("d", r.Texte("absent", "d"));
        // "[1]" is valid JSON but not an object, so Lire must give null for anything but a
        // top-level object; the character count serves as the byte length because every input is
        // ASCII.
        foreach (var faux in new[] { "{", "[1]", "{\"a\":}", "{\"a\":1}x", "" })
            Assert.Null(Json.Lire(System.Text.Encoding.UTF8.GetBytes(faux), 0, faux.Length));
    }

    [Fact]
    public void LecteurRefuseUnMessageTronque()
    {
        // Only one byte and one 16-bit value are written, so the second U16 reads past the end and
        // must throw.
        var m = new Ecrivain(Msg.Ecran, 1).U8(1).U16(1920).Fin();
        var l = new Lecteur(m, 1);
        Assert.Equal(1, l.U8());
        Assert.Equal(1920, l.U16());
        Assert.Throws<InvalidDataException>(() => l.U16());
    }
}
