/*
 * Embeds a top-level window owned by another process into the Windows desktop shell's window tree,
 * either behind the icons as wallpaper or above the icon view as a widget layer, and puts it back
 * on Detach. Attach checks the window's identity, picks a shell layout with FindLayout, saves the
 * window's original parent, owner and styles once, then restyles it, reparents it and calls Fit to
 * size it to the chosen monitor. The fields window, host, layout, legacyWidgets and saved are
 * shared by every member, and HasHost and Attached recheck them against a freshly enumerated
 * layout on each read. The class also reports whether a fullscreen window is open and, with
 * throttled sampling, whether the desktop behind the wallpaper can be seen. Any failure inside
 * Attach runs Detach before the exception is rethrown.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

internal sealed class WallpaperHost : IDisposable
{
    /// <summary>
    /// The window field holds the embedded window and host holds the parent it was attached under;
    /// the old* fields keep its state from before the first attach so that Detach can restore it.
    /// </summary>
    nint window, host, oldParent, oldOwner, oldStyle, oldExStyle;
    uint ownerPid;
    /// <summary>
    /// The saved flag marks the old* values as valid. The legacyWidgets flag is chosen at attach by
    /// LegacyWidgetHostPolicy, and zenSample caches the last result of WallpaperVisible.
    /// </summary>
    bool saved, widgets, legacyWidgets, zenSample;
    readonly DesktopIconComposition iconComposition = new();
    nint targetMonitor;
    /// <summary>
    /// This holds the centre of the chosen monitor. TryMonitorBounds resolves the monitor again
    /// from this point on every call, so a changed monitor handle is picked up.
    /// </summary>
    Win32.Point targetPoint;
    DesktopHostLayout? layout;
    /// <summary>
    /// This starts far in the past, so the first WallpaperVisible call passes the 500 ms throttle:
    /// TickCount64 minus -10000 is at least 10000.
    /// </summary>
    long zenSampleAt = -10_000;

    /// <summary>
    /// Reading Attached here runs the full verification, including a fresh shell enumeration.
    /// </summary>
    internal object Diagnostics() =>
        new { Attached, widgets, window = Describe(window), host = Describe(host), icons = Describe(layout?.IconView ?? 0) };

    /// <summary>
    /// For a zero or dead handle this gives empty class and style strings. Styles are formatted as
    /// hex.
    /// </summary>
    static object Describe(nint handle)
    {
        var exists = handle != 0 && Win32.IsWindow(handle);
        // The layered value is true only when the attribute query succeeds.
        var layered = exists && Win32.GetLayeredWindowAttributes(handle, out _, out _, out _);
        return new
        {
            exists,
            cls = exists ? Win32.Class(handle) : "",
            style = exists ? Win32.GetWindowLongPtr(handle, Win32.GWL_STYLE).ToString("X") : "",
            ex = exists ? Win32.GetWindowLongPtr(handle, Win32.GWL_EXSTYLE).ToString("X") : "",
            layered,
        };
    }

    /// <summary>
    /// Top-level windows are recorded with parent 0.
    /// </summary>
    internal static ShellWindow DescribeShellWindow(nint handle, nint parent)
    {
        Win32.GetWindowThreadProcessId(handle, out var pid);
        return new ShellWindow(handle, parent, Win32.Class(handle), pid,
            Win32.IsWindowVisible(handle), Win32.GetWindowLongPtr(handle, Win32.GWL_EXSTYLE));
    }

    /// <summary>
    /// Lists every top-level window, plus the children of each Progman or WorkerW window, and lets
    /// DesktopHostLayout.Select choose from them. With create set, it first looks for an existing
    /// layout and sends WM_SPAWN_WORKER (one-second timeout, aborted if the shell hangs) only when
    /// none is found, then enumerates again.
    /// </summary>
    static DesktopHostLayout? FindLayout(bool create)
    {
        var shell = Win32.FindWindow("Progman", null);
        if (shell == 0) return null;
        if (create)
        {
            var current = FindLayout(false);
            if (current is not null) return current;
            Win32.SendMessageTimeout(shell, Win32.WM_SPAWN_WORKER, 13, 1,
                Win32.SMTO_ABORTIFHUNG, 1000, out _);
        }
        var windows = new List<ShellWindow>();
        var complete = true;
        var enumerated = Win32.EnumWindows((top, _) =>
        {
            // Past 4096 top-level windows, or 256 children under one shell window, the list is
            // marked incomplete and enumeration stops, so no layout is chosen from a partial list.
            if (windows.Count >= 4096) { complete = false; return false; }
            var shellWindow = DescribeShellWindow(top, 0);
            windows.Add(shellWindow);
            if (shellWindow.ClassName is not ("Progman" or "WorkerW")) return true;
            var child = Win32.GetWindow(top, Win32.GW_CHILD);
            for (int children = 0; child != 0;
                 children++, child = Win32.GetWindow(child, Win32.GW_HWNDNEXT))
            {
                if (children >= 256)
                {
                    complete = false;
                    return false;
                }
                windows.Add(DescribeShellWindow(child, top));
            }
            return true;
        }, 0);
        // A layout is selected only when the callback never hit a cap and EnumWindows itself
        // reported success.
        var layout = complete && enumerated ? DesktopHostLayout.Select(shell, windows) : null;
        // A layout is rejected when its Wallpaper window directly holds a SHELLDLL_DefView child.
        return layout is null || Win32.FindWindowEx(layout.Wallpaper, 0, "SHELLDLL_DefView", null) != 0
            ? null : layout;
    }

    /// <summary>
    /// In the widget layer the host is the icon view's parent; otherwise it is the layout's Parent.
    /// The result is 0 when no layout is found.
    /// </summary>
    static nint FindHost(bool create, bool widgetLayer = false)
    {
        var layout = FindLayout(create);
        return layout is null ? 0 : widgetLayer ? Win32.GetParent(layout.IconView) : layout.Parent;
    }

    /// <summary>
    /// Walks down the z-order from upper through at most 256 siblings. For siblings ordered A, B, C
    /// from top, Below(C, A) is true and Below(A, C) is false. Windows with different parents
    /// always give false.
    /// </summary>
    static bool Below(nint lower, nint upper)
    {
        if (lower == 0 || upper == 0 || Win32.GetParent(lower) != Win32.GetParent(upper))
            return false;
        var below = Win32.GetWindow(upper, Win32.GW_HWNDNEXT);
        for (int count = 0; below != 0 && count < 256;
             count++, below = Win32.GetWindow(below, Win32.GW_HWNDNEXT))
        {
            if (below == lower) return true;
        }
        return false;
    }

    /// <summary>
    /// Requires the handle to still exist and still belong to the pid given at attach, so a handle
    /// reused by another process does not count.
    /// </summary>
    bool OwnWindow() => window != 0 && Win32.IsWindow(window) &&
        (Win32.GetWindowThreadProcessId(window, out var owner), owner == ownerPid).Item2;

    /// <summary>
    /// The layout found now must compare equal to the stored one, and the window must still sit
    /// under host (or match the legacy pairing).
    /// </summary>
    bool HasHost => OwnWindow() && Win32.IsWindow(host) &&
        (legacyWidgets ? LegacyWidgetHost.Matches(window, host) :
            Win32.GetParent(window) == host) &&
        layout is not null && FindLayout(false) == layout &&
        (widgets || !layout.Raised || Below(layout.Wallpaper, layout.IconView));

    /// <summary>
    /// Adds the check that the target monitor still resolves and, in widget mode, that the window
    /// sits above the icon view.
    /// </summary>
    internal bool Attached => HasHost && TryMonitorBounds(out _) &&
        (legacyWidgets ? LegacyWidgetHost.InOrder(window, host, ownerPid) :
            !widgets || (layout is not null && Below(layout.IconView, window)));

    /// <summary>
    /// True once state was saved but the window has vanished or changed owner.
    /// </summary>
    internal bool WindowLost => saved && !OwnWindow();

    /// <summary>
    /// Probes without sending the spawn message.
    /// </summary>
    internal bool Available => FindHost(false) != 0;

    /// <summary>
    /// The handle must be a decimal string for a nonzero value that fits in a long, and pid must be
    /// nonzero. When x is given, the point picks the monitor; otherwise the primary monitor is
    /// used, whatever y is.
    /// </summary>
    internal void Attach(string handle, uint pid, int? x = null, int? y = null, bool widgetLayer = false)
    {
        if (!ulong.TryParse(handle, out var raw) || raw == 0 || raw > long.MaxValue || pid == 0)
            throw new ArgumentException("Invalid wallpaper window identity.");
        var candidate = (nint)raw;
        if (!Win32.IsWindow(candidate)) throw new InvalidOperationException("The Electron wallpaper window no longer exists.");
        Win32.GetWindowThreadProcessId(candidate, out var actual);
        if (actual != pid || !Win32.Class(candidate).StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal))
            throw new InvalidOperationException("Wallpaper handle does not belong to the requesting Electron process.");
        // Hidden before reparenting; it is shown again only after Fit succeeds.
        Win32.ShowWindow(candidate, Win32.SW_HIDE);
        var selected = FindLayout(true) ?? throw new InvalidOperationException(
            "A compatible Windows desktop wallpaper layer was not found. Enable Show desktop icons and retry. If this persists, this Windows shell layout is not supported. No floating wallpaper substitute was shown.");
        var nextHost = widgetLayer ? Win32.GetParent(selected.IconView) : selected.Parent;
        // Switching to a different window restores the previous one and clears saved, so the new
        // window's originals get captured. Re-attaching the same window keeps the originals from
        // its first attach.
        if (window != candidate) { Detach(); saved = false; }
        widgets = widgetLayer;
        // The policy receives the widget flag, whether the layout is Raised, and whether the OS is
        // build 22000 or later.
        legacyWidgets = LegacyWidgetHostPolicy.Enabled(widgetLayer, selected.Raised,
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000));
        layout = selected;
        targetPoint = new Win32.Point { X = x ?? 0, Y = y ?? 0 };
        // With flag 0 a point on no monitor yields 0, which is turned into an error below.
        targetMonitor = Win32.MonitorFromPoint(targetPoint, x is null ? Win32.MONITOR_DEFAULTTOPRIMARY : 0);
        if (targetMonitor == 0)
            throw new InvalidOperationException("The selected monitor is no longer connected.");
        var targetInfo = new Win32.MonitorInfo
        {
            Size = (uint)Marshal.SizeOf<Win32.MonitorInfo>(),
        };
        if (!Win32.GetMonitorInfo(targetMonitor, ref targetInfo))
            throw new InvalidOperationException("The selected monitor is no longer connected.");
        // Stores the monitor's centre. For a monitor spanning 1920..3840 by 0..1080, that is
        // (2880, 540).
        targetPoint = new Win32.Point
        {
            X = targetInfo.Monitor.Left + (targetInfo.Monitor.Right -
                targetInfo.Monitor.Left) / 2,
            Y = targetInfo.Monitor.Top + (targetInfo.Monitor.Bottom -
                targetInfo.Monitor.Top) / 2,
        };
        window = candidate; ownerPid = pid;
        // Captured only once, so later Attach calls never save styles this class has already
        // changed.
        if (!saved)
        {
            oldParent = Win32.GetParent(window); oldOwner = Win32.GetWindow(window, Win32.GW_OWNER);
            oldStyle = Win32.GetWindowLongPtr(window, Win32.GWL_STYLE);
            oldExStyle = Win32.GetWindowLongPtr(window, Win32.GWL_EXSTYLE); saved = true;
        }
        try
        {
            // New styles are derived from the saved originals rather than the current values, so
            // re-attaching does not stack changes.
            SetStyle(Win32.GWL_STYLE, legacyWidgets ? LegacyWidgetHostPolicy.Style(
                oldStyle) : WindowFrame.BorderlessStyle(oldStyle));
            SetStyle(Win32.GWL_EXSTYLE, legacyWidgets ? LegacyWidgetHostPolicy.ExStyle(
                oldExStyle) : widgets ? WindowFrame.WidgetExStyle(oldExStyle) :
                WindowFrame.BorderlessExStyle(oldExStyle));
            // SetParent returns the previous parent, which is 0 for an unparented window, so only
            // a nonzero last error counts as failure. Legacy mode passes 0 and keeps the window
            // top-level.
            Marshal.SetLastPInvokeError(0);
            if (Win32.SetParent(window, legacyWidgets ? 0 : nextHost) == 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error != 0) throw new Win32Exception(error, "SetParent failed (check shell/DPI compatibility).");
            }
            // The host is recorded only after reparenting succeeds; HasHost then confirms the
            // whole arrangement.
            host = nextHost;
            if (legacyWidgets) LegacyWidgetHost.Attach(window, host);
            if (!HasHost) throw new InvalidOperationException("Wallpaper parent verification failed.");
            if (widgets && !legacyWidgets)
                iconComposition.Attach(window, selected.IconView, host, selected.Raised);
            // Sizing happens while the window is still hidden, so it first appears at its final
            // bounds.
            Fit();
            if (legacyWidgets) LegacyWidgetHost.Show(window, host, ownerPid);
            else Win32.ShowWindow(window, Win32.SW_SHOWNOACTIVATE);
            if (legacyWidgets && !LegacyWidgetHost.EnsureOrder(window, host, ownerPid))
                throw new InvalidOperationException("Legacy widget desktop ordering could not be verified.");
        }
        catch
        {
            // Restores the saved state and clears all fields, then rethrows the original
            // exception.
            Detach();
            throw;
        }
    }

    /// <summary>
    /// Joins this thread's input to the widget's thread and to its root window's thread, which is
    /// what allows SetForegroundWindow and SetFocus to act on another process's window. The joins
    /// are undone in reverse order in finally.
    /// </summary>
    internal void FocusWidget()
    {
        EnsureWidgetOrder();
        if (!widgets || !Attached) throw new InvalidOperationException("Widget host is not attached.");
        uint current = Win32.GetCurrentThreadId();
        uint target = Win32.GetWindowThreadProcessId(window, out _), shell;
        // For a reparented widget this is the shell's top-level window; in legacy mode it is the
        // widget itself.
        nint foreground = Win32.GetAncestor(window, Win32.GA_ROOT);
        shell = Win32.GetWindowThreadProcessId(foreground, out _);
        // Joins are skipped for the current thread, and each flag records whether a detach is
        // owed.
        bool attachedTarget = target != current && Win32.AttachThreadInput(current, target, true);
        bool attachedShell = shell != current && shell != target
            && Win32.AttachThreadInput(current, shell, true);
        try
        {
            Win32.SetForegroundWindow(foreground);
            Win32.SetFocus(window);
            if (Win32.GetFocus() != window)
                throw new InvalidOperationException("Windows did not grant keyboard focus to the widget.");
        }
        finally
        {
            // A focus change can reorder a legacy widget; if its order cannot be restored, it is
            // hidden.
            if (legacyWidgets && !LegacyWidgetHost.EnsureOrder(window, host, ownerPid))
                Win32.ShowWindow(window, Win32.SW_HIDE);
            if (attachedShell)
                Win32.AttachThreadInput(current, shell, false);
            if (attachedTarget)
                Win32.AttachThreadInput(current, target, false);
        }
    }

    /// <summary>
    /// Without a verified host it hides the window and throws. Otherwise it reapplies the styles
    /// from their current values, so it can be called again after the window changes itself.
    /// </summary>
    internal void Fit()
    {
        if (!HasHost)
        {
            HideIfDetached();
            throw new InvalidOperationException("Cannot fit a wallpaper without its verified desktop parent.");
        }
        SetStyle(Win32.GWL_STYLE, legacyWidgets
            ? LegacyWidgetHostPolicy.Style(Win32.GetWindowLongPtr(window,
                Win32.GWL_STYLE)) : WindowFrame.BorderlessStyle(
                    Win32.GetWindowLongPtr(window, Win32.GWL_STYLE)));
        SetStyle(Win32.GWL_EXSTYLE, legacyWidgets
            ? LegacyWidgetHostPolicy.ExStyle(Win32.GetWindowLongPtr(window,
                Win32.GWL_EXSTYLE))
            : widgets
                ? WindowFrame.WidgetExStyle(Win32.GetWindowLongPtr(window,
                      Win32.GWL_EXSTYLE))
                : WindowFrame.BorderlessExStyle(Win32.GetWindowLongPtr(window,
                      Win32.GWL_EXSTYLE)));
        uint noRound = Win32.DWMWCP_DONOTROUND, noBorder = 0xFFFFFFFE;
        Win32.DwmSetWindowAttribute(window, Win32.DWMWA_WINDOW_CORNER_PREFERENCE,
            ref noRound, sizeof(uint));
        Win32.DwmSetWindowAttribute(window, Win32.DWMWA_BORDER_COLOR,
            ref noBorder, sizeof(uint));
        // Places the window at the monitor bounds, then up to twice compares the measured client
        // area with the display and lets CorrectOuter compute new outer bounds. A final
        // measurement runs after the loop even when the second correction worked.
        var display = MonitorBounds();
        Position(display);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var drawable = ClientBounds();
            if (drawable == display) return;
            if (!Win32.GetWindowRect(window, out var outer))
                throw new InvalidOperationException("Could not measure wallpaper window bounds.");
            Position(WindowFrame.CorrectOuter(
                new FrameRect(outer.Left, outer.Top, outer.Right, outer.Bottom),
                drawable, display));
        }
        if (!ClientBounds().MatchesDisplay(display))
        {
            // Hidden so that a misfitted wallpaper is not left on screen.
            Win32.ShowWindow(window, Win32.SW_HIDE);
            throw new InvalidOperationException("The wallpaper drawable bounds do not match the selected display after fitting.");
        }
    }

    FrameRect MonitorBounds() => TryMonitorBounds(out var bounds)
        ? bounds
        : throw new InvalidOperationException("The selected monitor is no longer available.");

    /// <summary>
    /// Updates targetMonitor as a side effect. With flag 0, a point no longer on any monitor gives
    /// 0 and the method returns false.
    /// </summary>
    bool TryMonitorBounds(out FrameRect bounds)
    {
        targetMonitor = Win32.MonitorFromPoint(targetPoint, 0);
        var info = new Win32.MonitorInfo
        {
            Size = (uint)Marshal.SizeOf<Win32.MonitorInfo>(),
        };
        if (targetMonitor == 0 || !Win32.GetMonitorInfo(targetMonitor, ref info))
        {
            bounds = default;
            return false;
        }
        var monitor = info.Monitor;
        bounds = new(monitor.Left, monitor.Top, monitor.Right, monitor.Bottom);
        return true;
    }

    /// <summary>
    /// Converts the client rectangle to screen coordinates one corner at a time, so it can be
    /// compared with monitor bounds.
    /// </summary>
    FrameRect ClientBounds()
    {
        if (!Win32.GetClientRect(window, out var client))
            throw new Win32Exception(Marshal.GetLastPInvokeError(),
                "Could not measure wallpaper drawable area.");
        var topLeft = new Win32.Point { X = client.Left, Y = client.Top };
        var bottomRight = new Win32.Point { X = client.Right, Y = client.Bottom };
        Win32.MapWindowPoints(window, 0, ref topLeft, 1);
        Win32.MapWindowPoints(window, 0, ref bottomRight, 1);
        return new FrameRect(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
    }

    /// <summary>
    /// Rejects a width or height of zero or less, or above 65536. A child window is placed in its
    /// parent's client coordinates, so the screen origin is mapped into host. If host's client area
    /// starts at screen (-1920, 0), a monitor at (0, 0) becomes (1920, 0).
    /// </summary>
    void Position(FrameRect bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0 ||
            bounds.Width > 65_536 || bounds.Height > 65_536)
            throw new InvalidOperationException("Invalid wallpaper display dimensions.");
        if (legacyWidgets)
        {
            LegacyWidgetHost.Position(window, host, ownerPid, bounds);
            return;
        }
        var origin = new Win32.Point { X = bounds.Left, Y = bounds.Top };
        Win32.MapWindowPoints(0, host, ref origin, 1);
        // Insert-after 0 without SWP_NOZORDER moves the window to the top of its siblings.
        if (!Win32.SetWindowPos(window, 0, origin.X, origin.Y, bounds.Width,
            bounds.Height, Win32.SWP_NOACTIVATE | Win32.SWP_FRAMECHANGED))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Wallpaper sizing failed.");
        // Every move is followed by full verification, so a shell reorder surfaces as an error
        // here.
        if (!Attached) throw new InvalidOperationException("Wallpaper layer ordering could not be verified.");
    }

    void SetStyle(int index, long value)
    {
        // Zero plus GetLastError disambiguates a valid previous style of zero.
        Marshal.SetLastPInvokeError(0);
        nint result = Win32.SetWindowLongPtr(window, index, (nint)value);
        int error = Marshal.GetLastPInvokeError();
        // Throws only when the call returns zero and sets a last error.
        if (result == 0 && error != 0) throw new Win32Exception(error, "Wallpaper window style change failed.");
    }

    /// <summary>
    /// Walks top-level windows from the top of the z-order, at most 4096 of them. It skips hidden,
    /// minimized, cloaked and shell windows and the owner's own windows, and stops at the first one
    /// IsFullscreenApplication accepts.
    /// </summary>
    internal bool Fullscreen()
    {
        var found = false;
        var sampled = 0;
        Win32.EnumWindows((candidate, _) =>
        {
            if (++sampled > 4096) return false;
            if (!Win32.IsWindowVisible(candidate) || Win32.IsIconic(candidate) ||
                !Win32.Uncloaked(candidate)) return true;
            var className = Win32.Class(candidate);
            if (className is "Progman" or "WorkerW" or
                "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return true;
            Win32.GetWindowThreadProcessId(candidate, out var pid);
            if (pid == ownerPid || !Win32.GetWindowRect(candidate, out var r)) return true;
            var m = Win32.MonitorFromWindow(candidate, 0);
            var info = new Win32.MonitorInfo { Size = (uint)Marshal.SizeOf<Win32.MonitorInfo>() };
            if (m == 0 || !Win32.GetMonitorInfo(m, ref info)) return true;
            var monitor = info.Monitor;
            found = WindowFrame.IsFullscreenApplication(
                new(r.Left, r.Top, r.Right, r.Bottom),
                new(monitor.Left, monitor.Top, monitor.Right, monitor.Bottom),
                Win32.GetWindowLongPtr(candidate, Win32.GWL_STYLE),
                Win32.GetWindowLongPtr(candidate, Win32.GWL_EXSTYLE));
            return !found;
        }, 0);
        return found;
    }

    /// <summary>
    /// Holds the last explanation set by WallpaperVisible; within the throttle window it keeps the
    /// reason from the previous scan.
    /// </summary>
    internal string ZenReason { get; private set; } = "Checking desktop visibility.";

    /// <summary>
    /// The lock, attach and hidden checks run on every call. The costly scan runs at most once per
    /// 500 ms and otherwise returns the cached result.
    /// </summary>
    internal bool WallpaperVisible()
    {
        if (!Win32.InputDesktopUnlocked())
        {
            ZenReason = "Windows is locked or its desktop is unavailable.";
            return false;
        }
        if (!Attached) { ZenReason = "Wallpaper is not attached to the desktop."; return false; }
        if (!Win32.IsWindowVisible(window)) { ZenReason = "Wallpaper window is hidden."; return false; }
        var now = Environment.TickCount64;
        // If the last scan was at 1000 and now is 1300, the difference 300 is below 500 and the
        // cached value is returned.
        if (unchecked(now - zenSampleAt) < 500) return zenSample;
        // The cache is set to false before scanning, so an early return below leaves false cached
        // until the next scan.
        zenSampleAt = now; zenSample = false;
        if (!TryMonitorBounds(out var m)) { ZenReason = "Monitor is disconnected."; return false; }
        var exposure = new WallpaperExposure(m, ownerPid);
        if (!exposure.Visible)
        {
            ZenReason = "Monitor dimensions are unavailable.";
            return false;
        }
        // The widget-layer host is the shell top-level that holds the icons. Reaching it in the
        // z-order walk ends the search for covering windows.
        var desktop = FindHost(false, widgetLayer: true);
        if (desktop == 0) { ZenReason = "Windows desktop layer is unavailable."; return false; }
        // This reason remains only when the scan stops early.
        ZenReason = "Windows visibility scan did not complete.";
        int visited = 0;
        var candidates = new List<DesktopCoverage>();
        var ownerImage = Win32.ProcessImagePath(ownerPid);
        var processImages = new Dictionary<uint, string>();
        // Caches each process image path by pid. Because this runs at the OwnApplication check for
        // every pid that reaches AddWindow, the lookup in the cover message finds the path.
        bool OwnApplication(uint pid) => pid == ownerPid ||
            DesktopExposureGrid.OwnApplication(ownerPid, pid, ownerImage,
                processImages.TryGetValue(pid, out var image)
                    ? image
                    : processImages[pid] = Win32.ProcessImagePath(pid));
        var complete = Win32.EnumWindows((h, lParam) =>
        {
            // The desktop check comes before the visit count, so reaching the desktop is never cut
            // off by the cap.
            if (h == desktop) return exposure.ReachDesktop();
            if (++visited > 1024) return false;
            if (h == window || h == host || !Win32.IsWindowVisible(h) || Win32.IsIconic(h) ||
                !Win32.Uncloaked(h)) return true;
            var className = Win32.Class(h);
            if (className is "Progman" or "WorkerW" or
                "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return true;
            Win32.GetWindowThreadProcessId(h, out var pid);
            if (pid == ownerPid) return true;
            // An unmeasurable window stops the scan and marks it incomplete instead of being
            // skipped.
            if (!Win32.GetWindowRect(h, out var r)) return false;
            var bounds = new FrameRect(r.Left, r.Top, r.Right, r.Bottom);
            // Edges are exclusive: a window whose Right equals the monitor's Left only touches it
            // and is ignored.
            if (bounds.Right <= m.Left || bounds.Left >= m.Right ||
                bounds.Bottom <= m.Top || bounds.Top >= m.Bottom) return true;
            if (OwnApplication(pid)) return true;
            var exStyle = Win32.GetWindowLongPtr(h, Win32.GWL_EXSTYLE);
            // Layered windows with an alpha of 0 are fully transparent and cannot cover anything.
            if ((exStyle & Win32.WS_EX_LAYERED) != 0 &&
                Win32.GetLayeredWindowAttributes(h, out _, out var alpha, out var flags) &&
                (flags & Win32.LWA_ALPHA) != 0 && alpha == 0) return true;
            var regionType = Win32.GetWindowRgnBox(h, out _);
            // The window is marked as possibly exposing the desktop when it is enabled and either
            // has one of these extended styles or a window region; such windows are judged later
            // by hit testing.
            var candidateExposes = (Win32.GetWindowLongPtr(h, Win32.GWL_STYLE) &
                Win32.WS_DISABLED) == 0 &&
                ((exStyle & (Win32.WS_EX_NOACTIVATE | Win32.WS_EX_LAYERED |
                    Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_TRANSPARENT)) != 0 ||
                    // SIMPLEREGION or COMPLEXREGION.
                    regionType is 2 or 3);
            candidates.Add(new(bounds, candidateExposes));
            // When a window makes the monitor covered, the reason names its executable file name
            // and class.
            if (!exposure.AddWindow(pid, bounds))
            {
                var fileName = Path.GetFileName(processImages.GetValueOrDefault(pid));
                var source = string.IsNullOrEmpty(fileName) ? className : fileName + "; " + className;
                ZenReason =
                    $"Another application covers this monitor ({source}" +
                    $"; {(candidateExposes ? "overlay hit regions" : "opaque bounds")}).";
            }
            return !exposure.Unknown;
        }, 0);
        // If the scan result is not visible but coverage can still be resolved, sample points are
        // hit-tested. A point shows the desktop when its root window is the desktop, the host or
        // the owner's application.
        zenSample = exposure.Completed(complete);
        if (!zenSample && exposure.CanResolveCoverage(complete))
            zenSample = DesktopExposureGrid.Visible(m, candidates, (x, y) =>
            {
                var hit = Win32.WindowFromPoint(new() { X = x, Y = y });
                if (hit == 0) return false;
                var root = Win32.GetAncestor(hit, Win32.GA_ROOT);
                // Falls back to the hit window itself when it has no root.
                if (root == 0) root = hit;
                Win32.GetWindowThreadProcessId(root, out var pid);
                return root == desktop || root == host || OwnApplication(pid);
            });
        if (zenSample) ZenReason = "Desktop is visible.";
        return zenSample;
    }

    /// <summary>
    /// Judges whether another window of pid is visible. It is hidden when windows above it, up to
    /// 64, cover half its area or more.
    /// </summary>
    internal static bool MiniVisible(string value, uint pid)
    {
        if (!Win32.InputDesktopUnlocked()) return false;
        if (!long.TryParse(value, out var raw)) return false;
        var window = (nint)raw;
        Win32.GetWindowThreadProcessId(window, out var actual);
        if (actual != pid || !Win32.IsWindow(window) || !Win32.IsWindowVisible(window) ||
            !Win32.Uncloaked(window) || Win32.IsIconic(window) ||
            !Win32.GetWindowRect(window, out var miniRect)) return false;
        // Widths and heights use long arithmetic and are clamped at zero. A 400 by 300 window has
        // area 120000 and counts as hidden once 60000 is covered.
        long area = Math.Max(0L, (long)miniRect.Right - miniRect.Left) *
            Math.Max(0L, (long)miniRect.Bottom - miniRect.Top);
        long covered = 0;
        List<FrameRect> above = [];
        if (area == 0) return false;
        var higher = Win32.GetWindow(window, Win32.GW_HWNDPREV);
        for (int count = 0; higher != 0 && count < 64;
             count++, higher = Win32.GetWindow(higher, Win32.GW_HWNDPREV))
        {
            if (!Win32.IsWindowVisible(higher) || !Win32.Uncloaked(higher) ||
                Win32.IsIconic(higher) || !Win32.GetWindowRect(higher, out var r)) continue;
            // Each higher window's rectangle is clipped to the window being tested before the
            // union is measured.
            above.Add(new(Math.Max(miniRect.Left, r.Left), Math.Max(miniRect.Top, r.Top),
                Math.Min(miniRect.Right, r.Right), Math.Min(miniRect.Bottom, r.Bottom)));
            covered = WallpaperExposure.UnionArea(above);
            // Overlaps of higher windows are counted once; half the area or more counts as hidden.
            if (covered >= area * 0.5) return false;
        }
        // True only when the walk reached the top of the z-order; stopping at the 64-window limit
        // returns false.
        return higher == 0;
    }

    internal void HideIfDetached()
    {
        if (OwnWindow() && !Attached) Win32.ShowWindow(window, Win32.SW_HIDE);
    }

    /// <summary>
    /// Does nothing unless a widget is attached and still owned. In non-legacy mode it also does
    /// nothing unless the window and icon view still share host and the icon view keeps its class.
    /// If the widget has fallen below the icons, it is moved back to the top of its siblings.
    /// </summary>
    internal void EnsureWidgetOrder()
    {
        if (!widgets || !OwnWindow() || layout is null) return;
        if (legacyWidgets)
        {
            if (!LegacyWidgetHost.EnsureOrder(window, host, ownerPid))
                Win32.ShowWindow(window, Win32.SW_HIDE);
            return;
        }
        if (!Win32.IsWindow(host) || Win32.GetParent(window) != host ||
            Win32.GetParent(layout.IconView) != host ||
            Win32.Class(layout.IconView) != "SHELLDLL_DefView") return;
        iconComposition.Ensure();
        if (Below(layout.IconView, window)) return;
        Win32.SetWindowPos(window, 0, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Composition cleanup errors are logged rather than thrown, so the restore below still runs.
    /// The window is restored only when its originals were saved and it still belongs to the owner
    /// pid. A parent that no longer exists is replaced by 0, which makes the window top-level.
    /// </summary>
    internal void Detach()
    {
        try { iconComposition.Dispose(); }
        catch (Exception error)
        {
            Console.Error.WriteLine($"Desktop icon composition cleanup failed: {
                error.Message}");
        }
        if (saved && OwnWindow())
        {
            Win32.ShowWindow(window, Win32.SW_HIDE);
            if (legacyWidgets)
            {
                LegacyWidgetHost.Release(window, host);
                LegacyWidgetHost.SetOwner(window, Win32.IsWindow(oldOwner) ? oldOwner : 0);
            }
            Win32.SetParent(window, Win32.IsWindow(oldParent) ? oldParent : 0);
            Win32.SetWindowLongPtr(window, Win32.GWL_STYLE, oldStyle);
            Win32.SetWindowLongPtr(window, Win32.GWL_EXSTYLE, oldExStyle);
            // SWP_FRAMECHANGED makes the restored styles take effect.
            Win32.SetWindowPos(window, 0, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_FRAMECHANGED | Win32.SWP_NOACTIVATE);
        }
        // Repaints the host so the area the window covered is drawn again.
        if (Win32.IsWindow(host)) Win32.RedrawWindow(host, 0, 0, Win32.RDW_INVALIDATE | Win32.RDW_ALLCHILDREN | Win32.RDW_UPDATENOW);
        // The old* values stay in place, but clearing saved lets the next Attach overwrite them.
        window = host = 0; saved = false; layout = null; legacyWidgets = false;
    }

    internal bool LegacyWidgetHosting => legacyWidgets;

    public void Dispose() => Detach();
}
