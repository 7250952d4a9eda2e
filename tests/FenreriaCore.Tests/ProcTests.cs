using System.Diagnostics;

namespace Fenreria.Core.Tests;

public class ProcTests
{
    [Fact]
    public void RunReturnsBothStreamsTimesOutAndSurvivesAMissingProgram()
    {
        var (code, output) = Proc.Run("sh", "-c \"echo saida; echo erro >&2; exit 3\"");
        Assert.Equal(3, code);
        Assert.Contains("saida", output);
        Assert.Contains("erro", output);

        var clock = Stopwatch.StartNew();
        Assert.Equal(-1, Proc.Run("sleep", "30", 300).code);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));

        Assert.NotEqual(0, Proc.Run("programa-que-nao-existe", "").code);
    }
}
