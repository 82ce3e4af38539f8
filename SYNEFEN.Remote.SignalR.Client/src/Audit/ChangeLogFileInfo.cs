namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// One change log file a listing names, with the month it holds, its part
/// number and the size it has now.
internal sealed class ChangeLogFileInfo(string name, string month, int part, long size)
{
	public string Name { get; } = name;

	public string Month { get; } = month;

	public int Part { get; } = part;

	public long Size { get; } = size;
}

/// The change log file an entry is written to.
internal readonly struct ChangeLogTarget(string name, string month, int part, bool isNew)
{
	public string Name { get; } = name;

	public string Month { get; } = month;

	public int Part { get; } = part;

	/// True where the file is a new one.
	public bool IsNew { get; } = isNew;
}

/// A file a line names, such as one a prune removed, with its size.
internal sealed class ChangeLogFile(string name, long size)
{
	public string Name { get; } = name;

	public long Size { get; } = size;
}
