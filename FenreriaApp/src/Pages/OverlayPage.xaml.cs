/*
 * Settings page for the in-game overlay: it builds one checklist row per overlay item from the
 * bitmask in the settings, plus chip groups and sliders for style, color, corner, size and
 * opacity. Every change ends in Apply, which rebuilds the mask, saves, redraws the local preview,
 * refills it with data and refreshes the live overlay. A timer refills the preview every 350 ms
 * while the page is loaded. The _loading flag mutes the change handlers until the constructor
 * finishes. After a temperature item is checked, EnsureSensor turns on the sensor it needs, or
 * unchecks the item if it can't.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class OverlayPage : UserControl, IPage
{
    readonly List<OverlayItemVM> _items;
    /// <summary>
    /// Preview panel shown inside the page only; the live overlay is refreshed separately through
    /// Perf.
    /// </summary>
    readonly OverlayPanel _preview = new();
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Stays true until the constructor's initial values are in place, so the slider and chip
    /// handlers don't save or apply half-built state.
    /// </summary>
    bool _loading = true;

    /// <summary>O painel ao vivo da prévia.</summary>
    public OverlayPanel Preview => _preview;
    public IReadOnlyList<OverlayItemVM> ItemList => _items;

    /// <summary>Liga ou desliga um item.</summary>
    public void SetItem(OverlayItem item, bool on)
    {
        // First throws if the item has no row; flipping only when the state differs makes repeated
        // calls harmless.
        var vm = _items.First(i => i.Item == item);
        if (vm.Selected != on) vm.Flip();
        Apply();
    }

    public OverlayPage()
    {
        InitializeComponent();

        var s = AppState.Settings;
        _items =
        [
            new(OverlayItem.Fps, "FPS", "Quadros por segundo do jogo em primeiro plano.", true),
            new(OverlayItem.Low1, "1% low", "FPS dos piores momentos dos últimos 10 segundos. É o número que você sente como travada.", false),
            new(OverlayItem.Frametime, "Tempo de quadro", "Quantos milissegundos o último quadro levou.", false),
            new(OverlayItem.Graph, "Gráfico de tempo de quadro", "Linha reta é jogo fluido; picos são travadas.", false),
            new(OverlayItem.Cpu, "Uso do processador", "Perto de 100% com a GPU folgada: o processador é o limite.", false),
            new(OverlayItem.CpuTemp, "Temperatura do processador", "Mesmas cores da placa de vídeo. Precisa do sensor do processador: ao marcar, o app explica e liga.", false),
            new(OverlayItem.Gpu, "Uso da placa de vídeo", "Perto de 100% é o normal em jogo: a placa está entregando tudo.", false),
            new(OverlayItem.GpuTemp, "Temperatura da placa de vídeo", "Verde até 74 °C, amarelo de 75 a 84 °C e vermelho a partir de 85 °C, quando a placa começa a reduzir o desempenho. Em placas AMD e Intel precisa do sensor: ao marcar, o app explica e liga.", false),
            new(OverlayItem.Vram, "Memória de vídeo (VRAM)", "Se encostar no total, baixe a qualidade das texturas. Só em placas NVIDIA.", false),
            new(OverlayItem.Ram, "Uso de memória", "Acima de 90% o Windows usa o disco e o jogo trava.", false),
            new(OverlayItem.Clock, "Relógio", "Para não perder a hora em tela cheia.", false)
        ];
        // Each OverlayItem value is a bit, so a row starts checked when its bit is set in the
        // saved mask.
        foreach (var i in _items) i.Selected = (s.OverlayItems & (int)i.Item) != 0;
        Items.ItemsSource = _items;

        Chips(StyleChips, "ov-style", ["Painel", "Barra de uma linha"], s.OverlayStyle, v => s.OverlayStyle = v);
        SizeSlider.Value = OverlayPanel.ScalePercent(s);
        SizeText.Text = $"{OverlayPanel.ScalePercent(s)}%";
        Chips(ColorChips, "ov-color", ["Laranja", "Verde", "Ciano", "Branco", "Cor do estilo"], s.OverlayColor, v => s.OverlayColor = v);
        Chips(CornerChips, "ov-corner", ["Em cima à esquerda", "Em cima à direita", "Embaixo à esquerda", "Embaixo à direita"], s.OverlayCorner, v => s.OverlayCorner = v);
        OpacitySlider.Value = s.OverlayOpacity;
        OpacityText.Text = $"{s.OverlayOpacity}%";

        PreviewHost.Children.Add(_preview);
        _timer.Tick += (_, _) => Feed();
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();

        _loading = false;
        // Builds the preview without saving or touching the live overlay, because save is false.
        Apply(save: false);
    }

    void Chips(Panel host, string group, string[] labels, int selected, Action<int> set)
    {
        for (int i = 0; i < labels.Length; i++)
        {
            // Copy of the loop index, so each chip's handler keeps its own index instead of the
            // final value of i.
            int index = i;
            var b = new RadioButton
            {
                Content = labels[i],
                Style = (Style)FindResource("Chip"),
                GroupName = group,
                IsChecked = i == Math.Clamp(selected, 0, labels.Length - 1)
            };
            b.Checked += (_, _) =>
            {
                if (_loading) return;
                set(index);
                Apply();
            };
            host.Children.Add(b);
        }
    }

    /// <summary>Mostra se o overlay está ligado e como ligá-lo de dentro do jogo.</summary>
    public void OnShow()
    {
        OnSwitch.IsChecked = Perf.OverlayOn;
        // Joins two optional sentences; with the hotkey registered and admin rights, only the
        // hotkey sentence remains.
        OnText.Text = (MainWindow.HotkeyOk ? "Atalho para ligar e desligar de dentro do jogo: Ctrl+Shift+F10. " : "")
                    + (AppState.IsAdmin ? "" : "No modo limitado o FPS não aparece, só o uso do PC: abra o app como administrador.");
        // Both parts are empty when the hotkey failed and the app runs as administrator.
        if (OnText.Text.Length == 0) OnText.Text = "Liga e desliga o overlay.";
        Feed();
    }

    // Itens marcados e opções vão para as configurações, a prévia e o overlay.
    void Apply(bool save = true)
    {
        var s = AppState.Settings;
        int mask = 0;
        foreach (var i in _items) if (i.Selected) mask |= (int)i.Item;
        // At least one item must stay on: an empty mask falls back to FPS, the first row. Setting
        // it false and then flipping leaves it checked whatever its state was.
        if (mask == 0)
        {
            mask = (int)OverlayItem.Fps;
            _items[0].Selected = false;
            _items[0].Flip();
        }
        s.OverlayItems = mask;

        if (save) s.Save();
        _preview.Build(s);
        // Corner indices follow the chip order: 0 top-left, 1 top-right, 2 bottom-left, 3
        // bottom-right; corner 2 gives Left and Bottom.
        _preview.HorizontalAlignment = s.OverlayCorner is 1 or 3 ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _preview.VerticalAlignment = s.OverlayCorner is 2 or 3 ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        Feed();
        if (save) Perf.RefreshOverlay();
    }

    void Feed()
    {
        var d = Perf.Snapshot();
        // Live data needs both the meter running and a positive FPS; otherwise a sample with this
        // PC's real system readings is shown.
        bool live = d.MeterRunning && d.Fps > 0;
        // Sem FPS medido, a prévia usa FPS de exemplo com o uso real deste PC.
        _preview.Update(live ? d : OverlayData.Sample(d.Sys));
        PreviewNote.Text = live
            ? "Prévia com os dados reais do programa em primeiro plano."
            : "Prévia com FPS de exemplo. O uso de CPU, GPU e memória é o real deste PC.";
    }

    void Item_Click(object sender, RoutedEventArgs e)
    {
        // Apply reads each row's Selected state, then the sensor check runs without being awaited.
        Apply();
        if (((CheckBox)sender).DataContext is OverlayItemVM vm)
            _ = EnsureSensor(vm);
    }

    void Row_Click(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is OverlayItemVM vm)
        {
            // A click on the row, rather than on the box, toggles the item by hand.
            vm.Flip();
            Apply();
            _ = EnsureSensor(vm);
        }
    }

    // A caixa ligaria e o valor nunca apareceria: o app explica e já faz o que falta, em vez de o usuário adivinhar.
    async Task EnsureSensor(OverlayItemVM vm)
    {
        // Runs only when the item has just been turned on; unchecking needs no sensor.
        if (!vm.Selected) return;
        bool ok;

        if (vm.Item == OverlayItem.CpuTemp)
        {
            if (CpuSensor.Running) return;
            if (!(ok = await Perf.EnableCpuSensorAsync(Window.GetWindow(this)))) Undo(vm);
        }
        else if (vm.Item == OverlayItem.GpuTemp)
        {
            // A GPU temperature already in the snapshot means nothing is missing.
            if (Perf.Snapshot().Sys?.GpuTemp is not null) return;
            bool started = CpuSensor.Running;
            if (!started && !(ok = await Perf.EnableCpuSensorAsync(Window.GetWindow(this)))) { Undo(vm); return; }

            // Gives the freshly started sensor time to produce a first reading before reading the
            // GPU directly.
            await Task.Delay(2500);
            if (CpuSensor.ReadGpu() is not null) return;

            // Confirma pelo sensor direto: mostrar de novo a leitura que acabou de falhar seria só repetir o aviso.
            if (!AppState.Headless)
                Dialog.Info(Window.GetWindow(this), "Esta placa de vídeo não informa a temperatura",
                    "O sensor está ligado, mas a placa de vídeo deste PC não entregou a leitura. O uso da placa continua aparecendo normalmente.");
            // The item is unchecked even in headless mode, where no dialog is shown.
            Undo(vm);
        }
    }

    void Undo(OverlayItemVM vm)
    {
        // Flips only if still selected, so an item the user already unchecked is not checked
        // again.
        if (vm.Selected) vm.Flip();
        Apply();
    }

    // Três colunas enchem a janela; cai para duas quando ela estreita.
    void Items_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Without visual children the template hasn't built its panel yet.
        if (VisualTreeHelper.GetChildrenCount(Items) == 0) return;
        var grid = FindGrid(Items);
        // Width 700 gives three columns and width 500 gives two; the grid is written only when the
        // count changes.
        int cols = Items.ActualWidth >= 640 ? 3 : 2;
        if (grid is not null && grid.Columns != cols) grid.Columns = cols;
    }

    static System.Windows.Controls.Primitives.UniformGrid? FindGrid(DependencyObject root)
    {
        // Depth-first search that returns the first UniformGrid found, or null.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is System.Windows.Controls.Primitives.UniformGrid g) return g;
            var found = FindGrid(c);
            if (found is not null) return found;
        }
        return null;
    }

    void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The text null check covers slider changes raised before the page's elements exist.
        if (_loading || OpacityText is null) return;
        // The slider gives a double, so 72.6 is stored as 73.
        AppState.Settings.OverlayOpacity = (int)Math.Round(e.NewValue);
        OpacityText.Text = AppState.Settings.OverlayOpacity + "%";
        Apply();
    }

    void Size_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || SizeText is null) return;
        SetSize((int)Math.Round(e.NewValue));
    }

    public void SetSize(int percent)
    {
        // Public callers can pass any value: 250 is stored as 200 and 40 as 60.
        AppState.Settings.OverlayScale = Math.Clamp(percent, 60, 200);
        SizeText.Text = AppState.Settings.OverlayScale + "%";
        Apply();
    }

    void On_Click(object sender, RoutedEventArgs e)
    {
        // The choice is saved to the settings (save: true).
        Perf.SetOverlay(OnSwitch.IsChecked == true, true);
        OnSwitch.IsChecked = Perf.OverlayOn; // se a permissão de FPS não foi concedida, ele não liga
    }
}
