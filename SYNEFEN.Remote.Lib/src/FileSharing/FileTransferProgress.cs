namespace SYNEFEN.Remote.Lib.FileSharing;

/// <summary>How far an upload or download of <see cref="SpacesService"/> has come.</summary>
public sealed class FileTransferProgress
{
    public FileTransferProgress(int progress) => Progress = progress;

    /// <summary>0-100.</summary>
    public int Progress { get; }
}
