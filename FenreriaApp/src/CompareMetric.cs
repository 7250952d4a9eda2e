namespace Fenreria.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenreria.Core;

public sealed record CompareMetric(string Label, string Before, string After, double Percent, bool Better, bool Same)
{
    public string Delta => Same ? "igual" : $"{(Percent > 0 ? "+" : "")}{Percent:0}%";
    public Brush Tone => (Brush)Application.Current.Resources[Same ? "Muted" : Better ? "Good" : "Bad"];

    public static CompareMetric Of(string label, double before, double after, bool higherIsBetter, string format = "0")
    {
        // Percent change relative to before: 50 → 60 FPS gives +20; before of zero or less yields
        // 0 instead of dividing by zero.
        double pct = before > 0 ? 100.0 * (after - before) / before : 0;
        // Changes under 1% in either direction, or no usable value before and after, count as
        // "igual" so noise is not shown as a gain or loss; 0 before and more after is a change.
        bool same = before <= 0 ? after <= 0 : Math.Abs(pct) < 1;
        return new(label, before.ToString(format), after.ToString(format), pct,
            higherIsBetter ? after > before : after < before, same);
    }

    /// <summary>
    /// Stutters are the only metric where lower wins, and they keep one decimal because per-minute
    /// counts are small.
    /// </summary>
    public static List<CompareMetric> All(BenchRun before, BenchRun after) =>
    [
        Of("FPS médio", before.AvgFps, after.AvgFps, true),
        Of("Piores momentos (1% low)", before.Low1, after.Low1, true),
        Of("Travadas por minuto", before.StuttersPerMin, after.StuttersPerMin, false, "0.0"),
    ];
}
