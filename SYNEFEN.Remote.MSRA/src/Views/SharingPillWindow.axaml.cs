using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using log4net;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.MSRA.Views;

/// <summary>
/// “Your screen is being shared” pill.
/// </summary>
public partial class SharingPillWindow : Window
{
    /// <summary>
    /// Same logger name as the frame window, so both indicator windows log together.
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger("SharingIndicator");

    private Border _pill;
    private TextBlock _pillText;
    private bool _exStyleApplied;

    private bool _dragging;
    /// <summary>
    /// Distance in physical pixels from the window's top-left corner to the grab point, kept fixed
    /// while dragging so the pill does not jump under the cursor.
    /// </summary>
    private int _grabOffsetX, _grabOffsetY;

    /// <summary>
    /// True once the user has dragged the pill away from where it was docked.
    /// </summary>
    public bool UserMoved { get; private set; }

    public SharingPillWindow()
    {
        InitializeComponent();
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        _pill = this.FindControl<Border>("pill");
        _pillText = this.FindControl<TextBlock>("pillText");
        Opened += OnOpened;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnOpened(object sender, EventArgs e)
    {
        ApplyNoActivate();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void ApplyNoActivate()
    {
        // Applied once; the flag is set only on success, so a missing handle retries on the next
        // Opened.
        if (_exStyleApplied || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            const int GWL_EXSTYLE = -20;
            const long WS_EX_TOOLWINDOW = 0x80;
            const long WS_EX_NOACTIVATE = 0x8000000;
            const int SW_SHOWNOACTIVATE = 4;

            IntPtr hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            long ex = User32.GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            // Unlike the frame, WS_EX_TRANSPARENT is left out on purpose: the pill has to receive
            // pointer input to be dragged. NOACTIVATE still keeps a press from stealing focus.
            ex |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            User32.SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(ex));

            User32.ShowWindow(hwnd, SW_SHOWNOACTIVATE);
            _exStyleApplied = true;
        }
        catch (Exception ex)
        {
            log.Warn("Could not apply the pill window styles", ex);
        }
    }

    /// <summary>
    /// Changes the pill's fill colour.
    /// </summary>
    public void SetAccent(IBrush brush)
    {
        if (_pill != null)
        {
            _pill.Background = brush;
        }
    }

    /// <summary>
    /// Replaces the pill's text.
    /// </summary>
    public void SetText(string text)
    {
        if (_pillText != null)
        {
            _pillText.Text = text;
        }
    }

    /// <summary>Positions the pill top-centre of <paramref name="screen"/>, 10 device-independent px from the top.</summary>
    public void DockTopCenter(Avalonia.Platform.Screen screen)
    {
        // screen coordinates are physical pixels of one monitor; convert the window size
        // back from the DIP sizing the XAML uses, via that monitor's scale factor.
        var bounds = screen.Bounds;
        // A non-positive scale would give a zero or negative size, so it falls back to 1.
        double scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
        // Width is NaN when the window sizes to content, so the measured client size is used.
        // Example: 300 DIP at 1.5 scaling gives 450 px.
        int widthPx = (int)Math.Round((double.IsNaN(Width) ? ClientSize.Width : Width) * scale);
        // Centred on the monitor's bounds, not the primary screen; Math.Max keeps a pill wider
        // than the monitor pinned to its left edge. At scale 1.5 the top gap is 15 px.
        Position = new PixelPoint(
            bounds.X + Math.Max(0, (bounds.Width - widthPx) / 2),
            bounds.Y + (int)Math.Round(10 * scale));
    }

    /// <summary>Presses start a drag - the pill is the only part of this window that takes input.</summary>
    private void Pill_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a drag; right and middle presses are ignored.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _dragging = true;
        // Set as soon as a press starts, even if the pill is never moved, so later docking code
        // can leave it where the user put it.
        UserMoved = true;
        var click = this.PointToScreen(e.GetPosition(this));
        _grabOffsetX = click.X - Position.X;
        _grabOffsetY = click.Y - Position.Y;
        // Capturing the pointer keeps move and release events coming when the cursor leaves the
        // small pill during a fast drag.
        e.Pointer.Capture(sender as IInputElement);
    }

    private void Pill_PointerMoved(object sender, PointerEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        var p = this.PointToScreen(e.GetPosition(this));
        Position = new PixelPoint(p.X - _grabOffsetX, p.Y - _grabOffsetY);
    }

    private void Pill_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        _dragging = false;
        // Releasing capture lets other elements get pointer events again.
        e.Pointer.Capture(null);
    }
}
