using System.IO;
using System.Runtime.InteropServices;

namespace Fenreria.Core;

/// <summary>One snapshot. Temperatures are null when the machine has no sensor
/// that answered.</summary>
public sealed class SysSample
{
    public double Cpu { get; init; }
    public ulong RamTotal { get; init; }
    public ulong RamUsed { get; init; }
    public double? Gpu { get; init; }             // 0-100, null without a GPU source
    public double? GpuTemp { get; init; }         // C
    public double? CpuTemp { get; init; }         // C
    public double? VramUsedMb { get; init; }
    public double? VramTotalMb { get; init; }
    public long DiskFree { get; init; }
    public long DiskTotal { get; init; }
}

/// <summary>Samples the machine for the Monitor page.</summary>
public sealed class SysMon : IDisposable
{
    private static readonly string Smi = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");

    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// This holds the previous GPU counter readings, keyed by instance. Utilization can only be
    /// computed as a delta between two reads.
    /// </summary>
    private Dictionary<string, System.Diagnostics.CounterSample> _prev = new();
    /// <summary>
    /// These are the previous system times. Sample() turns them into CPU usage as a difference
    /// between two calls.
    /// </summary>
    private long _idle, _kernel, _user;
    private double? _gpu, _gpuTemp, _vramUsed, _vramTotal, _cpuTemp;
    private SysSample? _last;
    private System.Threading.Timer? _cpuTimer;

    /// <summary>The GPU and the temperature sensors are polled on a background
    /// thread, because reading them can be slow: nvidia-smi starts a process.
    /// The CPU usage is sampled by a one-second timer.</summary>
    public void Start()
    {
        // Takes a baseline so that the first timer tick measures one real second, not usage since
        // boot.
        Sys.SystemTimes(out _idle, out _kernel, out _user);
        var ct = _cts.Token;
        new Thread(() =>
        {
            // Read the driver directly when it answers; otherwise fall back to
            // nvidia-smi, then to the performance counters.
            var direct = Nvml.TryInit();
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // When NVML answers, it replaces all four GPU fields at once. The nvidia-smi
                    // and counter paths may leave some fields at their last values.
                    if (direct && Nvml.Read(out var g, out var t, out var vu, out var vt))
                    { _gpu = g; _gpuTemp = t; _vramUsed = vu; _vramTotal = vt; }
                    else if (File.Exists(Smi)) ReadNvidia();
                    else ReadCounters();
                }
                catch { }
                // Each pass overwrites this, so when the sensor reader stops, the temperature
                // becomes null instead of staying stale.
                _cpuTemp = CpuSensor.Running ? CpuSensor.Read() : null;
                // Without a GPU temperature from the sources above, the sensor
                // reader supplies it.
                if (_gpuTemp is null && CpuSensor.Running) _gpuTemp = CpuSensor.ReadGpu();
                // The direct driver read is cheap, so it polls every second. Starting nvidia-smi
                // or reading the counters waits two seconds between passes.
                ct.WaitHandle.WaitOne(direct ? 1000 : 2000);
            }
        }) { IsBackground = true, Name = "sysmon-gpu" }.Start();

        // Sample() owns the CPU usage delta, so it runs on its own one-second timer.
        _cpuTimer = new System.Threading.Timer(_ => { try { Sample(); } catch { } }, null, 1000, 1000);
    }

    /// <summary>Load, temperature and memory of the first NVIDIA card, from
    /// nvidia-smi.</summary>
    private void ReadNvidia()
    {
        static double? N(string s) => double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

        var (code, text) = Proc.Run(Smi,
            "--query-gpu=utilization.gpu,temperature.gpu,memory.used,memory.total --format=csv,noheader,nounits",
            5000);
        // If nvidia-smi fails, this pass falls back to the counters instead. The next pass tries
        // nvidia-smi again.
        if (code != 0) { ReadCounters(); return; }

        // one line per GPU, and only the first card is shown
        var row = text.Split('\n')[0].Split(',');
        // A short or odd row leaves the previous GPU values in place. A field that does not parse
        // becomes null.
        if (row.Length < 4) return;
        _gpu = N(row[0]);
        _gpuTemp = N(row[1]);
        _vramUsed = N(row[2]);
        _vramTotal = N(row[3]);
    }

    /// <summary>Summing only the 3D engine is the figure Task Manager shows as
    /// GPU, since a game renders there. Video decode and copy are separate
    /// engines and would otherwise make this read high while a game is idle.</summary>
    private void ReadCounters()
    {
        var cat = new System.Diagnostics.PerformanceCounterCategory("GPU Engine");
        var raw = cat.ReadCategory();
        if (!raw.Contains("Utilization Percentage")) return;

        var now = new Dictionary<string, System.Diagnostics.CounterSample>();
        double total = 0;
        foreach (System.Diagnostics.InstanceData inst in raw["Utilization Percentage"].Values)
        {
            // Only 3D engine instances are summed. Across all processes they add up to the card's
            // 3D load, which is clamped to 100.
            if (!inst.InstanceName.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)) continue;
            now[inst.InstanceName] = inst.Sample;
            if (_prev.TryGetValue(inst.InstanceName, out var before))
                total += System.Diagnostics.CounterSample.Calculate(before, inst.Sample);
        }
        // the first reading has no delta, so it is recorded but not shown
        if (_prev.Count > 0) _gpu = Math.Clamp(total, 0, 100);
        // The dictionary is replaced rather than merged, so instances that have disappeared are
        // dropped from the next delta.
        _prev = now;
    }

    /// <summary>The last reading if one has been taken, without taking one now.</summary>
    public SysSample? Peek() => _last;

    /// <summary>
    /// Reading only samples directly before the timer's first tick. After that it returns the
    /// timer's latest snapshot.
    /// </summary>
    public SysSample Read() => _last ?? Sample();

    private SysSample Sample()
    {
        double cpu = 0;
        if (Sys.SystemTimes(out var idle, out var kernel, out var user))
        {
            // Kernel time already contains idle time, so busy = total - idle.
            var total = (kernel - _kernel) + (user - _user);
            // Example: kernel +1000 and user +500 give a total of 1500. With idle +900, busy is
            // 600, so the CPU reads 40%.
            if (total > 0) cpu = Math.Clamp(100.0 * (total - (idle - _idle)) / total, 0, 100);
            _idle = idle; _kernel = kernel; _user = user;
        }

        var (ramTotal, ramFree) = Sys.Memory();
        long free = 0, diskTotal = 0;
        try
        {
            // Disk figures are for the drive holding Windows. A failure leaves them as 0/0.
            var root = Path.GetPathRoot(Environment.SystemDirectory)!;
            var di = new DriveInfo(root);
            free = di.AvailableFreeSpace; diskTotal = di.TotalSize;
        }
        catch { }

        var s = new SysSample
        {
            Cpu = cpu,
            RamTotal = ramTotal, RamUsed = ramTotal - ramFree,
            Gpu = _gpu, GpuTemp = _gpuTemp, CpuTemp = _cpuTemp,
            VramUsedMb = _vramUsed, VramTotalMb = _vramTotal,
            DiskFree = free, DiskTotal = diskTotal
        };
        _last = s;
        return s;
    }

    public void Dispose()
    {
        // Cancelling also wakes the polling thread out of its wait, so it exits within one pass.
        _cts.Cancel();
        _cpuTimer?.Dispose();
    }
}
