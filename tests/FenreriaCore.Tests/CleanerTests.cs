namespace Fenreria.Core.Tests;

public class CleanerTests
{
    [Fact]
    public void CleanFreesOnlyOldFilesAndPrunesEmptiedFolders()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var sub = Path.Combine(root, "cache", "sub");
        Directory.CreateDirectory(sub);
        try
        {
            var old = Path.Combine(sub, "velho.bin");
            File.WriteAllBytes(old, new byte[1000]);
            // Two days old, so it passes the 24 h MinAge; the fresh file does not.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
            var fresh = Path.Combine(root, "novo.tmp");
            File.WriteAllBytes(fresh, new byte[300]);
            // The second root does not exist and must be skipped without error.
            var target = new CleanTarget { Id = "t", Title = "t", Roots = () => [root, root + "-nao-existe"],
                MinAge = TimeSpan.FromHours(24) };

            // Only the old file counts; the 300-byte file is too new.
            Assert.Equal(1000, Cleaner.Scan(target));
            // With no MinAge and no recursion, only the top-level .tmp is seen.
            var flat = new CleanTarget { Id = "f", Title = "f", Roots = () => [root], Pattern = "*.tmp", Recurse = false };
            Assert.Equal(300, Cleaner.Scan(flat));
            Assert.Equal(new CleanResult(1000, 1, 0), Cleaner.Clean(target));
            Assert.False(File.Exists(old));
            // Pruning removes both cache/sub and cache once they are emptied, but not the root.
            Assert.False(Directory.Exists(Path.Combine(root, "cache")));
            Assert.True(File.Exists(fresh));
            Assert.Equal(0, Cleaner.Scan(target));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void MaintenanceIsDueOnlyAfterTheInterval()
    {
        // A default date means maintenance never ran, so it is due.
        Assert.True(Maintenance.IsDue(default, 7));
        Assert.True(Maintenance.IsDue(DateTime.Now.AddDays(-8), 7));
        Assert.False(Maintenance.IsDue(DateTime.Now.AddDays(-6), 7));
    }
}
