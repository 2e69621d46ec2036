/*
 * Chooses one of three modes from the arguments: the drag surface, recycle-bin commands, or by
 * default a wallpaper host loop. That loop reads one JSON request per line from standard input and
 * runs its op against WallpaperHost, DesktopEditClicks and DesktopWheel. It writes exactly one
 * JSON reply line per request. Ops that break out of the switch share a status reply, while ops
 * that continue write their own. End of input ends the loop and disposes the three objects.
 */
using System.Text.Json;

internal class Program
{
    private const int PerMonitorAwareV2 = -4;

    static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Windows 10/11 x64 is required."); return 1; }
        // Set on the main thread before any mode starts; -4 is the per-monitor v2 context.
        Win32.SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        if (args.Length == 1 && args[0] == "--drag-surface") return NativeDragSurface.Run();
        // Only a second argument is passed on; with no argument or more than two, an empty string
        // is passed.
        if (args.Length > 0 && args[0] == "--recycle-bin")
            return RecycleBinCommands.Run(args.Length == 2 ? args[1] : "");
        using var wallpaper = new WallpaperHost();
        using var clicks = new DesktopEditClicks();
        using var wheel = new DesktopWheel();
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            // Stays 0 until the id is parsed, so early failures are answered with id 0.
            int id = 0;
            try
            {
                // The length is capped before JSON parsing.
                if (line.Length > 4096) throw new ArgumentException("Request exceeds protocol limit.");
                using var request = JsonDocument.Parse(line);
                var root = request.RootElement;
                id = root.GetProperty("id").GetInt32();
                // Set only by zen-visible, where it replaces WallpaperVisible in the shared reply.
                bool? zenVisible = null;
                string operation = root.GetProperty("op").GetString()!;
                switch (operation)
                {
                    case "diagnostics":
                        Console.WriteLine(JsonSerializer.Serialize(new { id, ok = true, diagnostics = wallpaper.Diagnostics() }));
                        continue;
                    case "edit-click-start":
                        // The widget order is re-checked before click tracking starts, as it is
                        // for edit-click and status.
                        wallpaper.EnsureWidgetOrder();
                        clicks.Start(root.GetProperty("hwnd").GetString() ?? "", root.GetProperty("pid").GetUInt32());
                        Console.WriteLine(JsonSerializer.Serialize(new { id, ok = true, started = true }));
                        continue;
                    case "edit-click-stop":
                        clicks.Stop();
                        break;
                    case "edit-click":
                        wallpaper.EnsureWidgetOrder();
                        Console.WriteLine(JsonSerializer.Serialize(new
                        {
                            id, ok = true, click = clicks.Read(), gesture = clicks.ReadGesture(),
                            viewport = clicks.Viewport()
                        }));
                        continue;
                    case "attach":
                    case "attach-widgets":
                        // The wheel is stopped before reattaching and restarted only after a
                        // successful attach-widgets. If Attach throws, the wheel stays stopped.
                        wheel.Stop();
                        int? x = null, y = null;
                        // The target is optional, but once present it must contain both x and y.
                        if (root.TryGetProperty("target", out var target)) { x = target.GetProperty("x").GetInt32(); y = target.GetProperty("y").GetInt32(); }
                        wallpaper.Attach(root.GetProperty("hwnd").GetString() ?? "", root.GetProperty("pid").GetUInt32(), x, y, operation == "attach-widgets");
                        if (operation == "attach-widgets")
                        {
                            wheel.Start(root.GetProperty("hwnd").GetString() ?? "", root.GetProperty("pid").GetUInt32());
                        }
                        break;
                    // Input tracking stops before the wallpaper detaches.
                    case "detach": wheel.Stop(); clicks.Stop(); wallpaper.Detach(); break;
                    case "fit": wallpaper.Fit(); break;
                    case "focus-widget":
                        wallpaper.FocusWidget();
                        Console.WriteLine(JsonSerializer.Serialize(new { id, ok = true }));
                        continue;
                    case "status":
                        wallpaper.EnsureWidgetOrder();
                        wallpaper.HideIfDetached();
                        break;
                    case "zen-visible":
                        zenVisible = WallpaperHost.MiniVisible(
                            root.GetProperty("hwnd").GetString() ?? "",
                            root.GetProperty("pid").GetUInt32());
                        break;
                    default: throw new ArgumentException("Unsupported wallpaper operation.");
                }
                // Common reply for every op that breaks out of the switch, reporting the host's
                // current state.
                Console.WriteLine(JsonSerializer.Serialize(new { id, ok = true, attached = wallpaper.Attached, available = wallpaper.Available, fullscreen = wallpaper.Fullscreen(), windowLost = wallpaper.WindowLost, legacyWidgets = wallpaper.LegacyWidgetHosting, wallpaperVisible = zenVisible ?? wallpaper.WallpaperVisible(), reason = wallpaper.ZenReason }));
            }
            catch (Exception exception) { Console.WriteLine(JsonSerializer.Serialize(new { id, ok = false, message = exception.Message })); }
        }
        return 0;
    }
}
