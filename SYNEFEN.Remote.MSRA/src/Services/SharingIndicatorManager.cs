/*
 * Decides whether the host sees a "screen is shared" indicator and keeps that indicator's windows
 * in step with the session. SharingIndicatorState maps a status and pause flag to a yes/no, an
 * accent colour and the pill text. SharingIndicatorManager reaches Apply from three places: the
 * service's StatusChanged, the source window's Opened event and a one-second screen poll. Each
 * Apply reads the service's current Status and IsPaused. Apply either hides everything, or builds
 * or repositions one outline window per monitor, recolours them and shows the pill, docking it
 * top-centre unless the user has moved it. The overlays and the pill are created on first use and
 * then reused.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using log4net;
using SYNEFEN.Remote.MSRA.Views;

namespace SYNEFEN.Remote.MSRA.Services
{
    /// <summary>
    /// Desired indicator state as a pure mapping: accent red/amber while controlling/viewing,
    /// plus a "your screen is being [controlled|shared]" pill; nothing while idle or paused.
    /// Kept free of Avalonia so it can be unit-tested.
    /// </summary>
    public static class SharingIndicatorState
    {
        public const string ViewAccentHex = "#E18400";
        public const string ControlAccentHex = "#D92D20";
        public const string PillShared = "SYNEFEN Remote — your screen is being shared";
        public const string PillControlled = "SYNEFEN Remote — your screen is being controlled";

        /// <summary>
        /// Pause overrides status, so viewing or interactive while paused returns false; waiting
        /// and noConnection always return false.
        /// </summary>
        public static bool IsShared(RemoteDesktopStatus status, bool isPaused) =>
            !isPaused && (status == RemoteDesktopStatus.viewing ||
                          status == RemoteDesktopStatus.interactive);

        public static bool IsControlling(RemoteDesktopStatus status) =>
            status == RemoteDesktopStatus.interactive;

        /// <summary>
        /// Every status other than interactive, including waiting and noConnection, gets the view
        /// accent.
        /// </summary>
        public static string AccentHex(RemoteDesktopStatus status) =>
            IsControlling(status) ? ControlAccentHex : ViewAccentHex;

        public static string PillText(RemoteDesktopStatus status) =>
            IsControlling(status) ? PillControlled : PillShared;
    }

    /// <summary>
    /// Drives the host-visible indicator: a click-through outline around every monitor plus a
    /// small status pill, shown only while the screen is viewed or controlled and hidden while
    /// waiting, ended or paused.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class SharingIndicatorManager
    {
        private static readonly ILog log = LogManager.GetLogger("SharingIndicator");
        /// <summary>
        /// The brushes are built once from the same hex constants as the state mapping, so the
        /// windows and the pure mapping cannot disagree on colour.
        /// </summary>
        private static readonly IBrush ViewBrush = new SolidColorBrush(Color.Parse(SharingIndicatorState.ViewAccentHex));
        private static readonly IBrush ControlBrush = new SolidColorBrush(Color.Parse(SharingIndicatorState.ControlAccentHex));

        private readonly IRemoteDesktopService _service;
        // Window used only as the source of the screen layout
        private readonly Window _screenSource;
        /// <summary>
        /// Stays null until EnsureOverlays first succeeds, which is why Apply null-checks it before
        /// use.
        /// </summary>
        private SharingPillWindow? _pillWindow;
        private readonly DispatcherTimer _screenPoll;
        /// <summary>
        /// One overlay per screen, in the same order as Screens.All at the time they were built;
        /// EnsureOverlays relies on that order when it repositions by index.
        /// </summary>
        private readonly List<SharingIndicatorWindow> _overlays = new();
        /// <summary>
        /// Starting at -1 makes the first EnsureOverlays call build the overlays, because no real
        /// screen count can match it.
        /// </summary>
        private int _builtScreenCount = -1;
        /// <summary>
        /// The last layout signature that triggered an Apply; the poll compares against it and then
        /// overwrites it.
        /// </summary>
        private string _screenSignature = "";

        public SharingIndicatorManager(IRemoteDesktopService service, Window screenSource)
        {
            _service = service;
            _screenSource = screenSource;
            _service.StatusChanged += OnStatusChanged;

            // Re-runs Apply once the source window has opened, in case its screen list could not
            // be read yet; the PostApply below covers the window being open already.
            _screenSource.Opened += (_, _) => PostApply();
            PostApply();

            // Poll every second; the indicator is only reapplied when the screen layout
            // signature changes. A status change still applies at once.
            _screenPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _screenPoll.Tick += OnScreenPoll;
            _screenPoll.Start();
        }

        private void OnScreenPoll(object? sender, EventArgs e)
        {
            var signature = ScreenSignature();
            // Only a change in screen count, bounds or primary flag triggers Apply, so an idle
            // tick does no window work.
            if (signature != _screenSignature)
            {
                _screenSignature = signature;
                Apply(_service.Status, _service.IsPaused);
            }
        }

        private string ScreenSignature()
        {
            var screens = _screenSource.Screens?.All;
            if (screens is null)
            {
                return "";
            }

            var sb = new System.Text.StringBuilder();
            foreach (var screen in screens)
            {
                // Each screen adds its bounds, a star when it is primary, and a separator, so
                // moving the primary role to another monitor changes the string even when every
                // bound stays the same.
                sb.Append(screen.Bounds).Append(screen.IsPrimary ? "*" : "").Append('|');
            }

            return sb.ToString();
        }

        private void OnStatusChanged(object? sender, RemoteDesktopStatus status) => PostApply();

        /// <summary>
        /// StatusChanged can be raised off the UI thread, for example from a file watcher; posting
        /// moves the window work onto it. Status and IsPaused are read when the post runs, so
        /// several quick changes all apply the latest state.
        /// </summary>
        private void PostApply() =>
            Dispatcher.UIThread.Post(() => Apply(_service.Status, _service.IsPaused), DispatcherPriority.Default);

        private void Apply(RemoteDesktopStatus status, bool isPaused)
        {
            try
            {
                if (!SharingIndicatorState.IsShared(status, isPaused))
                {
                    // The windows are only hidden, not closed, so the next shared state reuses
                    // them.
                    HideAll();
                    return;
                }

                // Without any screen there is nowhere to place an outline, so nothing is shown.
                if (!EnsureOverlays())
                {
                    return;
                }

                var accent = SharingIndicatorState.IsControlling(status) ? ControlBrush : ViewBrush;
                var text = SharingIndicatorState.PillText(status);

                foreach (var overlay in _overlays)
                {
                    overlay.SetAccent(accent);
                    overlay.Show();
                }

                if (_pillWindow is not null)
                {
                    _pillWindow.SetAccent(accent);
                    _pillWindow.SetText(text);
                    _pillWindow.Show();

                    // Once the user has dragged the pill, later status changes leave it where they
                    // put it.
                    if (!_pillWindow.UserMoved)
                    {
                        // Dock once the pending layout work has run.
                        var primary = PrimaryScreen();
                        if (primary is not null)
                        {
                            // Background priority runs after the Show layout pass. The UserMoved
                            // check is repeated because the user may drag the pill before this
                            // post runs.
                            Dispatcher.UIThread.Post(() =>
                            {
                                if (_pillWindow is not null && !_pillWindow.UserMoved)
                                {
                                    _pillWindow.DockTopCenter(primary);
                                }
                            }, DispatcherPriority.Background);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any window failure is logged as a warning so that status handling goes on.
                log.Warn("Could not update the sharing indicator", e);
            }
        }

        /// <summary>Returns the primary screen, or the first one if none is marked primary.</summary>
        private Avalonia.Platform.Screen? PrimaryScreen()
        {
            var screens = _screenSource.Screens?.All;
            if (screens is null || screens.Count == 0)
            {
                return null;
            }

            foreach (var s in screens)
            {
                if (s.IsPrimary)
                {
                    return s;
                }
            }

            // No screen is flagged primary, so the first one is used.
            return screens[0];
        }

        /// <summary>Keeps one click-through outline per physical monitor, in step with the
        /// monitor layout so adding/removing a screen mid-session is handled.</summary>
        private bool EnsureOverlays()
        {
            var screens = _screenSource.Screens?.All;
            if (screens is null || screens.Count == 0)
            {
                return false;
            }

            _pillWindow ??= new SharingPillWindow();

            // When the count is unchanged the existing windows are only repositioned, which still
            // follows a resolution change. Any count change, for example two screens becoming
            // three, closes all of them and builds a fresh set.
            if (_builtScreenCount == screens.Count && _overlays.Count == screens.Count)
            {
                for (var i = 0; i < screens.Count; i++)
                {
                    PositionOverlay(_overlays[i], screens[i]);
                }

                return true;
            }

            foreach (var overlay in _overlays)
            {
                // Close errors are ignored so that one broken window cannot stop the rebuild.
                try { overlay.Close(); } catch { }
            }

            _overlays.Clear();
            foreach (var screen in screens)
            {
                var overlay = new SharingIndicatorWindow();
                PositionOverlay(overlay, screen);
                _overlays.Add(overlay);
            }

            _builtScreenCount = screens.Count;
            return true;
        }

        /// <summary>Positions the overlay covering exactly one monitor, in DIPs.</summary>
        private static void PositionOverlay(SharingIndicatorWindow overlay, Avalonia.Platform.Screen screen)
        {
            var b = screen.Bounds;
            // A scaling of zero or less is treated as 1 to avoid dividing by it. For example,
            // 3840×2160 pixel bounds at scaling 2.0 give a 1920×1080 DIP window, while the
            // position is taken straight from the pixel bounds.
            var scaling = screen.Scaling <= 0 ? 1.0 : screen.Scaling;
            overlay.Position = b.Position;
            overlay.Width = b.Width / scaling;
            overlay.Height = b.Height / scaling;
        }

        private void HideAll()
        {
            foreach (var overlay in _overlays)
            {
                // Hide errors are ignored so that every remaining window still gets hidden.
                try { overlay.Hide(); } catch { }
            }

            try { _pillWindow?.Hide(); } catch { }
        }
    }
}
