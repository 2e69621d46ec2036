namespace Bellerel.WallpaperHost;

/// <summary>One window of the desktop scan; Parent is 0 for a top-level window.</summary>
internal sealed record ShellWindow(nint Handle, nint Parent, string ClassName, uint Pid, bool Visible, nint ExStyle);

/// <summary>
/// Where the shell keeps its icon view and the WorkerW that lies behind it, into which a wallpaper
/// is parented.
/// </summary>
internal sealed record DesktopHostLayout(nint IconView, nint Wallpaper, nint Parent, bool Raised)
{
    /// <summary>
    /// windows is the scan in z-order: each top-level window, followed by the children of
    /// Progman/WorkerW windows. Only the shell's own windows are considered.
    /// </summary>
    internal static DesktopHostLayout? Select(nint shell, IReadOnlyList<ShellWindow> windows)
    {
        var progman = windows.FirstOrDefault(w => w.Handle == shell && w.Parent == 0);
        if (progman is null) return null;
        var own = windows.Where(w => w.Pid == progman.Pid).ToList();
        var view = own.FindIndex(w => w.ClassName == "SHELLDLL_DefView");
        if (view < 0) return null;
        var iconView = own[view];
        if (iconView.Parent == shell)
        {
            // Raised desktop: a visible WorkerW child of Progman below the icon view.
            var worker = own.Skip(view + 1).FirstOrDefault(w =>
                w.Parent == shell && w.ClassName == "WorkerW" && w.Visible);
            if (worker is not null) return new(iconView.Handle, worker.Handle, worker.Handle, true);
        }
        var holder = own.FindIndex(w => w.Handle == iconView.Parent && w.Parent == 0 &&
            w.ClassName is "Progman" or "WorkerW");
        if (holder < 0) return null;
        var wallpaper = own.Skip(holder + 1).FirstOrDefault(w => w.Parent == 0 &&
            w.ClassName == "WorkerW" && w.Visible &&
            !own.Any(c => c.Parent == w.Handle && c.ClassName == "SHELLDLL_DefView"));
        return wallpaper is null ? null : new(iconView.Handle, wallpaper.Handle, wallpaper.Handle, false);
    }
}

/// <summary>A window over the monitor; Exposes when parts of the desktop may show through it.</summary>
internal readonly record struct DesktopCoverage(FrameRect Bounds, bool Exposes);

internal static class DesktopExposureGrid
{
    private const int Cells = 8;

    /// <summary>The same process, or another process of the same application image.</summary>
    internal static bool OwnApplication(uint ownerPid, uint pid, string ownerImage, string image) =>
        pid == ownerPid || (ownerImage.Length > 0 && image.Length > 0 &&
            string.Equals(ownerImage, image, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Samples the centres of an 8 by 8 grid over the monitor; visible while hidden samples stay
    /// below 90%, the same rule as WallpaperExposure.
    /// </summary>
    internal static bool Visible(FrameRect monitor, IReadOnlyList<DesktopCoverage> candidates,
        Func<int, int, bool> showsDesktop)
    {
        int hidden = 0;
        for (int row = 0; row < Cells; row++)
            for (int column = 0; column < Cells; column++)
            {
                int x = (int)(monitor.Left + (2L * column + 1) * monitor.Width / (2 * Cells));
                int y = (int)(monitor.Top + (2L * row + 1) * monitor.Height / (2 * Cells));
                var over = candidates.Where(c => c.Bounds.Left <= x && x < c.Bounds.Right &&
                    c.Bounds.Top <= y && y < c.Bounds.Bottom).ToList();
                if (over.Any(c => !c.Exposes) || (over.Count > 0 && !showsDesktop(x, y))) hidden++;
            }
        return hidden < Cells * Cells * 0.9;
    }
}
