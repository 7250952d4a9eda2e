/*
 * Measures how fast this PC runs a synthetic game-like frame loop, decides whether a tweak changed
 * anything, and holds the user-facing text explaining each tweak's expected effect. Calibrate
 * sizes a CPU workload to about 2 ms. Frames runs that workload in 5 ms slots, alone or against
 * spinning threads on every core, and turns the kept frame times into average and 99th-percentile
 * FPS. Measure chains idle CPU sampling, both frame runs, memory and process counts into one
 * GainSample. Verdict compares repeated samples taken with a tweak off and on, and reports a
 * percentage only when the two sets clearly separate.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Fenreria.Core;

/// <summary>
/// Built by Measure: Fps and Low1 come from the unloaded run, BgFps and BgLow1 from the run with
/// background load, IdleCpu is a busy percentage and RamGb is the used memory divided by 2^30.
/// </summary>
public sealed record GainSample(
    double Fps, double Low1, double BgFps, double BgLow1,
    double IdleCpu, int Processes, double RamGb);

public static class GainTest
{
    /// <summary>Shared opening of the measured results: in our own test the change was lost in the noise.</summary>
    private const string NoDiff =
        "No nosso teste (Ryzen 7 7800X3D, Windows 11, 5 rodadas ligado e 5 desligado) " +
        "não houve diferença mensurável de FPS nem de travadas. ";

    /// <summary>Why a change does or does not show up in FPS, and how to check it on this PC.</summary>
    public static string Proof(Tweak t)
    {
        // Tweaks missing from Perf get a fixed "no FPS change" text chosen by their Group, with a
        // generic text for any other group.
        if (!Perf.TryGetValue(t.Id, out var kind)) return t.Group switch
        {
            "Privacidade" or "IA do Windows" => "Não muda o FPS. É um ajuste de " +
                "privacidade: o app confere no Windows se o valor ficou aplicado.",
            "Interface" => "Não muda o FPS. É um ajuste de conforto: o app confere " +
                "no Windows se o valor ficou aplicado.",
            _ => "Não muda o FPS. Evita interrupção ou incômodo durante o uso: " +
                "o app confere no Windows se o valor ficou aplicado.",
        };
        // Measurable tweaks prefer their entry in Measured; tweaks without one fall back to a
        // generic before-and-after suggestion.
        return kind switch
        {
            GainKind.Medivel =>
                (Measured.TryGetValue(t.Id, out var text) ? text :
                 "Pode mudar o desempenho. Compare uma partida medida antes e outra depois em Medições."),
            GainKind.Reinicio => "Pode mudar o desempenho, mas só vale depois de " +
                "reiniciar o PC. Para comprovar no seu PC, meça uma partida " +
                "antes e outra depois em Medições.",
            _ => "Só age dentro do jogo. Para comprovar no seu PC, meça uma " +
                "partida com ele desligado e outra com ele ligado em Medições.",
        };
    }

    /// <summary>How each performance tweak can be expected to show up.</summary>
    public static readonly IReadOnlyDictionary<string, GainKind> Perf =
        new Dictionary<string, GainKind>
        {
            ["power_plan"] = GainKind.Medivel,
            ["win32_priority"] = GainKind.Medivel,
            ["search_index_off"] = GainKind.Medivel,
            ["sysmain_off"] = GainKind.Medivel,
            ["diagtrack_off"] = GainKind.Medivel,
            ["hags"] = GainKind.Reinicio,
            ["mmcss_games"] = GainKind.Reinicio,
            ["system_responsiveness"] = GainKind.Reinicio,
            ["network_throttling"] = GainKind.Reinicio,
            ["power_throttling_off"] = GainKind.Reinicio,
            ["background_apps"] = GainKind.Reinicio,
            ["edge_preload"] = GainKind.Reinicio,
            ["game_mode"] = GainKind.SoEmJogo,
            ["game_dvr_off"] = GainKind.SoEmJogo,
            ["transparency_off"] = GainKind.SoEmJogo,
            ["animations_off"] = GainKind.SoEmJogo,
        };

    /// <summary>Results of our own test per tweak. Proof(t) uses this.</summary>
    public static readonly Dictionary<string, string> Measured = new()
    {
        ["power_plan"] = NoDiff +
            "Em processador mais fraco ou notebook o resultado pode ser outro: " +
            "comprove no seu PC medindo uma partida antes e outra depois em Medições.",
        ["win32_priority"] = NoDiff +
            "Comprove no seu PC medindo uma partida antes e outra depois em Medições.",
        ["search_index_off"] = NoDiff +
            "O efeito esperado é menos leitura de disco em HD mecânico, não mais FPS.",
        ["sysmain_off"] = NoDiff +
            "O efeito esperado é menos uso de disco em segundo plano, não mais FPS.",
        ["diagtrack_off"] = NoDiff +
            "É mais um ajuste de privacidade do que de desempenho.",
    };

    /// <summary>
    /// Holds 32768 doubles, so the index mask of 32767 in Frame always stays in range; Frame keeps
    /// writing into it, so values carry over between calls.
    /// </summary>
    private static readonly double[] Data = new double[32 * 1024];

    /// <summary>Iterations of Frame that take about 2 ms on this PC, so faster and slower PCs
    /// spend the same time per frame. Calibrated once and kept for all runs.</summary>
    private static int _work;

    /// <summary>
    /// Waitable timer calls let Frames sleep for fractions of a millisecond.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);
    [DllImport("kernel32.dll")] private static extern bool SetWaitableTimer(
        nint timer, ref long due, int period, nint routine, nint arg, bool resume);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint handle, uint ms);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Does n steps of pseudo-random memory work; returning the sum keeps the loop from being
    /// optimized away.
    /// </summary>
    private static double Frame(int n)
    {
        double sum = 0;
        var d = Data;
        uint s = 2463534242;
        for (int i = 0; i < n; i++)
        {
            // Xorshift steps pick the next slot to update.
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            int p = (int)(s & 32767);
            d[p] = Math.Sqrt(d[p] + i) * 0.5 + 1;
            sum += d[p];
        }
        return sum;
    }

    /// <summary>Number of Frame(n) iterations that take about 2 ms on this PC; computed once and reused.</summary>
    public static int Calibrate()
    {
        if (_work > 0) return _work;
        // Warm-up call whose time is ignored.
        Frame(200000);
        int n = 100000;
        // Each round keeps the best of 15 timings and rescales n toward 2 ms: if 100000 steps take
        // 4 ms at best, n becomes 50000.
        for (int i = 0; i < 6; i++)
        {
            double best = double.MaxValue;
            for (int j = 0; j < 15; j++)
            {
                long t0 = Stopwatch.GetTimestamp();
                Frame(n);
                best = Math.Min(best, Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
            }
            // The clamp bounds n between 10000 and 50 million, so a single bad timing cannot push
            // it to zero or an extreme.
            n = (int)Math.Clamp(n * 2.0 / best, 10000, 50_000_000);
        }
        // Stores the result in _work, so later calls return at once and skip the roughly 110 timed
        // runs.
        return _work = n;
    }

    /// <summary>
    /// Needs Calibrate to have set _work first; with _work at zero each frame does no work.
    /// </summary>
    private static (double avg, double low1) Frames(double seconds, bool background)
    {
        bool stop = false;
        var threads = new List<Thread>();
        if (background)
            for (int c = 0; c < Environment.ProcessorCount; c++)
            {
                // One spinning thread per logical processor at lowest priority competes with the
                // frame loop; each polls stop through Volatile so it sees the final write.
                var t = new Thread(() => { double x = 0; while (!Volatile.Read(ref stop)) x += Math.Sqrt(x + 1); })
                    { IsBackground = true, Priority = ThreadPriority.Lowest};
                t.Start();
                threads.Add(t);
            }

        // Without this, Sleep(1) rounds up to the 15.6 ms clock.
        var wt = CreateWaitableTimerExW(nint.Zero, null, 0x2, 0x1F0003);
        var ms = new List<double>(4096);
        long stopAt = Stopwatch.GetTimestamp() + (long)(seconds * Stopwatch.Frequency);
        // The first 40 frames are timed but not recorded.
        int warm = 40;
        while (Stopwatch.GetTimestamp() < stopAt)
        {
            long t0 = Stopwatch.GetTimestamp();
            Frame(_work);
            double cost = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            if (warm > 0) warm--; else ms.Add(cost);
            // Each frame fills a 5 ms slot; waits of 0.2 ms or less are skipped.
            double wait = 5.0 - cost;
            if (wait > 0.2)
            {
                if (wt != nint.Zero)
                {
                    // A negative due time is relative and counted in 100 ns units: a 3 ms wait
                    // becomes -30000.
                    long due = -(long)(wait * 10000);
                    SetWaitableTimer(wt, ref due, 0, nint.Zero, nint.Zero, false);
                    // The 100 ms limit keeps a timer that never fires from stalling the loop.
                    WaitForSingleObject(wt, 100);
                }
                else Thread.Sleep(1);
            }
        }
        if (wt != nint.Zero) CloseHandle(wt);
        // Stop is signalled only after the timer handle is closed, and every load thread is joined
        // before the results are computed.
        Volatile.Write(ref stop, true);
        foreach (var t in threads) t.Join();
        // Runs with fewer than 50 kept frames report zero for both values.
        if (ms.Count < 50) return (0, 0);
        ms.Sort();
        // Averages only the work time, not the wait: a mean of 2 ms gives 500 FPS.
        double avg = ms.Average();
        // With 1000 sorted frames this reads index 990.
        double p99 = ms[(int)(ms.Count * 0.99)];
        return (1000.0 / avg, 1000.0 / p99);
    }

    private static double IdleCpu(double seconds)
    {
        Sys.SystemTimes(out long i0, out long k0, out long u0);
        Thread.Sleep((int)(seconds * 1000));
        Sys.SystemTimes(out long i1, out long k1, out long u1);
        // Busy share is 100 × (kernel+user delta − idle delta) / (kernel+user delta): deltas of
        // 800 and 600 give 25%; a zero total gives 0.
        long total = (k1 - k0) + (u1 - u0);
        return total > 0 ? 100.0 * (total - (i1 - i0)) / total : 0;
    }

    /// <summary>
    /// Runs for roughly 16 seconds, plus calibration on the first call: 4 s idle sampling, then 6 s
    /// unloaded, then 6 s with background load.
    /// </summary>
    public static GainSample Measure()
    {
        Calibrate();
        double idle = IdleCpu(4);
        var (fps, lo) = Frames(6, background: false);
        var (fps2, lo2) = Frames(6, background: true);
        var (tot, avail) = Sys.Memory();
        return new GainSample(fps, lo, fps2, lo2,
            idle, Process.GetProcesses().Length, (tot - avail) / 1073741824d);
    }

    /// <summary>A change counts only if every run of one state lies outside the range
    /// of the other and the medians differ by at least 2%. Otherwise it is measurement
    /// noise and null is returned.</summary>
    public static double? Verdict(IReadOnlyList<double> off, IReadOnlyList<double> on,
        bool higherIsBetter)
    {
        if (off.Count == 0 || on.Count == 0) return null;
        var mOff = Median(off);
        var mOn = Median(on);
        // Flips the sign when lower is better, so a positive result always means an improvement.
        var diff = higherIsBetter ? mOn - mOff : mOff - mOn;
        // A non-positive off median would make the percentage meaningless, so it returns null.
        if (mOff <= 0) return null;
        var pct = diff / mOff * 100.0;
        bool separated = higherIsBetter
            ? on.Min() > off.Max() || on.Max() < off.Min()
            : on.Max() < off.Min() || on.Min() > off.Max();
        // Medians of 100 and 104 give 4%, but only when the two sets of runs do not overlap.
        return separated && Math.Abs(pct) >= 2 ? pct : null;
    }

    /// <summary>
    /// Needs a non-empty list, which Verdict checks first; an even count averages the two middle
    /// values, so 1, 2, 3, 4 gives 2.5.
    /// </summary>
    public static double Median(IReadOnlyList<double> values)
    {
        var s = values.OrderBy(v => v).ToList();
        return s.Count % 2 == 1
            ? s[s.Count / 2]
            : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2.0;
    }
}
