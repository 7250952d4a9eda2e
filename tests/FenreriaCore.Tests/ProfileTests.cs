/*
 * Each of the four built-in profiles must list at least one tweak id, and every id must exist in
 * Catalog.BuiltIn.
 */
namespace Fenreria.Core.Tests;

public class ProfileTests
{
    [Fact]
    public void FourKitsWhoseIdsAllExistInTheCatalog()
    {
        Assert.Equal(4, Profiles.All.Count);
        Assert.Subset(Profiles.All.Select(p => p.Id).ToHashSet(), new HashSet<string> { "equilibrado", "competitivo", "privacidade" });
        var ids = Catalog.BuiltIn.Select(t => t.Id).ToHashSet();
        Assert.All(Profiles.All, p => Assert.True(p.Ids.Count > 0 && p.Ids.All(ids.Contains), p.Id));
    }
}
