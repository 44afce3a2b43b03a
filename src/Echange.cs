/*
 * Authenticates the technician to a workstation session with SRP over an ITuyau and turns the
 * shared secret into session keys. CoteTechnicien and CotePoste must run against each other on the
 * same pipe: each send on one side meets an Attendre on the other, in the fixed order commitment,
 * then salt/rounds/B, then A with its proof, then the station's proof. Both sides build the same
 * transcript hash, which feeds the HMAC proofs and the key derivation in Deriver. A refusal, a
 * timeout or a malformed message ends the exchange with an exception instead of a partial result.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Onyx
{
    // Échange avec mot de passe
    //
    // Le poste expose une SESSION et le technicien ouvre un échange dessus. La preuve de
    // connaissance se fait par SRP : le mot de passe n'est jamais envoyé.
    //
    // Déroulé, toujours à l'initiative du technicien :
    //   technicien → poste : version, genre, engagement = SHA-256(A)
    //   poste → technicien : sel, tours, B
    //   technicien → poste : A et sa preuve ; le poste vérifie SHA-256(A) == engagement
    //   les deux déduisent la même clé K, puis s'envoient HMAC(K, trace) et chacun contrôle celui de l'autre
    //
    // Les clés de session dérivent de K avec un libellé PAR SENS.
    public static class Echange
    {
        private const string Version = "onyx-1";

        /// <summary>Côté technicien. Lance une exception si le poste refuse ou si sa preuve
        /// est fausse.</summary>
        public static async Task<Cles> CoteTechnicien(ITuyau t, string session, string genre, string secret)
        {
            var srp = Srp.Standard;
            var a = Srp.DepuisOctets(Crypto.Hasard(32));
            var A = srp.PublicTechnicien(a);
            // The hash of A is sent before B is known; the station later recomputes it from the
            // real A and refuses with "preuve" on a mismatch.
            byte[] engagement = Crypto.Sha256(srp.Octets(A));

            await t.Envoyer(new Json
            {
                ["v"] = Version, ["genre"] = genre, ["engagement"] = B64(engagement)
            }.Octets()).ConfigureAwait(false);

            var q = await Attendre(t).ConfigureAwait(false);
            byte[] sel = Convert.FromBase64String(q.Texte("sel", ""));
            int tours = q.Entier("tours", 0);
            // The salt must be exactly 16 bytes and the rounds between 10,000 and 2,000,000, which
            // bounds how long the PBKDF2 step below can run; CotePoste sends 200,000.
            if (sel.Length != 16 || tours < 10000 || tours > 2000000)
                throw new System.IO.InvalidDataException("Réponse du poste invalide");
            BigInteger B = Public(q, "B");

            // Le seul passage lent, côté technicien aussi.
            var x = Srp.DepuisOctets(Crypto.Pbkdf2(secret, sel, tours));
            // CotePoste computes the same k from b and the verifier, so a wrong password yields a
            // different k and the proofs below fail.
            byte[] k = Crypto.Sha256(srp.Octets(srp.SecretTechnicien(a, A, B, x)));
            byte[] trace = Trace(session, genre, engagement, sel, srp.Octets(A), srp.Octets(B));

            await t.Envoyer(new Json
            {
                ["A"] = B64(srp.Octets(A)), ["preuve"] = B64(Crypto.Hmac(k, Label("technicien"), trace))
            }.Octets()).ConfigureAwait(false);

            q = await Attendre(t).ConfigureAwait(false);
            byte[] d = Convert.FromBase64String(q.Texte("preuve", ""));
            // The station's proof is checked before any key leaves this method; a mismatch throws
            // RefusException without sending a refusal.
            if (!Crypto.Egaux(d, Crypto.Hmac(k, Label("poste"), trace)))
                throw new RefusException("preuve");

            return Deriver(k, trace);
        }

        /// <summary>Côté poste. Le mot de passe n'est jamais vu : le poste ne garde que le
        /// vérificateur (sel, v).</summary>
        public static async Task<(Cles cles, string genre)> CotePoste(ITuyau t, string session, Func<string, Verificateur> trouver)
        {
            var srp = Srp.Standard;
            try
            {
                var q = await Attendre(t).ConfigureAwait(false);
                if (q.Texte("v", "") != Version) throw new RefusException("version");
                string genre = q.Texte("genre", "");
                byte[] engagement = Convert.FromBase64String(q.Texte("engagement", ""));
                Verificateur v = trouver(genre);

                var b = Srp.DepuisOctets(Crypto.Hasard(32));
                BigInteger B = srp.PublicPoste(b, v.V);
                // The salt comes from the stored verifier, so the technician's PBKDF2 reproduces
                // the x behind v.
                await t.Envoyer(new Json
                {
                    ["sel"] = B64(v.Sel), ["tours"] = 200000d, ["B"] = B64(srp.Octets(B))
                }.Octets()).ConfigureAwait(false);

                q = await Attendre(t).ConfigureAwait(false);
                BigInteger A = Public(q, "A");
                // L'engagement empêche le technicien de choisir A en fonction de B.
                if (!Crypto.Egaux(engagement, Crypto.Sha256(srp.Octets(A))))
                    throw new RefusException("preuve");

                byte[] k = Crypto.Sha256(srp.Octets(srp.SecretPoste(b, A, B, v.V)));
                byte[] trace = Trace(session, genre, engagement, v.Sel, srp.Octets(A), srp.Octets(B));

                byte[] d = Convert.FromBase64String(q.Texte("preuve", ""));
                if (!Crypto.Egaux(d, Crypto.Hmac(k, Label("technicien"), trace)))
                    throw new RefusException("code");

                await t.Envoyer(new Json { ["preuve"] = B64(Crypto.Hmac(k, Label("poste"), trace)) }.Octets())
                       .ConfigureAwait(false);
                return (Deriver(k, trace), genre);
            }
            catch (RefusException e)
            {
                // The refusal is sent as best effort: its motive (version, preuve or code) reaches
                // the technician, whose Attendre turns a non-empty refus into a RefusException. A
                // failure to send is swallowed, so the original refusal is still rethrown.
                try { await t.Envoyer(new Json { ["refus"] = e.Motif }.Octets()).ConfigureAwait(false); }
                catch (Exception) { }
                throw;
            }
            catch (FormatException) { throw new System.IO.InvalidDataException("Demande mal formée"); }
        }

        /// <summary>
        /// Receives one reply within 20 seconds, then rejects a closed pipe, anything over 4096
        /// bytes or not JSON, and any message that carries a non-empty refus field.
        /// </summary>
        private static async Task<Json> Attendre(ITuyau t)
        {
            var tache = t.Recevoir();
            // L'autre bout peut disparaître sans rien envoyer : on ne reste jamais bloqué dessus.
            if (await Task.WhenAny(tache, Task.Delay(TimeSpan.FromSeconds(20))).ConfigureAwait(false) != tache)
            {
                t.Dispose();                       // débloque le receive pendant
                throw new System.IO.IOException("L'autre poste ne répond pas.");
            }
            byte[] m = await tache.ConfigureAwait(false);
            if (m == null) throw new System.IO.IOException("La connexion a été coupée.");
            var j = m.Length <= 4096 ? Json.Lire(m, 0, m.Length) : null;
            if (j == null) throw new System.IO.InvalidDataException("Message inattendu");
            if (j.Texte("refus", "") != "") throw new RefusException(j.Texte("refus", ""));
            return j;
        }

        /// <summary>
        /// Decodes a base64 public value, requires its byte length to equal the group size exactly
        /// (so a shorter encoding of the same number is refused) and then applies Srp.Valide.
        /// </summary>
        private static BigInteger Public(Json j, string cle)
        {
            byte[] x = Convert.FromBase64String(j.Texte(cle, ""));
            var v = Srp.DepuisOctets(x);
            // Exactement la taille du groupe.
            if (x.Length != Srp.Standard.Taille || !Srp.Standard.Valide(v))
                throw new System.Security.Cryptography.CryptographicException("Valeur publique refusée");
            return v;
        }

        private static byte[] Trace(string session, string genre,
                                    byte[] engagement, byte[] sel, byte[] A, byte[] B)
        {
            // Apart from the text label, each field enters as its own SHA-256 digest of a fixed 32
            // bytes, so no byte can shift from one field into the next.
            return Crypto.Sha256(Label(Version + "|" + session + "|" + genre + "|"),
                                 Crypto.Sha256(engagement), Crypto.Sha256(sel), Crypto.Sha256(A), Crypto.Sha256(B));
        }

        private static Cles Deriver(byte[] k, byte[] trace)
        {
            // Four outputs come from one k, each under its own label, so the two directions never
            // share a key. The check code reads the first 8 bytes as a UInt64, takes it modulo
            // 10000 and pads it to four digits: 123456789 gives "6789" and 42 gives "0042".
            byte[] cv = Crypto.Hkdf(k, trace, "verification", 8);
            return new Cles
            {
                VersPoste = Crypto.Hkdf(k, trace, "vers le poste", 32),
                VersTechnicien = Crypto.Hkdf(k, trace, "vers le technicien", 32),
                Reprise = B64(Crypto.Hkdf(k, trace, "reprise", 32)),
                Verification = (BitConverter.ToUInt64(cv, 0) % 10000).ToString("0000")
            };
        }

        private static byte[] Label(string s) => Encoding.ASCII.GetBytes(s);
        private static string B64(byte[] b) => Convert.ToBase64String(b);
    }
}
