/*
 * Measures per-process frame rates from ETW present events. Start opens a trace session, which
 * requires admin rights, enables three providers, and pumps events on a background thread into
 * OnEvent. OnEvent files each event by process ID into a Proc that holds two Series: one fed by
 * the app's own events and one fed by the video driver. The queries and the recording calls share
 * one lock with that thread. They read the app series while it is fresh and otherwise fall back to
 * the driver series. Recording collects every interval between StartRecording and StopRecording.
 * SessionStats gathers sensor samples during a test and copies its totals into a BenchRun.
 */
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace Fenreria.Core;

/// <summary>Mede FPS pelos eventos de apresentação de quadros do Windows (ETW).</summary>
public sealed class FrameMeter : IDisposable {
    static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9"); // Microsoft-Windows-DXGI
    static readonly Guid D3d9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9"); // Microsoft-Windows-D3D9
    static readonly Guid Kernel = new("802EC45A-1E99-4B83-9920-87C98277BA9D"); // Microsoft-Windows-DxgKrnl
    const string SessionName = "OverFPSFrames";

    /// <summary>Intervalos entre quadros de uma fonte: o app (DXGI/D3D9) ou o driver de vídeo.</summary>
    sealed class Series {
        /// <summary>
        /// TickCount64 of the last event in wall-clock milliseconds. Freshness uses this rather
        /// than the ETW timestamp.
        /// </summary>
        public long Wall;
        /// <summary>
        /// Pairs of (event timestamp, interval), both in milliseconds, trimmed to a 10-second
        /// window.
        /// </summary>
        public readonly Queue<(double T, float Ms)> Recent = new();
        /// <summary>
        /// Non-null only while recording; it receives every accepted interval with no window limit.
        /// </summary>
        public List<float>? Rec;
        /// <summary>
        /// -1 means no event has arrived yet, so the first event only sets the baseline.
        /// </summary>
        public double Last = -1;

        public void Add(double t) {
            if (Last >= 0) {
                double ms = t - Last;
                // Intervals of 0 ms or less, or of 5000 ms or more (for example after a long
                // pause), are dropped. Last still advances, so the next interval is measured from
                // this event.
                if (ms > 0 && ms < 5000) {
                    Recent.Enqueue((t, (float)ms));
                    while (Recent.Count > 0 && Recent.Peek().T < t - 10_000) Recent.Dequeue();
                    Rec?.Add((float)ms);
                }
            }
            Last = t;
            Wall = Environment.TickCount64;
        }

        /// <summary>
        /// Fresh means an event arrived within the last 2.5 s of real time.
        /// </summary>
        public bool Fresh => Environment.TickCount64 - Wall < 2500;
        /// <summary>
        /// Counts the intervals that ended in the last 1000 ms of event time: 60 such entries give
        /// 60 FPS. A stale series reports 0.
        /// </summary>
        public double Fps => Fresh ? Recent.Count(r => r.T > Last - 1000) : 0;
    }

    sealed class Proc {
        public readonly Series App = new();
        public readonly Series Krnl = new();
        /// <summary>
        /// Falls back to the driver series even when it is stale, in which case its Fps is 0.
        /// </summary>
        public Series Best => App.Fresh && App.Recent.Count > 0 ? App : Krnl;
    }

    /// <summary>
    /// Keyed by process ID, written by the ETW thread and read by callers, always under _lock.
    /// </summary>
    readonly Dictionary<int, Proc> _procs = new();
    readonly object _lock = new();

    public bool Running { get; private set; }
    public string Error { get; private set; } = "";
    public long Events { get; private set; }

