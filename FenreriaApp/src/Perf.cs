/*
 * Runs the app's telemetry loop: Init loads the bench store, starts the frame meter when running
 * as administrator, scans installed games in the background and starts a one-second
 * DispatcherTimer whose Tick drives everything else. Each tick runs the cleaning schedule, then
 * either counts down to a manual measurement, follows the process being recorded, or looks for a
 * known game drawing frames and starts an automatic recording together with game mode and clips.
 * Finish stops the recording, ends game mode for automatic runs and stores the result. A nonzero
 * _recPid marks a recording in progress. The game mode plan is also saved in the settings, so Init
 * can restore it after an unclean exit, and Shutdown must run ExitGameMode before tearing the rest
 * down.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>The telemetry core: overlay, session sensors and the FPS meter.</summary>
public static class Perf
{
    /// <summary>
    /// Started in Init only for administrators; Tick, Snapshot and StartManual do no measuring
    /// while Meter.Running is false.
    /// </summary>
    public static FrameMeter Meter { get; } = new();
    /// <summary>
    /// Assigned in Init, so Finish relies on Init having run first.
    /// </summary>
    public static BenchStore Store { get; private set; } = null!;
    public static string Status { get; private set; } = "";

    /// <summary>
    /// The app's own process id, skipped when choosing a target or detecting games.
    /// </summary>
    static readonly int Own = Environment.ProcessId;
    static DispatcherTimer? _timer;
    static OverlayWindow? _overlay;
    /// <summary>
    /// Remembers the last nonzero target, so Snapshot keeps showing it while TargetPid finds none.
    /// </summary>
    static int _lastTarget;

    // Bench state
    static List<Game> _games = new();
    /// <summary>
    /// A nonzero _recPid means a recording is running; _countdown counts the seconds left before a
    /// manual recording starts.
    /// </summary>
    static int _recPid, _countdown;
    static string _recName = "", _recExe = "";
    /// <summary>
    /// _idle counts consecutive ticks in which the recorded process drew no frames.
    /// </summary>
    static int _manualSeconds, _idle;
    static bool _recManual;
    static DateTime _recStart, _recEnd;
    /// <summary>
    /// Gets monitor samples only on ticks where the recorded process is drawing frames, and is
    /// copied into the run in Finish.
    /// </summary>
    static SessionStats _session = new();

    // Game mode
    static bool _modeActive, _modeOverlay;
    static string _modePlan = "";

    // Maintenance
    static int _ticks;
    /// <summary>
    /// Blocks overlapping cleaning runs; the cleaning task resets it from a pool thread.
    /// </summary>
    static bool _cleaning;

    /// <summary>Turns the CPU temperature on: installs the PawnIO driver if (asking first) needed, then starts the reader.</summary>
    public static async Task<bool> EnableCpuSensorAsync(Window owner)
    {
        // Already running, so only the setting is saved.
        if (CpuSensor.Running)
        {
            AppState.Settings.CpuTemp = true;
            AppState.Settings.Save();
            return true;
        }
        if (!AppState.IsAdmin)
        {
            Dialog.Info(owner, "Precisa de administrador", "Essa temperatura só pode ser lida com o app aberto como administrador.");
            return false;
        }
        if (!CpuSensor.DriverInstalled)
        {
            // Headless or simulated runs never prompt or install; they just report failure.
            if (AppState.Headless || AppState.Engine.Simulate) return false;
            if (!Dialog.Confirm(owner, "Instalar o driver de sensores?",
                "O Windows não informa sozinho a temperatura do processador (nem a de placas de vídeo AMD e Intel): é preciso um driver.\n\n" +
                "O app usa o PawnIO, um driver assinado e de código aberto, o mesmo dos programas LibreHardwareMonitor e FanControl. Ele é baixado do repositório oficial do winget e pode ser removido depois em Aplicativos instalados.\n\n" +
                "Se algum jogo com anti-cheat reclamar do driver, desligue este sensor em Configurações.", "Instalar", "Cancelar"))
                return false;
            MainWindow.Notify("Instalando o driver de sensores…");
            var (ok, msg) = await Task.Run(() => AppInstaller.Install(CpuSensor.DriverPackage));
            // DriverInstalled is checked again because a successful install result alone does not
            // prove the driver is usable.
            if (!ok || !CpuSensor.DriverInstalled)
            {
                Dialog.Info(owner, "Não foi possível instalar o driver", msg);
                return false;
            }
        }
        if (!await Task.Run(CpuSensor.Start))
        {
            Dialog.Info(owner, "Sem leitura de temperatura",
                "O driver está instalado, mas este PC não informou nenhuma temperatura. Reiniciar o PC costuma resolver logo depois de instalar o driver.");
            return false;
        }
        AppState.Settings.CpuTemp = true;
        AppState.Settings.Save();
        return true;
    }

    /// <summary>Turns the CPU sensor off; the driver stays installed in case the user wants it back.</summary>
    public static void DisableCpuSensor()
    {
        CpuSensor.Stop();
        AppState.Settings.CpuTemp = false;
        AppState.Settings.Save();
    }

    /// <summary>Starts or stops the CPU sensor without saving any settings (used by safe mode).</summary>
    public static bool SetCpuSensor(bool on)
    {
        // Returns whether the sensor is now on; without admin rights it is never started.
        if (!on) { CpuSensor.Stop(); return false; }
        return AppState.IsAdmin && CpuSensor.Start();
    }

    public static void Init()
    {
        Store = new BenchStore(Path.Combine(AppState.DataDir, "medicoes.json"));
        if (AppState.IsAdmin) Meter.Start();
        if (AppState.Settings.CpuTemp && AppState.IsAdmin)
            Task.Run(CpuSensor.Start); // re-check the CPU sensor in the background
        // Installed games are scanned once, right away — the bench and the autostart both look at this list.
        Task.Run(() =>
        {
            try
            {
                // Manual games get an id prefixed with "manual:". The list is replaced only when
                // the scan finishes, and it stays empty if the scan throws, so until then Tick
                // skips game detection.
                var found = Games.Detect();
                foreach (var m in AppState.Settings.ManualGames)
                    found.Add(new Game { Id = "manual:" + m.Exe, Name = m.Name, Exe = m.Exe });
                _games = found;
            }
            catch { }
        });

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        // save: false so startup does not rewrite the setting it just read.
        if (AppState.Settings.Overlay && !AppState.Headless) SetOverlay(true, save: false);

        // A game mode plan was left saved (the app closed between Enter and Exit)
        // — put the original plan back before anything else.
        string leftover = AppState.Settings.GameModePrevPlan;
        if (leftover.Length > 0 && AppState.IsAdmin && !AppState.Headless)
        {
            // The saved plan is cleared before the restore task starts, so the next launch does
            // not run it again.
            AppState.Settings.GameModePrevPlan = "";
            AppState.Settings.Save();
            Task.Run(() => { try { GameBoost.Exit(leftover); } catch { } });
        }
    }

    public static bool GameModeActive => _modeActive;

    static void EnterGameMode(string game)
    {
        var s = AppState.Settings;
        if (_modeActive) return;
        _modeActive = true;
        if (s.AutoGameOverlay && !OverlayOn)
        {
            SetOverlay(true, save: false);
            // Records whether game mode itself opened the overlay, because SetOverlay can refuse.
            // ExitGameMode then closes only an overlay it opened.
            _modeOverlay = OverlayOn;
        }
        // The overlay step above happens even without admin rights. Returning here also skips the
        // notification below.
        if (!s.AutoGameMode || !AppState.IsAdmin || AppState.Engine.Simulate) return; // simulation never touches the OS
        Task.Run(() =>
        {
            try
            {
                // Enter returns the plan that was active before, and an empty string when nothing
                // changed. The plan is saved so Init can restore it after an unclean exit.
                string prev = GameBoost.Enter();
                _modePlan = prev;
                if (prev.Length > 0) { s.GameModePrevPlan = prev; s.Save(); }
                // The game closed while Enter ran: ExitGameMode found no plan then, so it is put
                // back here.
                if (!_modeActive && prev.Length > 0) { _modePlan = ""; GameBoost.Exit(prev); s.GameModePrevPlan = ""; s.Save(); }
            }
            catch { }
        });
        MainWindow.Notify("Modo jogo ligado: " + game);
    }

    static void ExitGameMode()
    {
        if (!_modeActive) return;
        // Cleared first so the Enter task, if still running, sees the game has ended.
        _modeActive = false;
        if (_modeOverlay) { SetOverlay(false, save: false); _modeOverlay = false; }
        string prev = _modePlan;
        _modePlan = "";
        // An empty plan means Enter changed nothing or has not finished (the Enter task then
        // restores it), so there is nothing to restore here.
        if (prev.Length == 0) return;
        var s = AppState.Settings;
        // The saved plan is cleared only once the restore ran, so Init still puts it back when the
        // app exits first.
        Task.Run(() => { try { GameBoost.Exit(prev); s.GameModePrevPlan = ""; s.Save(); } catch { } });
    }

    /// <summary>Automatic cleaning: first pass ~2 min after launch, then hourly;
    /// whichever is due runs when the machine is idle. Never interrupts a game.</summary>
    static void MaintenanceTick()
    {
        // Tick calls this once per second. It passes at tick 120 (two minutes) and at every
        // multiple of 3600 (hourly).
        _ticks++;
        if (_ticks != 120 && _ticks % 3600 != 0) return;
        var s = AppState.Settings;
        if (!s.AutoClean || _cleaning || AppState.Headless || AppState.Engine.Simulate || _modeActive) return;
        // Math.Max keeps the interval at least one day when the setting is zero or negative.
        if (!Maintenance.IsDue(s.LastAutoClean, Math.Max(1, s.AutoCleanDays))) return;
        _cleaning = true;
        bool admin = AppState.IsAdmin;
        Task.Run(() =>
        {
            long freed = 0;
            try { freed = Maintenance.Run(Maintenance.SafeTargets(admin)); } catch { }
            // Saved even when Run throws, so a failed pass also waits the full interval.
            s.LastAutoClean = DateTime.Now;
            s.Save();
            _cleaning = false;
            // Notifies only above 1 MiB (1,048,576 bytes). It marshals to the UI thread because
            // this code runs on the pool.
            if (freed > 1L << 20)
                Application.Current?.Dispatcher.BeginInvoke(() => MainWindow.Notify("Limpeza automática: " + Cleaner.Size(freed) + " liberados"));
        });
    }

    public static void Shutdown()
    {
        // Runs first so the saved plan's restore starts before the sensors and timer go away; a
        // restore that the exit cuts short stays saved for Init.
        ExitGameMode(); // never leave the Windows Settings locked down
        Clips.Stop();
        _timer?.Stop();
        _overlay?.Close();
        // Disposed after the timer stops, so no further Tick reads the meter.
        Meter.Dispose();
        CpuSensor.Stop(); // tears down the PawnIO handle (driver stays installed)
    }

    public static event Action? Changed; // UI refresh when the overlay toggles

    public static bool OverlayOn => _overlay is not null;

    public static OverlayWindow? OverlayWindow => _overlay;

    public static void SetOverlay(bool on, bool save = true)
    {
        // With the feature off, turning the overlay on is refused without saving or raising
        // Changed.
        if (on && !Features.IsEnabled("overlay"))
        {
            MainWindow.Notify("O overlay faz parte da assinatura. Ative pelo botão Ativar assinatura, no menu.");
            return;
        }
        if (on && _overlay is null) { _overlay = new OverlayWindow(); _overlay.Show(); }
        else if (!on && _overlay is not null) { _overlay.Close(); _overlay = null; }
        if (save) { AppState.Settings.Overlay = on; AppState.Settings.Save(); }
        // Raised even when the overlay was already in the requested state.
        Changed?.Invoke();
    }

    public static void RefreshOverlay() => _overlay?.Rebuild();

    public static int TargetPid()
    {
        int pid = Sys.ForegroundPid();
        // The foreground process is used only when the meter sees it drawing frames.
        if (pid != 0 && pid != Own && Meter.Fps(pid) > 0) return pid;
        // When the app itself has focus, follow the busiest real game
        foreach (var (p, _) in Meter.Active())
        {
            if (p == Own) continue;
            string name = NameOf(p);
            // An empty name means the process could not be read, for example because it has
            // already exited.
            if (name is "" or "dwm" or "explorer") continue;
            return p;
        }
        return 0;
    }

    public static OverlayData Snapshot()
    {
        var sample = AppState.Monitor?.Peek();
        // With the meter off, the overlay shows only the sensor sample.
        if (!Meter.Running) return new(false, 0, 0, [], sample);
        int pid = TargetPid();
        if (pid != 0) _lastTarget = pid;
        if (_lastTarget == 0) return new(true, 0, 0, [], sample);
        // Sends the last 110 samples of the remembered target for the overlay graph.
        return new(true, Meter.Fps(_lastTarget), Meter.Low1(_lastTarget), Meter.Recent(_lastTarget, 110), sample);
    }

    static string NameOf(int pid)
    {
        try { return Process.GetProcessById(pid).ProcessName; } catch { return ""; }
    }

    // ---- bench lab -------------------------------------------------------

    public static bool Busy => _recPid != 0 || _countdown > 0;

    public static bool StartManual(int seconds)
    {
        if (!Features.IsEnabled("medicoes"))
        {
            MainWindow.Notify("A medição de FPS faz parte da assinatura. Ative pelo botão Ativar assinatura, no menu.");
            return false;
        }
        // Refused while the meter is off, or while a countdown or recording is already underway.
        if (!Meter.Running || Busy) return false;
        _manualSeconds = seconds;
        _countdown = 10;
        Status = "Volte para o jogo. A medição começa em 10 s…";
        Changed?.Invoke();
        return true;
    }

    public static void Cancel()
    {
        // Works during the countdown and for manual and automatic recordings alike.
        if (_recPid != 0) Meter.StopRecording(_recPid);
        _recPid = 0; _countdown = 0;
        Status = "Medição cancelada.";
        Changed?.Invoke();
    }

    static void Begin(int pid, string name, string exe, bool manual)
    {
        _recPid = pid; _recName = name; _recExe = exe; _recManual = manual;
        _idle = 0;
        _recStart = DateTime.Now;
        // Computed for automatic runs too, where it is never read.
        _recEnd = _recStart.AddSeconds(_manualSeconds);
        _session = new SessionStats();
        Meter.StartRecording(pid);
    }

    static void Finish()
    {
        var samples = Meter.StopRecording(_recPid);
        _recPid = 0;
        // For automatic runs, game mode and clips end together with the recording.
        if (!_recManual) { ExitGameMode(); Clips.OnGameEnd(); }
        var run = Bench.Stats(samples);
        // Automatic runs shorter than 60 seconds are dropped without a message; for example, a
        // 45-second session just clears Status. A manual run reports why it failed.
        if (run is null || (!_recManual && run.Seconds < 60))
        {
            Status = _recManual ? "Não deu para medir: o programa não desenhou quadros suficientes." : "";
            Changed?.Invoke();
            return;
        }
        // Automatic recordings also start when only game mode, overlay or clips are enabled; this
        // is where they are thrown away.
        if (!_recManual && !AppState.Settings.AutoRecord)
        {
            // Game detected but the user turned telemetry off — nothing kept.
            Status = "";
            Changed?.Invoke();
            return;
        }
        run.Game = _recName;
        run.Exe = _recExe;
        run.Manual = _recManual;
        // Stores the system score at save time alongside the run.
        run.Score = AppState.Score();
        _session.Fill(run);
        Store.Add(run);
        Status = $"Medição salva: {_recName} · {run.AvgFps:0} FPS médio · 1% low {run.Low1:0}";
        MainWindow.Notify(Status);
        Changed?.Invoke();
    }

    static void Tick()
    {
        MaintenanceTick();
        if (!Meter.Running) return;

        var s = AppState.Settings;
        if (_countdown > 0)
        {
            // Starting from 10, ticks show 9 down to 1. On the tick that reaches 0, the target is
            // chosen and the same tick falls through into recording.
            _countdown--;
            if (_countdown > 0)
            {
                Status = $"Volte para o jogo. A medição começa em {_countdown} s…";
                Changed?.Invoke();
                return;
            }
            int pid = TargetPid();
            // With no target found the countdown has already reached 0, so Busy turns false and
            // nothing is recorded.
            if (pid == 0)
            {
                Status = "Nenhum jogo ou programa desenhando quadros foi encontrado em primeiro plano.";
                Changed?.Invoke();
                return;
            }
            string path = Sys.ProcessPath(pid);
            Begin(pid, GameName(path) ?? NameOf(pid), path, manual: true);
        }

        if (_recPid != 0)
        {
            double fpsNow = Meter.Fps(_recPid);
            var elapsed = DateTime.Now - _recStart;

            // Session sensors run alongside the capture
            if (fpsNow > 0)
            {
                var smp = AppState.Monitor?.Peek();
                if (smp is not null) _session.Add(smp);
            }

            // A manual run ends at its end time or after more than 15 idle ticks; an automatic run
            // ends after more than 12 idle ticks.
            _idle = fpsNow > 0 ? 0 : _idle + 1;

            if (_recManual)
            {
                // Clamped so the countdown never shows a negative number.
                int left = Math.Max(0, (int)(_recEnd - DateTime.Now).TotalSeconds);
                Status = $"Medindo {_recName}: faltam {left} s · {fpsNow:0} FPS agora";
                if (DateTime.Now >= _recEnd || _idle > 15) { Finish(); return; }
            }
            else
            {
                Status = s.AutoRecord
                    ? $"Gravando a partida de {_recName}: {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00} · {fpsNow:0} FPS agora"
                    : $"{_recName} em jogo · {fpsNow:0} FPS agora";
                if (_idle > 12) { Finish(); return; }
            }
            Changed?.Invoke();
            return;
        }

        // Automatic detection runs only when at least one feature uses it.
        if (!s.AutoRecord && !s.AutoGameMode && !s.AutoGameOverlay && !s.ClipsEnabled) return;
        if (_games.Count == 0) return;

        foreach (var (pid, fps) in Meter.Active())
        {
            // Processes under 15 FPS are skipped. The first matching game in Meter.Active order
            // starts the session, and the loop stops there.
            if (pid == Own || fps < 15) continue;
            string path = Sys.ProcessPath(pid);
            string? name = GameName(path);
            if (name is null) continue;
            Begin(pid, name, path, manual: false);
            EnterGameMode(name);
            Clips.OnGameStart(name, pid);
            break;
        }
    }

    static string? GameName(string path)
    {
        // Matches either the exact executable or any path inside the install folder. The backslash
        // is trimmed and added back, so "C:\Games\X" does not match "C:\Games\XY\run.exe".
        if (path.Length == 0) return null;
        foreach (var g in _games)
            if (g.Exe.Length > 0 && path.Equals(g.Exe, StringComparison.OrdinalIgnoreCase)) return g.Name;
            else if (g.InstallDir.Length > 0 && path.StartsWith(g.InstallDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return g.Name;
        return null;
    }
}
