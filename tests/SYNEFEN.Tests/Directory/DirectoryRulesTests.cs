using System.DirectoryServices.Protocols;
using System.Reflection;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using Xunit;

namespace SYNEFEN.Tests.ActiveDirectory;

/// <summary>
/// The pure rules the Active Directory jobs rest on: name policy, copy plan, DN helpers, the error
/// map and its markers, lockout and primary group, and the audit flow around one write.
/// </summary>
public class DirectoryRulesTests
{
    /// <summary>
    /// Group SIDs in these tests are this prefix plus "-RID", e.g. Domain + "-512".
    /// </summary>
    private const string Domain = "S-1-5-21-1-2-3";
    private const string Base = "DC=corp,DC=example";

    /// <summary>
    /// Reads alternating key/value arguments. An odd count throws on kv[i + 1], and a repeated key
    /// keeps its last value.
    /// </summary>
    private static Dictionary<string, string> P(params string[] kv)
    {
        var p = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) p[kv[i]] = kv[i + 1];
        return p;
    }

    /// <summary>A directory failure as the LDAP client raises it, with the server's text.</summary>
    private static DirectoryOperationException DirectoryFailure(ResultCode code, string message)
    {
        // ModifyResponse has no public constructor, so the non-public five-parameter one is
        // picked. If its shape changes, Single throws and every test using this helper fails.
        var ctor = typeof(ModifyResponse).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(c => c.GetParameters().Length == 5);
        var response = (DirectoryResponse)ctor.Invoke(new object[] { "CN=x", Array.Empty<DirectoryControl>(), code, message, Array.Empty<Uri>() });
        return new DirectoryOperationException(response, message);
    }

    // ---------------------------------------------------------------- name policy

    [Theory]
    [InlineData("   ", 20, "empty", null, null)]
    [InlineData("a*b*c?\t", 20, "chars", null, "*?\t")]
    [InlineData("host.", 20, "trailing-dot", null, null)]
    [InlineData("abcdefghijklmnopqrstu", 20, "length", 20, null)]
    public void SamRulesReportTheFirstProblemOnly(string sam, int max, string reason, int? reportedMax, string chars)
    {
        // Each row is checked for the first broken rule only. Whitespace counts as empty. Bad
        // characters are reported once each, in order of first appearance: "a*b*c?\t" gives
        // "*?\t". 21 characters against a maximum of 20 reports Max 20.
        var problem = AdNamePolicy.CheckSam(sam, max);
        Assert.Equal((reason, reportedMax, chars), (problem.Reason, problem.Max, problem.Chars));
        var error = AdErrorMap.SamInvalid("sam", sam, problem);
        Assert.Equal(("sam_invalid", reason), (error.Code, error["reason"]));
    }

    [Fact]
    public void NameLimitsPreferTheDirectoryAndGroupsGetTheLongCeiling()
    {
        // " Group " still matches the group ceiling despite its spaces, so 64 characters pass. A
        // computer name fails at 21.
        Assert.Null(AdNamePolicy.CheckSam(new string('g', 64), AdNamePolicy.SamMaxFor(" Group ")));
        Assert.NotNull(AdNamePolicy.CheckSam(new string('u', 21), AdNamePolicy.SamMaxFor("computer")));
        var schema = new Dictionary<string, int> { ["cn"] = 0, ["sn"] = 10 };
        Assert.Equal(64, AdNamePolicy.LimitOf("cn", schema));   // a zero answer falls back to the base schema
        Assert.Equal(10, AdNamePolicy.LimitOf("sn", schema));
        // With no limit known for "comment", even 5000 characters are not reported too long.
        Assert.False(AdNamePolicy.TooLong(new string('x', 5000), AdNamePolicy.LimitOf("comment", schema)));
        var pairs = AdNamePolicy.ToPairs("sam", AdNamePolicy.NameVerdict.Taken("CN=Other," + Base));
        // A Taken verdict flattens to two pairs: the key itself, and key.obj holding the DN that
        // already has the name.
        Assert.Equal(new[] { "sam=taken", "sam.obj=CN=Other," + Base }, pairs.Select(kv => kv.Key + "=" + kv.Value));
    }

    // ---------------------------------------------------------------- copy plan

    [Fact]
    public void UserCopyPlanTakesTheTemplatesStateAndLeavesRiskyGroupsOut()
    {
        var schema = new AdCopyPolicy.CopySchema();
        // "comment" has no copy flag and is also not in the user class's allowed list.
        foreach (var name in new[] { "department", "mail", "profilePath", "userAccountControl", "msExchHomeServerName", "comment" })
            schema.Add(new AdCopyPolicy.SchemaAttribute { Name = name, SearchFlags = name == "comment" ? 0 : AdCopyPolicy.SearchFlagCopy });
        var user = new AdCopyPolicy.SchemaClass { Name = "user" };
        user.Allowed.AddRange(new[] { "department", "mail", "profilePath", "userAccountControl", "msExchHomeServerName" });
        schema.Add(user);

        var t = new AdCopyPolicy.UserTemplate
        {
            Dn = "CN=Template,OU=Staff," + Base, Sam = "jdoe", Classes = { "top", "person", "user" },
            Uac = AdCopyPolicy.UacNormalAccount | AdCopyPolicy.UacAccountDisable | AdCopyPolicy.UacSmartcardRequired | AdCopyPolicy.UacDontExpirePassword,
            PwdLastSet = 0, PrimaryGroupId = 1105,
            Memberships = { "CN=Domain Admins,CN=Users," + Base, "CN=Sales,OU=Groups," + Base, "CN=Remote,DC=other,DC=example", "CN=Hidden,OU=Groups," + Base },
        };
        t.Values["department"] = new List<object> { "Sales" };
        t.Values["mail"] = new List<object> { "jdoe@corp.example" };
        t.Values["profilePath"] = new List<object> { @"\\jdoe\profiles\jdoe\%username%" };
        var groups = new Dictionary<string, AdCopyPolicy.GroupInfo>
        {
            ["CN=Domain Admins,CN=Users," + Base] = new() { Dn = "CN=Domain Admins,CN=Users," + Base, Sid = Domain + "-512", Readable = true },
            ["CN=Sales,OU=Groups," + Base] = new() { Dn = "CN=Sales,OU=Groups," + Base, Name = "Sales", Sid = Domain + "-1200", Readable = true },
            ["CN=Remote,DC=other,DC=example"] = new() { Dn = "CN=Remote,DC=other,DC=example", Readable = true },
        };
        // "attrs" is newline-separated. Only department and mail are asked for.
        var r = AdCopyPolicy.CopyUserRequest.Parse(P("dn", t.Dn, "name", "Smith, Ann", "sam", "asmith", "attrs", "department\nmail"));
        var primary = new AdCopyPolicy.PrimaryInfo { Rid = 1105, Sid = Domain + "-1105", Dn = "CN=Staff,OU=Groups," + Base, Name = "Staff", Readable = true };

        var plan = AdCopyPolicy.PlanUser(r, t, AdCopyPolicy.SchemaRead.Of(schema), groups, primary, Base);

        // The comma in the new name is escaped, and the parent OU comes from the template's DN.
        Assert.Equal(@"CN=Smith\, Ann,OU=Staff," + Base, plan.NewDn);
        // A disabled template gives a disabled copy. PwdLastSet 0 means the password must be
        // changed, and the template's don't-expire bit means it never expires.
        Assert.Equal((false, true, true, false), (plan.Enabled, plan.MustChange, plan.NeverExpires, plan.EnablesAccount));
        // The UAC written on add keeps all four template bits, disable and smartcard included.
        Assert.Equal(AdCopyPolicy.UacNormalAccount | AdCopyPolicy.UacAccountDisable | AdCopyPolicy.UacSmartcardRequired | AdCopyPolicy.UacDontExpirePassword, plan.AddUac);
        // profilePath comes along without being asked. userAccountControl and msExchHomeServerName
        // are copy-flagged but not listed.
        Assert.Equal(new[] { "department", "profilePath" }, plan.Attributes.Select(a => a.Key));
        // Only the path segments after the server are rewritten: "\\jdoe\profiles\jdoe\%username%"
        // becomes "\\jdoe\profiles\asmith\asmith". The leading server segment "jdoe" stays,
        // although it equals the old sAMAccountName.
        Assert.Equal(@"\\jdoe\profiles\asmith\asmith", plan.Attributes[1].Value[0]);
        // mail was asked for and is flagged copyable, yet it is reported as not copyable instead
        // of being copied.
        Assert.Equal(new[] { "mail" }, plan.NotCopyable);
        // Domain Admins is privileged, Remote is in another domain and Hidden could not be read.
        Assert.Equal(new[] { "Sales" }, plan.Groups.Select(g => g.Name));
        // A readable primary group whose RID matches the template is planned with no skip reason.
        Assert.Equal(("Staff", null), (plan.Primary.Name, plan.Primary.Skip));
    }

    [Fact]
    public void AskedGroupsAreEachReportedWithWhyTheyAreSkipped()
    {
        var memberships = new[] { "CN=Domain Admins,CN=Users," + Base, "CN=Remote,DC=other,DC=example", "CN=Sales," + Base };
        var read = new Dictionary<string, AdCopyPolicy.GroupInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["CN=Domain Admins,CN=Users," + Base] = new() { Dn = "CN=Domain Admins,CN=Users," + Base, Sid = Domain + "-512", Readable = true },
            ["CN=Sales," + Base] = new() { Dn = "CN=Sales," + Base, Sid = Domain + "-1200", AdminCount = 1, Readable = true },
        };
        // The lowercase DN of Sales repeats the last entry. Five asked groups give four results,
        // so the duplicate is matched without regard to case. Results follow the asked order.
        var asked = new[] { "CN=Domain Admins,CN=Users," + Base, "CN=Remote,DC=other,DC=example", "CN=Gone," + Base, "cn=sales," + Base.ToLowerInvariant(), "CN=Sales," + Base };
        var planned = AdCopyPolicy.PlanGroups(asked, memberships, read, Base, allowPrivileged: false);
        // Sales is judged privileged because of AdminCount 1, although its RID is ordinary. "Gone"
        // is not among the memberships at all.
        Assert.Equal(new[] { AdCopyPolicy.ReasonPrivilegedNotConfirmed, AdCopyPolicy.ReasonOtherDomain, AdCopyPolicy.ReasonGone, AdCopyPolicy.ReasonPrivilegedNotConfirmed },
            planned.Select(g => g.Skip));
        // allowPrivileged lifts only the privilege skip. Other-domain and gone groups stay
        // skipped.
        Assert.Null(AdCopyPolicy.PlanGroups(asked, memberships, read, Base, allowPrivileged: true)[0].Skip);
    }

    // ---------------------------------------------------------------- DN helpers

    [Theory]
    [InlineData("CN=x,DC=child,OU=y,DC=Corp,DC=Example", "DC=corp,DC=example", false)]
    [InlineData(@"CN=a\,DC=corp,DC=other,DC=example", "DC=corp,DC=example", true)]
    [InlineData("CN=x,DC=other,DC=example", "CN=Configuration", false)]
    public void OtherDomainIsJudgedByTheTrailingDcParts(string dn, string baseDn, bool other)
        => Assert.Equal(other, AdCopyPolicy.IsOtherDomain(dn, baseDn));

    [Fact]
    public void EscapedRdnsKeepHashesSpacesAndControlCharacters()
    {
        // A leading '#', a '+' and a trailing space are each escaped; the inner space is not.
        Assert.Equal(@"\#1 a\+b\ ", AdDn.EscapeRdn("#1 a+b "));
        // A control character is written as a backslash and two hex digits.
        Assert.Equal(@"x\0Ay", AdDn.EscapeRdn("x\ny"));
        // RdnValue must undo EscapeRdn exactly, newline included.
        Assert.Equal("x\ny", AdDn.RdnValue("CN=" + AdDn.EscapeRdn("x\ny")));
    }

    // ---------------------------------------------------------------- error map

    [Fact]
    public void MarkersRoundTripAnyValueAndStayLastAfterTheUnavailableLine()
    {
        // Each value holds a character the marker encoding must carry: ';', an escaped comma, '[',
        // '%', '=' and a newline.
        var error = AdErrorMap.NameTaken("name", "a;b", @"OU=x\,y,DC=corp", "CN=[50%]=odd\nline,DC=corp");
        // The unavailable line is added after the marker text, yet the marker must still be found
        // last. Any other trailing text, as in the [note] case below, makes parsing fail.
        var text = ChangeLogPolicy.WithUnavailable(error.Text, "the disk is full");

        Assert.True(AdErrorMap.TryParseMarker(text, out var sentence, out var code, out var keys));
        Assert.Equal("name_taken", code);
        Assert.Equal(error.Keys, keys);
        Assert.Equal(error.Sentence + " " + ChangeLogPolicy.UnavailableLine("the disk is full"), sentence);
        Assert.False(AdErrorMap.TryParseMarker(error.Text + " [note]", out _, out _, out _));
        Assert.False(AdErrorMap.TryParseMarker("no marker here", out _, out _, out _));
    }

    [Fact]
    public void DirectoryFailuresAreWordedFromTheRequestAndClassified()
    {
        // The same result code with different server text must not count as not-a-member, so the
        // check reads the message too.
        var notMember = DirectoryFailure(ResultCode.UnwillingToPerform, "00000561: SvcErr: DSID-031A1254, problem 5003 (WILL_NOT_PERFORM), data 0");
        var p = P("dn", "CN=Sales," + Base, "member", "CN=Ann," + Base);
        Assert.True(AdErrorMap.IsNotMember(notMember));
        Assert.False(AdErrorMap.IsNotMember(DirectoryFailure(ResultCode.UnwillingToPerform, "0000052D: Constraint violation")));

        var o = AdChangeDescriber.Classify("remove-member", p, notMember, connectionLost: false);
        // The LDAP and Win32 codes in the outcome come from the classification, not from the
        // message text.
        Assert.Equal(("failed", 53, "1377", "group_membership_missing"), (o.Result, o.Ldap, o.Win32, o.Code));
        // The wording is built from the request's "member" and "dn" values, not from the server's
        // text.
        Assert.Equal("'CN=Ann," + Base + "' is not a member of 'CN=Sales," + Base + "'.", o.Error);

        var exists = DirectoryFailure(ResultCode.EntryAlreadyExists, "00000562: UpdErr: DSID-031A11C4, problem 6005 (ENTRY_EXISTS), data 0");
        Assert.True(AdErrorMap.IsAlreadyMember(exists));
        Assert.StartsWith("'CN=Ann," + Base + "' is already a member", AdErrorMap.Describe(new AdErrorMap.AdRequest("add-member", p), exists));
        // A failure with no known meaning gives no description, so the caller falls back to
        // something else.
        Assert.Null(AdErrorMap.Describe(new AdErrorMap.AdRequest("add-member", p), DirectoryFailure(ResultCode.Other, "odd")));
        Assert.Equal("insufficient access rights (LDAP 50, Win32 5)", AdErrorMap.ShortReason(DirectoryFailure(ResultCode.InsufficientAccessRights, "00000005: SecErr: DSID-03152857")));

        // A refusal before any write has result "refused" and no LDAP code. Its marker text must
        // not leak into Error.
        var refused = AdChangeDescriber.Classify("delete", p, new AdRefusalException(AdErrorMap.HasChildren("OU=x," + Base, null)), false);
        Assert.Equal(("refused", "object_has_children", null), (refused.Result, refused.Code, refused.Ldap));
        Assert.DoesNotContain("[ad-error:", refused.Error);
        // When the connection was lost, the result is "unknown" rather than "failed", whatever the
        // exception says.
        Assert.Equal("unknown", AdChangeDescriber.Classify("delete", p, notMember, connectionLost: true).Result);
    }

    // ---------------------------------------------------------------- lockout and primary group

    [Theory]
    [InlineData(0L, -600L, 0L, false)]                   // not locked whatever the duration
    [InlineData(1L, 0L, 1_000_000_000L, true)]           // duration 0: never unlocks by itself
    [InlineData(1L, -600L, 600L, false)]                 // the lockout ends at exactly time + |duration|
    [InlineData(long.MaxValue - 5, -600L, 0L, true)]     // an end past the filetime range has not come
    [InlineData(1L, long.MinValue, 0L, true)]            // a window too wide to measure has not run out
    public void LockoutRunsOutOnTheAgentsClock(long lockoutTime, long duration, long nowOffset, bool locked)
    {
        // A lockoutTime of 1 in the data stands for "locked at start". Offsets and durations are
        // filetime ticks of 100 ns, so -600 means 60 µs, and start + 600 is already unlocked.
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
        var time = lockoutTime == 1L ? start : lockoutTime;
        var now = DateTime.FromFileTimeUtc(start + nowOffset);
        Assert.Equal(locked, AdLockout.IsLockedOut(time, duration, now));
        // Describe must return text exactly when the account counts as locked.
        Assert.Equal(locked, AdLockout.Describe(time, duration, now) != null);
    }

    [Fact]
    public void ALockoutSaysWhenItClearsOrThatItNeverWill()
    {
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var tenMinutes = TimeSpan.FromMinutes(10).Ticks;
        // A -10 min duration checked at 9 min reports the clear time as start plus 10 min.
        Assert.EndsWith("It unlocks by itself at 2026-01-01 00:10:00 UTC.",
            AdLockout.Describe(start.ToFileTimeUtc(), -tenMinutes, start.AddMinutes(9)));
        Assert.Contains("does not unlock accounts automatically", AdLockout.Describe(start.ToFileTimeUtc(), 0, start.AddDays(30)));
    }

    [Fact]
    public void PrimaryGroupIsMatchedBySidWithinTheAccountsDomain()
    {
        // The domain part is compared without regard to case, and RID 513 is built onto the
        // account's own domain.
        Assert.True(AdPrimaryGroup.IsPrimaryGroupOf(Domain + "-1105", 513, Domain.ToLowerInvariant() + "-513"));
        // RID 0 never matches, even against a SID that ends in -0.
        Assert.False(AdPrimaryGroup.IsPrimaryGroupOf(Domain + "-1105", 0, Domain + "-0"));
        // S-1-5-18 has no domain part to build a group SID from.
        Assert.Null(AdPrimaryGroup.GroupSid("S-1-5-18", 513));
        // "+5" is rejected as a RID and gives -1, although plain int parsing would accept it.
        Assert.Equal(-1, AdPrimaryGroup.RidOf("S-1-5-21-1-2-3-+5"));
    }

    [Theory]
    [InlineData(Domain + "-1105", "", 0x80000002L, "has no usable SID")]
    [InlineData("", Domain + "-1200", 0x80000002L, "That account has no usable SID")]
    [InlineData(Domain + "-1105", "S-1-5-21-9-9-9-1200", 0x80000002L, "different domain")]
    [InlineData(Domain + "-1105", Domain + "-1200", 0x2L, "distribution group")]
    [InlineData(Domain + "-1105", Domain + "-1200", 0x80000002L, null)]
    public void SetPrimaryRefusesInOrder(string account, string group, long groupType, string refusal)
    {
        // The checks run in order: account SID, group SID, same domain, then group type. The first
        // row's account is valid, so its text is about the group's SID. 0x2 differs from
        // 0x80000002 only in the top bit and is refused as a distribution group.
        var text = AdPrimaryGroup.RefuseSetPrimary(account, group, groupType, "Staff");
        if (refusal == null) Assert.Null(text);
        else Assert.Contains(refusal, text);
    }

    // ---------------------------------------------------------------- audit flow

    private sealed class RecordedDirectory : IAdAuditDirectory
    {
        /// <summary>
        /// DN keys ignore case, as the directory does.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>> Objects = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Reads = new();
        public string BoundIdentity => @"CORP\helpdesk";
        public string DcHostName => "dc01.corp.example";

        /// <summary>
        /// The before-read asks for the plan's attributes plus the base attributes used to identify
        /// the object.
        /// </summary>
        public AdAuditSnapshot ReadBefore(AdChangeDescriber.Plan plan)
            => Read(plan.Dn, plan.Attributes.Concat(AdChangeDescriber.BaseAttributes).ToList());

        public AdAuditSnapshot ReadAfter(string dn, IReadOnlyCollection<string> attrs) => Read(dn, attrs);

        private AdAuditSnapshot Read(string dn, IReadOnlyCollection<string> attrs)
        {
            Reads.Add(dn + ":" + string.Join(",", attrs));
            var snap = new AdAuditSnapshot { ReadOk = true };
            // An unknown DN throws here; every test object must be added first.
            var entry = Objects[dn];
            snap.Guid = entry["objectGUID"];
            foreach (var a in attrs)
                if (entry.TryGetValue(a, out var v)) snap.Values[a] = v.Split('\n').ToList();
            return snap;
        }
    }

    [Fact]
    public void AuditedWriteLogsTheValueBeforeAndTheValueReadBack()
    {
        const string dn = "CN=Ann,OU=Staff," + Base;
        var ad = new RecordedDirectory();
        ad.Objects[dn] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["objectGUID"] = "6f1c0b2e-0000-4000-8000-000000000001", ["objectClass"] = "top\nperson\nuser",
            ["name"] = "Ann", ["sAMAccountName"] = "ann", ["primaryGroupID"] = "513",
        };
        var log = new List<ChangeLogEntry>();
        var p = P("dn", dn, "group", "CN=Staff,OU=Groups," + Base);

        // The write callback changes the recorded object, so the read-back sees 1105. The last
        // callback answers false throughout.
        var chunks = AdAuditFlow.Run("set-primary-group", p, new ChangeLogEntry { OpId = "op1" }, ad,
            e => { log.Add(e); return ChangeLogWriteResult.Written("changes.jsonl", log.Count, "{}"); },
            () =>
            {
                ad.Objects[dn]["primaryGroupID"] = "1105";
                return new List<AgentToolResultChunk> { new() { ToolId = "active-directory", Lines = { "Staff is now the primary group." }, IsLast = true } };
            },
            _ => false);

        Assert.Equal("Staff is now the primary group.", chunks.Single().Lines.Single());
        // Exactly two log entries: "begin" written before the write, "result" after it.
        Assert.Equal(new[] { "begin", "result" }, log.Select(e => e.Phase));
        var begin = log[0];
        Assert.Equal((@"CORP\helpdesk", "dc01.corp.example", "user", "ann"), (begin.BindAs, begin.Dc, begin.Object.Class, begin.Object.Sam));
        // The begin entry holds the old value and no new one yet.
        Assert.Equal(("primaryGroupID", "513", null), (begin.Changes[0].Attr, begin.Changes[0].Old, begin.Changes[0].New));
        var result = log[1];
        Assert.Equal(("ok", "6f1c0b2e-0000-4000-8000-000000000001", "513", "1105"), (result.Result, result.Object.Guid, result.Changes[0].Old, result.Changes[0].New));
        Assert.Equal("Staff is now the primary group.", result.Note);
        // The after-read asks only for the changed attribute.
        Assert.Equal(dn + ":primaryGroupID", ad.Reads.Last());
    }
}
