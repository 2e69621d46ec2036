using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// Keeps a widget layer composed above the desktop icon view: the icons show only through the
/// widget's transparent pixels. A widget that isn't layered becomes a layered child at full
/// opacity, since the shell composes only layered children over the icon view and draws none of
/// the raised desktop's other children.
/// </summary>
internal sealed class DesktopIconComposition : IDisposable
{
    private nint window;
    private bool addedLayered;

    internal void Attach(nint window, nint iconView, nint host, bool raised)
    {
        if (Win32.GetParent(window) != host || Win32.GetParent(iconView) != host)
            throw new InvalidOperationException(
                $"The widget and the {(raised ? "raised " : "")}desktop icon view do not share a host.");
        if (this.window != window) Dispose();
        this.window = window;
        Ensure();
    }

    /// <summary>Reapplies the layered style when the app or the shell reset it.</summary>
    internal void Ensure()
    {
        if (window == 0 || !Win32.IsWindow(window)) return;
        var ex = Win32.GetWindowLongPtr(window, Win32.GWL_EXSTYLE);
        if ((ex & Win32.WS_EX_LAYERED) != 0) return;
        Set(window, ex | Win32.WS_EX_LAYERED);
        if (!Win32.SetLayeredWindowAttributes(window, 0, 255, Win32.LWA_ALPHA))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        addedLayered = true;
    }

    /// <summary>Undoes what Attach added while the window exists; ready for a later Attach.</summary>
    public void Dispose()
    {
        var (current, added) = (window, addedLayered);
        (window, addedLayered) = (0, false);
        if (added && Win32.IsWindow(current))
            Set(current, Win32.GetWindowLongPtr(current, Win32.GWL_EXSTYLE) & ~Win32.WS_EX_LAYERED);
    }

    private static void Set(nint window, long ex)
    {
        Marshal.SetLastPInvokeError(0);
        if (Win32.SetWindowLongPtr(window, Win32.GWL_EXSTYLE, (nint)ex) == 0 && Marshal.GetLastPInvokeError() != 0)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }
}
