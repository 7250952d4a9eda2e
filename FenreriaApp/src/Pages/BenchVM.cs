/*
 * Formats one logged session for display, and compares its AvgFps and Low1 with an optional
 * earlier session to produce a delta text and a theme brush for each.
 */
using System.Windows;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App.Pages;

// Row view model for one logged session.
// `previous` is the earlier session to compare with: its numbers color each average
// green/red (within 1 %: neutral) and its percentage rides along as the delta line.
public sealed class BenchVM
{
    private readonly BenchRun? _prev;

    public BenchRun Run { get; }

    public BenchVM(BenchRun run, BenchRun? previous, bool isBefore = false, bool isAfter = false)
    {
        Run = run;
        _prev = previous;
        IsBefore = isBefore;
        IsAfter = isAfter;
    }

    // The run's role in a before/after pair.
    public bool IsBefore { get; }
    public bool IsAfter { get; }
    public string Game => Run.Game;
    public string Detail
    {
        get
        {
            // Minutes come from TotalMinutes, so 4505 seconds shows as 75 min 05 s instead of
            // wrapping at the hour.
            var duration = TimeSpan.FromSeconds(Run.Seconds);
            return $"{Run.Time:dd/MM HH:mm}  ·  {(int)duration.TotalMinutes} min {duration.Seconds:00} s";
        }
    }
    public string More => Run.Game + "\n" + Run.Time.ToString("dd/MM/yyyy HH:mm") + "  ·  nota de otimização " + Run.Score + "  ·  "
        + (Run.Manual ? "medição manual" : "partida gravada sozinha");
    public string Avg => Run.AvgFps.ToString("0");
    public string Low1 => Run.Low1.ToString("0");
    public string Low01 => Run.Low01.ToString("0");
    public string Stutters => Run.StuttersPerMin.ToString("0.0");

    public string AvgDelta => Delta(Run.AvgFps, _prev?.AvgFps);
    public string Low1Delta => Delta(Run.Low1, _prev?.Low1);
    public Brush AvgBrush => Color(Run.AvgFps, _prev?.AvgFps);
    public Brush Low1Brush => Color(Run.Low1, _prev?.Low1);

    private static string Delta(double now, double? before)
    {
        // With no previous run, or a previous value of zero or less, the result is empty, which
        // also avoids dividing by zero.
        if (before is not > 0) return "";
        // For example, 66 now against 60 before gives 10, shown as +10% vs. anterior; 60.3 against
        // 60 gives 0.5 and counts as equal.
        var p = 100.0 * (now - before.Value) / before.Value;
        return Math.Abs(p) < 1 ? "igual à anterior" : $"{(p > 0 ? "+" : "")}{p:0}% vs. anterior";
    }

    private static Brush Color(double now, double? before)
    {
        // Uses the same 1 % threshold as Delta, so the neutral brush matches the equal text; 59
        // against 60 is about a 1.7 % drop and picks Bad.
        string key = before is > 0 && Math.Abs(now - before.Value) / before.Value >= 0.01
            ? (now > before.Value ? "Good" : "Bad") : "Muted";
        return (Brush)Application.Current.Resources[key];
    }
}