    public bool Start() {
        // Calling Start again while running does nothing and succeeds.
        if (Running) return true;
        if (!Sys.IsAdmin()) {
            Error = "A medição de FPS precisa do app aberto como administrador.";
            return false;
        }
        try {
            var session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create) { StopOnDispose = true };
            _session = session;
            session.EnableProvider(Dxgi, TraceEventLevel.Informational);
            session.EnableProvider(D3d9, TraceEventLevel.Informational);
            session.EnableProvider(Kernel, TraceEventLevel.Informational, 0x8000000);
            session.Source.AllEvents += OnEvent;
            // Process() blocks until the session is disposed. Its exceptions are swallowed so the
            // thread ends quietly.
            var thread = new Thread(() => {                // Process() retorna no Dispose
                try { session.Source.Process(); } catch { }
            }) { IsBackground = true, Name = "frame-meter" };
            thread.Start();
            Running = true;
            return true;
        } catch (Exception e) {
            Error = "O Windows não iniciou a medição de quadros: " + e.Message;
            // Releases a session that was only partly set up.
            try { _session?.Dispose(); } catch { }
            _session = null;
            return false;
        }
    }

    /// <summary>DXGI 42 e D3D9 1 vêm do app; DxgKrnl 184 vem do driver de vídeo.</summary>
    void OnEvent(TraceEvent e) {
        int id = (int)e.ID;
        bool app;
        if (e.ProviderGuid == Dxgi && id == 42) app = true;
        else if (e.ProviderGuid == D3d9 && id == 1) app = true;
        else if (e.ProviderGuid == Kernel && id == 184) app = false;
        else return;
        int pid = e.ProcessID;
        if (pid <= 4) return;
        lock (_lock) {
            Events++;
            // An entry is created on the first event seen from a process.
            if (!_procs.TryGetValue(pid, out var p)) _procs[pid] = p = new Proc();
            (app ? p.App : p.Krnl).Add(e.TimeStampRelativeMSec);
        }
    }

    /// <summary>FPS agora pelo app; se o app parou de avisar, o que o driver de vídeo viu.</summary>
    public double Fps(int pid) { lock (_lock) return _procs.TryGetValue(pid, out var p) ? p.Best.Fps : 0; }

    /// <summary>Intervalos (ms) mais recentes do processo.</summary>
    public float[] Recent(int pid, int max = 160) {
        lock (_lock) {
            if (!_procs.TryGetValue(pid, out var p)) return Array.Empty<float>();
            var q = p.Best.Recent;
            // Returns the newest max intervals, oldest first: with 200 queued and max 160, the
            // first 40 are skipped.
            return q.Skip(Math.Max(0, q.Count - max)).Select(x => x.Ms).ToArray();
        }
    }

    /// <summary>FPS do 1% piores: o que se sente travando, não a média que sai no benchmark.</summary>
    public double Low1(int pid) {
        lock (_lock) {
            if (!_procs.TryGetValue(pid, out var p) || !p.Best.Fresh) return 0;
            // Intervals of 1000 ms or more are excluded; the rest are sorted from shortest to
            // longest.
            var ms = p.Best.Recent.Select(r => r.Ms).Where(m => m < 1000).OrderBy(m => m).ToArray();
            if (ms.Length < 60) return 0;                  // amostra curta demais para o pior 1% ter sentido
            // Picks roughly the 99th-percentile interval. With 150 samples, ceil(148.5)-1 gives
            // index 148, the second-longest interval; if it is 25 ms, the result is 40 FPS.
            return 1000.0 / ms[Math.Min(ms.Length - 1, (int)Math.Ceiling(0.99 * ms.Length) - 1)];
        }
    }

    /// <summary>Processos com quadros recentes, do maior FPS para o menor.</summary>
    public List<(int Pid, double Fps)> Active() {
        lock (_lock) {
            // Removes processes whose two series are both stale, that are not recording, and that
            // have sent no event for more than 30 s.
            foreach (int pid in _procs.Where(kv => !kv.Value.App.Fresh && !kv.Value.Krnl.Fresh && kv.Value.App.Rec is null && kv.Value.Krnl.Rec is null && Environment.TickCount64 - Math.Max(kv.Value.App.Wall, kv.Value.Krnl.Wall) > 30_000).Select(kv => kv.Key).ToList())
                _procs.Remove(pid);
            // Keeps only processes with a fresh rate above zero, highest first.
            return _procs.Select(kv => (kv.Key, kv.Value.Best.Fps)).Where(x => x.Fps > 0).OrderByDescending(x => x.Fps).ToList();
        }
    }

    /// <summary>Registra os tempos de quadro do processo. É o que vira teste: média, 1% e 0,1% piores.</summary>
    public void StartRecording(int pid) {
        lock (_lock) {
            // Creating the entry here lets recording start before the process's first frame.
            if (!_procs.TryGetValue(pid, out var p)) _procs[pid] = p = new Proc();
            // Fresh lists discard any recording already in progress.
            p.App.Rec = new();
            p.Krnl.Rec = new();
        }
    }

    public float[] StopRecording(int pid) {
        lock (_lock) {
            if (!_procs.TryGetValue(pid, out var p)) return Array.Empty<float>();
            var app = p.App.Rec ?? new List<float>();
            var krn = p.Krnl.Rec ?? new List<float>();
            p.App.Rec = null;
            p.Krnl.Rec = null;
            // Uses the app intervals when they are non-empty and number at least half the driver
            // count. For example, 400 app and 900 driver intervals give 400 < 450, so the driver
            // list is returned.
            return (app.Count > 0 && app.Count >= krn.Count / 2 ? app : krn).ToArray();
        }
    }

    TraceEventSession? _session;
    public void Dispose() {
        // Disposing the session makes Process() return, which ends the background thread.
        Running = false;
        try { _session?.Dispose(); } catch { }
        _session = null;
    }
}

