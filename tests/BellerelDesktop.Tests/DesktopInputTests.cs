/*
 * Drives the helper program under Wine with synthetic mouse and keyboard input from xdotool and
 * checks the JSON it reports. Each test starts a WineHost, opens a window, starts the program and
 * talks to it through Send. The edit-click tests poll the program with Click after each burst of
 * input. The wheel test instead reads the opened window's own event log.
 */
using System.Text.Json;

/// <summary>Desktop edit clicks and wheel forwarding, with input from xdotool in Wine's virtual desktop.</summary>
public sealed class DesktopInputTests
{
    /// <summary>
    /// Replays one xdotool command string, then asks for the latest edit-click state; every poll
    /// reuses request id 9. The half-second pause gives the input time to reach the program before
    /// it is asked.
    /// </summary>
    static JsonElement Click(Channel program, string xdotool)
    {
        WineHost.Input(xdotool);
        Thread.Sleep(500);
        return program.Send("""{"id":9,"op":"edit-click"}""");
    }

    [WineFact]
    public void EditClicksReportClicksDragsShiftAndEscape()
    {
        using var host = new WineHost();
        var (hwnd, pid, _) = host.Window("100 100 640 480");
        var program = host.Program();
        // Edit clicks are started only after the window is attached, and start must answer started
        // true before any input is sent.
        program.Send(WineHost.Request(1, "attach", hwnd, pid));
        Assert.True(program.Send(WineHost.Request(2, "edit-click-start", hwnd, pid)).GetProperty("started").GetBoolean());

        // A plain click gives the first sequence number and an ended gesture whose start and end
        // are both (300, 200) with dragged false. The viewport is the whole 1280x800 virtual
        // desktop.
        var reply = Click(program, "mousemove 300 200 click 1");
        Assert.Equal("""{"sequence":1,"x":300,"y":200}""", reply.GetProperty("click").GetRawText());
        var gesture = reply.GetProperty("gesture");
        Assert.Equal("end", gesture.GetProperty("phase").GetString());
        Assert.Equal((300, 200, 300, 200, false), (gesture.GetProperty("startX").GetInt32(), gesture.GetProperty("startY").GetInt32(),
            gesture.GetProperty("x").GetInt32(), gesture.GetProperty("y").GetInt32(), gesture.GetProperty("dragged").GetBoolean()));
        Assert.Equal("""{"left":0,"top":0,"width":1280,"height":800}""", reply.GetProperty("viewport").GetRawText());

        // The press happens here and the release in the next poll, so the drag spans two input
        // bursts; the reply to the press is not checked.
        Click(program, "mousemove 400 400 mousedown 1");
        // Releasing after moving 50 px to the right reports sequence 2, gesture 2, end x 450 and
        // dragged true.
        reply = Click(program, "mousemove 425 400 mousemove 450 400 mouseup 1");
        Assert.Equal(2, reply.GetProperty("click").GetProperty("sequence").GetInt32());
        gesture = reply.GetProperty("gesture");
        Assert.Equal((2, "end", 450, true), (gesture.GetProperty("gestureId").GetInt32(), gesture.GetProperty("phase").GetString(),
            gesture.GetProperty("x").GetInt32(), gesture.GetProperty("dragged").GetBoolean()));

        // Shift held through the click shows up as shift true on the gesture.
        Assert.True(Click(program, "keydown shift mousemove 500 500 click 1 keyup shift").GetProperty("gesture").GetProperty("shift").GetBoolean());

        Click(program, "mousemove 600 300 mousedown 1");
        // Escape pressed while the button is still down cancels the gesture, and the later mouseup
        // still reads cancel.
        gesture = Click(program, "mousemove 650 300 key Escape").GetProperty("gesture");
        Assert.Equal("cancel", gesture.GetProperty("phase").GetString());
        Assert.Equal("cancel", Click(program, "mouseup 1").GetProperty("gesture").GetProperty("phase").GetString());

        // After stop, clicks are no longer recorded: sequence is back to 0 and gesture is null.
        program.Send("""{"id":3,"op":"edit-click-stop"}""");
        reply = Click(program, "mousemove 300 300 click 1");
        Assert.Equal(0, reply.GetProperty("click").GetProperty("sequence").GetInt32());
        Assert.Equal(JsonValueKind.Null, reply.GetProperty("gesture").ValueKind);
    }

    [WineFact]
    public void EditClicksRefuseAWindowThatIsNotTheApps()
    {
        using var host = new WineHost();
        var (hwnd, pid, _) = host.Window("100 100 640 480");
        var program = host.Program();
        // Start is refused when the pid does not own the window (pid + 1) and when the handle is
        // 0, each with its own message.
        Assert.Equal("Desktop edit window is not owned by this application.",
            program.Send(WineHost.Request(1, "edit-click-start", hwnd, pid + 1)).GetProperty("message").GetString());
        Assert.Equal("Invalid desktop edit window.",
            program.Send(WineHost.Request(2, "edit-click-start", "0", pid)).GetProperty("message").GetString());
    }

    [WineFact]
    public void TheWheelOverTheDesktopReachesTheWidgetUntilDetach()
    {
        using var host = new WineHost();
        // The window is borderless and click-through, and it is attached as widgets rather than as
        // wallpaper.
        var (hwnd, pid, log) = host.Window("100 100 640 480 borderless clickthrough");
        var program = host.Program();
        Assert.True(program.Send(WineHost.Request(1, "attach-widgets", hwnd, pid)).GetProperty("attached").GetBoolean());
        // Drain drops the earlier log lines so the next ReadLine sees only the wheel event.
        log.Drain();
        // X buttons 4 and 5 are wheel up and wheel down; the window logs them as delta 120 and
        // -120 at the pointer position.
        WineHost.Input("mousemove 300 200 click 4");
        Assert.Equal("""{"event":"wheel","delta":120,"x":300,"y":200}""", log.ReadLine());
        WineHost.Input("click 5");
        Assert.Equal("""{"event":"wheel","delta":-120,"x":300,"y":200}""", log.ReadLine());

        // After detach, a further wheel click leaves no wheel line in the log.
        program.Send("""{"id":2,"op":"detach"}""");
        WineHost.Input("click 4");
        Assert.DoesNotContain(log.Drain(), line => line.Contains("wheel"));
    }
}
