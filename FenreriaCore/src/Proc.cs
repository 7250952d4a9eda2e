using System.ComponentModel;
using System.Diagnostics;

namespace Fenreria.Core;

/// <summary>Roda um programa de linha de comando sem janela e devolve o código de saída e o texto.</summary>
public static class Proc
{
    /// <summary>
    /// Runs the program directly (no shell) and returns its exit code with stdout followed by
    /// stderr. A program that cannot be started gives -1 and the reason; one that outlives the
    /// timeout is killed with its children and gives -1 with what it wrote so far.
    /// </summary>
    public static (int code, string output) Run(string file, string args, int timeoutMs = 30000)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        Process p;
        try { p = Process.Start(psi) ?? throw new Win32Exception("sem processo"); }
        catch (Exception e) { return (-1, e.Message); }
        using (p)
        {
            // Both streams are drained at once, so a program that fills one pipe never blocks.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            bool exited = p.WaitForExit(timeoutMs);
            if (!exited)
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                p.WaitForExit();
            }
            string output = stdout.Result + stderr.Result;
            return (exited ? p.ExitCode : -1, output);
        }
    }
}
