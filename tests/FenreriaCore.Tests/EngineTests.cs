using System.Text.Json;
using Microsoft.Win32;

namespace Fenreria.Core.Tests;

/// <summary>The Engine's journal and simulation; on Linux every registry call throws, which is the failing op.</summary>
public class EngineTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, which Dispose removes.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Later assertions rely on game_mode having an HKCU registry op as its first op.
    /// </summary>
    static readonly Tweak GameMode = Catalog.BuiltIn.First(t => t.Id == "game_mode");

    string Journal(params ChangeEntry[] entries)
    {
        string path = Path.Combine(_dir, "historico.json");
        File.WriteAllText(path, JsonSerializer.Serialize(entries));
        return path;
    }

    [Fact]
    public void SimulationReturnsThePlanAndLeavesTheJournalUntouched()
    {
        // The journal is seeded with a snapshot so the simulated Undo has a value to describe.
        var snap = new RegSnap { Path = @"Software\Microsoft\GameBar", Name = "AutoGameModeEnabled" };
        string path = Journal(new ChangeEntry { Key = GameMode.Id, Reg = { snap } });
        // The raw bytes are kept to prove the simulation never rewrites the journal.
        var before = File.ReadAllBytes(path);
        var engine = new Engine(path) { Simulate = true };

        var on = engine.Enable(GameMode);
        Assert.True(on.Ok && on.Simulated);
        Assert.Equal(Engine.Describe(GameMode, true), on.Plan);
        Assert.Equal(Engine.Describe(GameMode, false), engine.Disable(GameMode).Plan);
        var undo = engine.Undo(engine.History[0]);
        Assert.True(undo.Simulated);
        // The simulated undo plan has one line per snapshot, naming its value.
        Assert.Contains(snap.Name, undo.Plan.Single());

        Assert.False(engine.History.Single().Undone);
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void EnableThatFailsOnItsFirstOpJournalsNothing()
    {
        if (OperatingSystem.IsWindows()) return;   // the registry only throws off Windows
        string path = Path.Combine(_dir, "historico.json");
        var engine = new Engine(path);

        var r = engine.Enable(GameMode);
        Assert.False(r.Ok || r.Simulated);
        Assert.StartsWith("Falhou em \"Registro HKCU", r.Message);
        Assert.Empty(engine.History);
        // When the first op fails, nothing is journaled, and the journal file is not even created.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void JournalIsReadBackAndABrokenOneIsEmpty()
    {
        // A tweak whose value exists on no PC, so it is never active, on Windows or off it.
        var absent = GameMode with { Id = "teste_ausente", Ops = [new RegOp(RegHive.HKCU, @"Software\FenreriaTestes\Ausente", "Valor", RegistryValueKind.DWord, 1, 0)] };
        var pending = new ChangeEntry { Key = absent.Id };
        string path = Journal(pending, new ChangeEntry { Key = "mouse_accel", Undone = true });
        var engine = new Engine(path);
        // The entry marked Undone is read back but not counted as pending.
        Assert.Equal(new[] { pending.Id }, engine.History.Where(e => !e.Undone).Select(e => e.Id));

        // Journaled but not active here: not AppliedHere, and drifted, with the stamp saved.
        Assert.False(engine.AppliedHere(absent));
        // Only a journaled, not-undone tweak that is inactive here counts as drifted; undone or
        // unjournaled tweaks do not.
        Assert.Equal(new[] { absent }, engine.Drifted(Catalog.BuiltIn.Append(absent)));
        // A fresh engine sees DriftSeen, so Drifted wrote it to disk.
        Assert.NotNull(new Engine(path).History[0].DriftSeen);

        File.WriteAllText(path, "[{ quebrado");
        // A broken journal reads as empty history instead of throwing.
        Assert.Empty(new Engine(path).History);
    }

    [Fact]
    public void UseProfilesApplyAndUndoThroughASimulatingEngineChangeNothing()
    {
        var profile = UseProfiles.Find(UseProfiles.Balanced);
        var entry = new ChangeEntry { Key = GameMode.Id };
        string path = Journal(entry);
        var before = File.ReadAllBytes(path);
        var engine = new Engine(path) { Simulate = true };

        var record = UseProfiles.Apply(engine, profile, Catalog.BuiltIn.Take(3).ToList());
        // Under simulation, Apply records nothing as applied, failed or journaled.
        Assert.Empty(record.Applied.Concat(record.Failed).Concat(record.EntryIds));

        // The id is added by hand so Undo has a real entry to skip under simulation.
        record.EntryIds.Add(entry.Id);
        Assert.Equal(0, UseProfiles.Undo(engine, record).Failed);
        Assert.False(engine.History.Single().Undone);
        Assert.Equal(before, File.ReadAllBytes(path));
    }
}
