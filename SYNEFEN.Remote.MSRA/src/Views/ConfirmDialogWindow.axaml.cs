/*
 * A dialog that lets the user choose how the remote desktop service proceeds: read-only viewing,
 * full interactive access, or ending the connection. Each button calls the service and then closes
 * the window. The window also closes itself when the service reports a viewing or interactive
 * status.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SYNEFEN.Remote.MSRA.Services;

namespace SYNEFEN.Remote.MSRA.Views
{
    public partial class ConfirmDialogWindow : Window
    {
        private readonly IRemoteDesktopService _remoteService;

        public ConfirmDialogWindow() { }

        public ConfirmDialogWindow(IRemoteDesktopService remoteService)
        {
            _remoteService = remoteService;
            InitializeComponent();

            _remoteService.StatusChanged += OnStatusChanged;
            // Unsubscribing on Closed stops the service from keeping a reference to this window
            // after it closes.
            Closed += (_, _) => _remoteService.StatusChanged -= OnStatusChanged;
        }

        private void OnStatusChanged(object? sender, RemoteDesktopStatus status)
        {
            if (status != RemoteDesktopStatus.viewing && status != RemoteDesktopStatus.interactive)
                return;
            // Closing is posted to the UI dispatcher, and any exception thrown by Close is
            // swallowed.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { Close(); } catch { } });
        }

        public void OnShareScreenClick(object? sender, RoutedEventArgs e)
        {
            _remoteService.MakeReadonly();
            Close();
        }

        public void OnGiveFullAccessClick(object? sender, RoutedEventArgs e)
        {
            _remoteService.MakeInteractive();
            Close();
        }

        public void OnTerminateClick(object? sender, RoutedEventArgs e)
        {
            _remoteService.TerminateConnection();
            Close();
        }
    }
}
