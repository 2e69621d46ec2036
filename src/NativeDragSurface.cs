/*
 * Runs a separate process mode that draws dragged artwork in a click-through, non-activating
 * layered popup. A background task reads JSON request lines from standard input into a queue and
 * posts a message to the window. The window procedure drains that queue on the message-loop
 * thread, so all drawing state is only touched there. A "begin" request loads bitmaps and sets a
 * token. Later "frame", "show" and "end" requests act only when their token equals it, and every
 * request gets one JSON reply line carrying its id. End of input posts a close that destroys the
 * window and ends the loop.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;

internal sealed class NativeDragSurface : IDisposable
{
    /// <summary>
    /// Answered with nonzero so the default background erase is skipped; the class also registers
    /// no background brush.
    /// </summary>
    private const uint EraseBackground = 0x0014;
    private const int HighQualityBilinear = 6, HighQualityBicubic = 7;

    /// <summary>
    /// The only state shared between the reader task and the window thread.
    /// </summary>
    private readonly ConcurrentQueue<string> requests = new();
    /// <summary>
    /// Held in a field so the delegate behind the window class's function pointer stays reachable
    /// while the window exists.
    /// </summary>
    private readonly DragSurfaceNative.WindowProc callback;
    /// <summary>
    /// Sprites for the current drag, keyed by artwork id. They are owned here and disposed by
    /// Reset.
    /// </summary>
    private readonly Dictionary<string, (Dib Sprite, bool Smooth)> artwork = [];
    private readonly nuint gdiplus;
    private readonly nint hwnd;
    /// <summary>
    /// Null between drags. It is set only after begin has loaded every bitmap.
    /// </summary>
    private string? token;
    /// <summary>
    /// The viewport comes from begin. The bounds are the screen rectangle of the last drawn frame.
    /// </summary>
    private DragBox viewport, bounds;
    private Dib? canvas;
    /// <summary>
    /// shown means the client asked for display, prepared means a non-empty frame reached the
    /// layered window, and visible means the window was shown since the last hide.
    /// </summary>
    private bool shown, prepared, visible;

    internal static int Run()
    {
        using var surface = new NativeDragSurface();
        _ = Task.Run(() =>
        {
            try
            {
                string? line;
                while ((line = Console.ReadLine()) != null)
                {
                    // A line over 96 Mi characters stops reading. The finally block then posts
                    // Close, which shuts the process down.
                    if (line.Length > 96 * 1024 * 1024) return;
                    surface.requests.Enqueue(line);
                    // One posted message may drain several queued lines, because the window
                    // procedure empties the whole queue.
                    DragSurfaceNative.PostMessageW(surface.hwnd, DragSurfaceNative.RequestReady, 0, 0);
                }
            }
            finally { DragSurfaceNative.PostMessageW(surface.hwnd, DragSurfaceNative.Close, 0, 0); }
        });
        int result;
        // GetMessageW returns 0 after the quit posted on destroy and -1 on error; -1 becomes exit
        // code 1.
        while ((result = DragSurfaceNative.GetMessageW(out var message, 0, 0, 0)) > 0)
            DragSurfaceNative.DispatchMessageW(ref message);
        return result < 0 ? 1 : 0;
    }

    private NativeDragSurface()
    {
        var startup = new DragSurfaceNative.Startup { Version = 1 };
        // GDI+ must be running before any Dib is created; the startup token is released in
        // Dispose.
        Check(DragSurfaceNative.GdiplusStartup(out gdiplus, ref startup, 0));
        callback = WndProc;
        nint module = DragSurfaceNative.GetModuleHandleW(null);
        var windowClass = new DragSurfaceNative.WindowClass
        {
            Size = (uint)Marshal.SizeOf<DragSurfaceNative.WindowClass>(), Instance = module,
            Proc = Marshal.GetFunctionPointerForDelegate(callback), Name = "BellerelArtworkDrag", Background = 0
        };
        if (DragSurfaceNative.RegisterClassExW(ref windowClass) == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Tool window, layered, mouse-transparent and non-activating. The window starts as a 1×1
        // popup at the origin and stays hidden until Show.
        hwnd = DragSurfaceNative.CreateWindowExW(
            DragSurfaceNative.ExToolWindow | DragSurfaceNative.ExLayered |
            DragSurfaceNative.ExTransparent | DragSurfaceNative.ExNoActivate, "BellerelArtworkDrag",
            "", DragSurfaceNative.WsPopup, 0, 0, 1, 1, 0, 0, module, 0);
        if (hwnd == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private nint WndProc(nint window, uint message, nuint wParam, nint lParam)
    {
        if (message == DragSurfaceNative.RequestReady)
        {
            while (requests.TryDequeue(out var line)) Process(line);
            return 0;
        }
        if (message == EraseBackground) return 1;
        if (message == DragSurfaceNative.MouseActivate) return DragSurfaceNative.MouseActivateNoActivate;
        // HTTRANSPARENT lets mouse input fall through to windows underneath.
        if (message == DragSurfaceNative.HitTest) return DragSurfaceNative.HitTransparent;
        // Close destroys the window, and the resulting Destroy message posts the quit that ends
        // Run's loop.
        if (message == DragSurfaceNative.Close) { DragSurfaceNative.DestroyWindow(window); return 0; }
        if (message == DragSurfaceNative.Destroy)
        {
            DragSurfaceNative.PostQuitMessage(0);
            return 0;
        }
        return DragSurfaceNative.DefWindowProcW(window, message, wParam, lParam);
    }

    private void Process(string line)
    {
        // Stays 0 if parsing fails before the id is read, so such errors are answered with id 0.
        int id = 0;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            id = root.GetProperty("id").GetInt32();
            string incoming = root.GetProperty("token").GetString()!;
            // Every operation, begin included, must carry a token that parses as a GUID.
            if (!Guid.TryParse(incoming, out _)) throw new ArgumentException("Invalid drag token.");
            string operation = root.GetProperty("op").GetString()!;
            // Begin is always accepted and replaces any current drag. Other operations with a
            // stale token are acknowledged as ok without effect.
            if (operation == "begin") Begin(incoming, root);
            else if (token == incoming)
            {
                switch (operation)
                {
                    case "frame": Draw(DragSurfaceFrame.Parse(root)); break;
                    // A show that arrives before the first prepared frame is remembered, and Draw
                    // performs it once a frame lands.
                    case "show": shown = true; if (prepared) Show(); break;
                    case "end": Reset(); break;
                    default: throw new ArgumentException("Unsupported drag operation.");
                }
            }
            Console.WriteLine(JsonSerializer.Serialize(new { id, ok = true }));
        }
        catch (Exception x)
        {
            // Any failure discards the whole drag, so the client has to begin again.
            Reset();
            Console.WriteLine(JsonSerializer.Serialize(new { id, ok = false, message = x.Message }));
        }
    }

    private void Begin(string incoming, JsonElement data)
    {
        // Reset runs first and the token is assigned only after every item passes, so a rejected
        // begin leaves no usable drag.
        Reset();
        var view = data.GetProperty("viewport");
        viewport = new((int)DragSurfaceFrame.Number(view, "x", false),
            (int)DragSurfaceFrame.Number(view, "y", false), (int)DragSurfaceFrame.Number(view, "width", true),
            (int)DragSurfaceFrame.Number(view, "height", true));
        long bytes = 0;
        foreach (var item in data.GetProperty("artwork").EnumerateArray())
        {
            string itemId = item.GetProperty("id").GetString() ?? "";
            int width = item.GetProperty("width").GetInt32(), height = item.GetProperty("height").GetInt32();
            // Limits: ids of 1 to 200 characters, unique, at most 256 items, and sides of 1 to
            // 8192 pixels.
            if (itemId.Length is < 1 or > 200 || artwork.ContainsKey(itemId) || artwork.Count >= 256 ||
                width is < 1 or > 8192 || height is < 1 or > 8192) throw new ArgumentException("Invalid drag bitmap.");
            long allocation = (long)width * height * 4;
            bytes += allocation;
            string data64 = item.GetProperty("pixels").GetString() ?? "";
            // Totals over 64 MiB are rejected. The base64 length is bounded before decoding, so
            // oversized text is refused without allocating. Example: 100×50 needs 20000 bytes,
            // allowing at most (20002)/3*4 = 26668 characters.
            if (bytes > 64 * 1024 * 1024 || data64.Length > (allocation + 2) / 3 * 4)
                throw new ArgumentException("Drag bitmap memory limit exceeded.");
            byte[] pixels = Convert.FromBase64String(data64);
            if (pixels.LongLength != allocation)
                throw new ArgumentException("Invalid drag bitmap length.");
            // A sampling value of "auto" marks the sprite as smooth; any other value does not.
            artwork.Add(itemId, (new(width, height, pixels), item.GetProperty("sampling").GetString() == "auto"));
        }
        token = incoming;
        // The begin message also carries the first frame.
        Draw(DragSurfaceFrame.Parse(data));
    }

    private void Draw(List<DragVisual> visuals)
    {
        // Each frame needs as many visuals as loaded bitmaps, and each visual must name a loaded
        // id.
        if (visuals.Count != artwork.Count || visuals.Any(v => !artwork.ContainsKey(v.Id)))
            throw new ArgumentException("Drag membership changed.");
        bounds = DragSurfaceFrame.Bounds(viewport, visuals);
        if (bounds.Width == 0 || bounds.Height == 0)
        {
            // An empty frame hides the window but keeps shown, so the next non-empty frame reveals
            // it again.
            prepared = visible = false;
            DragSurfaceNative.ShowWindow(hwnd, DragSurfaceNative.Hide);
            return;
        }
        // The canvas only grows, in multiples of 64. Example: bounds of 130×70 allocate 192×128,
        // and any later frame that fits reuses it.
        if (canvas == null || canvas.Width < bounds.Width || canvas.Height < bounds.Height)
        {
            canvas?.Dispose();
            // Cleared before reallocating, so a throwing constructor leaves no disposed Dib
            // referenced.
            canvas = null;
            canvas = new Dib((bounds.Width + 63) / 64 * 64, (bounds.Height + 63) / 64 * 64, null);
        }
        nint graphics = canvas.Graphics;
        // Colour 0 is fully transparent, so areas without artwork stay see-through.
        Check(DragSurfaceNative.GdipGraphicsClear(graphics, 0));
        Check(DragSurfaceNative.GdipSetPixelOffsetMode(graphics, DragSurfaceNative.PixelOffsetHalf));
        // UpdateLayeredWindow places the surface in virtual-desktop coordinates,
        // whose origin can be negative.
        var position = new DragSurfaceNative.Point { X = bounds.X, Y = bounds.Y };
        // Ascending Z means later visuals paint over earlier ones.
        foreach (var visual in visuals.OrderBy(v => v.Z))
        {
            var value = artwork[visual.Id];
            DragBox item = DragSurfaceFrame.ItemBox(visual);
            int x = item.X - bounds.X, y = item.Y - bounds.Y;
            // Smooth sprites use high-quality bilinear; the rest use high-quality bicubic.
            Check(DragSurfaceNative.GdipSetInterpolationMode(graphics,
                value.Smooth ? HighQualityBilinear : HighQualityBicubic));
            nint transform = 0;
            try
            {
                if (visual.Flipped)
                {
                    // The matrix maps a point p to 2x + width - p, mirroring the sprite inside its
                    // own box. Example: x = 10 and width = 40 send 10 to 50 and 50 to 10.
                    Check(DragSurfaceNative.GdipCreateMatrix2(-1, 0, 0, 1, 2 * x + item.Width, 0, out transform));
                    Check(DragSurfaceNative.GdipSetWorldTransform(graphics, transform));
                }
                Check(DragSurfaceNative.GdipDrawImageRectRectI(graphics, value.Sprite.Image, x, y, item.Width,
                    item.Height, 0, 0, value.Sprite.Width, value.Sprite.Height, DragSurfaceNative.UnitPixel,
                    0, 0, 0));
            }
            finally
            {
                // Runs even when drawing throws, so the next visual starts untransformed.
                if (transform != 0)
                {
                    DragSurfaceNative.GdipResetWorldTransform(graphics);
                    DragSurfaceNative.GdipDeleteMatrix(transform);
                }
            }
        }
        // A synchronous flush puts GDI+ output into the DIB before GDI reads it through the DC.
        Check(DragSurfaceNative.GdipFlush(graphics, 1));
        // With source (0,0), only the bounds-sized top-left part of the larger canvas is pushed.
        var size = new DragSurfaceNative.Size { Width = bounds.Width, Height = bounds.Height };
        var source = new DragSurfaceNative.Point();
        // Per-pixel alpha with a premultiplied source matches the canvas's PARGB format.
        var blend = new DragSurfaceNative.Blend { Op = 0, Alpha = 255, Format = 1 };
        if (!DragSurfaceNative.UpdateLayeredWindow(hwnd, 0, ref position, ref size, canvas.Dc, ref source,
                0, ref blend, DragSurfaceNative.Alpha))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        prepared = true;
        if (shown) Show();
    }

    private void Show()
    {
        // Repeated show requests and frames cause no further SetWindowPos calls until a hide
        // clears visible.
        if (visible) return;
        // SWP_NOACTIVATE keeps the Windows drag source as the active window.
        if (!DragSurfaceNative.SetWindowPos(hwnd, 0, 0, 0, 0, 0, DragSurfaceNative.ShowFlags))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        visible = true;
    }

    /// <summary>
    /// Shared by end, errors and Dispose. The canvas is released too, so every drag starts with
    /// fresh allocations.
    /// </summary>
    private void Reset()
    {
        DragSurfaceNative.ShowWindow(hwnd, DragSurfaceNative.Hide);
        token = null;
        shown = prepared = visible = false;
        foreach (var value in artwork.Values) value.Sprite.Dispose();
        artwork.Clear();
        canvas?.Dispose();
        canvas = null;
    }

    internal static void Check(int status)
    {
        // A GDI+ status of 0 means Ok; any other status becomes an exception.
        if (status != 0) throw new InvalidOperationException($"Native drag drawing failed ({status}).");
    }
    public void Dispose()
    {
        // Sprites and the canvas are freed before GDI+ shuts down. KeepAlive keeps the callback
        // reachable until after the window is destroyed.
        Reset();
        DragSurfaceNative.DestroyWindow(hwnd);
        DragSurfaceNative.GdiplusShutdown(gdiplus);
        GC.KeepAlive(callback);
    }
    /// <summary>
    /// Pairs a 32-bit DIB section, selected into a memory DC, with a GDI+ bitmap over the same
    /// memory. Sprites use only the bitmap; the canvas also gets a Graphics.
    /// </summary>
    private sealed class Dib : IDisposable
    {
        internal readonly int Width, Height;
        internal readonly nint Dc, Image, Graphics;
        private readonly nint bitmap, previous;
        internal Dib(int width, int height, byte[]? pixels)
        {
            Width = width;
            Height = height;
            var info = new DragSurfaceNative.BitmapInfo
            { Size = 40, Width = width, Height = -height, Planes = 1, Bits = 32 };
            Dc = DragSurfaceNative.CreateCompatibleDC(0);
            nint bits;
            bitmap = DragSurfaceNative.CreateDIBSection(Dc, ref info, 0, out bits, 0, 0);
            if (Dc == 0 || bitmap == 0 || bits == 0)
            {
                if (bitmap != 0) DragSurfaceNative.DeleteObject(bitmap);
                if (Dc != 0) DragSurfaceNative.DeleteDC(Dc);
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            previous = DragSurfaceNative.SelectObject(Dc, bitmap);
            if (previous == 0 || previous == -1)
            {
                DragSurfaceNative.DeleteObject(bitmap);
                DragSurfaceNative.DeleteDC(Dc);
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Sprite bytes are copied as they are and read as 32bpp premultiplied ARGB.
                if (pixels != null) Marshal.Copy(pixels, 0, bits, pixels.Length);
                Check(DragSurfaceNative.GdipCreateBitmapFromScan0(width, height, width * 4,
                    DragSurfaceNative.PixelFormat32bppPARGB, bits, out Image));
                if (pixels == null)
                    Check(DragSurfaceNative.GdipGetImageGraphicsContext(Image, out Graphics));
            }
            catch
            {
                // Dispose tolerates a zero Graphics or Image, so it can clean up after a partial
                // construction.
                Dispose();
                throw;
            }
        }
        public void Dispose()
        {
            // Release runs in reverse order of creation, reselecting the original object before
            // the bitmap and DC are deleted.
            if (Graphics != 0) DragSurfaceNative.GdipDeleteGraphics(Graphics);
            if (Image != 0) DragSurfaceNative.GdipDisposeImage(Image);
            DragSurfaceNative.SelectObject(Dc, previous);
            DragSurfaceNative.DeleteObject(bitmap);
            DragSurfaceNative.DeleteDC(Dc);
        }
    }
}
