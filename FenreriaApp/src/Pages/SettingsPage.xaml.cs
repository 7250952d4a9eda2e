/*
 * Builds the settings page: theme preview cards and accent chips are created in code, and each
 * choice is written to AppState.Settings, saved, and passed to MainWindow to reapply the theme.
 * OnShow reloads the license, startup, sensor, simulation, restore-point and admin controls from
 * the shared AppState, so they match changes made elsewhere while the page was hidden. License,
 * CPU sensor and diagnostics actions are also public async methods. They do the same work as their
 * buttons and report whether it succeeded. The selected theme card is marked through the borders
 * kept in _rings, which RefreshThemeUi repaints.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Fenreria.Core;

namespace Fenreria.App.Pages;

/// <summary>Ajustes, checkup, histórico e assinatura no mesmo lugar.</summary>
public partial class SettingsPage : UserControl, IPage
{
    public SettingsPage()
    {
        InitializeComponent();
        foreach (var t in Themes.All) ThemeCards.Children.Add(ThemeCard(t));
        for (int i = 0; i < Themes.Accents.Length; i++)
        {
            // A for loop shares one variable across iterations, so without this copy every Checked
            // lambda would see the final value of i instead of its own chip's index.
            int index = i;
            var (name, swatch) = Themes.Accents[i];
            var dot = new System.Windows.Shapes.Ellipse { Width = 11, Height = 11, Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            // A null swatch means this accent follows the current theme. Its dot is later filled
            // by RefreshThemeUi with the theme's accent at index 0.
            if (swatch is not null) dot.Fill = new SolidColorBrush(Themes.Hex(swatch));
            else _styleDot = dot; // este se repinta na troca de estilo
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(dot);
            inner.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
            // The saved accent is clamped so a stale value still checks one chip. With five
            // accents, a saved 9 checks the chip at index 4 and a negative value checks the first.
            var chip = new RadioButton { Content = inner, Style = (Style)FindResource("Chip"), GroupName = "app-accent", IsChecked = i == Math.Clamp(AppState.Settings.Accent, 0, Themes.Accents.Length - 1) };
            // The IsLoaded guard keeps checked changes made before the page is loaded from saving
            // settings or reapplying the theme.
            chip.Checked += (_, _) => { if (IsLoaded) SetAccent(index); };
            AccentChips.Children.Add(chip);
        }
        // Runs after all cards exist, so _rings is complete and the current theme's ring can be
        // highlighted.
        RefreshThemeUi();
    }

    /// <summary>
    /// One border per theme card, keyed by ThemeDef.Id. A duplicate id overwrites the earlier
    /// entry, so only the last card with that id can be highlighted.
    /// </summary>
    readonly Dictionary<string, Border> _rings = new();
    System.Windows.Shapes.Ellipse? _styleDot;

    static SolidColorBrush Fill(string hex) => new(Themes.Hex(hex));

    /// <summary>
    /// The corner radius is half the height, so every bar is pill-shaped; for example, h = 3 gives
    /// a radius of 1.5. The top value becomes the top margin.
    /// </summary>
    internal static Border Bar(double w, double h, Brush fill, double top = 0) =>
        new() { Width = w, Height = h, CornerRadius = new CornerRadius(h / 2), Background = fill, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, top, 0, 0) };

    /// <summary>Cartão em miniatura fiel ao estilo, com a tela, a barra lateral e o botão do estilo.</summary>
    FrameworkElement ThemeCard(ThemeDef t)
    {
        // Previews always use accent index 0 of their own theme, so they do not change when the
        // user picks a different accent.
        var accent = new SolidColorBrush(Themes.AccentFor(t, 0));
        // The rounded clip with radius 9 keeps the side bar and panels from drawing past the
        // preview's corners.
        var preview = new Grid { Width = 150, Height = 86, Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 150, 86), 9, 9) };
        // Grid children stack in the order they are added, so this gradient sits under the
        // background border added next and shows only as far as t.Bg lets it through.
        if (t.Glass) // fiel ao efeito de fundo do estilo vidro
        {
            var grad = new System.Windows.Media.LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            grad.GradientStops.Add(new System.Windows.Media.GradientStop(Themes.Hex("#2F6DB5"), 0));
            grad.GradientStops.Add(new System.Windows.Media.GradientStop(Themes.Hex("#8B4FB0"), 0.55));
            grad.GradientStops.Add(new System.Windows.Media.GradientStop(Themes.Hex("#E0904A"), 1));
            preview.Children.Add(new Border { Background = grad });
        }
        preview.Children.Add(new Border { Background = Fill(t.Bg) });
        // Barra lateral estreita e painel: bem fielmente o que importa, sem exagero.
        var side = new StackPanel { Margin = new Thickness(8, 9, 0, 0) };
        side.Children.Add(new Border { Width = 11, Height = 11, CornerRadius = new CornerRadius(3), Background = accent, HorizontalAlignment = HorizontalAlignment.Left });
        side.Children.Add(Bar(16, 3, accent, 8));
        side.Children.Add(Bar(16, 3, Fill(t.Muted), 6));
        side.Children.Add(Bar(13, 3, Fill(t.Muted), 6));
        side.Children.Add(Bar(16, 3, Fill(t.Muted), 6));
        preview.Children.Add(new Border { Width = 34, HorizontalAlignment = HorizontalAlignment.Left, Background = Fill(t.Side), Child = side });
        var head = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        head.Children.Add(Bar(38, 4, Fill(t.Text)));
        head.Children.Add(Bar(26, 3, Fill(t.Muted), 5));
        var dock = new DockPanel();
        // The button is docked right and added before head, so head, as the last child, fills the
        // space that is left.
        var btn = new Border { Width = 18, Height = 10, CornerRadius = new CornerRadius(5), Background = accent, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(btn, Dock.Right);
        dock.Children.Add(btn);
        dock.Children.Add(head);
        // A left margin of 43 places the content past the 34-wide side bar with a 9-pixel gap.
        var row = new StackPanel { Margin = new Thickness(43, 11, 9, 0) };
        row.Children.Add(Bar(46, 5, Fill(t.Text)));
        row.Children.Add(new Border { Height = 38, Margin = new Thickness(0, 9, 0, 0), CornerRadius = new CornerRadius(6), Background = Fill(t.Card), BorderBrush = Fill(t.Line), BorderThickness = new Thickness(1), Child = dock });
        preview.Children.Add(row);
        // A transparent 2-pixel border reserves the ring's space, so highlighting the selected
        // card does not shift the layout.
        var ring = new Border { CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(2), Padding = new Thickness(3), Child = preview, BorderBrush = Brushes.Transparent };
        _rings[t.Id] = ring;
        var title = new TextBlock { Text = t.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 5, 0, 0) };
        // The transparent background makes the whole panel hit-testable, so clicks in the gaps
        // between children still reach MouseLeftButtonUp.
        var card = new StackPanel { Margin = new Thickness(0, 0, 8, 12), Cursor = Cursors.Hand, Background = Brushes.Transparent, ToolTip = t.Description };
        card.Children.Add(ring);
        card.Children.Add(title);
        card.MouseLeftButtonUp += (_, _) => SetTheme(t.Id);
        return card;
    }

    void RefreshThemeUi()
    {
        var cur = Themes.Current;
        // The selected ring uses a resource reference, so it follows the Accent resource when the
        // theme or accent changes. Setting a plain brush on the other rings replaces any reference
        // they held.
        foreach (var (id, ring) in _rings)
            if (id == cur.Id) ring.SetResourceReference(Border.BorderBrushProperty, "Accent");
            else ring.BorderBrush = Brushes.Transparent;
        if (_styleDot is not null) _styleDot.Fill = new SolidColorBrush(Themes.AccentFor(cur, 0));
        // The glass note is appended only when the current theme is glass and
        // Themes.GlassSupported is false.
        ThemeNote.Text = cur.Name + ": " + cur.Description + (cur.Glass && !Themes.GlassSupported
            ? " Neste Windows o vidro fosco não existe (precisa do Windows 11 22H2 ou mais novo), então o estilo aparece com fundo sólido." : "");
    }

    public void SetTheme(string id)
    {
        var s = AppState.Settings;
        // Saves the id returned by Themes.Find rather than the raw argument, and resets
        // OverlayColor to 4 before saving.
        s.Theme = Themes.Find(id).Id;
        s.OverlayColor = 4;
        s.Save();
        MainWindow.ApplyTheme(s.Theme, s.Accent);
        // RefreshThemeUi and the notice read Themes.Current instead of the id passed in, so they
        // come after ApplyTheme.
        RefreshThemeUi();
        MainWindow.Notify("Estilo aplicado: " + Themes.Current.Name);
    }

    public void SetAccent(int index)
    {
        var s = AppState.Settings;
        // Clamped again because public callers can pass any index.
        s.Accent = Math.Clamp(index, 0, Themes.Accents.Length - 1);
        s.Save();
        MainWindow.ApplyTheme(s.Theme, s.Accent);
        RefreshThemeUi();
    }

    public void RefreshLicense()
    {
        var st = Licensing.State;
        LicText.Text = Licensing.Describe();
        // An Off state hides the whole row of subscription controls; any other state shows it and
        // the lines below pick which buttons appear.
        LicActions.Visibility = st == LicenseState.Off ? Visibility.Collapsed : Visibility.Visible;
        // In any state other than Active, the email box and Activate button are shown and Release
        // is hidden. When Active, the reverse holds. Check is shown whenever a token is stored,
        // whatever the state.
        bool editing = st != LicenseState.Active;
        LicEmail.Visibility = LicActivate.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        LicCheck.Visibility = Licensing.Token != null ? Visibility.Visible : Visibility.Collapsed;
        LicRelease.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
        if (LicEmail.Text.Length == 0 && Licensing.Token != null) LicEmail.Text = Licensing.Token.Email; // sugere o e-mail da assinatura guardada
    }

    public string LicenseText => LicText.Text;

    async void LicActivate_Click(object sender, RoutedEventArgs e) => await ActivateLicense(LicEmail.Text);

    /// <summary>Mesma ação do botão Ativar.</summary>
    public async Task<bool> ActivateLicense(string email)
    {
        // The button is disabled while the request is pending, so repeated clicks cannot start a
        // second activation.
        LicActivate.IsEnabled = false;
        var r = await Licensing.ActivateAsync(email);
        LicActivate.IsEnabled = true;
        // The lock is refreshed on both success and failure, since the attempt may have changed
        // the license state.
        MainWindow.RefreshLock();
        if (r.Ok) MainWindow.Notify(r.Message);
        else Dialog.Info(Window.GetWindow(this), "Assinatura não ativada", r.Message);
        return r.Ok;
    }

    async void LicCheck_Click(object sender, RoutedEventArgs e)
    {
        LicCheck.IsEnabled = false;
        var r = await Licensing.RefreshAsync();
        LicCheck.IsEnabled = true;
        MainWindow.RefreshLock();
        // On success, Describe is read after RefreshAsync, so the notice shows the updated state.
        MainWindow.Notify(r.Ok ? "Assinatura conferida: " + Licensing.Describe() : r.Message);
    }

    async void LicRelease_Click(object sender, RoutedEventArgs e) => await ReleaseLicense();

    /// <summary>Mesma ação do botão Liberar.</summary>
    public async Task<bool> ReleaseLicense()
    {
        var win = Window.GetWindow(this);
        // If the user cancels, the method returns false without calling DeactivateAsync.
        if (!Dialog.Confirm(win, "Liberar a assinatura deste PC?",
            "Os recursos pagos param de funcionar aqui e a assinatura pode ser ativada em outro computador. O que já foi aplicado no Windows continua como está.",
            "Liberar", "Cancelar")) return false;
        var r = await Licensing.DeactivateAsync();
        MainWindow.RefreshLock();
        if (r.Ok) MainWindow.Notify(r.Message);
        else Dialog.Info(win, "Não foi possível liberar", r.Message);
        return r.Ok;
    }

    public void OnShow()
    {
        RefreshLicense();
        LoadStartup();
        LoadSensor();
        SimSwitch.IsChecked = AppState.Settings.Simulate;
        RestoreSwitch.IsChecked = AppState.Settings.RestorePointBeforeBatch;
        AdminButton.Visibility = AppState.IsAdmin ? Visibility.Collapsed : Visibility.Visible;
        AdminText.Text = AppState.IsAdmin
            ? "O app está aberto como administrador: todas as otimizações estão liberadas."
            : "Modo limitado: só funcionam as otimizações do seu usuário. As que mexem em áreas protegidas do Windows ficam bloqueadas.";
        FolderText.Text = "Histórico, configurações e registro de erros ficam em " + AppState.DataDir;
        var v = GetType().Assembly.GetName().Version;
        // ToString(3) gives major.minor.build. The literal is used only when the assembly has no
        // version.
        About.Text = "OverFPS v" + (v?.ToString(3) ?? "1.0.0");
    }

    void LoadSensor()
    {
        bool on = CpuSensor.Running;
        CpuTempSwitch.IsChecked = on;
        // Prefers the latest monitor sample's CpuTemp. It falls back to a direct CpuSensor.Read
        // when there is no monitor, no sample or no temperature. When the sensor is off, t stays
        // null.
        double? t = on ? (AppState.Monitor?.Peek()?.CpuTemp ?? CpuSensor.Read()) : null;
        CpuTempText.Text = on
            ? "Ligado" + (t is double v ? $": {v:0} °C agora" : "") + ". Aparece no Painel, pode ser mostrada no overlay e entra na dica de upgrade."
            : "O Windows só informa essa temperatura por meio de um driver. Ao ligar, o app usa o PawnIO (assinado e de código aberto)" + (CpuSensor.DriverInstalled ? ", que já está instalado neste PC." : " e pede sua confirmação antes de instalar.") + (AppState.IsAdmin ? "" : " Precisa do app aberto como administrador.");
    }

    async void CpuTemp_Click(object sender, RoutedEventArgs e)
    {
        // Click fires after the switch has toggled, so IsChecked already holds the requested
        // state.
        if (CpuTempSwitch.IsChecked == true)
        {
            CpuTempSwitch.IsEnabled = false;
            bool ok = await Perf.EnableCpuSensorAsync(Window.GetWindow(this));
            CpuTempSwitch.IsEnabled = true;
            if (ok) MainWindow.Notify("Sensor do processador ligado");
        }
        else { Perf.DisableCpuSensor(); MainWindow.Notify("Sensor do processador desligado"); }
        // Resets the switch from CpuSensor.Running, so an enable that fails or is declined turns
        // it back off.
        LoadSensor();
    }

    /// <summary>Mesma ação do switch.</summary>
    public async Task<bool> SetCpuSensor(bool on)
    {
        if (on) await Perf.EnableCpuSensorAsync(Window.GetWindow(this));
        else Perf.DisableCpuSensor();
        LoadSensor();
        // Returns the actual sensor state, not the requested one.
        return CpuSensor.Running;
    }

    void LoadStartup()
    {
        TraySwitch.IsChecked = AppState.Settings.CloseToTray;
        // The switch reflects whether the scheduled task exists, not a stored setting. It is
        // disabled outside admin mode.
        AutoStartSwitch.IsChecked = AutoStart.Exists(AutoStart.TaskName);
        AutoStartSwitch.IsEnabled = AppState.IsAdmin;
        AutoStartText.Text = "O app abre sozinho na bandeja quando você entra no Windows, já como administrador, e os atalhos passam a abrir sem pedir confirmação a cada vez."
                           + (AppState.IsAdmin ? "" : " Para ligar, abra o app como administrador.");
    }

    void Tray_Click(object sender, RoutedEventArgs e)
    {
        AppState.Settings.CloseToTray = TraySwitch.IsChecked == true;
        AppState.Settings.Save();
    }

    async void AutoStart_Click(object sender, RoutedEventArgs e)
    {
        bool on = AutoStartSwitch.IsChecked == true;
        string? exe = Environment.ProcessPath;
        // Task creation or removal runs on the thread pool to keep the UI responsive.
        bool ok = await Task.Run(() => on ? AutoStart.Enable(exe!, "--tray", AutoStart.TaskName) : AutoStart.Disable(AutoStart.TaskName));
        // The switch is re-read from the task's real existence whether or not the change
        // succeeded.
        AutoStartSwitch.IsChecked = AutoStart.Exists(AutoStart.TaskName);
        if (!ok) Dialog.Info(Window.GetWindow(this), "Não foi possível", "O Windows recusou a alteração da tarefa de inicialização.");
        else MainWindow.Notify(on ? "O app vai iniciar com o Windows, na bandeja" : "O app não inicia mais com o Windows");
    }

    /// <summary>Monta e salva o diagnóstico.</summary>
    public static async Task<string> ExportDiagnostics(string folder)
    {
        // Reuses the last checkup result when there is one; otherwise it runs a new checkup first.
        var items = CheckupPage.Last ?? await CheckupPage.Compute();
        string log = "";
        // The error log is read on a best-effort basis. Any failure leaves log empty and the
        // report is still built.
        try { string p = Path.Combine(AppState.DataDir, "erros.log"); if (File.Exists(p)) log = File.ReadAllText(p); } catch { }
        string text = await Task.Run(() => Diagnostics.Build(AppState.Engine, AppState.Catalog, items, Perf.Store.Runs, AppState.Version, log));
        // The name has minute precision, so two exports in the same minute overwrite the same
        // file.
        string path = Path.Combine(folder, $"OverFPS-diagnostico-{DateTime.Now:yyyyMMdd-HHmm}.txt");
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        File.WriteAllText(path, text, new UTF8Encoding(true));
        return path;
    }

    async void Diag_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string path = await ExportDiagnostics(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            // The /select argument opens Explorer with the new file highlighted. A failure here,
            // or in building or writing the report, is shown in the dialog below.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            MainWindow.Notify("Diagnóstico salvo na Área de Trabalho");
        }
        catch (Exception ex) { Dialog.Info(Window.GetWindow(this), "Não foi possível gerar o diagnóstico", ex.Message); }
    }

    void OpenOverlay_Click(object sender, RoutedEventArgs e) => MainWindow.GoTo("overlay");

    void Sim_Click(object sender, RoutedEventArgs e)
    {
        bool on = SimSwitch.IsChecked == true;
        AppState.Settings.Simulate = on;
        // The live engine flag is set along with the saved setting, so the change takes effect
        // without restarting.
        AppState.Engine.Simulate = on;
        AppState.Settings.Save(); (Window.GetWindow(this) as MainWindow)?.RefreshSimulation();
        MainWindow.Notify(on ? "Modo simulação ligado: nada será alterado" : "Modo simulação desligado");
    }

    void Restore_Click(object sender, RoutedEventArgs e)
    {
        AppState.Settings.RestorePointBeforeBatch = RestoreSwitch.IsChecked == true;
        AppState.Settings.Save();
    }

    void Admin_Click(object sender, RoutedEventArgs e)
    {
        // A false result means the elevated restart did not happen, and the user is told so.
        if (!AppState.Restart(elevate: true))
            Dialog.Info(Window.GetWindow(this), "Não foi possível", "O Windows não liberou o acesso de administrador.");
    }

    void Folder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer opens an existing path. Any failure is silently
        // ignored.
        try { Directory.CreateDirectory(AppState.DataDir); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppState.DataDir + "\"") { UseShellExecute = true }); } catch { }
    }
}
