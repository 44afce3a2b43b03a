/*
 * Screen capture for Diffuseur. Moniteur lists the screens; Capteur.Ouvrir picks desktop
 * duplication (DXGI) unless GDI was forced for a while; both copy the frame into the BGRA image
 * and mark the tiles whose pixels changed. Couleur turns the outdated tiles of that image into the
 * NV12 picture the H.264 encoder takes, in BT.709 limited range, at full or half size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Onyx
{
    public sealed class Moniteur
    {
        public string Nom;
        public Rect32 Zone;

        /// <summary>
        /// EnumDisplayMonitors runs the callback once per monitor before it returns, so the list is
        /// complete on return. A monitor whose GetMonitorInfo call fails is skipped. The lambda
        /// returns true to keep the enumeration going.
        /// </summary>
        public static List<Moniteur> Lister()
        {
            var liste = new List<Moniteur>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr dc, ref Rect32 r, IntPtr d) =>
            {
                // GetMonitorInfo expects the structure size in its first field before the call, so
                // that it knows which structure it is filling.
                var i = new Info { Taille = Marshal.SizeOf(typeof(Info)) };
                if (GetMonitorInfo(h, ref i)) liste.Add(new Moniteur { Nom = i.Nom, Zone = i.Zone });
                return true;
            }, IntPtr.Zero);
            return liste;
        }

        delegate bool Rappel(IntPtr h, IntPtr dc, ref Rect32 r, IntPtr d);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Info { public int Taille; public Rect32 Zone, Travail; public int Drapeaux; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Nom; }
        [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, Rappel r, IntPtr d);
        /// <summary>
        /// With CharSet.Unicode the call binds to GetMonitorInfoW, which matches the UTF-16 Nom
        /// field.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr h, ref Info i);
    }

    /// <summary>Rien : pas d'image neuve ; Change : des carreaux ont changé ; Perdu : le capteur est à rouvrir.</summary>
    public enum Prise { Rien, Change, Perdu }

    public abstract class Capteur : IDisposable
    {
        /// <summary>
        /// This holds a Stopwatch timestamp. It starts at 0, which every current timestamp exceeds,
        /// so DXGI is tried until ForcerGdi sets a later deadline.
        /// </summary>
        static long gdiJusqua;
        public abstract string Nom { get; }
        public int L { get; protected set; }
        public int H { get; protected set; }

        /// <summary>Copie l'écran dans image, attend au plus attenteMs, marque les carreaux changés ; tout marque chacun.</summary>
        public abstract unsafe Prise Capturer(byte* image, Grille g, bool[] modifies, int attenteMs, bool tout);
        public abstract void Dispose();

        /// <summary>GDI seulement, pendant ms millisecondes.</summary>
        public static void ForcerGdi(int ms) => gdiJusqua = Stopwatch.GetTimestamp() + ms * Stopwatch.Frequency / 1000;

        public static Capteur Ouvrir(Moniteur m)
        {
            // Before the deadline DXGI is not attempted. Only a SharpDXException falls back to
            // GDI; any other exception from CapteurDxgi propagates to the caller.
            if (Stopwatch.GetTimestamp() >= gdiJusqua)
                try { return new CapteurDxgi(m); }
                catch (SharpDXException e) { Journal.Erreur("duplication", e); }
            return new CapteurGdi(m);
        }

        /// <summary>Recopie les carreaux dont un pixel diffère ; renvoie s'il y en a eu.</summary>
        protected static unsafe bool Comparer(byte* src, int pas, byte* image, Grille g, bool[] modifies, bool tout)
        {
            bool change = false;
            for (int i = 0; i < g.N; i++)
            {
                g.Rect(i, out int x, out int y, out int l, out int h);
                // When tout is set, the comparison loop is skipped and every tile is copied and
                // marked.
                bool different = tout;
                for (int r = 0; r < h && !different; r++)
                {
                    // The source advances by pas bytes per row and the image by g.L × 4. The long
                    // casts keep large offsets from overflowing.
                    byte* a = src + (long)(y + r) * pas + x * 4, b = image + ((long)(y + r) * g.L + x) * 4;
                    // Rows are compared 8 bytes at a time. An odd tile width leaves 4 trailing
                    // bytes, which are compared as an int: with l = 5, k = 0 and 8 use longs and k
                    // = 16 uses an int.
                    for (int k = 0; k < l * 4; k += 8)
                        if (k + 8 <= l * 4 ? *(long*)(a + k) != *(long*)(b + k) : *(int*)(a + k) != *(int*)(b + k)) { different = true; break; }
                }
                if (!different) continue;
                for (int r = 0; r < h; r++)
                    System.Buffer.MemoryCopy(src + (long)(y + r) * pas + x * 4, image + ((long)(y + r) * g.L + x) * 4, l * 4, l * 4);
                // Flags are only ever set here, never cleared. A tile that did not change keeps
                // whatever value its flag already had.
                modifies[i] = change = true;
            }
            return change;
        }
    }

    /// <summary>Copie de l'écran par BitBlt dans une section DIB.</summary>
    public sealed class CapteurGdi : Capteur
    {
        readonly Rect32 zone;
        readonly IntPtr ecran, memoire, section, ancien;
        readonly IntPtr bits;
        public override string Nom => "GDI";

        public CapteurGdi(Moniteur m)
        {
            zone = m.Zone; L = zone.L; H = zone.H;
            // GetDC with a null window returns the screen device context. BitBlt later reads the
            // monitor's rectangle from it.
            ecran = GetDC(IntPtr.Zero);
            memoire = CreateCompatibleDC(ecran);
            // Header size 40 gives a BITMAPINFOHEADER. The negative height makes the DIB top-down,
            // so row 0 is the top of the screen as in image. With 32 bits per pixel, rows are
            // exactly L × 4 bytes apart.
            var entete = new Entete { Taille = 40, L = L, H = -H, Plans = 1, Bits = 32 };
            section = CreateDIBSection(ecran, ref entete, 0, out bits, IntPtr.Zero, 0);
            // The previously selected object is kept so that Dispose can restore it before
            // deleting the section.
            ancien = SelectObject(memoire, section);
        }

        public override unsafe Prise Capturer(byte* image, Grille g, bool[] modifies, int attenteMs, bool tout)
        {
            // GDI has no change notification, so each call sleeps for attenteMs, capped at 16 ms,
            // and then compares every tile.
            System.Threading.Thread.Sleep(Math.Min(attenteMs, 16));
            // The operation is SRCCOPY combined with CAPTUREBLT. A failed copy reports Perdu so
            // that the caller reopens the capture.
            if (!BitBlt(memoire, 0, 0, L, H, ecran, zone.G, zone.Ht, 0x00CC0020 | 0x40000000)) return Prise.Perdu;
            return Comparer((byte*)bits, L * 4, image, g, modifies, tout) ? Prise.Change : Prise.Rien;
        }

        public override void Dispose()
        {
            // The section is deselected before DeleteObject, because a bitmap still selected into
            // a DC should not be deleted.
            SelectObject(memoire, ancien);
            DeleteObject(section);
            DeleteDC(memoire);
            ReleaseDC(IntPtr.Zero, ecran);
        }

        /// <summary>
        /// 3 ints, 2 shorts and 6 ints add up to the 40 bytes declared in Taille.
        /// </summary>
        struct Entete { public int Taille, L, H; public short Plans, Bits; public int Compression, Image, Xppm, Yppm, Couleurs, Importantes; }
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr f);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr f, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr dc, ref Entete e, int usage, out IntPtr bits, IntPtr section, int decalage);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr o);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr d, int x, int y, int l, int h, IntPtr s, int sx, int sy, int op);
    }

    /// <summary>Duplication du bureau par DXGI : Windows ne donne une image que si l'écran a changé.</summary>
    public sealed class CapteurDxgi : Capteur
    {
        readonly SharpDX.Direct3D11.Device carte;
        readonly OutputDuplication duplication;
        readonly Texture2D copie;
        public override string Nom => "DXGI";

        /// <summary>
        /// The device is created on the adapter that owns the matching output, since
        /// DuplicateOutput needs a device on that adapter. The null check keeps the first match
        /// only.
        /// </summary>
        public CapteurDxgi(Moniteur m)
        {
            using (var fabrique = new Factory1())
                foreach (var adaptateur in fabrique.Adapters1)
                    foreach (var sortie in adaptateur.Outputs)
                    {
                        if (duplication == null && sortie.Description.DeviceName == m.Nom)
                        {
                            carte = new SharpDX.Direct3D11.Device(adaptateur);
                            using (var s1 = sortie.QueryInterface<Output1>()) duplication = s1.DuplicateOutput(carte);
                        }
                        // Every enumerated output is disposed, whether it matched or not.
                        sortie.Dispose();
                    }
            // Throwing SharpDXException when no output matches lets Ouvrir fall back to GDI.
            if (duplication == null) throw new SharpDXException(SharpDX.DXGI.ResultCode.NotFound);
            L = m.Zone.L; H = m.Zone.H;
            // A staging texture with CPU read access is the only kind here that can be mapped. Its
            // BGRA format matches the byte order of image.
            copie = new Texture2D(carte, new Texture2DDescription
            {
                Width = L, Height = H, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging, CpuAccessFlags = CpuAccessFlags.Read
            });
        }

        public override unsafe Prise Capturer(byte* image, Grille g, bool[] modifies, int attenteMs, bool tout)
        {
            SharpDX.DXGI.Resource r;
            try
            {
                var res = duplication.TryAcquireNextFrame(attenteMs, out OutputDuplicateFrameInformation info, out r);
                // A timeout means the screen did not change. modifies is left untouched and the
                // result is Rien.
                if (res == SharpDX.DXGI.ResultCode.WaitTimeout) return Prise.Rien;
                res.CheckError();
            }
            catch (SharpDXException) { return Prise.Perdu; }
            try
            {
                // The acquired desktop texture is copied into copie, and both wrappers are
                // released right after the copy.
                using (r)
                using (var t = r.QueryInterface<Texture2D>()) carte.ImmediateContext.CopyResource(t, copie);
                var boite = carte.ImmediateContext.MapSubresource(copie, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                // RowPitch can exceed L × 4, so it is passed as the source stride.
                try { return Comparer((byte*)boite.DataPointer, boite.RowPitch, image, g, modifies, tout) ? Prise.Change : Prise.Rien; }
                finally { carte.ImmediateContext.UnmapSubresource(copie, 0); }
            }
            finally { duplication.ReleaseFrame(); }
        }

        public override void Dispose()
        {
            copie?.Dispose();
            duplication?.Dispose();
            carte?.Dispose();
        }
    }

    public static class Couleur
    {
        /// <summary>
        /// Convertit les carreaux périmés (et les remet à faux) dans l'image NV12 de vl × vh ; à
        /// l'échelle 2, chaque point de sortie est la moyenne de quatre pixels.
        /// </summary>
        public static unsafe void VersNv12(byte* image, Grille g, bool[] perimes, byte* nv12, int vl, int vh, int echelle)
        {
            // The interleaved U and V plane follows the vl × vh luma bytes. It holds one U,V pair
            // per 2×2 block, vl bytes per pair row.
            byte* uv = nv12 + vl * vh;
            for (int i = 0; i < g.N; i++)
            {
                if (!perimes[i]) continue;
                perimes[i] = false;
                g.Rect(i, out int x, out int y, out int l, out int h);
                // Output bounds are aligned to even values, because chroma covers 2×2 blocks. At
                // echelle 2, x = 1856 gives x0 = 928.
                int x0 = x / echelle & ~1, y0 = y / echelle & ~1;
                // The end is rounded up and then down to even, and clipped to vl. At echelle 1, x
                // = 0 with l = 5 gives 6, and x = 1856 with l = 64 gives 1920.
                int x1 = Math.Min(vl, (x + l + echelle - 1) / echelle + 1 & ~1), y1 = Math.Min(vh, (y + h + echelle - 1) / echelle + 1 & ~1);
                for (int oy = y0; oy < y1; oy += 2)
                    for (int ox = x0; ox < x1; ox += 2)
                    {
                        int su = 0, sv = 0;
                        for (int d = 0; d < 4; d++)
                        {
                            // The two bits of d select the four pixels: 0 is (0,0), 1 is (1,0), 2
                            // is (0,1) and 3 is (1,1).
                            int px = ox + (d & 1), py = oy + (d >> 1);
                            Pixel(image, g, px * echelle, py * echelle, echelle, out int r, out int v, out int b);
                            // BT.709 limited-range luma with integer division: white gives 16 +
                            // 220 × 255 / 256 = 235, and black gives 16.
                            nv12[py * vl + px] = (byte)(16 + (47 * r + 157 * v + 16 * b) / 256);
                            su += (-26 * r - 87 * v + 112 * b) / 256;
                            sv += (112 * r - 102 * v - 10 * b) / 256;
                        }
                        // The four chroma values are averaged before the 128 offset is added.
                        // White gives U = 128, because −255 / 256 truncates to 0.
                        uv[oy / 2 * vl + ox] = (byte)(128 + su / 4);
                        uv[oy / 2 * vl + ox + 1] = (byte)(128 + sv / 4);
                    }
            }
        }

        static unsafe void Pixel(byte* image, Grille g, int x, int y, int echelle, out int r, out int v, out int b)
        {
            r = v = b = 0;
            for (int dy = 0; dy < echelle; dy++)
                for (int dx = 0; dx < echelle; dx++)
                {
                    // Coordinates are clamped to the last row and column, so boxes that extend
                    // past the edge repeat the edge pixels. Bytes are read in B, G, R order.
                    byte* p = image + ((long)Math.Min(g.H - 1, y + dy) * g.L + Math.Min(g.L - 1, x + dx)) * 4;
                    b += p[0]; v += p[1]; r += p[2];
                }
            int n = echelle * echelle;
            // The average truncates. At echelle 1, n = 1 and the pixel is returned unchanged.
            r /= n; v /= n; b /= n;
        }
    }
}
