using System.Windows;

namespace Ixsavik.Shared;

/// <summary>
/// Places windows on the virtual screen, the rectangle around all monitors, in the same
/// device-independent units as <see cref="Window.Left"/> and <see cref="Window.Top"/>.
/// </summary>
public static class ScreenUtilities
{
    /// <summary>
    /// Whether a window placed at <paramref name="left"/> and <paramref name="top"/> with the
    /// width <paramref name="width"/> shows its top edge on the screen.
    /// </summary>
    /// <param name="left">The left position of the window.</param>
    /// <param name="top">The top position of the window.</param>
    /// <param name="width">The width of the window; NaN (no size yet) counts as the left/top point.</param>
    public static bool IsOnScreen(int left, int top, double width)
    {
        Rect screen = VirtualScreen;
        double right = double.IsNaN(width) ? left : left + width;
        return top >= screen.Top && top < screen.Bottom && left < screen.Right && right >= screen.Left;
    }

    /// <summary>
    /// Moves a rectangle, keeping its size, so that it lies inside the screen. When it is larger
    /// than the screen, its left and top edges are kept on the screen.
    /// </summary>
    /// <param name="rect">The position and size of the window.</param>
    /// <returns>The moved rectangle.</returns>
    public static Rect FitOnScreen(Rect rect)
    {
        Rect screen = VirtualScreen;
        double left = Math.Max(screen.Left, Math.Min(rect.Left, screen.Right - rect.Width));
        double top = Math.Max(screen.Top, Math.Min(rect.Top, screen.Bottom - rect.Height));
        return new Rect(left, top, rect.Width, rect.Height);
    }

    /// <summary>
    /// The rectangle around all monitors.
    /// </summary>
    private static Rect VirtualScreen => new(
        SystemParameters.VirtualScreenLeft,
        SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth,
        SystemParameters.VirtualScreenHeight);
}
