// Stand-in, not part of the product: plays the outside windows the program works with, which Wine
// doesn't have. `shell classic|raised` plays Explorer's desktop layer (Progman, SHELLDLL_DefView,
// SysListView32 and the WorkerW windows it makes on message 0x052C); `window X Y W H [borderless]
// [clickthrough]` plays the app's Electron window (Chrome_WidgetWin_1), prints its handle and pid
// as one JSON line, then one line for each WM_SETFOCUS and mouse-wheel message it receives;
// `inspect HWND` prints where a window stands, for the tests.
using System.Runtime.InteropServices;
using System.Text.Json;

/// <summary>
/// Registers the shell and browser class names with one shared procedure and then runs in one of
/// three modes. Shell mode builds Progman with SHELLDLL_DefView and SysListView32 inside it. Window
/// mode builds one top-level window, layered at full opacity when click-through is asked for. Both
/// of these modes print a JSON line and pump messages until Progman or a Chrome_WidgetWin_1 window
/// is destroyed. Inside the procedure, 0x052C triggers Spawn. Arrange, which runs on a 200 ms timer
/// and after each Spawn pass, and the WM_WINDOWPOSCHANGING rewrite both keep Progman and the
/// WorkerW windows at the bottom of the z-order. Inspect mode prints one window's relations and
/// returns without a message loop.
/// </summary>
internal static class Program
{
    const uint WsPopup = 0x80000000, WsChild = 0x40000000, WsVisible = 0x10000000, WsOverlappedWindow = 0x00CF0000;
    const uint ExLayered = 0x80000, ExTransparent = 0x20;
    const uint SetFocus = 0x0007, Wheel = 0x020A, HorizontalWheel = 0x020E, PosChanging = 0x0046, Destroy = 0x0002,
        SpawnWorker = 0x052C;
    const uint NoZOrder = 0x0004, NoMove = 0x0002, NoSize = 0x0001, NoActivate = 0x0010, Show = 0x0040;
    const uint Timer = 0x0113, Previous = 3, Last = 1;
    static readonly nint Bottom = 1;

    delegate nint WindowProc(nint hwnd, uint message, nuint wParam, nint lParam);
    static readonly WindowProc Procedure = Handle;
    static bool raised, arranging;
    static nint progman, iconView, holder, wallpaper;

