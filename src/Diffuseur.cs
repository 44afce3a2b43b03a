/*
 * Runs a background thread that captures the chosen monitor into a BGRA buffer cut into tiles,
 * tracks a state per tile, and emits messages through Sortie. Each Tour checks desktop access,
 * reopens the capturer when the desktop, monitor or geometry changes, and captures. It then marks
 * changed tiles Sale and, when Debit allows, sends them as sharp tiles or as an H.264 frame, or
 * else refines Flou tiles. Tiles become Sale on change, Flou once carried by video, and Exact once
 * sent sharp; Marquer keeps nSales and nFlous in step with etat. Each message gets a new numero,
 * registered with Debit and acknowledged through Accuse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Onyx
{
	// Boucle de diffusion de l'écran maître : capture, détection des changements, encodage et envoi.
	//
	//  - changements modérés : tuiles nettes envoyées directement ;
	//  - au-delà : flux vidéo H.264, les tuiles concernées passant à l'état flou ;
	//  - les tuiles floues sont ensuite retouchées en net une fois stables.
	public sealed class Diffuseur : IDisposable
	{
		const byte Exact = 0, Flou = 1, Sale = 2;
		const int MaxL = 4096, MaxH = 2304; // au-delà : moitié de résolution
		readonly Thread fil;
		volatile bool arret, toutRedemander;
		/// <summary>
		/// Set by other threads and read by the loop, hence volatile.
		/// </summary>
		volatile int ecranVoulu;
		volatile string mode = "auto";

		// Capture
		Capteur capteur;
		Grille grille;
		unsafe byte* image;      // BGRA
		unsafe byte* nv12;
		/// <summary>
		/// modifies is filled by the capturer. perimes marks tiles whose pixels must be reconverted
		/// to NV12.
		/// </summary>
		bool[] modifies, perimes;
		byte[] etat;             // par tuile : Exact, Flou (en train d'être affinée) ou Sale (image obsolète)
		long[] change;           // instant du dernier changement d'image
		int nSales, nFlous;

		// Encodage
		EncodeurH264 encodeur;
		int vl, vh, echelle = 1;
		/// <summary>
		/// One counter shared by tile and video messages; it is the number Debit tracks.
		/// </summary>
		uint numero;
		long dernierEnvoi, dernierMouvement, dernierCarte;
		double msEncodage = 8;

		// Choix de la demi-résolution.
		double depassement = 1; // gonflement de la dernière trame utile par rapport à la visée (1,0 = comme voulu)
		long depuisMoitie = -100000; // dernière entrée en demi-résolution

		public event Action<byte[], Priorite> Sortie;
		public List<Moniteur> Ecrans { get; private set; } = new List<Moniteur>();
		public int Ecran { get; private set; }
		public string Methode => capteur?.Nom ?? "";
		public readonly Debit Debit = new Debit();
		readonly AutoResetEvent reveil = new AutoResetEvent(false);
		readonly Stopwatch montre = Stopwatch.StartNew();
		bool protege;
		public int ImagesVideo, ImagesRetouche;
		readonly List<int> choix = new List<int>();

		public Diffuseur()
		{
			fil = new Thread(Boucle) { IsBackground = true, Name = "diffusion", Priority = ThreadPriority.AboveNormal };
			fil.SetApartmentState(ApartmentState.MTA);
		}

		bool premiereVideo = true;
		public event Action<bool> BureauProtege;
		public void Demarrer() { fil.Start(); }
		public void ChoisirEcran(int i) { ecranVoulu = i; reveil.Set(); }
		/// <summary>
		/// The fluid mode raises the rate cap to 40 Mbit/s; any other mode uses 25.
		/// </summary>
		public void Mode(string m) { mode = m; Debit.Plafond = m == "fluide" ? 40000000 : 25000000; }
		public void ToutRenvoyer() { toutRedemander = true; reveil.Set(); }
		public void Accuse(uint n, int ms) { Debit.Accuse(n, ms); reveil.Set(); }

		void Boucle()
		{
			// Any exception ends the loop. Unless stopping, the viewer receives an Arret message
			// with motif capture. The finally releases resources on the thread that uses them.
			try
			{
				while (!arret) Tour();
			}
			catch (Exception err) { Journal.Erreur("diffusion", err); if (!arret) Sortie?.Invoke(Ecrivain.Json(Msg.Arret, new Json { ["motif"] = "capture" }), Priorite.Haute); }
			finally { Fermer(); Liberer(); encodeur?.Dispose(); }
		}

		unsafe void Tour()
		{
			long t = montre.ElapsedMilliseconds;

			bool ok = Bureau.Suivre(out bool nouveauBureau);
			// BureauProtege fires only when access changes, not on every pass.
			if (ok != !protege) { protege = !ok; BureauProtege?.Invoke(protege); }
			if (!ok) { Fermer(); reveil.WaitOne(120); return; } // pas de capture : l'écran maître est protégé

			if (nouveauBureau) Fermer();
			// A request for another monitor closes the capturer so Ouvrir picks the new one.
			if (capteur != null && ecranVoulu != Ecran) Fermer();
			// Avec GDI, la géométrie des écrans est revérifiée toutes les 1,5 s.
			if (capteur is CapteurGdi && t - dernierCarte > 1500)
			{
				dernierCarte = t;
				if (GeometrieChangee()) Fermer();
			}
			if (capteur == null && !Ouvrir()) { reveil.WaitOne(250); return; }

			// Attente du capteur plus courte tant qu'il reste des tuiles à envoyer.
			int m = nSales > 0 ? 6 : nFlous > 0 ? 12 : 60;
			// The capture wait shrinks while work remains: 6 ms with dirty tiles, 12 with blurred
			// ones, 60 otherwise.
			Prise resultat = capteur.Capturer(image, grille, modifies, m, false);
			// Copie perdue : le capteur est fermé et sera rouvert au tour suivant.
			if (resultat == Prise.Perdu) { Fermer(); Surveiller(false); reveil.WaitOne(muet ? 500 : 20); return; }
			// Time is read again because the capture may have waited.
			t = montre.ElapsedMilliseconds;
			// Once set, vueImage stays true until the next Ouvrir. The silence timer in Surveiller
			// therefore runs only before the first image from a capturer, or after a lost copy.
			if (resultat == Prise.Change) vueImage = true;
			Surveiller(vueImage);

			if (resultat == Prise.Change)
			{
				// modifies is cleared for the next capture; each changed tile becomes dirty, needs
				// reconversion, and gets a change timestamp for Retoucher.
				for (int i = 0; i < grille.N; i++)
				{
					if (!modifies[i]) continue;
					modifies[i] = false;
					perimes[i] = true;
					Marquer(i, Sale);
					change[i] = t;
				}
			}

			if (toutRedemander)
			{
				toutRedemander = false;
				Debit.Oublier();
				for (int i = 0; i < grille.N; i++) Marquer(i, Sale);
			}
			if (nSales + nFlous == 0) return; // bureau au repos : rien à envoyer

			// The 4 ms wait happens only when nothing was captured and nothing is dirty, so the
			// loop does not spin.
			if (t - dernierEnvoi < Cadence || !Debit.Libre) { if (resultat == Prise.Rien && nSales == 0) reveil.WaitOne(4); return; }

			// Dirty tiles come first; refinement runs only when none remain.
			if (nSales > 0) { EnvoyerChangements(t); return; }
			Retoucher(t);
		}

		// Le mode « fluide » vise 60 ips ; sinon l'intervalle suit le temps d'encodage, entre 16 et 40 ms.
		int Cadence => mode == "fluide" ? 16 : Math.Max(16, Math.Min(40, (int)(msEncodage * 2.2)));

		// --- Écran bloqué ---

		long debutMuet;
		bool vueImage;
		bool muet;

		/// <summary>
		/// Each image resets the timer. After 1.5 s of silence with DXGI, the loop falls back to
		/// GDI; after 4 s, EcranMuet(true) fires once.
		/// </summary>
		void Surveiller(bool ok)
		{
			long t = montre.ElapsedMilliseconds;
			if (ok)
			{
				debutMuet = t;
				if (muet) { muet = false; EcranMuet?.Invoke(false); }
				return;
			}
			// Aucune image depuis 1,5 s avec la duplication DXGI : on repasse temporairement sur GDI.
			if (t - debutMuet > 1500 && capteur is CapteurDxgi)
			{
				Fermer();
				Capteur.ForcerGdi(8000);
			}
			if (t - debutMuet > 4000 && !muet) { muet = true; EcranMuet?.Invoke(true); }
		}
		public event Action<bool> EcranMuet;

		/// <summary>
		/// The only place the counters change; setting the same state does nothing.
		/// </summary>
		void Marquer(int i, byte e)
		{
			byte precedent = etat[i];
			if (precedent == e) return;
			if (precedent == Sale) nSales--; else if (precedent == Flou) nFlous--;
			if (e == Sale) nSales++; else if (e == Flou) nFlous++;
			etat[i] = e;
		}

		unsafe void EnvoyerChangements(long maintenant)
		{
			// Tuiles nettes tant que le volume reste modéré, sinon vidéo. Le seuil monte au mode « net ».
			int seuil = Math.Max(16, grille.N * (mode == "net" ? 30 : 8) / 100);
			// Example: with 1000 tiles, the threshold is 80 normally and 300 in net mode, never
			// below 16.
			if (nSales <= seuil)
			{
				choix.Clear();
				for (int i = 0; i < grille.N; i++) if (etat[i] == Sale) choix.Add(i);
				// Tiles are encoded before the budget check. If they are too large, they are
				// dropped and the screen goes out as video.
				var tuiles = CodecTuiles.Encoder(image, grille, choix);

				// Budget proportionnel au débit mesuré, avec 24 Kio au moins.
				int taille = 0;
				foreach (var t in tuiles) taille += t.Length;
				// Example: at 5 Mbit/s, Part(45) = 28125 bytes, above the 24576 floor.
				if (taille <= Math.Max(24576, Debit.Part(mode == "net" ? 160 : 45)))
				{
					// Tiles are marked Exact only when the message is actually sent.
					foreach (int i in choix) Marquer(i, Exact);
					var message = CodecTuiles.Message(++numero, tuiles);
					Partir(message, Priorite.Normale, maintenant);
					ImagesRetouche++;
					return;
				}
			}
			Video(maintenant);
		}

		// ----- Vidéo pleine image -----

		unsafe void Video(long maintenant)
		{
			// Half resolution is aimed for when the screen exceeds the limits or the rate is under
			// 1.5 Mbit/s.
			int visee = grille.L > MaxL || grille.H > MaxH || Debit.Bits < 1500000 ? 2 : 1;
			// Demi-résolution gardée tant que l'encodage est lent ou que la dernière bascule date de moins de 8 s.
			if (visee == 1 && echelle == 2 && encodeur != null && (msEncodage > 9 || maintenant - depuisMoitie < 8000)) visee = 2;
			// Oversized frames force half resolution and start the 8 s hold.
			if (visee == 1 && depassement > 1.5) { visee = 2; depuisMoitie = maintenant; }
			if (visee == 1 && msEncodage > 30) visee = 2;

			// The encoder and NV12 buffer are rebuilt whenever the scale changes.
			if (encodeur == null || visee != echelle) PreparerVideo(visee);

			double avant = montre.Elapsed.TotalMilliseconds;
			Couleur.VersNv12(image, grille, perimes, nv12, vl, vh, echelle);
			// Débit visé d'après le débit mesuré et la cadence.
			int objectif = (int)Math.Min(Debit.Max, Debit.Bits * 0.9 * Math.Max(Cadence, Debit.Bits < 2500000 ? 50 : 25) / 33.3);
			// Example: 5 Mbit/s with Cadence 16 uses max(16, 25) = 25, giving 5M × 0.9 × 25 / 33.3
			// ≈ 3.38 Mbit/s.
			encodeur.Debit(objectif);
			// A clean frame is requested for the first message ever and the first frame after
			// PreparerVideo.
			bool nettoyage = numero == 0 || premiereVideo;
			byte[] flux = encodeur.Encoder(nv12, nettoyage);
			msEncodage = msEncodage * 0.9 + (montre.Elapsed.TotalMilliseconds - avant) * 0.1;
			// With no output, no message is sent, but dernierEnvoi still advances so the cadence
			// holds.
			if (flux == null) { dernierEnvoi = maintenant; return; }
			// Example: a 20000-byte frame at a 3.2 Mbit/s target gives 160000 × 30 / 3.2M = 1.5;
			// clean frames are left out.
			if (!nettoyage) depassement = depassement * 0.9 + flux.Length * 8.0 * 30 / objectif * 0.1;

			// One bit per tile, least significant bit first; the dirty tiles this frame carries
			// become Flou.
			var map = new byte[(grille.N + 7) / 8];
			for (int i = 0; i < grille.N; i++) if (etat[i] == Sale) { map[i >> 3] |= (byte)(1 << (i & 7)); Marquer(i, Flou); }
			premiereVideo = false;

			var m = new Ecrivain(Msg.Image, flux.Length + map.Length + 16).U32(++numero).U8(nettoyage ? 1 : 0)
				.U16(vl).U16(vh).U16(map.Length).Brut(map).Brut(flux).Fin();
			// Retoucher reads this to detect ongoing motion.
			dernierMouvement = maintenant;
			ImagesVideo++;
			Partir(m, Priorite.Normale, maintenant);
		}

		unsafe void PreparerVideo(int nouvelle)
		{
			encodeur?.Dispose(); encodeur = null;
			if (nv12 != null) { Marshal.FreeHGlobal((IntPtr)nv12); nv12 = null; }
			echelle = nouvelle;
			while (grille.L / echelle > MaxL || grille.H / echelle > MaxH) echelle *= 2;
			if (echelle > 2) throw new NotSupportedException("Écran trop grand");

			// Sizes are rounded up to even and kept at least 64: a width of 1365 becomes 1366.
			vl = Math.Max(64, (grille.L / echelle + 1) & -2);
			vh = Math.Max(64, (grille.H / echelle + 1) & -2);
			encodeur = new EncodeurH264(vl, vh, Debit.Bits);
			int taille = encodeur.TailleNv12;
			nv12 = (byte*)Marshal.AllocHGlobal(taille);
			// Y 16 with chroma 128 is black in video-range NV12.
			for (int i = 0; i < vl * vh; i++) nv12[i] = 16;
			for (int i = vl * vh; i < taille; i++) nv12[i] = 128;

			for (int i = 0; i < grille.N; i++) perimes[i] = true; // la nouvelle résolution a son image propre
			premiereVideo = true;
			// Capping the average keeps the msEncodage > 30 test in Video from forcing half
			// resolution on the very next frame.
			msEncodage = Math.Min(msEncodage, 12);
			depassement = 1;
		}

		unsafe void Retoucher(long maintenant)
		{
			// Retouche en net des tuiles floues stables depuis 160 ms, en petite rafale pendant un mouvement.
			bool enMouvement = maintenant - dernierMouvement <= 120;

			// Budget : ce que le débit mesuré permet sur la période, plancher de sécurité compris.
			int budget = Math.Max(12288, Debit.Part(50));

			choix.Clear();
			// Up to 24 tiles per burst during motion, 144 otherwise; only tiles unchanged for 160
			// ms qualify.
			int plafond = enMouvement ? 24 : 144;
			for (int i = 0; i < grille.N && choix.Count < plafond; i++)
				if (etat[i] == Flou && maintenant - change[i] > 160) choix.Add(i);
			// Nothing is stable yet, so the loop waits 10 ms.
			if (choix.Count == 0) { reveil.WaitOne(10); return; }

			var tuiles = CodecTuiles.Encoder(image, grille, choix);
			// The first tile is always taken, even over budget; later ones are added only while
			// the total fits.
			int pris = 0, combien = 0;
			while (combien < tuiles.Length && (combien == 0 || pris + tuiles[combien].Length <= budget)) pris += tuiles[combien++].Length;
			// Only the first combien × 24 chosen tiles, at most all of them, become Exact; the
			// rest stay Flou for a later pass.
			int repris = Math.Min(choix.Count, combien * 24);
			if (combien < tuiles.Length) Array.Resize(ref tuiles, combien);
			for (int i = 0; i < repris; i++) Marquer(choix[i], Exact);

			Partir(CodecTuiles.Message(++numero, tuiles), Priorite.Normale, maintenant);
			ImagesRetouche++;
		}

		void Partir(byte[] message, Priorite p, long maintenant)
		{
			// The message is registered under the current numero, so callers increment numero
			// before building it.
			dernierEnvoi = maintenant;
			Debit.Parti(numero, message.Length);
			Sortie?.Invoke(message, p);
		}

		// --- Capture ---

		bool GeometrieChangee()
		{
			// Monitors are compared in order by count, name and area.
			var liste = Moniteur.Lister();
			if (liste.Count != Ecrans.Count) return true;
			for (int i = 0; i < liste.Count; i++)
				if (liste[i].Nom != Ecrans[i].Nom || !liste[i].Zone.Equals(Ecrans[i].Zone)) return true;
			return false;
		}

		unsafe bool Ouvrir()
		{
			var liste = Moniteur.Lister();
			if (liste.Count == 0) return false;
			bool autresEcrans = liste.Count != Ecrans.Count || GeometrieChangee();
			Ecrans = liste;
			// An out-of-range request is clamped, and the clamped value is written back.
			int i = Math.Max(0, Math.Min(ecranVoulu, liste.Count - 1));
			ecranVoulu = i;

			var cible = liste[i];
			if (cible.Zone.L <= 0 || cible.Zone.H <= 0) return false;
			capteur = Capteur.Ouvrir(cible);
			// Aucune image encore vue du nouveau capteur.
			vueImage = false;
			// The grid and buffers are rebuilt only when the size or monitor changed; otherwise
			// tile states carry over.
			bool nouvelleGeometrie = grille == null || grille.L != capteur.L || grille.H != capteur.H || i != Ecran;
			Ecran = i;
			if (autresEcrans || nouvelleGeometrie) EcransChanges?.Invoke();
			if (!nouvelleGeometrie) return true;
			Liberer();
			grille = new Grille(capteur.L, capteur.H);
			long octets = (long)grille.L * grille.H * 4;
			image = (byte*)Marshal.AllocHGlobal((IntPtr)octets);
			// Image initiale noire opaque.
			for (long p = 0; p < octets / 4; p++) ((int*)image)[p] = unchecked((int)0xFF000000);
			modifies = new bool[grille.N]; perimes = new bool[grille.N]; etat = new byte[grille.N]; change = new long[grille.N];
			nSales = nFlous = 0;
			// Every tile starts dirty and needing conversion, so the whole screen is sent first.
			for (int j = 0; j < grille.N; j++) { perimes[j] = true; Marquer(j, Sale); }
			encodeur?.Dispose(); encodeur = null; premiereVideo = true;
			Debit.Oublier(); // nouvel écran : les envois en vol sont oubliés
			// The Ecran message with index and size goes out before any tile of the new grid.
			Sortie?.Invoke(new Ecrivain(Msg.Ecran, 64).U8(i).U16(grille.L).U16(grille.H).Fin(), Priorite.Normale);
			Journal.Ecrire($"Écran {i + 1}/{liste.Count} {grille.L}x{grille.H} par {capteur.Nom}");
			return true;
		}
		public event Action EcransChanges;
		/// <summary>
		/// Only the capturer is released; buffers and tile states are kept.
		/// </summary>
		void Fermer() { capteur?.Dispose(); capteur = null; }

		unsafe void Liberer()
		{
			if (image != null) { Marshal.FreeHGlobal((IntPtr)image); image = null; }
			if (nv12 != null) { Marshal.FreeHGlobal((IntPtr)nv12); nv12 = null; }
		}

		/// <summary>
		/// Only signals the loop and wakes it; the thread frees everything itself and is not
		/// awaited.
		/// </summary>
		public void Dispose() { arret = true; reveil.Set(); }
	}
}
