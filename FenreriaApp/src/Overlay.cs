using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows.Shapes;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>Data snapshot the overlay shows: the FPS meter output plus sensors.</summary>
public sealed record OverlayData(bool MeterRunning, double Fps, double Low1, float[] Frames, SysSample? Sys)
{
    public static OverlayData Sample(SysSample? sys)
    {
        // Fake graph: a plausible 110-point frame-time series around 7 ms with a hitch every ~3 s.
        var t = Environment.TickCount64 / 300.0;
        // There is a spike of 5.5 ms wherever the shifted index is a multiple of 37, and the whole
        // series drifts as TickCount advances.
        var frames = Enumerable.Range(0, 110).Select(i => (float)(6.9 + Math.Sin((i + t) / 6.0) * 0.7
                                                              + ((i + (long)t) % 37 == 0 ? 5.5 : 0))).ToArray();
        return new OverlayData(true, 144.0 + Math.Round(Math.Sin(t / 4.0) * 3), 118, frames, sys);
    }
}

/// <summary>The transparent overlay panel drawn over the game.</summary>
public sealed class OverlayPanel : Border
{
    // Per-theme colors & geometry — recolored Flat / Neon / Glass via Themes.
    private SolidColorBrush _accent = Brushes.White, _soft = Brushes.White; // both frozen

    /// <summary>
    /// Frozen brushes cannot change and can be shared across rebuilds.
    /// </summary>
    static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private readonly Dictionary<string, TextBlock> _text = new();
    private Polyline? _graph;

    private const double GraphW = 150, GraphH = 30, BarGraphW = 70, BarGraphH = 16;
    private double _graphW, _graphH;

    private OverlayItem _items;

    private double _radius = 12;

    /// <summary>Accent colors the user can pick; any other index follows the theme's accent.</summary>
    private static readonly Color[] Accents =
    {
        Color.FromRgb(0xFF, 0x8A, 0x33),
        Color.FromRgb(0x3D, 0xDC, 0x84),
        Color.FromRgb(0x4F, 0xD8, 0xFF),
        Color.FromRgb(0xFF, 0xFF, 0xFF)
    };

    /// <summary>Level of the GPU temperature last shown (-1 = none shown).</summary>
    public int TempLevelShown { get; private set; } = -1;
    public int CpuTempLevelShown { get; private set; } = -1; // same for the CPU temperature

    /// <summary>
    /// The brush is frozen and shared by every pill.
    /// </summary>
    private static readonly SolidColorBrush HotFill = Frozen(Color.FromRgb(0xE5, 0x2B, 0x35)); // pill background at the hot level

    // The temperature pills, when the current layout has them.
    private Border? _tempPill, _cpuPill;

    /// <summary>Whether the current build is the stacked panel layout.</summary>
    private bool _stacked;

    private StackPanel CpuValues(double size) => UsageAndTemp("cpu", OverlayItem.Cpu, OverlayItem.CpuTemp, size);
    private StackPanel GpuValues(double size) => UsageAndTemp("gpu", OverlayItem.Gpu, OverlayItem.GpuTemp, size);

