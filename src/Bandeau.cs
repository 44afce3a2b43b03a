/*
 * A thin topmost borderless window near the top-right of the work area that shows who controls the
 * PC and for how long, with a button that cuts the sessions and a chat that folds away. Appli
 * creates it through Bandeau() and calls Actualiser when sessions change and Message when the
 * controller writes. A one-second timer keeps calling Actualiser while the window is open. It is
 * shown without activation and takes focus only when the chat button opens the conversation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Onyx {
/// <summary>
/// Le bandeau fin en haut de l'écran : il montre qu'un prise en main est en cours
/// et permet de l'arrêter, à tout moment.
/// Il ne prend pas le focus : il ne pique pas la frappe au contrôleur.
/// </summary>
public sealed class Bandeau : Window {
    readonly Appli appli;
    readonly TextBlock titre, detail;
    readonly ScrollViewer defil;
    readonly StackPanel chat = new StackPanel();
    readonly TextBox saisie;
    readonly FrameworkElement zoneChat;
    readonly DispatcherTimer rythme;
    /// <summary>
    /// Id of the session the banner follows and sends chat to; null until Actualiser or Message
    /// sets it, and until then Enter sends nothing.
    /// </summary>
    string session;

    public Bandeau(Appli appli) {
        this.appli = appli;
        Title = "Onyx, prise en main en cours";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = 372;
        UseLayoutRounding = true;

        FontFamily = (FontFamily)FindResource("Systeme");
        titre = new TextBlock { Style = (Style)FindResource("SousTitre"), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        detail = new TextBlock { Style = (Style)FindResource("Discret"), Margin = new Thickness(0, 1, 0, 0) };
        var arreter = new Button { Content = "Arrêter", Style = (Style)FindResource("Danger"), Height = 32,
                                   Padding = new Thickness(14, 0, 14, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Cuts every session the workstation lists, waiting ones included, not only those shown in
        // the title.
        arreter.Click += (_, __) => { foreach (var s in appli.Poste.Sessions) appli.Poste.Couper(s.Id); };
        var bulle = new Button { Content = "\uE8BD", Style = (Style)FindResource("Carre"),
                                 ToolTip = "Écrire au technicien", Margin = new Thickness(6, 0, 8, 0) };

        var haut = new DockPanel { Margin = new Thickness(14, 11, 12, 11) };
        DockPanel.SetDock(arreter, Dock.Right);
        DockPanel.SetDock(bulle, Dock.Right);
        haut.Children.Add(arreter);
        haut.Children.Add(bulle);
        haut.Children.Add(new Logo { Width = 26, Height = 26, Margin = new Thickness(0, 0, 11, 0) });
        var texte = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texte.Children.Add(titre);
        texte.Children.Add(detail);
        haut.Children.Add(texte);

        // --- la conversation ---
        saisie = new TextBox {
            Tag = "Écrire un message", MaxLength = 2000, Margin = new Thickness(0, 8, 0, 0)
        };
        // Enter sends the trimmed text to the followed session and adds it as the user's own
        // bubble. Empty text or no session yet leaves the box as typed.
        saisie.KeyDown += (_, e) => {
            var ecrit = saisie.Text.Trim();
            if (e.Key != Key.Return || ecrit == "" || session == null) return;
            appli.Poste.EnvoyerChat(session, ecrit);
            Bulles.Ajouter(chat, defil, ecrit, moi: true);
            saisie.Clear();
        };
        // The key handler above reads defil only when a key is pressed, so it can be assigned
        // after the handler.
        defil = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 210, Content = chat };
        var dialogue = new StackPanel { Margin = new Thickness(14, 0, 14, 14), Visibility = Visibility.Collapsed };
        dialogue.Children.Add(defil);
        dialogue.Children.Add(saisie);
        zoneChat = dialogue;
        bulle.Click += (_, __) => {
            // A second press folds the chat away without returning focus.
            if (zoneChat.IsVisible) { zoneChat.Visibility = Visibility.Collapsed; return; }
            zoneChat.Visibility = Visibility.Visible;
            Activate();                       // seul moment où le bandeau prend le focus
            saisie.Focus();
        };

        var pile = new StackPanel();
        pile.Children.Add(haut);
        pile.Children.Add(dialogue);
        Content = new Border {
            Background = (Brush)FindResource("Surface"),
            BorderBrush = (Brush)FindResource("Texte"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = pile
        };
        MouseLeftButtonDown += (_, e) => {
            // Lets the window be dragged from any point. DragMove throws InvalidOperationException
            // if the left button is no longer down, and that case is ignored.
            if (e.ButtonState == MouseButtonState.Pressed)
                try { DragMove(); } catch (InvalidOperationException) { }
        };

        var ecran = SystemParameters.WorkArea;
        // Sits 18 units in from the top-right of the work area; for a work area from 0 to 1920
        // wide, Left = 1920 - 372 - 18 = 1530.
        Left = ecran.Right - Width - 18;
        Top = ecran.Top + 18;
        // This constructor starts the timer at once, refreshing the duration every second at
        // background priority; the timer is stopped when the window closes.
        rythme = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, __) => Actualiser(), Dispatcher);
        Closed += (_, __) => rythme.Stop();
    }

    /// <summary>Affiche le prise en main en cours. Sans effet s'il n'y en a pas.</summary>
    public void Actualiser() {
        // Only sessions with EnAttente false count. With none, nothing changes; hiding the banner
        // is left to Appli.
        var sessions = appli.Poste.Sessions.Where(s => !s.EnAttente).ToList();
        if (sessions.Count == 0) return;
        // Keeps following the current session while it is still listed, else falls back to the
        // first. For example, following B among [A, B] stays on B, and once B ends it moves to A.
        if (session == null || sessions.All(s => s.Id != session)) session = sessions[0].Id;
        var s = sessions.First(x => x.Id == session);
        titre.Text = sessions.Count == 1 ? s.Technicien + " contrôle ce PC"
                                         : sessions.Count + " personnes contrôlent ce PC";
        detail.Text = "depuis " + Texte.Duree(DateTime.Now - s.Debut) + ", vérification " + s.Verification;
        // The banner first appears on the first refresh that finds an active session.
        if (!IsVisible) Show();
    }

    /// <summary>La réponse du contrôleur, venue de la session dont le numéro est donné.</summary>
    public void Message(string id, string nom, string texte) {
        // The reply switches the followed session to its sender, so the user's next message goes
        // back to that technician, and it opens the chat even if it was folded.
        session = id;
        zoneChat.Visibility = Visibility.Visible;
        Bulles.Ajouter(chat, defil, texte, moi: false);
        Actualiser();
    }
}
}
