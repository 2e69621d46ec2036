/*
 * Watches every mouse-wheel turn through a low-level hook on a thread of its own and reposts to
 * the widget those that fall inside the widget's window rectangle, over a window the
 * DesktopEditClicks checks accept. Start checks the handle and its owning process, then blocks
 * until the hook thread reports whether the hook went in. Stop posts WM_QUIT to that thread, whose
 * message loop unhooks as it ends. The hook callback reads widget, and the fields are cleared only
 * after the thread has been joined.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>Forwards mouse-wheel turns over the desktop to the widget window.</summary>
internal sealed class DesktopWheel : IDisposable
{
    private const int MouseLowLevel = 14;
    private const uint Wheel = 0x020A, HorizontalWheel = 0x020E, Quit = 0x0012;

    private nint widget;
    private Thread? thread;
    private uint threadId;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while the hook is
    /// installed.
    /// </summary>
    private Win32.HookProc? callback;

    /// <summary>
    /// Mirrors the low-level mouse hook record: the screen point, mouseData whose high word carries
    /// the wheel delta, flags, time and extra info.
    /// </summary>
    private struct MouseData { public Win32.Point point; public uint mouseData, flags, time; public nuint extra; }

    internal void Start(string handle, uint pid)
    {
        // A second Start replaces the running hook instead of adding another one.
        Stop();
        if (!long.TryParse(handle, out long value) || value == 0 || !Win32.IsWindow((nint)value))
            throw new ArgumentException("Invalid desktop wheel window.");
        Win32.GetWindowThreadProcessId((nint)value, out uint owningProcess);
        if (owningProcess != pid) throw new ArgumentException("Desktop wheel window is not owned by this application.");
        widget = (nint)value;
        callback = MouseHook;
        using var ready = new ManualResetEventSlim();
        Exception? failure = null;
        thread = new Thread(() =>
        {
            threadId = Win32.GetCurrentThreadId();
            // Creates the thread's message queue so Stop's WM_QUIT always arrives.
            DragSurfaceNative.PeekMessageW(out _, 0, 0, 0, 0);
            // Thread 0 hooks every thread on the desktop; a low-level hook's callback runs on this
            // installing thread, so the message loop below must keep running for the hook to be
            // called at all.
            nint hook = Win32.SetWindowsHookEx(MouseLowLevel, callback, DragSurfaceNative.GetModuleHandleW(null), 0);
            if (hook == 0) failure = new Win32Exception(Marshal.GetLastPInvokeError());
            ready.Set();
            if (hook == 0) return;
            try { while (DragSurfaceNative.GetMessageW(out var message, 0, 0, 0) > 0) DragSurfaceNative.DispatchMessageW(ref message); }
            finally { Win32.UnhookWindowsHookEx(hook); }
        }) { IsBackground = true, Name = "Bellerel desktop wheel" };
        thread.Start();
        ready.Wait();
        // Stop clears the fields, so a failed Start leaves nothing behind before the error is
        // rethrown.
        if (failure is not null) { Stop(); throw failure; }
    }

    internal void Stop()
    {
        var active = thread;
        if (active is null) return;
        if (active.IsAlive) { Win32.PostThreadMessage(threadId, Quit, 0, 0); active.Join(); }
        thread = null;
        threadId = 0;
        callback = null;
        widget = 0;
    }

    public void Dispose() => Stop();

    private nint MouseHook(int code, nint message, nint data)
    {
        try
        {
            // Negative codes must go straight on to the next hook; only vertical and horizontal
            // wheel messages are examined.
            if (code >= 0 && (uint)message is Wheel or HorizontalWheel)
            {
                var value = Marshal.PtrToStructure<MouseData>(data);
                var hit = Win32.WindowFromPoint(value.point);
                if (Win32.GetWindowRect(widget, out var rect) &&
                    DesktopEditClicks.Contains(rect.Left, rect.Top, rect.Right, rect.Bottom, value.point.X, value.point.Y) &&
                    hit != 0 && DesktopEditClicks.IsDesktop(Win32.Class(hit), Win32.Class(Win32.GetAncestor(hit, Win32.GA_ROOT))))
                {
                    // The delta is the high word of mouseData and goes in the high word of wParam;
                    // lParam packs the screen point.
                    nuint wParam = (nuint)(value.mouseData & 0xFFFF0000);
                    // Example: point -5,300 packs as 0x012CFFFB, so a negative coordinate travels
                    // as its 16-bit two's complement.
                    nint lParam = (nint)(uint)((value.point.X & 0xFFFF) | (value.point.Y << 16));
                    DragSurfaceNative.PostMessageW(widget, (uint)message, wParam, lParam);
                }
            }
        }
        catch
        {
            // Failures never unwind into the native hook chain.
        }
        // Reached on every path, so the turn is never swallowed: the window under the cursor still
        // gets it, as well as the widget's posted copy.
        return Win32.CallNextHookEx(0, code, message, data);
    }
}
