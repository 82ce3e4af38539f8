using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.SignalR.Client;
using SYNEFEN.Remote.Lib;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.Ui;
using SYNEFEN.Remote.QuickSupport.Services;
using SYNEFEN.Remote.SignalR.Client;

namespace SYNEFEN.Remote.QuickSupport.ViewModels
{
    /// <summary>
    /// The quick-support window: registers a session with the server, shows its invitation code and
    /// password, and runs the session's agent at the access level picked here, the status line
    /// following its connection.
    /// </summary>
    public class MainViewModel : ObservableBase, IMainViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(MainViewModel));

        public const string ConnectedColor = "#2E9E44";
        public const string ConnectingColor = "#E18400";
        public const string DisconnectedColor = "#D92D20";

        private readonly ApiCommunicationService api;
        private readonly Func<string, Task> copyToClipboard;
        private SignalRClient agent;
        private string quickSupportId = string.Empty;
        private string password = string.Empty;
        private string invitationLink = string.Empty;
        /// <summary>
        /// The level the agent starts with unless the user picks another first.
        /// </summary>
        private AccessLevel selectedAccessLevel = AccessLevel.ask;
        private string connectionStatusColor = DisconnectedColor;
        private string connectionStatusText = "Not connected";

        public MainViewModel(ApiCommunicationService api, Func<string, Task> copyToClipboard)
        {
            this.api = api;
            this.copyToClipboard = copyToClipboard;
        }

        public string QuickSupportId { get => quickSupportId; private set => Set(ref quickSupportId, value); }

        public string Password { get => password; private set => Set(ref password, value); }

        public IEnumerable<AccessLevel> AccessLevels { get; } = Enum.GetValues<AccessLevel>();

        /// <summary>A change while the session runs applies to the supporter's next calls.</summary>
        public AccessLevel SelectedAccessLevel
        {
            get => selectedAccessLevel;
            set
            {
                // The agent is updated only when Set reports a change, and only once an agent
                // exists.
                if (Set(ref selectedAccessLevel, value) && agent != null) agent.Provider.AccessLevel = value;
            }
        }

        public string ConnectionStatusColor { get => connectionStatusColor; private set => Set(ref connectionStatusColor, value); }

        public string ConnectionStatusText { get => connectionStatusText; private set => Set(ref connectionStatusText, value); }

        public async Task Init()
        {
            try
            {
                ShowStatus(HubConnectionState.Connecting);
                QuickSupportSession session = await api.RegisterQuickSupportAsync();
                // The field shown as the id holds the invitation code. The session id goes only to
                // the redaction list and to the agent.
                QuickSupportId = session.InvitationCode;
                Password = session.Password;
                invitationLink = session.InvitationLink;
                // Registered before the agent is created.
                LogRedaction.RegisterSessionId(session.SessionId);

                // The agent takes the level as it stands now; later picks reach it through
                // SelectedAccessLevel.
                agent = new SignalRClient(session.SessionId, api.BaseUrl, SelectedAccessLevel);
                // Subscribed before StartAsync so the first state changes reach the status line.
                agent.StateChanged += ShowStatus;
                await agent.StartAsync();
            }
            catch (Exception e)
            {
                // If registration failed, QuickSupportId is still empty, and the report goes out
                // with an empty id.
                ShowStatus(HubConnectionState.Disconnected);
                await App.HandleFatalError(api, QuickSupportId, "The quick-support session could not be started: " + e.Message, e);
            }
        }

        public void StopSignalRConnection()
        {
            // Taking and clearing the field first makes a second call do nothing, and stops
            // access-level changes from reaching the stopping agent.
            var stopping = agent;
            agent = null;
            if (stopping == null) return;
            stopping.StateChanged -= ShowStatus;
            // Disposal is not awaited; a fault is only logged.
            _ = stopping.DisposeAsync().AsTask().ContinueWith(t => log.Warn("Stopping the agent failed", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            // Set directly, since the handler was removed and the agent's own state changes no
            // longer arrive.
            ShowStatus(HubConnectionState.Disconnected);
        }

        /// <summary>
        /// Reconnecting shows as connecting. Any other state, Disconnected included, shows as not
        /// connected.
        /// </summary>
        private void ShowStatus(HubConnectionState state)
        {
            (ConnectionStatusColor, ConnectionStatusText) = state switch
            {
                HubConnectionState.Connected => (ConnectedColor, "Ready for the supporter to connect"),
                HubConnectionState.Connecting or HubConnectionState.Reconnecting => (ConnectingColor, "Connecting…"),
                _ => (DisconnectedColor, "Not connected"),
            };
        }

        public void HandleCopyQuickSupportId() => Copy(QuickSupportId);

        public void HandleCopyPassword() => Copy(Password);

        public void HandleCopyLink() => Copy(invitationLink);

        private void Copy(string text)
        {
            // Before Init has filled a value, a click copies nothing.
            if (string.IsNullOrEmpty(text)) return;
            _ = copyToClipboard(text);
        }
    }
}
