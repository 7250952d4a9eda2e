using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public sealed class GameVM : Observable
{
    public GameVM(Game g)
    {
        Game = g;
        Build();
        try
        {
            var cover = Games.CoverFile(g);
            if (cover.Length > 0)
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit, so the cover file is not held open
                // afterwards; Freeze lets the image be used by bindings on any thread.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at 320 px wide keeps memory low for large cover art; the height follows
                // the aspect ratio.
                bi.DecodePixelWidth = 320;
                bi.UriSource = new Uri(cover);
                bi.EndInit();
                bi.Freeze();
                Cover = bi;
            }
            else if (File.Exists(g.Exe)) Icon = Win.ExeIcon(g.Exe, 64);
        }
        catch
        {
            // A cover that cannot be decoded falls back to the exe icon.
            try { if (Cover is null && File.Exists(g.Exe)) Icon = Win.ExeIcon(g.Exe, 64); } catch { }
        }
    }

    public Game Game { get; }

    /// <summary>Arte oficial (biblioteca local da Epic).</summary>
    public ImageSource? Cover { get; }

    /// <summary>Ícone extraído do executável.</summary>
    public ImageSource? Icon { get; }

    public bool HasCover => Cover is not null;
    public bool HasIcon => Cover is null && Icon is not null;
    public string Name => Game.Name;
    public string Source => Game.Source;
    public bool HasExe => File.Exists(Game.Exe);
    public string ExeText => HasExe ? Game.Exe : "Executável não encontrado. Use \"Localizar jogo\" para apontar o arquivo do jogo.";
    public string PrioText => AppState.IsAdmin
        ? "O Windows abre o jogo com prioridade acima dos outros programas."
        : "Precisa do app aberto como administrador.";

    public TweakVM? Gpu { get; private set; }
    public TweakVM? Prio { get; private set; }
    public TweakVM? Fso { get; private set; }

    /// <summary>Driver NVIDIA — energia máxima enquanto roda.</summary>
    public TweakVM? NvPower { get; private set; }
    public bool HasNv => NvPower is not null;
    /// <summary>Driver NVIDIA — fila de renderização pronta.</summary>
    public TweakVM? NvQueue { get; private set; }

    /// <summary>Driver NVIDIA — suavidade (motion blur) só deste jogo.</summary>
    public TweakVM? NvSmooth { get; private set; }

    /// <summary>Driver NVIDIA — teto de FPS só deste jogo (suaviza o G-Sync/FreeSync).</summary>
    public TweakVM? NvCap { get; private set; }
    public bool HasSmooth => NvSmooth is not null;
    public bool HasCap => NvCap is not null;

    /// <summary>GPU compatível com o SMOOTH MOTION e sem o toggle de suavidade: o app oferece o guia para ligá-lo.</summary>
    public bool HasSmoothGuide => HasNv && !HasSmooth
        && Games.SmoothMotionGpu(GpuModel);

    /// <summary>App da NVIDIA instalado (traz na caixa o controle por jogo do G-SYNC/FPS/Reflex/DLSS).</summary>
    public bool HasNvidiaApp => Games.NvidiaApp().Length > 0;

    /// <summary>Algum toggle visível no card (suavidade ou teto) — pra mostrar o texto flutuante.</summary>
    public bool HasFluid => HasSmooth || HasCap || HasSmoothGuide;

    /// <summary>Título do teto de FPS: limite calculado pra ESTE jogo.</summary>
    public string CapTitle => $"Driver NVIDIA: limite de {Games.CapFor(MonitorHz)} FPS";

    /// <summary>
    /// O que o teto faz: segura o jogo pouco abaixo da taxa do monitor
    /// — com VRR (G-Sync/FreeSync) ligado, a imagem fica mais regular e sem rasgos.
    /// </summary>
    public string CapText => $"Segura o jogo 3 quadros abaixo dos {MonitorHz} Hz do monitor. Com G-Sync ou FreeSync ligado, a imagem fica mais regular e sem rasgos. Não aumenta o FPS.";

    static string GpuModel => Hardware.Part("gpu")?.Model ?? "";

    /// <summary>
    /// Reads the first space-separated token of the monitor's Extra text as the refresh rate; a
    /// missing part, empty text or a non-numeric token gives 0, which is then passed to CapFor and
    /// NvFluid.
    /// </summary>
    static int MonitorHz => int.TryParse((Hardware.Part("monitor")?.Extra ?? "").Split(' ')[0], out var hz) ? hz : 0;

    // ─── dicas de configuração recomendada dentro do jogo (NÃO são toggles) ────────────
    /// <summary>Jogo reconhecido na lista curada — dá pra mostrar as opções recomendadas dentro dele.</summary>
    public System.Collections.Generic.IReadOnlyList<GameTip> Tips => GameTips.For(Game.Name);
    public bool HasTips => Tips.Count > 0;
    /// <summary>Painel das dicas aberto/fechado (recolhido por padrão).</summary>
    public bool TipsOpen { get; private set; }
    public string TipsLabel => TipsOpen ? "Fechar as configurações recomendadas" : $"Configurações recomendadas dentro do jogo ({Tips.Count})";
    public string TipsGlyph => TipsOpen ? "\uE70E" : "\uE70D";
    public void ToggleTips() { TipsOpen = !TipsOpen; Raise(); }

    /// <summary>Lista de otimizações desenrolada no card (recolhida por padrão).</summary>
    public bool Open { get; private set; }
    public string OpenGlyph => Open ? "\uE70E" : "\uE70D";
    /// <summary>Resumo ("3 de 5 ligados…") mostrado quando a lista está recolhida.</summary>
    public string OpenSummary
    {
        get
        {
            // Counts only the toggles that were built for this game; with no exe every entry is
            // null and the summary reads "0 de 0 ligados".
            var toggles = new[] { Gpu, Prio, Fso, NvPower, NvQueue, NvSmooth, NvCap }.Where(t => t is not null).ToList();
            var ligados = toggles.Count(t => t!.IsOn);
            return $"   {ligados} de {toggles.Count} ligados" + (HasTips ? $"  ·  {Tips.Count} dicas de configuração" : "");
        }
    }
    public void ToggleOpen() { Open = !Open; Raise(); }

    public void Build()
    {
        if (HasExe)
        {
            var (gpu, prio, fso) = Games.Tweaks(Game);
            Gpu = new TweakVM(gpu); Prio = new TweakVM(prio); Fso = new TweakVM(fso);
            // Cleared before the attempt so a rebuild after changing the exe never keeps tweaks
            // from the previous path when the feature is off or detection returns null.
            NvPower = null; NvQueue = null;
            try
            {
                if (Features.IsEnabled("nvidia"))
                {
                    var nv = Games.NvTweaks(Game);
                    if (nv is not null) { NvPower = new TweakVM(nv.Value.Item1); NvQueue = new TweakVM(nv.Value.Item2); }
                }
            }
            catch { NvPower = null; NvQueue = null; }
            NvSmooth = null; NvCap = null;
            try
            {
                // The smoothing and FPS-cap toggles are only built when the NVIDIA power tweak
                // exists, so a disabled "nvidia" feature or a failed NvTweaks also hides them, and
                // HasSmoothGuide stays false because it needs HasNv.
                if (NvPower is not null)
                {
                    var fl = Games.NvFluid(Game, GpuModel, MonitorHz);
                    NvSmooth = fl?.Item1 is { } sm ? new TweakVM(sm) : null;
                    NvCap = fl?.Item2 is { } cap ? new TweakVM(cap) : null;
                }
            }
            catch { NvSmooth = null; NvCap = null; }
        }
        else NvSmooth = NvCap = Gpu = Prio = Fso = NvPower = NvQueue = null;
        // A single Raise after all assignments refreshes every bound property, including HasExe,
        // ExeText and OpenSummary.
        Raise();
    }
}

