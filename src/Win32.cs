/*
 * Declares the native calls the desktop host makes and wraps four of them in helpers that hide
 * buffers and handles. Class reads a class name, Uncloaked asks DWM for the cloaked flag,
 * InputDesktopUnlocked names the input desktop, and ProcessImagePath resolves a process's
 * executable path. Helpers that open a handle close it in a finally block, and Class and
 * ProcessImagePath report a failed native call as an empty string.
 */
using System.Runtime.InteropServices;
using System.Text;

/// <summary>The user32, dwmapi and kernel32 calls, structs and constants the desktop host uses.</summary>
internal static class Win32
{
    /// <summary>
    /// Indexes for GetWindowLongPtr and SetWindowLongPtr; GWL_EXSTYLE selects the extended style.
    /// </summary>
    internal const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    internal const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
    /// <summary>
    /// The GW_ values are GetWindow commands, with GW_HWNDPREV giving the window just above in
    /// z-order; GA_ROOT asks GetAncestor for the top-level window.
    /// </summary>
    internal const uint GW_HWNDNEXT = 2, GW_HWNDPREV = 3, GW_OWNER = 4, GW_CHILD = 5, GA_ROOT = 2;
    /// <summary>
    /// SMTO_ABORTIFHUNG lets SendMessageTimeout return early when the target window's thread is not
    /// responding.
    /// </summary>
    internal const uint WM_SPAWN_WORKER = 0x052C, SMTO_ABORTIFHUNG = 0x0002;
    internal const uint MONITOR_DEFAULTTOPRIMARY = 1;
    internal const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
        SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040;
    internal const uint RDW_INVALIDATE = 0x0001, RDW_ALLCHILDREN = 0x0080, RDW_UPDATENOW = 0x0100;
    internal const uint LWA_ALPHA = 0x2;
    /// <summary>
    /// The extended-style bits repeat DragSurfaceNative's values as long, so they can mask
    /// GetWindowLongPtr results directly.
    /// </summary>
    internal const long WS_DISABLED = 0x08000000;
    internal const long WS_EX_TOOLWINDOW = 0x80, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000,
        WS_EX_NOACTIVATE = 0x08000000;
    internal const uint DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34, DWMWCP_DONOTROUND = 1;
    const uint DWMWA_CLOAKED = 14, DESKTOP_READOBJECTS = 0x0001, UOI_NAME = 2,
        PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] internal struct Rect { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// GetMonitorInfo reads Size to learn the struct version, so Size must be set to Marshal.SizeOf
    /// before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MonitorInfo { public uint Size; public Rect Monitor, Work; public uint Flags; }

    internal delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    internal delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll")] internal static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32.dll")] internal static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] internal static extern bool GetLayeredWindowAttributes(nint hwnd, out uint key, out byte alpha, out uint flags);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll", SetLastError = true)] internal static extern nint GetWindowLongPtr(nint hwnd, int index);
    /// <summary>
    /// Returns the previous value, so 0 is ambiguous; a caller clears the last error first and
    /// treats 0 as failure only when the error is then nonzero, as DesktopIconComposition.Set does.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] internal static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern nint FindWindow(string? cls, string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern nint FindWindowEx(nint parent, nint after, string? cls, string? name);
    /// <summary>
    /// result receives the target's reply; a zero return means the send failed or timed out.
    /// </summary>
    [DllImport("user32.dll")] internal static extern nint SendMessageTimeout(nint hwnd, uint message, nuint wParam, nint lParam, uint flags, uint timeout, out nuint result);
    [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] internal static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll")] internal static extern nint GetParent(nint hwnd);
    [DllImport("user32.dll")] internal static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll", SetLastError = true)] internal static extern nint SetParent(nint hwnd, nint parent);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] internal static extern nint MonitorFromPoint(Point point, uint flags);
    [DllImport("user32.dll")] internal static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] internal static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("kernel32.dll")] internal static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] internal static extern bool AttachThreadInput(uint attach, uint to, bool value);
    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern nint SetFocus(nint hwnd);
    [DllImport("user32.dll")] internal static extern nint GetFocus();
    [DllImport("dwmapi.dll")] internal static extern int DwmSetWindowAttribute(nint hwnd, uint attribute, ref uint value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hwnd, uint attribute, out int value, int size);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool GetClientRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool GetWindowRect(nint hwnd, out Rect rect);
    /// <summary>
    /// Passing 0 as the target maps client coordinates to screen coordinates.
    /// </summary>
    [DllImport("user32.dll")] internal static extern int MapWindowPoints(nint from, nint to, ref Point point, uint count);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] internal static extern bool RedrawWindow(nint hwnd, nint rect, nint region, uint flags);
    /// <summary>
    /// Returns the region type, or 0 on error, and fills rect with the window region's bounds in
    /// window coordinates.
    /// </summary>
    [DllImport("user32.dll")] internal static extern int GetWindowRgnBox(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] internal static extern nint WindowFromPoint(Point point);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint hwnd, StringBuilder name, int count);
    [DllImport("user32.dll", SetLastError = true)] static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetUserObjectInformation(nint handle, int index, StringBuilder info, int length, out int needed);
    [DllImport("user32.dll")] static extern bool CloseDesktop(nint desktop);
    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    /// <summary>
    /// Thread 0 together with the current module installs a hook for every thread; a 0 return means
    /// failure, with the cause in the last error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] internal static extern nint SetWindowsHookEx(int id, HookProc hook, nint module, uint thread);
    [DllImport("user32.dll")] internal static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] internal static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    /// <summary>
    /// Fails unless the target thread already has a message queue.
    /// </summary>
    [DllImport("user32.dll")] internal static extern bool PostThreadMessage(uint thread, uint message, nuint wParam, nint lParam);

    internal static string Class(nint hwnd)
    {
        // 256 characters covers the longest class name Windows allows; a failed call leaves the
        // builder empty, so an invalid handle yields an empty string.
        var name = new StringBuilder(256);
        GetClassName(hwnd, name, name.Capacity);
        return name.ToString();
    }

    /// <summary>False only when DWM reports the window cloaked; a failed query counts as uncloaked.</summary>
    internal static bool Uncloaked(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloaked, sizeof(int)) != 0 || cloaked == 0;

    /// <summary>
    /// A locked workstation switches input to another desktop or refuses the open; only the user's
    /// Default desktop counts as unlocked.
    /// </summary>
    internal static bool InputDesktopUnlocked()
    {
        // Read access is all the name query needs; a refused open counts as locked.
        var desktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (desktop == 0) return false;
        try
        {
            var name = new StringBuilder(256);
            // The length is in bytes, two per UTF-16 character, so the 256-character buffer is
            // passed as 512.
            return GetUserObjectInformation(desktop, (int)UOI_NAME, name, name.Capacity * 2, out _) &&
                string.Equals(name.ToString(), "Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(desktop); }
    }

    /// <summary>
    /// Returns an empty string when the process can't be opened at the limited query level or the
    /// query fails, which OwnApplication treats as no image to match.
    /// </summary>
    internal static string ProcessImagePath(uint pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return "";
        try
        {
            var name = new StringBuilder(1024);
            // size goes in as the buffer's capacity in characters and comes back as the path's
            // length without the terminator, so ToString trims the result to exactly the path.
            int size = name.Capacity;
            return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : "";
        }
        finally { CloseHandle(process); }
    }
}
