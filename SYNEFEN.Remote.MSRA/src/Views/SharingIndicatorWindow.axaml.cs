using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using log4net;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.MSRA.Views;

/// <summary>
/// The always-on-top frame shown around the controlled screen while remote control is active.
/// This code only adds the window styles that keep it from intercepting mouse input -
/// a technician clicking inside the controlled screen has to reach the real UI.
/// </summary>
public partial class SharingIndicatorWindow : Window
{
    /// <summary>
    /// Shares the logger name used by the pill window, so both indicator windows log under one
    /// name.
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger("SharingIndicator");

    private Border _frame;
    private bool _clickThroughApplied;

    public SharingIndicatorWindow()
    {
        InitializeComponent();
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        _frame = this.FindControl<Border>("frame");
        Opened += OnOpened;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnOpened(object sender, EventArgs e)
    {
        ApplyClickThrough();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void ApplyClickThrough()
    {
        // Runs once per window; the flag is set only after the styles were applied, so a failed or
        // handle-less attempt retries on the next Opened.
        if (_clickThroughApplied || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            const int GWL_EXSTYLE = -20;
            const long WS_EX_TRANSPARENT = 0x20;
            const long WS_EX_TOOLWINDOW = 0x80;
            const long WS_EX_LAYERED = 0x80000;
            const long WS_EX_NOACTIVATE = 0x8000000;
            const int SW_SHOWNOACTIVATE = 4;

            // The native handle may not exist yet; without it nothing can be changed, so the
            // method returns and leaves the flag unset.
            IntPtr hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // The existing extended styles are read and OR-ed, not overwritten, so the styles
            // Avalonia set up are kept.
            long ex = User32.GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            // WS_EX_TRANSPARENT together with WS_EX_LAYERED is what lets clicks fall through the
            // frame; TOOLWINDOW keeps it off the taskbar and Alt+Tab, NOACTIVATE stops it taking
            // focus.
            ex |= WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE;
            User32.SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(ex));

            // SW_SHOWNOACTIVATE keeps the focus of whatever the technician is doing.
            User32.ShowWindow(hwnd, SW_SHOWNOACTIVATE);
            _clickThroughApplied = true;
        }
        catch (Exception ex)
        {
            // A failure only costs click-through; the frame still shows, so it is logged as a
            // warning and not rethrown.
            log.Warn("Could not make the sharing indicator click-through", ex);
        }
    }

    /// <summary>
    /// Changes the colour of the frame.
    /// </summary>
    public void SetAccent(IBrush brush)
    {
        if (_frame != null)
        {
            _frame.BorderBrush = brush;
        }
    }
}
