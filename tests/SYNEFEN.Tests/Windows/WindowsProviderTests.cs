using Microsoft.Win32;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using Xunit;
using static SYNEFEN.Remote.SignalR.Client.Toolproviders.RegFile;

namespace SYNEFEN.Tests.Windows;

/// <summary>
/// The Windows provider's pure parts on this machine: the audit plan and describer, the access
/// gate, and RunTool's routing. Its constructor touches no Windows API, so it is built here;
/// the tools themselves (WMI, registry, LDAP, NetApi) are not run.
/// </summary>
public class WindowsProviderTests
{
    /// <summary>
    /// The strings alternate key, value. An odd count throws at kv[i + 1], and a repeated key keeps
    /// its last value.
    /// </summary>
    private static Dictionary<string, string> P(params string[] kv)
    {
        var p = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) p[kv[i]] = kv[i + 1];
        return p;
    }

    [Fact]
    public void PlanFor_RecordsWrites_ByIdOrByAction_AndNotReads()
    {
        var share = ToolAuditCatalog.PlanFor("share-add", P("name", "x"));
        Assert.Equal(("shares", "share-add", ToolAuditMode.Deferred, false), (share.Tool, share.Action, share.Mode, share.AsUser));

        var reg = ToolAuditCatalog.PlanFor("registry", P("action", "SetValue"));
        // The action is matched without case and recorded lowercase. Registry writes are wrapped
        // and run as the user.
        Assert.Equal(("registry", "setvalue", ToolAuditMode.Wrapped, true), (reg.Tool, reg.Action, reg.Mode, reg.AsUser));

        var dns = ToolAuditCatalog.PlanFor("dns", P("action", "create-record"));
        Assert.Equal(("dns", ToolAuditMode.Deferred), (dns.Tool, dns.Mode));

        // Reads get no plan at all, so they leave no audit line.
        Assert.Null(ToolAuditCatalog.PlanFor("registry", P("action", "values")));
        Assert.Null(ToolAuditCatalog.PlanFor("dns", P("action", "zones")));
        Assert.Null(ToolAuditCatalog.PlanFor("shares", P()));
    }

    [Fact]
    public void RunsAudited_OnlyWritesThisProviderHandles()
    {
        // A write counts as audited only when it has a plan and this provider handles it.
        bool Audited(string id, params string[] kv) => WindowsToolProvider.RunsAudited(id, ToolAuditCatalog.PlanFor(id, P(kv)));
        Assert.True(Audited("local-user-add"));
        Assert.True(Audited("disk-format"));
        Assert.True(Audited("file-copy"));                          // wrapped: the base runs it
        Assert.True(Audited("dhcp", "action", "delete-lease"));
        Assert.False(Audited("dhcp", "action", "leases"));
        Assert.False(Audited("service-start"));                     // no Windows code: the base answers
    }

    [Fact]
    public void Describer_NamesTheSubject_AndTheRequestedChange()
    {
        var value = ToolChangeDescriber.SubjectOf("registry", "setvalue", P("path", @"HKLM\Software\A", "name", "v"));
        Assert.Equal(("registry-value", @"HKLM\Software\A", "v"), (value.Kind, value.Path, value.Name));
        Assert.Equal("registry-key", ToolChangeDescriber.SubjectOf("registry", "deletekey", P("path", @"HKLM\A")).Kind);
        // The `is var` pattern always matches; it only names the subject so its fields can be
        // picked.
        Assert.Equal(("open-file", "7"), (ToolChangeDescriber.SubjectOf("open-files", "open-file-close", P("fileId", "7")) is var f ? (f.Kind, f.Id) : default));
        // A share with no name has no subject to describe.
        Assert.Null(ToolChangeDescriber.SubjectOf("shares", "share-add", P("description", "only")));
        var lease = ToolChangeDescriber.SubjectOf("dhcp", "delete-lease", P("scope", "10.0.0.0", "address", "10.0.0.7"));
        Assert.Equal(("10.0.0.7", "10.0.0.0"), (lease.Id, lease.Parent));
        var sync = ToolChangeDescriber.SubjectOf("group-policy", "replicate", P("context", "DC=corp", "sourceId", "6f1c", "partner", "DC2"));
        // sourceId maps to Id, partner to Name and context to Path.
        Assert.Equal(("6f1c", "DC2", "DC=corp"), (sync.Id, sync.Name, sync.Path));

        // The trailing backslash is ignored, so the old name is the last segment, B.
        var rename = Assert.Single(ToolChangeDescriber.ChangesOf("registry", "renamekey", P("path", @"HKLM\A\B\", "newName", "C")));
        Assert.Equal(("name", "B", "C"), (rename.Attr, rename.Old, rename.New));
        Assert.True(Assert.Single(ToolChangeDescriber.ChangesOf("local-users", "local-user-set-password", P("password", "p"))).Secret);

        Assert.Equal("b.txt", ToolChangeDescriber.LeafName(@"C:\a\b.txt"));
        Assert.Equal("a", ToolChangeDescriber.LeafName("/tmp/a/"));
        // A name of only whitespace gives null; a trailing slash is ignored.
        Assert.Null(ToolChangeDescriber.LeafName(" "));
    }

    [Fact]
    public void SnapshotChanges_DeleteEmptiesEverything_RenameKeepsIt_SecretsStayHidden()
    {
        var snap = new Snapshot { StoppedBecause = "keys", ValuesNotListed = 3 };
        var key = new SnapshotKey { Path = @"HKEY_LOCAL_MACHINE\S\A" };
        key.Values.Add(("", RegistryValueKind.DWord, 5));
        key.Values.Add(("Password", RegistryValueKind.String, "hunter2"));
        snap.Keys.Add(key);

        // Each listed key gives one "(key)" row plus one row per value. Here that is 1 + 2 = 3.
        var (deleted, note, notListed) = ToolChangeDescriber.SnapshotChanges(snap, delete: true);
        Assert.Equal(3, deleted.Count);
        Assert.Equal((@"HKEY_LOCAL_MACHINE\S\A", "(key)", (string) null), (deleted[0].Attr, deleted[0].Old, deleted[0].New));
        // An empty value name shows as (Default), and the data as KIND:value.
        Assert.Equal((@"HKEY_LOCAL_MACHINE\S\A\(Default)", "REG_DWORD:5", (string) null), (deleted[1].Attr, deleted[1].Old, deleted[1].New));
        // The Password value is marked secret, and its data is withheld.
        Assert.True(deleted[2].Secret);
        Assert.Null(deleted[2].Old);
        Assert.Contains("keys limit", note);
        Assert.Equal(3, notListed);

        var (renamed, _, _) = ToolChangeDescriber.SnapshotChanges(snap, delete: false);
        // A rename carries the same data over to New instead of emptying it.
        Assert.Equal("REG_DWORD:5", renamed[1].New);
    }

    private sealed class OneValueKey(object value) : IRegistryKeyView
    {
        public (RegistryValueKind Kind, object Value) Value(string name) =>
            name == "v" ? (RegistryValueKind.String, value) : (RegistryValueKind.None, null);
        public string[] ValueNames() => new[] { "v" };
        public string[] SubKeyNames() => Array.Empty<string>();
        public IRegistryKeyView OpenSubKey(string name) => null;
        public void Dispose() { }
    }

    [Fact]
    public void ImportChanges_ReadsWhatEachStepReplaces_AndCutsAtTheCap()
    {
        var ops = new List<RegOp>
        {
            new() { Kind = OpKind.SetValue, KeyPath = @"HKEY_CURRENT_USER\K", Name = "v", Value = "new", ValueKind = RegistryValueKind.String },
            new() { Kind = OpKind.CreateKey, KeyPath = @"HKEY_CURRENT_USER\Gone" },
            new() { Kind = OpKind.DeleteValue, KeyPath = @"HKEY_CURRENT_USER\K", Name = "v" },
        };
        // Only paths ending in \K open. Any other path counts as an absent key.
        RegFile.IRegistryKeyView Open(string path) => path.EndsWith(@"\K") ? new OneValueKey("old") : null;

        // The cap is 2 for three steps, so the last step is only counted. The 10 bytes appear in
        // the note.
        var (changes, note) = ToolChangeDescriber.ImportChanges(new byte[10], ops, Open, 2);
        Assert.Equal(2, changes.Count);
        Assert.Equal((@"HKEY_CURRENT_USER\K\v", "REG_SZ:old", "REG_SZ:new"), (changes[0].Attr, changes[0].Old, changes[0].New));
        // Creating a key that was absent has no old side.
        Assert.Equal((@"HKEY_CURRENT_USER\Gone", (string) null, "(key)"), (changes[1].Attr, changes[1].Old, changes[1].New));
        Assert.Equal("import of 10 bytes, 3 steps; only the first 2 are listed", note);
    }

    /// <summary>
    /// The status is trimmed and compared without case, so " Revoked " makes the session view-only
    /// even with a grant. A null or unknown status leaves the grant to decide.
    /// </summary>
    [Theory]
    [InlineData("ssh", false, true, true, "viewing", false)]      // no consent needed: never view-only
    [InlineData("msra", true, false, true, "interactive", true)]  // paused
    [InlineData("vnc-rs", true, true, false, "interactive", true)] // consent pending
    [InlineData("msra", true, false, false, " Revoked ", true)]
    [InlineData("msra", false, false, false, "interactive", false)]
    [InlineData("msra", false, false, false, "other", true)]      // unknown status: the grant decides
    [InlineData("msra", true, false, false, null, false)]
    public void SharingGate_ViewOnly(string type, bool granted, bool pending, bool paused, string status, bool readOnly)
    {
        Assert.Equal(readOnly, SharingGate.IsReadOnly(type, granted, pending, paused, status));
    }

    [Theory]
    [InlineData(AccessLevel.readOnly, "ssh", "local-user-add", null)]        // Deferred write, GateWrite
    [InlineData(AccessLevel.ask, "msra", "registry", "setvalue")]           // consent not given; Wrapped, as the user
    [InlineData(AccessLevel.readOnly, "rdp", "active-directory", "delete")] // the directory's own denial line
    public void RunTool_RefusesAWrite_InAViewOnlySession_AndRecordsTheRefusal(AccessLevel level, string type, string toolId, string action)
    {
        var provider = new WindowsToolProvider("s-ro") { AccessLevel = level };
        // The session type set here is what the sharing gate reads.
        provider.ClientSetup(null, new SetupData { Type = type });
        // One dictionary carries the parameters of all three tools, so each finds what it needs.
        var p = P("username", "u", "path", @"HKCU\A", "name", "v", "data", "1", "dn", "CN=x,DC=example");
        if (action != null) p["action"] = action;

        var refused = Assert.Throws<UnauthorizedAccessException>(() => provider.RunTool(toolId, p));
        // The refused exception carries the mark saying whether its audit line was recorded.
        ToolAuditFlow.ReadMark(refused, out bool recorded, out string unavailable);
        Assert.True(recorded);
        // Off Windows the log's impersonation check fails and, failing closed, the refusal says its line was not written.
        Assert.Contains(ChangeLogOptions.ImpersonatingReason, unavailable);
    }

    [Fact]
    public void ActiveDirectory_ReadsStatus_AndRefusesAWriteWithoutSignIn()
    {
        var provider = new WindowsToolProvider("s-ad") { AccessLevel = AccessLevel.fullAccess };
        provider.ClientSetup(null, new SetupData { Type = "rdp" });

        // fullAccess alone is not enough: without a sign-in the status reports neither signed in
        // nor writable.
        var status = provider.RunTool("active-directory", P("action", "status")).SelectMany(c => c.Pairs).ToDictionary(x => x.Key, x => x.Value);
        Assert.Equal(("false", "false"), (status["signedIn"], status["writable"]));

        // A write without sign-in comes back as an error chunk instead of the exception an access
        // refusal throws.
        var write = Assert.Single(provider.RunTool("active-directory", P("action", "delete", "dn", "CN=x,DC=example")));
        Assert.StartsWith("Sign in to Active Directory", write.Error);
        Assert.Equal("active-directory", write.ToolId);
    }
}
