using Avalonia.Controls;
using Avalonia.Input.Platform;
using SYNEFEN.Remote.QuickSupport.Services;
using SYNEFEN.Remote.QuickSupport.ViewModels;

namespace SYNEFEN.Remote.QuickSupport.Views;

/// <summary>The quick-support window: the main view over its view model, copying through this window's clipboard.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        View.DataContext = new MainViewModel(new ApiCommunicationService(), text => Clipboard!.SetTextAsync(text));
    }
}
