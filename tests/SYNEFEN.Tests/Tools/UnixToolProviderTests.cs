using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using Xunit;

namespace SYNEFEN.Tests.Tools;

/// <summary>The Unix tools on this machine's real data, each through RunTool as the agent calls it.</summary>
public class UnixToolProviderTests
{
    /// <summary>
    /// One provider serves every fact here that sets no access level of its own.
    /// </summary>
    private static readonly UnixToolProvider Provider = new("unix-tests");

    /// <summary>
    /// The pairs become the tool's parameters; a key given twice makes ToDictionary throw before
    /// the tool runs.
    /// </summary>
    private static List<AgentToolResultChunk> Run(string toolId, params (string Key, string Value)[] p) =>
        Provider.RunTool(toolId, p.ToDictionary(x => x.Key, x => x.Value));

    [Fact]
    public void InstalledSoftwareListsThePackageDatabase()
    {
        var chunks = Run("installed-software");
        Assert.Equal(new[] { "Name", "Version" }, chunks[0].Columns);
        // This holds only on a machine whose package database includes the dpkg package itself.
        Assert.Contains(chunks.SelectMany(c => c.Rows), r => r[0] == "dpkg");
        // Only the final chunk is checked for IsLast; earlier chunks may come in any number.
        Assert.True(chunks[^1].IsLast);
    }

    [Fact]
    public void ServicesUsersAndCronAnswerTablesOrTheirOwnError()
    {
        // systemd's unit table where systemctl is on the machine, else the "not supported" answer.
        var services = Run("services")[0];
        if (new[] { "/usr/bin/systemctl", "/bin/systemctl" }.Any(File.Exists))
            Assert.Equal(new[] { "Unit", "Active", "Sub", "Description" }, services.Columns);
        else
            Assert.Contains("not supported", services.Error);
        Assert.Equal(new[] { "User", "Terminal", "Login Time" }, Run("users")[0].Columns);
        // Only the column count is fixed here; the scheduled-tasks column names are not checked.
        Assert.Equal(4, Run("scheduled-tasks")[0].Columns.Count);
        // The detail action with nothing to look up answers with one error chunk rather than
        // throwing.
        Assert.NotNull(Assert.Single(Run("scheduled-tasks", ("action", "detail"))).Error);
    }

    [Fact]
    public void RoutesComeFromTheKernelTable()
    {
        var chunk = Run("routes")[0];
        Assert.Equal(new[] { "Destination", "Mask", "Gateway", "Interface", "Metric" }, chunk.Columns);
        // The header line is skipped, and a line counts as a route only with at least 11 non-empty
        // fields after splitting on tabs and spaces, so the provider must neither drop nor add
        // rows.
        int kernelRows = File.ReadAllLines("/proc/net/route").Skip(1).Count(l => l.Split('\t', ' ').Count(f => f.Length > 0) >= 11);
        Assert.Equal(kernelRows, chunk.Rows.Count);
        // The kernel file holds destinations in hex, so each row must come back as dotted decimal.
        Assert.All(chunk.Rows, r => Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", r[0]));
    }

    [Fact]
    public void InventoryHasBaseLinesAndLinuxExtras()
    {
        var pairs = Assert.Single(Run("inventory")).Pairs.ToDictionary(p => p.Key, p => p.Value);
        Assert.Equal(Environment.MachineName, pairs["Machine"]);
        Assert.Contains("RAM Total", pairs.Keys);
        Assert.Contains(pairs.Keys, k => k.StartsWith("Disk "));
    }

    [Fact]
    public void ChangeLogIsUnsupportedAndUnknownIdsAreNotSupported()
    {
        var change = Assert.Single(Run("change-log", ("action", "status")));
        Assert.Contains(change.Pairs, p => p.Value == "unsupported");
        Assert.Contains("is not supported", Assert.Single(Run("no-such-tool")).Error);
    }

    [Fact]
    public void ReadOnlySessionRefusesServiceControlAndExplorerWrites()
    {
        var readOnly = new UnixToolProvider("unix-ro") { AccessLevel = AccessLevel.readOnly };
        // One dictionary feeds both refused calls, and the temp file gives file-delete something
        // real to remove.
        var p = new Dictionary<string, string> { ["name"] = "cron", ["path"] = Path.GetTempFileName() };
        Assert.Throws<UnauthorizedAccessException>(() => readOnly.RunTool("service-restart", p));
        Assert.Throws<UnauthorizedAccessException>(() => readOnly.RunTool("file-delete", p));
        // The file still exists, so the refusal came before any deletion.
        Assert.True(File.Exists(p["path"]));
        Assert.Throws<UnauthorizedAccessException>(() => readOnly.CreatePtySession("", "", 80, 24));
    }

    [Fact]
    public void FileReadWholeAndTailWithCursor()
    {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] { "one", "two" });

        var whole = Run("file-read", ("path", file));
        Assert.Equal(new[] { "one", "two" }, whole.Single().Lines);

        // A tail read with no cursor returns a cursor at the current end. It must be taken before
        // the append, or the new line would not show up as new.
        var tail = Run("file-read", ("path", file), ("tail", "true")).Single();
        File.AppendAllText(file, "three\n");
        var next = Run("file-read", ("path", file), ("tail", "true"), ("cursor", tail.Cursor)).Single();
        Assert.Equal(new[] { "three" }, next.Lines);
    }

    [Fact]
    public void ExplorerWritesCopyMoveWriteAndDelete()
    {
        string dir = Directory.CreateTempSubdirectory("unix-explorer").FullName;
        string sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
        string file = Path.Combine(dir, "a.txt");

        Assert.Null(Run("file-write", ("path", file), ("content", "hello")).Single().Error);
        // The destination is a directory, and newName sets the copy's leaf name.
        Assert.Null(Run("file-copy", ("source", file), ("dest", sub), ("newName", "b.txt")).Single().Error);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(sub, "b.txt")));
        // Without newName the moved file keeps its own name.
        Assert.Null(Run("file-move", ("source", file), ("dest", sub)).Single().Error);
        Assert.True(File.Exists(Path.Combine(sub, "a.txt")) && !File.Exists(file));
        // Copying a file onto itself in its own directory comes back as an error chunk, not an
        // exception.
        Assert.NotNull(Run("file-copy", ("source", Path.Combine(sub, "a.txt")), ("dest", sub)).Single().Error);
        // The directory still holds two files here, so deletion must remove its contents as well.
        Assert.Null(Run("file-delete", ("path", sub)).Single().Error);
        Assert.False(Directory.Exists(sub));
        // A second delete of the removed path reports an error.
        Assert.NotNull(Run("file-delete", ("path", sub)).Single().Error);
    }
}
