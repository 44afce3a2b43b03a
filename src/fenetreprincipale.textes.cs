/*
 * Builds two kinds of dialogue text: Etiquette for a field label spaced above and below, and Corps
 * for body text; both look up their style by resource key.
 */
using System.Windows;

namespace Onyx
{
    public partial class FenetrePrincipale
    {
        private System.Windows.Controls.TextBlock Etiquette(string t)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = t,
                Style = (Style)FindResource("Discret"),
                Margin = new Thickness(2, 14, 0, 6),
            };
        }

        private System.Windows.Controls.TextBlock Corps(string t)
        {
            return new System.Windows.Controls.TextBlock { Text = t, Style = (Style)FindResource("Corps") };
        }
    }
}
