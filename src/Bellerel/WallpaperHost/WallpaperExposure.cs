namespace Bellerel.WallpaperHost;

/// <summary>
/// Tracks how much of one monitor is covered by other windows, as windows are fed in front-to-back
/// order.
/// </summary>
internal sealed class WallpaperExposure(FrameRect monitor, uint ownerPid)
{
    private readonly long area = Math.Max(0, (long)monitor.Right - monitor.Left)
        * Math.Max(0, (long)monitor.Bottom - monitor.Top);
    private long covered;
    private int localWindows;
    private bool unknown;
    internal bool Unknown => unknown;
    internal bool ReachedDesktop { get; private set; }
    /// <summary>
    /// Returns false so a caller can stop enumerating once the desktop is reached.
    /// </summary>
    internal bool ReachDesktop()
    {
        ReachedDesktop = true;
        return false;
    }
    internal bool Completed(bool enumerationCompleted) =>
        (enumerationCompleted || ReachedDesktop) && Visible;
    internal bool CanResolveCoverage(bool enumerationCompleted) =>
        (enumerationCompleted || ReachedDesktop) && !unknown && area > 0;
    /// <summary>
    /// Visible while covered stays below 90% of the area; e.g. a 1920x1080 monitor is 2,073,600
    /// pixels, and coverage from 1,866,240 up hides it.
    /// </summary>
    internal bool Visible => !unknown && area > 0 && covered < area * 0.9;
    internal bool AddWindow(uint pid, FrameRect bounds)
    {
        if (ReachedDesktop) return false;
        // Windows of the owning process do not count as covering.
        if (pid == ownerPid) return Visible;
        var width = Math.Max(0, (long)Math.Min(monitor.Right, bounds.Right) -
                              Math.Max(monitor.Left, bounds.Left));
        var height = Math.Max(0, (long)Math.Min(monitor.Bottom, bounds.Bottom) -
                               Math.Max(monitor.Top, bounds.Top));
        if (width == 0 || height == 0) return Visible;
        // Past 128 overlapping windows the total becomes unknown and enumeration stops.
        if (++localWindows > 128) { unknown = true; return false; }
        // Overlaps between windows are added twice, so covered can exceed the true covered area.
        covered += width * height;
        return Visible;
    }
}
