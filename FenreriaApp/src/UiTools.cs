/*
 * Builds the app's own modal windows in code and wraps a few native Windows calls. Dialog shows a
 * question or notice and returns whether the main button was pressed; under AppState.Headless it
 * shows nothing, but it still records the text. GamePrepUi.Offer samples process memory through
 * Core, decides whether to offer help, then uses Pick to let the user tick programs, and closes
 * them unless the engine is simulating. Every window here hooks Win.Chrome to SourceInitialized,
 * because the native handle exists only from that point. Win also extracts .exe icons and captures
 * the window's on-screen pixels through GDI.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fenreria.App;

/// <summary>Janelinha do app: uma pergunta, um veredito. Usada no lugar da janela do Windows.</summary>
public static class Dialog
{
    /// <summary>O último texto que apareceu. Serve para testar sem precisar ler os pixels.</summary>
    public static string LastText { get; private set; } = "";

    /// <summary>
    /// Returns true only when the confirm button is clicked; Esc, the cancel button or closing the
    /// window all leave the result false.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string text, string ok = "Confirmar", string cancel = "Cancelar")
        => Show(owner, title, text, ok, cancel);

    /// <summary>
    /// Passing a null cancel label makes Show build a single-button window, and the returned bool
    /// is discarded.
    /// </summary>
    public static void Info(Window? owner, string title, string text) => Show(owner, title, text, "Entendi", null);

    static bool Show(Window? owner, string title, string text, string ok, string? cancel)
    {
        // Set before the headless check so tests can still read what would have been shown.
        LastText = title + "\n" + text;
        // In headless mode nothing is shown and the answer counts as accepted, so Confirm returns
        // true.
        if (AppState.Headless) return true;
        var res = Application.Current.Resources;
        var result = false;
        var win = new Window
        {
            Title = "OverFPS",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 640,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = (System.Windows.Media.Brush)res["WindowBg"],
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        if (owner is { IsVisible: true }) win.Owner = owner;
        // Chrome needs a native handle, which only exists once SourceInitialized fires, so it
        // cannot be called right after construction.
        win.SourceInitialized += (_, _) => Fenreria.App.Win.Chrome(win);

        var root = new DockPanel { Margin = new Thickness(26, 22, 26, 22) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        // Buttons are docked first and the text is added last as the fill child, so when MaxHeight
        // limits the window the buttons stay visible and only the scroll area shrinks.
        DockPanel.SetDock(buttons, Dock.Bottom);
        if (cancel is not null)
        {
            var no = new Button { Content = cancel, Style = (Style)res["Ghost"], Margin = new Thickness(0, 0, 10, 0), IsCancel = true };
            buttons.Children.Add(no);
        }
        var yes = new Button { Content = ok, Style = (Style)res["Primary"], IsDefault = true };
        // This click is the only place result becomes true.
        yes.Click += (_, _) => { result = true; win.Close(); };
        buttons.Children.Add(yes);
        root.Children.Add(buttons);

        var head = new TextBlock
        {
            Text = title,
            Style = (Style)res["H2"],
            FontSize = 18,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // Texto que passa do tamanho aparece inteiro com barra de rolar. Assim nada é
        // cortado por baixo da janela.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock
            {
                Text = text,
                Style = (Style)res["Sub"],
                FontSize = 13.5,
                LineHeight = 20,
            },
        });
        win.Content = new Border { Background = (System.Windows.Media.Brush)res["Bg"], Child = root };
        win.ShowDialog();
        return result;
    }
}

/// <summary>Antes de abrir um jogo: quem está carregando a máquina e pode fechar, na hora.</summary>
public static class GamePrepUi
{
    /// <summary>
    /// When asked is false, the offer appears only if Core.GamePrep.Needed approves; when asked is
    /// true it always answers, even if nothing is heavy.
    /// </summary>
    public static async Task Offer(Window? owner, string gameExe, bool asked)
    {
        if (AppState.Headless) return;
        // Sampled before any window opens, so the free-memory figures shown and the later freed
        // amount use the same baseline.
        var loads = await Core.Processes.SampleAsync(400);
        var heavy = Core.GamePrep.Heavy(loads, gameExe);
        var (total, avail) = Core.Sys.Memory();
        if (!asked && !Core.GamePrep.Needed(total, avail, heavy)) return;

        if (heavy.Count == 0)
        {
            Dialog.Info(owner, "Nada pesado aberto", $"Nenhum programa seu está usando mais de {Core.GamePrep.MinMb:0} MB de memória. " + $"Livre agora: {Gb(avail)} de {Gb(total)} GB.");
            return;
        }
        var picked = Pick(owner, heavy, total, avail);
        if (picked.Count == 0) return;

        // Simulation mode lists the chosen titles and returns before any process is touched.
        if (AppState.Engine.Simulate)
        {
            Dialog.Info(owner, "Simulação: nada foi fechado",
                "Com o modo simulação desligado, estes programas seriam fechados:\n\n" +
                string.Join("\n", picked.Select(a => a.Title)));
            return;
        }
        // Closing runs off the UI thread; a program counts as closed only when the first item of
        // Close's result is positive.
        var closed = await Task.Run(() => picked.Count(a => Core.Processes.Close(a).Item1 > 0));
        // The pause lets the system release the closed programs' memory before it is measured
        // again.
        await Task.Delay(900);
        var after = Core.Sys.Memory().avail;
        // The values are unsigned, so a drop in free memory would wrap around to a huge number; it
        // is clamped to 0 instead (avail 2 GB, after 1.5 GB gives 0).
        var freed = after > avail ? after - avail : 0UL;
        MainWindow.Notify($"{closed} {(closed == 1 ? "programa fechado" : "programas fechados")} · {Gb(freed)} GB de memória liberados");
    }

    /// <summary>
    /// Divides by 2^30 and keeps one decimal in the current culture, e.g. 3221225472 bytes gives
    /// "3.0".
    /// </summary>
    static string Gb(ulong bytes) => (bytes / 1073741824.0).ToString("0.0");

    /// <summary>
    /// Returns an empty list unless "close marked" is clicked; Esc or closing the window keeps it
    /// empty.
    /// </summary>
    static List<Core.AppLoad> Pick(Window? owner, List<Core.AppLoad> heavy, ulong total, ulong avail)
    {
        var res = Application.Current.Resources;
        var result = new List<Core.AppLoad>();
        var win = new Window
        {
            Title = "OverFPS",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 680,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = (System.Windows.Media.Brush)res["WindowBg"],
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        if (owner is { IsVisible: true }) win.Owner = owner;
        win.SourceInitialized += (_, _) => Fenreria.App.Win.Chrome(win);

        var root = new DockPanel { Margin = new Thickness(26, 22, 26, 22) };
        var boxes = new List<(CheckBox box, Core.AppLoad load)>();
        var ok = new Button { Style = (Style)res["Primary"], IsDefault = true };

        // Sums RamMb over the ticked rows to label and enable the button, e.g. 1536 + 512 MB shows
        // "Fechar marcados (2.0 GB)"; with nothing ticked the button is disabled.
        void Refresh()
        {
            var marked = boxes.Where(b => b.box.IsChecked == true).Sum(b => b.load.RamMb);
            ok.Content = marked > 0 ? $"Fechar marcados ({marked / 1024.0:0.0} GB)" : "Fechar marcados";
            ok.IsEnabled = marked > 0;
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var cancel = new Button { Content = "Não fechar nada", Style = (Style)res["Ghost"], Margin = new Thickness(0, 0, 10, 0), IsCancel = true };
        ok.Click += (_, _) =>
        {
            // Reads the boxes at click time, so later edits to the list have no effect after
            // closing.
            result = boxes.Where(b => b.box.IsChecked == true).Select(b => b.load).ToList();
            win.Close();
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        root.Children.Add(buttons);

        var head = new TextBlock { Text = "Preparar para jogar", Style = (Style)res["H2"], FontSize = 18, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        var note = new TextBlock
        {
            Style = (Style)res["Sub"],
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 12),
            Text = $"Memória livre agora: {Gb(avail)} de {Gb(total)} GB. Quando a memória enche, o jogo trava. " +
                   "Marque o que pode fechar e salve seu trabalho antes: o programa que não fechar em 3 segundos é encerrado.",
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        var list = new StackPanel();
        // Uma linha por programa: qual é, quanto ocupa, e a caixa para marcar.
        foreach (var app in heavy.Take(12))
        {
            // Companion programs start unticked, and every other heavy program starts ticked.
            var friendly = Core.GamePrep.IsCompanion(app);
            var box = new CheckBox { IsChecked = !friendly, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            // Refresh runs on Click rather than Checked, so setting IsChecked in code does not
            // update the button.
            box.Click += (_, _) => Refresh();
            boxes.Add((box, app));

            var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
            DockPanel.SetDock(box, Dock.Left);
            row.Children.Add(box);
            var size = new TextBlock
            {
                Text = app.RamMb >= 1024 ? $"{app.RamMb / 1024.0:0.0} GB" : $"{app.RamMb:0} MB",
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            DockPanel.SetDock(size, Dock.Right);
            row.Children.Add(size);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = app.Title, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock
            {
                Text = app.Name + ".exe" + (friendly ? "  ·  costuma ficar aberto junto com o jogo" : ""),
                Style = (Style)res["Sub"],
                FontSize = 11.5,
            });
            row.Children.Add(text);
            list.Children.Add(row);
        }
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        // The boxes start pre-ticked without any Click, so this first call sets the initial label
        // and enabled state.
        Refresh();
        win.Content = new Border { Background = (System.Windows.Media.Brush)res["Bg"], Child = root };
        win.ShowDialog();
        return result;
    }
}

/// <summary>Acabamento do Windows (escuro, Acrílico) e ícone dos aplicativos (GDI).</summary>
public static class Win
{
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_CAPTION_COLOR = 35;
    const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    const int DWMSBT_NONE = 1;
    const int DWMSBT_ACRYLIC = 3;
    /// <summary>
    /// Raster operation for BitBlt that copies source pixels unchanged.
    /// </summary>
    const int SRCCOPY = 0x00CC0020;

    /// <summary>Barra escura, como os outros programas do sistema, e fundo da mesma cor que o conteúdo.</summary>
    public static void Chrome(Window w)
    {
        // Any exception is swallowed, so the window keeps its default frame instead of failing to
        // open.
        try
        {
            var h = new WindowInteropHelper(w).Handle;
            // A zero handle means the window has no native handle yet; nothing is applied.
            if (h == IntPtr.Zero) return;

            int dark = !Themes.Current.Light ? 1 : 0;
            DwmSetWindowAttribute(h, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

            bool glass = Themes.GlassOn;
            var bg = Themes.Solid;
            if (HwndSource.FromHwnd(h) is { CompositionTarget: { } target })
                target.BackgroundColor = glass ? System.Windows.Media.Colors.Transparent : bg;
            // Margins of -1 extend the frame over the whole client area so the backdrop shows
            // through; default (all zero) removes the extension when glass is off.
            var grow = glass ? new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 } : default;
            DwmExtendFrameIntoClientArea(h, ref grow);
            // The backdrop attribute is set only where Themes reports support; elsewhere only dark
            // mode and caption colour are applied.
            if (Themes.GlassSupported)
            {
                int material = glass ? DWMSBT_ACRYLIC : DWMSBT_NONE;
                DwmSetWindowAttribute(h, DWMWA_SYSTEMBACKDROP_TYPE, ref material, sizeof(int));
            }
            // A COLORREF is 0x00BBGGRR, so R=0x12, G=0x34, B=0x56 packs to 0x563412; with glass
            // on, the all-ones value is passed instead of a solid colour.
            int caption = glass ? unchecked((int)0xFFFFFFFF) : (bg.B << 16 | bg.G << 8 | bg.R);
            DwmSetWindowAttribute(h, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
        }
        catch { /* versão antiga do Windows: a janela nasce normal */ }
    }

    /// <summary>
    /// Sequential layout matches MARGINS for DwmExtendFrameIntoClientArea; GetWindowRect also fills
    /// it, by field position only.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Margins { public int Left, Right, Top, Bottom; }
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

    // --- Ícones dos .exe ---------------------------------------------------------

    public static System.Windows.Media.ImageSource? ExeIcon(string? file, int size = 64)
    {
        if (string.IsNullOrEmpty(file)) return null;
        var icons = new nint[1];
        try
        {
            // Asks for icon index 0 at size×size, one icon only; a zero count or zero handle means
            // the file has no icon, and null is returned.
            if (PrivateExtractIcons(file, 0, size, size, icons, new uint[1], 1, 0) == 0 || icons[0] == 0) return null;
            var bmp = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icons[0], System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Frozen so the image can be used from any thread and cannot be changed later.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
        finally { if (icons[0] != 0) DestroyIcon(icons[0]); }
    }

    /// <summary>Foto do próprio app, com a janela como está.</summary>
    public static System.Windows.Media.Imaging.BitmapSource? Capture(Window w)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var r)) return null;
        // GetWindowRect preenche esquerda, cima, direita e baixo, nesta ordem.
        int width = r.Top - r.Left, height = r.Bottom - r.Right;
        if (width <= 0 || height <= 0) return null;
        // Copies from the screen DC, so whatever is on screen over the window's rectangle,
        // including overlapping windows, ends up in the image.
        var screen = GetDC(IntPtr.Zero);
        var mem = CreateCompatibleDC(screen);
        var bmp = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(mem, bmp);
        try
        {
            // r.Right is the window's top edge here, which gives the source y.
            BitBlt(mem, 0, 0, width, height, screen, r.Left, r.Right, SRCCOPY);
            var img = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero,
                System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            img.Freeze();
            return img;
        }
        finally { SelectObject(mem, old); DeleteObject(bmp); DeleteDC(mem); ReleaseDC(IntPtr.Zero, screen); }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint PrivateExtractIcons(string file, int index, int cx, int cy, nint[] icons, uint[] ids, uint count, uint flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Margins rect);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint dc, int w, int h);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, int rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
}
