/*
 * Measures running programs and closes them on request. SampleAsync takes two Snapshot maps keyed
 * by pid, a measured interval apart, turns each pid's change in processor time into a CPU share,
 * then merges pids that share a process name into one AppLoad. CanClose is set only when at least
 * one of those processes runs in the caller's session and the name is not in Protected, and Close
 * refuses any load without it. Close checks each pid's name again, asks windows to close, waits up
 * to three seconds, then kills whatever remains.
 */
using System.Diagnostics;

namespace Fenreria.Core;

/// <summary>Carga de um programa, somando todos os seus processos.</summary>
public sealed record AppLoad(string Name, string Title, int Count, double CpuPct, double RamMb,
                             bool CanClose, int[] Pids);

/// <summary>Mede e fecha programas em execução.</summary>
public static class Processes
{
    /// <summary>Duas leituras separadas por um intervalo; CPU em % de todos os núcleos.</summary>
    public static async Task<List<AppLoad>> SampleAsync(int intervalMs = 900)
    {
        var first = Snapshot();
        var clock = Stopwatch.StartNew();
        await Task.Delay(intervalMs);
        var second = Snapshot();
        // The real elapsed time is used instead of intervalMs, because the delay can run longer
        // than asked and would otherwise inflate the CPU figures.
        var elapsedMs = clock.Elapsed.TotalMilliseconds;
        var cpus = Environment.ProcessorCount;
        var session = Process.GetCurrentProcess().SessionId;

        var byName = new Dictionary<string, (double Cpu, double Ram, List<int> Pids, string Title, bool InSession)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var (pid, now) in second)
        {
            // Example: 450 ms of new processor time over 900 ms on 4 cores gives 450 / 900 / 4 *
            // 100 = 12.5%. A pid missing from the first snapshot, or whose counter went down,
            // counts as 0.
            var cpu = first.TryGetValue(pid, out var before) && now.CpuMs >= before.CpuMs
                ? (now.CpuMs - before.CpuMs) / elapsedMs / cpus * 100
                : 0d;
            // The tuple is a value copy, so changes to it only count once it is written back at
            // the end of the loop; the Pids list is a reference and is shared.
            var agg = byName.TryGetValue(now.Name, out var found)
                ? found
                : (Cpu: 0d, Ram: 0d, Pids: new List<int>(), Title: "", InSession: false);
            agg.Cpu += cpu;
            agg.Ram += now.RamMb;
            agg.Pids.Add(pid);
            // Keeps the longest window title among the program's processes.
            if (now.Title.Length > agg.Title.Length) agg.Title = now.Title;
            agg.InSession |= now.Session == session;
            byName[now.Name] = agg;
        }

        // Sorting gives one CPU percent the weight of 40 MB, so 10% CPU with 200 MB (600) ranks
        // above an idle 500 MB program.
        return byName
            .Select(kv => new AppLoad(
                kv.Key,
                kv.Value.Title.Length > 0 ? kv.Value.Title : kv.Key,
                kv.Value.Pids.Count,
                Math.Round(kv.Value.Cpu, 1),
                Math.Round(kv.Value.Ram),
                kv.Value.InSession && !Protected.Contains(kv.Key),
                kv.Value.Pids.ToArray()))
            .OrderByDescending(a => a.CpuPct * 40 + a.RamMb)
            .ToList();
    }

    private static Dictionary<int, (string Name, string Title, double CpuMs, double RamMb, int Session)> Snapshot()
    {
        var map = new Dictionary<int, (string Name, string Title, double CpuMs, double RamMb, int Session)>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Pids 4 and below are skipped. Reading a property can throw for a process that
                // exited or denies access, and the outer catch then drops it, while CPU time and
                // title have their own catches and fall back to 0 and "".
                if (p.Id <= 4) continue;
                double cpuMs = 0;
                try { cpuMs = p.TotalProcessorTime.TotalMilliseconds; } catch { }
                var title = "";
                try { title = p.MainWindowTitle; } catch { }
                // Working set bytes are divided by 1,048,576 to give MB.
                map[p.Id] = (p.ProcessName, title, cpuMs, p.WorkingSet64 / 1_048_576d, p.SessionId);
            }
            catch { }
            finally { p.Dispose(); }
        }
        return map;
    }

    /// <summary>Pede para fechar as janelas; o que não fechar em 3 segundos é encerrado.</summary>
    public static (int Closed, int Failed) Close(AppLoad app)
    {
        // Every pid is reported as failed and nothing is touched.
        if (!app.CanClose) return (0, app.Pids.Length);

        var procs = new List<Process>();
        foreach (var pid in app.Pids)
        {
            try
            {
                // A pid that Windows gave to another program since the sample is left alone.
                var p = Process.GetProcessById(pid);
                if (p.ProcessName.Equals(app.Name, StringComparison.OrdinalIgnoreCase)) procs.Add(p);
                else p.Dispose();
            }
            catch { }
        }
        foreach (var p in procs)
        {
            try
            {
                if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow();
            }
            catch { }
        }

        // Polls every 150 ms until all have exited or three seconds pass. A process whose state
        // cannot be read does not hold up the wait.
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < deadline && procs.Any(p =>
               {
                   try { return !p.HasExited; }
                   catch { return false; }
               }))
            Thread.Sleep(150);

        int closed = 0, failed = 0;
        foreach (var p in procs)
        {
            try
            {
                if (!p.HasExited)
                {
                    // Kill(true) also ends child processes. A process counts as closed only if it
                    // has exited after up to three more seconds.
                    p.Kill(true);
                    p.WaitForExit(3000);
                }
                if (p.HasExited) closed++;
                else failed++;
            }
            catch { failed++; }
            finally { p.Dispose(); }
        }
        return (closed, failed);
    }

    /// <summary>Processos do Windows e do próprio programa que nunca são fechados.</summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
        "svchost", "dwm", "explorer", "fontdrvhost", "audiodg", "conhost", "sihost", "taskhostw",
        "ctfmon", "SearchHost", "StartMenuExperienceHost", "RuntimeBroker", "ShellExperienceHost",
        "TextInputHost", "MsMpEng", "NisSrv", "SecurityHealthService", "SecurityHealthSystray",
        "dllhost", "spoolsv", "WmiPrvSE", "Memory Compression", "MemCompression", "LsaIso",
        "WUDFHost", "dasHost", "smartscreen", "wlanext", "ApplicationFrameHost", "SystemSettings",
        "LockApp", "OverFPS", "RalviDexTuner", "FenreriaSelfTest", "vmmem", "Secure System", "sppsvc"
    };
}
