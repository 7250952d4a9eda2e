/*
 * Rebrand.MoveDir moves a folder only when the target does not exist yet. If the target is already
 * there, or the source is missing, it returns false and leaves both folders as they were.
 */
namespace Fenreria.Core.Tests;

public class RebrandTests
{
    [Fact]
    public void MoveDirMovesButNeverMerges()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string old = Path.Combine(root, Rebrand.OldId), now = Path.Combine(root, Rebrand.NewName);
        Directory.CreateDirectory(old);
        try
        {
            File.WriteAllText(Path.Combine(old, "config.json"), "{}");
            Assert.True(Rebrand.MoveDir(old, now));
            Assert.True(File.Exists(Path.Combine(now, "config.json")));
            Assert.False(Directory.Exists(old));

            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "outro.json"), "{}");
            // The second move is refused because the target already holds config.json, so
            // outro.json stays in the old folder.
            Assert.False(Rebrand.MoveDir(old, now));
            Assert.True(File.Exists(Path.Combine(old, "outro.json")));
            Assert.False(File.Exists(Path.Combine(now, "outro.json")));
            Assert.False(Rebrand.MoveDir(Path.Combine(root, "nao-existe"), Path.Combine(root, "x")));
        }
        finally { Directory.Delete(root, true); }
    }
}
