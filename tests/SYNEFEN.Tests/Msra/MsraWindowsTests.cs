using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.MSRA;
using SYNEFEN.Remote.MSRA.Services;
using SYNEFEN.Remote.MSRA.ViewModels;
using SYNEFEN.Remote.MSRA.Views;
using SYNEFEN.Tests.Desktop;
using Xunit;

namespace SYNEFEN.Tests.Msra;

/// <summary>
/// The consent and assistance windows as the consent app opens them (Avalonia.Headless), and the
/// consent command's refusal where its service cannot run.
/// </summary>
public class MsraWindowsTests
{
    public sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    [Fact]
    public void ConsentPromptAndAssistanceWindowOpenWithTheViewModel()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        session.Dispatch(() =>
        {
            var opened = new List<Window>();
            Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (w, _) => opened.Add((Window)w!));
            var service = new FakeRemoteDesktopService { Status = RemoteDesktopStatus.waiting };
            var window = ConsentApp.Open(service, AccessLevel.ask, () => { });
            window.Show();
            Dispatcher.UIThread.RunJobs();

            var status = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
            Assert.Contains("Waiting for the supporter…", status);
            Assert.IsType<MsraViewModel>(window.DataContext);

            var dialog = Assert.Single(opened.OfType<ConfirmDialogWindow>());
            var share = dialog.GetVisualDescendants().OfType<Button>().Single(b => (string)b.Content == "Share Screen");
            share.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Contains("readonly", service.Calls);
            Assert.False(dialog.IsVisible);

            service.SetStatus(RemoteDesktopStatus.viewing);
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("Give Control", window.GetVisualDescendants().OfType<Button>().Select(b => b.Content as string));
        }, CancellationToken.None);
    }

    [Theory]
    [InlineData("--UseVnc", "VNC")]
    [InlineData("--QuickSupport", "MSRAService")]
    public void ConsentCommandRefusesAServiceItCannotRunInOneLine(string flag, string named)
    {
        var (exitCode, stdErr) = ProgramTests.RunProgram(Directory.CreateTempSubdirectory("synefen-consent").FullName, "consent", flag);
        Assert.NotEqual(0, exitCode);
        Assert.Contains(named, Assert.Single(stdErr.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
    }
}
