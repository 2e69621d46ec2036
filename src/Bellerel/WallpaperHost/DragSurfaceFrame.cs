/*
 * Turns a drag request's JSON into DragVisual records and works out the whole-pixel area they
 * cover. Parse checks each item's id and flipped fields and reads every number through Number.
 * ItemBox rounds one visual outward to pixels, and Bounds unions those boxes and clips the union
 * to the viewport. Any malformed field throws ArgumentException, so Parse returns a list only when
 * every item passed.
 */
using System.Text.Json;

namespace Bellerel.WallpaperHost;

/// <summary>A whole-pixel box in virtual-screen coordinates.</summary>
internal readonly record struct DragBox(int X, int Y, int Width, int Height);

/// <summary>One dragged item: its artwork id, position and size in virtual-screen pixels, stacking and mirroring.</summary>
internal sealed record DragVisual(string Id, double X, double Y, double Width, double Height, double Z, bool Flipped);

internal static class DragSurfaceFrame
{
    /// <summary>
    /// Requires a JSON number within the int range, and above zero when positive is set; a missing
    /// property, a string, or a width of 0 throws with the property's name in the message.
    /// </summary>
    internal static double Number(JsonElement element, string name, bool positive)
    {
        if (!element.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.Number)
            throw new ArgumentException($"Invalid drag {name}.");
        double value = property.GetDouble();
        if (!double.IsFinite(value) || value < int.MinValue || value > int.MaxValue || (positive && value <= 0))
            throw new ArgumentException($"Invalid drag {name}.");
        return value;
    }

    /// <summary>The request's visuals: { id, x, y, width, height, z, flipped } each.</summary>
    internal static List<DragVisual> Parse(JsonElement root)
    {
        if (!root.TryGetProperty("visuals", out var items) || items.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("Invalid drag visuals.");
        var visuals = new List<DragVisual>();
        foreach (var item in items.EnumerateArray())
        {
            // Each item must be an object with a string id and a literal true or false for
            // flipped; extra properties are ignored.
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out var id) ||
                id.ValueKind != JsonValueKind.String || !item.TryGetProperty("flipped", out var flipped) ||
                flipped.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new ArgumentException("Invalid drag visual.");
            visuals.Add(new(id.GetString()!, Number(item, "x", false), Number(item, "y", false),
                Number(item, "width", true), Number(item, "height", true), Number(item, "z", false),
                flipped.GetBoolean()));
        }
        return visuals;
    }

    /// <summary>The whole-pixel box that covers the visual.</summary>
    internal static DragBox ItemBox(DragVisual visual)
    {
        // Left and top round down while right and bottom round up, so partly covered pixels count:
        // X 10.4 with Width 5.2 gives left 10, right 16 and width 6.
        int left = (int)Math.Floor(visual.X), top = (int)Math.Floor(visual.Y);
        return new(left, top, (int)Math.Ceiling(visual.X + visual.Width) - left,
            (int)Math.Ceiling(visual.Y + visual.Height) - top);
    }

    /// <summary>The union of the item boxes clipped to the viewport; empty when nothing lies inside it.</summary>
    internal static DragBox Bounds(DragBox viewport, IReadOnlyList<DragVisual> visuals)
    {
        // With no visuals the extremes stay inverted, so after clipping right is at or below left
        // and the result is the empty default box; edges are kept as long so a box's X plus Width
        // can't overflow.
        long left = long.MaxValue, top = long.MaxValue, right = long.MinValue, bottom = long.MinValue;
        foreach (var box in visuals.Select(ItemBox))
        {
            left = Math.Min(left, box.X); top = Math.Min(top, box.Y);
            right = Math.Max(right, (long)box.X + box.Width); bottom = Math.Max(bottom, (long)box.Y + box.Height);
        }
        // Example: viewport 0,0,1920,1080 with boxes -10,5,20,20 and 100,100,50,50 unions to left
        // -10, top 5, right 150, bottom 150, and clips to 0,5,150,145.
        left = Math.Max(left, viewport.X); top = Math.Max(top, viewport.Y);
        right = Math.Min(right, (long)viewport.X + viewport.Width);
        bottom = Math.Min(bottom, (long)viewport.Y + viewport.Height);
        return right <= left || bottom <= top ? default
            : new((int)left, (int)top, (int)(right - left), (int)(bottom - top));
    }
}
