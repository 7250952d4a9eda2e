/*
 * Hosts an OverlayPanel in a borderless, transparent, topmost window and refreshes it every 300 ms
 * from Perf.Snapshot() on a UI-thread timer. Once the native handle exists (SourceInitialized),
 * extended Win32 styles make the window a non-activating, click-through tool window. Placement
 * runs on Loaded, on every SizeChanged, and after Rebuild once layout settles, so it always reads
 * the current ActualWidth and ActualHeight. The timer is stopped when the window closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Fenreria.App;

/// <summary>
/// Always-on-top HUD placed on a screen corner; never takes focus or input.
/// Positioned after layout from its actual size, so a bottom corner uses its real height.
/// </summary>
public sealed class OverlayWindow : Window
{
    private readonly OverlayPanel _panel;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Tick can update the panel directly; it is stopped
    /// in Closed.
    /// </summary>
    private readonly DispatcherTimer _timer;

    public OverlayWindow()
    {
        _panel = new OverlayPanel();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Together with WS_EX_NOACTIVATE below, this keeps focus in whatever window the user is
        // working in.
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        // Size follows the panel's content, so content changes raise SizeChanged, which re-runs
        // Place.
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;

        Content = new Border
        {
            Padding = new Thickness(12),
            Child = _panel,
        };
        _panel.Build(AppState.Settings);

        // The HWND exists only from SourceInitialized onward; before that
        // WindowInteropHelper.Handle is zero.
        SourceInitialized += (_, _) => MakeOverlayWindow();
        Loaded += (_, _) =>
        {
            // Any size change caused by this first update reaches Place again through SizeChanged.
            _panel.Update(Perf.Snapshot());
            Place();
        };
        SizeChanged += (_, _) => Place();
        _timer.Tick += (_, _) => _panel.Update(Perf.Snapshot());
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    public OverlayPanel Panel => _panel;

    /// <summary>Recreate contents from settings (mode / corner changed).</summary>
    public void Rebuild()
    {
        _panel.Build(AppState.Settings);
        _panel.Update(Perf.Snapshot());
        // After layout settles, so a switch TO BottomRight uses the real height.
        Dispatcher.BeginInvoke(new Action(Place), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// OverlayCorner 0 is top-left, 1 top-right, 2 bottom-left and 3 bottom-right; any other value
    /// falls back to top-left. For example, corner 3 with a work area right edge of 1920 and
    /// ActualWidth 200 gives Left = 1920 - 200 - 2 = 1718.
    /// </summary>
    public void Place()
    {
        var wa = SystemParameters.WorkArea;
        int corner = AppState.Settings.OverlayCorner;
        bool right = corner == 1 || corner == 3;
        bool bottom = corner == 2 || corner == 3;
        Left = right ? wa.Right - ActualWidth - 2 : wa.Left + 2;
        Top = bottom ? wa.Bottom - ActualHeight - 2 : wa.Top + 2;
    }

    // --- native styles: tool window + click-through + never activated ---
    private const int GwlExstyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    private void MakeOverlayWindow()
    {
        // ORs the new bits into the existing extended style so other flags are kept: tool window
        // keeps it out of Alt+Tab, transparent passes mouse input through, no-activate prevents
        // focus.
        var hwnd = new WindowInteropHelper(this).Handle;
        SetWindowLong(hwnd, GwlExstyle,
            GetWindowLong(hwnd, GwlExstyle) | WsExToolWindow | WsExTransparent | WsExNoActivate);
    }

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
