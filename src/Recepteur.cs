/*
 * Turns workstation display messages into drawing calls on an IToile, choosing the handling by the
 * first byte. A screen-size message must come first: it creates the tile Grille and sizes the
 * canvas, and until then tile and video messages are ignored. Tile updates are decoded straight
 * onto the canvas, while video frames go through an H.264 decoder that is created only at the
 * start of a sequence.
 */
using System;
using System.IO;

namespace Onyx
{
    /// <summary>
    /// Réception côté technicien : taille d'écran, retouches et images vidéo du poste,
    /// dessinées sur la toile.
    /// </summary>
    public sealed class Recepteur : IDisposable
    {
        private readonly IToile toile;
        private DecodeurH264 decodeur;          // créé quand le poste annonce son flux
        private int vl, vh;                     // dimensions du décodeur en cours

        public Grille Grille { get; private set; }
        public int Ecran { get; private set; }

        public Recepteur(IToile toile) { this.toile = toile; }

        /// <summary>Dessine le message dans la toile.</summary>
        /// <returns>Le numéro du paquet ou de l'image traité, ou null.</returns>
        public unsafe uint? Traiter(byte[] m)
        {
            switch ((Msg)m[0])
            {
                case Msg.Retouches:
                    if (Grille == null) return null;
                    uint numero;
                    CodecTuiles.Decoder(m, Grille, out numero, toile.Carreau);
                    toile.Montrer();
                    return numero;
                case Msg.Image:
                    if (Grille == null) return null;
                    var l = new Lecteur(m, 1);
                    uint id = l.U32();
                    bool sequence = (l.U8() & 1) != 0;
                    int largeur = l.U16(), hauteur = l.U16(), masqueLen = l.U16();
                    int masque = l.Saut(masqueLen);
                    // The mask has one bit per tile, rounded up to whole bytes: a 120-tile grid
                    // needs (120+7)/8 = 15 bytes, and any other length is rejected.
                    if (masqueLen != (Grille.N + 7) / 8) throw new InvalidDataException("Masque invalide");

                    // Un décodeur neuf au début d'une séquence dont les dimensions changent.
                    if (decodeur == null || sequence && (largeur != vl || hauteur != vh))
                    {
                        // Only a sequence start can create or replace the decoder. A frame inside
                        // a sequence that arrives with no decoder is dropped, but its id is still
                        // returned.
                        if (!sequence) return id; // retouche d'une séquence que je n'ai pas vue débuter
                        decodeur?.Dispose();
                        decodeur = new DecodeurH264(vl = largeur, vh = hauteur);
                    }
                    // The decoder calls back with a pixel pointer, a row pitch and a height. The
                    // canvas also gets the decoder's size, the message and the value Saut returned
                    // for the mask. The canvas is shown only when at least one picture came out.
                    if (decodeur.Decoder(m, l.Pos, l.Reste,
                        (byte* p, int pas, int hc) => toile.Video(p, pas, hc, vl, vh, m, masque)) > 0)
                        toile.Montrer();
                    return id;
                case Msg.Ecran:
                    var lecteur = new Lecteur(m, 1);
                    Ecran = lecteur.U8();
                    int lg = lecteur.U16(), h = lecteur.U16();
                    // Sizes below 16 pixels on either side are refused. Each valid message
                    // replaces the Grille, so later tile updates use the new layout.
                    if (lg < 16 || h < 16) throw new InvalidDataException("Taille d'écran invalide");
                    Grille = new Grille(lg, h);
                    toile.Taille(lg, h);
                    return null;
            }
            return null;
        }

        public void Dispose() => decodeur?.Dispose();
    }
}
