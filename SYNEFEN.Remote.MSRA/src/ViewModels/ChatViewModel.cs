/*
 * Holds one session's chat list and exchanges messages through a pipe client keyed by the session
 * id. Pipe events for incoming messages and connection changes are posted to the UI thread before
 * they touch Messages or Connected. Text is added to the list before it is sent. Attachments are
 * size-checked, shown as a transfer in progress, uploaded through SpacesService, and sent over the
 * pipe only after the upload returns a key. The attach and export commands do no work here; they
 * raise events for the view, and the export events carry a transcript built as plain text or HTML.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows.Input;
using log4net;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.FileSharing;
using SYNEFEN.Remote.Lib.Ui;
using SYNEFEN.Remote.MSRA.Chat;

namespace SYNEFEN.Remote.MSRA.ViewModels;

public class ChatViewModel : ViewModelBase
{
    private readonly ChatPipeClientService pipe;
    private static readonly ILog log = LogManager.GetLogger("ChatViewModel");
    private readonly string sessionId;
    private readonly SpacesService spacesService = new(
        FileSharingEndpoints.PublicBase,
        FileSharingEndpoints.UploadFunction);

    public ChatViewModel(string sessionId)
    {
        this.sessionId = sessionId;
        pipe = new ChatPipeClientService(sessionId);
        SendCommand = new RelayCommand(SendMessage);
        // Attach and export only raise events, so file dialogs and saving stay in the view; the
        // export events carry a format tag and the built transcript.
        AttachCommand = new RelayCommand(() => AttachImageRequested?.Invoke());
        ExportTextCommand = new RelayCommand(() => ExportRequested?.Invoke("txt", BuildTranscriptText()));
        ExportWordCommand = new RelayCommand(() => ExportRequested?.Invoke("doc", BuildTranscriptHtml()));
        // Clearing only empties the local list; nothing is sent over the pipe.
        ClearCommand = new RelayCommand(Messages.Clear);
        // HasNoMessages is computed, so it is raised on every collection change to keep its
        // bindings current.
        Messages.CollectionChanged += (_, _) => Raise(nameof(HasNoMessages));
        pipe.MessageReceived += OnMessageReceived;
        pipe.Connected += () => UiThread.Post(() => Connected = true);
        pipe.Disconnected += () => UiThread.Post(() => Connected = false);
        // The task is not awaited, so the constructor returns while the pipe connects; Connected
        // only turns true when the pipe's Connected event fires.
        pipe.StartAsync();
    }

    public ObservableCollection<ChatMessageViewModel> Messages { get; } = new();

    public bool HasNoMessages => Messages.Count == 0;

    private string inputText = string.Empty;
    public string InputText
    {
        get => inputText;
        set => Set(ref inputText, value);
    }

    private bool connected;

    public bool Connected
    {
        get => connected;
        private set => Set(ref connected, value);
    }

    public ICommand SendCommand { get; }
    public ICommand AttachCommand { get; }
    public ICommand ExportTextCommand { get; }
    public ICommand ExportWordCommand { get; }
    public ICommand ClearCommand { get; }

    public event Action? MessageArrived;
    public event Action? AttachImageRequested;
    public bool IsWindowActive { get; set; }
    public event Action<string, string>? ExportRequested;

    private void OnMessageReceived(ChatMessage message)
    {
        UiThread.Post(() =>
        {
            Messages.Add(new ChatMessageViewModel(message, sessionId));
            // Fires after the add, so handlers already see the new message.
            MessageArrived?.Invoke();
        });
    }

    private void SendMessage()
    {
        var text = InputText?.Trim() ?? string.Empty;
        // Input that is empty or only whitespace sends nothing and leaves InputText as it was.
        if (text.Length == 0)
        {
            return;
        }

        var message = new ChatMessage
        {
            Sender = "user",
            Kind = "text",
            Text = text,
            TimestampUtc = DateTime.UtcNow
        };

        // The message is listed and the input cleared before sending, so a failed send is only
        // logged and the message stays in the list.
        Messages.Add(new ChatMessageViewModel(message, sessionId));
        InputText = string.Empty;

        try
        {
            pipe.Send(message);
        }
        catch (Exception e)
        {
            log.Error(sessionId + ": Could not send chat message", e);
        }
    }

    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes, which the warning below shows as "50 MB".
    /// </summary>
    private const long MaxAttachmentSize = 50 * 1024 * 1024;

    public async System.Threading.Tasks.Task SendFileFromPathAsync(string filePath)
    {
        // An empty or missing path returns without any message in the chat.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        var fileInfo = new FileInfo(filePath);

        if (fileInfo.Length > MaxAttachmentSize)
        {
            log.Warn($"{sessionId}: Attachment '{fileInfo.Name}' exceeds the {MaxAttachmentSize} byte limit");

            var warning = new ChatMessage
            {
                Sender = "system",
                SenderDisplay = "System",
                Kind = "text",
                Text = $"\"{fileInfo.Name}\" is too large. Maximum size is {MaxAttachmentSize / (1024 * 1024)} MB.",
                TimestampUtc = DateTime.UtcNow
            };

            await UiThread.InvokeAsync(() => Messages.Add(new ChatMessageViewModel(warning, sessionId)));
            return;
        }

        var mime = MimeFromExtension(fileInfo.Extension);
        // The extension is lowercased first, so ".JPG" maps to image/jpeg and is sent as an image;
        // an unknown extension becomes application/octet-stream and the message kind becomes
        // "file".
        var isImage = mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        var message = new ChatMessage
        {
            Sender = "user",
            Kind = isImage ? "image" : "file",
            FileName = fileInfo.Name,
            Mime = mime,
            FileSize = fileInfo.Length,
            TimestampUtc = DateTime.UtcNow
        };

        var vm = new ChatMessageViewModel(message, sessionId);
        var cts = new System.Threading.CancellationTokenSource();
        // The token source goes to the entry so the UI can cancel the upload; cancelling surfaces
        // here as OperationCanceledException.
        vm.BeginTransfer(cts);
        await UiThread.InvokeAsync(() => Messages.Add(vm));

        try
        {
            var key = await spacesService.UploadFile(
                fileInfo,
                sessionId,
                p => UiThread.Post(() => vm.ReportTransferProgress(p.Progress)),
                cts.Token);
            // The upload key is stored on the message before it is sent, so the pipe message
            // carries it; a failure in Send falls into the general catch below.
            message.S3Key = key;

            await UiThread.InvokeAsync(() =>
            {
                vm.FinishTransfer();
                vm.NotifyAttachmentAvailable();
            });

            pipe.Send(message);
        }
        catch (OperationCanceledException)
        {
            log.Info($"{sessionId}: Chat attachment '{fileInfo.Name}' upload cancelled");
            // A cancelled upload removes the entry quietly, with no system notice.
            await UiThread.InvokeAsync(() =>
            {
                vm.FinishTransfer();
                Messages.Remove(vm);
            });
        }
        catch (Exception e)
        {
            log.Error(sessionId + ": Could not send chat attachment", e);

            // Any other failure swaps the pending entry for a system notice naming the file.
            await UiThread.InvokeAsync(() =>
            {
                vm.FinishTransfer();
                Messages.Remove(vm);
                Messages.Add(new ChatMessageViewModel(new ChatMessage
                {
                    Sender = "system",
                    SenderDisplay = "System",
                    Kind = "text",
                    Text = $"\"{fileInfo.Name}\" could not be sent.",
                    TimestampUtc = DateTime.UtcNow
                }, sessionId));
            });
        }
    }

    private string BuildTranscriptText()
    {
        var sb = new StringBuilder();

        foreach (var message in Messages)
        {
            // Attachments become a bracketed kind, name and URL, for example "[12:00] System:
            // [file: a.pdf <url>]"; text messages use their text unchanged.
            var content = message.IsImage || message.IsFile
                ? $"[{message.Message.Kind}: {message.FileName} {message.FileUrl}]"
                : message.Text;

            sb.AppendLine($"[{message.TimeDisplay}] {message.SenderDisplay}: {content}");
        }

        return sb.ToString();
    }

    private string BuildTranscriptHtml()
    {
        var sb = new StringBuilder();
        sb.Append("<html><head><meta charset=\"utf-8\"></head><body><h2>Chat transcript</h2>");

        foreach (var message in Messages)
        {
            var content = message.IsImage
                ? $"<img src=\"{message.ImageUrl}\" style=\"max-width:400px\"/>"
                : message.IsFile
                    ? $"<a href=\"{message.FileUrl}\">{Escape(message.FileName)}</a>"
                    : Escape(message.Text);
            sb.Append($"<p><b>{Escape(message.SenderDisplay)}</b> <span style=\"color:#888\">{Escape(message.TimeDisplay)}</span><br/>{content}</p>");
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }

    internal static string Escape(string? s)
    {
        // & is replaced first so the entities added afterwards are not escaped again; "a<b&c"
        // becomes "a&lt;b&amp;c", and null becomes an empty string.
        return (s ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    private static string MimeFromExtension(string ext)
    {
        return ext.ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
    }
}
