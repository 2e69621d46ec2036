/*
 * Declares, without holding any state, the native entry points and constants behind a layered
 * overlay that is drawn off screen and pushed to the screen with per-pixel alpha. They cover class
 * registration and a message loop from user32, memory DCs and DIB sections from gdi32, and GDI+
 * flat-API bitmap, transform and drawing calls. Each struct is sequential and mirrors its native
 * counterpart field for field, so reordering or retyping a field breaks every call that takes it.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The user32, gdi32 and GDI+ calls, structs and constants of the drag overlay; the desktop hover
/// window and the wheel thread share its window and message-loop calls.
/// </summary>
internal static class DragSurfaceNative
{
    /// <summary>
    /// Close, Destroy, MouseActivate and HitTest are the standard window-message values;
    /// RequestReady sits in the application-private range that starts at 0x8000.
    /// </summary>
    internal const uint RequestReady = 0x8001, Close = 0x0010, Destroy = 0x0002, MouseActivate = 0x0021,
        HitTest = 0x0084;
    /// <summary>
    /// These are window-procedure results: 3 answers WM_MOUSEACTIVATE without activating the
    /// window, and -1 from a hit test lets the mouse fall through to the window beneath.
    /// </summary>
    internal const nint MouseActivateNoActivate = 3, HitTransparent = -1;
    internal const uint ExToolWindow = 0x80, ExLayered = 0x80000, ExTransparent = 0x20, ExNoActivate = 0x08000000,
        WsPopup = 0x80000000;
    internal const int Hide = 0;
    /// <summary>
    /// Shows a window and applies the z-order argument of SetWindowPos while keeping its size and
    /// position and leaving activation alone.
    /// </summary>
    internal const uint ShowFlags = Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW;
    /// <summary>ULW_ALPHA.</summary>
    internal const uint Alpha = 2;
    /// <summary>
    /// Premultiplied ARGB is the pixel form UpdateLayeredWindow expects with ULW_ALPHA.
    /// </summary>
    internal const int PixelFormat32bppPARGB = 0xE200B, UnitPixel = 2, PixelOffsetHalf = 4;

    /// <summary>
    /// Native code keeps only a function pointer to a delegate of this type, so its owner must keep
    /// the delegate alive, as DesktopHover does with a field and GC.KeepAlive.
    /// </summary>
    internal delegate nint WindowProc(nint window, uint message, nuint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Startup
    {
        public uint Version; public nint DebugEventCallback; public int SuppressBackgroundThread, SuppressExternalCodecs;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WindowClass
    {
        /// <summary>
        /// Mirrors WNDCLASSEXW: Size must hold Marshal.SizeOf of this struct, and the Unicode char
        /// set marshals Menu and Name as wide strings, with a null Menu meaning no menu.
        /// </summary>
        public uint Size, Style; public nint Proc; public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background; public string? Menu, Name; public nint SmallIcon;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Message
    {
        public nint Window; public uint Id; public nuint WParam; public nint LParam;
        public uint Time; public Point Point; public uint Private;
    }
    [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] internal struct Size { public int Width, Height; }
    [StructLayout(LayoutKind.Sequential)] internal struct Blend { public byte Op, Flags, Alpha, Format; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct BitmapInfo
    {
        /// <summary>
        /// A BITMAPINFOHEADER followed by one color entry; a negative Height asks CreateDIBSection
        /// for a top-down bitmap.
        /// </summary>
        public uint Size; public int Width, Height; public ushort Planes, Bits;
        public uint Compression, ImageSize; public int XPixelsPerMeter, YPixelsPerMeter;
        public uint ColorsUsed, ColorsImportant, Colors;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern ushort RegisterClassExW(ref WindowClass windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateWindowExW(uint ex, string cls, string name, uint style, int x, int y, int width,
        int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool PostMessageW(nint hwnd, uint message, nuint wParam, nint lParam);
    /// <summary>
    /// Returns 0 for WM_QUIT and -1 on error, which is why the loops run only while the result is
    /// above zero.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetMessageW(out Message message, nint hwnd, uint min, uint max);
    /// <summary>
    /// With remove set to 0 nothing is taken off the queue; DesktopWheel calls it only so that the
    /// thread's queue exists.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool PeekMessageW(out Message message, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern nint DispatchMessageW(ref Message message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern nint DefWindowProcW(nint hwnd, uint message, nuint wParam, nint lParam);
    [DllImport("user32.dll")] internal static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] internal static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UpdateLayeredWindow(nint hwnd, nint screen, ref Point position, ref Size size, nint source,
        ref Point sourcePoint, uint key, ref Blend blend, uint flags);
    [DllImport("gdi32.dll", SetLastError = true)] internal static extern nint CreateCompatibleDC(nint dc);
    /// <summary>
    /// bits receives the DIB's pixel memory, which lives until the bitmap is deleted with
    /// DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern nint CreateDIBSection(nint dc, ref BitmapInfo info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll", SetLastError = true)] internal static extern nint SelectObject(nint dc, nint value);
    [DllImport("gdi32.dll")] internal static extern bool DeleteObject(nint value);
    [DllImport("gdi32.dll")] internal static extern bool DeleteDC(nint dc);
    /// <summary>
    /// Every Gdip call returns a status with 0 for success, and GdiplusShutdown needs the token
    /// that startup returned.
    /// </summary>
    [DllImport("gdiplus.dll")] internal static extern int GdiplusStartup(out nuint token, ref Startup input, nint output);
    [DllImport("gdiplus.dll")] internal static extern void GdiplusShutdown(nuint token);
    [DllImport("gdiplus.dll")] internal static extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, nint scan0, out nint bitmap);
    [DllImport("gdiplus.dll")] internal static extern int GdipGetImageGraphicsContext(nint image, out nint graphics);
    [DllImport("gdiplus.dll")] internal static extern int GdipDeleteGraphics(nint graphics);
    [DllImport("gdiplus.dll")] internal static extern int GdipDisposeImage(nint image);
    [DllImport("gdiplus.dll")] internal static extern int GdipGraphicsClear(nint graphics, uint color);
    [DllImport("gdiplus.dll")] internal static extern int GdipSetPixelOffsetMode(nint graphics, int mode);
    [DllImport("gdiplus.dll")] internal static extern int GdipSetInterpolationMode(nint graphics, int mode);
    [DllImport("gdiplus.dll")]
    internal static extern int GdipCreateMatrix2(float m11, float m12, float m21, float m22, float dx, float dy, out nint matrix);
    [DllImport("gdiplus.dll")] internal static extern int GdipSetWorldTransform(nint graphics, nint matrix);
    [DllImport("gdiplus.dll")] internal static extern int GdipResetWorldTransform(nint graphics);
    [DllImport("gdiplus.dll")] internal static extern int GdipDeleteMatrix(nint matrix);
    [DllImport("gdiplus.dll")]
    internal static extern int GdipDrawImageRectRectI(nint graphics, nint image, int x, int y, int width, int height,
        int sourceX, int sourceY, int sourceWidth, int sourceHeight, int unit, nint attributes, nint callback, nint data);
    [DllImport("gdiplus.dll")] internal static extern int GdipFlush(nint graphics, int intention);
}