    /// <summary>Usage percentage followed by the temperature pill, each only when its item is on.</summary>
    private StackPanel UsageAndTemp(string key, OverlayItem usage, OverlayItem temperature, double size)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        if (Has(usage))
            row.Children.Add(Text(key, size, FontWeights.SemiBold));
        if (Has(temperature))
        {
            var tp = TempPill(key + "temp", size);
            // Without a usage value in front, the pill's left margin is cancelled so it starts
            // flush with the caption.
            if (!Has(usage))
                tp.Margin = new Thickness(-5, 0, 0, 0);
            // Any key other than "gpu" is stored as the CPU pill.
            if (key == "gpu") _tempPill = tp; else _cpuPill = tp;
            row.Children.Add(tp);
        }
        return row;
    }

    public OverlayPanel()
    {
        // The panel never takes mouse input, so clicks pass through to the game underneath.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        TextElement.SetFontFamily(this, new FontFamily("Segoe UI Variable Display, Segoe UI"));
    }

    private bool Has(OverlayItem i) => (_items & i) != 0;

    private TextBlock Text(string key, double size, FontWeight weight, Brush? brush = null)
    {
        var tb = new TextBlock { FontSize = size, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };
        if (brush is not null) tb.Foreground = brush;
        // A later element with the same key replaces the earlier one. Only the last element
        // registered under a key is updated.
        _text[key] = tb;
        return tb;
    }

    /// <summary>Small caption like "GPU" / "1% LOW", in the softer text color.</summary>
    private TextBlock Caption(string text, double size = 10) =>
        new() { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = _soft, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A rounded pill behind a temperature value; its colors are set in ShowTemp.</summary>
    private Border TempPill(string key, double size) => new()
    {
        CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 0, 5, 1),
        Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = Text(key, size, FontWeights.Bold),
    };

    public void Build(Settings s)
    {
        _items = (OverlayItem)s.OverlayItems;
        // An empty item set falls back to FPS alone, so the panel is never built with no content.
        if (_items == 0) _items = OverlayItem.Fps; // never a blank card
        // Every cached element from the last build is dropped here. Update only reaches elements
        // that the new layout registers again, and a stale pill would otherwise keep being
        // recoloured.
        _text.Clear();
        _graph = null;
        _tempPill = null;
        _cpuPill = null;
        // Both levels go back to -1 until the next Update shows a reading.
        TempLevelShown = CpuTempLevelShown = -1;

        var theme = Themes.Current;
        // An index outside the accent table, including a negative one, follows the theme's accent.
        var accent = s.OverlayColor >= 0 && s.OverlayColor < Accents.Length
                     ? Accents[s.OverlayColor] : Themes.Accent;
        _accent = Frozen(accent);
        AccentShown = accent;
        var bg = Themes.Hex(theme.OverlayBg);
        var txt = Themes.Hex(theme.OverlayText);
        bool light = Themes.Luminance(bg) > 0.5;
        _soft = Frozen(Themes.Alpha(txt, 176));
        TextElement.SetForeground(this, Frozen(txt));

        // Opacity is a percentage. For example, 80 gives 80 * 255 / 100 = 204, clamped to 0..255.
        byte panelAlpha = (byte)Math.Clamp(s.OverlayOpacity * 255 / 100, 0, 255);
        BorderThickness = new Thickness(1);
        switch (theme.Look)
        {
            case OverlayLook.Glass: // frosted gradient, a little more see-through
                // Glass keeps 72% of the chosen opacity, so 204 becomes 146.
                var glassA = (byte)(panelAlpha * 0.72);
                var glassBg = new LinearGradientBrush(
                    Themes.Alpha(Themes.Mix(bg, Colors.White, 0.28), glassA),
                    Themes.Alpha(Themes.Mix(bg, Colors.Black, 0.35), glassA), 90);
                glassBg.Freeze();
                Background = glassBg;
                var glassBorder = new LinearGradientBrush(
                    Color.FromArgb(153, 255, 255, 255), Color.FromArgb(38, 255, 255, 255), 90);
                glassBorder.Freeze();
                BorderBrush = glassBorder;
                break;
            case OverlayLook.Neon: // accent border; the glow is the effect below
                Background = Frozen(Themes.Alpha(bg, panelAlpha));
                BorderBrush = Frozen(Themes.Alpha(accent, 192));
                break;
            default:
                Background = Frozen(Themes.Alpha(bg, panelAlpha));
                BorderBrush = Frozen(Themes.Alpha(
                    light ? Colors.Black : Colors.White, (byte)(panelAlpha / (light ? 6 : 3))));
                break;
        }
        _radius = theme.OverlayRadius;
        var percent = ScalePercent(s) / 100.0;
        // The flag is reset here because the bar build never sets it, and Update reads it.
        _stacked = false; // BuildPanel sets it
        LayoutTransform = new ScaleTransform(percent, percent);

        // Neon glows in its accent; a see-through or Glass panel gets a soft halo so the text stays readable.
        Effect = theme.Look == OverlayLook.Neon
            ? new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = accent, Opacity = 0.75 }
            : panelAlpha >= 150 && theme.Look != OverlayLook.Glass ? null
            : new DropShadowEffect
            {
                BlurRadius = 5, ShadowDepth = 0, Color = light ? Colors.White : Colors.Black, Opacity = 0.9,
            };

        if (s.OverlayStyle == 1) // bar
            BuildBar();
        else // panel
            BuildPanel();
    }

    /// <summary>Scale in percent: a free percentage, or the three fixed sizes if OverlayScale == 0.</summary>
    public static int ScalePercent(Settings s) =>
        s.OverlayScale > 0 ? Math.Clamp(s.OverlayScale, 60, 200)
        : s.OverlaySize switch { 0 => 85, 2 => 125, _ => 100 };

    /// <summary>The accent color the overlay was last built with.</summary>
    public Color AccentShown { get; private set; }

    private Canvas NewGraph(double w, double h)
    {
        _graphW = w;
        _graphH = h;
        _graph = new Polyline
        {
            Stroke = _accent, StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round, Opacity = 0.95,
        };
        var canvas = new Canvas { Width = w, Height = h, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
        // Faint baseline so the plot area reads even on a flat stretch.
        canvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = h - 0.5, Y2 = h - 0.5,
            Stroke = _soft, StrokeThickness = 0.5, Opacity = 0.4 });
        canvas.Children.Add(_graph);
        return canvas;
    }

    private void BuildPanel()
    {
        CornerRadius = new CornerRadius(_radius);
        Padding = new Thickness(14, 9, 14, 11);

        var root = new StackPanel();

        void Row(string label, UIElement value)
        {
            // The first element in the card gets no top gap.
            var r = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, root.Children.Count > 0 ? 3 : 0, 0, 0) };
            // Fixed label column so the values line up across rows.
            var cap = Caption(label);
            cap.Width = 74;
            r.Children.Add(cap);
            r.Children.Add(value);
            root.Children.Add(r);
        }

        Border Pill(string key, bool gpu)
        {
            var tp = TempPill(key, 13);
            // The pill's padding would push it right of the value column; the negative margin
            // pulls it back into line.
            tp.Margin = new Thickness(-5, 0, 0, 0);
            if (gpu) _tempPill = tp; else _cpuPill = tp;
            return tp;
        }

        _stacked = true;
        // Stacked layout: the FPS as the hero of the card, then one labelled row per item.
        if (Has(OverlayItem.Fps))
        {
            var hero = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
            hero.Children.Add(Text("fps", 34, FontWeights.Bold, _accent));
            var unit = Caption("FPS", 11);
            unit.Margin = new Thickness(6, 0, 0, 7);
            unit.VerticalAlignment = VerticalAlignment.Bottom;
            hero.Children.Add(unit);
            root.Children.Add(hero);
        }
        if (Has(OverlayItem.Low1)) Row("1% LOW", Text("low", 13, FontWeights.SemiBold));

        if (Has(OverlayItem.Frametime)) Row("QUADRO", Text("ms", 13, FontWeights.SemiBold));

        if (Has(OverlayItem.Graph))
        {
            var canvas = NewGraph(GraphW, GraphH);
            canvas.HorizontalAlignment = HorizontalAlignment.Left;
            canvas.Margin = new Thickness(0, root.Children.Count > 0 ? 4 : 0, 0, 2);
            root.Children.Add(canvas);
        }

        if (Has(OverlayItem.Cpu)) Row("CPU", Text("cpu", 13, FontWeights.SemiBold));
        if (Has(OverlayItem.CpuTemp)) Row("CPU TEMP", Pill("cputemp", false));
        if (Has(OverlayItem.Gpu)) Row("GPU", Text("gpu", 13, FontWeights.SemiBold));
        if (Has(OverlayItem.GpuTemp)) Row("GPU TEMP", Pill("gputemp", true));
        if (Has(OverlayItem.Vram)) Row("VRAM", Text("vram", 13, FontWeights.SemiBold));
        if (Has(OverlayItem.Ram)) Row("RAM", Text("ram", 13, FontWeights.SemiBold));
        if (Has(OverlayItem.Clock)) Row("HORA", Text("clock", 13, FontWeights.SemiBold));

        // The note is always built and starts hidden; Update decides when it shows.
        var note = Text("note", 10.5, FontWeights.Normal, _soft);
        note.Margin = new Thickness(0, 4, 0, 0);
        note.Visibility = Visibility.Collapsed;
        root.Children.Add(note);

        Child = root;
    }

    /// <summary>A chip inside the bar layout: separator dot then the element.</summary>
    private void Add(UIElement e, ref StackPanel row)
    {
        // A separator goes only between chips, never before the first one.
        if (row.Children.Count > 0)
            row.Children.Add(new TextBlock { Text = "·", Foreground = _soft, Margin = new Thickness(9, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(e);
    }

    /// <summary>A value followed by its small caption (FPS).</summary>
    private StackPanel Stat(string label, string key, Brush? brush = null)
    {
        var col = new StackPanel { Orientation = Orientation.Horizontal };
        col.Children.Add(Text(key, 14, FontWeights.Bold, brush));
        var cap = Caption(label, 10);
        cap.Margin = new Thickness(4, 1, 0, 0);
        col.Children.Add(cap);
        return col;
    }

    /// <summary>A value next to its caption (VRAM, RAM: "5.0 / 8 GB").</summary>
    private StackPanel Inline(string label, string key)
    {
        var col = new StackPanel { Orientation = Orientation.Horizontal };
        var cap = Caption(label, 10);
        cap.Margin = new Thickness(0, 1, 5, 0);
        col.Children.Add(cap);
        col.Children.Add(Text(key, 13.5, FontWeights.SemiBold));
        return col;
    }

    /// <summary>A caption followed by a group of values (CPU / GPU usage and temperature).</summary>
    private StackPanel Pair(string label, StackPanel values)
    {
        var col = new StackPanel { Orientation = Orientation.Horizontal };
        var cap = Caption(label, 10);
        cap.Margin = new Thickness(0, 1, 5, 0);
        col.Children.Add(cap);
        col.Children.Add(values);
        return col;
    }

    // ----- Bar -------------------------------------------------------

    private void BuildBar()
    {
        // The bar's corners are capped at 11 and then reduced to three quarters. The default
        // radius of 12 gives 8.25.
        CornerRadius = new CornerRadius(Math.Min(_radius, 11) * 0.75);
        Padding = new Thickness(12, 5, 12, 6);
        var row = new StackPanel { Orientation = Orientation.Horizontal };

        if (Has(OverlayItem.Fps)) Add(Stat("FPS", "fps", _accent), ref row);
        if (Has(OverlayItem.Low1)) Add(Inline("1%", "low"), ref row);
        if (Has(OverlayItem.Frametime)) Add(Text("ms", 13.5, FontWeights.SemiBold), ref row);
        if (Has(OverlayItem.Graph)) Add(NewGraph(BarGraphW, BarGraphH), ref row);

        if (Has(OverlayItem.Cpu) || Has(OverlayItem.CpuTemp)) Add(Pair("CPU", CpuValues(13.5)), ref row);
        if (Has(OverlayItem.Gpu) || Has(OverlayItem.GpuTemp)) Add(Pair("GPU", GpuValues(13.5)), ref row);

        if (Has(OverlayItem.Vram)) Add(Inline("VRAM", "vram"), ref row);
        if (Has(OverlayItem.Ram)) Add(Inline("RAM", "ram"), ref row);

        if (Has(OverlayItem.Clock)) Add(Text("clock", 13.5, FontWeights.SemiBold), ref row);
        Child = row;
    }

    private void Set(string key, string value)
    {
        if (_text.TryGetValue(key, out var tb)) tb.Text = value;
    }

    public void Update(OverlayData d)
    {
        // The FPS cell needs a running meter and a positive rate, so a stopped meter and a meter
        // with no game both show a dash.
        bool live = d.MeterRunning && d.Fps > 0;
        Set("fps", live ? d.Fps.ToString("0") : "—");
        Set("low", d.MeterRunning && d.Low1 > 0 ? d.Low1.ToString("0") : "—");
        Set("ms", d.Frames.Length > 0 && d.MeterRunning ? $"{d.Frames[^1]:0.0} ms" : "— ms");
        if (_text.TryGetValue("note", out var note))
        {
            bool fpsItems = Has(OverlayItem.Fps) || Has(OverlayItem.Low1) || Has(OverlayItem.Frametime) || Has(OverlayItem.Graph);
            note.Text = !d.MeterRunning ? "FPS: abra o app como administrador" : "esperando um jogo…";
            // The note shows only when some FPS item is on, and only while the meter is stopped or
            // the rate is not positive; the text tells those two cases apart.
            note.Visibility = fpsItems && (!d.MeterRunning || !live) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_graph is not null)
        {
            if (d.Frames.Length > 1 && d.MeterRunning)
            {
                // The scale never drops below 16.7 ms, so a smooth run does not stretch to fill
                // the height. Frames peaking at 20 ms give a budget of 23 ms.
                double budget = Math.Max(16.7, d.Frames.Max() * 1.15); // y-scale: hitch headroom on top
                var pts = new PointCollection(d.Frames.Length);
                for (int i = 0; i < d.Frames.Length; i++)
                {
                    // The last point lands exactly on the right edge. This needs at least two
                    // frames, which the check above guarantees, so the divisor is never zero.
                    double x = i * _graphW / (d.Frames.Length - 1);
                    // Clamp at the top: one extreme hitch must not blow the scale out.
                    double over = Math.Min(d.Frames[i], budget);
                    // One pixel is kept clear at the top and at the bottom. With a height of 30
                    // and a budget of 20 ms, a 10 ms frame sits at y = 29 - 0.5 * 28 = 15.
                    double y = _graphH - 1 - over / budget * (_graphH - 2);
                    pts.Add(new Point(x, y));
                }
                _graph.Points = pts;
            }
            else
            {
                // With fewer than two frames, or with the meter stopped, the line is cleared
                // instead of left showing the last run.
                _graph.Points = new PointCollection();
            }
        }

        // Without a sensor sample, the CPU, GPU, temperature, memory and clock cells keep their
        // last text.
        if (d.Sys is not { } sys) return;
        Set("cpu", $"{sys.Cpu:0}%");
        Set("gpu", sys.Gpu is { } gpu ? $"{gpu:0}%" : "—");
        // In the stacked layout a temperature has its own row, so a missing reading shows a dash
        // there instead of hiding the pill.
        TempLevelShown = ShowTemp(_tempPill, "gputemp", sys.GpuTemp, !_stacked && Has(OverlayItem.Gpu));
        CpuTempLevelShown = ShowTemp(_cpuPill, "cputemp", sys.CpuTemp, !_stacked && Has(OverlayItem.Cpu));
        Set("vram", sys.VramTotalMb is { } vt && vt > 0
            ? $"{sys.VramUsedMb / 1024:0.0} / {vt / 1024:0} GB" : "—");
        Set("ram", sys.RamTotal > 0 ? $"{100.0 * sys.RamUsed / sys.RamTotal:0}%" : "—");
        Set("clock", DateTime.Now.ToString("HH:mm"));
    }

    /// <summary>A temperature: its value colored by level (good / warn / hot) and the pill behind it,
    /// solid red only at the hot level.
    /// Returns the level shown, or -1 when there is none.</summary>
    private int ShowTemp(Border? pill, string key, double? value, bool usageShown)
    {
        // The pill is null when the current layout has no temperature for this key; -1 then means
        // nothing is shown.
        if (pill is null || !_text.TryGetValue(key, out var tb)) return -1;
        if (value is { } temp)
        {
            int level = Themes.TempLevel(temp);
            tb.Text = $"{temp:0} °C";
            // At the hot level the text turns white over the solid red pill. At the other levels
            // the pill stays transparent and the text carries the level colour.
            tb.Foreground = level == 2 ? Brushes.White : Frozen(level == 1 ? Themes.Warn : Themes.Good);
            pill.Background = level == 2 ? HotFill : Brushes.Transparent;
            pill.Visibility = Visibility.Visible;
            return level;
        }
        // No reading: hide the pill next to a shown usage, otherwise show a dash.
        pill.Visibility = usageShown ? Visibility.Collapsed : Visibility.Visible;
        tb.Text = "—";
        tb.Foreground = _soft;
        pill.Background = Brushes.Transparent;
        return -1;
    }
}
