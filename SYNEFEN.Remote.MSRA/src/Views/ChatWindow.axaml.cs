using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SYNEFEN.Remote.MSRA.ViewModels;

namespace SYNEFEN.Remote.MSRA.Views;

/// <summary>
/// The chat transcript of one session. The view model asks; this window answers with the file
/// pickers, writes exports, and tells it whether the user is looking.
/// </summary>
public partial class ChatWindow : Window
{
    private const string BaseTitle = "SYNEFEN Remote Chat";

    public ChatWindow()
    {
        InitializeComponent();
    }

    public ChatWindow(ChatViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.AttachImageRequested += () => Dispatcher.UIThread.Post(() => _ = PickAndSendAsync(viewModel));
        viewModel.ExportRequested += (extension, content) => Dispatcher.UIThread.Post(() => _ = ExportAsync(extension, content));
        viewModel.MessageArrived += OnMessageArrived;
        Activated += (_, _) => { viewModel.IsWindowActive = true; Title = BaseTitle; };
        Deactivated += (_, _) => viewModel.IsWindowActive = false;
    }

    private ChatViewModel ViewModel => (ChatViewModel)DataContext;

    private async System.Threading.Tasks.Task PickAndSendAsync(ChatViewModel viewModel)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Send a file", AllowMultiple = false });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path != null)
        {
            await viewModel.SendFileFromPathAsync(path);
        }
    }

    /// <summary>"txt" is plain text; "doc" is HTML, which Word opens as a document.</summary>
    private async System.Threading.Tasks.Task ExportAsync(string extension, string content)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export the chat",
            SuggestedFileName = "chat-transcript." + extension,
            DefaultExtension = extension,
            FileTypeChoices = new[] { new FilePickerFileType(extension == "doc" ? "Word document" : "Text") { Patterns = new[] { "*." + extension } } }
        });
        var path = file?.TryGetLocalPath();
        if (path != null)
        {
            await File.WriteAllTextAsync(path, content);
        }
    }

    /// <summary>Scrolls to the new message; while the user looks elsewhere, the title tells of it.</summary>
    private void OnMessageArrived()
    {
        Dispatcher.UIThread.Post(() => transcript.ScrollToEnd(), DispatcherPriority.Background);
        if (!ViewModel.IsWindowActive)
        {
            if (!IsVisible) { Show(); }
            Title = "New message - " + BaseTitle;
        }
    }
}
