/*
 * The reading half of the tile codec: rebuilds one tile record written by Carreau into BGRA
 * pixels, rows 256 bytes apart, with the top byte of every pixel set to 0xFF.
 */
using System;
using System.IO;

namespace Onyx {
  public static partial class CodecTuiles {
    static void LireCarreau(ref Lecteur o, int l, int h, byte[] pixels) {
      int genre = o.U8();
      if (genre == 0) {
        uint c = LireCouleur(ref o);
        for (int y = 0; y < h; y++)
          for (int x = 0; x < l; x++) Poser(pixels, x, y, c);
        return;
      }
      if (genre == 1 || genre == 2) {
        int n = o.U8() + 1;
        uint[] palette = new uint[n];
        for (int i = 0; i < n; i++) palette[i] = LireCouleur(ref o);
        for (int y = 0; y < h; y++)
          for (int x = 0; x < l; x++) {
            int k;
            if (genre == 2) k = o.U8();
            else {
              // Two indices per byte, the first in the low bits; a row starts on a fresh byte.
              if ((x & 1) == 0) k = o.U8() & 15;
              else { o.Pos--; k = o.U8() >> 4; }
            }
            if (k >= n) throw new InvalidDataException("Indice hors de la palette");
            Poser(pixels, x, y, palette[k]);
          }
        return;
      }
      if (genre != 3) throw new InvalidDataException("Carreau de genre inconnu");
      int plan = l * h;
      byte[] s = new byte[plan * 3];
      for (int i = 0; i < s.Length; i++) s[i] = (byte)o.U8();
      // The planes hold green, red − green and blue − green, each less the median of its
      // neighbours; the rebuilt values feed the next predictions as they did when encoding.
      byte[] d = new byte[plan * 3];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < l; x++) {
          int i = y * l + x;
          for (int p = 0; p < 3; p++) {
            int g = x > 0 ? d[p * plan + i - 1] : 0;
            int ht = y > 0 ? d[p * plan + i - l] : 0;
            int c = x > 0 && y > 0 ? d[p * plan + i - l - 1] : 0;
            d[p * plan + i] = (byte)(s[p * plan + i] + Median(g, ht, c));
          }
          int v = d[i];
          Poser(pixels, x, y, (uint)((byte)(d[2 * plan + i] + v) | v << 8 | (byte)(d[plan + i] + v) << 16) | 0xFF000000);
        }
    }

    static void Poser(byte[] pixels, int x, int y, uint c) {
      int o = y * 256 + x * 4;
      pixels[o] = (byte)c;
      pixels[o + 1] = (byte)(c >> 8);
      pixels[o + 2] = (byte)(c >> 16);
      pixels[o + 3] = (byte)(c >> 24);
    }
  }
}
