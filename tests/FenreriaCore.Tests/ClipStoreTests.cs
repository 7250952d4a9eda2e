namespace Fenreria.Core.Tests;

public class ClipStoreTests
{
    [Fact]
    public void ListLabelsClipsByFolderNewestFirst()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(root, "PUBG"));
        try
        {
            File.WriteAllText(Path.Combine(root, "PUBG", "a.mp4"), "x");
            File.SetLastWriteTime(Path.Combine(root, "PUBG", "a.mp4"), DateTime.Now.AddHours(-1));
            File.WriteAllText(Path.Combine(root, "solto.mp4"), "xy");
            File.WriteAllText(Path.Combine(root, "nota.txt"), "");

            var clips = ClipStore.List(root);
            // Loose files at the root are labelled Clipes. The .txt file is ignored. The newer
            // loose clip comes before the one-hour-old PUBG clip.
            Assert.Equal(new[] { ("Clipes", 2L), ("PUBG", 1L) }, clips.Select(c => (c.Game, c.Bytes)));
            Assert.Empty(ClipStore.List(Path.Combine(root, "nao-existe")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void NamesAreSafeAndNeverOverwrite()
    {
        // Slash and NUL become a single space, and surrounding spaces and trailing dots are
        // trimmed.
        Assert.Equal("Jogo A", ClipStore.SafeName(" Jogo/\0A... "));
        // When nothing usable is left, the name falls back to Clipes.
        Assert.Equal("Clipes", ClipStore.SafeName("/ ."));
        // A name that is too long is shortened, and the result keeps no trailing space.
        Assert.Equal(new string('a', 59), ClipStore.SafeName(new string('a', 59) + " bcd"));

        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try
        {
            var time = new DateTime(2026, 1, 2, 3, 4, 5);
            var first = ClipStore.NewPath(root, "Jogo/A", time);
            // The game folder did not exist before, and WriteAllText below succeeds, so NewPath
            // creates it.
            Assert.Equal(Path.Combine(root, "Jogo A", "Jogo A 2026-01-02 03-04-05.mp4"), first);
            File.WriteAllText(first, "");
            // An existing file gets " (2)" instead of being overwritten.
            Assert.EndsWith("03-04-05 (2).mp4", ClipStore.NewPath(root, "Jogo/A", time));

            Assert.EndsWith("03-04-05 edit.mp4", ClipStore.Sibling(first, "edit"));
            File.WriteAllText(ClipStore.Sibling(first, "edit"), "");
            // Sibling numbers its collisions as " edit 2", with no parentheses.
            Assert.EndsWith("03-04-05 edit 2.mp4", ClipStore.Sibling(first, "edit"));
        }
        finally { Directory.Delete(root, true); }
    }
}
