/*
 * Holds the data types of session authentication: an SRP verifier built from a salted PBKDF2 of
 * the secret, with its JSON round trip in base64, the pair of per-direction session keys, and an
 * exception for a refused session.
 */
using System;
using System.Security.Cryptography;

namespace Onyx
{
    // Vérifieur SRP : le service n'a jamais le mot de passe, il ne conserve que
    // le sel et v, calculé sur le PBKDF2 du secret.
    public sealed class Verificateur
    {
        public byte[] Sel;
        public System.Numerics.BigInteger V;

        /// <summary>
        /// PBKDF2 iteration count; changing it changes the derived value and so every verifier
        /// already stored.
        /// </summary>
        public const int Tours = 200000;

        public static Verificateur Creer(string secret)
        {
            // A new random 16-byte salt per verifier, so the same secret gives different
            // verifiers.
            var sel = Crypto.Hasard(16);
            return new Verificateur
            {
                Sel = sel,
                V = Srp.Standard.Verificateur(Srp.DepuisOctets(Crypto.Pbkdf2(secret, sel, Tours)))
            };
        }

        public Json EnJson() => new Json
        {
            ["sel"] = Convert.ToBase64String(Sel),
            ["v"] = Convert.ToBase64String(Srp.Standard.Octets(V))
        };

        public static Verificateur DepuisJson(Json j)
        {
            // Returns null when the JSON or either field is missing; malformed base64 throws from
            // Convert.FromBase64String.
            if (j == null || j.Texte("sel", "") == "" || j.Texte("v", "") == "") return null;
            return new Verificateur
            {
                Sel = Convert.FromBase64String(j.Texte("sel", "")),
                V = Srp.DepuisOctets(Convert.FromBase64String(j.Texte("v", "")))
            };
        }
    }

    // Les clés de session issues de l'échange, une par sens.
    public sealed class Cles
    {
        public byte[] VersPoste, VersTechnicien;

        public string Reprise;
        public string Verification;
    }

    // Une session refusée, à différencier d'un poste hors ligne.
    public sealed class RefusException : Exception
    {
        public readonly string Motif;
        public RefusException(string motif) : base(motif) => Motif = motif;
    }
}
