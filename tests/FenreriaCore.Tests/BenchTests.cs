namespace Fenreria.Core.Tests;

public class BenchTests
{
    [Fact]
    public void StatsCountsFramesLowsAndStuttersAndNeedsThirtyFrames()
    {
        // 98 frames of 10 ms and 2 of 50 ms; a 0 ms and a 1500 ms frame are dropped.
        var ft = Enumerable.Repeat(10f, 98).Concat(new[] { 50f, 50f, 0f, 1500f }).ToList();
        // The 0 ms and 1500 ms frames fall outside the accepted range, leaving 100 frames.
        var run = Bench.Stats(ft)!;
        Assert.Equal(100, run.Frames);
        // 98 × 10 ms + 2 × 50 ms = 1080 ms, or 1.08 s.
        Assert.Equal(1.08, run.Seconds, 6);
        Assert.Equal(100 / 1.08, run.AvgFps, 6);
        // The worst 1% of 100 frames is one 50 ms frame, so 1000 / 50 = 20 fps.
        Assert.Equal(20, run.Low1, 6);
        Assert.Equal(50, run.WorstMs);
        // The two 50 ms frames count as stutters over 1080 ms, which is 0.018 minutes.
        Assert.Equal(2 / (1080 / 60000.0), run.StuttersPerMin, 6);

        // The 2000 ms frame is dropped, leaving 29 frames, one short of the thirty needed.
        Assert.Null(Bench.Stats(Enumerable.Repeat(10f, 29).Append(2000f).ToList()));
    }

    [Fact]
    public void StoreKeepsRunsAcrossLoadsAndRemovesByTimeAndGame()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var path = Path.Combine(dir, "medicoes.json");
        try
        {
            var a = new BenchRun { Game = "PUBG", AvgFps = 144, Time = new DateTime(2026, 1, 2, 3, 4, 5) };
            var b = new BenchRun { Game = "CS2", AvgFps = 300 };
            var store = new BenchStore(path);
            store.Add(a);
            store.Add(b);
            var loaded = new BenchStore(path).Runs;
            Assert.Equal(new[] { "PUBG", "CS2" }, loaded.Select(r => r.Game));
            Assert.Equal((a.Time, 144.0), (loaded[0].Time, loaded[0].AvgFps));

            new BenchStore(path).Remove(loaded[0]);
            Assert.Equal("CS2", new BenchStore(path).Runs.Single().Game);

            File.WriteAllText(path, "{ quebrado");
            // A corrupt file loads as no runs instead of throwing.
            Assert.Empty(new BenchStore(path).Runs);
        }
        finally { Directory.Delete(dir, true); }
    }
}
