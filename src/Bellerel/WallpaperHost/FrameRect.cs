namespace Bellerel.WallpaperHost;

/// <summary>A screen rectangle whose right and bottom edges are exclusive, as in Win32.</summary>
internal readonly record struct FrameRect(int Left, int Top, int Right, int Bottom)
{
    internal int Width => Right - Left;
    internal int Height => Bottom - Top;
    internal bool MatchesDisplay(FrameRect display) => this == display;
}

/// <summary>Window style rules for wallpaper and widget windows.</summary>
internal static class WindowFrame
{
    private const long Caption = 0x00C00000, ThickFrame = 0x00040000, SystemMenu = 0x00080000,
        MinimizeBox = 0x00020000, MaximizeBox = 0x00010000, Popup = 0x80000000, Child = 0x40000000;
    private const long DialogFrame = 0x1, WindowEdge = 0x100, ClientEdge = 0x200, StaticEdge = 0x20000,
        AppWindow = 0x40000, ToolWindow = 0x80, Transparent = 0x20;

    /// <summary>The wallpaper becomes a borderless child of its desktop host.</summary>
    internal static long BorderlessStyle(long style) =>
        style & ~(Caption | ThickFrame | SystemMenu | MinimizeBox | MaximizeBox | Popup) | Child;

    internal static long BorderlessExStyle(long ex) =>
        ex & ~(DialogFrame | WindowEdge | ClientEdge | StaticEdge | AppWindow);

    /// <summary>No taskbar button or Alt+Tab entry; the app's own input bits stay as they are.</summary>
    internal static long WidgetExStyle(long ex) => BorderlessExStyle(ex) | ToolWindow;

    /// <summary>Moves each outer edge by the distance between the measured drawable edge and the display's.</summary>
    internal static FrameRect CorrectOuter(FrameRect outer, FrameRect drawable, FrameRect display) =>
        new(outer.Left + display.Left - drawable.Left, outer.Top + display.Top - drawable.Top,
            outer.Right + display.Right - drawable.Right, outer.Bottom + display.Bottom - drawable.Bottom);

    internal static bool IsFullscreenApplication(FrameRect window, FrameRect monitor, long style, long ex) =>
        window.Left <= monitor.Left && window.Top <= monitor.Top &&
        window.Right >= monitor.Right && window.Bottom >= monitor.Bottom &&
        (style & Caption) != Caption && (ex & (ToolWindow | Transparent)) == 0;
}
