/*
 * Draws a round logo sized to the smaller side of the element: a grey ring, a near-black disc, and
 * two light bands tilted by -24 degrees and clipped to the disc. With n = 26 the ring's radius is
 * 12.48 and the disc's 11.57.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Onyx {
/// <summary>
/// L'Oeil d'Onyx en vecteur, centré sur sa pupille : un anneau sombre, le globe
/// noir, et la tranche de globe claire qu'il dessine à l'oblique par-dessus.
/// Tout est en fractions de la taille demandée.
/// </summary>
public sealed class Logo : FrameworkElement {
    /// <summary>
    /// Freezing makes each brush read-only, so the static brushes can be shared by every instance.
    /// </summary>
    static Brush Fige(byte r, byte v, byte b) {
        var pinceau = new SolidColorBrush(Color.FromRgb(r, v, b));
        pinceau.Freeze();
        return pinceau;
    }
    static readonly Brush Bord = Fige(58, 58, 66), Noir = Fige(10, 10, 12), Blanc = Fige(244, 244, 246);

    protected override void OnRender(DrawingContext d) {
        double n = Math.Min(ActualWidth, ActualHeight);
        if (n <= 0) return;
        var c = new Point(n / 2, n / 2);
        d.DrawEllipse(Bord, null, c, n * 0.48, n * 0.48);      // l'anneau qui détache du fond
        d.DrawEllipse(Noir, null, c, n * 0.445, n * 0.445);
        // La tranche du globe : inclinée, comme sur l'icône.
        d.PushClip(new EllipseGeometry(c, n * 0.445, n * 0.445));
        d.PushTransform(new RotateTransform(-24, c.X, c.Y));
        // The bands start at -n and are 3n wide, so after rotation they still cross the whole
        // disc; the clip trims what lies outside it.
        d.DrawRectangle(Blanc, null, new Rect(-n, n * 0.44, n * 3, n * 0.17));
        d.DrawRectangle(Blanc, null, new Rect(-n, n * 0.685, n * 3, n * 0.055));
        d.Pop(); d.Pop();
    }
}
}
