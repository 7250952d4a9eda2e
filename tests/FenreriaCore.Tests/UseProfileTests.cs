/*
 * Checks UseProfiles. Plan and Locked split a profile's tweaks using the catalog, an is-active
 * test, elevation and battery presence. Find falls back to Balanced for an unknown id. Measured
 * pairs before and after benchmark runs around an OptimizeRecord.
 */
namespace Fenreria.Core.Tests;

public class UseProfileTests
{
    [Fact]
    public void PlanSplitsWhatRunsNowFromWhatNeedsAdmin()
    {
        var fps = UseProfiles.Find(UseProfiles.Fps);
        var all = Catalog.BuiltIn;
        var mine = Catalog.BuiltIn.Where(t => fps.Ids.Contains(t.Id)).ToList();
        // The FPS profile must contain an admin-only tweak and a desktop-only one, so both
        // branches below are exercised.
        Assert.Contains(mine, t => t.NeedsAdmin && !t.DesktopOnly);
        Assert.Contains(mine, t => t.DesktopOnly);

        // Elevated on a desktop, every tweak of the profile that is not active yet is planned.
        Assert.Equal(mine, UseProfiles.Plan(fps, all, _ => false, isAdmin: true, hasBattery: false));
        Assert.Empty(UseProfiles.Locked(fps, all, _ => false, isAdmin: true, hasBattery: false));
        // When every tweak already reports active, there is nothing to plan.
        Assert.Empty(UseProfiles.Plan(fps, all, _ => true, isAdmin: true, hasBattery: false));

        // Not elevated on a laptop: admin tweaks are locked, desktop-only ones left out of both.
        var plan = UseProfiles.Plan(fps, all, _ => false, isAdmin: false, hasBattery: true);
        var locked = UseProfiles.Locked(fps, all, _ => false, isAdmin: false, hasBattery: true);
        // On battery without elevation, desktop-only tweaks appear in neither list. Admin tweaks
        // move to Locked.
        Assert.Equal(mine.Where(t => !t.NeedsAdmin && !t.DesktopOnly), plan);
        Assert.Equal(mine.Where(t => t.NeedsAdmin && !t.DesktopOnly), locked);
        Assert.Same(UseProfiles.Find(UseProfiles.Balanced), UseProfiles.Find("nao-existe"));
    }

    [Fact]
    public void MeasuredPairsTheNewestAfterRunWithABeforeRunOfTheSameGame()
    {
        var at = new DateTime(2026, 3, 1, 12, 0, 0);
        var record = new OptimizeRecord { Time = at };
        BenchRun Run(string game, int hours, double fps = 100) => new() { Game = game, Time = at.AddHours(hours), AvgFps = fps };
        var before = Run("PUBG", -2);
        var after = Run("pubg", 1);
        var runs = new[] { Run("PUBG", -1, 0), before, after, Run("CS2", 2), Run("PUBG", 3, 0) };

        // Game names match without regard to case, since PUBG pairs with pubg. The zero-fps PUBG
        // runs and the CS2 run are passed over.
        Assert.Equal((before, after), UseProfiles.Measured(record, runs));
        // The only after run is CS2, which has no before run of the same game, so there is no
        // pair.
        Assert.Null(UseProfiles.Measured(record, [before, Run("CS2", 2)]));
    }
}
