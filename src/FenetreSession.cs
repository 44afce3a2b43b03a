/*
 * The technician's window for one session: the workstation's screen in a SurfaceVideo that sends
 * the mouse back, a bar with the state, the commands and the end button, and a side panel with the
 * chat and the workstation's files (GestionFichiers). Messages from the session go to the panel
 * they belong to, everything else to the screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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
        string actuel = "";

        public FenetreSession(Appli appli, SessionTech s)
        {
            this.appli = appli;
            session = s;
            Style = (Style)FindResource("Fenetre");
            Title = "Onyx – " + (s.Nom ?? Texte.Numero(s.Cible));
            Width = 1280; Height = 800;
            etat.Style = (Style)FindResource("Corps");
            dossier.Style = (Style)FindResource("Discret");
            defil.Content = bulles;

            fichiers = new GestionFichiers((m, p) => session.Envoyer(m, p));
            fichiers.Listage += j => Dispatcher.BeginInvoke(new Action(() => Lister(j)));
            fichiers.Probleme += t => Dispatcher.BeginInvoke(new Action(() => etat.Text = t));
            fichiers.Termine += t => Dispatcher.BeginInvoke(new Action(() => etat.Text = t.Nom + (t.Erreur == null ? " : transféré" : " : " + t.Erreur)));
            surface.Envoi += m => session.Envoyer(m, Priorite.Haute);
            surface.Panne += t => Dispatcher.BeginInvoke(new Action(() => etat.Text = "Affichage impossible : " + t));

            var barre = new DockPanel { Margin = new Thickness(8) };
            var terminer = Bouton("Terminer", "Danger", () => Close());
            DockPanel.SetDock(terminer, Dock.Right);
            barre.Children.Add(terminer);
            var commandes = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var (texte, cmd) in new[] { ("Redémarrer", "redemarrer"), ("Droits administrateur", "droits"), ("Mettre à jour Onyx", "maj"), ("Gestionnaire des tâches", "lancer") })
                commandes.Children.Add(Bouton(texte, "Secondaire", () => session.Commande(cmd, cmd == "lancer" ? "taches" : null)));
            DockPanel.SetDock(commandes, Dock.Right);
            barre.Children.Add(commandes);
            barre.Children.Add(etat);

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
            panneau.Children.Add(new TextBlock { Text = "Discussion", Style = (Style)FindResource("SousTitre") });
            panneau.Children.Add(defil);
            panneau.Children.Add(saisie);
            panneau.Children.Add(new TextBlock { Text = "Fichiers du poste", Style = (Style)FindResource("SousTitre"), Margin = new Thickness(0, 16, 0, 4) });
            panneau.Children.Add(dossier);
            panneau.Children.Add(liste);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            actions.Children.Add(Bouton("Dossier parent", "Secondaire", () => fichiers.Lister(actuel == "" ? "" : Path.GetDirectoryName(actuel.TrimEnd('\\')) ?? "")));
            actions.Children.Add(Bouton("Envoyer ici…", "Secondaire", Envoyer));
            panneau.Children.Add(actions);

            var racine = new DockPanel();
            DockPanel.SetDock(barre, Dock.Top);
            DockPanel.SetDock(panneau, Dock.Right);
            racine.Children.Add(barre);
            racine.Children.Add(panneau);
            racine.Children.Add(surface);
            Content = racine;

            session.EtatChange += () => Dispatcher.BeginInvoke(new Action(Actualiser));
            session.Recu += Recevoir;
            Closed += (_, __) => { session.Terminer(); fichiers.Dispose(); appli.SessionFermee(this); };
            Actualiser();
        }

        Button Bouton(string texte, string style, Action a)
        {
            var b = new Button { Content = texte, Style = (Style)FindResource(style), Margin = new Thickness(4, 0, 0, 0) };
            b.Click += (_, __) => a();
            return b;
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
                    fichiers.Traiter(m);
                    break;
                case Msg.Chat:
                    var texte = new Lecteur(m, 1).Json().Texte("texte", "");
                    Dispatcher.BeginInvoke(new Action(() => Bulles.Ajouter(bulles, defil, texte, moi: false)));
                    break;
                case Msg.Avis:
                    var avis = new Lecteur(m, 1).Json().Texte("texte", "");
                    Dispatcher.BeginInvoke(new Action(() => etat.Text = avis));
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

        /// <summary>Un dossier s'ouvre ; un fichier part dans les Téléchargements de ce PC.</summary>
        void Ouvrir(ListBoxItem i)
        {
            if (!(i?.Tag is Json e)) return;
            if (e.Vrai("d")) { fichiers.Lister(e.Texte("c", "")); return; }
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            fichiers.Recuperer(e.Texte("c", ""), e.Texte("n", ""), false, e.Long("t", 0), local);
        }

        void Envoyer()
        {
            if (actuel == "") { etat.Text = "Ouvrez d'abord un dossier du poste."; return; }
            var choix = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
            if (choix.ShowDialog(this) == true) fichiers.Envoyer(choix.FileNames, actuel);
        }
    }
}
