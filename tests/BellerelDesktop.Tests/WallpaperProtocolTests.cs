using System.Text.Json;

/// <summary>The default mode, run under Wine with the desktop shell and app-window stand-ins.</summary>
public sealed class WallpaperProtocolTests
{
    /// <summary>
    /// A refused request must carry ok false and exactly the expected message.
    /// </summary>
    static void AssertFailure(JsonElement reply, string message)
    {
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(message, reply.GetProperty("message").GetString());
    }

    [WineFact]
    public void AttachFitsTheWindowIntoTheEmptyWorkerWAndDetachRestoresIt()
    {
        using var host = new WineHost();
        var (hwnd, pid, _) = host.Window("100 100 640 480");
        var before = WineHost.Inspect(hwnd);
        var program = host.Program();
        // fit is refused before any attach, because no desktop parent has been verified yet.
        AssertFailure(program.Send("""{"id":1,"op":"fit"}"""), "Cannot fit a wallpaper without its verified desktop parent.");

        // attach moves the window under the WorkerW and sizes its client area to the whole
        // 1280x800 virtual desktop.
        var reply = program.Send(WineHost.Request(2, "attach", hwnd, pid));
        Assert.True(reply.GetProperty("attached").GetBoolean());
        Assert.True(reply.GetProperty("available").GetBoolean());
        var placed = WineHost.Inspect(hwnd);
        Assert.Equal("WorkerW", placed.GetProperty("parent").GetString());
        Assert.Equal("[0,0,1280,800]", placed.GetProperty("client").GetRawText());
        // diagnostics reports the class of the window, of its host and of the icons view that was
        // found.
        var diagnostics = program.Send("""{"id":3,"op":"diagnostics"}""").GetProperty("diagnostics");
        Assert.Equal("Chrome_WidgetWin_1", diagnostics.GetProperty("window").GetProperty("cls").GetString());
        Assert.Equal("WorkerW", diagnostics.GetProperty("host").GetProperty("cls").GetString());
        Assert.Equal("SHELLDLL_DefView", diagnostics.GetProperty("icons").GetProperty("cls").GetString());
        Assert.True(program.Send("""{"id":4,"op":"fit"}""").GetProperty("attached").GetBoolean());
        // A second attach with a target point, on a window that is already attached, still
        // succeeds.
        Assert.True(program.Send(WineHost.Request(5, "attach", hwnd, pid, ""","target":{"x":640,"y":400}""")).GetProperty("attached").GetBoolean());

        // detach answers attached false and restores the parent and the extended style; the style
        // is compared without bit 0x10000000.
        Assert.False(program.Send("""{"id":6,"op":"detach"}""").GetProperty("attached").GetBoolean());
        var restored = WineHost.Inspect(hwnd);
        Assert.Equal(before.GetProperty("parent").GetString(), restored.GetProperty("parent").GetString());
        Assert.Equal(before.GetProperty("style").GetInt32() & ~0x10000000, restored.GetProperty("style").GetInt32() & ~0x10000000);
        Assert.Equal(before.GetProperty("ex").GetInt32(), restored.GetProperty("ex").GetInt32());
    }

    [WineFact]
    public void StatusTellsFullscreenAndCoverageByOtherApplications()
    {
        using var host = new WineHost();
        var (hwnd, pid, _) = host.Window("100 100 640 480");
        var program = host.Program();
        program.Send(WineHost.Request(1, "attach", hwnd, pid));
        // With only the app's own window open, status reports no fullscreen and a visible
        // wallpaper.
        var status = program.Send("""{"id":2,"op":"status"}""");
        Assert.False(status.GetProperty("fullscreen").GetBoolean());
        Assert.True(status.GetProperty("wallpaperVisible").GetBoolean());
        Assert.Equal("Desktop is visible.", status.GetProperty("reason").GetString());

        // A borderless window of another application over the whole 1280x800 screen counts as
        // fullscreen and hides the wallpaper. The 600 ms pause gives the window time to appear.
        var cover = host.Window("0 0 1280 800 borderless", otherApplication: true).Log;
        Thread.Sleep(600);
        status = program.Send("""{"id":3,"op":"status"}""");
        Assert.True(status.GetProperty("fullscreen").GetBoolean());
        Assert.False(status.GetProperty("wallpaperVisible").GetBoolean());
        Assert.StartsWith("Another application covers this monitor", status.GetProperty("reason").GetString());
        cover.Close();

        // The same cover made click-through is neither fullscreen nor hiding.
        var overlay = host.Window("0 0 1280 800 borderless clickthrough", otherApplication: true).Log;
        Thread.Sleep(600);
        status = program.Send("""{"id":4,"op":"status"}""");
        Assert.False(status.GetProperty("fullscreen").GetBoolean());
        Assert.True(status.GetProperty("wallpaperVisible").GetBoolean());
        overlay.Close();

        // 12% shows between the grid's sample columns 80 and 240; a window stacked on others counts once.
        foreach (var geometry in new[] { "0 0 81 800", "240 0 1040 800", "240 0 240 800" })
            host.Window(geometry + " borderless", otherApplication: true);
        // Windows at x 0 to 81 and 240 to 1280 leave 159 of 1280 columns uncovered, about 12.4%.
        // The resulting coverage of about 87.6% stays below the 90% mark, so the wallpaper counts
        // as visible.
        Thread.Sleep(600);
        Assert.True(program.Send("""{"id":5,"op":"status"}""").GetProperty("wallpaperVisible").GetBoolean());
    }

