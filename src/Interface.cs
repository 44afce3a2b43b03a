/*
 * Drives a 2-pixel status strip and formats values for display in French. Veine stacks a faint
 * base line, a sliding highlight and a full-width overlay, and Passer switches between "appel",
 * "lien" and any other state. Texte turns IDs, codes, byte counts, durations and Unix-millisecond
 * timestamps into short strings. Fenetres applies window attributes once a handle exists and
 * brings a window forward. LignePoste builds its Detail line from its fields through Texte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Onyx
{
    /// <summary>
    /// La veine qui pulse au bas de la fenêtre : le souffle de la ligne.
    /// Tout passe ici plutôt que par des ProgressBar.
    /// </summary>
    public sealed class Veine : Grid
    {
        /// <summary>
        /// Sits above the other children and fades to 1 for "lien" and to 0 for any other state.
        /// </summary>
        readonly Border plein = new Border { Background = Brushes.White, Opacity = 0, Height = 2 };
        /// <summary>
        /// Left-aligned, so the transform's X is the highlight's left edge. It is visible only in
        /// "appel".
        /// </summary>
        readonly Border eclat = new Border
        {
            Background = Brushes.White, Height = 2, Width = 110,
            HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed,
        };
        readonly TranslateTransform t = new TranslateTransform();
        string etat = "";

        public Veine()
        {
            Height = 2;
            // The sweep starts at -110 and ends at ActualWidth, fully outside the strip at both
            // ends, so clipping hides it there.
            ClipToBounds = true;
            // Children are drawn in order: the base line, then the highlight, then the overlay on
            // top.
            Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)), Height = 1 });
            eclat.RenderTransform = t;
            Children.Add(eclat);
            Children.Add(plein);
            // The sweep's end value is captured from ActualWidth when it starts, so a resize
            // restarts it with the new width.
            SizeChanged += (_, __) => { if (etat == "appel") Courir(); };
        }

        /// <summary>appel : un point qui court ; lien : plein ; sinon : éteinte.</summary>
        public void Passer(string nouvel)
        {
            // Passing the current state again returns early, so running animations are not
            // restarted.
            if (nouvel == etat) return;
            etat = nouvel;
            // Passing null removes any running sweep before the new state is applied.
            t.BeginAnimation(TranslateTransform.XProperty, null);
            eclat.Visibility = nouvel == "appel" ? Visibility.Visible : Visibility.Collapsed;
            if (nouvel == "appel") Courir();
            plein.BeginAnimation(OpacityProperty, new DoubleAnimation(nouvel == "lien" ? 1 : 0, TimeSpan.FromMilliseconds(320)));
        }

        void Courir()
        {
            // The width is 0 before layout, and the SizeChanged handler starts the sweep later.
            if (ActualWidth <= 0) return;
            // With client-area animation turned off, the highlight stays centred: on a 300-wide
            // strip, X = 95, covering 95 to 205.
            if (!SystemParameters.ClientAreaAnimation) { t.X = ActualWidth / 2 - 55; return; }
            t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-110, ActualWidth, TimeSpan.FromSeconds(1.5))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        }
    }

    public static class Texte
    {
        /// <summary>9 chiffres → « 123 456 789 ».</summary>
        public static string Numero(long n) => n > 0 ? n.ToString("000 000 000", CultureInfo.InvariantCulture) : "";

        /// <summary>
        /// Only 6-character strings are split 3+3, so "abcdef" gives "abc def". Null and other
        /// lengths are returned unchanged.
        /// </summary>
        public static string Code(string c) => c != null && c.Length == 6 ? c.Substring(0, 3) + " " + c.Substring(3) : c;

        /// <summary>
        /// Thresholds are powers of 1024 and use the current culture. For example, 1536 gives "2
        /// Ko", and 1572864 gives 1.5 Mo.
        /// </summary>
        public static string Octets(double o)
        {
            if (o < 1024) return string.Format("{0:0} o", o);
            if (o < 1024.0 * 1024) return string.Format("{0:0} Ko", o / 1024);
            if (o < 1024.0 * 1024 * 1024) return string.Format("{0:0.#} Mo", o / (1024.0 * 1024));
            return string.Format("{0:0.#} Go", o / (1024.0 * 1024 * 1024));
        }

        /// <summary>
        /// Values are truncated, not rounded: 90 minutes gives "1 h 30", and 36 hours gives "36 h
        /// 00" because days start at 2. Negative spans give "0 s".
        /// </summary>
        public static string Duree(TimeSpan d)
        {
            if (d.TotalDays >= 2) return string.Format("{0} jours", (int)d.TotalDays);
            if (d.TotalHours >= 1) return string.Format("{0} h {1:00}", (int)d.TotalHours, d.Minutes);
            if (d.TotalMinutes >= 1) return string.Format("{0} min", (int)d.TotalMinutes);
            return string.Format("{0} s", Math.Max(0, (int)d.TotalSeconds));
        }

        /// <summary>
        /// The cast drops fractional milliseconds before the result is converted to local time.
        /// </summary>
        public static DateTime Date(double ms) => DateTimeOffset.FromUnixTimeMilliseconds((long)ms).LocalDateTime;

        public static string Quand(DateTime d)
        {
            var il = DateTime.Now - d;
            // A future date makes the difference negative, so it also lands here.
            if (il.TotalMinutes < 1) return "à l'instant";
            if (il.TotalMinutes < 60) return string.Format("il y a {0} min", (int)il.TotalMinutes);
            if (d.Date == DateTime.Today) return string.Format("aujourd'hui à {0:HH:mm}", d);
            if (d.Date == DateTime.Today.AddDays(-1)) return string.Format("hier à {0:HH:mm}", d);
            // Older dates use French month names, and the year appears only outside the current
            // year.
            if (d.Year != DateTime.Today.Year) return d.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("fr-FR"));
            return d.ToString("d MMMM", CultureInfo.GetCultureInfo("fr-FR"));
        }
    }

    /// <summary>Thème sombre, coins arrondis et couleur de bordure Windows 11.</summary>
    public static class Fenetres
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int n);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);

        /// <summary>
        /// If the handle already exists, the attributes are applied now; otherwise they are applied
        /// on SourceInitialized. The DWM return codes are ignored.
        /// </summary>
        public static void Habiller(Window f, bool arrondir = true)
        {
            void Faire()
            {
                IntPtr h = new WindowInteropHelper(f).Handle;
                int sombre = 1, coins = arrondir ? 2 : 1, ombre = 0x002A2624;
                DwmSetWindowAttribute(h, 20, ref sombre, 4);
                DwmSetWindowAttribute(h, 33, ref coins, 4);
                DwmSetWindowAttribute(h, 34, ref ombre, 4);
            }
            if (new WindowInteropHelper(f).Handle != IntPtr.Zero) Faire();
            else f.SourceInitialized += (a, _) => Faire();
        }

        /// <summary>Sort du plateau et passe au premier plan.</summary>
        public static void Montrer(Window f)
        {
            // Show comes first so that a hidden window has a handle before it is activated and
            // passed to SetForegroundWindow.
            f.Show();
            if (f.WindowState == WindowState.Minimized) f.WindowState = WindowState.Normal;
            f.Activate();
            SetForegroundWindow(new WindowInteropHelper(f).Handle);
        }
    }

    /// <summary>Une ligne de la liste : ce qui s'affiche et ce qui sert à agir.</summary>
    public sealed class LignePoste
    {
        /// <summary>
        /// Only Nom, Entete and EnLigne are settable properties. The public fields feed Detail.
        /// </summary>
        public long Id;
        public string Nom { get; set; }
        public string Groupe = "";
        public string Note = "";
        public bool Permanent;
        public string Machine = "";
        public string Systeme = "";
        public double Vu;
        public double Derniere;

        /// <summary>Titre de section, vide s'il n'y en a pas.</summary>
        public string Entete { get; set; }
        public Visibility EnteteVisible => string.IsNullOrEmpty(Entete) ? Visibility.Collapsed : Visibility.Visible;
        public bool EnLigne { get; set; }
        public Brush Couleur => (Brush)Application.Current.Resources[EnLigne ? "Vert" : "Surface3"];
        public string Detail
        {
            get
            {
                // For example, Id 123456789, Machine equal to Nom, Systeme "Windows 11", and last
                // seen 5 minutes ago while offline give "123 456 789, Win 11, vu il y a 5 min".
                var l = new List<string> { Texte.Numero(Id) };
                if (Machine != "" && !Machine.Equals(Nom, StringComparison.OrdinalIgnoreCase)) l.Add(Machine);
                if (Systeme != "") l.Add(Systeme.Replace("Windows ", "Win "));
                if (!EnLigne && Vu > 0) l.Add("vu " + Texte.Quand(Texte.Date(Vu)));
                return string.Join(", ", l);
            }
        }
    }

    /// <summary>
    /// Holds strings that are already formatted, and does no formatting itself.
    /// </summary>
    public sealed class LigneHistorique
    {
        public string Nom { get; set; }
        public string Numero { get; set; }
        public string Quand { get; set; }
        public string Duree { get; set; }
    }
}
