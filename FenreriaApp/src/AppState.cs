using System.Diagnostics;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>What the whole app shares: settings, the engine, the catalog and how this run started.</summary>
public static class AppState
{
    public static Settings Settings { get; set; } = null!;
    public static Engine Engine { get; set; } = null!;
    /// <summary>The catalog entries meant for this Windows build.</summary>
    public static IReadOnlyList<Tweak> Catalog { get; set; } = [];
    /// <summary>Live sensors; null in the screenshot run.</summary>
    public static SysMon? Monitor { get; set; }
    public static bool IsAdmin { get; set; }
    public static bool HasBattery { get; set; }
    public static string DataDir { get; set; } = "";
    public static string Version { get; set; } = "";
    /// <summary>Self-test and screenshot runs: nothing waits for a person.</summary>
    public static bool Headless { get; set; }
    public static string? ShotsDir { get; set; }
    public static string? UiTestFile { get; set; }
    public static string? DemoDir { get; set; }
    public static string PersonName => Environment.UserName;

    /// <summary>Recommended for this PC: desktop-only tweaks are left out on a machine with a battery.</summary>
    public static bool IsRecommended(Tweak t) => t.Recommended && !(t.DesktopOnly && HasBattery);

    /// <summary>The share of the recommended tweaks that are on, 0 to 100.</summary>
    public static int Score()
    {
        var recommended = Catalog.Where(IsRecommended).ToList();
        return recommended.Count == 0 ? 100 : 100 * recommended.Count(Engine.IsActive) / recommended.Count;
    }

    /// <summary>Starts the program again, elevated when asked, and closes this one. False when Windows did not start it.</summary>
    public static bool Restart(bool elevate)
    {
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = elevate ? "runas" : "" }); }
        catch { return false; }
        (Application.Current.MainWindow as MainWindow)?.ExitApp();
        return true;
    }
}

public static class Person
{
    /// <summary>Greeting by the time of day, with the name when there is one.</summary>
    public static string Hello(DateTime now, string name)
    {
        var hello = now.Hour is >= 5 and < 12 ? "Bom dia" : now.Hour is >= 12 and < 18 ? "Boa tarde" : "Boa noite";
        return name.Length > 0 ? hello + ", " + name : hello;
    }
}
