/*
 * Starts the Avalonia application. The static constructor routes UiThread calls through the
 * Avalonia dispatcher, Initialize loads the XAML, and desktop start-up keeps the display awake on
 * Windows, allows only one instance through a named mutex, then opens the main window.
 * HandleFatalError reports an error before showing it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SYNEFEN.Remote.Avalonia.Lib.MessageBoxes;
using SYNEFEN.Remote.Lib.Ui;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.QuickSupport.Services;
using SYNEFEN.Remote.QuickSupport.Views;

namespace SYNEFEN.Remote.QuickSupport
{
    public class App : Application
    {
        private DisplayRequest? displayRequest;
        private Mutex? mutex;
        private const string MUTEX_NAME = "SYNEFEN Remote Quicksupport";

        static App()
        {
            // Runs before any App instance exists. The first delegate posts without waiting, and
            // the second can be awaited until the action finishes on the UI thread.
            UiThread.Install(action => Dispatcher.UIThread.Post(action), async action => await Dispatcher.UIThread.InvokeAsync(action));
        }

        public static async Task HandleFatalError(ApiCommunicationService apiService, string quickSupportId, string errorMessage, Exception exception)
        {
            // The report is awaited first, so the message box appears only after the report
            // attempt completes.
            await FatalErrorReporter.ReportAsync(apiService, quickSupportId, errorMessage, exception);
            FatalErrorMessageBox.Show(errorMessage);
        }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Kept in a field, so the request stays referenced while the app runs.
                    displayRequest = new DisplayRequest();
                    displayRequest.RequestActive();
                }

                // Prevent starting this application more than once
                mutex = new Mutex(true, MUTEX_NAME, out bool isFirstInstance);
                // A second instance returns here without setting MainWindow or calling the base
                // method.
                if (!isFirstInstance)
                {
                    FatalErrorMessageBox.Show("SYNEFEN Remote Quicksupport is already running!");
                    return;
                }

                desktop.MainWindow = new MainWindow();
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime)
            {
                throw new NotImplementedException();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