/// <summary>Um teste feito pelo usuário: roda o jogo, joga de verdade e para.</summary>
public sealed class BenchRun {
    public DateTime Time { get; set; } = DateTime.Now;
    public string Game { get; set; } = "";
    public string Exe { get; set; } = "";
    public double Seconds { get; set; }
    public int Frames { get; set; }
    public double AvgFps { get; set; }
    public double Low1 { get; set; }
    public double Low01 { get; set; }
    public double StuttersPerMin { get; set; }
    public double WorstMs { get; set; }
    public int Score { get; set; }
    public bool Manual { get; set; }

    // Sensores durante o teste, médias e pontas.
    public int Samples { get; set; }
    public double CpuAvg { get; set; }
    public double GpuAvg { get; set; }
    public double VramPeakMb { get; set; }
    public double VramTotalMb { get; set; }
    public double RamPeakPct { get; set; }
    public double GpuTempMax { get; set; }
    public double CpuTempMax { get; set; }
}

/// <summary>Acumula a amostragem de um teste e passa para o registro no fim.</summary>
public sealed class SessionStats {
    /// <summary>
    /// _gpuN counts only samples that carried a GPU reading, so GpuAvg averages just those while
    /// CpuAvg uses every sample.
    /// </summary>
    int _n, _gpuN;
    double _cpu, _gpu, _vramPeak, _vramTotal, _ramPeak, _gpuTemp, _cpuTemp;

    public void Add(SysSample s) {
        _n++;
        _cpu += s.Cpu;
        if (s.Gpu is { } g) { _gpu += g; _gpuN++; }
        // VRAM is tracked only when both used and total are present and total is positive; the
        // total kept is the last one seen.
        if (s.VramUsedMb is { } v && s.VramTotalMb is { } tot && tot > 0) { _vramPeak = Math.Max(_vramPeak, v); _vramTotal = tot; }
        // RAM usage as a percentage, for example 12 of 16 GB gives 75, keeping the highest value
        // seen.
        if (s.RamTotal > 0) _ramPeak = Math.Max(_ramPeak, 100.0 * s.RamUsed / s.RamTotal);
        if (s.GpuTemp is { } gt) _gpuTemp = Math.Max(_gpuTemp, gt);
        if (s.CpuTemp is { } ct) _cpuTemp = Math.Max(_cpuTemp, ct);
    }

    public void Fill(BenchRun run) {
        run.Samples = _n;
        // With no samples every average is 0 instead of a division by zero. Fill does not reset
        // the accumulators.
        run.CpuAvg = _n > 0 ? _cpu / _n : 0;
        run.GpuAvg = _gpuN > 0 ? _gpu / _gpuN : 0;
        run.VramPeakMb = _vramPeak;
        run.VramTotalMb = _vramTotal;
        run.RamPeakPct = _ramPeak;
        run.GpuTempMax = _gpuTemp;
        run.CpuTempMax = _cpuTemp;
    }
}
