/*
 * Draws a circular gauge directly in OnRender. It first draws a full background ring with the
 * Track brush that Themes.Apply stores. On top of it goes a clockwise arc starting at twelve
 * o'clock whose length is Value as a percentage, clamped to 0–100.
 */
using System.Windows;
using System.Windows.Media;

namespace Fenreria.App;

/// <summary>
/// Medidor circular, desenhado na hora.
/// </summary>
public sealed class Ring : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(Ring), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(Ring), new FrameworkPropertyMetadata(Brushes.Orange, FrameworkPropertyMetadataOptions.AffectsRender));
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        // At 12 pixels or less, the 12-pixel stroke would leave no room for a ring, so nothing is
        // drawn.
        if (size <= 12) return;
        const double width = 12;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Subtracting the stroke width keeps the stroke inside the bounds: a 100×100 element gives
        // radius 44, and the 6-pixel half-stroke reaches the edge exactly.
        var radius = (size - width) / 2;

        var track = new Pen((Brush)Application.Current.Resources["Track"], width);
        dc.DrawEllipse(null, track, center, radius, radius);

        double v = Math.Clamp(Value, 0, 100);
        if (v <= 0) return;
        var pen = new Pen(Stroke, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // An arc whose start and end coincide draws nothing, so values at or near 100 are drawn as
        // a full ellipse.
        if (v >= 99.99)
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        const double tau = Math.PI * 2;
        double angle = v / 100 * tau;
        var start = new Point(center.X, center.Y - radius);
        // Example: Value 25 gives an angle of π/2, so the end lands at (center.X + radius,
        // center.Y), three o'clock.
        var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(start, false, false);
            // The large-arc flag is needed past 50 percent; without it the shorter of the two
            // possible arcs would be drawn.
            ctx.ArcTo(end, new Size(radius, radius), 0, v > 50, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }
}
