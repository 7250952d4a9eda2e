using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>
/// O executor: aplica, confere e desfaz os ajustes. Antes de cada mudança guarda o valor de antes
/// no histórico (<c>historico.json</c>), para que desfazer devolva exatamente o que o Windows tinha.
/// </summary>
public sealed class Engine
{
    readonly string _path;
    readonly object _gate = new();
    readonly List<ChangeEntry> _history;

    /// <summary>When true, nothing is changed or journaled: each action only returns its plan.</summary>
    public bool Simulate { get; set; }

    public Engine(string journalPath)
    {
        _path = journalPath;
        _history = Load(journalPath);
    }

    /// <summary>A copy of the journal, oldest first.</summary>
    public IReadOnlyList<ChangeEntry> History { get { lock (_gate) return _history.ToList(); } }

    // ---------- state ----------

    /// <summary>True when every op of the tweak reads as its On state now; a read that fails counts as off.</summary>
    public bool IsActive(Tweak t)
    {
        try { return t.Ops.Count > 0 && t.Ops.All(OpActive); }
        catch { return false; }
    }

    /// <summary>Active and put there by this app (a pending journal entry exists).</summary>
    public bool AppliedHere(Tweak t) => Pending(t.Id).Count > 0 && IsActive(t);

    /// <summary>Tweaks this app applied that something else turned back; their entries get DriftSeen stamped.</summary>
    public List<Tweak> Drifted(IEnumerable<Tweak> catalog)
    {
        var drifted = catalog.Where(t => Pending(t.Id).Count > 0 && !IsActive(t)).ToList();
        if (drifted.Count == 0) return drifted;
        lock (_gate)
        {
            var keys = drifted.Select(t => t.Id).ToHashSet();
            foreach (var e in _history.Where(e => !e.Undone && keys.Contains(e.Key))) e.DriftSeen = DateTime.Now;
            Save();
        }
        return drifted;
    }

    static bool OpActive(Op op) => op switch
    {
        RegOp r => RegActive(r),
        SvcOp s => StartOf(s.Service) == s.On,
        PowerOp => PowerPlan.IsActive(),
        NvOp n => NvProfile.Effective(n.Exe, n.SettingId) == n.On,
        _ => false,
    };

    static bool RegActive(RegOp r)
    {
        var (exists, _, value) = Reg.Read(r.Hive, r.Path, r.Name);
        if (r.On is null) return !exists;
        return exists && (Reg.Same(value, r.On) || r.AlsoOn.Any(v => Reg.Same(value, v)));
    }

    // ---------- changes ----------

    public OpResult Enable(Tweak t)
    {
        if (Simulate) return Simulated(Describe(t, true));
        return Apply(t, t.Title, t.Id, on: true);
    }

    /// <summary>
    /// Turns a tweak off. What this app applied is undone from the journal, so the exact earlier
    /// values come back; a tweak that was on by other means gets its Off values, journaled without
    /// a key so it never reads as drift.
    /// </summary>
    public OpResult Disable(Tweak t)
    {
        if (Simulate) return Simulated(Describe(t, false));
        var pending = Pending(t.Id);
        if (pending.Count == 0) return Apply(t, "Desligado: " + t.Title, "", on: false);
        foreach (var e in pending.AsEnumerable().Reverse())
        {
            var r = Undo(e);
            if (!r.Ok) return r;
        }
        return new OpResult { Ok = true, Message = "Desligado." };
    }

    /// <summary>Applies every op (On or Off side) after a snapshot; one failure rolls back the ops already done.</summary>
    OpResult Apply(Tweak t, string title, string key, bool on)
    {
        var entry = new ChangeEntry { Key = key, Title = title, Group = t.Group };
        foreach (var op in t.Ops)
        {
            try { Run(op, on, entry); }
            catch (Exception ex)
            {
                string failed = Describe(op, on);
                try { Restore(entry); } catch { }
                return new OpResult { Ok = false, Message = $"Falhou em \"{failed}\": {Reason(ex)}" };
            }
        }
        lock (_gate) { _history.Add(entry); Save(); }
        return new OpResult { Ok = true, Message = on ? "Aplicado." : "Desligado." };
    }

