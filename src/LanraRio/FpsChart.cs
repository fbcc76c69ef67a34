/*
 * Draws a line chart of FPS samples on a dark rounded background. Values are scaled against 110%
 * of the largest sample, with a floor of 1, and a 6-pixel margin is kept on each side.
 */
using System.Windows;
using System.Windows.Media;

public sealed class FpsChart : FrameworkElement
{
    public IReadOnlyList<double> Values { get; set; } = Array.Empty<double>();
    public Brush Accent { get; set; } = Brushes.DodgerBlue;

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        drawing.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(10,13,18)), null,
            new Rect(RenderSize), 8, 8);
        // A line needs at least two points; with fewer samples only the background is drawn.
        if (Values.Count < 2) return;

        double max = Math.Max(1, Values.Max() * 1.1);
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            for (int index = 0; index < Values.Count; index++)
            {
                // Example: samples 30, 60 and 33 in a 212×112 area give max 66 and x positions of
                // 6, 106 and 206, and the 33 sample lands at y = 106 − 0.5 × 100 = 56.
                var point = new Point(
                    6 + index * Math.Max(0, ActualWidth - 12) / (Values.Count - 1),
                    ActualHeight - 6 - Math.Clamp(Values[index] / max, 0, 1) * Math.Max(0, ActualHeight - 12));
                if (index == 0) context.BeginFigure(point, false, false);
                else context.LineTo(point, true, false);
            }
        }
        drawing.DrawGeometry(null, new Pen(Accent, 1.5), geometry);
    }
}
