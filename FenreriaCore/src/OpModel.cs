/*
 * Models system tweaks as data. An abstract Op record is (de)serialized as JSON by its "op"
 * discriminator into registry, service, nv or power operations. A Tweak groups a list of ops with
 * descriptive text, risk and build and edition limits, and derives whether it needs elevation.
 * ChangeEntry journals the prior registry, service, nv, appx and power state that a tweak touched,
 * and OpResult carries an outcome with its step plan.
 */
using Microsoft.Win32;
using System.Text.Json.Serialization;

namespace Fenreria.Core;

// ===== Declarative operations the Engine knows how to perform =====
[JsonPolymorphic(TypeDiscriminatorPropertyName = "op")]
[JsonDerivedType(typeof(RegOp), "reg")]
[JsonDerivedType(typeof(SvcOp), "svc")]
[JsonDerivedType(typeof(NvOp), "nv")]
[JsonDerivedType(typeof(PowerOp), "power")]
public abstract record Op;

public sealed record RegOp(RegHive Hive, string Path, string Name, RegistryValueKind Kind, object? On, object? Off) : Op
{
    /// <summary>
    /// Defaults to an empty array, so a RegOp built or deserialized without it has no extra values
    /// rather than null.
    /// </summary>
    public IReadOnlyList<object> AlsoOn { get; init; } = Array.Empty<object>();
}

public sealed record SvcOp(string Service, int On, int Off) : Op;          // StartType enum ints
public sealed record NvOp(string Exe, string GameName, uint SettingId, uint On) : Op;
public sealed record PowerOp : Op;

// ===== A tweak used in this edition =====
public sealed record Tweak
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Group { get; init; }       // Visuals/Shell/Privacy/Services/System/Multimedia/Power/GPU
    public string Summary { get; init; } = "";
    public string Gain { get; init; } = "";             // one line of concrete counter evidence
    public string Cost { get; init; } = "";             // the trade you are making
    public Risk Risk { get; init; }
    public bool Recommended { get; init; }
    public bool Reboot { get; init; }
    /// <summary>
    /// The defaults of 0 and int.MaxValue leave a tweak unrestricted by build unless either bound
    /// is set.
    /// </summary>
    public int MinBuild { get; init; } = 0;
    public int MaxBuild { get; init; } = int.MaxValue;
    public bool DesktopOnly { get; init; } = false;     // skip on Server editions
    public required IReadOnlyList<Op> Ops { get; init; }
    /// <summary>
    /// True if any op is a service or power op, or a registry op in HKLM or under Software\Policies
    /// in any hive, matched case-insensitively; for example, HKCU with Software\Policies\X counts.
    /// Nv ops never count, and an empty Ops list yields false.
    /// </summary>
    public bool NeedsAdmin => Ops.Any(o => o switch
    {
        SvcOp => true,
        PowerOp => true,
        RegOp r => r.Hive == RegHive.HKLM || r.Path.StartsWith(@"Software\Policies", StringComparison.OrdinalIgnoreCase),
        _ => false
    });
}

// ===== journal and reports =====
public sealed class SvcSnap { public string Service { get; set; } = ""; public int Start { get; set; } public bool WasRunning { get; set; } }

public sealed class ChangeEntry
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. A fresh id is made per instance, which a
    /// deserialized value then replaces.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string Key { get; set; } = "";      // tweak id this entry was produced by
    public string Title { get; set; } = "";
    public string Group { get; set; } = "";
    public List<RegSnap> Reg { get; set; } = new();
    public List<SvcSnap> Svc { get; set; } = new();
    public List<NvSnap> Nv { get; set; } = new();
    public List<AppxSnap> Appx { get; set; } = new();
    public bool PowerChanged { get; set; }
    public string? PowerPrevious { get; set; }
    public bool Undone { get; set; }                     // set true after a successful Undo
    public DateTime? DriftSeen { get; set; }             // when drift was last reported
}

public sealed class OpResult
{
    public bool Ok { get; init; }
    public bool Simulated { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Starts empty rather than null, so callers can append without a check.
    /// </summary>
    public List<string> Plan { get; init; } = new();
}