    [WineFact]
    public void ZenVisibleAsksWhetherTheAppsOwnWindowIsUncovered()
    {
        using var host = new WineHost();
        var (hwnd, pid, _) = host.Window("100 100 400 300");
        var program = host.Program();
        // zen-visible answers true for the app's own uncovered window and false when the pid does
        // not own it.
        Assert.True(program.Send(WineHost.Request(1, "zen-visible", hwnd, pid)).GetProperty("wallpaperVisible").GetBoolean());
        Assert.False(program.Send(WineHost.Request(2, "zen-visible", hwnd, pid + 1)).GetProperty("wallpaperVisible").GetBoolean());
        // Two windows stacked over the left 140 of its 400 px width leave it visible. The window
        // at 50,50 sized 600x500 encloses it and hides it.
        host.Window("100 100 140 300 borderless");
        host.Window("100 100 140 300 borderless");
        Assert.True(program.Send(WineHost.Request(3, "zen-visible", hwnd, pid)).GetProperty("wallpaperVisible").GetBoolean());
        host.Window("50 50 600 500");
        Assert.False(program.Send(WineHost.Request(4, "zen-visible", hwnd, pid)).GetProperty("wallpaperVisible").GetBoolean());
    }

    [WineFact]
    public void WidgetsOnWindows10StayTopLevelAboveTheIconsAndTakeFocus()
    {
        using var host = new WineHost();
        var (hwnd, pid, log) = host.Window("100 100 640 480");
        var program = host.Program();
        // focus-widget is refused until widgets are attached.
        AssertFailure(program.Send("""{"id":1,"op":"focus-widget"}"""), "Widget host is not attached.");
        var reply = program.Send(WineHost.Request(2, "attach-widgets", hwnd, pid));
        Assert.True(reply.GetProperty("attached").GetBoolean());
        // Without windows11 the widget stays top level, with the desktop window class #32769 as
        // its parent; Inspect names WorkerW as both its owner and its next window.
        Assert.True(reply.GetProperty("legacyWidgets").GetBoolean());
        var placed = WineHost.Inspect(hwnd);
        Assert.Equal("#32769", placed.GetProperty("parent").GetString());
        Assert.Equal("WorkerW", placed.GetProperty("owner").GetString());
        Assert.Equal("WorkerW", placed.GetProperty("next").GetString());
        // Clicking a new window takes focus away first, and Drain clears the log so the focus
        // event is the next line read.
        host.Window("900 600 200 150");
        WineHost.Input("mousemove 1000 675 click 1");
        log.Drain();
        Assert.True(program.Send("""{"id":3,"op":"focus-widget"}""").GetProperty("ok").GetBoolean());
        Assert.Equal("focus", log.Json().GetProperty("event").GetString());
    }

    [WineFact]
    public void WidgetsOnWindows11AreComposedAboveTheIconView()
    {
        using var host = new WineHost(windows11: true);
        var (hwnd, pid, _) = host.Window("100 100 640 480");
        var reply = host.Program().Send(WineHost.Request(1, "attach-widgets", hwnd, pid));
        Assert.True(reply.GetProperty("attached").GetBoolean());
        // With windows11 the widget is not a legacy top-level window. It goes under WorkerW next
        // to the icons view and has extended bit 0x80000 set.
        Assert.False(reply.GetProperty("legacyWidgets").GetBoolean());
        var placed = WineHost.Inspect(hwnd);
        Assert.Equal("WorkerW", placed.GetProperty("parent").GetString());
        Assert.Equal("SHELLDLL_DefView", placed.GetProperty("next").GetString());
        Assert.NotEqual(0, placed.GetProperty("ex").GetInt32() & 0x80000);
    }

    [WineFact]
    public void OnTheRaisedDesktopTheWallpaperGoesIntoProgmansWorkerW()
    {
        using var host = new WineHost(windows11: true, shell: "raised");
        var (hwnd, pid, _) = host.Window("100 100 640 480");
        // With the raised shell, the wallpaper's parent is a WorkerW whose own parent is Progman.
        Assert.True(host.Program().Send(WineHost.Request(1, "attach", hwnd, pid)).GetProperty("attached").GetBoolean());
        var placed = WineHost.Inspect(hwnd);
        Assert.Equal("WorkerW", placed.GetProperty("parent").GetString());
        Assert.Equal("Progman", placed.GetProperty("grandparent").GetString());
    }

    [WineFact]
    public void BadRequestsAreAnsweredAndTheProgramGoesOn()
    {
        // shell: null leaves no desktop layer, so a valid attach can only fail at the layer
        // search.
        using var host = new WineHost(shell: null);
        var (hwnd, pid, _) = host.Window("100 100 640 480");
        var program = host.Program();
        // Handle 0 and a non-numeric handle are both invalid identities, while pid + 1 fails the
        // ownership check.
        AssertFailure(program.Send(WineHost.Request(1, "attach", "0", pid)), "Invalid wallpaper window identity.");
        AssertFailure(program.Send(WineHost.Request(2, "attach", "window", pid)), "Invalid wallpaper window identity.");
        AssertFailure(program.Send(WineHost.Request(3, "attach", hwnd, pid + 1)), "Wallpaper handle does not belong to the requesting Electron process.");
        // A 4097-character line is over the protocol limit and is refused.
        AssertFailure(program.Send(new string(' ', 4097)), "Request exceeds protocol limit.");
        AssertFailure(program.Send("""{"id":5,"op":"spin"}"""), "Unsupported wallpaper operation.");
        // The valid attach fails because no layer exists, and the program still answers status
        // afterwards.
        Assert.StartsWith("A compatible Windows desktop wallpaper layer was not found.",
            program.Send(WineHost.Request(6, "attach", hwnd, pid)).GetProperty("message").GetString());
        Assert.True(program.Send("""{"id":7,"op":"status"}""").GetProperty("ok").GetBoolean());
    }
}
