/*
 * Tracks left-button presses, drags and releases inside one window of this process, and filters
 * keys while the desktop has focus. Start checks the window against the caller's process id. It
 * then runs a thread that installs global low-level mouse and keyboard hooks and a one-second
 * thread timer, and pumps messages until Stop posts a quit. Custom press and release messages open
 * and close gestures, the mouse hook feeds moves and real releases, and Escape cancels. Other
 * threads poll Read and ReadGesture, which copy the latest values under gate.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>Observes monitor-wide clicks while Watch to Edit has explicitly focused the desktop.</summary>
internal sealed class DesktopEditClicks : IDisposable
{
    /// <summary>
    /// sequence grows by one per accepted press, so a poller spots a new click by comparing it with
    /// the last value seen; the default, with sequence 0, means no click since Start or Stop.
    /// </summary>
    internal readonly record struct Click(long sequence, int x, int y);

    /// <summary>
    /// gestureId changes once per press while sequence changes on every update, so a poller can
    /// tell a new gesture from a new phase of the same one; shift is true when the press arrived as
    /// message 0x8052.
    /// </summary>
    internal readonly record struct Gesture(long sequence, long gestureId, string phase, int startX, int startY, int x, int y, bool shift, bool dragged);

    private readonly object gate = new();
    private Click latest;
    private Gesture? gesture;
    private nint owner;
    private Thread? thread;
    private uint threadId;
    /// <summary>
    /// The hook delegates are kept in fields so they stay reachable while native code holds their
    /// function pointers.
    /// </summary>
    private Hook? callback;
    private Hook? keyboard;
    private bool captured;
    private bool cancelled;
    /// <summary>
    /// Distance in pixels from the start point that marks a gesture as dragged; recomputed on each
    /// press from the window DPI.
    /// </summary>
    private double dragThreshold = 4;
    private Point lastRelease;
    /// <summary>
    /// Set by a real left-button release seen in the mouse hook and cleared by a left-button press,
    /// so a press message handled after the release can end its gesture at once.
    /// </summary>
    private bool observedRelease;
    private long gestureId;
    private long gestureSequence;

    internal static bool IsDesktop(string hitClass, string rootClass)
    {
        return (rootClass == "Progman" || rootClass == "WorkerW") &&
            (hitClass == "SysListView32" || hitClass == "SHELLDLL_DefView" ||
             hitClass == "WorkerW" || hitClass == "Progman");
    }

    internal static bool Contains(int left, int top, int right, int bottom, int x, int y)
    {
        // Half-open bounds: with left 0 and right 100, x 99 is inside and x 100 is not.
        return x >= left && x < right && y >= top && y < bottom;
    }

    internal static bool AllowShortcut(uint key, uint flags, bool windowsKey, bool controlKey = false)
    {
        // Enter, Delete, the menu key and F2 never pass, even with modifiers. Other keys pass if
        // they are modifiers, Print Screen or media keys, carry the Alt flag 0x20, are pressed
        // while a Windows key is down, or are Escape with Control. Example: key 65 with flags 0x20
        // passes; key 65 alone does not.
        bool blocked = key is 13 or 46 or 93 or 113;
        bool modifier = key is 16 or 17 or 18 or 160 or 161 or 162 or 163 or 164 or 165 or
            44 or 91 or 92 or (>= 173 and <= 183);
        return !blocked && (modifier || (flags & 0x20) != 0 || windowsKey || (key == 27 && controlKey));
    }

    private static string Class(nint window)
    {
        var name = new StringBuilder(128);
        GetClassName(window, name, name.Capacity);
        return name.ToString();
    }

    private bool InScope(Point point)
    {
        // Uses the outer window rectangle in screen coordinates, so presses on the frame count
        // too.
        return IsWindow(owner) && GetWindowRect(owner, out var rect) &&
            Contains(rect.left, rect.top, rect.right, rect.bottom, point.x, point.y);
    }

    /// <summary>
    /// Maps the client rectangle's corners to screen coordinates separately; a destroyed owner or
    /// an empty area yields null. Example: client 0,0,800,600 with its origin at screen 100,50
    /// gives left 100, top 50, width 800, height 600.
    /// </summary>
    internal object? Viewport()
    {
        if (!IsWindow(owner) || !GetClientRect(owner, out var client)) return null;
        var origin = new Point { x = client.left, y = client.top };
        var extent = new Point { x = client.right, y = client.bottom };
        MapWindowPoints(owner, 0, ref origin, 1);
        MapWindowPoints(owner, 0, ref extent, 1);
        if (extent.x <= origin.x || extent.y <= origin.y) return null;
        return new
        {
            left = origin.x,
            top = origin.y,
            width = extent.x - origin.x,
            height = extent.y - origin.y,
        };
    }

    // Gesture fields are serialized by gate. The native message loop owns transitions.
    private void UpdateGesture(string phase, Point point)
    {
        lock (gate)
        {
            if (gesture is not { } current) return;
            // dragged is sticky and a cancel never sets it. With start (10,10) and threshold 4, a
            // move to (13,10) leaves it false and (14,10) sets it. The long casts keep the
            // subtraction from overflowing.
            gesture = current with
            {
                sequence = ++gestureSequence,
                phase = phase,
                x = point.x,
                y = point.y,
                dragged = current.dragged || (phase != "cancel" &&
                    (Math.Abs((long)point.x - current.startX) >= dragThreshold ||
                        Math.Abs((long)point.y - current.startY) >= dragThreshold)),
            };
        }
    }

    internal void Start(string handle, uint pid)
    {
        // Stopping first unhooks and joins any previous thread before its state is reset.
        Stop();
        if (!long.TryParse(handle, out long value) || value == 0 || !IsWindow((nint)value))
            throw new ArgumentException("Invalid desktop edit window.");
        GetWindowThreadProcessId((nint)value, out uint owningProcess);
        if (owningProcess != pid) throw new ArgumentException("Desktop edit window is not owned by this application.");
        owner = (nint)value;
        if (!GetWindowRect(owner, out Rect monitor) || monitor.right <= monitor.left ||
            monitor.bottom <= monitor.top)
            throw new InvalidOperationException("Desktop edit monitor is unavailable.");
        captured = cancelled = observedRelease = false;
        gestureId = gestureSequence = 0;
        // Start blocks on ready until the thread has installed everything or recorded a failure;
        // failure is written before Set, so Start sees it after Wait.
        using var ready = new ManualResetEventSlim();
        Exception? failure = null;
        lock (gate)
        {
            latest = new Click();
            gesture = null;
        }
        thread = new Thread(() =>
        {
            SetThreadDpiAwarenessContext(-4);
            threadId = GetCurrentThreadId();
            // PeekMessage makes this thread's message queue exist before threadId is handed out,
            // so posted and timer messages reach it.
            PeekMessage(out _, 0, 0, 0, 0);
            using var hover = new DesktopHover(owner, threadId);
            // A failing first refresh stops before any hook is installed, and Start rethrows it.
            try { hover.Refresh(true); }
            catch (Exception ex) { failure = ex; ready.Set(); return; }
            callback = MouseHook;
            keyboard = KeyboardHook;
            // Low-level hooks (ids 14 and 13) are called on this thread, so they only fire while
            // the loop below pumps messages. The mouse error code is saved before the second call
            // can overwrite it.
            nint mouseHook = SetWindowsHookEx(14, callback, GetModuleHandle(null), 0);
            int installFailure = mouseHook == 0 ? Marshal.GetLastWin32Error() : 0;
            nint keyHook = SetWindowsHookEx(13, keyboard, GetModuleHandle(null), 0);
            if (mouseHook == 0 || keyHook == 0)
                failure = new Win32Exception(mouseHook == 0 ? installFailure : Marshal.GetLastWin32Error());
            // A thread timer with no window posts WM_TIMER (0x0113) here every second, which
            // drives hover.Refresh(false).
            nuint recovery = SetTimer(0, 0, 1000, 0);
            if (recovery == 0 && failure is null) failure = new Win32Exception(Marshal.GetLastWin32Error());
            ready.Set();
            try
            {
                // The loop runs only if setup succeeded, and ends when GetMessage returns 0 for
                // Stop's quit message, or -1.
                if (failure is null) while (GetMessage(out Message message, 0, 0, 0) > 0)
                {
                    if (message.message is 0x8051 or 0x8052)
                    {
                        var point = new Point { x = (int)message.wParam, y = (int)message.lParam };
                        if (InScope(point))
                        {
                            captured = true;
                            cancelled = false;
                            // At 144 DPI the threshold is 4 * 144 / 96 = 6; a reported DPI below
                            // 96, including 0, counts as 96.
                            dragThreshold = 4 * Math.Max((uint)96, GetDpiForWindow(owner)) / 96.0;
                            lock (gate)
                            {
                                latest = new Click(latest.sequence + 1, point.x, point.y);
                                gesture = new Gesture(++gestureSequence, ++gestureId, "start",
                                    point.x, point.y, point.x, point.y, message.message == 0x8052, false);
                            }
                            // If the mouse hook already saw the real release, the new gesture ends
                            // at once at that point.
                            if (observedRelease)
                            {
                                UpdateGesture("end", lastRelease);
                                captured = false;
                            }
                        }
                    }
                    else if (message.message == 0x8053)
                    {
                        // A release message ends only a live, uncancelled gesture, but always
                        // clears the flags so the next press starts fresh.
                        if (captured && !cancelled)
                            UpdateGesture("end", new Point { x = (int)message.wParam, y = (int)message.lParam });
                        captured = cancelled = false;
                    }
                    else if (message.message == 0x0113)
                    {
                        try { hover.Refresh(false); }
                        catch (Exception ex) { Console.Error.WriteLine("Desktop hover recovery: " + ex.Message); }
                    }
                }
            }
            finally
            {
                // Runs even when setup failed, removing only what was installed.
                if (recovery != 0) KillTimer(0, recovery);
                if (keyHook != 0) UnhookWindowsHookEx(keyHook);
                if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
            }
        }) { IsBackground = true, Name = "Bellerel room-edit desktop clicks" };
        thread.Start();
        ready.Wait();
        // The thread has already left its loop on failure, so Stop joins it and clears partial
        // state before the exception is rethrown.
        if (failure is not null) { Stop(); throw failure; }
    }

    internal Click Read()
    {
        lock (gate) return latest;
    }

    internal Gesture? ReadGesture()
    {
        lock (gate) return gesture;
    }

    internal void Stop()
    {
        Thread? active = thread;
        if (active is null) return;
        // WM_QUIT (0x0012) makes GetMessage return 0; Join waits for the finally block to unhook
        // before fields are cleared.
        if (active.IsAlive) { PostThreadMessage(threadId, 0x0012, 0, 0); active.Join(); }
        thread = null;
        threadId = 0;
        callback = keyboard = null;
        owner = 0;
        captured = cancelled = observedRelease = false;
        lock (gate) { latest = new Click(); gesture = null; }
    }

    public void Dispose()
    {
        Stop();
    }

    private delegate nint Hook(int code, nint message, nint data);

    private struct Point { public int x, y; }
    private struct Rect { public int left, top, right, bottom; }
    private struct MouseData { public Point point; public uint mouseData, flags, time; public nuint extra; }
    private struct KeyData { public uint key, scan, flags, time; public nuint extra; }
    private struct GuiInfo
    {
        public uint size, flags;
        public nint active, focus, capture, menuOwner, moveSize, caret;
        public Rect caretRect;
    }
    private struct Message { public nint hwnd; public uint message; public nuint wParam; public nint lParam;
        public uint time; public Point point; public uint privateData; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, Hook hook, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] private static extern int GetMessage(out Message message, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out Message message, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint message, nuint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nuint SetTimer(nint hwnd, nuint id, uint milliseconds, nint callback);
    [DllImport("user32.dll")] private static extern bool KillTimer(nint hwnd, nuint id);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern int MapWindowPoints(nint from, nint to, ref Point point, uint count);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GuiInfo info);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, StringBuilder name, int count);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);

    private nint MouseHook(int code, nint message, nint data)
    {
        try
        {
            if (code >= 0)
            {
                var value = Marshal.PtrToStructure<MouseData>(data);
                // Left-button down (0x0201) and up (0x0202) are tracked whether or not a gesture
                // is captured.
                if (message == 0x0201) observedRelease = false;
                if (message == 0x0202) { lastRelease = value.point; observedRelease = true; }
                // Moves (0x0200) and releases update the captured gesture unless Escape cancelled
                // it; a release also ends capture.
                if (captured && (message == 0x0200 || message == 0x0202))
                {
                    if (!cancelled)
                        UpdateGesture(message == 0x0202 ? "end" : "move", value.point);
                    if (message == 0x0202) captured = cancelled = false;
                }
            }
        }
        catch
        {
            // The native callback never lets failures unwind into Explorer/the real desktop.
        }
        // Mouse input is always passed on; this hook only observes.
        return CallNextHookEx(0, code, message, data);
    }

    private nint KeyboardHook(int code, nint message, nint data)
    {
        try
        {
            if (code >= 0)
            {
                var key = Marshal.PtrToStructure<KeyData>(data);
                bool windows = GetAsyncKeyState(0x5B) < 0 || GetAsyncKeyState(0x5C) < 0;
                bool control = GetAsyncKeyState(0x11) < 0;
                if (AllowShortcut(key.key, key.flags, windows, control))
                    return CallNextHookEx(0, code, message, data);
                // Escape during a captured gesture records phase cancel at (0,0) and is swallowed
                // by returning 1; the rest of that drag leaves the gesture unchanged.
                if (key.key == 27 && captured)
                {
                    cancelled = true;
                    UpdateGesture("cancel", new Point());
                    return 1;
                }
                if (IsWindow(owner))
                {
                    var gui = new GuiInfo { size = (uint)Marshal.SizeOf<GuiInfo>() };
                    // Remaining keys are swallowed only while the foreground thread's focused
                    // window and its root ancestor (flag 2) both have desktop classes; otherwise,
                    // or on any exception, they pass on.
                    if (GetGUIThreadInfo(0, ref gui) && IsDesktop(Class(gui.focus), Class(GetAncestor(gui.focus, 2))))
                        return 1;
                }
            }
        }
        catch
        {
        }
        return CallNextHookEx(0, code, message, data);
    }
}
