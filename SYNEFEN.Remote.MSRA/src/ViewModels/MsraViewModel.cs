/*
 * Maps the remote desktop service's state onto the main window's bindings and turns button clicks
 * into service calls. Every display property is computed from the service's Status and IsPaused
 * when it is read. OnConnectionStatusChanged raises change notifications for all of them whenever
 * the service reports a new status. The constructor subscribes, opens the service and applies the
 * configured access level at once, and each NewConnection applies it again. OpenChat does not open
 * a window itself; it only signals a named event.
 */
using System.Runtime.InteropServices;
using SYNEFEN.Remote.MSRA.Services;
using System;
using log4net;
using SYNEFEN.Remote.MSRA.Helpers;
using SYNEFEN.Remote.Lib.DataClasses;
using System.Threading;

namespace SYNEFEN.Remote.MSRA.ViewModels;

public class ViewModelBase : SYNEFEN.Remote.Lib.Ui.ObservableBase { }
public class MsraViewModel : ViewModelBase
{
    private static readonly ILog log = LogManager.GetLogger("XraViewModel");
    public readonly IRemoteDesktopService sessionUtility;
    private readonly AccessLevel accessLevel;
    private readonly Action? showConsentPrompt;
    private readonly Action? shutdownApp;

    public RemoteDesktopStatus Status => sessionUtility.Status;

    public string StatusMessage
    {
        get
        {
            // The pause check comes first, so while paused the message ignores Status.
            if (sessionUtility.IsPaused) return "Sharing paused — your screen is\u00A0hidden";
            return EnumHelpers.GetEnumDescription(Status);
        }
    }

    // Amber = View only, red = Control, blue = waiting, grey = paused or no connection
    public string StatusColor
    {
        get
        {
            if (sessionUtility.IsPaused) return "#9CA3AF";
            return Status switch
            {
                RemoteDesktopStatus.interactive => "#D92D20",
                RemoteDesktopStatus.viewing => "#E18400",
                RemoteDesktopStatus.waiting => "#2563EB",
                _ => "#9CA3AF"
            };
        }
    }

    public string ControlButtonText
    {
        get
        {
            // A waiting session offers "Share Screen", and ToggleControl answers it by going
            // read-only.
            if (Status == RemoteDesktopStatus.waiting) return "Share Screen";
            if (Status == RemoteDesktopStatus.interactive) return "Revoke Control";
            return "Give Control";
        }
    }

    /// <summary>
    /// Enabled in every status except noConnection.
    /// </summary>
    public bool ControlButtonEnabled => Status != RemoteDesktopStatus.noConnection;

    public string PauseButtonText => sessionUtility.IsPaused ? "Resume Sharing" : "Pause Sharing";

    /// <summary>
    /// While paused the button stays enabled whatever the status, so the user can always resume.
    /// </summary>
    public bool PauseButtonEnabled =>
        sessionUtility.IsPaused ||
        Status == RemoteDesktopStatus.viewing ||
        Status == RemoteDesktopStatus.interactive;

    public MsraViewModel(IRemoteDesktopService remoteDesktopService, AccessLevel accessLevel, Action? showConsentPrompt = null, Action? shutdownApp = null)
    {
        log.DebugFormat("Constructor called with accessLevel={0}", accessLevel);
        this.accessLevel = accessLevel;
        this.showConsentPrompt = showConsentPrompt;
        this.shutdownApp = shutdownApp;

        sessionUtility = remoteDesktopService;

        log.Debug("Adding event listeners to sessionUtility");
        // Handlers are attached before Open, so any events the service raises once opened reach
        // this view model.
        sessionUtility.StatusChanged += OnConnectionStatusChanged;
        sessionUtility.NewConnection += OnNewConnection;
        sessionUtility.Open();
        // The access level is applied straight away as well as on each later NewConnection.
        ShowConfirmPrompt();

        log.Debug("Constructor finished");
    }

    private void OnNewConnection(object? sender, EventArgs e)
    {
        log.Debug("OnNewConnection called, checking if askUser was specified");
        ShowConfirmPrompt();
    }

    private void ShowConfirmPrompt()
    {
        // Under ask nothing changes until the consent callback acts; if no callback was given,
        // nothing happens.
        if (accessLevel == AccessLevel.ask)
        {
            log.Debug("accessLevel=ask, opening confirmation Dialog");
            showConsentPrompt?.Invoke();
        }
        else if (accessLevel == AccessLevel.readOnly)
        {
            log.Debug("accessLevel=readonly, making session readonly");
            sessionUtility.MakeReadonly();
        }
        else
        {
            log.Debug("accessLevel=fullAccess, making session interactive");
            sessionUtility.MakeInteractive();
        }
    }

    private void OnConnectionStatusChanged(object? sender, RemoteDesktopStatus e)
    {
        log.DebugFormat("Connection status changed to {0} updating UI", e);
        Raise(nameof(Status));
        Raise(nameof(StatusMessage));
        Raise(nameof(StatusColor));
        Raise(nameof(ControlButtonText));
        Raise(nameof(ControlButtonEnabled));
        Raise(nameof(PauseButtonText));
        Raise(nameof(PauseButtonEnabled));
    }

    public void ToggleControl()
    {
        // Both waiting and interactive go read-only, and every other status goes interactive; the
        // button is disabled for noConnection.
        if (Status == RemoteDesktopStatus.waiting)
        {
            sessionUtility.MakeReadonly();
        }
        else if (Status == RemoteDesktopStatus.interactive)
        {
            sessionUtility.MakeReadonly();
        }
        else
        {
            sessionUtility.MakeInteractive();
        }
    }

    public void PauseResume()
    {
        // Nothing is raised here; the bindings refresh when the service next reports
        // StatusChanged.
        if (sessionUtility.IsPaused) sessionUtility.Resume(); else sessionUtility.Pause();
    }

    public void Close()
    {
        log.Info("Close button clicked shutting down application");
        // The service is stopped before the shutdown callback runs, so the stop request is made
        // while the app is still up.
        sessionUtility.Close();
        shutdownApp?.Invoke();
    }

    public void OpenChat()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        try
        {
            // Signal a separate chat process to show its (possibly hidden) window
            if (EventWaitHandle.TryOpenExisting(@"Local\SYNEFENRemoteChatShow", out var show))
            {
                show.Set();
                // Only this handle is released; the event stays alive as long as the chat process
                // holds it.
                show.Dispose();
                log.Info("Signalled chat window to show");
            }
            else
            {
                log.Warn("Chat window is not running (show event not found)");
            }
        }
        catch (Exception e)
        {
            log.Warn("Could not signal chat window to show", e);
        }
    }
}
