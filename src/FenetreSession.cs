/*
 * The technician's window for one session: the workstation's screen in a SurfaceVideo that sends
 * the mouse back, and the keyboard while it has the focus; a bar with the state, the commands
 * (Ctrl+Alt+Del, lock and the administration shortcuts in one menu) and the end button; a bar for
 * the view (mode, screen, view only, real size); and a side panel with the machine details, the
 * chat and the workstation's files (GestionFichiers). Messages from the session go to the panel
 * they belong to, everything else to the screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Onyx
{
    public sealed class FenetreSession : Window
    {
        readonly Appli appli;
        readonly SessionTech session;
        readonly SurfaceVideo surface = new SurfaceVideo();
        readonly GestionFichiers fichiers;
        readonly TextBlock etat = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        readonly StackPanel bulles = new StackPanel();
        readonly ScrollViewer defil = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 220 };
        readonly TextBlock dossier = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        readonly ListBox liste = new ListBox { Height = 240 };
        readonly ComboBox ecrans = new ComboBox { Width = 110, Margin = new Thickness(8, 0, 0, 0) };
        readonly TextBlock details = new TextBlock();
        /// <summary>Les touches enfoncées là-bas, relâchées quand l'écran perd le clavier.</summary>
        readonly HashSet<(int Vk, int Balayage, int Etendue)> enfoncees = new HashSet<(int, int, int)>();
        bool clavier;
        string actuel = "";

        static readonly string[] Modes = { "auto", "fluide", "net" };
        /// <summary>Les raccourcis d'administration que Machine.Lancer connaît.</summary>
        static readonly (string Texte, string Cle)[] Raccourcis =
        {
            ("Gestionnaire des tâches", "taches"), ("Paramètres", "parametres"), ("Applications", "applications"),
            ("Windows Update", "maj"), ("Réseau", "reseau"), ("Panneau de configuration", "panneau"),
            ("Gestionnaire de périphériques", "peripheriques"), ("Gestion des disques", "disques"), ("Services", "services"),
            ("Observateur d'événements", "evenements"), ("Éditeur du Registre", "registre"), ("Invite de commandes", "invite"),
            ("PowerShell", "powershell"), ("Explorateur", "explorateur"), ("Informations système", "systeme"),
        };

        public FenetreSession(Appli appli, SessionTech s)
        {
            this.appli = appli;
            session = s;
            Style = (Style)FindResource("Fenetre");
            Title = "Onyx – " + (s.Nom ?? Texte.Numero(s.Cible));
            Width = 1280; Height = 800;
            etat.Style = (Style)FindResource("Corps");
            dossier.Style = (Style)FindResource("Discret");
            details.Style = (Style)FindResource("Discret");
            defil.Content = bulles;

            fichiers = new GestionFichiers((m, p) => session.Envoyer(m, p));
            fichiers.Listage += j => Dispatcher.BeginInvoke(new Action(() => Lister(j)));
            fichiers.Probleme += t => Dispatcher.BeginInvoke(new Action(() => etat.Text = t));
            fichiers.Termine += t => Dispatcher.BeginInvoke(new Action(() => etat.Text = t.Nom + (t.Erreur == null ? " : transféré" : " : " + t.Erreur)));
            surface.Envoi += m => session.Envoyer(m, Priorite.Haute);
            surface.Panne += t => Dispatcher.BeginInvoke(new Action(() => etat.Text = "Affichage impossible : " + t));
            surface.Focalisee += Clavier;
            ComponentDispatcher.ThreadFilterMessage += Touche;

            var barre = new DockPanel { Margin = new Thickness(8) };
            var terminer = Bouton("Terminer", "Danger", () => Close());
            DockPanel.SetDock(terminer, Dock.Right);
            barre.Children.Add(terminer);
            var commandes = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var (texte, cmd) in new[] { ("Redémarrer", "redemarrer"), ("Droits administrateur", "droits"), ("Mettre à jour Onyx", "maj"), ("Gestionnaire des tâches", "lancer"), ("Ctrl+Alt+Suppr", "ctrlaltsuppr") })
                commandes.Children.Add(Bouton(texte, "Secondaire", () => session.Commande(cmd, cmd == "lancer" ? "taches" : null)));
            var outils = new ContextMenu();
            outils.Items.Add(Element("Verrouiller le poste", () => session.Commande("verrouiller")));
            outils.Items.Add(new Separator());
            foreach (var (texte, cle) in Raccourcis) outils.Items.Add(Element(texte, () => session.Commande("lancer", cle)));
            var menu = Bouton("Outils", "Secondaire", () => outils.IsOpen = true);
            menu.ContextMenu = outils;
            commandes.Children.Add(menu);
            DockPanel.SetDock(commandes, Dock.Right);
            barre.Children.Add(commandes);
            barre.Children.Add(etat);

            var vue = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 8) };
            var mode = new ComboBox { Width = 130, ItemsSource = new[] { "Automatique", "Fluide", "Net" }, SelectedIndex = Math.Max(0, Array.IndexOf(Modes, s.ModeActuel)) };
            mode.SelectionChanged += (_, __) => session.Mode(Modes[mode.SelectedIndex]);
            ecrans.SelectionChanged += (_, __) => { if (ecrans.SelectedIndex >= 0) session.ChoisirEcran(ecrans.SelectedIndex); };
            vue.Children.Add(mode);
            vue.Children.Add(ecrans);
            vue.Children.Add(Case("Voir seulement", v => surface.SansControle = v));
            vue.Children.Add(Case("Taille réelle", v => surface.TailleReelle = v));

            var saisie = new TextBox { Margin = new Thickness(0, 6, 0, 0) };
            saisie.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter || saisie.Text.Trim() == "") return;
                session.Envoyer(Ecrivain.Json(Msg.Chat, new Json { ["texte"] = saisie.Text }));
                Bulles.Ajouter(bulles, defil, saisie.Text, moi: true);
                saisie.Text = "";
            };
            liste.MouseDoubleClick += (_, __) => Ouvrir(liste.SelectedItem as ListBoxItem);
            var panneau = new StackPanel { Width = 300, Margin = new Thickness(8) };
            panneau.Children.Add(new TextBlock { Text = "Poste", Style = (Style)FindResource("SousTitre") });
            panneau.Children.Add(details);
            panneau.Children.Add(new TextBlock { Text = "Discussion", Style = (Style)FindResource("SousTitre"), Margin = new Thickness(0, 16, 0, 0) });
            panneau.Children.Add(defil);
            panneau.Children.Add(saisie);
            panneau.Children.Add(new TextBlock { Text = "Fichiers du poste", Style = (Style)FindResource("SousTitre"), Margin = new Thickness(0, 16, 0, 4) });
            panneau.Children.Add(dossier);
            panneau.Children.Add(liste);
            var actions = new WrapPanel();
            actions.Children.Add(Bouton("Dossier parent", "Secondaire", () => fichiers.Lister(actuel == "" ? "" : Path.GetDirectoryName(actuel.TrimEnd('\\')) ?? "")));
            actions.Children.Add(Bouton("Récupérer la sélection", "Secondaire", () => Recuperer(liste.SelectedItem as ListBoxItem)));
            actions.Children.Add(Bouton("Envoyer ici…", "Secondaire", Envoyer));
            actions.Children.Add(Bouton("Envoyer un dossier…", "Secondaire", EnvoyerDossier));
            var nom = new TextBox { Width = 160, ToolTip = "Nom du nouveau dossier" };
            actions.Children.Add(nom);
            actions.Children.Add(Bouton("Nouveau dossier", "Secondaire", () => NouveauDossier(nom.Text.Trim())));
            actions.Children.Add(Bouton("Annuler les transferts", "Secondaire", Annuler));
            foreach (Control c in actions.Children) c.Margin = new Thickness(0, 6, 4, 0);
            panneau.Children.Add(actions);
            var cote = new ScrollViewer { Content = panneau, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            var racine = new DockPanel();
            DockPanel.SetDock(barre, Dock.Top);
            DockPanel.SetDock(vue, Dock.Top);
            DockPanel.SetDock(cote, Dock.Right);
            racine.Children.Add(barre);
            racine.Children.Add(vue);
            racine.Children.Add(cote);
            racine.Children.Add(surface);
            Content = racine;

            session.EtatChange += () => Dispatcher.BeginInvoke(new Action(Actualiser));
            session.EtatChange += () => { if (session.Etat == EtatTech.Reprise) fichiers.Reinitialiser(); };
            session.Recu += Recevoir;
            session.InfosChange += () => Dispatcher.BeginInvoke(new Action(() => details.Text = Details(session.Infos)));
            if (session.Infos != null) details.Text = Details(session.Infos);
            Closed += (_, __) => { ComponentDispatcher.ThreadFilterMessage -= Touche; session.Terminer(); fichiers.Dispose(); appli.SessionFermee(this); };
            Actualiser();
        }

        Button Bouton(string texte, string style, Action a)
        {
            var b = new Button { Content = texte, Style = (Style)FindResource(style), Margin = new Thickness(4, 0, 0, 0) };
            b.Click += (_, __) => a();
            return b;
        }

        MenuItem Element(string texte, Action a)
        {
            var m = new MenuItem { Header = texte };
            m.Click += (_, __) => a();
            return m;
        }

        CheckBox Case(string texte, Action<bool> a)
        {
            var c = new CheckBox { Content = texte, Foreground = (System.Windows.Media.Brush)FindResource("Texte"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            c.Click += (_, __) => a(c.IsChecked == true);
            return c;
        }

        /// <summary>Le clavier va au poste tant que l'écran a le focus ; à la perte, ce qui reste enfoncé là-bas est relâché.</summary>
        void Clavier(bool oui)
        {
            clavier = oui;
            if (oui)
            {
                int verrous = (Keyboard.IsKeyToggled(Key.CapsLock) ? 1 : 0) | (Keyboard.IsKeyToggled(Key.NumLock) ? 2 : 0) | (Keyboard.IsKeyToggled(Key.Scroll) ? 4 : 0);
                session.Envoyer(new Ecrivain(Msg.Verrous, 1).U8(verrous).Fin());
                return;
            }
            foreach (var t in enfoncees) Frapper(t, true);
            enfoncees.Clear();
        }

        /// <summary>Hors « voir seulement », WM_KEYDOWN, WM_KEYUP, WM_SYSKEYDOWN et WM_SYSKEYUP partent au poste, et pas à cette fenêtre (Alt+F4 compris).</summary>
        void Touche(ref MSG m, ref bool traite)
        {
            if (!clavier || surface.SansControle || m.message != 0x100 && m.message != 0x101 && m.message != 0x104 && m.message != 0x105) return;
            long lp = (long)m.lParam;
            var t = (Vk: (int)m.wParam & 0xFFFF, Balayage: (int)(lp >> 16) & 0xFF, Etendue: (int)(lp >> 24) & 1);
            bool haut = m.message == 0x101 || m.message == 0x105;
            if (haut) enfoncees.Remove(t); else enfoncees.Add(t);
            Frapper(t, haut);
            traite = true;
        }

        void Frapper((int Vk, int Balayage, int Etendue) t, bool haut) =>
            session.Envoyer(new Ecrivain(Msg.Touche, 5).U16(t.Vk).U16(t.Balayage).U8(t.Etendue | (haut ? 2 : 0)).Fin());

        static string Details(Json j)
        {
            return string.Join("\n", new[]
            {
                j.Texte("nom", "") + (j.Texte("utilisateur", "") != "" ? " · " + j.Texte("utilisateur", "") : ""),
                j.Texte("systeme", "") + " (" + j.Texte("build", "") + ")",
                j.Texte("modele", ""),
                j.Texte("processeur", "") + " · " + j.Entier("coeurs", 0) + " cœurs",
                "Mémoire : " + Texte.Octets(j.Nombre("memoireLibre", 0)) + " libres sur " + Texte.Octets(j.Nombre("memoire", 0)),
            }.Concat(j.Liste("disques").Select(d => d.Texte("nom", "") + " : " + Texte.Octets(d.Nombre("libre", 0)) + " libres sur " + Texte.Octets(d.Nombre("total", 0))))
             .Concat(new[] { "IP : " + string.Join(", ", j.Textes("ip")), "Allumé depuis " + Texte.Duree(TimeSpan.FromSeconds(j.Nombre("demarre", 0))), "Onyx " + j.Texte("version", "") }));
        }

        void Actualiser()
        {
            etat.Text = session.Texte + (session.Verification != null ? " · vérification " + session.Verification : "");
            if (session.Etat == EtatTech.Active && actuel == "" && liste.Items.Count == 0) fichiers.Lister("");
        }

        void Recevoir(byte[] m)
        {
            switch ((Msg)m[0])
            {
                case Msg.Fichier: case Msg.FichierDonnees: case Msg.FichierAccuse:
                    lock (fichiers) fichiers.Traiter(m);
                    break;
                case Msg.Chat:
                    var texte = new Lecteur(m, 1).Json().Texte("texte", "");
                    Dispatcher.BeginInvoke(new Action(() => Bulles.Ajouter(bulles, defil, texte, moi: false)));
                    break;
                case Msg.Avis:
                    var avis = new Lecteur(m, 1).Json().Texte("texte", "");
                    Dispatcher.BeginInvoke(new Action(() => etat.Text = avis));
                    break;
                case Msg.Ecrans:
                    int n = new Lecteur(m, 1).U8();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ecrans.Items.Count == n) return;
                        int choisi = ecrans.SelectedIndex;
                        ecrans.ItemsSource = Enumerable.Range(1, n).Select(i => "Écran " + i).ToList();
                        ecrans.SelectedIndex = Math.Min(Math.Max(0, choisi), n - 1);
                    }));
                    break;
                default: surface.Recevoir(m); break;
            }
        }

        void Lister(Json j)
        {
            actuel = j.Texte("chemin", "");
            dossier.Text = actuel == "" ? "Lecteurs" : actuel;
            liste.Items.Clear();
            foreach (var e in j.Liste("elements").OrderBy(e => !e.Vrai("d")).ThenBy(e => e.Texte("n", "")))
                liste.Items.Add(new ListBoxItem { Content = e.Texte("n", "") + (e.Vrai("d") ? "\\" : "  " + Texte.Octets(e.Nombre("t", 0))), Tag = e });
        }

        /// <summary>Un dossier s'ouvre ; un fichier est récupéré.</summary>
        void Ouvrir(ListBoxItem i)
        {
            if (i?.Tag is Json e && e.Vrai("d")) fichiers.Lister(e.Texte("c", ""));
            else Recuperer(i);
        }

        /// <summary>Le fichier ou le dossier part dans les Téléchargements de ce PC ; pas un lecteur entier, dont les chemins resteraient absolus.</summary>
        void Recuperer(ListBoxItem i)
        {
            if (!(i?.Tag is Json e) || !DossierOuvert()) return;
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            fichiers.Recuperer(e.Texte("c", ""), e.Texte("n", ""), e.Vrai("d"), e.Long("t", 0), local);
        }

        bool DossierOuvert()
        {
            if (actuel == "") etat.Text = "Ouvrez d'abord un dossier du poste.";
            return actuel != "";
        }

        void Envoyer()
        {
            if (!DossierOuvert()) return;
            var choix = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
            if (choix.ShowDialog(this) == true) fichiers.Envoyer(choix.FileNames, actuel);
        }

        void EnvoyerDossier()
        {
            if (!DossierOuvert()) return;
            using (var choix = new System.Windows.Forms.FolderBrowserDialog())
                if (choix.ShowDialog() == System.Windows.Forms.DialogResult.OK) fichiers.Envoyer(new[] { choix.SelectedPath }, actuel);
        }

        void NouveauDossier(string nom)
        {
            if (nom == "" || nom.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) etat.Text = "Tapez un nom de dossier valable.";
            else if (DossierOuvert()) fichiers.NouveauDossier(actuel, nom);
        }

        /// <summary>Du dernier au premier, pour qu'une place libérée ne lance pas le suivant ; le verrou écarte Traiter, qui allonge Tous et écrit les fichiers.</summary>
        void Annuler()
        {
            lock (fichiers) foreach (var t in Enumerable.Reverse(fichiers.Tous)) fichiers.Annuler(t);
        }
    }
}
