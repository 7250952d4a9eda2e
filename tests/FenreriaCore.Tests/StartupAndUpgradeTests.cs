/*
 * Covers two rule tables. StartupGuide.Describe gives a startup entry a friendly name, its
 * executable path and an advice level with a reason. Upgrade.Advise reads benchmark runs, a 144
 * figure and 16 GB of RAM, and names one part to upgrade. The order of its checks is pinned by
 * cases that would match several rules.
 */
namespace Fenreria.Core.Tests;

public class StartupAndUpgradeTests
{
    static StartupInfo Describe(string name, string command = "") =>
        StartupGuide.Describe(new StartupItem { Name = name, Command = command });

    [Fact]
    public void DescribeNamesTheEntryAndAdvisesInListOrder()
    {
        // The quotes and the --processStart arguments are stripped from the path, and the friendly
        // name stays "Discord".
        var discord = Describe("Discord", "\"C:\\Discord\\Update.exe\" --processStart Discord.exe");
        Assert.Equal(("Discord", "C:\\Discord\\Update.exe", StartupAdvice.CanDisable),
            (discord.Friendly, discord.ExePath, discord.Advice));
        Assert.Equal("C:\\A\\b.exe", StartupGuide.ExeOf("C:\\A\\b.exe --min"));
        Assert.Equal("battle.net", Describe("battle.net").Friendly);

        // The system list wins over an everyday-app word; sync, device and unknown say why.
        Assert.Equal(StartupAdvice.Keep, Describe("SecurityHealth", "C:\\Steam\\steam.exe").Advice);
        Assert.Equal(StartupAdvice.YourCall, Describe("Dropbox").Advice);
        Assert.Contains("nuvem", Describe("Dropbox").Why);
        Assert.Contains("acessório", Describe("Razer Synapse").Why);
        Assert.Contains("não conhece", Describe("Programa Qualquer").Why);
    }

    /// <summary>
    /// Sixty samples count as enough evidence. Low1 is set to 90% of the average fps.
    /// </summary>
    static BenchRun Run(double gpu, double fps, double ram = 50, double gpuTemp = 70, double vramPeak = 0) => new()
    {
        Samples = 60, GpuAvg = gpu, AvgFps = fps, Low1 = fps * 0.9, RamPeakPct = ram, GpuTempMax = gpuTemp,
        VramPeakMb = vramPeak, VramTotalMb = 8192, Game = "PUBG",
    };

    [Fact]
    public void AdviseNeedsEvidenceAndPutsHeatAndMemoryFirst()
    {
        // A run with only 10 samples gives no advice at all.
        Assert.Null(Upgrade.Advise([new BenchRun { Samples = 10, GpuAvg = 99, AvgFps = 60 }], 144, 16));
        // Heat at 90 °C ranks ahead of 95% RAM use, so the answer is cooling.
        Assert.Equal("cooling", Upgrade.Advise([Run(99, 80, ram: 95, gpuTemp: 90)], 144, 16)!.Part);
        var ram = Upgrade.Advise([Run(99, 80, ram: 95)], 144, 16)!;
        Assert.Equal("ram", ram.Part);
        // With 16 GB installed, the RAM advice names 32 GB.
        Assert.Contains("32 GB", ram.What);
        // A VRAM peak of 8000 MB out of 8192 MB gives vram.
        Assert.Equal("vram", Upgrade.Advise([Run(99, 80, vramPeak: 8000)], 144, 16)!.Part);
        Assert.Equal("gpu", Upgrade.Advise([Run(99, 80)], 144, 16)!.Part);
        // At 99% GPU load, 80 fps gives gpu, but 140 fps against 144 gives monitor.
        Assert.Equal("monitor", Upgrade.Advise([Run(99, 140)], 144, 16)!.Part);
        Assert.Equal("none", Upgrade.Advise([Run(50, 60)], 144, 16)!.Part);
        // At 50% GPU load, 60 fps gives none and 80 fps gives cpu. At 80% load, 80 fps gives
        // balanced.
        Assert.Equal("cpu", Upgrade.Advise([Run(50, 80)], 144, 16)!.Part);
        Assert.Equal("balanced", Upgrade.Advise([Run(80, 80)], 144, 16)!.Part);
    }
}
