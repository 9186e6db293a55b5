using System.Windows;

namespace Ixsavik.Shared;

/// <summary>
/// Represents the on-screen position and size of a window.
/// </summary>
public sealed class WindowPosition
{
    /// <summary>
    /// The left position of the window. Can be negative when the window is positioned on a monitor to the left of the primary monitor.
    /// </summary>
    public int Left { get; set; }

    /// <summary>
    /// The top position of the window. Can be negative when the window is positioned on a monitor above the primary monitor.
    /// </summary>
    public int Top { get; set; }

    /// <summary>
    /// The width of the window, or <see langword="null"/> if it isn't resizable.
    /// </summary>
    public int? Width { get; set; }

    /// <summary>
    /// The height of the window, or <see langword="null"/> if it isn't resizable.
    /// </summary>
    public int? Height { get; set; }

    /// <summary>
    /// Gets the position of a window.
    /// </summary>
    /// <remarks>
    /// You can apply this position to another window with <see cref="ApplyTo"/>.
    /// </remarks>
    /// <returns>
    /// The window's position, or <see langword="null"/> if the <paramref name="window"/> isn't in normal state.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="window"/> is <see langword="null"/>.</exception>
    public static WindowPosition? Of(Window window)
    {
        // Maximized or minimized windows report their restore bounds poorly, so only a normal
        // window yields a position.
        if (window.WindowState != WindowState.Normal)
        {
            return null;
        }

        // Width and Height are stored only for resizable windows, because a fixed-size window gets
        // its size from its content.
        var resizable = IsResizable(window);
        return new WindowPosition
        {
            Left = (int)window.Left,
            Top = (int)window.Top,
            Width = resizable ? (int)window.Width : null,
            Height = resizable ? (int)window.Height : null,
        };
    }

    /// <summary>
    /// Applies the position to another window.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="window"/> is <see langword="null"/>.</exception>
    public void ApplyTo(Window window)
    {
        if (IsResizable(window))
        {
            // A null, zero or negative saved size leaves the window's current size untouched.
            if (Width is > 0)
            {
                // Clamped to MinWidth so a saved size smaller than the current minimum can't
                // shrink the window below it.
                window.Width = Math.Max(Width.Value, window.MinWidth);
            }

            if (Height is > 0)
            {
                window.Height = Math.Max(Height.Value, window.MinHeight);
            }
        }

        // Check that the window is on screen
        if (!ScreenUtilities.IsOnScreen(Left, Top, window.Width))
        {
            // A position that would land off screen is ignored, leaving the window at its default
            // startup location.
            return;
        }

        // Manual is required, or WPF overrides Left and Top with its own startup placement.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = Left;
        window.Top = Top;

        // Detect and correct off-screen position after the window is loaded, to adjust for actual Width and Height
        window.Loaded += FitOnScreen;
    }

    private static void FitOnScreen(object sender, RoutedEventArgs e)
    {
        var window = (Window)sender;
        // Unsubscribed at once so the correction runs only on the first load.
        window.Loaded -= FitOnScreen;
        if (window.WindowState != WindowState.Normal)
        {
            return;
        }

        // ActualWidth and ActualHeight are known only after layout, so the final fit happens here.
        var rect = ScreenUtilities.FitOnScreen(new(window.Left, window.Top, window.ActualWidth, window.ActualHeight));
        window.Left = rect.X;
        window.Top = rect.Y;
    }

    private static bool IsResizable(Window window) => window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
}
