namespace Fenreria.Core;

/// <summary>
/// Statistics over per-frame times.
/// - AVG FPS = frames / total time (NOT the mean of per-second FPS).
/// - 1% low = the 99th-percentile frame time, shown as FPS.
/// - Stutters are frame times far above the run's own median.
/// </summary>
public static class Bench
{
    public static BenchRun? Stats(IReadOnlyList<float> frametimes)
    {
        // Frame times at or below 0 ms or at or above 1000 ms are dropped before anything is
        // counted, so a stall of a second or more never reaches the stats.
        var ft = frametimes.Where(f => f > 0f && f < 1000f).ToArray();
        if (ft.Length < 30) return null;
        double total = ft.Sum(f => (double)f);   // ms
        var sorted = ft.OrderBy(f => f).ToArray();
        // Nearest-rank percentile: with 200 frames, p 0.99 gives index ceil(198) - 1 = 197, and
        // the Min keeps the index inside the array.
        double Pct(double p) => sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(p * sorted.Length) - 1)];

        var run = new BenchRun
        {
            Seconds = total / 1000.0,
            Frames = ft.Length,
            AvgFps = ft.Length / (total / 1000.0),
            Low1 = 1000.0 / Pct(0.99),   // 99th-percentile frame time, as FPS
            Low01 = 1000.0 / Pct(0.999), // 99.9th-percentile frame time, as FPS
            WorstMs = sorted[^1],
        };

        // Stutters: frames far above this run's median. Counted per minute,
        // normalized for run length.
        double median = Pct(0.50);
        // A frame is a stutter only if it is over three times the median and also over 25 ms. With
        // a 4 ms median, a 13 ms frame does not count.
        int stutters = ft.Count(f => f > median * 3.0 && f > 25f);
        // Example: 30 stutters over 120000 ms of frames gives 30 / 2 = 15 per minute.
        run.StuttersPerMin = stutters / (total / 60000.0);
        return run;
    }
}

/// <summary>Local benchmark history. Stays on this PC, never uploaded.</summary>
public sealed class BenchStore
{
    private readonly string _path;
    private List<BenchRun> _runs = [];
    private readonly object _lock = new();

    public BenchStore(string path)
    {
        _path = path;
        try
        {
            // A missing or unreadable file leaves an empty history instead of throwing.
            if (System.IO.File.Exists(path))
                _runs = System.Text.Json.JsonSerializer.Deserialize<List<BenchRun>>(
                    System.IO.File.ReadAllText(path)) ?? [];
        }
        catch { _runs = []; }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while Add or Remove runs.
    /// </summary>
    public IReadOnlyList<BenchRun> Runs { get { lock (_lock) return _runs.ToList(); } }

    public void Add(BenchRun run)
    {
        lock (_lock) { _runs.Add(run); Save(); }
    }

    public void Remove(BenchRun run)
    {
        // Runs match by Time and Game only, so every run sharing both values is removed.
        lock (_lock) { _runs.RemoveAll(r => r.Time == run.Time && r.Game == run.Game); Save(); }
    }

    private void Save()
    {
        try
        {
            // Assumes the path has a directory part. Any failure here is swallowed by the catch
            // below.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            System.IO.File.WriteAllText(_path,
                System.Text.Json.JsonSerializer.Serialize(_runs,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* history is best-effort */ }
    }
}
