using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SYNEFEN.Remote.Lib.FileSharing;

/// <summary>
/// The attachment store: an upload function that stores a file and answers its object key, and a
/// public base under which each key can be read. Progress is reported 0-100; a canceled token
/// throws <see cref="OperationCanceledException"/>.
/// </summary>
public sealed class SpacesService
{
    private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    private readonly Uri filesBase;
    private readonly Uri uploadFunction;

    public SpacesService(Uri filesBase, Uri uploadFunction)
    {
        this.filesBase = filesBase;
        this.uploadFunction = uploadFunction;
    }

    /// <summary>Stores the file for the session; returns the object key.</summary>
    public async Task<string> UploadFile(FileInfo file, string sessionId, Action<FileTransferProgress> progress, CancellationToken cancellationToken)
    {
        var query = $"?sessionId={Uri.EscapeDataString(sessionId ?? "")}&fileName={Uri.EscapeDataString(file.Name)}";
        await using var source = file.OpenRead();
        var reporter = new Reporter(progress, source.Length);
        using var content = new StreamContent(new ProgressStream(source, reporter));
        content.Headers.ContentLength = source.Length;

        using var response = await http.PostAsync(new Uri(uploadFunction + query), content, cancellationToken);
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<UploadAnswer>(cancellationToken);
        reporter.Done();
        return answer?.Key ?? throw new InvalidDataException("The upload answered no key.");
    }

    /// <summary>
    /// Writes the object to <paramref name="target"/>; a failed or canceled download leaves no file.
    /// <paramref name="publicBase"/> reads from another base than the service's.
    /// </summary>
    public async Task DownloadFile(string s3Key, FileInfo target, Action<FileTransferProgress> progress, CancellationToken cancellationToken, Uri publicBase = null)
    {
        var url = new Uri(publicBase ?? filesBase, FileSharingEndpoints.EscapeKey(s3Key));
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var reporter = new Reporter(progress, response.Content.Headers.ContentLength ?? 0);
            await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = target.Create())
            {
                await new ProgressStream(body, reporter).CopyToAsync(output, cancellationToken);
            }
            reporter.Done();
        }
        catch
        {
            try { target.Delete(); } catch { }
            throw;
        }
    }

    private sealed class UploadAnswer
    {
        [JsonPropertyName("key")]
        public string Key { get; set; }
    }

    /// <summary>Turns bytes into whole percent and reports each percent once.</summary>
    private sealed class Reporter(Action<FileTransferProgress> progress, long total)
    {
        private long done;
        private int last = -1;

        public void Add(int bytes)
        {
            done += bytes;
            Report(total > 0 ? (int)Math.Min(100, done * 100 / total) : 0);
        }

        public void Done() => Report(100);

        private void Report(int percent)
        {
            if (percent == last) { return; }
            last = percent;
            progress?.Invoke(new FileTransferProgress(percent));
        }
    }

    /// <summary>A read-only view of a stream that counts what is read through it.</summary>
    private sealed class ProgressStream(Stream inner, Reporter reporter) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Counted(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Counted(await inner.ReadAsync(buffer, cancellationToken));

        private int Counted(int n)
        {
            reporter.Add(n);
            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
