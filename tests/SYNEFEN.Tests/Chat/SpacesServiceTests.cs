using System.Collections.Concurrent;
using System.IO.Pipes;
using SYNEFEN.Remote.Lib.Chat;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.FileSharing;
using SYNEFEN.Remote.MSRA.ViewModels;
using Xunit;
using static SYNEFEN.Tests.Chat.ChatPipeTests;

namespace SYNEFEN.Tests.Chat;

/// <summary>
/// Attachments through the file store of the stand-in server, found through the one server setting.
/// </summary>
[Collection(RemoteServerCollection.Name)]
public class SpacesServiceTests
{
    private readonly RemoteServerFixture server;

    public SpacesServiceTests(RemoteServerFixture server) => this.server = server;

    /// <summary>
    /// Each call builds its own service from the shared endpoint settings, so upload and download
    /// never share an instance.
    /// </summary>
    private static SpacesService Service() => new(FileSharingEndpoints.PublicBase, FileSharingEndpoints.UploadFunction);

    private static FileInfo TempFile(string name, int size)
    {
        // Every file gets its own new temp directory, so equal names in different tests never
        // collide. The ".back" and ".part" targets sit beside the source.
        var file = new FileInfo(Path.Combine(Directory.CreateTempSubdirectory("synefen-spaces").FullName, name));
        var bytes = new byte[size];
        // Random bytes keep a broken round trip from passing by chance on zeros or a repeated
        // pattern.
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(file.FullName, bytes);
        return file;
    }

    [Fact]
    public async Task UploadAnswersAKeyThatDownloadsAndPublicUrlServeBack()
    {
        // At 3,000,000 bytes the transfer reports progress more than twice, which the loop below
        // requires. The space in the name has to survive the key and the public URL.
        var source = TempFile("report 1.bin", 3_000_000);
        var up = new List<int>();
        var down = new List<int>();

        string key = await Service().UploadFile(source, "s1", p => up.Add(p.Progress), default);
        var target = new FileInfo(source.FullName + ".back");
        await Service().DownloadFile(key, target, p => down.Add(p.Progress), default);

        var expected = File.ReadAllBytes(source.FullName);
        Assert.Equal(expected, File.ReadAllBytes(target.FullName));
        // The public URL must point at the fixture's server under /files/, not at some other host.
        Assert.StartsWith(server.BaseUrl + "/files/", FileSharingEndpoints.PublicUrl(key));
        using var http = new HttpClient();
        Assert.Equal(expected, await http.GetByteArrayAsync(FileSharingEndpoints.PublicUrl(key)));
        foreach (var steps in new[] { up, down })
        {
            Assert.True(steps.Count > 2);
            // Order() sorts ascending, so equality means progress never goes backwards. The last
            // report must be exactly 100.
            Assert.Equal(steps.Order(), steps);
            Assert.Equal(100, steps[^1]);
        }
    }

    [Fact]
    public async Task CancelStopsAnUploadOrDownloadUnderWayAndLeavesNoFile()
    {
        // At 8,000,000 bytes the transfer is still under way when the first report above zero
        // cancels it.
        var source = TempFile("big.bin", 8_000_000);
        using var cancelUpload = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Service().UploadFile(source, "s1", p => { if (p.Progress > 0) cancelUpload.Cancel(); }, cancelUpload.Token));

        // The download half needs a finished upload. A null progress callback must be accepted.
        string key = await Service().UploadFile(source, "s1", null, default);
        var target = new FileInfo(source.FullName + ".part");
        using var cancelDownload = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Service().DownloadFile(key, target, p => { if (p.Progress > 0) cancelDownload.Cancel(); }, cancelDownload.Token));
        // A cancelled download must leave no partial target behind.
        Assert.False(File.Exists(target.FullName));

        // A key with no object behind it surfaces as HttpRequestException, and still leaves no
        // file.
        await Assert.ThrowsAsync<HttpRequestException>(() => Service().DownloadFile("s1/none/x.bin", target, null, default));
        Assert.False(File.Exists(target.FullName));
    }

    [Fact]
    public async Task ChatViewModelSendsTextAndAnUploadedFileOverTheSessionPipe()
    {
        // A fresh session name per run keeps the pipe name from clashing with another test or a
        // leftover process.
        string session = "t" + Guid.NewGuid().ToString("N");
        // The server end exists before the view model is built, because the view model connects to
        // it. Only one instance is allowed.
        using var pipe = new NamedPipeServerStream(ChatPipe.PipeName(session), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var vm = new ChatViewModel(session);
        // Wait bounds the connect, so a view model that never connects fails the test instead of
        // hanging it.
        await pipe.WaitForConnectionAsync().WaitAsync(Wait);
        var fromUser = new BlockingCollection<ChatMessage>();
        using var bridge = new ChatPipeChannel(pipe, fromUser.Add);

        bridge.Send(new ChatMessage { Sender = "agent", Kind = "text", Text = "hello" });
        // Delivery is asynchronous: this polls up to 100 × 50 ms = 5 s for the first message.
        for (int i = 0; i < 100 && vm.Messages.Count == 0; i++) await Task.Delay(50);
        // A message sent as "agent" is shown as "Operator".
        Assert.Equal(("hello", "Operator"), (vm.Messages.Single().Text, vm.Messages.Single().SenderDisplay));

        // The surrounding spaces must be trimmed before the text goes out.
        vm.InputText = "  thanks  ";
        vm.SendCommand.Execute(null);
        Assert.Equal("thanks", Next(fromUser).Text);

        var file = TempFile("shot.png", 1000);
        await vm.SendFileFromPathAsync(file.FullName);
        var sent = Next(fromUser);
        // A .png goes out with Kind "image", and the size is the byte count as a long.
        Assert.Equal(("image", "shot.png", 1000L), (sent.Kind, sent.FileName, sent.FileSize));
        var row = vm.Messages.Last();
        // Once the await returns, the row must no longer show a transfer in progress.
        Assert.False(row.IsTransferring);
        Assert.Equal(FileSharingEndpoints.PublicUrl(sent.S3Key), row.FileUrl);
        using var http = new HttpClient();
        Assert.Equal(File.ReadAllBytes(file.FullName), await http.GetByteArrayAsync(row.FileUrl));
    }
}
