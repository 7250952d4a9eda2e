using System.Text.Json;
using Microsoft.Win32;

namespace Fenreria.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// The file is deleted whether or not LoadOverride succeeds.
    /// </summary>
    static bool Load(object file)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(file));
        try { return Catalog.LoadOverride(path); } finally { File.Delete(path); }
    }

    [Fact]
    public void OverrideReplacesOnlyWithANewerValidFile()
    {
        var one = Catalog.BuiltIn.Take(1).ToList();
        // A file with the same revision as the built-in list is not newer and is refused.
        Assert.False(Load(new { revision = Catalog.BuiltInVersion, tweaks = Catalog.BuiltIn }));
        // An empty tweak list is refused even with a newer revision.
        Assert.False(Load(new { revision = 9, tweaks = Array.Empty<Tweak>() }));
        // Duplicate tweak ids are refused.
        Assert.False(Load(new { revision = 9, tweaks = one.Concat(one) }));
        Assert.False(Catalog.LoadOverride("/nao/existe/tweaks.json"));
        // After every refusal, All is still the built-in instance itself.
        Assert.Same(Catalog.BuiltIn, Catalog.All);

        // The built-in list written as a newer file comes back whole, its values typed by Kind.
        Assert.True(Load(new { revision = Catalog.BuiltInVersion + 1, tweaks = Catalog.BuiltIn }));
        Assert.NotSame(Catalog.BuiltIn, Catalog.All);
        Assert.Equal(Catalog.BuiltIn.Select(t => t.Id), Catalog.All.Select(t => t.Id));
        var reg = Catalog.All.SelectMany(t => t.Ops).OfType<RegOp>().ToList();
        // Deserialised values come back as typed int and string, picked by Kind.
        Assert.IsType<int>(reg.First(r => r.Kind == RegistryValueKind.DWord).On);
        Assert.IsType<string>(reg.First(r => r.Kind == RegistryValueKind.String).On);
        Assert.Equal("0", Catalog.Find("sticky_keys").Ops.OfType<RegOp>().First().AlsoOn.Single());
        Assert.Contains(Catalog.All.SelectMany(t => t.Ops), o => o is SvcOp { Service: "WSearch", On: 4 });
        Assert.Contains(Catalog.All.SelectMany(t => t.Ops), o => o is PowerOp);
    }
}
