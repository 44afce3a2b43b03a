/*
 * The message vocabulary shared by the technician and the workstation: the type byte that opens
 * every message, the send priorities, a growing writer and a reader over a received array, the
 * pipe and canvas contracts, and the Win32 point and rectangle layouts.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Onyx
{
    /// <summary>
    /// First byte of each message. 15 is left free: Canal answers a heartbeat with that byte.
    /// </summary>
    public enum Msg : byte
    {
        Ecran = 1, Retouches, Image, ImageCle, Accuse, CurseurForme, CurseurPos,
        SourisPos, SourisBouton, Molette, ChoixEcran, Mode, Reglage,
        Battement = 14,
        Verrous = 16, Commande, Infos, Accord, Fin, Depart, Arret,
        Fichier, FichierDonnees, FichierAccuse, Chat, Avis,
        /// <summary>Une touche du technicien : U16 code virtuel, U16 code de balayage, U8 drapeaux (1 étendue, 2 relâchée).</summary>
        Touche,
        /// <summary>Le nombre d'écrans du poste, sur un U8.</summary>
        Ecrans
    }

    /// <summary>Une file par valeur : Canal sert toujours la plus basse d'abord.</summary>
    public enum Priorite { Haute = 0, Normale, Basse }

    /// <summary>Écrit un message : l'octet de type, puis les champs en petit-boutiste.</summary>
    public sealed class Ecrivain
    {
        byte[] b;
        int n;

        public Ecrivain(Msg type, int capacite)
        {
            b = new byte[Math.Max(16, capacite + 1)];
            b[n++] = (byte)type;
        }

        void Place(int k) { if (n + k > b.Length) Array.Resize(ref b, Math.Max(b.Length * 2, n + k)); }

        public Ecrivain U8(int v) { Place(1); b[n++] = (byte)v; return this; }
        public Ecrivain U16(int v) { Place(2); b[n++] = (byte)v; b[n++] = (byte)(v >> 8); return this; }
        public Ecrivain U32(uint v) { Place(4); for (int i = 0; i < 4; i++) b[n++] = (byte)(v >> (8 * i)); return this; }
        public Ecrivain Brut(byte[] d) { Place(d.Length); Buffer.BlockCopy(d, 0, b, n, d.Length); n += d.Length; return this; }
        public byte[] Fin() { var r = new byte[n]; Buffer.BlockCopy(b, 0, r, 0, n); return r; }

        public static byte[] Json(Msg type, Json j) { var o = j.Octets(); return new Ecrivain(type, o.Length).Brut(o).Fin(); }
        public static byte[] Vide(Msg type) => new[] { (byte)type };
    }

    /// <summary>Lit un message reçu ; un champ qui dépasse la fin lève InvalidDataException.</summary>
    public struct Lecteur
    {
        readonly byte[] b;
        public int Pos;

        public Lecteur(byte[] b, int pos) { this.b = b; Pos = pos; }

        public int Reste => b.Length - Pos;
        public int Saut(int k)
        {
            if (k < 0 || k > Reste) throw new InvalidDataException("Message tronqué");
            Pos += k;
            return Pos - k;
        }
        public int U8() => b[Saut(1)];
        public int U16() { int p = Saut(2); return b[p] | b[p + 1] << 8; }
        public uint U32() { int p = Saut(4); return (uint)(b[p] | b[p + 1] << 8 | b[p + 2] << 16 | b[p + 3] << 24); }
        public Json Json() => Onyx.Json.Lire(b, Pos, Reste) ?? throw new InvalidDataException("JSON attendu");
    }

    /// <summary>Un lien qui porte des messages entiers ; Dispose débloque une réception en cours.</summary>
    public interface ITuyau : IDisposable
    {
        Task Envoyer(byte[] donnees);
        /// <summary>Un message, ou null une fois le lien fermé.</summary>
        Task<byte[]> Recevoir();
    }

    /// <summary>Là où le Recepteur dessine l'écran du poste.</summary>
    public interface IToile
    {
        void Taille(int l, int h);
        void Carreau(int i, byte[] bgra);
        unsafe void Video(byte* nv12, int pas, int hauteurCodee, int vl, int vh, byte[] message, int masque);
        void Montrer();
    }

    public struct Point32 { public int X, Y; }

    /// <summary>Le RECT de Win32 : gauche, haut, droite, bas.</summary>
    public struct Rect32
    {
        public int G, Ht, D, B;
        public int L => D - G;
        public int H => B - Ht;
    }
}
