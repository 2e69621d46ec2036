using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// An invisible click-catching window over the desktop edit area, on a thread of its own. It stands
/// directly above the shell's window that holds the icon view, below every application window,
/// and posts each press (0x8051, or 0x8052 with Shift) and release (0x8053) with its screen point to
/// the edit-click thread.
/// </summary>
internal sealed class DesktopHover : IDisposable
{
    private const uint Press = 0x8051, ShiftPress = 0x8052, Release = 0x8053, LeftDown = 0x0201, LeftUp = 0x0202,
        ShiftHeld = 0x0004;

    private readonly nint owner;
    private readonly uint clicksThread;
    private readonly DragSurfaceNative.WindowProc procedure;
    private readonly string className = "Bellerel.DesktopHover." + Guid.NewGuid().ToString("N");
    private Thread? thread;
    private nint window;

    internal DesktopHover(nint owner, uint clicksThread)
    {
        this.owner = owner;
        this.clicksThread = clicksThread;
        procedure = WindowProcedure;
    }

    [DllImport("user32.dll")] private static extern nint SetCapture(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();

    /// <summary>
    /// Creates the window on the first call; every call measures the owner again and restores
    /// position and z-order, since the shell can move or restack its windows.
    /// </summary>
    internal void Refresh(bool initial)
    {
        if (initial) Create();
        if (!Win32.IsWindow(owner) || !Win32.GetWindowRect(owner, out var rect))
            throw new InvalidOperationException("Desktop edit window is unavailable.");
        var icons = IconLayer();
        if (icons == 0) throw new InvalidOperationException("Desktop icon layer is unavailable.");
        var above = Win32.GetWindow(icons, Win32.GW_HWNDPREV);
        if (above == window) above = Win32.GetWindow(window, Win32.GW_HWNDPREV);
        if (!Win32.SetWindowPos(window, above, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top,
                Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    /// <summary>The shell's top-level window that holds SHELLDLL_DefView: Progman or a WorkerW.</summary>
    private static nint IconLayer()
    {
        var progman = Win32.FindWindow("Progman", null);
        if (progman != 0 && Win32.FindWindowEx(progman, 0, "SHELLDLL_DefView", null) != 0) return progman;
        for (nint worker = 0; (worker = Win32.FindWindowEx(0, worker, "WorkerW", null)) != 0;)
            if (Win32.FindWindowEx(worker, 0, "SHELLDLL_DefView", null) != 0) return worker;
        return 0;
    }

    private void Create()
    {
        using var ready = new ManualResetEventSlim();
        Exception? failure = null;
        thread = new Thread(() =>
        {
            Win32.SetThreadDpiAwarenessContext(-4);
            var module = DragSurfaceNative.GetModuleHandleW(null);
            var windowClass = new DragSurfaceNative.WindowClass
            {
                Size = (uint)Marshal.SizeOf<DragSurfaceNative.WindowClass>(), Instance = module,
                Proc = Marshal.GetFunctionPointerForDelegate(procedure), Name = className,
            };
            if (DragSurfaceNative.RegisterClassExW(ref windowClass) != 0)
                window = DragSurfaceNative.CreateWindowExW(
                    DragSurfaceNative.ExLayered | DragSurfaceNative.ExToolWindow | DragSurfaceNative.ExNoActivate,
                    className, "", DragSurfaceNative.WsPopup, 0, 0, 1, 1, 0, 0, module, 0);
            // Alpha 1 keeps the window hit-testable without showing it.
            if (window == 0 || !Win32.SetLayeredWindowAttributes(window, 0, 1, Win32.LWA_ALPHA))
                failure = new Win32Exception(Marshal.GetLastPInvokeError());
            ready.Set();
            if (failure is not null) { if (window != 0) DragSurfaceNative.DestroyWindow(window); return; }
            while (DragSurfaceNative.GetMessageW(out var message, 0, 0, 0) > 0)
                DragSurfaceNative.DispatchMessageW(ref message);
        }) { IsBackground = true, Name = "Bellerel desktop hover" };
        thread.Start();
        ready.Wait();
        if (failure is not null) throw failure;
    }

    private nint WindowProcedure(nint hwnd, uint message, nuint wParam, nint lParam)
    {
        if (message is LeftDown or LeftUp)
        {
            var point = new Win32.Point { X = (short)(lParam & 0xFFFF), Y = (short)((lParam >> 16) & 0xFFFF) };
            Win32.MapWindowPoints(hwnd, 0, ref point, 1);
            if (message == LeftDown) SetCapture(hwnd); else ReleaseCapture();
            var posted = message == LeftUp ? Release : (wParam & ShiftHeld) != 0 ? ShiftPress : Press;
            Win32.PostThreadMessage(clicksThread, posted, (nuint)(nint)point.X, point.Y);
            return 0;
        }
        if (message == DragSurfaceNative.MouseActivate) return DragSurfaceNative.MouseActivateNoActivate;
        if (message == DragSurfaceNative.Destroy) { DragSurfaceNative.PostQuitMessage(0); return 0; }
        return DragSurfaceNative.DefWindowProcW(hwnd, message, wParam, lParam);
    }

    public void Dispose()
    {
        if (thread is null) return;
        if (window != 0) DragSurfaceNative.PostMessageW(window, DragSurfaceNative.Close, 0, 0);
        thread.Join();
        thread = null;
        window = 0;
        GC.KeepAlive(procedure);
    }
}
