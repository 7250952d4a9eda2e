/*
 * Settings.Load falls back to defaults for a missing file, broken JSON, or an older file that
 * lacks newer keys. Save writes back to the path the settings were loaded from, including
 * dictionaries and the nested OptimizeRecord.
 */
namespace Fenreria.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void LoadFallsBackToDefaultsAndSaveRoundTrips()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var path = Path.Combine(dir, "sub", "config.json");
        try
        {
            Assert.Equal(7, Settings.Load(path).AutoCleanDays);

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "{ quebrado");
            // Unparsable JSON gives the defaults instead of throwing.
            Assert.Equal("carbono", Settings.Load(path).Theme);

            // An older file without the newer settings keeps their defaults.
            File.WriteAllText(path, """{ "Simulate": true, "ClipSeconds": 30 }""");
            var s = Settings.Load(path);
            // Simulate and ClipSeconds come from the file. OverlayOpacity 80 and AutoGameMode true
            // are defaults for keys the file lacks.
            Assert.Equal((true, 30, 80, true), (s.Simulate, s.ClipSeconds, s.OverlayOpacity, s.AutoGameMode));

            // The folder is deleted before Save, so the reload only succeeds if Save recreates the
            // missing directories.
            Directory.Delete(dir, true);
            s.ClipsDir = "/clipes";
            s.GameExe["PUBG"] = "TslGame.exe";
            s.LastOptimize = new OptimizeRecord { ProfileId = UseProfiles.Fps, EntryIds = { "e1" } };
            s.Save();
            var back = Settings.Load(path);
            Assert.Equal(("/clipes", 30, true), (back.ClipsDir, back.ClipSeconds, back.Simulate));
            Assert.Equal("TslGame.exe", back.GameExe["PUBG"]);
            Assert.Equal("e1", back.LastOptimize!.EntryIds.Single());
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
