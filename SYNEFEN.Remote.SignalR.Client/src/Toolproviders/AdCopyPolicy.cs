/*
 * Turns what was read about a template user or a source group into a copy plan, preview rows and
 * step rows, without contacting a domain controller itself. Request dictionaries are parsed into
 * CopyUserRequest or CopyGroupRequest. Read results arrive as UserTemplate, GroupSource,
 * GroupInfo, PrimaryInfo and a SchemaRead, and PlanUser or PlanGroup combine them into a
 * CopyUserPlan or CopyGroupPlan. WordFor gives each schema attribute a verdict that decides which
 * attributes are written, and PlanGroups applies the membership, other-domain and privileged
 * checks to the group list. During the copy, the caller reports progress as CopyStep objects,
 * AddMembersInBatches drives member writes through delegates, and Rows turns the steps into
 * StepColumns rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Pure policy and planning for the Active Directory account copy tools. Nothing here
    /// touches a domain controller: the method files do the reads and writes and feed the
    /// results in, so the flag arithmetic, the schema rules, the group policy, the path
    /// rewrite and the reply shaping are all testable without one.
    /// </summary>
    internal static class AdCopyPolicy
    {
        // ------------------------------------------------------------------ wire values

        internal const string KindFact = "fact";
        /// <summary>
        /// Kind values fill the first column of every PreviewColumns row: fact rows come from Fact,
        /// primary and attr rows from UserPreviewRows, and group rows from GroupRows.
        /// </summary>
        internal const string KindPrimary = "primary";
        internal const string KindGroup = "group";
        internal const string KindAttr = "attr";

        /// <summary>
        /// The words WordFor returns as an attribute verdict. Only WordCopy lets an attribute be
        /// written. The verdict word also fills the Flags column of attr preview rows.
        /// </summary>
        internal const string WordCopy = "copy";
        internal const string WordExchange = "exchange";
        internal const string WordAdvanced = "advanced";
        internal const string WordSecret = "secret";
        internal const string WordIdentity = "identity";
        internal const string WordSystem = "system";

        /// <summary>
        /// Group flags are joined with commas into the Flags column by GroupRows. FlagDefault marks
        /// only a primary group whose RID is DomainUsersRid.
        /// </summary>
        internal const string FlagPrivileged = "privileged";
        internal const string FlagOtherDomain = "other-domain";
        internal const string FlagDefault = "default";

        /// <summary>
        /// Values of CopyStep.Step. StepMembers rows cover a whole batch or a run of members.
        /// StepMember rows describe one failed member from a replayed batch.
        /// </summary>
        internal const string StepCreate = "create";
        internal const string StepAttributes = "attributes";
        internal const string StepCannotChange = "cannot-change-password";
        internal const string StepMemberOf = "member-of";
        internal const string StepPrimary = "primary-group";
        internal const string StepMembers = "members";
        internal const string StepMember = "member";

        /// <summary>
        /// Values of CopyStep.Result. AddMembersInBatches produces ok, failed and skipped, and
        /// AttributesStep and PrimaryStep produce only ok and failed.
        /// </summary>
        internal const string ResultOk = "ok";
        internal const string ResultAlready = "already";
        internal const string ResultFailed = "failed";
        internal const string ResultSkipped = "skipped";

        /// <summary>
        /// Reason values end up in PlannedGroup.Skip, PlannedPrimary.Skip and CopyStep.Reason.
        /// ReasonGone marks an asked group the source is not a member of, and ReasonStopped marks
        /// the members left untried after AddMembersInBatches gives up.
        /// </summary>
        internal const string ReasonNoPassword = "no-password";
        internal const string ReasonOtherDomain = "other-domain";
        internal const string ReasonPrivilegedNotConfirmed = "privileged-not-confirmed";
        internal const string ReasonGone = "not-a-member-of-template";
        internal const string ReasonNotCopyable = "not-copyable";
        internal const string ReasonStopped = "stopped";

        /// <summary>
        /// Fact names fill the Name column of fact rows, and several also serve as request keys in
        /// the Parse methods. FactProfilePath and FactHomeDirectory double as directory attribute
        /// names: IsPathAttribute, PathFor and UserPreviewRows compare attribute names against
        /// them, so changing their spelling changes which attributes get path rewriting.
        /// </summary>
        internal const string FactClass = "class";
        internal const string FactName = "name";
        internal const string FactSam = "sam";
        internal const string FactUpn = "upn";
        internal const string FactUpnSuffix = "upnSuffix";
        internal const string FactParent = "parent";
        internal const string FactDisabled = "disabled";
        internal const string FactMustChange = "mustChange";
        internal const string FactNeverExpires = "neverExpires";
        internal const string FactCannotChange = "cannotChange";
        internal const string FactSmartcard = "smartcardRequired";
        internal const string FactNotDelegated = "notDelegated";
        internal const string FactReversible = "reversiblePassword";
        internal const string FactDesOnly = "desOnly";
        internal const string FactNoPreauth = "noPreauth";
        internal const string FactProfilePath = "profilePath";
        internal const string FactHomeDirectory = "homeDirectory";
        internal const string FactProtected = "protected";
        internal const string FactMemberOfTotal = "memberOfTotal";
        internal const string FactSchema = "schema";
        internal const string FactSchemaReason = "schemaReason";
        internal const string FactRefuse = "refuse";

        internal const string FactScope = "scope";
        internal const string FactSecurity = "security";
        internal const string FactDescription = "description";
        internal const string FactInfo = "info";
        internal const string FactManagedBy = "managedBy";
        internal const string FactManagedByName = "managedByName";
        internal const string FactMemberCount = "memberCount";

        /// <summary>
        /// Refuse values become the Value of the refuse fact. Both preview builders return right
        /// after adding that row.
        /// </summary>
        internal const string RefuseClass = "class";
        internal const string RefuseBuiltin = "builtin";

        internal const string SchemaOk = "ok";
        internal const string SchemaUnavailable = "unavailable";

        /// <summary>
        /// Exact spellings of the three scopes. NormalizeScope maps any casing to these, ScopeOf
        /// derives them from groupType bits, and GroupTypeOf maps them back.
        /// </summary>
        internal const string ScopeDomainLocal = "DomainLocal";
        internal const string ScopeGlobal = "Global";
        internal const string ScopeUniversal = "Universal";

        // Attribute syntaxes and groupType bits.
        internal const string SyntaxOctetString = "2.5.5.10";
        /// <summary>
        /// IsBinarySyntax treats the octet-string and SID syntaxes as binary. The
        /// security-descriptor syntax makes WordFor answer system, and PresenceOnly hides the value
        /// in a preview.
        /// </summary>
        internal const string SyntaxSid = "2.5.5.17";
        internal const string SyntaxSecurityDescriptor = "2.5.5.15";
        /// <summary>
        /// RefuseGroupSource turns a source down when GroupTypeBuiltin or either application-group
        /// bit is set in its groupType.
        /// </summary>
        internal const long GroupTypeBuiltin = 1;
        internal const long GroupTypeAppBasic = 0x10;
        internal const long GroupTypeAppQuery = 0x20;

        /// <summary>
        /// MemberBatchSize is the default batch length of AddMembersInBatches. MaxFailedMembers is
        /// the number of failed single adds after which it gives up. DisplayCapBytes is the UTF-8
        /// limit DisplayValue passes to CutBytes.
        /// </summary>
        internal const int MemberBatchSize = 500;
        internal const int MaxFailedMembers = 200;
        internal const int DisplayCapBytes = 2048;

        // userAccountControl bits the flags API may set.
        internal const long UacAccountDisable = 0x2;
        internal const long UacReversible = 0x80;
        internal const long UacNormalAccount = 0x200;
        internal const long UacDontExpirePassword = 0x10000;
        internal const long UacSmartcardRequired = 0x40000;
        internal const long UacNotDelegated = 0x100000;
        internal const long UacDesOnly = 0x200000;
        internal const long UacNoPreauth = 0x400000;
        // SMARTCARD_REQUIRED and NOT_DELEGATED: carried over from the template unless the caller names flags.
        internal const long CarriedBits = 0x140000;
        // The flags that weaken an account.
        internal const long WeakBits = UacReversible | UacDesOnly | UacNoPreauth;

        // searchFlags / systemFlags bits.
        internal const long SearchFlagCopy = 0x10;
        /// <summary>
        /// WordFor gives no verdict at all unless SearchFlagCopy is set in an attribute's
        /// searchFlags, and it judges any attribute with SystemFlagConstructed set in systemFlags
        /// as system.
        /// </summary>
        internal const long SystemFlagConstructed = 0x4;

        /// <summary>
        /// A template whose primary group has this RID gets no planned primary-group move, and its
        /// primary preview row is flagged default.
        /// </summary>
        private const long DomainUsersRid = 513;

        /// <summary>
        /// Caps three things: how many memberships GroupsToRead and an unselected PlanGroups take,
        /// in the order given, and how many entries a groups parameter may name before Dns throws.
        /// </summary>
        internal static int MaxGroups => 2000;

        /// <summary>
        /// Column orders of the two row shapes. Row builds PreviewColumns rows and CopyStep.ToRow
        /// builds StepColumns rows, so a column added to either list needs the matching builder
        /// changed as well.
        /// </summary>
        internal static readonly IReadOnlyList<string> PreviewColumns = new[] { "Kind", "Name", "Value", "Dn", "Flags", "Detail" };
        internal static readonly IReadOnlyList<string> StepColumns = new[] { "Step", "Result", "Target", "Name", "Count", "Reason", "Error" };
        /// <summary>
        /// Each list below enumerates the wire values of one kind in declaration order, drawn from
        /// the constants above.
        /// </summary>
        internal static readonly IReadOnlyList<string> AttrWords = new[] { WordCopy, WordExchange, WordAdvanced, WordSecret, WordIdentity, WordSystem };
        internal static readonly IReadOnlyList<string> GroupFlags = new[] { FlagPrivileged, FlagOtherDomain, FlagDefault };
        internal static readonly IReadOnlyList<string> Steps = new[] { StepCreate, StepAttributes, StepCannotChange, StepMemberOf, StepPrimary, StepMembers, StepMember };
        internal static readonly IReadOnlyList<string> Results = new[] { ResultOk, ResultAlready, ResultFailed, ResultSkipped };
        internal static readonly IReadOnlyList<string> Reasons = new[] { ReasonNoPassword, ReasonOtherDomain, ReasonPrivilegedNotConfirmed, ReasonGone, ReasonNotCopyable, ReasonStopped };
        internal static readonly IReadOnlyList<string> UserFacts = new[] { FactClass, FactName, FactSam, FactUpn, FactUpnSuffix, FactParent, FactDisabled, FactMustChange,
            FactNeverExpires, FactCannotChange, FactSmartcard, FactNotDelegated, FactReversible, FactDesOnly, FactNoPreauth, FactProfilePath, FactHomeDirectory,
            FactProtected, FactMemberOfTotal, FactSchema, FactSchemaReason, FactRefuse };
        internal static readonly IReadOnlyList<string> GroupFacts = new[] { FactClass, FactName, FactSam, FactParent, FactScope, FactSecurity, FactDescription,
            FactInfo, FactManagedBy, FactManagedByName, FactMemberCount, FactProtected, FactMemberOfTotal, FactRefuse };

        // Attributes the system owns; a copy never writes them.
        private static readonly HashSet<string> SystemNamed = new(StringComparer.OrdinalIgnoreCase)
        {
            "memberOf", "primaryGroupID", "userAccountControl", "pwdLastSet", "accountNameHistory",
            "adminCount", "objectClass", "objectCategory", "nTSecurityDescriptor", "instanceType",
            "msDS-AllowedToDelegateTo", "msDS-AllowedToActOnBehalfOfOtherIdentity"
        };

        // Names the operator almost certainly does not want a second account to share.
        private static readonly HashSet<string> Identity = new(StringComparer.OrdinalIgnoreCase)
        {
            "cn", "name", "distinguishedName", "sAMAccountName", "userPrincipalName", "displayName",
            "givenName", "sn", "initials", "objectSid", "sIDHistory", "objectGUID", "mail",
            "proxyAddresses", "mailNickname", "targetAddress", "legacyExchangeDN", "employeeID",
            "employeeNumber", "uid", "uidNumber", "userCertificate", "userSMIMECertificate",
            "altSecurityIdentities", "servicePrincipalName", "msDS-ExternalDirectoryObjectId"
        };

        // What counts as privileged: AdminCount=1, or a well-known privileged builtin or domain RID.
        private static readonly long[] PrivilegedBuiltinRids = { 544, 548, 549, 550, 551 };
        /// <summary>
        /// IsPrivileged checks the builtin list only for SIDs in the S-1-5-32 domain, and the
        /// domain list only for domains starting with S-1-5-21-.
        /// </summary>
        private static readonly long[] PrivilegedDomainRids = { 512, 518, 519 };

        // ------------------------------------------------------------------ user flags

        // Wire names of the flags uacFlags may name, with the bit each sets; Risky marks the weakening ones.
        internal static readonly IReadOnlyList<(string Name, long Bit, bool Risky)> UacFlagNames =
            new (string Name, long Bit, bool Risky)[]
            {
                ("smartcard-required",    UacSmartcardRequired, false),
                ("not-delegated",         UacNotDelegated,      false),
                ("reversible-password",   UacReversible,        true),
                ("des-only",              UacDesOnly,           true),
                ("no-preauth",            UacNoPreauth,         true)
            };

        /// <summary>
        /// Resolve a comma-separated list of flag wire names to the userAccountControl bits they set.
        /// Unknown names are rejected rather than ignored.
        /// </summary>
        internal static long ParseUacFlags(string raw)
        {
            // Blank entries between commas are skipped, so null, empty or "des-only,," all parse
            // without error. The result is the OR of the named bits. For example,
            // "Smartcard-Required, no-preauth" gives 0x40000 | 0x400000 = 0x440000, because names
            // are trimmed and matched case-insensitively.
            long bits = 0;
            foreach (string part in (raw ?? string.Empty).Split(','))
            {
                string name = part.Trim();
                if (name.Length == 0) continue;
                (string Name, long Bit, bool Risky)? hit = null;
                foreach ((string Name, long Bit, bool Risky) f in UacFlagNames)
                    if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) { hit = f; break; }
                // A single unknown name aborts the whole parse. CopyUserRequest.Parse therefore
                // surfaces it as an ArgumentException before anything is planned.
                if (!hit.HasValue) throw new ArgumentException("Unknown userAccountControl flag '" + name + "' in uacFlags. Known: " + string.Join(", ", UacFlagNames.Select(f => f.Name)) + ".");
                bits |= hit.Value.Bit;
            }
            return bits;
        }

        /// <summary>
        /// The userAccountControl an account is created with: a disabled normal account, plus the
        /// asked flags the template also has (weak or carried bits only), plus DONT_EXPIRE_PASSWORD
        /// when the password never expires.
        /// </summary>
        internal static long AddUac(long templateUac, long asked, bool neverExpires) =>
            UacAccountDisable | UacNormalAccount | (templateUac & asked & (WeakBits | CarriedBits)) | (neverExpires ? UacDontExpirePassword : 0);

        /// <summary>
        /// Inverse of ParseUacFlags. It lists the wire names of the table bits set in uac, in
        /// UacFlagNames order, and ignores bits outside the table such as ACCOUNTDISABLE and
        /// NORMAL_ACCOUNT.
        /// </summary>
        internal static List<string> FlagNamesOf(long uac) => UacFlagNames.Where(f => (uac & f.Bit) != 0).Select(f => f.Name).ToList();

        // ------------------------------------------------------------------ attributes

        internal static bool IsIdentityAttribute(string name) => Identity.Contains(name);

        /// <summary>
        /// Case-insensitive test against the fixed system-owned list. WordFor turns a match into
        /// the system verdict.
        /// </summary>
        internal static bool IsSystemNamed(string name) => SystemNamed.Contains(name);

        /// <summary>
        /// Matches profilePath and homeDirectory in any casing. These two values go through PathFor
        /// and SubstitutePath instead of being copied verbatim.
        /// </summary>
        internal static bool IsPathAttribute(string name) =>
            string.Equals(name, FactProfilePath, StringComparison.OrdinalIgnoreCase) || string.Equals(name, FactHomeDirectory, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Exact, case-sensitive OID match against the octet-string and SID syntaxes.
        /// </summary>
        internal static bool IsBinarySyntax(string syntax) =>
            string.Equals(syntax, SyntaxOctetString, StringComparison.Ordinal) || string.Equals(syntax, SyntaxSid, StringComparison.Ordinal);

        /// <summary>
        /// Compiled schema of one directory: what each attribute may be, and what each class may
        /// hold. The planner and the verdict function only ever read it.
        /// </summary>
        internal sealed class CopySchema
        {
            // Per class: the attributes it may hold directly or through an ancestor or auxiliary class.
            private readonly Dictionary<string, HashSet<string>> _allowed = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Both maps are keyed case-insensitively by name, and Add replaces an entry with the
            /// same name. Fill both before the first AllowedOn call, because AllowedOn caches its
            /// answer per class and never recomputes it.
            /// </summary>
            public Dictionary<string, SchemaAttribute> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, SchemaClass> Classes { get; } = new(StringComparer.OrdinalIgnoreCase);

            public void Add(SchemaAttribute a) => Attributes[a.Name] = a;
            public void Add(SchemaClass c) => Classes[c.Name] = c;

            /// <summary>Everything the named class may hold directly, including what its ancestors and its auxiliary classes add.</summary>
            public HashSet<string> AllowedOn(string className)
            {
                // A cache hit returns the stored set itself, so callers share one instance and
                // must not change it.
                if (_allowed.TryGetValue(className, out HashSet<string>? cached)) return cached;
                HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
                // Breadth-first walk over SubClassOf and Auxiliary links. The seen set stops a
                // class reached twice, or through a cycle, from being expanded again. Names
                // missing from Classes add nothing. For example, a class whose superclass and
                // auxiliary class each allow two attributes yields the union of its own list and
                // those four.
                HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
                Queue<string> queue = new();
                queue.Enqueue(className);
                while (queue.Count > 0)
                {
                    string name = queue.Dequeue();
                    if (!seen.Add(name) || !Classes.TryGetValue(name, out SchemaClass? c)) continue;
                    foreach (string a in c.Allowed) set.Add(a);
                    if (!string.IsNullOrEmpty(c.SubClassOf)) queue.Enqueue(c.SubClassOf);
                    foreach (string aux in c.Auxiliary) queue.Enqueue(aux);
                }
                // The result is cached even for an unknown class, which yields an empty set.
                // WordFor then judges every copy-marked attribute that reaches its last check as
                // system for that class.
                _allowed[className] = set;
                return set;
            }
        }

        /// <summary>
        /// One attribute definition, holding the schema properties WordFor judges.
        /// </summary>
        internal sealed class SchemaAttribute
        {
            public string Name { get; set; } = string.Empty;
            public string Syntax { get; set; } = string.Empty;
            public long SearchFlags { get; set; }
            public long SystemFlags { get; set; }
            public bool SystemOnly { get; set; }
            /// <summary>
            /// Null means the attribute is not linked. An odd value, the back-link side of a linked
            /// pair, makes WordFor answer system.
            /// </summary>
            public int? LinkId { get; set; }
            public bool Defunct { get; set; }
            public int OmSyntax { get; set; }
        }

        /// <summary>
        /// Allowed lists what the class itself may hold. AllowedOn adds what SubClassOf and
        /// Auxiliary contribute, recursively.
        /// </summary>
        internal sealed class SchemaClass
        {
            public string Name { get; set; } = string.Empty;
            public List<string> Auxiliary { get; } = new();
            public List<string> Allowed { get; } = new();
            public string? SubClassOf { get; set; }
        }

        /// <summary>
        /// The schema as the planner sees it. A failure carries a reason so the operator can tell
        /// an unread schema apart from an account that has no extra attributes.
        /// </summary>
        internal sealed class SchemaRead
        {
            /// <summary>
            /// The factories set exactly one of Schema and Reason, and Ok is true only when Schema
            /// is set. Unavailable replaces a blank reason with fixed text, so a failed read always
            /// has a reason for PlanUser and UserPreviewRows to print.
            /// </summary>
            public CopySchema? Schema { get; private set; }
            public string? Reason { get; private set; }
            public bool Ok => Schema is not null;
            internal static SchemaRead Of(CopySchema schema) => new() { Schema = schema };
            internal static SchemaRead Unavailable(string reason) => new() { Reason = string.IsNullOrWhiteSpace(reason) ? "the schema could not be read" : reason };
        }

        /// <summary>
        /// The verdict for one attribute, or null when the schema does not mark it to be copied.
        /// Only attributes whose verdict is "copy" are ever written; the checks run in a fixed
        /// order, so an Exchange attribute is reported as such before any system rule applies.
        /// </summary>
        internal static string? WordFor(CopySchema schema, SchemaAttribute a, string className = "user")
        {
            // Without the copy bit the attribute gets no verdict, so it never appears in Verdicts,
            // the preview lists or ValuesForCopy.
            if ((a.SearchFlags & SearchFlagCopy) == 0) return null;
            string name = a.Name;
            // Checks run top to bottom and the first match wins. An msExch attribute that is also
            // system-only reports exchange. An identity attribute such as mail reports identity
            // even when the class cannot hold it.
            if (name.StartsWith("msExch", StringComparison.OrdinalIgnoreCase)) return WordExchange;
            if (string.Equals(name, "showInAdvancedViewOnly", StringComparison.OrdinalIgnoreCase)) return WordAdvanced;
            // Secret detection goes through AdReadPolicy twice: an exact name list and a
            // name-pattern test.
            if (AdReadPolicy.IsSecretAttribute(name) || AdReadPolicy.LooksLikeSecret(name)) return WordSecret;
            if (IsIdentityAttribute(name)) return WordIdentity;
            // Any one condition makes the verdict system: a system-owned name, a systemOnly or
            // constructed attribute, an odd linkId, a defunct attribute, the security-descriptor
            // syntax, or an attribute that AllowedOn says the class cannot hold. Only attributes
            // that pass all of these reach copy.
            if (IsSystemNamed(name) || a.SystemOnly || (a.SystemFlags & SystemFlagConstructed) != 0 || a.LinkId.HasValue && (a.LinkId.Value & 1) == 1 || a.Defunct || string.Equals(a.Syntax, SyntaxSecurityDescriptor, StringComparison.Ordinal) || !schema.AllowedOn(className).Contains(name)) return WordSystem;
            return WordCopy;
        }

        /// <summary>
        /// Judges every schema attribute for className and keeps those that get a verdict, sorted
        /// case-insensitively by name. All callers in this class use the default class user.
        /// </summary>
        internal static List<KeyValuePair<string, string>> Verdicts(CopySchema schema, string className = "user")
        {
            List<KeyValuePair<string, string>> rows = new();
            foreach (SchemaAttribute a in schema.Attributes.Values)
            {
                string? word = WordFor(schema, a, className);
                if (word is not null) rows.Add(new KeyValuePair<string, string>(a.Name, word));
            }
            return rows.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// ValuesForPreview and PresenceForPreview split the verdict list into two disjoint parts.
        /// Secret-verdict and security-descriptor attributes are presence only, and the rest may
        /// show values.
        /// </summary>
        internal static List<string> ValuesForPreview(CopySchema schema)
        {
            return Verdicts(schema).Where(v => !PresenceOnly(schema, v.Key)).Select(v => v.Key).ToList();
        }

        internal static List<string> PresenceForPreview(CopySchema schema)
        {
            return Verdicts(schema).Where(v => PresenceOnly(schema, v.Key)).Select(v => v.Key).ToList();
        }

        /// <summary>
        /// Recomputes the verdict with the default class. The name must be a key of
        /// schema.Attributes, which holds for names taken from Verdicts.
        /// </summary>
        private static bool PresenceOnly(CopySchema schema, string name) =>
            WordFor(schema, schema.Attributes[name]) == WordSecret || string.Equals(schema.Attributes[name].Syntax, SyntaxSecurityDescriptor, StringComparison.Ordinal);

        /// <summary>
        /// Which attributes a copy writes. With no selection every "copy" attribute is taken;
        /// otherwise only the asked ones whose verdict is "copy", and the others are reported in
        /// notCopyable. The two path attributes are always taken when copyable.
        /// </summary>
        internal static List<string> ValuesForCopy(CopySchema schema, IReadOnlyCollection<string>? asked, out List<string> notCopyable)
        {
            // Every name returned comes from copyable, so the result uses the schema's spelling
            // rather than the caller's.
            List<KeyValuePair<string, string>> verdicts = Verdicts(schema);
            HashSet<string> copyable = new(verdicts.Where(v => v.Value == WordCopy).Select(v => v.Key), StringComparer.OrdinalIgnoreCase);
            notCopyable = new List<string>();
            List<string> picked = new();
            // A null selection means every copyable attribute. notCopyable then stays empty,
            // because nothing was asked for by name.
            if (asked is null)
            {
                picked.AddRange(verdicts.Where(v => v.Value == WordCopy).Select(v => v.Key));
            }
            else
            {
                foreach (string name in asked)
                {
                    // An asked path attribute is skipped here. The loop below adds it when
                    // copyable, so asking for one never duplicates it, and a non-copyable one is
                    // dropped without entering notCopyable.
                    if (IsPathAttribute(name)) continue;
                    string? hit = copyable.FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
                    if (hit is not null)
                    {
                        if (!picked.Contains(hit, StringComparer.OrdinalIgnoreCase)) picked.Add(hit);
                        continue;
                    }
                    // Anything asked that is not copyable is reported once, in the caller's
                    // spelling. That covers names unknown to the schema and names with a non-copy
                    // verdict.
                    if (!notCopyable.Contains(name, StringComparer.OrdinalIgnoreCase)) notCopyable.Add(name);
                }
                // Both path attributes are added whenever copyable, asked or not. For example, if
                // department and profilePath have the copy verdict, asking for department and
                // objectSid gives picked {department, profilePath} and notCopyable {objectSid}.
                foreach (string p in copyable.Where(IsPathAttribute))
                    if (!picked.Contains(p, StringComparer.OrdinalIgnoreCase)) picked.Add(p);
            }
            // Sorted case-insensitively, so the attribute order in a plan does not depend on the
            // order of the request.
            return picked.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ------------------------------------------------------------------ path rewriting

        /// <summary>
        /// Re-aim a copied profile or home-directory path at the new account: %username% is
        /// replaced, and every path segment equal to the template's account name (compared
        /// case-insensitively) becomes the new account name. The server part of a UNC path is
        /// never rewritten.
        /// </summary>
        internal static string SubstitutePath(string value, string? templateSam, string? newSam)
        {
            // A null or empty value gives an empty string, which PlanUser treats as nothing to
            // write.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            string target = newSam ?? string.Empty;
            // %username% is replaced first, in any casing, so the segment pass below already sees
            // the new name in its place.
            string rewritten = ReplaceUserName(value, target);
            // Both backslash and forward-slash UNC prefixes count. The test runs on the string
            // after the %username% replacement.
            bool unc = rewritten.StartsWith(@"\\", StringComparison.Ordinal) || rewritten.StartsWith("//", StringComparison.Ordinal);
            StringBuilder sb = new(rewritten.Length + 16);
            StringBuilder segment = new();
            int index = 0;
            void Flush()
            {
                // The first segment of a UNC path is the server and keeps its name.
                string piece = segment.ToString();
                // index counts the segments flushed so far. Only segment 0 of a UNC path is
                // protected, so on a relative path like tmpl\docs the first segment is renamed
                // too.
                if (!(unc && index == 0) && !string.IsNullOrEmpty(templateSam) && string.Equals(piece, templateSam, StringComparison.OrdinalIgnoreCase)) piece = target;
                sb.Append(piece);
                segment.Clear();
                index++;
            }
            int start = 0;
            if (unc)
            {
                // The two leading separators are copied unchanged and skipped. The server name
                // therefore becomes segment 0 instead of being preceded by two empty segments.
                sb.Append(rewritten, 0, 2);
                start = 2;
            }
            // Worked example: value \\tmpl\share\Tmpl\%username% with templateSam tmpl and newSam
            // copy1. The server tmpl is kept, Tmpl matches case-insensitively, and the result is
            // \\tmpl\share\copy1\copy1. Each separator is written back exactly as found, so mixed
            // slashes survive.
            for (int i = start; i < rewritten.Length; i++)
            {
                char c = rewritten[i];
                if (c == '\\' || c == '/')
                {
                    Flush();
                    sb.Append(c);
                    continue;
                }
                segment.Append(c);
            }
            // Flushes the last segment. A trailing separator leaves an empty segment here, which
            // never matches a non-empty templateSam.
            Flush();
            return sb.ToString();
        }

        /// <summary>
        /// Case-insensitive, non-overlapping replacement from left to right. Inserted text is not
        /// searched again.
        /// </summary>
        private static string ReplaceUserName(string value, string replacement)
        {
            StringBuilder sb = new(value.Length);
            int index = 0;
            while (true)
            {
                int hit = value.IndexOf("%username%", index, StringComparison.OrdinalIgnoreCase);
                if (hit < 0) break;
                sb.Append(value, index, hit - index).Append(replacement);
                index = hit + "%username%".Length;
            }
            return sb.Append(value, index, value.Length - index).ToString();
        }

        /// <summary>
        /// adminCount 1 alone makes a SID privileged, without looking at the SID at all.
        /// </summary>
        internal static bool IsPrivileged(string? sid, long? adminCount)
        {
            if (adminCount == 1) return true;
            string? domain = AdPrimaryGroup.DomainSidOf(sid);
            long rid = AdPrimaryGroup.RidOf(sid);
            // A SID that AdPrimaryGroup cannot split, giving a null domain or a negative RID, is
            // treated as not privileged.
            if (domain is null || rid < 0) return false;
            // Builtin SIDs are checked against PrivilegedBuiltinRids. Other domains count only
            // when they are S-1-5-21- domains with a RID in PrivilegedDomainRids.
            if (string.Equals(domain, "S-1-5-32", StringComparison.OrdinalIgnoreCase)) return PrivilegedBuiltinRids.Contains(rid);
            return domain.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) && PrivilegedDomainRids.Contains(rid);
        }

        /// <summary>
        /// The domain a distinguished name belongs to, as lowercased dc= components in order.
        /// The components come from AdDn, so escaped commas survive the split.
        /// </summary>
        internal static string DomainSuffix(string? dn)
        {
            // Splits at unescaped commas only. For example, CN=a\, b,DC=corp,DC=local gives three
            // RDNs, not four.
            List<string> parts = new();
            string rest = dn ?? string.Empty;
            while (rest.Length > 0)
            {
                int comma = AdDn.FirstUnescapedComma(rest);
                parts.Add(comma < 0 ? rest : rest.Substring(0, comma));
                rest = comma < 0 ? string.Empty : rest.Substring(comma + 1);
            }
            // The domain is the run of trailing dc components; a dc= RDN in the middle does not count.
            List<string> trailing = new();
            // Walks from the end and stops at the first RDN that is not DC.
            // DC=x,OU=Staff,DC=Corp,DC=Local gives dc=corp,dc=local. Values are trimmed and
            // lowercased so case and spacing differences compare equal, and a dn with no trailing
            // DC gives an empty string.
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                if (!string.Equals(AdDn.RdnType(parts[i]), "DC", StringComparison.OrdinalIgnoreCase)) break;
                trailing.Insert(0, "dc=" + AdDn.RdnValue(parts[i]).Trim().ToLowerInvariant());
            }
            return string.Join(",", trailing);
        }

        /// <summary>
        /// Compares the two suffixes ordinally after DomainSuffix's lowercasing. An empty base
        /// suffix turns the check off. A dn with no DC part counts as another domain whenever the
        /// base has one.
        /// </summary>
        internal static bool IsOtherDomain(string? dn, string baseDn)
        {
            string domain = DomainSuffix(baseDn);
            if (domain.Length == 0) return false;
            return !string.Equals(DomainSuffix(dn), domain, StringComparison.Ordinal);
        }

        // A group in the copy's own domain that could not be read counts as privileged too.
        internal static bool CountsAsPrivileged(GroupInfo g, string baseDn) =>
            IsPrivileged(g.Sid, g.AdminCount) || (!g.Readable && !IsOtherDomain(g.Dn, baseDn));

        /// <summary>
        /// A group can get both flags. An unreadable group in another domain gets only
        /// other-domain, because CountsAsPrivileged exempts it.
        /// </summary>
        internal static List<string> FlagsOf(GroupInfo g, string baseDn)
        {
            List<string> flags = new();
            if (CountsAsPrivileged(g, baseDn)) flags.Add(FlagPrivileged);
            if (IsOtherDomain(g.Dn, baseDn)) flags.Add(FlagOtherDomain);
            return flags;
        }

        // ------------------------------------------------------------------ groups

        internal static string ScopeOf(long? groupType)
        {
            // Tests Universal (8), then DomainLocal (4), then Global (2), so the first bit found
            // in that order wins. A null or zero groupType, or one with none of the three bits,
            // gives an empty scope, which PlanGroup replaces with the source's fallback Global.
            long type = groupType ?? 0;
            if ((type & 8) != 0) return ScopeUniversal;
            if ((type & 4) != 0) return ScopeDomainLocal;
            if ((type & 2) != 0) return ScopeGlobal;
            return string.Empty;
        }

        /// <summary>The groups to read: all memberships (capped) when none were asked, else the asked ones that are memberships.</summary>
        internal static List<string> GroupsToRead(IReadOnlyList<string>? asked, IReadOnlyList<string> memberships)
        {
            // With no selection, takes the first MaxGroups memberships in the given order. With a
            // selection, keeps the asked dns that are memberships, matched case-insensitively, and
            // drops duplicates while keeping the first spelling.
            if (asked is null) return memberships.Take(MaxGroups).ToList();
            HashSet<string> member = new(memberships, StringComparer.OrdinalIgnoreCase);
            return asked.Where(member.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The group list of a copy. With no selection, every membership in the same domain that
        /// is not privileged is taken. With a selection, each asked group is reported, skipped
        /// when it is not a membership of the source, lives in another domain, or is privileged
        /// without confirmation.
        /// </summary>
        internal static List<PlannedGroup> PlanGroups(IReadOnlyList<string>? asked, IReadOnlyList<string> memberships, IReadOnlyDictionary<string, GroupInfo> read, string baseDn, bool allowPrivileged)
        {
            // A group missing from the read map becomes an unreadable GroupInfo.
            // CountsAsPrivileged then treats it as privileged unless it lies in another domain.
            GroupInfo Info(string dn) => read.TryGetValue(dn, out GroupInfo? found) ? found : GroupInfo.Unread(dn);
            List<PlannedGroup> planned = new();
            // With no selection, excluded groups are dropped without a skip entry. Other-domain
            // and privileged memberships never appear, and allowPrivileged has no effect.
            if (asked is null)
            {
                foreach (string dn in memberships.Take(MaxGroups))
                {
                    GroupInfo g = Info(dn);
                    if (!IsOtherDomain(g.Dn, baseDn) && !CountsAsPrivileged(g, baseDn)) planned.Add(ToPlanned(g, null));
                }
                return planned;
            }
            HashSet<string> member = new(memberships, StringComparer.OrdinalIgnoreCase);
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (string dn in asked)
            {
                // Duplicate asked dns are compared case-insensitively, and only the first is
                // reported.
                if (!seen.Add(dn)) continue;
                if (!member.Contains(dn))
                {
                    // A group the source is not a member of is reported with its RDN only. It is
                    // never looked up in the read map.
                    planned.Add(ToPlanned(GroupInfo.Unread(dn), ReasonGone));
                    continue;
                }
                GroupInfo g = Info(dn);
                // Other-domain is checked before privileged. A privileged group in another domain
                // is reported as other-domain and stays skipped even with allowPrivileged.
                if (IsOtherDomain(g.Dn, baseDn)) planned.Add(ToPlanned(g, ReasonOtherDomain));
                else if (CountsAsPrivileged(g, baseDn) && !allowPrivileged) planned.Add(ToPlanned(g, ReasonPrivilegedNotConfirmed));
                else planned.Add(ToPlanned(g, null));
            }
            return planned;
        }

        /// <summary>
        /// Copies the identity fields. A null skip means the group is to be added.
        /// </summary>
        internal static PlannedGroup ToPlanned(GroupInfo g, string? skip) => new() { Dn = g.Dn, Name = g.Name, Sam = g.Sam, Skip = skip };

        /// <summary>The structural class of an object: the last entry of its objectClass list.</summary>
        internal static string StructuralClass(IReadOnlyList<string>? classes)
        {
            // The last objectClass entry is taken as the most specific one. A null or empty list
            // gives an empty class, which both refuse checks reject.
            if (classes is null || classes.Count <= 0) return string.Empty;
            return classes[classes.Count - 1];
        }

        internal static string? RefuseUserTemplate(IReadOnlyList<string>? classes)
        {
            // Only a structural class of exactly user, in any casing, is accepted. An object whose
            // class list ends in another class, such as computer, is refused.
            if (!string.Equals(StructuralClass(classes), "user", StringComparison.OrdinalIgnoreCase)) return RefuseClass;
            return null;
        }

        internal static string? RefuseGroupSource(IReadOnlyList<string>? classes, long groupType, out string className)
        {
            // className reports the structural class, except for application groups, where it is
            // replaced with a label the caller can show.
            className = StructuralClass(classes);
            if (!string.Equals(className, KindGroup, StringComparison.OrdinalIgnoreCase)) return RefuseClass;
            // The builtin bit is checked before the application bits, so a builtin source is
            // always refused as builtin.
            if ((groupType & GroupTypeBuiltin) != 0) return RefuseBuiltin;
            if ((groupType & (GroupTypeAppBasic | GroupTypeAppQuery)) != 0)
            {
                className = "application group";
                return RefuseClass;
            }
            return null;
        }

        /// <summary>
        /// Trims and matches case-insensitively. Anything else, including null and blank, gives
        /// null, which CopyGroupRequest.Parse turns into an error only when a value was sent.
        /// </summary>
        internal static string? NormalizeScope(string? raw)
        {
            string text = (raw ?? string.Empty).Trim();
            if (string.Equals(text, ScopeDomainLocal, StringComparison.OrdinalIgnoreCase)) return ScopeDomainLocal;
            if (string.Equals(text, ScopeGlobal, StringComparison.OrdinalIgnoreCase)) return ScopeGlobal;
            if (string.Equals(text, ScopeUniversal, StringComparison.OrdinalIgnoreCase)) return ScopeUniversal;
            return null;
        }

        /// <summary>
        /// Maps a scope to groupType bits, with anything unrecognised falling back to Global (2).
        /// For example, GroupTypeOf("universal", true) = 8 | int.MinValue = -2147483640.
        /// </summary>
        internal static int GroupTypeOf(string scope, bool security)
        {
            int type = NormalizeScope(scope) switch
            {
                ScopeDomainLocal => 4,
                ScopeUniversal => 8,
                _ => 2
            };
            // int.MinValue has only the top bit set, which is the bit the security flag occupies
            // in groupType.
            if (security) type |= int.MinValue;
            return type;
        }

        /// <summary>
        /// What the read found out about one group. A group that could not be read carries its
        /// dn and RDN only and is not Readable.
        /// </summary>
        internal sealed class GroupInfo
        {
            public string Dn { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Sam { get; set; } = string.Empty;
            public long? GroupType { get; set; }
            public long? AdminCount { get; set; }
            public string? Sid { get; set; }
            public bool Readable { get; set; }
            /// <summary>
            /// An unread group has only Dn and Name, from its RDN. Sam stays empty, Readable is
            /// false, and GroupType, AdminCount and Sid stay null.
            /// </summary>
            internal static GroupInfo Unread(string dn) => new() { Dn = dn, Name = AdDn.RdnValue(dn) };
        }

        /// <summary>One entry of the group list as the result reports it.</summary>
        internal sealed class PlannedGroup
        {
            public string Dn { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Sam { get; set; } = string.Empty;
            public string? Skip { get; set; }
        }

        internal sealed class CopyUserRequest
        {
            /// <summary>
            /// Null nullable flags mean "take the template's value": PlanUser derives Enabled,
            /// MustChange, NeverExpires, CannotChange and PrimaryGroup from the template when they
            /// are null.
            /// </summary>
            public string Dn { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Sam { get; set; } = string.Empty;
            public string? Upn { get; set; }
            public string? GivenName { get; set; }
            public string? Surname { get; set; }
            public string? Initials { get; set; }
            public bool HasPassword { get; set; }
            public bool? Enabled { get; set; }
            public bool? MustChange { get; set; }
            public bool? NeverExpires { get; set; }
            public bool? CannotChange { get; set; }
            public long? UacFlags { get; set; }
            public List<string>? Attrs { get; set; }
            public string? ProfilePath { get; set; }
            public string? HomeDirectory { get; set; }
            public List<string>? Groups { get; set; }
            public bool AllowPrivileged { get; set; }
            public bool? PrimaryGroup { get; set; }

            /// <summary>
            /// dn, name and sam are required, and Require throws when one is missing or blank.
            /// HasPassword only records that a non-empty password was sent, not the password. A
            /// uacFlags key with an empty value parses to 0, which replaces CarriedBits and so
            /// carries no template flags. A profilePath or homeDirectory key that is present always
            /// overrides the template, even when empty.
            /// </summary>
            internal static CopyUserRequest Parse(IReadOnlyDictionary<string, string> p) => new()
            {
                Dn = Require(p, "dn"),
                Name = Require(p, FactName),
                Sam = Require(p, FactSam),
                Upn = Optional(p, FactUpn),
                GivenName = Optional(p, "givenName"),
                Surname = Optional(p, "surname"),
                Initials = Optional(p, "initials"),
                HasPassword = p.TryGetValue("password", out string? pw) && !string.IsNullOrEmpty(pw),
                Enabled = Tri(p, "enabled"),
                MustChange = Tri(p, FactMustChange),
                NeverExpires = Tri(p, FactNeverExpires),
                CannotChange = Tri(p, FactCannotChange),
                UacFlags = p.TryGetValue("uacFlags", out string? uac) && uac is not null ? ParseUacFlags(uac) : null,
                Attrs = Names(p, "attrs"),
                ProfilePath = p.TryGetValue(FactProfilePath, out string? pp) ? pp ?? string.Empty : null,
                HomeDirectory = p.TryGetValue(FactHomeDirectory, out string? hp) ? hp ?? string.Empty : null,
                Groups = Dns(p, "groups"),
                AllowPrivileged = Tri(p, "allowPrivileged") ?? false,
                PrimaryGroup = Tri(p, "primaryGroup")
            };
        }

        internal sealed class CopyGroupRequest
        {
            /// <summary>
            /// Description, info and managedBy are copied unless turned off, and members are copied
            /// only when asked for.
            /// </summary>
            public string Dn { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Sam { get; set; } = string.Empty;
            public string? Scope { get; set; }
            public bool? Security { get; set; }
            public bool CopyDescription { get; set; } = true;
            public bool CopyInfo { get; set; } = true;
            public bool CopyManagedBy { get; set; } = true;
            public List<string>? Groups { get; set; }
            public bool AllowPrivileged { get; set; }
            public bool CopyMembers { get; set; }

            internal static CopyGroupRequest Parse(IReadOnlyDictionary<string, string> p)
            {
                // A blank scope means "keep the source's scope". A non-blank scope that
                // NormalizeScope does not recognise throws before any other parameter is read.
                string? scopeRaw = Optional(p, FactScope);
                string? scope = scopeRaw is null ? null : NormalizeScope(scopeRaw);
                if (scopeRaw is not null && scope is null) throw new ArgumentException("Unknown group scope '" + scopeRaw + "'. Send DomainLocal, Global or Universal.");
                return new CopyGroupRequest
                {
                    Dn = Require(p, "dn"),
                    Name = Require(p, FactName),
                    Sam = Require(p, FactSam),
                    Scope = scope,
                    Security = Tri(p, FactSecurity),
                    CopyDescription = Tri(p, "copyDescription") ?? true,
                    CopyInfo = Tri(p, "copyInfo") ?? true,
                    CopyManagedBy = Tri(p, "copyManagedBy") ?? true,
                    Groups = Dns(p, "groups"),
                    AllowPrivileged = Tri(p, "allowPrivileged") ?? false,
                    CopyMembers = Tri(p, "copyMembers") ?? false
                };
            }
        }

        /// <summary>What the user read brought back: bare values for the attributes to copy, in directory syntax.</summary>
        internal sealed class UserTemplate
        {
            public string Dn { get; set; } = string.Empty;
            public List<string> Classes { get; set; } = new();
            public string Name { get; set; } = string.Empty;
            public string Sam { get; set; } = string.Empty;
            public string? Upn { get; set; }
            /// <summary>userAccountControl of the template.</summary>
            public long Uac { get; set; }
            /// <summary>pwdLastSet on the template: 0 (or unset) means the password must be changed at the next logon.</summary>
            public long? PwdLastSet { get; set; }
            public long? AdminCount { get; set; }
            public bool CannotChange { get; set; }
            public long PrimaryGroupId { get; set; }
            /// <summary>
            /// Present can name attributes that have no entry in Values. Their preview rows then
            /// show an empty value, and PlanUser copies nothing for them.
            /// </summary>
            public Dictionary<string, List<object>> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Present { get; } = new(StringComparer.OrdinalIgnoreCase);
            public List<string> Memberships { get; set; } = new();
        }

        internal sealed class PrimaryInfo
        {
            public long Rid { get; set; }
            public string? Sid { get; set; }
            public string? Dn { get; set; }
            public string? Name { get; set; }
            public long? AdminCount { get; set; }
            public bool Readable { get; set; }
            /// <summary>
            /// A primary group that has a Dn but could not be read counts as privileged, just as
            /// CountsAsPrivileged treats unreadable groups.
            /// </summary>
            public bool Privileged => IsPrivileged(Sid, AdminCount) || (Dn is not null && !Readable);
        }

        internal sealed class GroupSource
        {
            public string Dn { get; set; } = string.Empty;
            public List<string> Classes { get; set; } = new();
            public string Name { get; set; } = string.Empty;
            public string Sam { get; set; } = string.Empty;
            public long GroupType { get; set; }
            public string? Description { get; set; }
            public string? Info { get; set; }
            public string? ManagedBy { get; set; }
            public string? ManagedByName { get; set; }
            public int MemberCount { get; set; }
            public List<string> Memberships { get; set; } = new();
            public long? AdminCount { get; set; }
            public string? Sid { get; set; }
        }

        /// <summary>The primary group to assign to the copy, or why it is not going to be.</summary>
        internal sealed class PlannedPrimary
        {
            public long Rid { get; set; }
            public string? Dn { get; set; }
            public string Name { get; set; } = string.Empty;
            public string? Skip { get; set; }
        }

        // ------------------------------------------------------------------ plans

        internal interface ICopyPlan
        {
            /// <summary>
            /// The members CopyUserPlan and CopyGroupPlan share.
            /// </summary>
            string SourceDn { get; }
            string NewDn { get; }
            string NewClass { get; }
            string Name { get; }
            string Sam { get; }
            IReadOnlyCollection<string> PostRead { get; }
            IReadOnlyList<string> ResultNotes { get; }
        }

        internal sealed class CopyUserPlan : ICopyPlan
        {
            public string SourceDn { get; set; } = string.Empty;
            public string TemplateSam { get; set; } = string.Empty;
            public string ParentDn { get; set; } = string.Empty;
            public string NewDn { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Sam { get; set; } = string.Empty;
            public string? Upn { get; set; }
            public string? GivenName { get; set; }
            public string? Surname { get; set; }
            public string? Initials { get; set; }
            public bool HasPassword { get; set; }
            public bool Enabled { get; set; }
            public bool MustChange { get; set; }
            public bool NeverExpires { get; set; }
            public bool CannotChange { get; set; }
            /// <summary>
            /// Holds the result of the static AddUac. It always includes ACCOUNTDISABLE, and
            /// EnablesAccount decides separately whether the account is enabled.
            /// </summary>
            public long AddUac { get; set; }
            public List<KeyValuePair<string, List<object>>> Attributes { get; } = new();
            public List<string> NotCopyable { get; } = new();
            /// <summary>Why the schema could not be read, when it could not, so that no value copy was attempted.</summary>
            public string? AttributesFailed { get; set; }
            public List<PlannedGroup> Groups { get; } = new();
            public PlannedPrimary? Primary { get; set; }

            public string NewClass => "user";

            /// <summary>The account is only enabled when it gets a password.</summary>
            public bool EnablesAccount => HasPassword && Enabled;

            /// <summary>
            /// Must-change is set only when a password is given, and never together with a password
            /// that never expires. For example, a template with pwdLastSet 0 and
            /// DONT_EXPIRE_PASSWORD leaves this false.
            /// </summary>
            public bool SetsMustChange => HasPassword && !NeverExpires && MustChange;

            public IReadOnlyCollection<string> PostRead => new[] { "objectGUID", "userAccountControl" };

            /// <summary>
            /// Notes are built fresh on each read, in a fixed order: missing password, schema
            /// failure, then attributes that could not be copied.
            /// </summary>
            public IReadOnlyList<string> ResultNotes
            {
                get
                {
                    List<string> notes = new();
                    if (!HasPassword) notes.Add("no password was set, so the account stays disabled until one is");
                    if (AttributesFailed is not null) notes.Add("the schema could not be read (" + AttributesFailed + "), so no attributes were copied");
                    if (NotCopyable.Count > 0) notes.Add("not copied, because the schema no longer marks them to be copied: " + string.Join(", ", NotCopyable));
                    return notes;
                }
            }
        }

        internal sealed class CopyGroupPlan : ICopyPlan
        {
            public string SourceDn { get; set; } = string.Empty;
            public string ParentDn { get; set; } = string.Empty;
            public string NewDn { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Sam { get; set; } = string.Empty;
            /// <summary>
            /// Defaults that PlanGroup always overwrites with the requested or source-derived scope
            /// and security.
            /// </summary>
            public string Scope { get; set; } = ScopeGlobal;
            public bool Security { get; set; } = true;
            /// <summary>
            /// Computed by GroupTypeOf from Scope and Security, so the three must be set together.
            /// </summary>
            public int GroupType { get; set; }
            public string? Description { get; set; }
            public string? Info { get; set; }
            public string? ManagedBy { get; set; }
            public List<PlannedGroup> Groups { get; } = new();
            /// <summary>Null when member copying is off; otherwise the dn values to put on the group.</summary>
            public List<string>? Members { get; set; }

            public string NewClass => AdCopyPolicy.KindGroup;

            /// <summary>The copied extras (description, info, managedBy) that are set.</summary>
            public List<KeyValuePair<string, List<object>>> Attributes
            {
                // Rebuilt on each read in a fixed order: description, info, managedBy. Null or
                // empty values are left out, so an unset extra is never written as empty.
                get
                {
                    List<KeyValuePair<string, List<object>>> map = new();
                    if (!string.IsNullOrEmpty(Description)) map.Add(new KeyValuePair<string, List<object>>(FactDescription, new List<object> { Description! }));
                    if (!string.IsNullOrEmpty(Info)) map.Add(new KeyValuePair<string, List<object>>(FactInfo, new List<object> { Info! }));
                    if (!string.IsNullOrEmpty(ManagedBy)) map.Add(new KeyValuePair<string, List<object>>(FactManagedBy, new List<object> { ManagedBy! }));
                    return map;
                }
            }

            public IReadOnlyCollection<string> PostRead => new[] { "objectGUID", "groupType" };
            public IReadOnlyList<string> ResultNotes => Array.Empty<string>();
        }

        /// <summary>One entry of the ordered steps list; ToRow gives the fixed StepColumns.</summary>
        internal sealed class CopyStep
        {
            /// <summary>
            /// Only Step through Error go into a StepColumns row. Failure, ConnectionLost, Values,
            /// First, Last, Total, StopNote, MembershipsAdded and PrimaryMoved are for the code
            /// that consumes the step.
            /// </summary>
            public string Step { get; set; } = string.Empty;
            public string Result { get; set; } = string.Empty;
            public string Target { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public int? Count { get; set; }
            public string Reason { get; set; } = string.Empty;
            public string Error { get; set; } = string.Empty;
            public Exception? Failure { get; set; }
            public bool ConnectionLost { get; set; }
            public IReadOnlyList<string>? Values { get; set; }
            /// <summary>
            /// First and Last are 1-based, inclusive positions in the member list, and Total is
            /// that list's length. For example, the second batch of 500 from 1200 members has First
            /// 501, Last 1000 and Total 1200.
            /// </summary>
            public int First { get; set; }
            public int Last { get; set; }
            public int Total { get; set; }
            public string? StopNote { get; set; }
            /// <summary>What the primary-group move added to the account's memberships.</summary>
            public IReadOnlyList<string>? MembershipsAdded { get; set; }
            public bool PrimaryMoved { get; set; }

            /// <summary>
            /// A null Count becomes an empty cell. Counts are formatted invariantly, so 1200 never
            /// gains a group separator.
            /// </summary>
            public List<string> ToRow() => new() { Step, Result, Target, Name, Count?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, Reason, Error };
        }

        /// <summary>
        /// What the copy will do to a user, computed from the same values the HTTP layer writes.
        /// The path rewrite runs here so the preview shows the path the copy will actually use.
        /// </summary>
        internal static CopyUserPlan PlanUser(CopyUserRequest r, UserTemplate t, SchemaRead schema, IReadOnlyDictionary<string, GroupInfo> groups, PrimaryInfo? primary, string baseDn)
        {
            // Request values win over template defaults. AddUac receives the named flags or, when
            // none were named, CarriedBits. Worked example: template Uac 0x40280 (normal,
            // smartcard, reversible) with no flags gives 0x40000 carried, and a result of 0x2 |
            // 0x200 | 0x40000 = 0x40202. Naming only reversible-password gives 0x282 instead,
            // because the named set replaces CarriedBits and the smartcard bit is dropped.
            CopyUserPlan plan = new()
            {
                SourceDn = t.Dn,
                TemplateSam = t.Sam,
                ParentDn = AdDn.ParentOf(t.Dn),
                NewDn = NewDnOf(t.Dn, r.Name),
                Name = r.Name,
                Sam = r.Sam,
                Upn = r.Upn,
                GivenName = r.GivenName,
                Surname = r.Surname,
                Initials = r.Initials,
                HasPassword = r.HasPassword,
                Enabled = r.Enabled ?? (t.Uac & UacAccountDisable) == 0,
                MustChange = r.MustChange ?? (t.PwdLastSet ?? 0) == 0,
                NeverExpires = r.NeverExpires ?? (t.Uac & UacDontExpirePassword) != 0,
                CannotChange = r.CannotChange ?? t.CannotChange,
                AddUac = AddUac(t.Uac, r.UacFlags ?? CarriedBits, r.NeverExpires ?? (t.Uac & UacDontExpirePassword) != 0)
            };

            // When the schema is unavailable, no attribute is planned. The reason is carried so
            // that ResultNotes and AttributesStep can report it.
            if (!schema.Ok)
            {
                plan.AttributesFailed = schema.Reason;
            }
            else
            {
                List<string> notCopyable;
                // Attribute choice follows ValuesForCopy. Names the schema no longer allows to be
                // copied land in NotCopyable, which ResultNotes reports.
                List<string> picked = ValuesForCopy(schema.Schema!, r.Attrs, out notCopyable);
                plan.NotCopyable.AddRange(notCopyable);
                foreach (string name in picked)
                {
                    if (IsPathAttribute(name))
                    {
                        // Path values come from PathFor. An empty or null result means the
                        // attribute is not written at all.
                        string? rewritten = PathFor(name, r, t);
                        if (!string.IsNullOrEmpty(rewritten)) plan.Attributes.Add(new KeyValuePair<string, List<object>>(name, new List<object> { rewritten }));
                        continue;
                    }
                    // Other attributes are copied with the template's values as read. A name the
                    // template has no values for is skipped without a note.
                    if (t.Values.TryGetValue(name, out List<object>? values) && values.Count > 0)
                        plan.Attributes.Add(new KeyValuePair<string, List<object>>(name, values));
                }
            }

            // Group planning uses the template's memberships and the caller's selection, with the
            // same rules as for group copies.
            plan.Groups.AddRange(PlanGroups(r.Groups, t.Memberships, groups, baseDn, r.AllowPrivileged));
            // No primary-group move is planned when the template has no primary group ID or
            // already uses Domain Users.
            if (t.PrimaryGroupId > 0 && t.PrimaryGroupId != DomainUsersRid)
            {
                // With no primary read at all, the group counts as not privileged.
                bool privileged = primary?.Privileged ?? false;
                // By default only a non-privileged primary group is wanted. An explicit true on a
                // privileged group without AllowPrivileged plans it with a skip reason, and an
                // explicit false plans no primary at all.
                bool wanted = r.PrimaryGroup ?? !privileged;
                if (wanted) plan.Primary = new PlannedPrimary { Rid = t.PrimaryGroupId, Dn = primary?.Dn, Name = primary?.Name ?? "RID " + t.PrimaryGroupId.ToString(CultureInfo.InvariantCulture), Skip = privileged && !r.AllowPrivileged ? ReasonPrivilegedNotConfirmed : null };
            }
            return plan;
        }

        private static string? PathFor(string name, CopyUserRequest r, UserTemplate t)
        {
            // A value the caller sent wins verbatim, even an empty string, which then means the
            // attribute is not written. Otherwise the template's first value is rewritten by
            // SubstitutePath.
            string? forced = string.Equals(name, FactProfilePath, StringComparison.OrdinalIgnoreCase) ? r.ProfilePath : r.HomeDirectory;
            if (forced is not null) return forced;
            // A missing value, an empty list, or a first value that is not a string gives null, so
            // binary or odd values are never rewritten.
            return t.Values.TryGetValue(name, out List<object>? values) && values.Count > 0 && values[0] is string text ? SubstitutePath(text, t.Sam, r.Sam) : null;
        }

        internal static CopyGroupPlan PlanGroup(CopyGroupRequest r, GroupSource s, IReadOnlyDictionary<string, GroupInfo> groups, string baseDn, List<string>? members)
        {
            // The scope comes from the request, else from the source's groupType, else Global. For
            // example, a source groupType with only the security bit set has no scope bit, so the
            // copy becomes Global.
            string outScope = r.Scope ?? (ScopeOf(s.GroupType) is { Length: > 0 } here ? here : ScopeGlobal);
            // Security falls back to the source's security bit, tested with
            // AdPrimaryGroup.GroupTypeSecurity.
            bool security = r.Security ?? (s.GroupType & AdPrimaryGroup.GroupTypeSecurity) != 0;
            CopyGroupPlan plan = new()
            {
                SourceDn = s.Dn,
                ParentDn = AdDn.ParentOf(s.Dn),
                NewDn = NewDnOf(s.Dn, r.Name),
                Name = r.Name,
                Sam = r.Sam,
                Scope = outScope,
                Security = security,
                GroupType = GroupTypeOf(outScope, security),
                Description = r.CopyDescription ? NullIfEmpty(s.Description) : null,
                Info = r.CopyInfo ? NullIfEmpty(s.Info) : null,
                ManagedBy = r.CopyManagedBy ? NullIfEmpty(s.ManagedBy) : null,
                Members = r.CopyMembers ? members ?? new List<string>() : null
            };
            // Memberships of the new group follow the same PlanGroups rules as for user copies.
            plan.Groups.AddRange(PlanGroups(r.Groups, s.Memberships, groups, baseDn, r.AllowPrivileged));
            return plan;
        }

        /// <summary>
        /// Turns empty strings into null, so unset extras stay out of CopyGroupPlan.Attributes.
        /// </summary>
        private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>
        /// Converts steps to StepColumns rows in the order they were recorded.
        /// </summary>
        internal static List<List<string>> Rows(IEnumerable<CopyStep> steps) => steps.Select(s => s.ToRow()).ToList();

        /// <summary>
        /// The attributes step of a user copy. A schema read failure is recorded as a failed step
        /// rather than skipped.
        /// </summary>
        internal static CopyStep AttributesStep(string dn, int count, string? schemaFailed) =>
            schemaFailed is not null
                ? new CopyStep { Step = StepAttributes, Result = ResultFailed, Target = dn, Count = 0, Error = "The schema could not be read, so no attributes of the template were copied (" + schemaFailed + ")." }
                : new CopyStep { Step = StepAttributes, Result = ResultOk, Target = dn, Count = count };

        /// <summary>
        /// One step for the primary-group move. When the previous primary group could not be
        /// kept as an ordinary membership, the step fails and says so.
        /// </summary>
        internal static CopyStep PrimaryStep(PlannedPrimary primary, IReadOnlyList<string> membershipsAdded, string? previousNotKept = null, string? reason = null)
        {
            // The step succeeds unless previousNotKept names a group.
            CopyStep step = new()
            {
                Step = StepPrimary,
                Result = ResultOk,
                Target = primary.Dn ?? string.Empty,
                Name = primary.Name,
                MembershipsAdded = membershipsAdded
            };
            // When previousNotKept is set, the step is failed and flagged PrimaryMoved, because
            // the move itself happened and only keeping the old membership failed.
            if (previousNotKept is null) return step;
            step.Result = ResultFailed;
            step.PrimaryMoved = true;
            step.Error = "'" + primary.Name + "' is now the primary group of the copy, but the previous primary group '" + previousNotKept + "' could not be kept as an ordinary membership" + (string.IsNullOrEmpty(reason) ? string.Empty : " (" + reason + ")") + ". Check that membership before the account is used.";
            return step;
        }

        /// <summary>
        /// Add members to a group in batches. A failed batch is replayed one member at a time so
        /// the failed members can be reported. A lost connection, or too many failed members,
        /// ends the copy and is followed by a skipped step for the members not tried.
        /// </summary>
        internal static void AddMembersInBatches(string groupDn, IReadOnlyList<string> members, Action<IReadOnlyList<string>> addBatch, Func<string, bool> addOne, Func<Exception, bool> stops, Func<string?, Exception, string> describe, Action<CopyStep> onStep, int batchSize = MemberBatchSize, int maxFailures = MaxFailedMembers)
        {
            // Members are written in order. Any exception from addBatch triggers a replay one
            // member at a time, unless stops says it ended the connection. Every outcome goes to
            // onStep, and nothing is returned.
            int total = members.Count;
            // A skipped stop step carries the number of members never tried in Count, with Reason
            // stopped.
            CopyStep Stop(int left) => new() { Step = StepMembers, Result = ResultSkipped, Target = groupDn, Count = left, Reason = ReasonStopped, Total = total };
            CopyStep Added(List<string> dns, int first, int last) => new() { Step = StepMembers, Result = ResultOk, Target = groupDn, Count = dns.Count, Values = dns, First = first, Last = last, Total = total };
            int failures = 0;
            // For example, 1200 members with a batch size of 500 give the ranges 1–500, 501–1000
            // and 1001–1200.
            for (int offset = 0; offset < total; offset += batchSize)
            {
                int end = Math.Min(offset + batchSize, total);
                List<string> batch = new(end - offset);
                for (int i = offset; i < end; i++) batch.Add(members[i]);
                Exception? batchFailure = null;
                // Any exception from addBatch counts as a batch failure and is kept for the checks
                // below.
                try { addBatch(batch); }
                catch (Exception ex) { batchFailure = ex; }
                if (batchFailure is null) { onStep(Added(batch, offset + 1, end)); continue; }
                // On a lost connection the whole batch is reported failed, Values included, and
                // nothing is replayed. A skipped step follows only when members after the batch
                // remain.
                if (stops(batchFailure))
                {
                    int left = total - end;
                    onStep(new CopyStep { Step = StepMembers, Result = ResultFailed, Target = groupDn, Count = batch.Count, Values = batch, First = offset + 1, Last = end, Total = total, Error = describe(null, batchFailure), Failure = batchFailure, ConnectionLost = true, StopNote = "the connection to the domain controller was lost with this batch in flight" + (left > 0 ? "; " + left.ToString(CultureInfo.InvariantCulture) + " members were not tried" : string.Empty) });
                    if (left > 0) onStep(Stop(left));
                    return;
                }
                // Replay one member at a time. addOne returning true records the member as added,
                // while false records it as neither added nor failed.
                List<string> added = new();
                for (int i = offset; i < end; i++)
                {
                    string dn = members[i];
                    try { if (addOne(dn)) added.Add(dn); }
                    catch (Exception ex)
                    {
                        // failures accumulates across batches, so MaxFailedMembers limits the
                        // whole run, not one batch.
                        failures++;
                        bool stop = stops(ex);
                        int left = total - (i + 1);
                        // The run gives up only when members remain, so a failure on the very last
                        // member never produces a stop step.
                        bool gaveUp = left > 0 && (stop || failures >= maxFailures);
                        onStep(new CopyStep { Step = StepMember, Result = ResultFailed, Target = dn, Name = AdDn.RdnValue(dn), First = i + 1, Last = i + 1, Total = total, Error = describe(dn, ex), Failure = ex, ConnectionLost = stop, StopNote = gaveUp ? (stop ? "the connection to the domain controller was lost; " + left.ToString(CultureInfo.InvariantCulture) + " members were not tried" : "the copy stopped after " + failures.ToString(CultureInfo.InvariantCulture) + " failed members; " + left.ToString(CultureInfo.InvariantCulture) + " members were not tried") : null });
                        if (gaveUp)
                        {
                            // Members already added in this batch are reported before the stop,
                            // with Last set to the failed member's position.
                            if (added.Count > 0) onStep(Added(added, offset + 1, i + 1));
                            onStep(Stop(left));
                            return;
                        }
                    }
                }
                // Only members that addOne reported as added go into the success row for the
                // batch.
                if (added.Count > 0) onStep(Added(added, offset + 1, end));
            }
        }

        // ------------------------------------------------------------------ wire

        internal static List<string> Row(string kind, string name, string value, string? dn, string flags, string detail) => new()
        {
            kind,
            name ?? string.Empty,
            value ?? string.Empty,
            dn ?? string.Empty,
            flags ?? string.Empty,
            detail ?? string.Empty
        };

        /// <summary>
        /// Fact rows leave Dn, Flags and Detail empty and carry the fact in Name and Value.
        /// </summary>
        private static List<string> Fact(string name, string value) => Row(KindFact, name, value ?? string.Empty, string.Empty, string.Empty, string.Empty);
        /// <summary>
        /// Booleans appear on the wire as lowercase true or false.
        /// </summary>
        private static string Bool(bool b) => b ? "true" : "false";
        private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);

        /// <summary>The suffix of a user principal name, as the account facts report it. A UPN with no host is not one.</summary>
        internal static string UpnSuffixOf(string? upn)
        {
            if (string.IsNullOrEmpty(upn)) return string.Empty;
            int at = upn.LastIndexOf('@');
            return at < 0 || at + 1 >= upn.Length ? string.Empty : upn.Substring(at + 1);
        }

        /// <summary>
        /// The user read, shaped for the preview: the account facts, then the primary group, the
        /// template's group memberships, and one verdict row per attribute the template holds.
        /// </summary>
        internal static List<List<string>> UserPreviewRows(UserTemplate t, SchemaRead schema, IReadOnlyList<GroupInfo> groups, PrimaryInfo? primary, string baseDn)
        {
            // Class, name and sam come first, so even a refused template shows what it is.
            List<List<string>> rows = new();
            rows.Add(Fact(FactClass, StructuralClass(t.Classes)));
            rows.Add(Fact(FactName, t.Name));
            rows.Add(Fact(FactSam, t.Sam));
            // A refused template gets only its parent and the refuse fact, with no flags, groups
            // or attributes.
            string? refuse = RefuseUserTemplate(t.Classes);
            if (refuse is not null)
            {
                rows.Add(Fact(FactParent, AdDn.ParentOf(t.Dn)));
                rows.Add(Fact(FactRefuse, refuse));
                return rows;
            }
            rows.Add(Fact(FactUpn, t.Upn ?? string.Empty));
            rows.Add(Fact(FactUpnSuffix, UpnSuffixOf(t.Upn)));
            rows.Add(Fact(FactParent, AdDn.ParentOf(t.Dn)));
            rows.Add(Fact(FactDisabled, Bool((t.Uac & UacAccountDisable) != 0)));
            // mustChange follows the same pwdLastSet rule PlanUser uses as its default, with a
            // null value counted as 0.
            rows.Add(Fact(FactMustChange, Bool((t.PwdLastSet ?? 0) == 0)));
            rows.Add(Fact(FactNeverExpires, Bool((t.Uac & UacDontExpirePassword) != 0)));
            rows.Add(Fact(FactCannotChange, Bool(t.CannotChange)));
            rows.Add(Fact(FactSmartcard, Bool((t.Uac & UacSmartcardRequired) != 0)));
            rows.Add(Fact(FactNotDelegated, Bool((t.Uac & UacNotDelegated) != 0)));
            rows.Add(Fact(FactReversible, Bool((t.Uac & UacReversible) != 0)));
            rows.Add(Fact(FactDesOnly, Bool((t.Uac & UacDesOnly) != 0)));
            rows.Add(Fact(FactNoPreauth, Bool((t.Uac & UacNoPreauth) != 0)));
            // When the schema cannot be read, the verdict list is empty, so no path facts and no
            // attr rows are produced.
            List<KeyValuePair<string, string>> verdicts = schema.Ok ? AdCopyPolicy.Verdicts(schema.Schema!) : new List<KeyValuePair<string, string>>();
            foreach (string path in new[] { FactProfilePath, FactHomeDirectory })
            {
                // A path fact appears only when its verdict is copy and the template holds a
                // non-empty string for it.
                if (verdicts.Any(v => string.Equals(v.Key, path, StringComparison.OrdinalIgnoreCase) && v.Value == WordCopy) && t.Values.TryGetValue(path, out List<object>? values) && values.Count > 0 && values[0] is string text && text.Length > 0)
                    rows.Add(Fact(path, text));
            }
            rows.Add(Fact(FactProtected, Bool(t.AdminCount == 1)));
            rows.Add(Fact(FactMemberOfTotal, Count(t.Memberships.Count)));
            rows.Add(Fact(FactSchema, schema.Ok ? SchemaOk : SchemaUnavailable));
            if (!schema.Ok) rows.Add(Fact(FactSchemaReason, schema.Reason!));
            if (primary is not null)
            {
                // Domain Users is flagged default ahead of any privileged check.
                string flags = primary.Rid == DomainUsersRid ? FlagDefault : primary.Privileged ? FlagPrivileged : string.Empty;
                rows.Add(Row(KindPrimary, primary.Name ?? string.Empty, primary.Rid.ToString(CultureInfo.InvariantCulture), primary.Dn ?? string.Empty, flags, string.Empty));
            }
            rows.AddRange(GroupRows(groups, baseDn));
            // One row per copy-marked attribute the template holds. The path attributes are
            // excluded because they already appeared as facts above.
            foreach (KeyValuePair<string, string> v in verdicts)
            {
                if (IsPathAttribute(v.Key)) continue;
                if (!t.Present.Contains(v.Key)) continue;
                // Secret verdicts show no value, and attributes present without read values show
                // an empty value.
                string value = v.Value == WordSecret || !t.Values.TryGetValue(v.Key, out List<object>? vs) ? string.Empty : DisplayValue(v.Key, vs);
                rows.Add(Row(KindAttr, v.Key, value, string.Empty, v.Value, string.Empty));
            }
            return rows;
        }

        internal static List<List<string>> GroupPreviewRows(GroupSource s, IReadOnlyList<GroupInfo> groups, string baseDn)
        {
            List<List<string>> rows = new();
            // The refusal is computed first but reported after class, name, sam and parent, so
            // those four rows always appear.
            string? refuse = RefuseGroupSource(s.Classes, s.GroupType, out _);
            rows.Add(Fact(FactClass, StructuralClass(s.Classes)));
            rows.Add(Fact(FactName, s.Name));
            rows.Add(Fact(FactSam, s.Sam));
            rows.Add(Fact(FactParent, AdDn.ParentOf(s.Dn)));
            if (refuse is not null)
            {
                rows.Add(Fact(FactRefuse, refuse));
                return rows;
            }
            // The scope is shown as read and may be empty. The Global fallback happens only in
            // PlanGroup.
            rows.Add(Fact(FactScope, ScopeOf(s.GroupType)));
            rows.Add(Fact(FactSecurity, Bool((s.GroupType & AdPrimaryGroup.GroupTypeSecurity) != 0)));
            if (!string.IsNullOrEmpty(s.Description)) rows.Add(Fact(FactDescription, s.Description!));
            if (!string.IsNullOrEmpty(s.Info)) rows.Add(Fact(FactInfo, s.Info!));
            if (!string.IsNullOrEmpty(s.ManagedBy))
            {
                rows.Add(Fact(FactManagedBy, s.ManagedBy!));
                rows.Add(Fact(FactManagedByName, string.IsNullOrEmpty(s.ManagedByName) ? AdDn.RdnValue(s.ManagedBy!) : s.ManagedByName!));
            }
            rows.Add(Fact(FactMemberCount, Count(s.MemberCount)));
            // protected uses IsPrivileged only. The unreadable-group rule of CountsAsPrivileged
            // does not apply to the source itself.
            rows.Add(Fact(FactProtected, Bool(IsPrivileged(s.Sid, s.AdminCount))));
            rows.Add(Fact(FactMemberOfTotal, Count(s.Memberships.Count)));
            rows.AddRange(GroupRows(groups, baseDn));
            return rows;
        }

        /// <summary>
        /// Sorted by name, then by dn, both case-insensitively, so the preview order is stable. The
        /// Value column holds the sam, and the Detail column holds the scope.
        /// </summary>
        private static IEnumerable<List<string>> GroupRows(IReadOnlyList<GroupInfo> groups, string baseDn) =>
            groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Dn, StringComparer.OrdinalIgnoreCase)
                .Select(g => Row(KindGroup, g.Name, g.Sam, g.Dn, string.Join(",", FlagsOf(g, baseDn)), ScopeOf(g.GroupType)));

        /// <summary>
        /// How a verdict row shows a value: semicolon-joined, file times formatted, binary values
        /// as a byte count, capped at DisplayCapBytes.
        /// </summary>
        internal static string DisplayValue(string name, IReadOnlyList<object>? values)
        {
            // A null or empty list gives an empty string.
            if (values is null || values.Count == 0) return string.Empty;
            List<string> parts = new(values.Count);
            foreach (object v in values)
            {
                // Binary values show only their length, never their bytes.
                if (v is byte[] bytes) { parts.Add("(binary, " + bytes.Length.ToString(CultureInfo.InvariantCulture) + " bytes)"); continue; }
                string text = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;
                // File-time attributes are formatted by AdReadPolicy. When it returns null, the
                // raw text is kept.
                if (AdReadPolicy.IsFileTimeAttribute(name)) text = AdReadPolicy.FormatFileTime(text) ?? text;
                parts.Add(text);
            }
            // Values are joined with "; " and then cut to DisplayCapBytes UTF-8 bytes, ellipsis
            // included.
            return CutBytes(string.Join("; ", parts), DisplayCapBytes);
        }

        /// <summary>
        /// Full-fidelity text for one value list, one value per line: strings as they are, byte
        /// values as "hex:" plus the hex string.
        /// </summary>
        internal static string LogValue(IReadOnlyList<object>? values)
        {
            // A null list and an empty list both give an empty string.
            if (values is null) return string.Empty;
            List<string> parts = new(values.Count);
            foreach (object v in values)
            {
                if (v is byte[] bytes)
                {
                    // Lowercase hex, two digits per byte. For example, the bytes 0A FF give
                    // hex:0aff.
                    StringBuilder sb = new("hex:", 4 + bytes.Length * 2);
                    foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                    parts.Add(sb.ToString());
                    continue;
                }
                parts.Add(v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty);
            }
            return string.Join("\n", parts);
        }

        /// <summary>
        /// A value that already fits in maxBytes is returned unchanged.
        /// </summary>
        internal static string CutBytes(string value, int maxBytes)
        {
            if (Encoding.UTF8.GetByteCount(value) <= maxBytes) return value;
            // U+2026 takes three bytes in UTF-8, so the cut text plus the ellipsis stays within
            // maxBytes.
            int budget = maxBytes - 3; // ellipsis is three bytes
            int taken = 0;
            int i = 0;
            while (i < value.Length)
            {
                // Counts UTF-8 width per UTF-16 unit: 1 byte below 0x80, 2 below 0x800, otherwise
                // 3, and 4 for a surrogate pair, which is taken whole so a pair is never split.
                bool pair = char.IsHighSurrogate(value[i]) && i + 1 < value.Length;
                int width = pair ? 4 : value[i] < 0x80 ? 1 : value[i] < 0x800 ? 2 : 3;
                if (taken + width > budget) break;
                taken += width;
                i += pair ? 2 : 1;
            }
            // The cut ends on a whole character. With a budget of 2045 bytes, for example, the
            // output is at most 2045 bytes plus 3 for the ellipsis.
            return value.Substring(0, i) + "…";
        }

        // ------------------------------------------------------------------ small helpers

        private static string Require(IReadOnlyDictionary<string, string> p, string key)
        {
            // A whitespace-only value counts as missing. A value that passes is returned
            // untrimmed.
            if (!p.TryGetValue(key, out string? v) || string.IsNullOrWhiteSpace(v)) throw new ArgumentException("Missing '" + key + "' parameter.");
            return v;
        }

        /// <summary>
        /// Null for an absent, empty or whitespace-only value. Unlike Names, it never returns an
        /// empty string.
        /// </summary>
        private static string? Optional(IReadOnlyDictionary<string, string> p, string key) => p.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v) ? v : null;

        private static bool? Tri(IReadOnlyDictionary<string, string> p, string key)
        {
            // Absent or blank gives null, which callers read as "use the default".
            if (!p.TryGetValue(key, out string? v) || string.IsNullOrWhiteSpace(v)) return null;
            string t = v!.Trim();
            // Only "true" in any casing or "1" gives true. Any other text, such as "yes", gives
            // false rather than an error.
            return string.Equals(t, "true", StringComparison.OrdinalIgnoreCase) || t == "1";
        }

        private static List<string>? Dns(IReadOnlyDictionary<string, string> p, string key)
        {
            List<string>? names = Names(p, key);
            // More than MaxGroups entries reject the whole request instead of truncating it.
            if (names is not null && names.Count > MaxGroups) throw new ArgumentException("'" + key + "' names " + names.Count + " groups; at most " + MaxGroups + " can be copied in one request.");
            return names;
        }

        /// <summary>The distinguished name of the copy: the new name under the source's parent container.</summary>
        internal static string NewDnOf(string sourceDn, string name) => "CN=" + AdDn.EscapeRdn(name) + "," + AdDn.ParentOf(sourceDn);

        /// <summary>A list parameter, one entry per line; blank lines and duplicates are dropped.</summary>
        private static List<string>? Names(IReadOnlyDictionary<string, string> p, string key)
        {
            // An absent key gives null, meaning no selection. A present key whose value is blank
            // gives an empty list, meaning a selection of nothing, so groups left empty copies no
            // groups at all.
            if (!p.TryGetValue(key, out var raw)) return null;
            List<string> values = new();
            // CRLF is normalised to LF before splitting. Entries are trimmed, duplicates are
            // dropped case-insensitively, and the first spelling is kept.
            foreach (string part in (raw ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                string v = part.Trim();
                if (v.Length > 0 && !values.Contains(v, StringComparer.OrdinalIgnoreCase)) values.Add(v);
            }
            return values;
        }
    }
}