    static int Main(string[] args)
    {
        var module = GetModuleHandleW(null);
        foreach (var name in new[] { "Progman", "WorkerW", "SHELLDLL_DefView", "Chrome_WidgetWin_1" })
        {
            var windowClass = new WindowClass
            {
                Size = (uint)Marshal.SizeOf<WindowClass>(), Instance = module, Name = name,
                Proc = Marshal.GetFunctionPointerForDelegate(Procedure), Background = 6, // COLOR_WINDOW + 1
            };
            RegisterClassExW(ref windowClass);
        }
        if (args.Length == 2 && args[0] == "shell")
        {
            raised = args[1] == "raised";
            var controls = new[] { 8, 0xFFFF }; // INITCOMMONCONTROLSEX for every class
            InitCommonControlsEx(controls);
            int width = GetSystemMetrics(0), height = GetSystemMetrics(1);
            progman = CreateWindowExW(0, "Progman", "Program Manager", WsPopup | WsVisible, 0, 0, width, height, 0, 0, module, 0);
            iconView = CreateWindowExW(0, "SHELLDLL_DefView", "", WsChild | WsVisible, 0, 0, width, height, progman, 0, module, 0);
            // The folder view here holds no items, unlike Explorer's, which lists the desktop
            // icons.
            CreateWindowExW(0, "SysListView32", "FolderView", WsChild | WsVisible, 0, 0, width, height, iconView, 0, module, 0);
            SetWindowPos(progman, Bottom, 0, 0, 0, 0, NoMove | NoSize | NoActivate);
            SetTimer(progman, 1, 200, 0);
            Console.WriteLine(JsonSerializer.Serialize(new { progman = progman.ToString(), pid = Environment.ProcessId }));
        }
        else if (args.Length >= 5 && args[0] == "window")
        {
            var numbers = args[1..5].Select(int.Parse).ToArray();
            uint style = args.Contains("borderless") ? WsPopup : WsOverlappedWindow;
            uint ex = args.Contains("clickthrough") ? ExLayered | ExTransparent : 0;
            var window = CreateWindowExW(ex, "Chrome_WidgetWin_1", "App window", style,
                numbers[0], numbers[1], numbers[2], numbers[3], 0, 0, module, 0);
            if (ex != 0) SetLayeredWindowAttributes(window, 0, 255, 2);
            ShowWindow(window, 4); // SW_SHOWNOACTIVATE: only what the program does is logged
            Console.WriteLine(JsonSerializer.Serialize(new { hwnd = window.ToString(), pid = Environment.ProcessId }));
        }
        else if (args.Length == 2 && args[0] == "inspect")
        {
            // What a run checks of a window: its parent chain, owner, next sibling, styles and client area.
            var window = nint.Parse(args[1]);
            var parent = GetAncestor(window, 1);
            var client = new int[4];
            GetClientRect(window, client);
            MapWindowPoints(window, 0, client, 2);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                parent = Class(parent), grandparent = Class(GetAncestor(parent, 1)), owner = Class(GetWindow(window, 4)),
                next = Class(GetWindow(window, 2)), style = GetWindowLongW(window, -16), ex = GetWindowLongW(window, -20), client,
            }));
            return 0;
        }
        else
        {
            Console.Error.WriteLine("usage: DesktopStandIns shell classic|raised | window X Y W H [borderless] [clickthrough] | inspect HWND");
            return 2;
        }
        while (GetMessageW(out var message, 0, 0, 0) > 0) DispatchMessageW(ref message);
        return 0;
    }

    static nint Handle(nint hwnd, uint message, nuint wParam, nint lParam)
    {
        if (message == SetFocus && Class(hwnd) == "Chrome_WidgetWin_1") Console.WriteLine("{\"event\":\"focus\"}");
        else if (message is Wheel or HorizontalWheel)
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                @event = message == Wheel ? "wheel" : "hwheel", delta = (short)((ulong)wParam >> 16),
                x = (short)(lParam & 0xFFFF), y = (short)((lParam >> 16) & 0xFFFF),
            }));
        else if (message == SpawnWorker && hwnd == progman) Spawn();
        else if (message == Timer && hwnd == progman) Arrange();
        else if (message == PosChanging && !arranging && GetParent(hwnd) == 0 && hwnd != 0 &&
                 Class(hwnd) is "Progman" or "WorkerW")
        {
            // The desktop keeps its place at the bottom of the z-order, however it is clicked.
            var position = Marshal.PtrToStructure<WindowPos>(lParam);
            if (hwnd == progman) { position.After = Bottom; position.Flags &= ~NoZOrder; }
            else position.Flags |= NoZOrder;
            Marshal.StructureToPtr(position, lParam, false);
        }
        else if (message == Destroy && (hwnd == progman || Class(hwnd) == "Chrome_WidgetWin_1")) PostQuitMessage(0);
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }

    /// <summary>Explorer's answer to 0x052C: the WorkerW layer behind the icons, made once.</summary>
    static void Spawn()
    {
        if (holder != 0 || FindWindowExW(progman, 0, "WorkerW", null) != 0) return;
        var module = GetModuleHandleW(null);
        int width = GetSystemMetrics(0), height = GetSystemMetrics(1);
        if (raised)
        {
            var worker = CreateWindowExW(0, "WorkerW", "", WsChild | WsVisible, 0, 0, width, height, progman, 0, module, 0);
            SetWindowPos(worker, iconView, 0, 0, 0, 0, NoMove | NoSize | NoActivate);
            return;
        }
        holder = CreateWindowExW(0, "WorkerW", "", WsPopup, 0, 0, width, height, 0, 0, module, 0);
        SetParent(iconView, holder);
        wallpaper = CreateWindowExW(0, "WorkerW", "", WsPopup, 0, 0, width, height, 0, 0, module, 0);
        // Wine raises newly shown windows once their X11 events arrive: settle before answering.
        for (int round = 0; round < 20; round++)
        {
            Arrange();
            while (PeekMessageW(out var message, 0, 0, 0, 1)) DispatchMessageW(ref message);
            Thread.Sleep(10);
        }
        Arrange();
    }

    /// <summary>
    /// Keeps the desktop below every application window: the icons' WorkerW, the empty WorkerW
    /// right below it, then Progman. Wine's X11 driver restacks newly shown windows, so this runs
    /// on a timer too.
    /// </summary>
    static void Arrange()
    {
        arranging = true;
        if (holder != 0 && (GetWindow(progman, Previous) != wallpaper || GetWindow(wallpaper, Previous) != holder))
        {
            SetWindowPos(holder, Bottom, 0, 0, 0, 0, NoMove | NoSize | NoActivate | Show);
            SetWindowPos(wallpaper, holder, 0, 0, 0, 0, NoMove | NoSize | NoActivate | Show);
        }
        if (GetWindow(progman, Last) != progman) SetWindowPos(progman, Bottom, 0, 0, 0, 0, NoMove | NoSize | NoActivate);
        arranging = false;
    }

    static string Class(nint hwnd)
    {
        var name = new char[256];
        return new string(name, 0, GetClassNameW(hwnd, name, name.Length));
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WindowClass
    {
        public uint Size, Style; public nint Proc; public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background; public string? Menu, Name; public nint SmallIcon;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct Message { public nint Window; public uint Id; public nuint WParam; public nint LParam; public uint Time; public int X, Y, Private; }
    [StructLayout(LayoutKind.Sequential)]
    struct WindowPos { public nint Window, After; public int X, Y, Width, Height; public uint Flags; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string? name);
    [DllImport("comctl32.dll")] static extern bool InitCommonControlsEx(int[] controls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassExW(ref WindowClass windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateWindowExW(uint ex, string cls, string name, uint style, int x, int y, int width, int height,
        nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindowExW(nint parent, nint after, string cls, string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassNameW(nint hwnd, char[] name, int count);
    [DllImport("user32.dll")] static extern nint GetParent(nint hwnd);
    [DllImport("user32.dll")] static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll")] static extern nuint SetTimer(nint hwnd, nuint id, uint milliseconds, nint callback);
    [DllImport("user32.dll")] static extern nint SetParent(nint hwnd, nint parent);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] static extern int GetWindowLongW(nint hwnd, int index);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint hwnd, int[] rect);
    [DllImport("user32.dll")] static extern int MapWindowPoints(nint from, nint to, int[] points, uint count);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetMessageW(out Message message, nint hwnd, uint min, uint max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool PeekMessageW(out Message message, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint DispatchMessageW(ref Message message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint DefWindowProcW(nint hwnd, uint message, nuint wParam, nint lParam);
    [DllImport("user32.dll")] static extern void PostQuitMessage(int code);
}
