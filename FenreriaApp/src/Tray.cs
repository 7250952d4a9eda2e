/*
 * Adds a notification-area icon for a window handle through Shell_NotifyIcon and interprets the
 * messages the shell sends back. The owning window has to pass its messages to Handle. Icon clicks
 * arrive as the Callback message and open the app or the supplied menu, while the TaskbarCreated
 * broadcast re-adds the icon. The stored NOTIFYICONDATA is reused for re-adding and for removal.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace Fenreria.App;

/// <summary>Ícone na bandeja do sistema, com menu rápido.</summary>
public sealed class Tray : IDisposable
{
    /// <summary>
    /// This is the message id the shell posts to _hwnd for icon events; Handle compares incoming
    /// messages against it.
    /// </summary>
    private const int Callback = 0x8001;
    private readonly nint _hwnd;
    private readonly Action _open;
    private readonly Func<ContextMenu> _menu;
    private NOTIFYICONDATA _data;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize; public nint hWnd; public int uID; public int uFlags; public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState; public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags; public Guid guidItem; public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ExtractIcon(nint instance, string file, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);

    public bool Added { get; private set; }
    private readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");

    public Tray(nint hwnd, Action open, Func<ContextMenu> menu)
    {
        _hwnd = hwnd;
        _open = open;
        _menu = menu;
        // cbSize tells the shell which struct layout it receives, and the flags mark the callback
        // message, icon and tooltip fields as filled in.
        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = hwnd, uID = 1,
            uFlags = 0x1 | 0x2 | 0x4, uCallbackMessage = Callback,
            hIcon = ExtractIcon(nint.Zero, Environment.ProcessPath ?? "", 0),
            szTip = "OverFPS", szInfo = "", szInfoTitle = ""
        };
        // Message 0 is Shell_NotifyIcon's add call; Added records success so that Dispose knows
        // whether there is anything to remove.
        Added = Shell_NotifyIcon(0, ref _data);
    }

    public bool Handle(int msg, nint lParam)
    {
        if (msg == _taskbarCreated)
        {
            // O Explorer reiniciou e perdeu os ícones: colocamos o nosso de volta.
            Added = Shell_NotifyIcon(0, ref _data);
            return false;
        }
        if (msg != Callback) return false;
        // The low word of lParam carries the mouse event: left-button up or double-click opens the
        // app, and right-button up shows the menu.
        var evt = lParam.ToInt32() & 0xFFFF;
        if (evt is 0x0202 or 0x0203) _open();
        else if (evt == 0x0205)
        {
            SetForegroundWindow(_hwnd);
            var menu = _menu();
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }
        return true;
    }

    public void Balloon(string title, string text)
    {
        // The balloon is sent from a copy, so its info flag and texts never enter _data, which is
        // reused for re-adding and removal.
        var data = _data;
        data.uFlags = 0x10;
        data.szInfoTitle = title;
        data.szInfo = text;
        data.dwInfoFlags = 1;
        Shell_NotifyIcon(1, ref data);
    }

    /// <summary>
    /// Added is cleared afterwards, so a second call does nothing.
    /// </summary>
    public void Dispose() { if (Added) Shell_NotifyIcon(2, ref _data); Added = false; }
}
