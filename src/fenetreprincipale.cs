/*
 * Drives the main window: it shows this PC's number and code from appli.Poste, lets a technician
 * start one SessionTech at a time toward another PC by code, consent or permanent password, and
 * lists saved machines and session history fetched through appli.Rpc. The appli events Change and
 * Presence feed Actualiser and PresenceChange, which re-read shared state and redraw; both are
 * unhooked when the window closes. Every confirmation uses one in-window dialogue on the Voile
 * overlay. Dialogue stores an async action that returns null to close or an error text to show,
 * DialogueOuiClic runs it, and DialogueNonClic closes the overlay and runs the optional cancel
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Onyx
{
    /// <summary>
    /// La fenêtre principale : numéro et code pour se faire aider, saisie pour aider un autre poste,
    /// historique et réglages.
    /// </summary>
    public partial class FenetrePrincipale : Window
    {
        private readonly Appli appli;
        /// <summary>
        /// The outgoing session, or null. Appeler refuses to start another while it is set; the
        /// session's state handler clears it when the session first becomes Active or when it ends.
        /// </summary>
        SessionTech appel;
        /// <summary>
        /// Confirm action and optional cancel callback of the dialogue on screen. DialogueOuiClic
        /// compares dialogueAction after awaiting to tell whether a different dialogue replaced the
        /// one it ran.
        /// </summary>
        private Func<Task<string>> dialogueAction;
        private Action dialogueAnnule;
        /// <summary>
        /// Whether an account existed at the previous Actualiser, so saved machines are loaded or
        /// cleared only when that changes.
        /// </summary>
        private bool compteAvant;
        /// <summary>
        /// enMiseEnForme stops NumeroTape from re-entering when it rewrites the Text it reacts to;
        /// rechercheEnCours keeps ActualiserReglages off the update button while a manual check
        /// runs.
        /// </summary>
        private bool enMiseEnForme, rechercheEnCours;
        /// <summary>
        /// Result message of the last manual update check, shown in place of the default text while
        /// no update is ready.
        /// </summary>
        private string majTexte;
        /// <summary>
        /// Unfiltered machines from the last successful ChargerPostes; Filtrer derives the
        /// displayed list from it and sets row headers on these objects.
        /// </summary>
        private List<LignePoste> postes = new List<LignePoste>();

        public FenetrePrincipale(Appli appli)
        {
            this.appli = appli;
            InitializeComponent();
            Fenetres.Habiller(this, true);
            appli.Change += Actualiser;
            appli.Presence += PresenceChange;
            // Removing the handlers on close stops appli from calling into a closed window. An
            // outgoing session that has not reached Active is ended; one already Active is not
            // ended here.
            Closed += (_, __) =>
            {
                appli.Change -= Actualiser;
                appli.Presence -= PresenceChange;
                if (appel != null && appel.Etat != EtatTech.Active) { appel.Terminer(); }
            };
            StateChanged += (_, __) =>
            {
                Racine.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
                AgrandirBtn.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            };
            PreviewKeyDown += (_, e) =>
            {
                // Escape cancels the dialogue only while its cancel button is enabled, so it
                // cannot interrupt an action that has disabled both buttons or the install stage.
                if (e.Key == Key.Escape && Voile.Visibility == Visibility.Visible && DialogueNon.IsEnabled)
                {
                    DialogueNonClic(null, null);
                    e.Handled = true;
                }
            };
            // First fill, before any Change event arrives.
            Actualiser();
        }

        private void Reduire(object s, RoutedEventArgs e) { WindowState = WindowState.Minimized; }

        private void Agrandir(object s, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Fermer(object s, RoutedEventArgs e) { Close(); }

        private static void Voir(UIElement e, bool oui)
        {
            e.Visibility = oui ? Visibility.Visible : Visibility.Collapsed;
        }

        private Brush Pinceau(string nom)
        {
            return (Brush)FindResource(nom);
        }

        /// <summary>
        /// Rebuilds the home view, navigation and settings from appli state. It runs on every
        /// Change, so each step sets values outright rather than toggling them. A number of 0 or
        /// less shows "..." and disables copying.
        /// </summary>
        private void Actualiser()
        {
            IPosteVue poste = appli.Poste;
            Numero.Text = poste.Numero > 0 ? Texte.Numero(poste.Numero) : "...";
            Code.Text = Texte.Code(poste.Code);
            CopierBtn.IsEnabled = poste.Numero > 0;
            CePcAide.Text = poste.Permanent
                ? "Donnez ce numéro et ce code à la personne qui vous aide. L'accès permanent est actif : votre technicien peut aussi entrer avec son mot de passe."
                : "Donnez ce numéro et ce code à la personne qui vous aide, et gardez Onyx ouvert.";
            // When the poste reports EnLigne, the relay's own state is shown instead. HorsLigne is
            // red, EnLigne green, and any other state amber.
            EtatRelais relais = poste.Relais == EtatRelais.EnLigne ? appli.Relais.Etat : poste.Relais;
            RelaisPoint.Fill = Pinceau(relais == EtatRelais.HorsLigne ? "Rouge" : relais == EtatRelais.EnLigne ? "Vert" : "Ambre");
            RelaisTexte.Text = relais == EtatRelais.HorsLigne ? "Hors ligne, nouvel essai" : relais == EtatRelais.EnLigne ? "Joignable" : "Connexion";

            Compte compte = appli.Compte;
            // A technician is anyone with an account or a JetonPresent token. Others lose the
            // Postes and History tabs and the input grid. If one of those tabs was selected, the
            // view falls back to home.
            bool technicien = compte != null || appli.JetonPresent;
            Voir(NavPostes, technicien);
            Voir(NavHistorique, technicien);
            if (!technicien && (NavPostes.IsChecked == true || NavHistorique.IsChecked == true))
            { NavAccueil.IsChecked = true; }
            Voir(Saisie, technicien);
            Voir(EntrerBtn, !technicien);
            Voir(SansCode, technicien && appel == null);
            AutreAide.Text = technicien
                ? "Tapez le numéro et le code affichés sur le PC à dépanner."
                : "Réservé aux techniciens. Pour vous faire aider, vous n'avez besoin d'aucun compte.";
            // Saved machines are reloaded or emptied only when account presence flips.
            // ChargerPostes is not awaited, so the list fills in when the reply arrives.
            if ((compte != null) != compteAvant)
            {
                compteAvant = compte != null;
                if (compteAvant) { ChargerPostes(); }
                else { postes.Clear(); Filtrer(); }
            }

            MiseAJour maj = appli.MiseAJourPrete;
            Voir(MajPuce, maj != null);
            if (maj != null) { MajTitre.Text = "Onyx " + maj.VersionTexte + " est disponible"; }
            ActualiserReglages();
        }

        private void Naviguer(object s, RoutedEventArgs e)
        {
            // NavAccueil is checked in XAML, so its Checked event fires while InitializeComponent
            // is still building the tree, before VueReglages and later elements exist.
            if (VueReglages == null) { return; }
            Voir(VueAccueil, s == NavAccueil);
            Voir(VuePostes, s == NavPostes);
            Voir(VueHistorique, s == NavHistorique);
            Voir(VueReglages, s == NavReglages);
            // Postes and history are fetched again each time their tab is opened.
            if (s == NavPostes) { ChargerPostes(); }
            if (s == NavHistorique) { ChargerHistorique(); }
            if (s == NavReglages) { ActualiserReglages(); }
        }

        private async void Copier(object s, RoutedEventArgs e)
        {
            // The clipboard can throw ExternalException when it is busy; the copy is then dropped
            // silently.
            try
            {
                Clipboard.SetDataObject("Onyx, numéro " + Texte.Numero(appli.Poste.Numero) + ", code " + Texte.Code(appli.Poste.Code), true);
            }
            catch (ExternalException) { return; }
            // Swaps the button glyph for 1400 ms as confirmation, then puts the original back.
            CopierBtn.Content = "\uE73E";
            await Task.Delay(1400);
            CopierBtn.Content = "\uE8C8";
        }

        private void ChangerCode(object s, RoutedEventArgs e) { appli.Poste.NouveauCode(); }

        /// <summary>
        /// Groupe les chiffres par trois pendant la frappe en gardant le curseur au même chiffre.
        /// </summary>
        private void NumeroTape(object s, TextChangedEventArgs e)
        {
            if (enMiseEnForme) { return; }
            enMiseEnForme = true;
            // Counts the digits left of the caret, so the caret stays after the same digit once
            // spaces move.
            int avant = Regex.Replace(CibleNumero.Text.Substring(0, CibleNumero.CaretIndex), "\\D", "").Length;
            string chiffres = Regex.Replace(CibleNumero.Text, "\\D", "");
            if (chiffres.Length > 9) { chiffres = chiffres.Substring(0, 9); }
            // A space follows each group of three only when another digit comes after it, so there
            // is never a trailing space.
            CibleNumero.Text = Regex.Replace(chiffres, "(\\d{3})(?=\\d)", "$1 ");
            CibleNumero.CaretIndex = Math.Min(CibleNumero.Text.Length, avant + Math.Max(0, avant - 1) / 3);
            enMiseEnForme = false;
            // Typing the ninth digit at the end moves focus on to the code box.
            if (chiffres.Length == 9 && CibleNumero.IsKeyboardFocused && CibleNumero.CaretIndex == CibleNumero.Text.Length)
            { CibleCode.Focus(); }
        }

        private void EntreeTouche(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { Connecter(null, null); }
        }

        /// <summary>
        /// The button also cancels: while a session exists, a click ends it, and the state handler
        /// resets the form.
        /// </summary>
        private void Connecter(object s, RoutedEventArgs e)
        {
            if (appel != null) { appel.Terminer(); return; }
            long id;
            if (!LireCible(out id)) { return; }
            string saisi = CibleCode.Text.Trim();
            // A secret that is exactly six digits once whitespace is removed ("123 456" becomes
            // "123456") is sent as a code. Any other non-empty text, such as "12345", is sent
            // trimmed as a permanent password with its inner spaces kept.
            string compact = Regex.Replace(saisi, "\\s", "");
            if (saisi == "")
            {
                AppelDire("Tapez le code affiché sur l'autre PC, ou demandez l'accord de la personne.", true);
                CibleCode.Focus();
                return;
            }
            if (Regex.IsMatch(compact, "^\\d{6}$")) { Appeler(id, null, "code", compact); return; }
            Appeler(id, null, "permanent", saisi);
        }

        private void ConnecterSansCode(object s, RoutedEventArgs e)
        {
            long id;
            // Consent requests carry an empty secret.
            if (LireCible(out id)) { Appeler(id, null, "accord", ""); }
        }

        private bool LireCible(out long id)
        {
            // Non-digits are stripped. Empty or overflowing input fails TryParse, and the value
            // must be at least 100000000. NumeroTape caps the box at nine digits, so a valid entry
            // has exactly nine.
            if (long.TryParse(Regex.Replace(CibleNumero.Text, "\\D", ""), out id) && id >= 100000000) { return true; }
            AppelDire("Tapez d'abord le numéro à neuf chiffres affiché sur l'autre PC.", true);
            CibleNumero.Focus();
            return false;
        }

        private void AppelDire(string texte, bool erreur)
        {
            AppelTexte.Text = texte;
            AppelTexte.Foreground = Pinceau(erreur ? "Rouge" : "Texte2");
            // Empty text hides the line. SansCode is recomputed here because callers change appel
            // around these calls; it shows only for a technician (account or token) and no session.
            Voir(AppelTexte, texte != "");
            Voir(SansCode, (appli.Compte != null || appli.JetonPresent) && appel == null);
        }

        private void Appeler(long id, string nom, string genre, string secret)
        {
            if (appel != null) { return; }
            // Calling this PC's own number is refused before any session is created.
            if (id == appli.Poste.Numero)
            {
                AppelDire("C'est le numéro de ce PC. Tapez celui de l'autre.", true);
                return;
            }
            NavAccueil.IsChecked = true;
            // Rewrites the number box so calls started from the saved list also show their target.
            CibleNumero.Text = Texte.Numero(id);
            SessionTech session = appel = new SessionTech(appli.Relais, id, nom, genre, secret);
            Occuper(true);
            AppelDire("Recherche du poste", false);
            Trait.Passer("appel");
            FenetreSession fenetre = null;
            // Queued on the Dispatcher so all UI work runs on the window thread, whatever thread
            // raises EtatChange.
            session.EtatChange += () => Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Events from a session that is no longer current are ignored, including later
                // events from one already handed to its window.
                if (appel != session) { return; }
                // On the first Active state, the session window opens once; fenetre prevents a
                // second one. The form is released 500 ms later.
                if (session.Etat == EtatTech.Active && fenetre == null)
                {
                    Trait.Passer("lien");
                    fenetre = appli.Ouvrir(session);
                    CibleCode.Clear();
                    AppelDire("", false);
                    await Task.Delay(500);
                }
                else
                {
                    // Intermediate states only update the text. In Attente, the verification
                    // digits are added for the other person to compare.
                    if (session.Etat != EtatTech.Finie)
                    {
                        AppelDire(session.Etat == EtatTech.Attente
                            ? session.Texte + ". Vérification : " + session.Verification + ", la personne doit voir les mêmes chiffres."
                            : session.Texte, false);
                        return;
                    }
                    // A final text is shown as an error unless it is exactly "Session terminée.",
                    // so this depends on that exact wording from SessionTech.
                    AppelDire(session.Texte, session.Texte != "Session terminée.");
                    // A rejected permanent password is erased from Coffre so the next attempt
                    // prompts again. The code text is selected for retyping.
                    if (session.CodeRefuse)
                    {
                        if (genre == "permanent") { Coffre.Ecrire("poste:" + id, null); }
                        CibleCode.SelectAll();
                        CibleCode.Focus();
                    }
                }
                appel = null;
                Voir(SansCode, true);
                Trait.Passer("repos");
                Occuper(false);
            }));
            // Started only after the handler is attached, so no early state change is missed.
            session.Demarrer();
        }

        private void Occuper(bool oui)
        {
            // Locks both boxes and turns the connect button into a secondary-styled Annuler.
            CibleNumero.IsEnabled = CibleCode.IsEnabled = !oui;
            ConnecterBtn.Content = oui ? "Annuler" : "Se connecter";
            ConnecterBtn.Style = (Style)FindResource(oui ? "Secondaire" : "Primaire");
        }

        private async Task ChargerPostes()
        {
            Json r = await appli.Rpc("postes", null);
            // A null reply or ok false leaves the current list as it is. Missing fields default to
            // 0 or "".
            if (r == null || !r.Vrai("ok")) { return; }
            postes = r.Liste("postes").Select(j => new LignePoste
            {
                Id = j.Long("id", 0),
                Nom = j.Texte("nom", ""),
                Groupe = j.Texte("groupe", ""),
                Note = j.Texte("note", ""),
                Machine = j.Texte("machine", ""),
                Systeme = j.Texte("systeme", ""),
                Permanent = j.Vrai("permanent"),
                EnLigne = j.Vrai("enLigne"),
                Vu = j.Nombre("vu", 0),
                Derniere = j.Nombre("derniere", 0),
            }).ToList();
            Filtrer();
        }

        private void PresenceChange(long id, bool enLigne)
        {
            // Rows are updated in place. Going offline stamps Vu with the current Unix time in
            // milliseconds, and Filtrer runs again because the order depends on EnLigne.
            foreach (LignePoste ligne in postes.Where(p => p.Id == id))
            {
                ligne.EnLigne = enLigne;
                if (!enLigne) { ligne.Vu = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
            }
            Filtrer();
        }

        private void Rechercher(object s, TextChangedEventArgs e) { Filtrer(); }

        /// <summary>
        /// Trie par groupe, puis les postes allumés d'abord, et place un en-tête au début de chaque groupe.
        /// </summary>
        private void Filtrer()
        {
            string q = Recherche.Text.Trim();
            string chiffres = Regex.Replace(q, "\\s", "");
            Func<string, bool> contient = t => t.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
            List<LignePoste> liste = postes
                .Where(p => q == "" || contient(p.Nom) || contient(p.Groupe) || contient(p.Machine) || contient(p.Note) || p.Id.ToString().Contains(chiffres))
                .OrderBy(p => p.Groupe == "")
                .ThenBy(p => p.Groupe, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(p => p.EnLigne)
                .ThenBy(p => p.Nom, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Headers appear only when the filtered list spans more than one group, ignoring case.
            // Example: groups "Atelier" and "" give "Atelier" and "Sans groupe"; a list with only
            // "" gets no header.
            bool plusieurs = liste.Select(p => p.Groupe.ToLowerInvariant()).Distinct().Count() > 1;
            string precedent = null;
            foreach (LignePoste ligne in liste)
            {
                ligne.Entete = !string.Equals(ligne.Groupe, precedent, StringComparison.CurrentCultureIgnoreCase) && (plusieurs || ligne.Groupe != "")
                    ? (ligne.Groupe == "" ? "Sans groupe" : ligne.Groupe)
                    : null;
                precedent = ligne.Groupe;
            }
            ListePostes.ItemsSource = liste;
            Voir(PostesVide, liste.Count == 0);
            // The empty-state text tells having no machines at all apart from having no match.
            PostesVideTitre.Text = postes.Count == 0 ? "Aucun poste enregistré" : "Aucun résultat";
            PostesVideTexte.Text = postes.Count == 0
                ? "Ajoutez les PC que vous dépannez souvent : vous verrez d'ici lesquels sont allumés."
                : "Aucun poste ne correspond à « " + q + " ».";
        }

        private static LignePoste Ligne(object s)
        {
            // Row buttons and the row border carry their LignePoste in Tag through {Binding}.
            return (LignePoste)((FrameworkElement)s).Tag;
        }

        private void PosteConnecter(object s, RoutedEventArgs e) { ConnecterPoste(Ligne(s)); }

        private void PosteDouble(object s, MouseButtonEventArgs e)
        {
            // A double click connects only to a machine shown online.
            if (e.ClickCount == 2 && Ligne(s).EnLigne) { ConnecterPoste(Ligne(s)); }
        }

        private void ConnecterPoste(LignePoste p)
        {
            // While a session runs, this only switches to home.
            if (appel != null) { NavAccueil.IsChecked = true; return; }
            // Without permanent access, the number is prefilled and focus goes to the code box so
            // the user can type the code or ask for consent.
            if (!p.Permanent)
            {
                NavAccueil.IsChecked = true;
                CibleNumero.Text = Texte.Numero(p.Id);
                CibleCode.Clear();
                CibleCode.Focus();
                AppelDire("Tapez le code affiché sur " + p.Nom + ", ou demandez l'accord de la personne.", false);
                return;
            }
            // A password stored under "poste:" plus the id is used without asking. Otherwise a
            // dialogue asks for one and can store it before the call; a rejection later erases it
            // in Appeler's handler.
            string retenu = Coffre.Lire("poste:" + p.Id);
            if (retenu != null) { Appeler(p.Id, p.Nom, "permanent", retenu); return; }

            PasswordBox mdp = new PasswordBox();
            CheckBox retenir = new CheckBox { Content = "Retenir sur ce PC", Margin = new Thickness(0, 14, 0, 0), IsChecked = true };
            Dialogue("Accès permanent à " + p.Nom, Pile(Etiquette("Mot de passe de l'accès permanent"), mdp, retenir), "Se connecter", () =>
            {
                // Returning text keeps the dialogue open with that message.
                if (mdp.Password == "") { return Task.FromResult("Tapez le mot de passe."); }
                if (retenir.IsChecked == true) { Coffre.Ecrire("poste:" + p.Id, mdp.Password); }
                Appeler(p.Id, p.Nom, "permanent", mdp.Password);
                return Task.FromResult<string>(null);
            }, mdp, "Annuler");
        }

        /// <summary>
        /// The menu is built anew on each click. "Oublier le mot de passe" appears only if a
        /// password is stored when the menu opens.
        /// </summary>
        private void PosteMenu(object s, RoutedEventArgs e)
        {
            LignePoste p = Ligne(s);
            ContextMenu menu = new ContextMenu { PlacementTarget = (UIElement)s, Placement = PlacementMode.Bottom };
            Action<string, Action> ajouter = (texte, action) =>
            {
                MenuItem item = new MenuItem { Header = texte };
                item.Click += (_, __) => action();
                menu.Items.Add(item);
            };
            ajouter("Modifier", () => ModifierPoste(p));
            ajouter("Copier le numéro", () =>
            {
                try { Clipboard.SetDataObject(Texte.Numero(p.Id), true); }
                catch (ExternalException) { }
            });
            if (Coffre.Lire("poste:" + p.Id) != null)
            { ajouter("Oublier le mot de passe", () => Coffre.Ecrire("poste:" + p.Id, null)); }
            menu.Items.Add(new Separator());
            ajouter("Retirer de la liste", () => Dialogue("Retirer " + p.Nom + " ?",
                Corps("Le poste disparaît de votre liste. Rien ne change sur le PC lui-même."), "Retirer", async () =>
                {
                    Json r = await appli.Rpc("poste.retirer", new Json { ["id"] = (double)p.Id });
                    // Only a null reply counts as a failure. Any reply also erases the stored
                    // password and reloads the list.
                    if (r == null) { return "Le relais Onyx est injoignable."; }
                    Coffre.Ecrire("poste:" + p.Id, null);
                    await ChargerPostes();
                    return null;
                }, null, "Annuler"));
            menu.IsOpen = true;
        }

        private void AjouterPoste(object s, RoutedEventArgs e) { ModifierPoste(null); }

        /// <summary>
        /// One dialogue serves both cases. Adding (p null) leaves the number editable and focuses
        /// it; editing locks the number and focuses the name. The id is sent as the raw text of its
        /// box, spaces included.
        /// </summary>
        private void ModifierPoste(LignePoste p)
        {
            TextBox id = new TextBox { Text = p == null ? "" : Texte.Numero(p.Id), IsEnabled = p == null };
            TextBox nom = new TextBox { Text = p?.Nom ?? "", MaxLength = 60 };
            TextBox groupe = new TextBox { Text = p?.Groupe ?? "", MaxLength = 40, Tag = "Client, lieu (facultatif)" };
            TextBox note = new TextBox
            {
                Text = p?.Note ?? "",
                MaxLength = 1000,
                Tag = "Facultatif",
                Height = 74,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Thickness(12, 9, 12, 9),
            };
            Dialogue(p == null ? "Ajouter un poste" : "Modifier le poste",
                Pile(Etiquette("Numéro"), id, Etiquette("Nom"), nom, Etiquette("Groupe"), groupe, Etiquette("Note"), note),
                "Enregistrer", async () =>
                {
                    Json r = await appli.Rpc("poste.enregistrer", new Json { ["id"] = id.Text, ["nom"] = nom.Text, ["groupe"] = groupe.Text, ["note"] = note.Text });
                    if (r == null) { return "Le relais Onyx est injoignable."; }
                    // A reply with ok false is turned into a readable message by Appli.Raison from
                    // its motif.
                    if (!r.Vrai("ok")) { return Appli.Raison(r.Texte("motif", "")); }
                    await ChargerPostes();
                    return null;
                }, p == null ? id : nom, "Annuler");
        }

        private async Task ChargerHistorique()
        {
            Json r = await appli.Rpc("historique", null);
            if (r == null || !r.Vrai("ok")) { return; }
            List<LigneHistorique> lignes = r.Liste("sessions").Select(j =>
            {
                DateTime debut = Texte.Date(j.Nombre("debut", 0));
                return new LigneHistorique
                {
                    Nom = j.Texte("nom", ""),
                    Numero = Texte.Numero(j.Long("id", 0)),
                    Quand = Texte.Quand(debut),
                    Duree = j.Nombre("fin", 0) > 0 ? Texte.Duree(Texte.Date(j.Nombre("fin", 0)) - debut) : "en cours",
                };
            }).ToList();
            ListeHistorique.ItemsSource = lignes;
            Voir(HistoriqueVide, lignes.Count == 0);
        }

        private void ActualiserReglages()
        {
            MiseAJour maj = appli.MiseAJourPrete;
            MajReglageTitre.Text = "Version " + Config.VersionTexte;
            // While a manual check runs, the update text and button are left alone so the
            // "Vérification" label stays.
            if (!rechercheEnCours)
            {
                MajReglageTexte.Text = maj == null
                    ? majTexte ?? "Onyx vérifie tout seul les mises à jour. Elles ne s'installent jamais sans votre accord."
                    : "Onyx " + maj.VersionTexte + " est disponible.";
                MajBtn.Content = maj != null ? "Mettre à jour" : "Vérifier les mises à jour";
                MajBtn.Style = (Style)FindResource(maj != null ? "Primaire" : "Secondaire");
            }

            bool installe = Config.EstInstalle;
            InstallTitre.Text = installe ? "Onyx est installé sur ce PC" : "Installer Onyx sur ce PC";
            InstallTexte.Text = installe
                ? "Il est dans le menu Démarrer. La désinstallation retire aussi l'accès permanent."
                : "Facultatif. Onyx rejoint le menu Démarrer et se met à jour facilement.";
            InstallBtn.Content = installe ? "Désinstaller" : "Installer";

            // Access counts as active only when the poste is both a service and permanent.
            bool acces = appli.Poste.EstService && appli.Poste.Permanent;
            AccesTexte.Text = acces
                ? "Actif. Ce PC reste joignable avec le mot de passe, même sans personne devant et après un redémarrage."
                : "Votre technicien pourra entrer avec un mot de passe, même sans personne devant et après un redémarrage.";
            AccesBtn.Content = acces ? "Changer le mot de passe" : "Activer";
            Voir(AccesRetirer, acces);

            Compte compte = appli.Compte;
            CompteTitre.Text = compte == null ? "Compte technicien" : compte.Nom;
            CompteTexte.Text = compte == null
                ? "Nécessaire pour prendre la main sur d'autres PC. Inutile pour se faire aider."
                : "Connecté en tant que " + compte.Identifiant + ".";
            CompteBtn.Content = compte == null ? "Se connecter" : "Se déconnecter";
            Voir(CompteLiens, compte != null);
            // Only admin accounts see the invite link.
            Voir(InviterBtn, compte != null && compte.Admin);
        }

        private async void MajClic(object s, RoutedEventArgs e)
        {
            // When an update is already ready, the button opens it instead of checking again.
            if (appli.MiseAJourPrete != null) { OuvrirMaj(null, null); return; }
            rechercheEnCours = true;
            MajBtn.IsEnabled = false;
            MajBtn.Content = "Vérification";
            string erreur = await appli.ChercherMaj();
            // Keeps the "Vérification" label up for another 350 ms after the check returns.
            await Task.Delay(350);
            rechercheEnCours = false;
            MajBtn.IsEnabled = true;
            // A null error means no failure; if an update was found, ActualiserReglages shows it
            // instead of this text.
            majTexte = erreur ?? "Vous avez la dernière version.";
            ActualiserReglages();
            if (appli.MiseAJourPrete != null) { OuvrirMaj(null, null); }
        }

        private void OuvrirMaj(object s, RoutedEventArgs e)
        {
            MiseAJour maj = appli.MiseAJourPrete;
            if (maj == null) { return; }
            StackPanel pile = new StackPanel();
            foreach (string nouveaute in maj.Nouveautes)
            {
                Grid ligne = new Grid { Margin = new Thickness(0, 0, 0, 7) };
                ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                ligne.ColumnDefinitions.Add(new ColumnDefinition());
                ligne.Children.Add(new Ellipse
                {
                    Width = 4,
                    Height = 4,
                    Fill = Pinceau("Texte3"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(1, 8, 0, 0),
                });
                TextBlock texte = Corps(nouveaute);
                Grid.SetColumn(texte, 1);
                ligne.Children.Add(texte);
                pile.Children.Add(ligne);
            }
            // The bar starts Hidden rather than Collapsed, so it keeps its space and the dialogue
            // does not resize when it appears.
            Border plein = new Border { Background = Pinceau("Texte"), CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            Border barre = new Border
            {
                Background = Pinceau("Surface3"),
                CornerRadius = new CornerRadius(3),
                Height = 6,
                Margin = new Thickness(0, 14, 0, 8),
                Child = plein,
                Visibility = Visibility.Hidden,
            };
            TextBlock etat = new TextBlock
            {
                Style = (Style)FindResource("Discret"),
                Text = Texte.Octets(maj.Taille) + " à télécharger. Onyx se ferme et se rouvre tout seul." + (Config.EstInstalle ? " Windows vous demandera votre accord." : ""),
            };
            pile.Children.Add(barre);
            pile.Children.Add(etat);
            CancellationTokenSource arret = new CancellationTokenSource();
            Dialogue("Onyx " + maj.VersionTexte + " est disponible", pile, "Télécharger et installer", async () =>
            {
                barre.Visibility = Visibility.Visible;
                // DialogueOuiClic disabled both buttons; re-enabling cancel here lets the download
                // be stopped. Cancelling calls arret.Cancel through the dialogue's cancel
                // callback.
                DialogueNon.IsEnabled = true;
                DialogueNon.Content = "Annuler";
                string erreur = await appli.Installer(maj,
                    (fait, total) =>
                    {
                        // The fill width is the fraction done, capped at 1, of the bar's width.
                        // Example: 5 MB of 20 MB on a 372-pixel bar gives 93 pixels.
                        plein.Width = barre.ActualWidth * Math.Min(1, (double)fait / total);
                        etat.Text = Texte.Octets(fait) + " sur " + Texte.Octets(total);
                    },
                    () =>
                    {
                        // Once the download is verified, cancel is disabled again for the install
                        // stage.
                        DialogueNon.IsEnabled = false;
                        DialogueOui.Content = "Installation";
                        etat.Text = "Vérification faite, installation en cours.";
                    },
                    arret.Token);
                // On failure the bar and labels reset and the error is returned, so the dialogue
                // stays open with "Réessayer".
                if (erreur == null) { return null; }
                barre.Visibility = Visibility.Hidden;
                plein.Width = 0;
                DialogueNon.Content = "Plus tard";
                DialogueOui.Content = "Réessayer";
                return erreur;
            }, null, "Plus tard", arret.Cancel);
        }

        private void InstallClic(object s, RoutedEventArgs e)
        {
            if (Config.EstInstalle)
            {
                Dialogue("Désinstaller Onyx ?", Corps("Onyx et l'accès permanent sont retirés de ce PC. Votre compte technicien n'est pas supprimé."), "Désinstaller", async () =>
                {
                    // Uninstall and install run through Task.Run, off the UI thread. A successful
                    // uninstall quits the app; a successful install relaunches from
                    // Config.ProgrammeInstalle.
                    string erreur = await Task.Run(() => Installation.Desinstaller());
                    if (erreur == null) { appli.Quitter(); }
                    return erreur;
                }, null, "Annuler");
                return;
            }
            CheckBox bureau = new CheckBox { Content = "Ajouter une icône sur le bureau", IsChecked = true, Margin = new Thickness(0, 14, 0, 0) };
            Dialogue("Installer Onyx", Pile(Corps("Windows va vous demander votre accord. Onyx se rouvre tout seul ensuite."), bureau), "Installer", async () =>
            {
                bool icone = bureau.IsChecked == true;
                string erreur = await Task.Run(() => Installation.Installer(Config.Executable, icone, null, null, null));
                if (erreur == null) { appli.Relancer(Config.ProgrammeInstalle); }
                return erreur;
            }, null, "Annuler");
        }

        private void AccesClic(object s, RoutedEventArgs e)
        {
            PasswordBox premier = new PasswordBox();
            PasswordBox second = new PasswordBox();
            bool service = appli.Poste.EstService;
            Dialogue(service ? "Changer le mot de passe" : "Activer l'accès permanent",
                Pile(Corps("Choisissez un mot de passe propre à ce PC, et donnez-le seulement à votre technicien : il ouvre tout l'ordinateur." + (service ? "" : " Onyx sera installé s'il ne l'est pas encore.")),
                    Etiquette("Mot de passe, 10 caractères au moins"), premier, Etiquette("Encore une fois"), second),
                service ? "Changer" : "Activer", async () =>
                {
                    // The rules run in this order: at least 10 characters, no leading or trailing
                    // whitespace, not only digits and spaces, both entries equal. Example:
                    // "1234567890" fails the third rule.
                    if (premier.Password.Length < 10) { return "Le mot de passe doit avoir au moins 10 caractères."; }
                    if (premier.Password.Trim() != premier.Password) { return "Le mot de passe ne peut pas commencer ou finir par un espace."; }
                    if (Regex.IsMatch(premier.Password, "^[\\d\\s]+$")) { return "Ajoutez au moins une lettre."; }
                    if (premier.Password != second.Password) { return "Les deux mots de passe sont différents."; }
                    string mdp = premier.Password;
                    string secret = appli.Identite?.SecretBrut;
                    // When Onyx is already present and installed, only the access is set.
                    // Otherwise a full install runs with the verifier. Either way, success
                    // relaunches the installed program.
                    string erreur = await Task.Run(() => Installation.Presente && Config.EstInstalle
                        ? Installation.PoserAcces(Verificateur.Creer(mdp), secret)
                        : Installation.Installer(Config.Executable, false, Verificateur.Creer(mdp), secret, null));
                    if (erreur == null) { appli.Relancer(Config.ProgrammeInstalle); }
                    return erreur;
                }, premier, "Annuler");
        }

        private void AccesRetirerClic(object s, RoutedEventArgs e)
        {
            Dialogue("Retirer l'accès permanent ?", Corps("Ce PC ne sera plus joignable que si Onyx est ouvert, avec le code affiché."), "Retirer", async () =>
            {
                string erreur = await Task.Run(() => Installation.RetirerAcces());
                // After access is removed, the app relaunches from Config.Executable.
                if (erreur == null) { appli.Relancer(Config.Executable); }
                return erreur;
            }, null, "Annuler");
        }

        private void CompteClic(object s, RoutedEventArgs e)
        {
            if (appli.Compte == null) { OuvrirCompte(null, null); return; }
            appli.SeDeconnecter();
        }

        private void OuvrirCompte(object s, RoutedEventArgs e)
        {
            TextBox id = new TextBox { MaxLength = 40 };
            PasswordBox mdp = new PasswordBox();
            Button invitation = new Button { Content = "J'ai un code d'invitation", Style = (Style)FindResource("Lien"), Margin = new Thickness(0, 12, 0, 0) };
            // The invitation link replaces the dialogue with account creation and carries over the
            // identifier typed so far.
            invitation.Click += (_, __) => CreerCompte(id.Text);
            Dialogue("Compte technicien", Pile(Etiquette("Identifiant"), id, Etiquette("Mot de passe"), mdp, invitation), "Se connecter",
                () => appli.SeConnecter(id.Text, mdp.Password), id, "Annuler");
        }

        private void CreerCompte(string identifiant)
        {
            TextBox code = new TextBox { Tag = "XXXX-XXXX-XXXX", MaxLength = 20, CharacterCasing = CharacterCasing.Upper };
            TextBox nom = new TextBox { MaxLength = 60, Tag = "Les personnes aidées le verront" };
            TextBox id = new TextBox { MaxLength = 40, Text = identifiant };
            PasswordBox mdp = new PasswordBox();
            Dialogue("Créer mon compte",
                Pile(Etiquette("Code d'invitation"), code, Etiquette("Votre nom"), nom, Etiquette("Identifiant"), id, Etiquette("Mot de passe, 10 caractères au moins"), mdp),
                "Créer mon compte", () => appli.CreerCompte(code.Text, id.Text, nom.Text, mdp.Password), code, "Annuler");
        }

        private void ChangerMdp(object s, RoutedEventArgs e)
        {
            PasswordBox ancien = new PasswordBox();
            PasswordBox nouveau = new PasswordBox();
            Dialogue("Changer de mot de passe",
                Pile(Corps("Vos autres appareils seront déconnectés."), Etiquette("Mot de passe actuel"), ancien, Etiquette("Nouveau, 10 caractères au moins"), nouveau),
                "Changer", async () =>
                {
                    Json r = await appli.Rpc("mdp", new Json { ["ancien"] = ancien.Password, ["nouveau"] = nouveau.Password });
                    // No local length check is made; the relay's reply decides, and its motif
                    // becomes the message.
                    return r == null ? "Le relais Onyx est injoignable." : r.Vrai("ok") ? null : Appli.Raison(r.Texte("motif", ""));
                }, ancien, "Annuler");
        }

        private async void Inviter(object s, RoutedEventArgs e)
        {
            Json r = await appli.Rpc("inviter", null);
            // A failed or refused invite request shows nothing.
            if (r == null || !r.Vrai("ok")) { return; }
            TextBox code = new TextBox
            {
                Text = r.Texte("code", ""),
                IsReadOnly = true,
                FontFamily = (FontFamily)FindResource("Chiffres"),
                FontSize = 20,
                Height = 52,
                TextAlignment = TextAlignment.Center,
            };
            Dialogue("Inviter un technicien", Pile(Corps("Donnez ce code à la personne. Il sert une seule fois, dans les 7 jours."), Espace(14), code), "Copier", () =>
            {
                try { Clipboard.SetDataObject(code.Text, true); }
                catch (ExternalException) { }
                // Returning null closes the dialogue right after copying.
                return Task.FromResult<string>(null);
            }, null, "Fermer");
        }

        private void OuvrirJournal(object s, RoutedEventArgs e)
        {
            // explorer.exe with /select opens the log's folder with the file selected.
            var demarrage = new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + Journal.Chemin + "\"") { UseShellExecute = true };
            System.Diagnostics.Process.Start(demarrage)?.Dispose();
        }

        private static UIElement Espace(double h)
        {
            return new Border { Height = h };
        }

        private static StackPanel Pile(params UIElement[] elements)
        {
            StackPanel pile = new StackPanel();
            foreach (UIElement element in elements) { pile.Children.Add(element); }
            return pile;
        }

        /// <summary>
        /// Ouvre le dialogue intégré ; l'action rend null pour fermer, ou le texte d'erreur à afficher.
        /// </summary>
        private void Dialogue(string titre, UIElement corps, string oui, Func<Task<string>> action, Control premier = null, string non = "Annuler", Action annule = null)
        {
            DialogueTitre.Text = titre;
            DialogueCorps.Content = corps;
            DialogueOui.Content = oui;
            DialogueNon.Content = non;
            DialogueOui.IsEnabled = DialogueNon.IsEnabled = true;
            dialogueAction = action;
            dialogueAnnule = annule;
            Voir(DialogueErreur, false);
            Voir(Voile, true);
            // Focus is deferred at Input priority so it runs after the new body has been placed in
            // the tree.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (premier != null) { premier.Focus(); return; }
                DialogueOui.Focus();
            }), DispatcherPriority.Input);
        }

        private void DialogueNonClic(object s, RoutedEventArgs e)
        {
            // The cancel callback is taken and cleared before it runs, so a second cancel cannot
            // run it again.
            Action annule = dialogueAnnule;
            dialogueAnnule = null;
            Voir(Voile, false);
            DialogueCorps.Content = null;
            annule?.Invoke();
        }

        private async void DialogueOuiClic(object s, RoutedEventArgs e)
        {
            Func<Task<string>> action = dialogueAction;
            // Both buttons are disabled while the action runs, which blocks a double submit. An
            // exception is logged and its message is shown like any other error.
            DialogueOui.IsEnabled = DialogueNon.IsEnabled = false;
            Voir(DialogueErreur, false);
            string erreur;
            try { erreur = await action(); }
            catch (Exception x)
            {
                Journal.Erreur("dialogue", x);
                erreur = x.Message;
            }
            // If a different dialogue was opened during the await, this one's outcome is dropped.
            if (dialogueAction != action) { return; }
            DialogueOui.IsEnabled = DialogueNon.IsEnabled = true;
            if (erreur == null)
            {
                Voir(Voile, false);
                DialogueCorps.Content = null;
                return;
            }
            DialogueErreur.Text = erreur;
            // An empty string keeps the dialogue open without showing a message.
            Voir(DialogueErreur, erreur != "");
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter submits an open dialogue unless it came from a button, which handles Enter
            // itself, or from a multi-line box such as the note, where it inserts a line break.
            if (e.Key == Key.Return && Voile.Visibility == Visibility.Visible && DialogueOui.IsEnabled && !(e.OriginalSource is Button))
            {
                TextBox boite = e.OriginalSource as TextBox;
                if (boite == null || !boite.AcceptsReturn)
                {
                    DialogueOuiClic(null, null);
                    e.Handled = true;
                }
            }
            base.OnKeyDown(e);
        }
    }
}
