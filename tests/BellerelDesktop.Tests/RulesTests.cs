/*
 * Unit tests for the pure rules behind the Wine tests, run without Wine. Each test feeds
 * hand-built values into one static helper or small type and checks the result. WindowFrame and
 * LegacyWidgetHostPolicy cover window-style arithmetic. DesktopHostLayout picks the desktop host
 * from a list of ShellWindow records. DesktopExposureGrid and WallpaperExposure decide wallpaper
 * coverage, and DragSurfaceFrame does drag-frame parsing and bounds math.
 */
using System.Text.Json;

/// <summary>The pure rules the jobs rest on: window styles, desktop layouts, coverage and drag frames.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// A 1920x1080 monitor at the origin; FrameRect takes left, top, right and bottom, as the
    /// coverage numbers below bear out.
    /// </summary>
    static readonly FrameRect Monitor = new(0, 0, 1920, 1080);

    [Fact]
    public void BorderlessStyleMakesAFramelessChildAndTheLegacyPolicyAPopup()
    {
        const long overlapped = 0x10CF0000; // WS_VISIBLE | WS_OVERLAPPEDWINDOW
        // Adding 0x80000000 to the overlapped style still yields 0x50000000. The 0x00CF0000 frame
        // bits and 0x80000000 are gone, 0x10000000 stays, and 0x40000000 is added.
        Assert.Equal(0x50000000, WindowFrame.BorderlessStyle(overlapped | 0x80000000));
        // The legacy policy instead maps the same style to 0x90000000, keeping 0x10000000 and
        // adding 0x80000000. That style passes ValidStyle together with the extended style built
        // from 0x8.
        var legacy = LegacyWidgetHostPolicy.Style(overlapped);
        Assert.Equal(0x90000000, legacy);
        Assert.True(LegacyWidgetHostPolicy.ValidStyle(legacy, LegacyWidgetHostPolicy.ExStyle(0x8)));
    }

    [Fact]
    public void WidgetExStyleHidesTheTaskbarButtonAndKeepsTheAppsInputBits()
    {
        const long appWindow = 0x40000, clientEdge = 0x200, transparentLayered = 0x80020;
        // The borderless extended style clears every bit passed in here, so the result is 0.
        Assert.Equal(0, WindowFrame.BorderlessExStyle(appWindow | clientEdge | 0x1 | 0x100 | 0x20000));
        // The widget extended style keeps both transparentLayered bits, drops appWindow and
        // clientEdge, and adds 0x80.
        Assert.Equal(transparentLayered | 0x80, WindowFrame.WidgetExStyle(transparentLayered | appWindow | clientEdge));
    }

    [Fact]
    public void CorrectOuterMovesEachEdgeByTheDrawablesMiss()
    {
        // Only the bottom edge misses: the drawable ends at 1057 against the monitor's 1080. The
        // outer bottom therefore moves down by 23, from 1088 to 1111, while the matching edges
        // stay put.
        var corrected = WindowFrame.CorrectOuter(new(-8, -31, 1928, 1088), new(0, 0, 1920, 1057), Monitor);
        Assert.Equal(new FrameRect(-8, -31, 1928, 1111), corrected);
    }

    [Fact]
    public void FullscreenNeedsTheWholeMonitorNoCaptionAndAnOpaqueNormalWindow()
    {
        // A rect one pixel past the monitor on every side still counts as covering it, but one
        // that stops at 1079 does not. With the whole monitor covered, style 0x10C00000 fails and
        // 0x10800000 passes. Either extended bit, 0x80 or 0x20, rules the window out.
        Assert.True(WindowFrame.IsFullscreenApplication(new(-1, -1, 1921, 1081), Monitor, 0x90000000, 0));
        Assert.False(WindowFrame.IsFullscreenApplication(new(0, 0, 1920, 1079), Monitor, 0x90000000, 0));
        Assert.False(WindowFrame.IsFullscreenApplication(Monitor, Monitor, 0x10C00000, 0));
        Assert.True(WindowFrame.IsFullscreenApplication(Monitor, Monitor, 0x10800000, 0)); // a border without a title
        Assert.False(WindowFrame.IsFullscreenApplication(Monitor, Monitor, 0x90000000, 0x80));
        Assert.False(WindowFrame.IsFullscreenApplication(Monitor, Monitor, 0x90000000, 0x20));
    }

    /// <summary>
    /// Top builds a top-level window (parent 0) with pid 7 by default, and Child builds a visible
    /// window under a parent. Later entries in a list count as lower.
    /// </summary>
    static ShellWindow Top(nint handle, string cls, uint pid = 7, bool visible = true) => new(handle, 0, cls, pid, visible, 0);
    static ShellWindow Child(nint handle, nint parent, string cls, uint pid = 7) => new(handle, parent, cls, pid, true, 0);

    [Fact]
    public void ClassicLayoutTakesTheFirstVisibleEmptyWorkerWBelowTheIconHolder()
    {
        ShellWindow[] windows =
        [
            Top(1, "WorkerW"), Top(2, "Chrome_WidgetWin_1", pid: 9), Top(3, "WorkerW"), Child(4, 3, "SHELLDLL_DefView"),
            Top(5, "WorkerW", visible: false), Top(6, "WorkerW", pid: 9), Top(7, "WorkerW"), Top(10, "Progman"),
        ];
        // With Progman at 10, WorkerW 1 lies above the icon holder and 2 has another class.
        // WorkerW 3 holds icons view 4, 5 is hidden and 6 belongs to pid 9, so WorkerW 7 is
        // chosen.
        Assert.Equal(new DesktopHostLayout(4, 7, 7, false), DesktopHostLayout.Select(10, windows));
        // Without WorkerW 7 no candidate is left, and Select returns null.
        Assert.Null(DesktopHostLayout.Select(10, windows[..6].Append(windows[7]).ToList()));
    }

    [Fact]
    public void IconsInProgmanUseTheClassicWorkerWUnlessProgmanHoldsAWorkerWBelowThem()
    {
        // Icons held directly in Progman, with a WorkerW after it, still give the classic layout.
        // Moving that WorkerW to the front gives null.
        ShellWindow[] classic = [Top(10, "Progman"), Child(4, 10, "SHELLDLL_DefView"), Top(7, "WorkerW")];
        Assert.Equal(new DesktopHostLayout(4, 7, 7, false), DesktopHostLayout.Select(10, classic));
        Assert.Null(DesktopHostLayout.Select(10, [classic[2], classic[0], classic[1]]));
        ShellWindow[] raised = [Top(10, "Progman"), Child(8, 10, "WorkerW"), Child(4, 10, "SHELLDLL_DefView"), Child(9, 10, "WorkerW")];
        // When Progman holds WorkerW 9 after the icons, 9 is chosen and the last flag is true;
        // WorkerW 8, before the icons, is skipped.
        Assert.Equal(new DesktopHostLayout(4, 9, 9, true), DesktopHostLayout.Select(10, raised));
        // Select also gives null when the icons view belongs to another pid, or when it is handed
        // a handle other than Progman's.
        Assert.Null(DesktopHostLayout.Select(10, [Top(10, "Progman"), Child(4, 10, "SHELLDLL_DefView", pid: 9), Child(9, 10, "WorkerW")]));
        Assert.Null(DesktopHostLayout.Select(11, raised));
    }

    [Fact]
    public void AnotherProcessOfTheSameApplicationCountsAsOwn()
    {
        // Equal ids count as own. Different ids count as own only when both paths are given and
        // match without regard to case.
        Assert.True(DesktopExposureGrid.OwnApplication(5, 5, "", ""));
        Assert.True(DesktopExposureGrid.OwnApplication(5, 6, @"C:\App\App.exe", @"c:\app\app.EXE"));
        Assert.False(DesktopExposureGrid.OwnApplication(5, 6, "", ""));
        Assert.False(DesktopExposureGrid.OwnApplication(5, 6, @"C:\App\App.exe", @"C:\Other\Other.exe"));
    }

    [Fact]
    public void TheGridHidesSamplesUnderOpaqueWindowsAndAsksAboutOverlays()
    {
        var asked = new List<(int, int)>();
        // Shows records each point it is asked about and reports visible for any x left of 1000.
        bool Shows(int x, int y) { asked.Add((x, y)); return x < 1000; }
        // An opaque window over the whole monitor hides it without a single question.
        Assert.False(DesktopExposureGrid.Visible(Monitor, [new(Monitor, false)], Shows));
        Assert.Empty(asked);
        // An opaque window ending at y 1000 leaves an 80 px strip, so the desktop counts as
        // visible.
        Assert.True(DesktopExposureGrid.Visible(Monitor, [new(new(0, 0, 1920, 1000), false)], Shows));
        Assert.True(DesktopExposureGrid.Visible(Monitor, [new(Monitor, true)], Shows));
        // Overlays are checked point by point. The first point, (120, 67), is the centre of a 240
        // by 135 cell, one eighth of the monitor each way, with 67.5 truncated.
        Assert.Equal(64, asked.Count);
        Assert.Equal((120, 67), asked[0]);
        // If no sample shows through the overlay, the monitor counts as hidden.
        Assert.False(DesktopExposureGrid.Visible(Monitor, [new(Monitor, true)], (_, _) => false));
    }

    [Fact]
    public void ExposureCountsOtherProcessesUntilNinetyPercentAndStopsAtTheDesktop()
    {
        var exposure = new WallpaperExposure(Monitor, 5);
        // Own pid 5 is passed over and adding goes on. Pid 6 first covers rows 0 to 900, about 83%
        // (900/1080). Rows 900 to 1000 then bring coverage to 1000/1080, about 92.6%, which is
        // past 90%, so AddWindow returns false.
        Assert.True(exposure.AddWindow(5, Monitor));
        Assert.True(exposure.AddWindow(6, new(-100, -100, 1920, 900)));
        Assert.False(exposure.AddWindow(6, new(0, 900, 1920, 1000)));
        // Once coverage is settled, the desktop counts as not reached, the coverage can be
        // resolved, and further windows are refused.
        Assert.False(exposure.Completed(false));
        Assert.False(exposure.ReachDesktop());
        Assert.True(exposure.CanResolveCoverage(false));
        Assert.False(exposure.AddWindow(6, Monitor));

        // Two other pids over the same left half still total only 50%, so both adds return true.
        var stacked = new WallpaperExposure(Monitor, 5);
        Assert.True(stacked.AddWindow(6, new(0, 0, 960, 1080)));
        Assert.True(stacked.AddWindow(7, new(0, 0, 960, 1080)));

        var many = new WallpaperExposure(Monitor, 5);
        // 128 one-pixel windows are accepted, but the next add returns false and leaves coverage
        // marked Unknown.
        for (int i = 0; i < 128; i++) Assert.True(many.AddWindow(6, new(i, 0, i + 1, 1)));
        Assert.False(many.AddWindow(6, new(0, 0, 1, 1)));
        Assert.True(many.Unknown);
    }

    [Fact]
    public void WidgetOrderAllowsOnlyTheHostsOwnWidgetsBetweenTheWidgetAndTheDesktop()
    {
        // With widget 9 and host 5, an entry ahead of 9 passes when its second value is 5 and its
        // flag is true. A different second value, a false flag or a list without 9 fails.
        Assert.True(LegacyWidgetHostPolicy.Ordered([new(3, 5, true), new(9, 1, false)], 9, 5));
        Assert.False(LegacyWidgetHostPolicy.Ordered([new(3, 6, true), new(9, 1, false)], 9, 5));
        Assert.False(LegacyWidgetHostPolicy.Ordered([new(3, 5, false), new(9, 1, false)], 9, 5));
        Assert.False(LegacyWidgetHostPolicy.Ordered([new(3, 5, true)], 9, 5));
        // Anchor keeps 4 when its flag is false and gives 1 when it is true. Of the three Enabled
        // cases, only true, false, false passes.
        Assert.Equal(4, LegacyWidgetHostPolicy.Anchor(4, false));
        Assert.Equal(1, LegacyWidgetHostPolicy.Anchor(4, true));
        Assert.False(LegacyWidgetHostPolicy.Enabled(true, false, true));
        Assert.False(LegacyWidgetHostPolicy.Enabled(true, true, false));
        Assert.True(LegacyWidgetHostPolicy.Enabled(true, false, false));
    }

    [Fact]
    public void DesktopClicksAndShortcutsFollowTheShellClasses()
    {
        // A list view counts as the desktop under WorkerW but not under CabinetWClass, and an Edit
        // under Progman does not count. Contains treats x 10 on a box from 0 to 10 as outside and
        // y 9 as inside.
        Assert.True(DesktopEditClicks.IsDesktop("SysListView32", "WorkerW"));
        Assert.False(DesktopEditClicks.IsDesktop("SysListView32", "CabinetWClass"));
        Assert.False(DesktopEditClicks.IsDesktop("Edit", "Progman"));
        Assert.True(DesktopEditClicks.Contains(0, 0, 10, 10, 0, 9));
        Assert.False(DesktopEditClicks.Contains(0, 0, 10, 10, 10, 5));
        // Key 16 passes with no flags and 65 passes with the third flag. Key 27 needs controlKey,
        // and 46 with modifier 0x20 is refused even with the flag.
        Assert.True(DesktopEditClicks.AllowShortcut(16, 0, false));
        Assert.True(DesktopEditClicks.AllowShortcut(65, 0, true));
        Assert.True(DesktopEditClicks.AllowShortcut(27, 0, false, controlKey: true));
        Assert.False(DesktopEditClicks.AllowShortcut(27, 0, false));
        Assert.False(DesktopEditClicks.AllowShortcut(46, 0x20, true));
    }

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void DragNumbersMustBeFiniteIntegersInRangeAndSizesPositive()
    {
        // -5.5 is accepted where no positive value is required. 0 fails the positive check and
        // 3e10 is out of range. A string or a missing key is also refused.
        var element = Json("""{"x":-5.5,"w":0,"big":3e10,"text":"1"}""");
        Assert.Equal(-5.5, DragSurfaceFrame.Number(element, "x", false));
        Assert.Throws<ArgumentException>(() => DragSurfaceFrame.Number(element, "w", true));
        Assert.Throws<ArgumentException>(() => DragSurfaceFrame.Number(element, "big", false));
        Assert.Throws<ArgumentException>(() => DragSurfaceFrame.Number(element, "text", false));
        Assert.Throws<ArgumentException>(() => DragSurfaceFrame.Number(element, "missing", false));
    }

    [Fact]
    public void DragVisualsAreParsedAndMalformedItemsRefused()
    {
        // A well-formed item maps field by field onto DragVisual. A numeric id, a missing flipped
        // or an object in place of the array throws.
        var visuals = DragSurfaceFrame.Parse(Json("""{"visuals":[{"id":"a","x":1.5,"y":2,"width":3,"height":4,"z":1,"flipped":true}]}"""));
        Assert.Equal([new DragVisual("a", 1.5, 2, 3, 4, 1, true)], visuals);
        Assert.Throws<ArgumentException>(() => DragSurfaceFrame.Parse(Json("""{"visuals":[{"id":1,"x":0,"y":0,"width":1,"height":1,"z":0,"flipped":false}]}""")));
        Assert.Throws<ArgumentException>(() => DragSurfaceFrame.Parse(Json("""{"visuals":[{"id":"a","x":0,"y":0,"width":1,"height":1,"z":0}]}""")));
        Assert.Throws<ArgumentException>(() => DragSurfaceFrame.Parse(Json("""{"visuals":{}}""")));
    }

    [Fact]
    public void DragBoundsCoverWholePixelsClippedToTheViewport()
    {
        // ItemBox floors the left and top and rounds the right and bottom up. x 1.5 to 4.5 becomes
        // 1 to 5, giving width 4. y -2.5 to 1.5 becomes -3 to 2, giving height 5.
        Assert.Equal(new DragBox(1, -3, 4, 5), DragSurfaceFrame.ItemBox(new("a", 1.5, -2.5, 3, 4, 0, false)));
        var viewport = new DragBox(0, 0, 100, 100);
        DragVisual[] visuals = [new("a", -10, 10, 20, 20, 0, false), new("b", 90.5, 50, 20, 20, 1, false)];
        // The union runs from x -10 to 110.5 and y 10 to 70. Clipped to the 100x100 viewport it
        // becomes x 0 to 100, so width 100, and y 10 to 70, so height 60.
        Assert.Equal(new DragBox(0, 10, 100, 60), DragSurfaceFrame.Bounds(viewport, visuals));
        var outside = DragSurfaceFrame.Bounds(viewport, [new("a", 200, 200, 10, 10, 0, false)]);
        // A sprite wholly outside the viewport leaves a box that is empty in at least one
        // direction.
        Assert.True(outside.Width == 0 || outside.Height == 0);
    }
}
