using System.Net.Http.Json;
using System.Text.Json;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.QuickSupport.Services;
using SYNEFEN.Remote.QuickSupport.ViewModels;
using SYNEFEN.Tests.Chat;
using Xunit;

namespace SYNEFEN.Tests.QuickSupport;

/// <summary>The quick-support view model against the stand-in server, as the window runs it.</summary>
[Collection(RemoteServerCollection.Name)]
public class MainViewModelTests(RemoteServerFixture server)
{
    [Fact]
    public async Task InitRegistersShowsTheCodeAndServesTheSupporterAtThePickedLevel()
    {
        var copied = new List<string>();
        var vm = new MainViewModel(new ApiCommunicationService(), text => { copied.Add(text); return Task.CompletedTask; })
        {
            SelectedAccessLevel = AccessLevel.readOnly,
        };

        await vm.Init();

        Assert.Matches(@"^\d{9}$", vm.QuickSupportId);
        Assert.False(string.IsNullOrEmpty(vm.Password));
        Assert.Equal(MainViewModel.ConnectedColor, vm.ConnectionStatusColor);
        vm.HandleCopyQuickSupportId();
        vm.HandleCopyPassword();
        Assert.Equal(new[] { vm.QuickSupportId, vm.Password }, copied);

        using var http = new HttpClient();
        string sessionId = (await http.GetFromJsonAsync<JsonElement>($"{server.BaseUrl}/api/quicksupport/{vm.QuickSupportId}")).GetProperty("sessionId").GetString();
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        async Task<string> WriteAsync()
        {
            var answer = await http.PostAsync($"{server.BaseUrl}/sessions/{sessionId}/tools/file-write", JsonContent.Create(new { path = file, content = "x" }));
            return (await answer.Content.ReadFromJsonAsync<JsonElement>())[0].GetProperty("error").ToString();
        }

        Assert.Contains("view-only", await WriteAsync());
        Assert.False(File.Exists(file));
        vm.SelectedAccessLevel = AccessLevel.fullAccess;
        Assert.Equal("", await WriteAsync());
        Assert.True(File.Exists(file));

        vm.StopSignalRConnection();
        Assert.Equal(MainViewModel.DisconnectedColor, vm.ConnectionStatusColor);
    }

    [Fact]
    public async Task FatalErrorIsReportedToTheServer()
    {
        await FatalErrorReporter.ReportAsync(new ApiCommunicationService(), "123456789", "it broke", new InvalidOperationException("inner cause"));

        using var http = new HttpClient();
        var errors = await http.GetFromJsonAsync<JsonElement[]>(server.BaseUrl + "/api/quicksupport/errors");
        var error = Assert.Single(errors, e => e.GetProperty("quickSupportId").GetString() == "123456789");
        Assert.Equal("it broke", error.GetProperty("errorMessage").GetString());
        Assert.Contains("inner cause", error.GetProperty("details").GetString());
    }
}
