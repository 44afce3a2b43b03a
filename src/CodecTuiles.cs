/*
 * Encodes changed 64-pixel screen tiles losslessly into compressed groups and decodes them back.
 * Grille maps a tile number to its rectangle, clipped at the right and bottom edges. The encoder
 * splits the tile list into groups of 24 and fills a per-thread raw buffer with one record per
 * tile: one colour, palette or predicted differences. Groups are encoded in parallel when there
 * are several. Each group is then Deflate-compressed behind a header of tile numbers and sizes.
 * Message joins the groups behind a sequence number, and Decoder walks the same layout, inflating
 * each group and passing each rebuilt tile to a callback.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Onyx {
  static class Parallelisme {
    /// <summary>
    /// The degree is half the processors, capped at 6 and at least 1: 16 cores give 6, 4 give 2,
    /// and 1 gives 1.
    /// </summary>
    public static readonly ParallelOptions Options = new ParallelOptions {
      MaxDegreeOfParallelism = Math.Max(1, Math.Min(6, Environment.ProcessorCount / 2)),
    };
  }

  public sealed class Compte {
    public string Identifiant, Nom;
    public bool Admin;
  }

  // Grille de carreaux couvrant l'écran ; les bords déclarent leur
  // taille réelle au lieu d'intégrer du bourrage.
  public sealed class Grille {
    /// <summary>
    /// The buffer sizes in CodecTuiles assume a 64×64 tile.
    /// </summary>
    public const int T = 64;
    public readonly int L, H, Colonnes, Lignes, N;
    public Grille(int l, int h) {
      L = l;
      H = h;
      // Rounding up covers partial edge tiles: 1920×1080 gives 30 columns, 17 rows and N = 510.
      // Tile numbers travel as 16-bit values.
      Colonnes = (l + T - 1) / T;
      Lignes = (h + T - 1) / T;
      N = Colonnes * Lignes;
    }
    /// <summary>
    /// Tile 509 on 1920×1080 gives x = 29 × 64 = 1856, y = 16 × 64 = 1024, l = 64 and h = 1080 −
    /// 1024 = 56.
    /// </summary>
    public void Rect(int i, out int x, out int y, out int l, out int h) {
      x = (i % Colonnes) * T;
      y = (i / Colonnes) * T;
      l = Math.Min(T, L - x);
      h = Math.Min(T, H - y);
    }
  }

  // Codec des retouches, carreau par carreau, dans un tampon brut :
  //   octet 0 : carreau d'une seule couleur, suivi de cette couleur ;
  //   octet 1 : palette de 2 à 16 couleurs (nombre - 1, puis les
  //     couleurs), puis les indices sur quatre bits, deux par octet ;
  //   octet 2 : palette de 17 à 256 couleurs, un octet par indice ;
  //   octet 3 : carreau riche, trois plans (vert, rouge - vert,
  //     bleu - vert) prédits par le médian des voisins.
  // Les carreaux vont par groupes dont le brut passe en Deflate rapide.
  // Doit rester octet pour octet identique côté client.
  public static partial class CodecTuiles {
    /// <summary>
    /// Decoder rejects any group that claims more tiles than this.
    /// </summary>
    const int ParGroupe = 24;
    /// <summary>
    /// A difference record is the largest a tile can write, at 1 + 3 × 4096 bytes. A 256-colour
    /// palette record takes 1 + 1 + 768 + 4096 = 4866 bytes, so Brut always fits 24 worst-case
    /// tiles.
    /// </summary>
    const int TailleBrute = 3 * Grille.T * Grille.T + 1;  // différences d'un carreau complet

    // Atelier par thread : les groupes codés en parallèle ont chacun
    // leurs tampons, réutilisés d'un groupe à l'autre.
    sealed class Atelier {
      public readonly byte[] Brut = new byte[ParGroupe * TailleBrute];
      /// <summary>
      /// Cles and Index form a 1024-slot open-addressing table from a colour to its palette
      /// position plus one. An Index of 0 marks an empty slot.
      /// </summary>
      public readonly uint[] Cles = new uint[1024];
      public readonly short[] Index = new short[1024];
      public readonly uint[] Palette = new uint[256];
      /// <summary>
      /// Places holds one palette index per pixel, row by row, with the tile width as the stride.
      /// </summary>
      public readonly byte[] Places = new byte[Grille.T * Grille.T];
    }
    /// <summary>
    /// Each thread, Parallel.For workers included, creates its own Atelier on first use and keeps
    /// it. Groupe returns a copy made by ToArray, so reusing the buffers never alters earlier
    /// results.
    /// </summary>
    [ThreadStatic] static Atelier atelier;

    public static unsafe byte[][] Encoder(byte* image, Grille g, System.Collections.Generic.List<int> tuiles) {
      // Groups follow list order: 50 tiles give groups of 24, 24 and 2. An empty list yields an
      // empty array. A single group runs on the calling thread. Otherwise each group writes its
      // own index, and Parallel.For returns only when all groups are done.
      int groupes = (tuiles.Count + ParGroupe - 1) / ParGroupe;
      byte[][] blocs = new byte[groupes][];
      if (groupes == 1) {
        blocs[0] = Groupe(image, g, tuiles, 0);
        return blocs;
      }
      IntPtr p = (IntPtr)image;
      Parallel.For(0, groupes, Parallelisme.Options, i =>
        blocs[i] = Groupe((byte*)p, g, tuiles, i));
      return blocs;
    }

    public static byte[] Message(uint numero, byte[][] blocs) {
      // Output is the number, the group count, then the blocks back to back in group order.
      // Decoder reads the number and the count after skipping one byte.
      int total = 8;
      foreach (byte[] b in blocs) total += b.Length;
      Ecrivain e = new Ecrivain(Msg.Retouches, total).U32(numero).U16(blocs.Length);
      foreach (byte[] b in blocs) e.Brut(b);
      return e.Fin();
    }

    unsafe static byte[] Groupe(byte* image, Grille g, System.Collections.Generic.List<int> tuiles, int groupe) {
      // A group is written as: the tile count, each tile number, the raw length and the compressed
      // length (each as two 16-bit halves, low first), then the Deflate data.
      Atelier at = atelier ?? (atelier = new Atelier());
      int premier = groupe * ParGroupe;
      int nombre = Math.Min(ParGroupe, tuiles.Count - premier);
      int utiles = 0;
      for (int i = 0; i < nombre; i++) {
        int x, y, l, h;
        g.Rect(tuiles[premier + i], out x, out y, out l, out h);
        // The long cast keeps large offsets from overflowing. Tile (64, 128) on a width of 1920
        // starts 128 × 7680 + 256 = 983,296 bytes in.
        utiles = Carreau(at, image + (long)y * g.L * 4 + x * 4, g.L * 4, l, h, utiles);
      }
      using (MemoryStream m = new MemoryStream(utiles / 3 + 256)) {
        void W16(int v) {
          m.WriteByte((byte)v);
          m.WriteByte((byte)(v >> 8));
        }
        W16(nombre);
        for (int i = 0; i < nombre; i++) W16(tuiles[premier + i]);
        W16(utiles & 65535);
        W16(utiles >> 16);
        // The compressed size is unknown until Deflate ends. Four zero bytes are reserved and
        // filled in afterwards, and the position is restored so that ToArray keeps the whole
        // stream.
        long depart = m.Position;
        W16(0);
        W16(0);
        // Disposing the Deflate stream flushes its last bytes into m before fin is read. leaveOpen
        // keeps m usable.
        using (DeflateStream z = new DeflateStream(m, CompressionLevel.Fastest, true))
          z.Write(at.Brut, 0, utiles);
        long fin = m.Position;
        int taille = (int)(fin - depart - 4);
        m.Position = depart;
        W16(taille & 65535);
        W16(taille >> 16);
        m.Position = fin;
        return m.ToArray();
      }
    }

    // Un carreau passe par la palette s'il tient en 256 couleurs, sinon
    // par le chemin des différences.
    unsafe static int Carreau(Atelier at, byte* src, int pas, int l, int h, int o) {
      // Appends one record at o and returns the offset after it. For 64×64, one colour takes 4
      // bytes, 3 colours take 1 + 1 + 9 + 2048 = 2059 bytes, and more than 256 colours take 1 +
      // 12288 bytes.
      byte[] a = at.Brut;
      int couleurs = Palette(at, src, pas, l, h);
      if (couleurs == 1) {
        a[o++] = 0;
        return Couleur(a, o, at.Palette[0]);
      }
      if (couleurs > 0) {
        a[o++] = (byte)(couleurs <= 16 ? 1 : 2);
        a[o++] = (byte)(couleurs - 1);
        for (int i = 0; i < couleurs; i++) o = Couleur(a, o, at.Palette[i]);
        byte[] p = at.Places;
        if (couleurs <= 16) {
          // Deux indices par octet, le premier dans les bits bas ; une
          // ligne impaire se complète par zéro.
          for (int Y = 0; Y < h; Y++) {
            // Each row is packed on its own: with l = 5, a row takes 3 bytes and its last high
            // nibble is 0.
            for (int X = 0; X < l; X += 2) {
              int bas = p[Y * l + X];
              int haut = X + 1 < l ? p[Y * l + X + 1] : 0;
              a[o++] = (byte)(bas | haut << 4);
            }
          }
        } else {
          Buffer.BlockCopy(p, 0, a, o, l * h);
          o += l * h;
        }
        return o;
      }
      a[o++] = 3;
      // Pinning Brut at o lets Differences write its planes at o, o + l·h and o + 2·l·h.
      fixed (byte* d = &a[o]) Differences(src, pas, l, h, d);
      return o + l * h * 3;
    }

    static int Couleur(byte[] a, int o, uint c) {
      // The low byte goes first, matching the byte order of a little-endian pixel in memory. The
      // top byte is dropped.
      a[o] = (byte)c;
      a[o + 1] = (byte)(c >> 8);
      a[o + 2] = (byte)(c >> 16);
      return o + 3;
    }

    // Palette exacte du carreau, en une passe : les indices vont dans
    // Places. Renvoie le nombre de couleurs, 0 au-delà de 256.
    unsafe static int Palette(Atelier at, byte* src, int pas, int l, int h) {
      // Only Index is cleared per tile; stale Cles entries are ignored while their Index slot is
      // 0.
      Array.Clear(at.Index, 0, at.Index.Length);
      int couleurs = 0;
      fixed (uint* cles = at.Cles) fixed (uint* p = at.Palette) fixed (short* index = at.Index) fixed (byte* places = at.Places) {
        byte* d = places;
        // Masked colours fit in 24 bits, so uint.MaxValue never matches the first pixel. A run of
        // equal pixels reuses cout without probing the table.
        uint precedent = uint.MaxValue;
        byte cout = 0;
        for (int y = 0; y < h; y++) {
          uint* r = (uint*)(src + (long)y * pas);
          for (int x = 0; x < l; x++) {
            // The top byte is masked off, so pixels that differ only there share one palette
            // entry.
            uint c = r[x] & 0xFFFFFF;
            if (c != precedent) {
              // The wrapping product's top 10 bits give a slot from 0 to 1023. With at most 256
              // entries in 1024 slots, the probe always ends.
              int i = (int)((c * 0x9E3779B1) >> 22);
              while (index[i] != 0 && cles[i] != c) i = (i + 1) & 1023;
              if (index[i] == 0) {
                // The 257th distinct colour stops the scan. Places is then left incomplete, and
                // Carreau takes the difference path.
                if (couleurs == 256) return 0;
                cles[i] = c;
                p[couleurs] = c;
                index[i] = (short)++couleurs;
              }
              cout = (byte)(index[i] - 1);
              precedent = c;
            }
            *d++ = cout;
          }
        }
      }
      return couleurs;
    }

    // Trois plans à la suite : vert, rouge - vert, bleu - vert, chacun
    // moins le médian de ses voisins gauche, haut et haut-gauche.
    unsafe static void Differences(byte* src, int pas, int l, int h, byte* s) {
      int plan = l * h;
      for (int y = 0; y < h; y++) {
        byte* ligne = src + (long)y * pas;
        byte* dessus = ligne - pas;
        // The left and upper-left values restart at 0 on each row, and row 0 has nothing above it,
        // so the first pixel's residuals equal its own values.
        int gv = 0, gr = 0, gb = 0;
        int hgv = 0, hgr = 0, hgb = 0;
        for (int x = 0; x < l; x++) {
          int v = ligne[1];
          // Red and blue minus green wrap to the range 0 to 255 before prediction.
          int r = (byte)(ligne[2] - v);
          int b = (byte)(ligne[0] - v);
          int hv = 0, hr = 0, hb = 0;
          // On row 0, dessus points above the tile, and it is read only when y > 0.
          if (y > 0) {
            hv = dessus[1];
            hr = (byte)(dessus[2] - hv);
            hb = (byte)(dessus[0] - hv);
          }
          // Residuals are kept modulo 256.
          s[0] = (byte)(v - Median(gv, hv, hgv));
          s[plan] = (byte)(r - Median(gr, hr, hgr));
          s[plan * 2] = (byte)(b - Median(gb, hb, hgb));
          gv = v;
          gr = r;
          gb = b;
          hgv = hv;
          hgr = hr;
          hgb = hb;
          ligne += 4;
          dessus += 4;
          s++;
        }
      }
    }

    // Prédicteur médian : gauche, haut, haut-gauche.
    static int Median(int gauche, int haut, int coin) {
      // With gauche 10 and haut 20, a coin of 15 gives 10 + 20 − 15 = 15, a coin of 5 gives 20,
      // and a coin of 25 gives 10.
      int min, max;
      if (gauche < haut) {
        min = gauche;
        max = haut;
      } else {
        min = haut;
        max = gauche;
      }
      if (coin < max) {
        if (coin > min) return gauche + haut - coin;
        return max;
      }
      return min;
    }

    public static void Decoder(byte[] message, Grille g, out uint numero, Action<int, byte[]> pose) {
      // The first byte is skipped. brut and pixels are allocated once per call and reused for
      // every group.
      Lecteur lu = new Lecteur(message, 1);
      numero = lu.U32();
      int groupes = lu.U16();
      byte[] brut = new byte[ParGroupe * TailleBrute];
      byte[] pixels = new byte[Grille.T * Grille.T * 4];
      for (int n = 0; n < groupes; n++) {
        int nombre = lu.U16();
        if (nombre > ParGroupe) throw new InvalidDataException("Groupe trop grand");
        int[] ids = new int[nombre];
        for (int i = 0; i < nombre; i++) {
          int id = ids[i] = lu.U16();
          // Each tile number must be inside the grid before any pixels are handed on.
          if (id >= g.N) throw new InvalidDataException("Carreau hors de l'écran");
        }
        int utiles = (int)lu.U32();
        int taille = (int)lu.U32();
        if (utiles < 0 || utiles > brut.Length) throw new InvalidDataException("Groupe invalide");
        int depart = lu.Saut(taille);
        using (DeflateStream z = new DeflateStream(new MemoryStream(message, depart, taille), CompressionMode.Decompress)) {
          int lus = 0;
          // Read can return fewer bytes than requested, so the loop runs until exactly utiles
          // bytes are in brut. An early end of the data throws.
          while (lus < utiles) {
            int k = z.Read(brut, lus, utiles - lus);
            if (k <= 0) throw new InvalidDataException("Groupe incomplet");
            lus += k;
          }
        }
        // Records are read in the order of ids, with each tile's size taken from Rect. pose
        // receives the same pixels array each time, overwritten by the next tile, so it must use
        // or copy the pixels before returning.
        Lecteur carreaux = new Lecteur(brut, 0);
        foreach (int id in ids) {
          int x, y, l, h;
          g.Rect(id, out x, out y, out l, out h);
          LireCarreau(ref carreaux, l, h, pixels);
          pose(id, pixels);
        }
      }
    }

    static uint LireCouleur(ref Lecteur o) {
      // C# evaluates operands left to right, so the bytes come back in Couleur's order, and the
      // top byte is set to 0xFF.
      return (uint)(o.U8() | o.U8() << 8 | o.U8() << 16 | unchecked((int)0xFF000000));
    }
  }
}
