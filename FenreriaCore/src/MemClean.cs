using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Fenreria.Core;

/// <summary>One memory clean: programs that gave memory back, the machine's RAM and the bytes that became free.</summary>
public sealed record MemCleanResult(int Trimmed, long TotalBytes, long Freed);

/// <summary>
/// Limpar memória: pede a cada outro programa aberto que devolva ao Windows as páginas que não
/// está usando. Nenhum programa é fechado; o que ele voltar a usar o Windows traz de volta.
/// </summary>
public static class MemClean
{
    /// <summary>Physical memory in bytes: the total and what is free now.</summary>
    public static (long Total, long Free) Read()
    {
        var (total, avail) = Sys.Memory();
        return ((long)total, (long)avail);
    }

    public static MemCleanResult Run()
    {
        var (total, before) = Read();
        int trimmed = 0, self = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                if (p.Id == self) continue;
                // Protected and system processes refuse the handle; they are skipped.
                nint h = OpenProcess(0x1000 /* QUERY_LIMITED_INFORMATION */ | 0x0100 /* SET_QUOTA */, false, (uint)p.Id);
                if (h == 0) continue;
                if (EmptyWorkingSet(h)) trimmed++;
                CloseHandle(h);
            }
        }
        return new MemCleanResult(trimmed, total, Math.Max(0, Read().Free - before));
    }

    public static string Describe(MemCleanResult r) => r.Freed < 100L * 1024 * 1024
        ? $"A memória já estava enxuta: {r.Trimmed} programas conferidos, nenhum fechado."
        : $"{r.Freed / 1073741824.0:0.0} GB de memória liberados"
          + (r.TotalBytes > 0 ? $" ({100.0 * r.Freed / r.TotalBytes:0}% do total)" : "")
          + $" em {r.Trimmed} programas, sem fechar nenhum.";

    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    [DllImport("psapi.dll")] static extern bool EmptyWorkingSet(nint process);
}