    static void Run(Op op, bool on, ChangeEntry entry)
    {
        switch (op)
        {
            case RegOp r:
                var snap = Reg.Snapshot(r.Hive, r.Path, r.Name);
                entry.Reg.Add(snap);
                var value = on ? r.On : r.Off;
                if (value is null) Reg.DeleteValue(r.Hive, r.Path, r.Name);
                else Reg.Write(r.Hive, r.Path, r.Name, r.Kind, value);
                break;
            case SvcOp s:
                using (var sc = new ServiceController(s.Service))
                {
                    var svc = new SvcSnap { Service = s.Service, Start = StartOf(s.Service), WasRunning = sc.Status == ServiceControllerStatus.Running };
                    entry.Svc.Add(svc);
                    int start = on ? s.On : s.Off;
                    SetService(s.Service, start, run: start != 4 && (svc.WasRunning || !on));
                }
                break;
            case PowerOp:
                if (on)
                {
                    entry.PowerPrevious = PowerPlan.Activate() ?? PowerPlan.Balanced;
                    entry.PowerChanged = true;
                    if (!PowerPlan.IsActive()) throw new InvalidOperationException("o Windows não ativou o plano de energia");
                }
                else if (PowerPlan.IsActive())
                {
                    entry.PowerPrevious = PowerPlan.Active();
                    entry.PowerChanged = true;
                    PowerPlan.Deactivate(PowerPlan.Balanced);
                }
                break;
            case NvOp n:
                entry.Nv.Add(on ? NvProfile.Set(n.Exe, n.GameName, n.SettingId, n.On) : NvProfile.Clear(n.Exe, n.SettingId));
                break;
        }
    }

    /// <summary>Puts back everything an entry recorded, newest change first.</summary>
    static void Restore(ChangeEntry e)
    {
        foreach (var a in Enumerable.Reverse(e.Appx))
        {
            var (ok, msg) = Debloat.Restore(a);
            if (!ok) throw new InvalidOperationException(msg);
        }
        foreach (var n in Enumerable.Reverse(e.Nv)) NvProfile.Restore(n);
        if (e.PowerChanged && !string.IsNullOrEmpty(e.PowerPrevious)) PowerPlan.Deactivate(e.PowerPrevious);
        foreach (var s in Enumerable.Reverse(e.Svc)) SetService(s.Service, s.Start, s.WasRunning);
        foreach (var r in Enumerable.Reverse(e.Reg)) Reg.Restore(r);
    }

    public OpResult Undo(ChangeEntry entry)
    {
        if (Simulate) return Simulated(Plan(entry));
        ChangeEntry e;
        lock (_gate) e = _history.FirstOrDefault(h => h.Id == entry.Id) ?? entry;
        if (e.Undone) return new OpResult { Ok = true, Message = "Já estava desfeito." };
        // Restoring can take minutes (an app coming back), so the journal stays readable meanwhile.
        try { Restore(e); }
        catch (Exception ex) { return new OpResult { Ok = false, Message = $"Não foi possível desfazer \"{e.Title}\": {Reason(ex)}" }; }
        lock (_gate) { e.Undone = true; Save(); }
        return new OpResult { Ok = true, Message = "Desfeito." };
    }

    /// <summary>Undoes every pending entry, newest first; returns (undone, failed).</summary>
    public (int, int) UndoAll()
    {
        if (Simulate) return (0, 0);
        int ok = 0, fail = 0;
        foreach (var e in History.Where(h => !h.Undone).Reverse())
            if (Undo(e).Ok) ok++; else fail++;
        return (ok, fail);
    }

    /// <summary>Removes a factory app and journals what Windows needs to register it again.</summary>
    public OpResult RemoveApp(BloatApp app, InstalledAppx installed)
    {
        if (Simulate) return Simulated(new List<string> { "Remover o app " + app.Title + " (" + installed.FullName + ")" });
        var (ok, msg) = Debloat.Remove(installed);
        if (!ok) return new OpResult { Ok = false, Message = msg };
        var entry = new ChangeEntry { Key = "app:" + app.Package, Title = "Removido: " + app.Title, Group = "Apps" };
        entry.Appx.Add(new AppxSnap { Name = installed.Name, FullName = installed.FullName, Manifest = installed.Manifest });
        lock (_gate) { _history.Add(entry); Save(); }
        return new OpResult { Ok = true, Message = msg };
    }

