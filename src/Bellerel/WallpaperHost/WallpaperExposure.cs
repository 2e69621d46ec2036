/*
 * Decides whether a monitor's wallpaper still shows by adding up how much of the monitor rectangle
 * other processes' windows cover, one window at a time. Each window's bounds are clipped to the
 * monitor and stored, and the covered area is recomputed as their union so overlaps are not
 * counted twice. The wallpaper counts as visible while the covered area stays below 90% of the
 * monitor. After the desktop is reached, any later windows are ignored.
 */
namespace Bellerel.WallpaperHost;

internal sealed class WallpaperExposure(FrameRect monitor, uint ownerPid)
{
    /// <summary>
    /// Width and height are clamped at zero and multiplied as long; for 1920x1080 the area is
    /// 2,073,600, so Visible needs covered below 1,866,240.
    /// </summary>
    private readonly long area = Math.Max(0, (long)monitor.Right - monitor.Left)
        * Math.Max(0, (long)monitor.Bottom - monitor.Top);
    private long covered;
    private readonly List<FrameRect> coverings = [];
    private int localWindows;
    private bool unknown;
    /// <summary>
    /// Once set, unknown is never cleared, so Visible stays false for the rest of the count.
    /// </summary>
    internal bool Unknown => unknown;
    internal bool ReachedDesktop { get; private set; }
    /// <summary>
    /// Returns false, matching AddWindow's false result once no further windows should be added.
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
    internal bool Visible => !unknown && area > 0 && covered < area * 0.9;
    internal bool AddWindow(uint pid, FrameRect bounds)
    {
        if (ReachedDesktop) return false;
        // The owner's own windows never count as cover.
        if (pid == ownerPid) return Visible;
        var width = Math.Max(0, (long)Math.Min(monitor.Right, bounds.Right) -
                              Math.Max(monitor.Left, bounds.Left));
        var height = Math.Max(0, (long)Math.Min(monitor.Bottom, bounds.Bottom) -
                               Math.Max(monitor.Top, bounds.Top));
        if (width == 0 || height == 0) return Visible;
        // Only windows that actually overlap the monitor are counted; the 129th one marks coverage
        // unknown instead of adding to it.
        if (++localWindows > 128) { unknown = true; return false; }
        // Overlaps between windows are counted once.
        coverings.Add(new(Math.Max(monitor.Left, bounds.Left), Math.Max(monitor.Top, bounds.Top),
            Math.Min(monitor.Right, bounds.Right), Math.Min(monitor.Bottom, bounds.Bottom)));
        // The whole list is recomputed on every add, so each result reflects all overlaps seen so
        // far.
        covered = UnionArea(coverings);
        return Visible;
    }
    /// <summary>
    /// The area the rectangles cover together: each column between two vertical edges adds the
    /// merged heights of the rectangles spanning it. Empty or inverted rectangles add nothing.
    /// </summary>
    internal static long UnionArea(IReadOnlyList<FrameRect> rectangles)
    {
        long total = 0;
        var edges = rectangles.SelectMany(r => new[] { r.Left, r.Right }).Distinct().Order().ToList();
        // Example: (0,0,10,10) and (5,5,15,15) give edges 0,5,10,15; the columns add 50, then
        // 50+25, then 50, for a total of 175.
        for (int i = 0; i + 1 < edges.Count; i++)
        {
            // Rectangles are taken in order of Top, and reached holds the lowest Bottom so far, so
            // a band already covered in this column is not added again.
            long reached = long.MinValue;
            foreach (var r in rectangles.Where(r => r.Left <= edges[i] && edges[i + 1] <= r.Right).OrderBy(r => r.Top))
            {
                total += ((long)edges[i + 1] - edges[i]) * Math.Max(0, r.Bottom - Math.Max(r.Top, reached));
                reached = Math.Max(reached, r.Bottom);
            }
        }
        return total;
    }
}
