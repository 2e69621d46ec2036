/*
 * Runs one Recycle Bin operation (query, watch, open or empty) on a dedicated STA thread and
 * reports the outcome as JSON lines on standard output, returning 0 on success and 1 on failure.
 * The watch operation creates a hidden window and subscribes it to shell change notifications for
 * the Recycle Bin folder. A burst of changes is collapsed into one count/bytes line by a 250 ms
 * timer. Positive ids read from standard input produce tagged replies, and closing the input shuts
 * the window down. Errors inside the window procedure are stored and rethrown once the message
 * loop ends.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

[SupportedOSPlatform("windows")]
static class RecycleBinCommands
{
    [StructLayout(LayoutKind.Sequential)]
    private struct QueryInfo { public uint cbSize; public long bytes, count; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHQueryRecycleBinW(string? root, ref QueryInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHEmptyRecycleBinW(nint hwnd, string? root, uint flags);

    internal static (long Count, long Bytes) Query()
    {
        // cbSize is taken from the managed layout, so the native call sees the size of the struct
        // actually passed.
        var info = new QueryInfo { cbSize = (uint)Marshal.SizeOf<QueryInfo>() };
        // A null root asks for the totals across all drives.
        Marshal.ThrowExceptionForHR(SHQueryRecycleBinW(null, ref info));
        if (info.bytes < 0 || info.count < 0) throw new InvalidOperationException("Invalid Recycle Bin totals.");
        return (info.count, info.bytes);
    }

    public static int Run(string operation)
    {
        // The worker thread writes this captured value, and Join ensures it is read only after the
        // thread has finished; any exception leaves it at 1.
        int code = 1;
        var thread = new Thread(() =>
        {
            try
            {
                switch (operation)
                {
                    case "query":
                        var (count, bytes) = Query();
                        // Prints a line such as {"ok":true,"count":3,"bytes":4096}.
                        Console.WriteLine(JsonSerializer.Serialize(new { ok = true, count, bytes }));
                        break;
                    case "watch":
                        using (var watcher = new RecycleBinWatcher()) watcher.Run();
                        break;
                    case "open":
                        // Starts explorer.exe from the Windows directory with the shell folder
                        // argument and does not wait for it to exit.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                "explorer.exe"),
                            Arguments = "shell:RecycleBinFolder",
                            UseShellExecute = false,
                        });
                        Console.WriteLine("{\"ok\":true}");
                        break;
                    case "empty":
                        // Flags 0x1 and 0x4 are the shell's no-confirmation and no-sound options,
                        // and the null root empties the bins on all drives.
                        Marshal.ThrowExceptionForHR(SHEmptyRecycleBinW(
                            nint.Zero, null, 0x00000001 | 0x00000004));
                        Console.WriteLine("{\"ok\":true}");
                        break;
                    default:
                        throw new ArgumentException("Unsupported Recycle Bin operation.");
                }
                code = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
            }
        });
        // The apartment must be set before Start; Join makes Run block until the operation is
        // done.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return code;
    }
}

[SupportedOSPlatform("windows")]
sealed class RecycleBinWatcher : IDisposable
{
    /// <summary>
    /// Changed and QueryRequested sit in the application-private message range; the others are the
    /// standard timer, close and destroy messages.
    /// </summary>
    const uint Changed = 0x8001, QueryRequested = 0x8002, Timer = 0x0113, Close = 0x0010, Destroy = 0x0002;
    static readonly Guid RecycleBinFolder = new("B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC");
    /// <summary>
    /// This struct is the single folder entry passed to SHChangeNotifyRegister.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct NotifyEntry { public nint folder; [MarshalAs(UnmanagedType.Bool)] public bool recursive; }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint WindowProcedure(nint hwnd, uint message, nuint wParam, nint lParam);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint style; public nint procedure; public int classExtra, windowExtra;
        public nint instance, icon, cursor, background; public string? menu, name;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Message
    {
        public nint window; public uint message; public nuint wParam; public nint lParam;
        public uint time; public int x, y; public uint privateData;
    }

    /// <summary>
    /// Keeping the delegate in a field keeps the native function pointer given to the window class
    /// valid for the watcher's lifetime.
    /// </summary>
    private readonly WindowProcedure procedure;
    /// <summary>
    /// A fresh GUID gives each watcher its own class name.
    /// </summary>
    private readonly string className = "Bellerel.RecycleBin." + Guid.NewGuid().ToString("N");
    private readonly nint instance = GetModuleHandleW(null);
    /// <summary>
    /// folder is a shell-allocated item ID list owned by this object and freed with FreeCoTaskMem.
    /// </summary>
    private nint window, folder;
    private uint registration, explorerRestart;
    private ushort atom;
    /// <summary>
    /// pending is true while a debounce timer is armed.
    /// </summary>
    private bool pending, comInitialized;
    private Exception? failure;

    public RecycleBinWatcher() => procedure = HandleMessage;

    public void Run()
    {
        // Mode 0x2 is apartment-threaded COM; comInitialized records that CoUninitialize is owed
        // in Dispose.
        Marshal.ThrowExceptionForHR(CoInitializeEx(nint.Zero, 0x2));
        comInitialized = true;
        var cls = new WindowClass
        {
            procedure = Marshal.GetFunctionPointerForDelegate(procedure), instance = instance, name = className
        };
        atom = RegisterClassW(ref cls);
        if (atom == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // With no parent and zero size this is an invisible top-level window, and top-level
        // windows receive broadcast messages such as TaskbarCreated.
        window = CreateWindowExW(
            0, className, "", 0, 0, 0, 0, 0, nint.Zero, nint.Zero, instance, nint.Zero);
        if (window == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        explorerRestart = RegisterWindowMessageW("TaskbarCreated");
        if (explorerRestart == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        Subscribe();
        // The handle is copied because window is reset to 0 on destroy, while the reader thread
        // keeps posting to the original handle.
        var target = window;
        new Thread(() =>
        {
            try
            {
                string? line;
                // A line up to 10 characters holding a positive int, such as "42", becomes
                // QueryRequested with wParam 42. Lines like "0", "-3", "abc" or "12345678901" are
                // ignored. When input ends or reading throws, Close is posted.
                while ((line = Console.ReadLine()) != null)
                    if (line.Length <= 10 && int.TryParse(line, out var id) && id > 0)
                        PostMessageW(target, QueryRequested, (nuint)id, 0);
            }
            finally { PostMessageW(target, Close, 0, 0); }
        }) { IsBackground = true }.Start();
        // Id 0 marks unsolicited updates, since requested ids are always positive.
        Publish(0);
        int result;
        // GetMessageW returns 0 on WM_QUIT and -1 on error.
        while ((result = GetMessageW(out var message, 0, 0, 0)) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessageW(ref message);
        }
        if (result < 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // Rethrowing here hands window-procedure errors to the caller of Run, which reports them
        // as JSON.
        if (failure != null) throw failure;
        GC.KeepAlive(procedure);
    }

    private void Subscribe()
    {
        // Subscribe also runs after a TaskbarCreated broadcast, so any earlier registration and ID
        // list are released first.
        if (registration != 0) { SHChangeNotifyDeregister(registration); registration = 0; }
        if (folder != 0) { Marshal.FreeCoTaskMem(folder); folder = 0; }
        var folderId = RecycleBinFolder;
        Marshal.ThrowExceptionForHR(SHGetKnownFolderIDList(ref folderId, 0, 0, out folder));
        var entry = new NotifyEntry { folder = folder, recursive = true };
        // Sources 0x2|0x8000 request shell-level events with new-style delivery, int.MaxValue
        // selects all event types, and each notification arrives as the Changed message.
        registration = SHChangeNotifyRegister(
            window, 0x2 | 0x8000, int.MaxValue, Changed, 1, ref entry);
        if (registration == 0) throw new InvalidOperationException("Windows could not subscribe to Recycle Bin changes.");
    }

    private void Publish(int id)
    {
        var (count, bytes) = RecycleBinCommands.Query();
        Console.WriteLine(JsonSerializer.Serialize(new { ok = true, id, count, bytes }));
        // Flushing pushes each line to the reading process as soon as it is written.
        Console.Out.Flush();
    }

    private nint HandleMessage(nint hwnd, uint message, nuint wParam, nint lParam)
    {
        try
        {
            if (message == Changed)
            {
                // With new-style delivery, wParam and lParam are a shared-memory handle and a
                // process id that must be locked and unlocked to release the notification. Its
                // contents are not read; it only triggers a refresh.
                var packet = SHChangeNotification_Lock((nint)wParam, (uint)lParam, out _, out _);
                if (packet != 0) SHChangeNotification_Unlock(packet);
                // Only the first change arms the timer, so twenty changes within 100 ms produce a
                // single Publish about 250 ms after the first one.
                if (!pending)
                {
                    if (SetTimer(hwnd, 1, 250, 0) == 0)
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    pending = true;
                }
                return 0;
            }
            if (explorerRestart != 0 && message == explorerRestart)
            {
                Subscribe();
                Publish(0);
                return 0;
            }
            if (message == QueryRequested)
            {
                // The id came from a positive int, so the checked cast fits; an overflow would be
                // caught below and end the loop.
                Publish(checked((int)wParam));
                return 0;
            }
            if (message == Timer && wParam == 1)
            {
                // The timer is killed on its first tick, making it one-shot per burst.
                KillTimer(hwnd, 1);
                pending = false;
                Publish(0);
                return 0;
            }
            // Close leads to Destroy, which clears window so Dispose does not destroy it again,
            // and then ends the loop with code 0.
            if (message == Close) { DestroyWindow(hwnd); return 0; }
            if (message == Destroy) { window = 0; PostQuitMessage(0); return 0; }
        }
        catch (Exception ex)
        {
            failure = ex;
            PostQuitMessage(1);
            return 0;
        }
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }

    /// <summary>
    /// Teardown runs in reverse order of setup: the registration goes first, the window is
    /// destroyed before its class is unregistered, and COM is uninitialized last.
    /// </summary>
    public void Dispose()
    {
        if (registration != 0) SHChangeNotifyDeregister(registration);
        if (window != 0) { KillTimer(window, 1); DestroyWindow(window); }
        if (folder != 0) Marshal.FreeCoTaskMem(folder);
        if (atom != 0) UnregisterClassW(className, instance);
        if (comInitialized) CoUninitialize();
        GC.KeepAlive(procedure);
    }

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(nint reserved, uint mode);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern void CoUninitialize();

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHGetKnownFolderIDList(
        ref Guid id, uint flags, nint token, out nint pidl);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern uint SHChangeNotifyRegister(
        nint hwnd, int sources, int events, uint message, int entries, ref NotifyEntry entry);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern bool SHChangeNotifyDeregister(uint id);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern nint SHChangeNotification_Lock(
        nint change, uint process, out nint items, out int events);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern bool SHChangeNotification_Unlock(nint packet);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint GetModuleHandleW(string? name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern ushort RegisterClassW(ref WindowClass cls);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool UnregisterClassW(string name, nint instance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern nint CreateWindowExW(
        uint extended, string cls, string name, uint style,
        int x, int y, int width, int height,
        nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern int GetMessageW(out Message message, nint window, uint min, uint max);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool TranslateMessage(ref Message message);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint DispatchMessageW(ref Message message);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint DefWindowProcW(nint hwnd, uint message, nuint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool PostMessageW(nint hwnd, uint message, nuint wParam, nint lParam);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern void PostQuitMessage(int code);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern nuint SetTimer(nint hwnd, nuint id, uint milliseconds, nint callback);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool KillTimer(nint hwnd, nuint id);
}
