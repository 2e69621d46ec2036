/*
 * Keeps a top-level window hosted as a widget directly above a desktop window of class Progman or
 * WorkerW. Attach makes the desktop the window's owner and tags the window with a property whose
 * value is the desktop handle. Matches then requires the owner, the tag, top-level status and
 * popup, non-topmost styles all at once. EnsureOrder, Position and Show each re-run Matches,
 * insert the window after the Anchor window and confirm the result by walking the z-order
 * downward. Release removes the tag. LegacyWidgetHostPolicy holds the decisions as pure functions
 * of their arguments.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

internal static class LegacyWidgetHost
{
    /// <summary>
    /// The property is the registration tag: its value is the desktop handle, and Matches and
    /// Ordered compare GetProp results against that handle.
    /// </summary>
    private const string Property = "BellerelDesktop.LegacyWidgetHost";
    private const int Owner = -8, GwlStyle = -16, GwlExStyle = -20, ShowNoActivate = 4;
    private const uint NoOwnerZOrder = 0x0200, NoSize = 0x0001, NoMove = 0x0002, NoActivate = 0x0010,
        FrameChanged = 0x0020, ShowWindowFlag = 0x0040, GaRoot = 2, GwHwndNext = 2, GwHwndPrev = 3, GwOwner = 4;
    /// <summary>
    /// ReorderFlags changes only z-order. PositionFlags also moves, resizes and reapplies frame
    /// styles. ShowFlags reorders and makes the window visible. None of them activates the window
    /// or moves its owner in the z-order.
    /// </summary>
    private const uint ReorderFlags = NoSize | NoMove | NoActivate | NoOwnerZOrder,
        PositionFlags = NoActivate | FrameChanged | NoOwnerZOrder, ShowFlags = ReorderFlags | ShowWindowFlag;
    private const long Topmost = 0x0008;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetProp(nint h, string name, nint value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint GetProp(nint h, string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint RemoveProp(nint h, string name);

    internal static void Attach(nint window, nint desktop)
    {
        // Each rejected case throws before the window is touched: a dead desktop, another class, a
        // desktop that is not its own root, or a topmost desktop.
        if (!Win32.IsWindow(desktop) ||
            Win32.Class(desktop) is not ("Progman" or "WorkerW") ||
            Win32.GetAncestor(desktop, GaRoot) != desktop ||
            (Win32.GetWindowLongPtr(desktop, GwlExStyle) & Topmost) != 0)
            throw new InvalidOperationException("Legacy widget desktop is unavailable.");
        // Ownership is set before the tag. If SetProp then fails, the window is owned but
        // untagged, and Matches still returns false for it.
        SetOwner(window, desktop);
        if (!SetProp(window, Property, desktop))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }
    internal static void SetOwner(nint window, nint owner)
    {
        // SetWindowLongPtr returns the previous owner, and that is legitimately 0 for an unowned
        // window. The last error is therefore cleared first, and only a zero return paired with a
        // nonzero error counts as failure.
        Marshal.SetLastPInvokeError(0);
        nint old = Win32.SetWindowLongPtr(window, Owner, owner);
        int error = Marshal.GetLastPInvokeError();
        if (old == 0 && error != 0) throw new Win32Exception(error, "Legacy widget ownership could not be updated.");
    }
    /// <summary>
    /// The checks short-circuit in order: live desktop, the window is its own root, the desktop is
    /// its owner, the tag names this desktop, and the styles pass ValidStyle.
    /// </summary>
    internal static bool Matches(nint window, nint desktop) =>
        Win32.IsWindow(desktop) && Win32.GetAncestor(window, GaRoot) == window &&
        Win32.GetWindow(window, GwOwner) == desktop && GetProp(window, Property) == desktop &&
        LegacyWidgetHostPolicy.ValidStyle(
            Win32.GetWindowLongPtr(window, GwlStyle),
            Win32.GetWindowLongPtr(window, GwlExStyle));

    /// <summary>
    /// Walks downward from the window and examines at most 256 siblings. The window that stops the
    /// walk is kept in the list, so the policy can see why it stopped. Example: widget, then a
    /// tagged same-process widget, then the desktop gives true. Widget, then another application's
    /// window, gives false.
    /// </summary>
    private static bool Ordered(nint window, nint desktop, uint pid)
    {
        List<WidgetSibling> below = [];
        nint current = Win32.GetWindow(window, GwHwndNext);
        for (int i = 0; current != 0 && i < 256; i++, current = Win32.GetWindow(current, GwHwndNext))
        {
            Win32.GetWindowThreadProcessId(current, out uint siblingPid);
            bool registered = GetProp(current, Property) == desktop;
            below.Add(new(current, siblingPid, registered));
            // The walk is bounded and stops at the desktop or at the first window
            // that is not one of this host's registered same-process widgets.
            if (current == desktop || !registered || siblingPid != pid) break;
        }
        return LegacyWidgetHostPolicy.Ordered(below, desktop, pid);
    }
    /// <summary>
    /// Finds the window directly above the desktop, skipping the widget itself. Inserting the
    /// widget after that window lands it just above the desktop. If there is no such window, or it
    /// is topmost, HWND_BOTTOM is used instead.
    /// </summary>
    private static nint Anchor(nint window, nint desktop)
    {
        nint previous = Win32.GetWindow(desktop, GwHwndPrev);
        if (previous == window) previous = Win32.GetWindow(previous, GwHwndPrev);
        return LegacyWidgetHostPolicy.Anchor(previous,
            previous != 0 && (Win32.GetWindowLongPtr(previous, GwlExStyle) & Topmost) != 0);
    }
    internal static bool EnsureOrder(nint window, nint desktop, uint pid)
    {
        // Returns false without changing anything when the window no longer matches or the desktop
        // has become topmost.
        if (!Matches(window, desktop) || (Win32.GetWindowLongPtr(desktop, GwlExStyle) & Topmost) != 0) return false;
        if (LegacyWidgetHostPolicy.RestoreAfterShowDesktop(
            Win32.IsIconic(window), Win32.GetForegroundWindow() == desktop,
            Win32.IsWindowVisible(desktop)))
            Win32.ShowWindow(window, ShowNoActivate);
        // A stack that is already correct is left untouched, so no SetWindowPos call is made.
        if (Ordered(window, desktop, pid)) return true;
        // A successful SetWindowPos is not taken as proof. The downward walk is repeated to
        // confirm that the desktop is now reached.
        return Win32.SetWindowPos(window, Anchor(window, desktop), 0, 0, 0, 0, ReorderFlags)
            && Ordered(window, desktop, pid);
    }
    internal static void Position(nint window, nint desktop, uint pid, FrameRect bounds)
    {
        // The short-circuit skips SetWindowPos when Matches or the topmost check fails. Any
        // failure, including a post-move order check, throws rather than returning false.
        if (!Matches(window, desktop) || (Win32.GetWindowLongPtr(desktop, GwlExStyle) & Topmost) != 0 ||
            !Win32.SetWindowPos(window, Anchor(window, desktop), bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                PositionFlags) ||
            !Ordered(window, desktop, pid))
            throw new InvalidOperationException("Legacy widgets could not be positioned safely behind application windows.");
    }
    internal static void Show(nint window, nint desktop, uint pid)
    {
        if (!Matches(window, desktop) || !Win32.SetWindowPos(window, Anchor(window, desktop), 0, 0, 0, 0, ShowFlags) ||
            !Ordered(window, desktop, pid))
            throw new InvalidOperationException("Legacy widgets could not be revealed safely.");
    }
    internal static bool InOrder(nint window, nint desktop, uint pid) => Matches(window, desktop) && Ordered(window, desktop, pid);
    /// <summary>
    /// Removes the tag only while it still names this desktop. Ownership is left as it is.
    /// </summary>
    internal static void Release(nint window, nint desktop)
    {
        if (Win32.IsWindow(window) && GetProp(window, Property) == desktop) RemoveProp(window, Property);
    }
}

/// <summary>
/// One z-order entry below the widget: its handle, its owning process id, and whether it carries
/// this desktop's tag.
/// </summary>
internal readonly record struct WidgetSibling(nint Handle, uint Pid, bool Registered);

internal static class LegacyWidgetHostPolicy
{
    private const long Child = 0x40000000L, Popup = 0x80000000L, NoActivate = 0x08000000L, Topmost = 0x0008L;

    internal static bool Enabled(bool widgets, bool raisedDesktop, bool windows11) =>
        widgets && !raisedDesktop && !windows11;
    /// <summary>
    /// Because &amp; binds tighter than |, WS_CHILD is cleared from the borderless style before
    /// WS_POPUP is set.
    /// </summary>
    internal static long Style(long style) =>
        WindowFrame.BorderlessStyle(style) & ~Child | Popup;
    /// <summary>
    /// Adds no-activate and strips topmost, which is what ValidStyle then requires of the extended
    /// style.
    /// </summary>
    internal static long ExStyle(long style) =>
        (WindowFrame.WidgetExStyle(style) | NoActivate) & ~Topmost;
    internal static bool ValidStyle(long style, long extended) =>
        (style & Child) == 0 && (style & Popup) != 0 &&
        (extended & Topmost) == 0;
    /// <summary>
    /// A handle value of 1 is HWND_BOTTOM for SetWindowPos.
    /// </summary>
    internal static nint Anchor(nint previous, bool previousTopmost) =>
        previous != 0 && !previousTopmost ? previous : new nint(1); // HWND_BOTTOM

    // Windows temporarily minimizes custom Progman children during
    // ShowDesktop. Restore only that transient stack state, without SW_SHOW or,
    // in particular, SW_RESTORE activation.
    internal static bool RestoreAfterShowDesktop(
        bool minimized, bool desktopForeground, bool desktopVisible) =>
        minimized && desktopForeground && desktopVisible;

    // Allow this same host's small sibling prefix so co-resident widgets
    // remain adjacent above the desktop; the caller enforces those bounds.
    internal static bool Ordered(IReadOnlyList<WidgetSibling> below, nint desktop, uint ownerPid)
    {
        // The first entry equal to the desktop gives true. An earlier untagged or foreign-process
        // entry gives false. A list that never reaches the desktop, including an empty one, also
        // gives false.
        foreach (var sibling in below)
        {
            if (sibling.Handle == desktop) return true;
            if (!sibling.Registered || sibling.Pid != ownerPid) return false;
        }
        return false;
    }
}
