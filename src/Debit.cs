/*
 * Estimates the available send rate, in bits per second, from message numbers and the viewer's
 * acknowledgements, and paces sending. Parti records each message sent and sets the next allowed
 * departure. Accuse removes acknowledged entries and passes the exact match to Mesurer, which
 * updates the round trip, the baseline excess delay (trajet), the measured arrival capacity and
 * the rate. Libre and Part expose the rate to the sender, Plafond caps it, and Oublier drops
 * in-flight entries. Every member locks on the vols queue, so calls from several threads are
 * serialized.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Onyx
{
	// Débit disponible vers le visualiseur, déduit des accusés de réception.
	public sealed class Debit
	{
		public const int Min = 300000;
		public const int Max = 60000000;
		public int Bits { get { lock (vols) return (int)bits; } }
		public int AllerRetourMs { get { lock (vols) return (int)allerRetour; } }
		/// <summary>
		/// Setting the cap also lowers the current rate at once if it is above the cap; the cap
		/// itself never exceeds Max.
		/// </summary>
		public int Plafond { set { lock (vols) { plafond = Math.Min(Max, value); bits = Math.Min(bits, plafond); } } }

		private readonly Queue<Vol> vols = new Queue<Vol>();
		private readonly Queue<Passage> passages = new Queue<Passage>();
		private readonly Stopwatch montre = Stopwatch.StartNew();
		/// <summary>
		/// Starting values: 5 Mbit/s, a baseline of 400 ms and a round trip of 50 ms.
		/// </summary>
		private double bits = 5000000, trajet = 400, minFenetre = 1000, allerRetour = 50;
		private double capacite, sommeDurees;
		private long prochain; // prochain départ autorisé (pacing)
		private long derniereArrivee, debutFenetre;
		/// <summary>
		/// Negative so that the first decrease is not held back.
		/// </summary>
		private long derniereBaisse = -10000;
		private long sommeOctets;
		private int octetsEnVol, plafond = 25000000;

		public bool Libre
		{
			get
			{
				lock (vols)
				{
					if (montre.ElapsedMilliseconds < prochain) return false;
					if (vols.Count == 0) return true;
					// No more than 12 unacknowledged messages. Below that, at 5 Mbit/s with trajet
					// 50 ms, the bound is 625 bytes/ms × 80 ms = 50000 bytes.
					if (vols.Count >= 12) return false;
					// Octets en vol bornés à ce que le débit écoule pendant le trajet (plafonné à 300 ms) plus
					// 30 ms, avec 20 Kio au moins.
					return octetsEnVol < Math.Max(20480, bits / 8000 * (Math.Min(trajet, 300) + 30));
				}
			}
		}

		// Volume transmissible pendant l'intervalle indiqué au débit courant.
		public int Part(int ms)
		{
			// Example: at 5 Mbit/s, Part(45) gives 625 × 45 = 28125 bytes.
			lock (vols) return (int)(bits / 8000 * ms);
		}

		public void Parti(uint numero, int octets)
		{
			lock (vols)
			{
				// At 5 Mbit/s, 50000 bytes take 80 ms to send, so the next departure is 65 ms
				// later. A small message gives a negative delay, so there is no wait.
				vols.Enqueue(new Vol { Numero = numero, Depart = montre.ElapsedMilliseconds, Octets = octets });
				octetsEnVol += octets;
				// Espacement au temps d'émission au débit estimé, moins 15 ms, une seconde au plus.
				prochain = montre.ElapsedMilliseconds + (long)Math.Min(1000, octets * 8000.0 / bits - 15);
			}
		}

		public void Accuse(uint numero, int decodageMs)
		{
			lock (vols)
			{
				// Le temps de décodage du visualiseur, borné à 200 ms, est retiré de la mesure.
				long ici = montre.ElapsedMilliseconds - Math.Min(decodageMs, 200);
				// The signed difference keeps the comparison correct when uint numbers wrap
				// around. Every older entry is dropped as settled, but only the exact match is
				// measured.
				while (vols.Count > 0 && (int)(vols.Peek().Numero - numero) <= 0)
				{
					var v = vols.Dequeue();
					octetsEnVol -= v.Octets;
					// The floor at Depart + 1 keeps the measurement positive after the decoding
					// time is subtracted.
					if (v.Numero == numero) Mesurer(Math.Max(ici, v.Depart + 1), v);
				}
			}
		}

		private void Mesurer(long ici, Vol v)
		{
			// Aller-retour lissé, file comprise.
			double mesure = ici - v.Depart;
			allerRetour = allerRetour * 0.8 + mesure * 0.2;

			// L'excès par rapport au temps d'émission est ce qui s'accumule en bout de ligne. On retient pour
			// chaque fenêtre de dix secondes l'excès le plus faible comme temps de trajet.
			double temps = v.Octets * 8000.0 / Math.Max(bits, capacite);
			// Example: a 120 ms round trip with 80 ms of sending time gives an excess of 40.
			double excesCourant = Math.Max(1, mesure - temps);
			minFenetre = Math.Min(minFenetre, excesCourant);
			// trajet follows new minima at once. Every 10 s it is reset to the window's minimum,
			// which lets it rise again.
			trajet = Math.Min(trajet, excesCourant);
			if (ici - debutFenetre > 10000)
			{
				trajet = minFenetre;
				minFenetre = 1000;
				debutFenetre = ici;
			}

			// Débit d'arrivée : on ne mesure qu'au-dessus de 6000 octets. Les relevés plus anciens que 1,2 s sont
			// retirés de la somme, en en gardant au moins quatre.
			if (v.Octets > 6000)
			{
				// Durée bornée à une demi-milliseconde pour ne jamais diviser par zéro.
				double duree = Math.Max(0.5, ici - Math.Max(derniereArrivee, v.Depart + trajet));
				passages.Enqueue(new Passage { Quand = ici, Octets = v.Octets, Duree = duree });
				sommeOctets += v.Octets;
				sommeDurees += duree;
				while (passages.Count > 4 && ici - passages.Peek().Quand > 1200)
				{
					var vieux = passages.Dequeue();
					sommeOctets -= vieux.Octets;
					sommeDurees -= vieux.Duree;
				}
				// Capacity is computed only once three samples are held.
				if (passages.Count >= 3) capacite = sommeOctets * 8000.0 / sommeDurees;
			}
			derniereArrivee = ici;

			double excedent = excesCourant - trajet;
			// Bien au-dessus du minimum observé : la file s'allonge, le lien est saturé. La baisse se répète au
			// plus une fois par aller-retour, 300 ms au plus.
			if (excedent > 35 + trajet / 5 && ici - derniereBaisse > Math.Min(300, allerRetour + 40))
			{
				// Jamais sous Min.
				// Example: 10 Mbit/s with a capacity of 8 gives min(9, max(6.8, 4)) = 6.8 Mbit/s.
				// With no capacity yet, the cut is 30%.
				bits = Math.Max(Min, capacite > 0 ? Math.Min(bits * 0.9, Math.Max(capacite * 0.85, bits * 0.4)) : bits * 0.7);
				derniereBaisse = ici;
			}
			else if (excedent < 22 && v.Octets > 6000)
			{
				// Plafonné par la capacité mesurée.
				bool marge = capacite > 0 && bits < capacite * 0.9;
				// Below 90% of capacity the rate grows 20%, up to 92% of capacity. Otherwise it
				// grows 0.8% per acknowledgement: 10 → 10.08 Mbit/s.
				bits = Math.Min(plafond, marge ? Math.Min(bits * 1.2, capacite * 0.92) : bits * 1.008);
			}
		}

		// Oublie les envois en vol, par exemple après un changement d'écran ou une demande de renvoi.
		public void Oublier()
		{
			// Measured values are kept. Later acknowledgements for forgotten numbers find no
			// entry.
			lock (vols) { vols.Clear(); octetsEnVol = 0; prochain = 0; }
		}
		private struct Vol { public uint Numero; public long Depart; public int Octets; }
		private struct Passage { public long Quand; public int Octets; public double Duree; }
	}
}