public partial class GamesPage : UserControl, IPage
{
    bool _loaded;

    public GamesPage() => InitializeComponent();

    public void OnShow()
    {
        // The scan runs once on first show; later shows only resync the switches with settings.
        // Reload and Add call Load again explicitly.
        if (!_loaded) { _loaded = true; _ = Load(); }
        GameModeSwitch.IsChecked = AppState.Settings.AutoGameMode;
        // Both automatic switches are disabled without admin rights, but their checked state still
        // mirrors the saved settings.
        GameModeSwitch.IsEnabled = GameOverlaySwitch.IsEnabled = AppState.IsAdmin;
        GameOverlaySwitch.IsChecked = AppState.Settings.AutoGameOverlay;
        GamePrepSwitch.IsChecked = AppState.Settings.GamePrep;
        GameModeText.Text = "Quando um jogo desta lista abre, o PC passa para o plano de energia de desempenho máximo; quando fecha, volta ao plano que estava. O app precisa estar aberto (pode ficar na bandeja)."
            + (AppState.IsAdmin ? "" : " Disponível com o app aberto como administrador.");
    }

    void GameMode_Click(object sender, RoutedEventArgs e)
    {
        AppState.Settings.AutoGameMode = GameModeSwitch.IsChecked == true;
        AppState.Settings.Save();
        MainWindow.Notify(AppState.Settings.AutoGameMode ? "Modo jogo automático ligado" : "Modo jogo automático desligado");
    }

    void GameOverlay_Click(object sender, RoutedEventArgs e)
    {
        AppState.Settings.AutoGameOverlay = GameOverlaySwitch.IsChecked == true;
        AppState.Settings.Save();
    }

