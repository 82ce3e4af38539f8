namespace SYNEFEN.Remote.Lib.FileSharing;

/// <summary>
/// Where attachments are stored and read back: the file store of the server that
/// <see cref="ServerSettings.BaseUrl"/> names, for the agent and the chat window alike.
/// </summary>
public static class FileSharingEndpoints
{
    /// <summary>Objects are read at this base followed by their key.</summary>
    public static Uri PublicBase => new Uri(ServerSettings.BaseUrl + "/files/");

    /// <summary>A POST of the file's bytes stores it and answers its key.</summary>
    public static Uri UploadFunction => new Uri(ServerSettings.BaseUrl + "/files/upload");

    /// <summary>The public address of a stored object.</summary>
    public static string PublicUrl(string s3Key) => new Uri(PublicBase, EscapeKey(s3Key)).ToString();

    /// <summary>Escapes each segment of a key, keeping its slashes.</summary>
    internal static string EscapeKey(string key) =>
        string.Join("/", key.Split('/').Select(Uri.EscapeDataString));
}
