/*
 * Runs real child processes through Proc.Run and Processes.Close. Run should return the exit code
 * with stdout and stderr merged, stop at its timeout with -1, and return a code rather than throw
 * for a missing program.
 */
using System.Diagnostics;

namespace Fenreria.Core.Tests;

public class ProcTests
{
    [Fact]
    public void RunReturnsBothStreamsTimesOutAndSurvivesAMissingProgram()
    {
        bool win = OperatingSystem.IsWindows();
        var (code, output) = win ? Proc.Run("cmd.exe", "/c \"echo saida& echo erro 1>&2& exit 3\"")
            : Proc.Run("sh", "-c \"echo saida; echo erro >&2; exit 3\"");
        Assert.Equal(3, code);
        Assert.Contains("saida", output);
        Assert.Contains("erro", output);

        var clock = Stopwatch.StartNew();
        // A 300 ms timeout against a 30 s command must return -1, and the stopwatch shows Run did
        // not wait for the child.
        Assert.Equal(-1, (win ? Proc.Run("ping.exe", "-n 30 127.0.0.1", 300) : Proc.Run("sleep", "30", 300)).code);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));

        Assert.NotEqual(0, Proc.Run("programa-que-nao-existe", "").code);
    }

    [Fact]
    public void CloseEndsTheSampledProgramButNotAPidNowHeldByAnother()
    {
        bool win = OperatingSystem.IsWindows();
        using var a = Process.Start(win ? "ping.exe" : "sleep", win ? "-n 30 127.0.0.1" : "30");
        using var b = Process.Start(win ? "ping.exe" : "sleep", win ? "-n 30 127.0.0.1" : "30");
        try
        {
            // The process name matches pid a, so one program is closed. For pid b the name given
            // does not match, so nothing is closed and b keeps running.
            Assert.Equal((1, 0), Processes.Close(new AppLoad(a.ProcessName, "", 1, 0, 0, true, [a.Id])));
            Assert.Equal((0, 0), Processes.Close(new AppLoad("outro-programa", "", 1, 0, 0, true, [b.Id])));
            Assert.False(b.HasExited);
        }
        finally { b.Kill(); }
    }
}
