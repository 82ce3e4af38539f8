using System;
using System.Collections.Generic;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// <summary>
/// What one chg_* execution says back: a table plus the pairs the viewer sends along,
/// or the one error that stopped it.
/// </summary>
internal sealed class ChangeLogAnswer
{
    public string Error { get; private set; }
    public IReadOnlyList<string> Columns { get; private set; }
    public List<List<string>> Rows { get; private set; } = new();
    public string Cursor { get; private set; }
    public List<KeyValuePair<string, string>> Pairs { get; private set; }
    /// <summary>The page this table came from.</summary>
    public ChangeLogPage Page { get; private set; }

    internal static ChangeLogAnswer Failed(string error) => new() { Error = error };
    internal static ChangeLogAnswer Table(ChangeLogPage page)
        => new() { Columns = ChangeLogQuery.Columns, Rows = page.Rows, Cursor = page.Cursor, Page = page };
    internal static ChangeLogAnswer KeyValue(List<KeyValuePair<string, string>> pairs) => new() { Pairs = pairs };
}

/// <summary>
/// The chg_* tool actions: list / verify / status.
/// </summary>
internal static class ChangeLogTool
{
    internal static ChangeLogAnswer Run(IReadOnlyDictionary<string, string> p, string folder,
        Func<ChangeLogStatus> probe)
    {
        // The action is matched trimmed and lower-cased, so " LIST " is accepted.
        switch (ActionOf(p))
        {
            case "list": return List(p, folder, null);
            case "verify": return Verify(folder);
            case "status": return Status(probe());
            // The error quotes the action as sent, not the normalised form.
            default: return ChangeLogAnswer.Failed(ChangeLogActions.UnknownToolAction(RawActionOf(p)));
        }
    }

    /// <summary>
    /// What "list" answers: the entries of <paramref name="folder"/>. When <paramref name="fixedTools"/>
    /// is given, the answer is restricted to those tools.
    /// </summary>
    internal static ChangeLogAnswer List(IReadOnlyDictionary<string, string> p, string folder,
        IReadOnlyCollection<string> fixedTools)
    {
        var query = ChangeLogQuery.Parse(p, out var why);
        if (why != null) return ChangeLogAnswer.Failed(why);
        // The fixed tools replace any tool filter the caller asked for, so a restricted caller
        // cannot widen it.
        if (fixedTools != null) query.Tools = new HashSet<string>(fixedTools, StringComparer.OrdinalIgnoreCase);
        try { return ChangeLogAnswer.Table(ChangeLogReader.Read(folder, query)); }
        catch (Exception ex) when (ex is System.UnauthorizedAccessException || ex is System.IO.IOException)
        {
            return ChangeLogAnswer.Failed(ChangeLogReader.ReadFailure(ex));
        }
    }

    internal static ChangeLogAnswer Verify(string folder)
        => ChangeLogAnswer.KeyValue(ChangeLogReader.Verify(folder).ToPairs());

    internal static ChangeLogAnswer Status(ChangeLogStatus status)
    {
        var pairs = status.ToPairs();
        // Status always lists the recorded tools, joined with commas, whatever the status itself
        // holds.
        pairs.Add(new KeyValuePair<string, string>("tools", string.Join(",", ToolAuditCatalog.RecordedTools)));
        return ChangeLogAnswer.KeyValue(pairs);
    }

    /// <summary>
    /// The answers for agents on platforms that keep no change log.
    /// </summary>
    internal static ChangeLogAnswer Unix(IReadOnlyDictionary<string, string> p)
    {
        switch (ActionOf(p))
        {
            case "status": return ChangeLogAnswer.KeyValue(new List<KeyValuePair<string, string>>
            {
                // not "missing": the agent is healthy, there is simply nothing to keep on this platform
                new("state", "unsupported"),
                new("reason", "this agent keeps no change log: the change log is recorded on Windows only"),
            });
            // List and verify fail outright here, while status answers, so a status poll still
            // succeeds.
            case "list": case "verify":
                return ChangeLogAnswer.Failed("This agent keeps no change log: the change log is recorded on Windows only.");
            default: return ChangeLogAnswer.Failed(ChangeLogActions.UnknownToolAction(RawActionOf(p)));
        }
    }

    /// <summary>The action, trimmed and lower-cased; an absent one reads as "".</summary>
    private static string ActionOf(IReadOnlyDictionary<string, string> p)
        => (RawActionOf(p) ?? string.Empty).Trim().ToLowerInvariant();

    private static string RawActionOf(IReadOnlyDictionary<string, string> p)
        => p.TryGetValue("action", out var action) ? action : null;
}
