using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using log4net;
using SYNEFEN.Remote.Lib.Chat;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.Ui;
using SYNEFEN.Remote.MSRA.Services;
using SYNEFEN.Remote.MSRA.ViewModels;
using SYNEFEN.Remote.MSRA.Views;

namespace SYNEFEN.Remote.MSRA;

/// <summary>
/// What the MSRA apps share: the Fluent theme, which the views' button styles build on, and the
/// Avalonia dispatcher behind <see cref="UiThread"/>.
/// </summary>
public abstract class MsraAppBase : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        UiThread.Install(action => Dispatcher.UIThread.Post(action), async action => await Dispatcher.UIThread.InvokeAsync(action));
    }
}

/// <summary>
/// Asks the user's consent for a remote session and shows the assistance window and the
/// sharing indicator while it runs.
/// </summary>
public sealed class ConsentApp : MsraAppBase
{
    private readonly IRemoteDesktopService service;
    private readonly AccessLevel accessLevel;

    public ConsentApp(IRemoteDesktopService service, AccessLevel accessLevel)
    {
        this.service = service;
        this.accessLevel = accessLevel;
    }

    /// <summary>
    /// The screen-sharing service of the session. The tree holds only the Remote Assistance one,
    /// which runs on Windows.
    /// </summary>
    public static IRemoteDesktopService CreateService(bool quickSupport, bool useVnc)
    {
        if (useVnc)
        {
            throw new NotSupportedException("Sharing over VNC is not supported: this build holds no VNC desktop service.");
        }
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("MSRAService (Windows Remote Assistance) runs only on Windows.");
        }
        return new MSRAService(quickSupport);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = Open(service, accessLevel, () => desktop.Shutdown());
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The view model prompts through <see cref="ConfirmDialogWindow"/> at once and on every new
    /// connection; the assistance window shows its state.
    /// </summary>
    internal static MsraWindow Open(IRemoteDesktopService service, AccessLevel accessLevel, Action shutdownApp)
    {
        var viewModel = new MsraViewModel(service, accessLevel,
            showConsentPrompt: () => Dispatcher.UIThread.Post(() => new ConfirmDialogWindow(service).Show()),
            shutdownApp: shutdownApp);
        var window = new MsraWindow { DataContext = viewModel };
        if (OperatingSystem.IsWindows())
        {
            _ = new SharingIndicatorManager(service, window);
        }
        return window;
    }
}

/// <summary>
/// The chat window of one session. Where the platform has named events, the MSRA window's
/// "Chat with the supporter" brings it up through <see cref="ChatPipe.ShowEventName"/>.
/// </summary>
public sealed class ChatApp : MsraAppBase
{
    private static readonly ILog log = LogManager.GetLogger("ChatApp");
    private readonly string sessionId;

    public ChatApp(string sessionId)
    {
        this.sessionId = sessionId;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new ChatWindow(new ChatViewModel(sessionId));
            desktop.MainWindow = window;
            if (OperatingSystem.IsWindows())
            {
                ListenForShow(window);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static void ListenForShow(ChatWindow window)
    {
        try
        {
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, ChatPipe.ShowEventName);
            var thread = new Thread(() =>
            {
                while (show.WaitOne())
                {
                    Dispatcher.UIThread.Post(() => { window.Show(); window.Activate(); });
                }
            }) { IsBackground = true, Name = "ChatShow" };
            thread.Start();
        }
        catch (Exception e)
        {
            log.Warn("The chat window cannot be shown on request", e);
        }
    }
}