    async Task Load()
    {
        Status.Text = "Procurando jogos instalados…"; Status.Visibility = Visibility.Visible;
        // ManualGames and GameExe are copied on the UI thread before the background scan, so Add
        // and "Localizar jogo" can change the settings while it runs.
        var settings = AppState.Settings;
        var manual = settings.ManualGames.ToList();
        var exes = new Dictionary<string, string>(settings.GameExe);
        var found = await Task.Run(() =>
        {
            var list = Games.Detect();
            foreach (var m in manual)
                list.Add(new Game { Id = "manual:" + m.Exe.ToLowerInvariant(), Name = m.Name, Source = "Adicionado por você", Exe = m.Exe, InstallDir = Path.GetDirectoryName(m.Exe) ?? "" });
            foreach (var g in list)
                if (exes.TryGetValue(g.Id, out var saved) && File.Exists(saved)) g.Exe = saved;
                else if (g.Exe.Length == 0) g.Exe = Games.FindExe(g.InstallDir);
            return list;
        });

        // GameVM construction loads covers and builds tweaks on the UI thread after the await, one
        // per game.
        Items.ItemsSource = found.Select(g => new GameVM(g)).ToList();
        if (found.Count == 0) Status.Text = "Nenhum jogo da Steam ou da Epic foi encontrado. Use \"Adicionar jogo\" para escolher o .exe de qualquer jogo.";
        else Status.Visibility = Visibility.Collapsed;
    }

    void Reload_Click(object sender, RoutedEventArgs e) => _ = Load();

    void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Escolha o executável do jogo", Filter = "Programas (*.exe)|*.exe" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        var settings = AppState.Settings;
        // Case-insensitive path comparison prevents adding the same executable twice; the reload
        // still runs either way.
        if (!settings.ManualGames.Any(m => m.Exe.Equals(dlg.FileName, StringComparison.OrdinalIgnoreCase)))
        {
            settings.ManualGames.Add(new ManualGame { Name = Path.GetFileNameWithoutExtension(dlg.FileName), Exe = dlg.FileName });
            settings.Save();
        }
        _ = Load();
    }

    void Exe_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not GameVM vm) return;
        var dlg = new OpenFileDialog { Title = "Executável de " + vm.Name, Filter = "Programas (*.exe)|*.exe" };
        if (Directory.Exists(vm.Game.InstallDir)) dlg.InitialDirectory = vm.Game.InstallDir;
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        vm.Game.Exe = dlg.FileName;
        // Saved by game Id so the choice survives rescans; Load prefers it over detection.
        AppState.Settings.GameExe[vm.Game.Id] = dlg.FileName;
        AppState.Settings.Save();
        // Rebuilding refreshes the toggles for the new path; the cover or icon chosen in the
        // constructor is not reloaded.
        vm.Build();
    }

    void Open_Click(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is GameVM vm) vm.ToggleOpen();
    }

    void Tips_Click(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is GameVM vm) vm.ToggleTips();
    }

    /// <summary>O app da NVIDIA é onde fica o controle por jogo.</summary>
    void NvidiaApp_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets Windows open the path returned by NvidiaApp through the shell; any
        // failure shows a message pointing to the Start menu.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Games.NvidiaApp()) { UseShellExecute = true }); }
        catch { Dialog.Info(Window.GetWindow(this), "Não foi possível abrir", "O app da NVIDIA não abriu. Abra pelo menu Iniciar."); }
    }

    void GamePrep_Click(object sender, RoutedEventArgs e)
    {
        AppState.Settings.GamePrep = GamePrepSwitch.IsChecked == true;
        AppState.Settings.Save();
    }

    async void PrepNow_Click(object sender, RoutedEventArgs e)
        => await GamePrepUi.Offer(Window.GetWindow(this), null, asked: true);

    async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not GameVM vm) return;
        // Preparation is awaited before launching so the offer finishes before the game starts;
        // with asked false the prep UI may decide not to act.
        if (AppState.Settings.GamePrep)
            await GamePrepUi.Offer(Window.GetWindow(this), vm.Game.Exe, asked: false);
        if (Games.Launch(vm.Game)) MainWindow.Notify("Abrindo " + vm.Name + "…");
        else Dialog.Info(Window.GetWindow(this), "Não foi possível abrir", "O Windows não conseguiu iniciar " + vm.Name + ". Confira o executável em \"Localizar jogo\".");
    }

    async void Switch_Click(object sender, RoutedEventArgs e)
    {
        var cb = (CheckBox)sender;
        if (cb.DataContext is not TweakVM vm) return;
        // The checkbox's new checked state is passed as the requested value; TweakActions receives
        // this page as its owner.
        await TweakActions.Toggle(vm, cb.IsChecked == true, this);
    }

}

public sealed class HelpItemVM : Observable
{
    public HelpItemVM(string question, string answer) { Question = question; Answer = answer; }
    public string Question { get; }
    public string Answer { get; }
    public bool Open { get; private set; }
    public string Glyph => Open ? "\uE70E" : "\uE70D";
    public void Toggle() { Open = !Open; Raise(); }
}

public sealed record HelpSection(string Name, List<HelpItemVM> Items);
