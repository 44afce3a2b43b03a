/*
 * Captures the current system pointer as BGRA pixels with straight (not premultiplied) colours,
 * packs it into a compressed message, and rebuilds a Windows cursor from that message on the
 * viewer. On the capturing side, Position reports visibility and the handle. Lire copies the
 * handle, takes the size from the mask bitmap, draws the cursor twice through Dessiner, and
 * derives alpha and colour from the difference; Cerner then outlines inverted pixels. EnMessage
 * and DepuisMessage must agree on the field order X, Y, L, H followed by the deflated pixels. On
 * the viewer, EnCurseur turns the pixels back into a premultiplied cursor handle, which the caller
 * releases with Detruire.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Onyx
{
	// Curseur Windows capturé pendant la diffusion et recréé sur le visualiseur. Chaque pixel est séparé du fond avec
	// deux images du même curseur, redessiné sur le noir puis sur le blanc, pour garder les vraies couleurs et
	// l'anticrénelage sans se fier au canal alpha que DrawIconEx n'alimente pas toujours.
	public sealed class FormeCurseur
	{
		/// <summary>
		/// Hotspot coordinates, taken from the icon info and written back into the rebuilt cursor.
		/// </summary>
		public int X;
		public int Y;
		/// <summary>
		/// Width and height in pixels; both capture and decode reject anything above 256.
		/// </summary>
		public int L;
		public int H;
		/// <summary>
		/// L × H × 4 bytes, BGRA, top row first.
		/// </summary>
		public byte[] Pixels;

		/// <summary>
		/// Taille must hold the struct size before GetCursorInfo is called, which Position does.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)] private struct Infos { public int Taille; public int Drapeaux; public IntPtr Curseur; public Point32 Position; }
		[StructLayout(LayoutKind.Sequential)] private struct InfosIcone { [MarshalAs(UnmanagedType.Bool)] public bool Icone; public int X; public int Y; public IntPtr Masque; public IntPtr Couleur; }
		[StructLayout(LayoutKind.Sequential)] private struct Bitmap32 { public int Type; public int L; public int H; public int Pas; public short Plans; public short Bits; public IntPtr Octets; }
		/// <summary>
		/// Header fields followed by one colour entry; Taille is set to 40, the size of the header
		/// alone.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)] private struct Entete { public int Taille; public int L; public int H; public short Plans; public short Bits; public int Compression; public int TailleImage; public int Px; public int Py; public int Utilisees; public int Importantes; public int Couleur; }

		[DllImport("user32.dll")] private static extern bool GetCursorInfo(ref Infos i);
		[DllImport("user32.dll")] private static extern IntPtr CopyIcon(IntPtr c);
		[DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr c);
		[DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr c, out InfosIcone i);
		[DllImport("user32.dll")] private static extern IntPtr CreateIconIndirect(ref InfosIcone i);
		[DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr c, int l, int h, int etape, IntPtr fond, int mode);
		[DllImport("gdi32.dll")] private static extern int GetObject(IntPtr o, int n, out Bitmap32 b);
		[DllImport("gdi32.dll")] private static extern IntPtr CreateBitmap(int l, int h, int plans, int bits, byte[] donnees);
		[DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
		[DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref Entete e, int u, out IntPtr bits, IntPtr s, int o);
		[DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
		[DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
		[DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
		[DllImport("gdi32.dll")] private static extern bool GdiFlush();

		// Position à l'écran et curseur système courant. Le drapeau visible est faux pendant que le curseur est masqué.
		public static bool Position(out Point32 p, out bool visible, out IntPtr curseur)
		{
			var i = new Infos { Taille = Marshal.SizeOf(typeof(Infos)) };
			bool ok = GetCursorInfo(ref i);
			p = i.Position;
			// Bit 1 of Drapeaux is the showing flag; a failed call or a null handle also counts as
			// hidden.
			visible = ok && (i.Drapeaux & 1) != 0 && i.Curseur != IntPtr.Zero;
			curseur = i.Curseur;
			return ok;
		}

		// Capture l'image affichée du curseur en BGRA 32 bits de haut en bas, couleurs non prémultipliées.
		// L'écart entre fond noir et fond blanc donne l'opacité de chaque pixel.
		public static FormeCurseur Lire(IntPtr curseur)
		{
			// All work is done on a copy, destroyed in the outer finally, so the handle passed in
			// is never freed here.
			IntPtr copie = CopyIcon(curseur);
			if (copie == IntPtr.Zero) return null;
			try
			{
				InfosIcone infos;
				if (!GetIconInfo(copie, out infos)) return null;
				try
				{
					Bitmap32 b;
					GetObject(infos.Masque, Marshal.SizeOf(typeof(Bitmap32)), out b);
					int l = b.L;
					// A monochrome cursor has no colour bitmap and stacks its two masks in one
					// bitmap, so the real height is half: a 32×64 mask gives a 32×32 cursor.
					int h = infos.Couleur != IntPtr.Zero ? b.H : b.H / 2;
					// Same 256 limit as DepuisMessage, which keeps Pixels at 256 KiB at most.
					if (l <= 0 || h <= 0 || l > 256 || h > 256) return null;
					var noir = Dessiner(copie, l, h, 0);
					var blanc = Dessiner(copie, l, h, 255);
					var f = new FormeCurseur { X = infos.X, Y = infos.Y, L = l, H = h, Pixels = new byte[l * h * 4] };
					bool inverse = false;
					var inverses = new bool[l * h];
					const int seuilMasque = 16;
					for (int i = 0; i < l * h; i++)
					{
						int o = i * 4;
						// Only green is compared. An opaque pixel looks the same on both
						// backgrounds: delta 0, alpha 255. A transparent one goes from 0 to 255:
						// delta 255, alpha 0.
						int delta = blanc[o + 1] - noir[o + 1];
						if (delta < -seuilMasque)
						{
							// Pixel inversé : plus sombre sur le blanc que sur le noir. Sa couleur n'est pas
							// représentable ; il reste noir opaque et sera cerné plus bas.
							inverses[i] = inverse = true;
							f.Pixels[o + 3] = 255;
							continue;
						}
						// Colour is recovered by dividing the value drawn on black by alpha.
						// Example: delta 128 gives alpha 127, and a value of 50 on black gives 50
						// × 255 / 127 = 100.
						int alpha = Math.Max(0, Math.Min(255, 255 - delta));
						// Fully transparent pixels keep all four bytes at zero.
						if (alpha == 0) continue;
						for (int c = 0; c < 3; c++) f.Pixels[o + c] = (byte)Math.Min(255, noir[o + c] * 255 / alpha);
						f.Pixels[o + 3] = (byte)alpha;
					}
					if (inverse) Cerner(f, inverses);
					return f;
				}
				finally
				{
					// GetIconInfo hands back its own mask and colour bitmaps, which must be
					// deleted here.
					DeleteObject(infos.Masque);
					if (infos.Couleur != IntPtr.Zero) DeleteObject(infos.Couleur);
				}
			}
			finally { DestroyIcon(copie); }
		}

		// Entoure les pixels inversés d'un liseré blanc opaque sur les pixels transparents voisins, pour que le
		// tracé reste visible sur tout fond.
		private static void Cerner(FormeCurseur f, bool[] inverse)
		{
			for (int y = 0; y < f.H; y++)
			{
				for (int x = 0; x < f.L; x++)
				{
					int i = y * f.L + x;
					// Only fully transparent, non-inverted pixels can become outline, and only
					// when one of their four direct neighbours is inverted.
					if (inverse[i] || f.Pixels[i * 4 + 3] != 0) continue;
					bool contour = x > 0 && inverse[i - 1] || x + 1 < f.L && inverse[i + 1] || y > 0 && inverse[i - f.L] || y + 1 < f.H && inverse[i + f.L];
					if (!contour) continue;
					for (int c = 0; c < 4; c++) f.Pixels[i * 4 + c] = 255;
				}
			}
		}

		private static unsafe byte[] Dessiner(IntPtr curseur, int l, int h, byte fond)
		{
			// A negative height makes the DIB top-down, so row 0 is the top row, as in Pixels.
			var e = new Entete { Taille = 40, L = l, H = -h, Plans = 1, Bits = 32 };
			IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
			IntPtr objet = CreateDIBSection(dc, ref e, 0, out IntPtr bits, IntPtr.Zero, 0);
			IntPtr ancien = SelectObject(dc, objet);
			var p = new byte[l * h * 4];
			// For the white background, every byte including alpha is set to 255 before drawing.
			if (fond != 0) for (int i = 0; i < p.Length; i++) ((byte*)bits)[i] = fond;
			DrawIconEx(dc, 0, 0, curseur, l, h, 0, IntPtr.Zero, 3); // DI_NORMAL
			// Flushing makes GDI finish drawing before the section memory is read.
			GdiFlush();
			Marshal.Copy(bits, p, 0, p.Length);
			SelectObject(dc, ancien);
			DeleteObject(objet);
			DeleteDC(dc);
			return p;
		}

		public byte[] EnMessage()
		{
			using (var ms = new MemoryStream())
			{
				// The deflate stream is disposed before ms is read, so every compressed byte is
				// flushed. leaveOpen keeps ms usable afterwards.
				using (var d = new DeflateStream(ms, CompressionLevel.Fastest, true)) d.Write(Pixels, 0, Pixels.Length);
				// The four 16-bit fields account for the 8 bytes added to the compressed length.
				return new Ecrivain(Msg.CurseurForme, (int)ms.Length + 8).U16(X).U16(Y).U16(L).U16(H).Brut(ms.ToArray()).Fin();
			}
		}

		public static FormeCurseur DepuisMessage(byte[] message)
		{
			// Reading starts after the first byte of the message.
			var l = new Lecteur(message, 1);
			var f = new FormeCurseur { X = l.U16(), Y = l.U16(), L = l.U16(), H = l.U16() };
			// Dimensions are checked before allocating, which bounds the buffer to 256 × 256 × 4
			// bytes.
			if (f.L == 0 || f.H == 0 || f.L > 256 || f.H > 256) throw new InvalidDataException("Curseur invalide");
			f.Pixels = new byte[f.L * f.H * 4];
			using (var d = new DeflateStream(new MemoryStream(message, l.Pos, l.Reste), CompressionMode.Decompress))
			{
				int o = 0;
				while (o < f.Pixels.Length)
				{
					// Read may return fewer bytes than asked, so the loop runs until the buffer is
					// full. A stream that ends early throws; trailing data is ignored.
					int lu = d.Read(f.Pixels, o, f.Pixels.Length - o);
					if (lu <= 0) throw new InvalidDataException("Curseur incomplet");
					o += lu;
				}
			}
			return f;
		}

		// Construit un curseur à partir d'un bitmap 32 bits prémultiplié et d'un masque vide de même taille.
		public unsafe IntPtr EnCurseur()
		{
			var e = new Entete { Taille = 40, L = L, H = -H, Plans = 1, Bits = 32 };
			IntPtr objet = CreateDIBSection(IntPtr.Zero, ref e, 0, out IntPtr bits, IntPtr.Zero, 0);
			for (int i = 0; i < Pixels.Length; i += 4)
			{
				int a = Pixels[i + 3];
				// Premultiplication: alpha 128 and colour 200 give 200 × 128 / 255 = 100.
				for (int c = 0; c < 3; c++) ((byte*)bits)[i + c] = (byte)(Pixels[i + c] * a / 255);
				((byte*)bits)[i + 3] = (byte)a;
			}
			// Each row of the 1-bit mask is padded to a multiple of 16 bits. For L = 20 that is 2
			// words, or 4 bytes per row. All bits are zero.
			var masque = new byte[((L + 15) / 16) * 2 * H];
			IntPtr m = CreateBitmap(L, H, 1, 1, masque);
			var infos = new InfosIcone { Icone = false, X = X, Y = Y, Masque = m, Couleur = objet };
			// Icone false makes this a cursor with hotspot X, Y. The bitmaps are deleted after the
			// call, because the system keeps its own copies. The returned handle belongs to the
			// caller, who frees it with Detruire.
			IntPtr curseur = CreateIconIndirect(ref infos);
			DeleteObject(objet);
			DeleteObject(m);
			return curseur;
		}

		public static void Detruire(IntPtr curseur)
		{
			if (curseur != IntPtr.Zero) DestroyIcon(curseur);
		}
	}
}
