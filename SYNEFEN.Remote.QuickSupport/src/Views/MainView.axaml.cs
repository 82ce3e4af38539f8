/*
 * Code-behind that ties the view model's lifecycle to the control: on load it runs the view
 * model's Init on a thread-pool task, and on unload it stops the SignalR connection. Pressing
 * either bordered field asks the view model to copy that value, then plays a feedback animation on
 * the pressed border.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using SYNEFEN.Remote.QuickSupport.Services;
using SYNEFEN.Remote.QuickSupport.ViewModels;

namespace SYNEFEN.Remote.QuickSupport.Views;

public partial class MainView : UserControl
{
    private readonly AnimationService _animationService = new();


    public MainView()
    {
        InitializeComponent();

        Loaded += MainView_Loaded;
        Unloaded += MainView_Unloaded;
    }

    private void MainView_Unloaded(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.StopSignalRConnection();
        }
    }

    private void MainView_Loaded(object sender, EventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            // Task.Run keeps Init off the UI thread, and discarding the task lets the Loaded
            // handler return without waiting.
            _ = Task.Run(viewModel.Init);
        }
    }

    private void OnQuickSupportIdClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is IMainViewModel viewModel)
        {
            viewModel.HandleCopyQuickSupportId();
            // The copy runs first; the animation is fire-and-forget.
            _ = _animationService.AnimateCopyFeedbackAsync(QuickSupportIdBorder);
        }
    }

    private void OnPasswordClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is IMainViewModel viewModel)
        {
            viewModel.HandleCopyPassword();
            _ = _animationService.AnimateCopyFeedbackAsync(PasswordBorder);
        }
    }
}
