using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using log4net;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.FileSharing;
using SYNEFEN.Remote.Lib.Ui;

namespace SYNEFEN.Remote.MSRA.ViewModels;

/// <summary>
/// View-model for a single message in the chat window transcript.
/// </summary>
public class ChatMessageViewModel : ViewModelBase
{
    private static readonly ILog log = LogManager.GetLogger("ChatMessageVm");
    /// <summary>
    /// One shared HttpClient for every message, instead of one per image load, to reuse
    /// connections.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();
    private static readonly SpacesService spacesService = new SpacesService(
        FileSharingEndpoints.PublicBase,
        FileSharingEndpoints.UploadFunction);

    // Extensions that are safe to launch via Process.Start – anything else is selected in
    // Explorer instead, to avoid silently running downloaded executables, scripts or macros.
    private static readonly HashSet<string> SafeOpenExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".pdf", ".txt", ".log", ".csv",
    };

    private Bitmap imageBitmap;
    private readonly string sessionId;
    private CancellationTokenSource transferCts;
    private bool isTransferring;
    private int transferProgress;
    private string downloadedFilePath;

    public Bitmap ImageBitmap 
    {
        get => imageBitmap;
        private set => Set(ref imageBitmap, value);
    }

    public ChatMessageViewModel(ChatMessage message, string sessionId = null)
    {
        this.Message = message;
        this.sessionId = sessionId;
        this.CancelTransferCommand = new RelayCommand(CancelTransfer);
        
        if (this.IsImage)
        {
            // Fire-and-forget; LoadImageAsync catches and logs its own errors, so nothing escapes
            // the constructor.
            LoadImageAsync();
        }
    }

    public ChatMessage Message { get; }

    // Helper properties for Avalonia implicit DataTemplates
    public string Text => Message.Text;
    public bool IsImage => string.Equals(Message.Kind, "image", StringComparison.OrdinalIgnoreCase);
    public bool IsFile => string.Equals(Message.Kind, "file", StringComparison.OrdinalIgnoreCase);
    public bool IsText => !IsImage && !IsFile;
    public string FileName => Message.FileName ?? "file";
    public string FileSizeDisplay
    {
        get
        {
            double len = Message.FileSize;
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            // Divides by 1024 until below 1024 or at GB; larger sizes stay in GB.
            while (len >= 1024 && order < sizes.Length - 1) { order++; len /= 1024; }
            // One decimal only below 10 in a unit above bytes: 1536 gives "1.5 KB", 20480 gives
            // "20 KB", 900 gives "900 B".
            return (len < 10 && order > 0 ? $"{len:0.0}" : $"{len:0}") + " " + sizes[order];
        }
    }
    public string FileUrl => ImageUrl; // Reuse the image URL logic
    public string SenderDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Message.SenderDisplay))
            {
                return Message.SenderDisplay;
            }
            // A non-blank SenderDisplay from the message always wins over these defaults.
            return IsOwn ? "You" : "Operator";
        }
    }

    public bool IsOwn => string.Equals(Message.Sender, "user", StringComparison.OrdinalIgnoreCase);

    /// <summary>Local short-time stamp shown under each bubble.</summary>
    public string TimeDisplay => Message.TimestampUtc.ToLocalTime().ToString("t");

    /// <summary>The S3 image URL - built the same way attachments URLs are.</summary>
    public string ImageUrl
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Message.S3Key))
            {
                // Null while the message has no S3 key, such as before its upload finished;
                // callers treat null as not yet available.
                return FileSharingEndpoints.PublicUrl(Message.S3Key);
            }
            return null;
        }
    }
    
    private async Task SetImageFromBytesAsync(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        // The bitmap is decoded off the UI thread; only the property assignment is marshalled onto
        // it.
        var bmp = new Bitmap(ms);
        await UiThread.InvokeAsync(() => ImageBitmap = bmp);
    }

    // ---- Transfer state (shared by the image + file upload/download layouts) ----

    /// <summary>True while an upload/download of this message is running - drives the progress bar.</summary>
    public bool IsTransferring
    {
        get => isTransferring;
        private set => Set(ref isTransferring, value);
    }

    /// <summary>0-100, drives the progress bar.</summary>
    public int TransferProgress
    {
        get => transferProgress;
        private set => Set(ref transferProgress, value);
    }

    public ICommand CancelTransferCommand { get; }

    /// <summary>Called by the sending chat VM when an upload for this message starts.</summary>
    public void BeginTransfer(CancellationTokenSource cts)
    {
        transferCts = cts;
        TransferProgress = 0;
        IsTransferring = true;
    }

    public void ReportTransferProgress(int percent)
    {
        // Clamped to 0-100 so out-of-range reports cannot overflow the progress bar.
        TransferProgress = Math.Min(Math.Max(percent, 0), 100);
    }

    public void FinishTransfer()
    {
        IsTransferring = false;
        transferCts = null;
    }

    public void CancelTransfer()
    {
        // Cancel can throw once the source has been disposed by its owner; a cancel press must
        // never crash the UI, so errors are swallowed.
        try { transferCts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Called once the background upload for this message has finished and the S3 key
    /// has been set (and broadcast to the technician view).
    /// </summary>
    public void NotifyAttachmentAvailable()
    {
        // Both URL properties derive from S3Key, so bindings must be told to read them again once
        // the key is set.
        Raise(nameof(FileUrl));
        Raise(nameof(ImageUrl));
        if (IsImage)
        {
            LoadImageAsync();
        }
    }

    /// <summary>
    /// Row action: opens an image attachment in the default browser, selects a file
    /// attachment in File Explorer, or - for a downloaded file - brings the already
    /// downloaded copy back up.
    /// </summary>
    public async Task OpenAttachmentAsync()
    {
        // Ignored during a transfer, so a second click cannot start a parallel download of the
        // same file.
        if (IsTransferring)
        {
            return;
        }

        try
        {
            if (IsImage)
            {
                if (!string.IsNullOrWhiteSpace(FileUrl))
                {
                    Process.Start(new ProcessStartInfo(FileUrl) { UseShellExecute = true });
                }
                return;
            }

            if (!IsFile || string.IsNullOrWhiteSpace(Message.S3Key))
            {
                return;
            }

            // Already downloaded - just surface it again instead of downloading twice.
            string localPath = downloadedFilePath;
            // The cached path is rechecked on disk; if the user deleted the file it is downloaded
            // again.
            if (localPath == null || !File.Exists(localPath))
            {
                localPath = await DownloadToChatFolderAsync();
                if (localPath == null)
                {
                    return;
                }
            }

            // Only whitelisted extensions are handed to the shell; everything else is just
            // selected in Explorer and never run.
            if (SafeOpenExtensions.Contains(Path.GetExtension(localPath)))
            {
                Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Quoted so paths with spaces reach /select as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{localPath}\"") { UseShellExecute = false });
            }
        }
        catch (Exception ex)
        {
            log.Warn("Could not open chat attachment", ex);
        }
    }

    /// <summary>
    /// Downloads this attachment to %LOCALAPPDATA%\SYNEFEN\Remote\ChatDownloads\{sessionId}\
    /// and flags it as downloaded from the internet (Mark of the Web) - attachments
    /// relayed through the backend are remote content, not a local copy.
    /// Returns null when the transfer was cancelled or failed.
    /// </summary>
    private async Task<string> DownloadToChatFolderAsync()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SYNEFEN", "Remote", "ChatDownloads",
            string.IsNullOrWhiteSpace(sessionId) ? "session" : sessionId);
        Directory.CreateDirectory(folder);

        // GetFileName strips any directory parts from the sender-supplied name, so the file cannot
        // land outside the session folder; invalid characters are then replaced.
        string safeName = Path.GetFileName(FileName);
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            safeName = safeName.Replace(c, '_');
        }
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "file";
        }
        string baseName = Path.GetFileNameWithoutExtension(safeName);
        string extension = Path.GetExtension(safeName);
        string path = Path.Combine(folder, safeName);
        // Never overwrites: "report.pdf" becomes "report (1).pdf", then "report (2).pdf", and so
        // on.
        for (int i = 1; File.Exists(path); i++)
        {
            path = Path.Combine(folder, $"{baseName} ({i}){extension}");
        }

        var cts = new CancellationTokenSource();
        BeginTransfer(cts);
        try
        {
            await spacesService.DownloadFile(Message.S3Key, new FileInfo(path), progress =>
            {
                // Progress may be reported off the UI thread, so updates are posted to it.
                UiThread.Post(() => ReportTransferProgress(progress.Progress));
            }, cts.Token);

            // The mark is written after the download completes, so it is attached to the finished
            // file.
            TryWriteMarkOfTheWeb(path, FileUrl);
            downloadedFilePath = path;
            return path;
        }
        catch (OperationCanceledException)
        {
            return null; // cancelled - the progress bar just clears
        }
        catch (Exception ex)
        {
            log.Warn($"Could not download chat attachment '{FileName}'", ex);
            return null;
        }
        finally
        {
            // Always clears the progress state, whether the download succeeded, was cancelled or
            // failed.
            FinishTransfer();
        }
    }

    /// <summary>
    /// Writes an NTFS alternate-data-stream Zone.Identifier block (ZoneId=3, the Internet
    /// zone) so Windows treats the file as downloaded from the internet rather than a
    /// local trusted copy. No-op off Windows.
    /// </summary>
    private static void TryWriteMarkOfTheWeb(string path, string referrerUrl)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        try
        {
            // The ":Zone.Identifier" suffix opens an NTFS alternate data stream on the file; on
            // file systems without streams this throws and is only logged.
            using (var stream = new FileStream(path + ":Zone.Identifier", FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine("[ZoneTransfer]");
                writer.WriteLine("ZoneId=3");
                if (!string.IsNullOrWhiteSpace(referrerUrl))
                {
                    writer.WriteLine("ReferrerUrl=" + referrerUrl);
                    writer.WriteLine("HostUrl=" + referrerUrl);
                }
            }
        }
        catch (Exception ex)
        {
            // A missing mark does not stop the download from being used, so this is only logged at
            // debug level.
            log.Debug($"Could not write Zone.Identifier for '{path}'", ex);
        }
    }
    
    private async Task LoadImageAsync()
    {
        string url = ImageUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // Fetched over plain HTTP without a token, so an image load cannot be cancelled.
            byte[] bytes = await httpClient.GetByteArrayAsync(url);
            await SetImageFromBytesAsync(bytes);
        }
        catch (Exception ex)
        {
            log.Warn($"Could not load chat image from {url}", ex);
        }
    }
}

/// <summary>Own messages are right-aligned, all others left-aligned.</summary>
public class ChatAlignmentConverter : IValueConverter
{
    /// <summary>Stateless, so a single shared instance can be bound from XAML.</summary>
    public static readonly ChatAlignmentConverter Instance = new ChatAlignmentConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not the bool true, including null, aligns left.
        return value is bool isOwn && isOwn ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Colour of a chat bubble: blue for own messages, grey for all others.</summary>
public class ChatBubbleBrushConverter : IValueConverter
{
    /// <summary>Stateless, so a single shared instance can be bound from XAML.</summary>
    public static readonly ChatBubbleBrushConverter Instance = new ChatBubbleBrushConverter();

    // #DBEAFE / #E5E7EB as Color values - created once and shared by all bubbles.
    private static readonly IBrush OwnBrush = new SolidColorBrush(Color.Parse("#DBEAFE"));
    private static readonly IBrush OtherBrush = new SolidColorBrush(Color.Parse("#E5E7EB"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not the bool true gets the grey bubble.
        return value is bool isOwn && isOwn ? OwnBrush : OtherBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
