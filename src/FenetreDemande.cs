/*
 * Asks the user to accept or refuse a technician's request, shows the four-digit code the
 * technician must read out, and counts down 60 seconds on the refuse button. A single answer
 * reaches Poste.Repondre, guarded by repondu. The buttons send yes or no and close the window, and
 * closing it any other way sends no. The timer closes it without answering once time runs out or
 * the request is no longer listed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Onyx {
/// <summary>
/// L'écran de consentement : au premier plan, avec un compte à rebours.
/// Sans réponse, la fenêtre se ferme.
/// </summary>
public sealed class FenetreDemande : Window {
    /// <summary>
    /// Decremented before the check, so the button first reads "Refuser (59)" and the 60th tick
    /// closes the window.
    /// </summary>
    int reste = 60;

    public FenetreDemande(Appli appli, SessionVue v) {
        Title = "Onyx";
        Style = (Style)FindResource("Fenetre");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Fenetres.Habiller(this, true);

        bool repondu = false;
        // The guard stops a double click or the Closed handler from answering twice; the Close
        // below raises Closed, which finds repondu already set.
        void Repondre(bool oui) {
            if (repondu) return;
            repondu = true;
            appli.Poste.Repondre(v.Id, oui);
            Close();
        }

        // IsCancel lets Escape press this button, which answers no.
        var non = new Button { Content = "Refuser", Style = (Style)FindResource("Secondaire"), IsCancel = true };
        var oui = new Button { Content = "Accepter", Style = (Style)FindResource("Primaire"), Margin = new Thickness(10, 0, 0, 0) };
        non.Click += (_, __) => Repondre(false);
        oui.Click += (_, __) => Repondre(true);

        var boutons = new StackPanel {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        boutons.Children.Add(non);
        boutons.Children.Add(oui);

        var corps = new StackPanel { Margin = new Thickness(28, 26, 28, 24) };
        corps.Children.Add(new TextBlock {
            Text = v.Technicien + " demande à contrôler ce PC",
            Style = (Style)FindResource("Titre"), FontSize = 20, TextWrapping = TextWrapping.Wrap
        });
        corps.Children.Add(new TextBlock {
            Text = "Cette personne verra votre écran et pourra utiliser votre souris et votre clavier."
                 + " N'acceptez que si vous la connaissez et que vous attendez son aide.",
            Style = (Style)FindResource("Corps"), Margin = new Thickness(0, 10, 0, 0)
        });
        corps.Children.Add(new TextBlock { Text = "Elle doit pouvoir vous lire ces quatre chiffres :",
            Style = (Style)FindResource("Corps"), Margin = new Thickness(0, 14, 0, 2) });
        corps.Children.Add(new TextBlock {
            Text = v.Verification, FontFamily = (FontFamily)FindResource("Chiffres"),
            FontSize = 38, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("Texte")
        });
        corps.Children.Add(boutons);
        Content = corps;

        var rythme = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal,
            (_, __) => {
                // La demande peut s'éteindre d'elle-même (le technicien est parti, le réseau a
                // sauté) sans qu'on réponde ni que l'utilisateur refuse : refermer, ne pas tuer.
                if (--reste <= 0 || appli.Poste.Sessions.All(s => s.Id != v.Id)) { repondu = true; Close(); return; }
                non.Content = $"Refuser ({reste})";
            }, Dispatcher);
        // The timer stops in every case, and a close with no answer yet counts as a refusal.
        Closed += (_, __) => { rythme.Stop(); if (!repondu) { repondu = true; appli.Poste.Repondre(v.Id, false); } };
    }
}
}
