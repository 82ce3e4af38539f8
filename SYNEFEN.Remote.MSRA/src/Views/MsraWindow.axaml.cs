using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Timers;
using Avalonia;

namespace SYNEFEN.Remote.MSRA.Views;

public partial class MsraWindow : Window
{
  private const int SnapThreshold = 40; // px
  private readonly System.Timers.Timer _screenSizeCheckTimer;
  private PixelRect _lastKnownScreenSize;
  private bool _userMoved; // becomes true after first manual drag
  private bool _dragging;
  private int _grabOffsetX, _grabOffsetY; // cursor offset within window at drag start

  public MsraWindow()
  {
    Loaded += OnLoaded;
    LayoutUpdated += OnLayoutUpdated;

    InitializeComponent();

    // Workaround to fix possible issue when starting application on a screen with different scaling in a multiscreen setup.
    // Position the window again slightly later, because window scaling may change shortly after the Loaded event.
    _screenSizeCheckTimer = new System.Timers.Timer(1000);
    _screenSizeCheckTimer.Elapsed += OnScreenSizeCheckTimerElapsed;
    _screenSizeCheckTimer.Start();
    _lastKnownScreenSize = GetPrimaryScreenWorkingArea();
  }

  private PixelRect GetPrimaryScreenWorkingArea()
  {
    return PrimaryScreen().WorkingArea;
  }

  // Falls back to the first screen when none is marked primary, as SharingIndicatorManager does.
  private global::Avalonia.Platform.Screen PrimaryScreen() => Screens.Primary ?? Screens.All[0];

  private PixelSize CurrentWindowPixelSize()
  {
    var scale = PrimaryScreen().Scaling;
    // Width or Height is NaN when unset; the laid-out client size is used instead.
    var width = double.IsNaN(Width) ? ClientSize.Width : Width;
    var height = double.IsNaN(Height) ? ClientSize.Height : Height;
    return PixelSize.FromSize(new Size(width, height), scale);
  }

  private void ToggleButton_Click(object sender, RoutedEventArgs e)
  {
    msraView.IsVisible = !msraView.IsVisible;

    if (msraView.IsVisible)
    {
      toggleButton.Content = "▾";
      ToolTip.SetTip(toggleButton, "Collapse");
      Height = MaxHeight;
    }
    else
    {
      toggleButton.Content = "▴";
      ToolTip.SetTip(toggleButton, "Expand");
      Height = MinHeight;
    }

    // Re-layout to the new size, then re-dock if the user hasn't moved it.
    Dispatcher.UIThread.Post(() =>
    {
      if (_userMoved) SnapToEdges();
      else DockBottomRight();
    }, DispatcherPriority.Background);
  }

  private void Chrome_PointerPressed(object? sender, PointerPressedEventArgs e)
  {
    // Don't start a drag when the click is on the toggle button (or anything else interactive).
    if (IsWithinButton(e.Source))
    {
      return;
    }

    // Only react to the left button.
    if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
    {
      return;
    }

    _dragging = true;
    _userMoved = true;

    // offset of the cursor within the window at grab.
    var cursorInScreen = this.PointToScreen(e.GetPosition(this));
    // Keeping the grab offset lets the window follow the cursor without jumping its top-left
    // corner to the pointer on the first move.
    _grabOffsetX = cursorInScreen.X - Position.X;
    _grabOffsetY = cursorInScreen.Y - Position.Y;

    // Capturing the pointer keeps move and release events arriving at the border even when a fast
    // drag leaves the window, so the drag cannot get stuck with _dragging set.
    e.Pointer.Capture(sender as IInputElement);
  }

  private void Chrome_PointerMoved(object? sender, PointerEventArgs e)
  {
    if (!_dragging)
    {
      return;
    }

    var p = this.PointToScreen(e.GetPosition(this));
    var target = new PixelPoint(p.X - _grabOffsetX, p.Y - _grabOffsetY);
    Position = ClampToWorkingArea(target, GetPrimaryScreenWorkingArea(), CurrentWindowPixelSize());
  }

  private void Chrome_PointerReleased(object? sender, PointerReleasedEventArgs e)
  {
    if (!_dragging)
    {
      return;
    }

    _dragging = false;
    e.Pointer.Capture(null);
    SnapToEdges();
  }

  private static bool IsWithinButton(object? source)
  {
    // Walk up the tree from the event source looking for a Button.
    for (var c = source as Control; c != null; c = c.Parent as Control)
    {
      // Walking up the parents also catches clicks on a button's inner text or template parts.
      if (c is Button) return true;
    }
    return false;
  }

  private void SnapToEdges()
  {
    var wa = GetPrimaryScreenWorkingArea();
    var win = CurrentWindowPixelSize();
    var x = Position.X;
    var y = Position.Y;

    // Each axis snaps to at most one edge, and the near edge is checked first. With a 40 px
    // threshold, a left edge 30 px from the working area's left moves flush to it.
    if (Math.Abs(x - wa.X) <= SnapThreshold) x = wa.X;
    else if (Math.Abs((x + win.Width) - (wa.X + wa.Width)) <= SnapThreshold) x = wa.X + wa.Width - win.Width;

    if (Math.Abs(y - wa.Y) <= SnapThreshold) y = wa.Y;
    else if (Math.Abs((y + win.Height) - (wa.Y + wa.Height)) <= SnapThreshold) y = wa.Y + wa.Height - win.Height;

    Position = ClampToWorkingArea(new PixelPoint(x, y), wa, win);
  }

  private static PixelPoint ClampToWorkingArea(PixelPoint p, PixelRect wa, PixelSize win)
  {
    // Min before Max means a window wider than the working area ends up at the area's left or top
    // edge rather than past it.
    var x = Math.Max(wa.X, Math.Min(p.X, wa.X + wa.Width - win.Width));
    var y = Math.Max(wa.Y, Math.Min(p.Y, wa.Y + wa.Height - win.Height));
    return new PixelPoint(x, y);
  }

  private void DockBottomRight()
  {
    var wa = GetPrimaryScreenWorkingArea();
    var win = CurrentWindowPixelSize();
    Position = new PixelPoint(wa.X + wa.Width - win.Width, wa.Y + wa.Height - win.Height);
  }

  private void OnScreenSizeCheckTimerElapsed(object? sender, ElapsedEventArgs e)
  {
    var currentSize = GetPrimaryScreenWorkingArea();
    if (currentSize != _lastKnownScreenSize)
    {
      _lastKnownScreenSize = currentSize;
      // Elapsed fires on a thread-pool thread, so repositioning is posted to the UI thread.
      Avalonia.Threading.Dispatcher.UIThread.Post(KeepOnScreen);
    }
  }

  private void OnLoaded(object? sender, EventArgs args)
  {
    DockBottomRight();
  }

  private void OnLayoutUpdated(object? sender, EventArgs e)
  {
    // Layout runs often; until the first drag the window is re-docked after every pass so it stays
    // in the corner as its size settles. After a drag the user's position wins.
    if (!_userMoved)
    {
      DockBottomRight();
    }
  }

  private void KeepOnScreen()
  {
    if (_userMoved) SnapToEdges();
    else DockBottomRight();
  }
}