    // ---------- plans ----------

    /// <summary>One readable line per op: what turning the tweak on (or off) writes.</summary>
    public static IEnumerable<string> Describe(Tweak t, bool on) => t.Ops.Select(op => Describe(op, on));

    static string Describe(Op op, bool on) => op switch
    {
        RegOp r => (on ? r.On : r.Off) is { } v
            ? $"Registro {r.Hive}\\{r.Path}\\{r.Name} = {Show(v)}"
            : $"Registro {r.Hive}\\{r.Path}\\{r.Name}: apagar o valor",
        SvcOp s => $"Serviço {s.Service}: início {StartName(on ? s.On : s.Off)}",
        PowerOp => on ? $"Plano de energia: ativar o plano \"{Rebrand.NewName}\"" : "Plano de energia: voltar ao plano Equilibrado",
        NvOp n => on ? $"Driver NVIDIA, perfil de {n.GameName}: configuração 0x{n.SettingId:X8} = {n.On}"
                     : $"Driver NVIDIA, perfil de {n.GameName}: remover a configuração 0x{n.SettingId:X8}",
        _ => op.ToString(),
    };

    static List<string> Plan(ChangeEntry e) =>
        e.Reg.Select(r => $"Registro {r.Hive}\\{r.Path}\\{r.Name}: volta ao valor anterior")
        .Concat(e.Svc.Select(s => $"Serviço {s.Service}: início {StartName(s.Start)}"))
        .Concat(e.PowerChanged ? new[] { "Plano de energia: volta ao plano anterior" } : Array.Empty<string>())
        .Concat(e.Nv.Select(n => $"Driver NVIDIA: configuração 0x{n.SettingId:X8} volta ao valor anterior"))
        .Concat(e.Appx.Select(a => "Reinstalar o app " + a.Name))
        .ToList();

    static string Show(object v) => v switch
    {
        byte[] b => Convert.ToHexString(b),
        string[] a => string.Join(" | ", a),
        _ => v.ToString() ?? "",
    };

    static string StartName(int start) => start switch
    {
        2 => "automático", 3 => "manual", 4 => "desativado", _ => start.ToString(),
    };

    static OpResult Simulated(IEnumerable<string> plan) =>
        new() { Ok = true, Simulated = true, Message = "Simulação: nada foi alterado.", Plan = plan.ToList() };

    static string Reason(Exception ex) => ex switch
    {
        UnauthorizedAccessException or System.Security.SecurityException => "acesso negado (abra o app como administrador)",
        PlatformNotSupportedException => "recurso do Windows indisponível",
        _ => ex.Message,
    };

    // ---------- services ----------

    const string Services = @"SYSTEM\CurrentControlSet\Services\";

    static int StartOf(string service) => Reg.Read(RegHive.HKLM, Services + service, "Start") is (true, _, var v) ? Convert.ToInt32(v) : -1;

    static void SetService(string service, int start, bool run)
    {
        Reg.Write(RegHive.HKLM, Services + service, "Start", RegistryValueKind.DWord, start);
        using var sc = new ServiceController(service);
        if (!run && sc.Status == ServiceControllerStatus.Running)
        {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
        }
        else if (run && sc.Status == ServiceControllerStatus.Stopped)
            sc.Start();
    }

    // ---------- journal ----------

    List<ChangeEntry> Pending(string key)
    {
        lock (_gate) return _history.Where(e => !e.Undone && e.Key == key).ToList();
    }

    /// <summary>A missing or broken journal is an empty history, never an error.</summary>
    static List<ChangeEntry> Load(string path)
    {
        try { return JsonSerializer.Deserialize<List<ChangeEntry>>(File.ReadAllText(path)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>Caller holds _gate. Written to a temporary file first, so a crash never leaves half a journal.</summary>
    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_history));
            File.Move(_path + ".tmp", _path, true);
        }
        catch { }
    }
}
