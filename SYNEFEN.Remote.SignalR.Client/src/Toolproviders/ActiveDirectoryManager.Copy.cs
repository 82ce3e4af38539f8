/*
 * Reads everything a copy of a user or group needs, without writing anything, and hands it to
 * AdCopyPolicy to build either preview rows or a plan. CopySchema caches one snapshot of the
 * schema's attribute and class definitions in _copySchema, stamped with _copySchemaReadUtc, and
 * every preview and plan starts from it. Each path reads the source object, lets AdCopyPolicy
 * refuse an unsupported source, then reads each kept group once through ReadGroupInfo. A group
 * read that fails becomes an unread, privileged entry plus a Note rather than an exception.
 * Multi-valued attributes that come back in ranges are followed to their end by RawValues and
 * RangedValues.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

/// <summary>
/// Reading what a copy of a user or group takes: the schema, the
/// template, its groups and primary group, and the preview built from them.
/// </summary>
public partial class ActiveDirectoryManager
{
    /// <summary>
    /// The attributes asked of each attributeSchema entry; ReadCopySchema maps them one to one onto
    /// a SchemaAttribute.
    /// </summary>
    private static readonly string[] SchemaAttributeAttrs =
        { "lDAPDisplayName", "searchFlags", "systemFlags", "systemOnly", "linkID", "isDefunct", "attributeSyntax", "oMSyntax" };
    /// <summary>
    /// The attributes asked of each classSchema entry: the two auxiliary lists feed
    /// SchemaClass.Auxiliary, and the four must/may lists all feed SchemaClass.Allowed.
    /// </summary>
    private static readonly string[] SchemaClassAttrs =
        { "lDAPDisplayName", "subClassOf", "auxiliaryClass", "systemAuxiliaryClass", "mustContain", "systemMustContain", "mayContain", "systemMayContain" };
    /// <summary>
    /// The fixed attributes of every user-template read. ReadUserTemplate appends the policy's
    /// value names to a copy of this list and skips any name already present, compared
    /// case-insensitively.
    /// </summary>
    private static readonly string[] TemplateAttrs =
        { "objectClass", "name", "sAMAccountName", "userPrincipalName", "userAccountControl", "pwdLastSet", "adminCount", "objectSid", "primaryGroupID", "memberOf" };
    /// <summary>
    /// The whole attribute list of a group-source read. The member attribute is not among them;
    /// previews and plans read members separately with ReadDnValued so that large groups are
    /// followed range by range.
    /// </summary>
    private static readonly string[] GroupSourceAttrs =
        { "objectClass", "name", "sAMAccountName", "groupType", "description", "info", "managedBy", "adminCount", "objectSid", "memberOf" };

    /// <summary>The schema facts a copy decides by; a failed read copies
    /// no attributes.</summary>
    internal AdCopyPolicy.SchemaRead CopySchema()
    {
        // The field is copied once so that the freshness test and the return both use the same
        // object.
        var cached = _copySchema;
        // A successful read is reused for ForestReadCacheTtl (10 minutes), a failed one only for
        // ForestReadFailureCacheTtl (30 seconds), so a passing failure is retried soon. On the
        // first call cached is null, so _copySchemaReadUtc still being default does not matter.
        if (cached != null && DateTime.UtcNow - _copySchemaReadUtc < (cached.Ok ? ForestReadCacheTtl : ForestReadFailureCacheTtl))
            return cached;
        AdCopyPolicy.SchemaRead read;
        try
        {
            // Every exception from the schema read, including the InvalidOperationException thrown
            // when RootDSE names no schema container, becomes an Unavailable result. Callers check
            // Ok and then ask for no attribute values at all.
            read = AdCopyPolicy.SchemaRead.Of(ReadCopySchema());
        }
        catch (Exception ex)
        {
            Note?.Invoke("could not read the schema for a copy (" + AdErrorMap.ShortReason(ex) + "); no attributes are copied");
            read = AdCopyPolicy.SchemaRead.Unavailable(AdErrorMap.ShortReason(ex));
        }
        // A failure is stored as well, so previews inside the failure TTL neither retry the read
        // nor repeat the Note.
        _copySchemaReadUtc = DateTime.UtcNow;
        _copySchema = read;
        return read;
    }

    private AdCopyPolicy.CopySchema ReadCopySchema()
    {
        // ReadRootDseValue returns an empty string, not null, when RootDSE lacks the attribute;
        // the throw below turns that into a failure that CopySchema records as unavailable.
        var schemaNc = ReadRootDseValue(_conn, "schemaNamingContext");
        if (schemaNc.Length == 0)
            throw new InvalidOperationException("the controller did not name its schema naming context");
        var schema = new AdCopyPolicy.CopySchema();
        // OneLevel suffices because attributeSchema objects sit directly under the schema
        // container. PagedSearch pages 1000 entries at a time, so the whole schema is collected.
        foreach (var e in PagedSearch(schemaNc, "(objectClass=attributeSchema)", SearchScope.OneLevel, SchemaAttributeAttrs))
        {
            var name = GetString(e, "lDAPDisplayName");
            // An entry without lDAPDisplayName cannot be matched by name later, so it is left out.
            if (name.Length == 0) continue;
            // GetLong gives 0 for an absent value, so a missing searchFlags or systemFlags reads
            // as 0. linkID stays null when absent, so that "not a linked attribute" is
            // distinguishable from a link ID of 0.
            schema.Add(new AdCopyPolicy.SchemaAttribute
            {
                Name = name,
                SearchFlags = GetLong(e, "searchFlags"),
                SystemFlags = GetLong(e, "systemFlags"),
                SystemOnly = IsTrueText(GetString(e, "systemOnly")),
                LinkId = e.Attributes.Contains("linkID") ? (int)GetLong(e, "linkID") : (int?)null,
                Defunct = IsTrueText(GetString(e, "isDefunct")),
                Syntax = GetString(e, "attributeSyntax"),
                OmSyntax = (int)GetLong(e, "oMSyntax"),
            });
        }
        foreach (var e in PagedSearch(schemaNc, "(objectClass=classSchema)", SearchScope.OneLevel, SchemaClassAttrs))
        {
            var name = GetString(e, "lDAPDisplayName");
            if (name.Length == 0) continue;
            // An absent subClassOf becomes null instead of an empty string.
            var cls = new AdCopyPolicy.SchemaClass { Name = name, SubClassOf = NullIfEmpty(GetString(e, "subClassOf")) };
            // Each list is read with RangedValues, so a class whose list comes back ranged is read
            // to its end by its own DN.
            cls.Auxiliary.AddRange(RangedValues(e, e.DistinguishedName, "auxiliaryClass"));
            cls.Auxiliary.AddRange(RangedValues(e, e.DistinguishedName, "systemAuxiliaryClass"));
            // Required and optional, system and non-system lists all merge into one Allowed list;
            // required and optional attributes are not told apart here.
            foreach (var attr in new[] { "mustContain", "systemMustContain", "mayContain", "systemMayContain" })
                cls.Allowed.AddRange(RangedValues(e, e.DistinguishedName, attr));
            schema.Add(cls);
        }
        return schema;
    }

    /// <summary>
    /// Only "TRUE" in any letter case counts; empty, "FALSE" and any other text are false.
    /// </summary>
    private static bool IsTrueText(string s) => string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase);

    private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// The rows of the new user's copy preview: the template's values,
    /// memberships (capped at MaxGroups, truncated says so) and primary group.
    /// </summary>
    public List<List<string>> CopyUserPreview(string dn, out bool truncated)
    {
        // truncated stays false on the refused path, which reads no groups.
        truncated = false;
        var schema = CopySchema();
        // When the schema read failed, no attribute values are requested; the template still
        // carries its fixed TemplateAttrs.
        var valueNames = schema.Ok ? AdCopyPolicy.ValuesForPreview(schema.Schema) : new List<string>();
        // ReadUserTemplate throws AdRefusalException when the DN is not found, and the preview
        // lets that propagate.
        var template = ReadUserTemplate(dn, valueNames, schema, out var entry);
        // A refused template still produces preview rows. They are built with no groups and no
        // primary group, so the refusal shows without any further directory reads.
        if (AdCopyPolicy.RefuseUserTemplate(template.Classes) != null)
            return AdCopyPolicy.UserPreviewRows(template, schema, new List<AdCopyPolicy.GroupInfo>(), null, BaseDn);
        // Presence-only attributes get one base search each through HasValue; a search that fails
        // counts as "not present".
        if (schema.Ok)
            foreach (var name in AdCopyPolicy.PresenceForPreview(schema.Schema))
                if (HasValue(dn, name)) template.Present.Add(name);
        // TryCannotChangePassword answers false, with a Note, when the DACL cannot be read.
        template.CannotChange = TryCannotChangePassword(dn);
        // For example, if MaxGroups were 100 and the template had 120 memberships, truncated would
        // be true and only the first 100 groups, in memberOf order, would be read.
        truncated = template.Memberships.Count > AdCopyPolicy.MaxGroups;
        // Each group costs its own base read in ReadGroupInfo; groups in another domain are not
        // read.
        var groups = template.Memberships.Take(AdCopyPolicy.MaxGroups).Select(ReadGroupInfo).ToList();
        return AdCopyPolicy.UserPreviewRows(template, schema, groups, PrimaryOfTemplate(entry), BaseDn);
    }

    /// <summary>The rows of a group's copy preview.</summary>
    public List<List<string>> CopyGroupPreview(string dn, out bool truncated)
    {
        truncated = false;
        var src = ReadGroupSource(dn);
        // The structural class that RefuseGroupSource reports is not needed for a preview, so it
        // is discarded.
        if (AdCopyPolicy.RefuseGroupSource(src.Classes, src.GroupType, out _) != null)
            return AdCopyPolicy.GroupPreviewRows(src, new List<AdCopyPolicy.GroupInfo>(), BaseDn);
        // The member count alone calls for a full ranged read of member, one request per range
        // window.
        src.MemberCount = ReadDnValued(dn, "member").Count;
        // TryName yields null when managedBy points at an object that cannot be read.
        if (!string.IsNullOrEmpty(src.ManagedBy)) src.ManagedByName = TryName(src.ManagedBy);
        truncated = src.Memberships.Count > AdCopyPolicy.MaxGroups;
        var groups = src.Memberships.Take(AdCopyPolicy.MaxGroups).Select(ReadGroupInfo).ToList();
        return AdCopyPolicy.GroupPreviewRows(src, groups, BaseDn);
    }

    /// <summary>
    /// Fixed and requested attributes are read in one base search. The entry is also returned so
    /// that callers can resolve the primary group from it without a second read.
    /// </summary>
    private AdCopyPolicy.UserTemplate ReadUserTemplate(string dn, IReadOnlyCollection<string> valueNames,
        AdCopyPolicy.SchemaRead schema, out SearchResultEntry entry)
    {
        var attrs = new List<string>(TemplateAttrs);
        foreach (var name in valueNames)
            if (!attrs.Contains(name, StringComparer.OrdinalIgnoreCase)) attrs.Add(name);
        // A DN that yields no entry is refused with the not-found message rather than returning an
        // empty template.
        entry = ReadEntry(dn, attrs.ToArray()) ?? throw new AdRefusalException(AdErrorMap.NotFound(dn), null);
        var template = new AdCopyPolicy.UserTemplate
        {
            Dn = dn,
            Classes = GetStrings(entry, "objectClass"),
            Name = GetString(entry, "name"),
            Sam = GetString(entry, "sAMAccountName"),
            Upn = NullIfEmpty(GetString(entry, "userPrincipalName")),
            Uac = GetLong(entry, "userAccountControl"),
            PwdLastSet = entry.Attributes.Contains("pwdLastSet") ? GetLong(entry, "pwdLastSet") : (long?)null,
            AdminCount = entry.Attributes.Contains("adminCount") ? GetLong(entry, "adminCount") : (long?)null,
            PrimaryGroupId = GetLong(entry, "primaryGroupID"),
            Memberships = RangedValues(entry, dn, "memberOf"),
        };
        foreach (var name in valueNames)
        {
            // The schema's syntax decides whether values are read as bytes. An attribute unknown
            // to the schema is read as text first, and Raw falls back to bytes if the text
            // conversion fails.
            var binary = schema.Ok && schema.Schema.Attributes.TryGetValue(name, out var attr) && AdCopyPolicy.IsBinarySyntax(attr.Syntax);
            var values = RawValues(entry, dn, name, binary);
            // Only attributes with at least one value enter Values and Present; an absent
            // attribute (null) leaves both untouched.
            if (values != null && values.Count > 0)
            {
                template.Values[name] = values;
                template.Present.Add(name);
            }
        }
        return template;
    }

    private AdCopyPolicy.GroupSource ReadGroupSource(string dn)
    {
        var e = ReadEntry(dn, GroupSourceAttrs) ?? throw new AdRefusalException(AdErrorMap.NotFound(dn), null);
        // GetSid returns an empty string for a missing or unparsable SID, which is stored as null.
        var sid = GetSid(e);
        return new AdCopyPolicy.GroupSource
        {
            Dn = dn,
            Classes = GetStrings(e, "objectClass"),
            Name = GetString(e, "name"),
            Sam = GetString(e, "sAMAccountName"),
            GroupType = GetLong(e, "groupType"),
            Description = NullIfEmpty(GetString(e, "description")),
            Info = NullIfEmpty(GetString(e, "info")),
            ManagedBy = NullIfEmpty(GetString(e, "managedBy")),
            AdminCount = e.Attributes.Contains("adminCount") ? GetLong(e, "adminCount") : (long?)null,
            Sid = sid.Length > 0 ? sid : null,
            Memberships = RangedValues(e, dn, "memberOf"),
        };
    }

    /// <summary>
    /// One attribute's values, raw, read to the end when it came back
    /// ranged; null when the entry does not carry it.
    /// </summary>
    private List<object> RawValues(SearchResultEntry e, string dn, string attr, bool binary)
    {
        // Finds the name the entry returned for attr, which may carry a ";range=" suffix; null
        // when the entry has no such attribute.
        var actual = AdReadPolicy.ValuesName(e.Attributes.AttributeNames.Cast<string>(), attr);
        if (actual == null) return null;
        // An unranged attribute is complete in the entry itself.
        if (!AdReadPolicy.TryParseRange(actual, attr, out _, out _, out _))
            return Raw(e.Attributes[actual], binary);

        // For a ranged attribute the values already in the entry are not reused: the loop starts
        // again with the plain name, and each response names the next window.
        var all = new List<object>();
        var name = attr;
        // The loop is capped at 1000 requests; when the cap is reached, whatever was collected is
        // returned.
        for (var round = 0; round < 1000; round++)
        {
            // If the object vanished or stopped returning the attribute mid-read, the values
            // gathered so far are returned.
            var single = ReadEntry(dn, name);
            if (single == null) return all;
            actual = AdReadPolicy.ValuesName(single.Attributes.AttributeNames.Cast<string>(), attr);
            if (actual == null) return all;
            all.AddRange(Raw(single.Attributes[actual], binary));
            // The loop stops when the returned name carries no range or the last one. For example,
            // "member;range=0-1499" gives upper 1499, so the next request is
            // "member;range=1500-*".
            if (!AdReadPolicy.TryParseRange(actual, attr, out _, out var upper, out var last) || last) return all;
            // The next window names the first index not read yet.
            name = attr + ";range=" + (upper + 1).ToString(CultureInfo.InvariantCulture) + "-*";
        }
        return all;
    }

    /// <summary>The values as strings, or as bytes when binary or when
    /// they will not take as strings.</summary>
    private static List<object> Raw(DirectoryAttribute attr, bool binary)
    {
        // Text is tried first. GetValues throws ArgumentException when a value will not convert to
        // a string, and the read then falls back to bytes.
        if (!binary)
        {
            try
            {
                return attr.GetValues(typeof(string)).Cast<object>().ToList();
            }
            catch (ArgumentException)
            {
            }
        }
        // A binary syntax always reads as byte arrays.
        return attr.GetValues(typeof(byte[])).Cast<object>().ToList();
    }

    /// <summary>Whether the object has a value for attr - "(attr=*)"
    /// matched on the object itself. A read that fails is a no.</summary>
    private bool HasValue(string dn, string attr)
    {
        try
        {
            // A base search with "(attr=*)" returns the object only when it holds a value. "1.1"
            // asks for no attributes, so only the entry count is used. The attribute name goes
            // into the filter as given.
            var req = new SearchRequest(dn, "(" + attr + "=*)", SearchScope.Base, new[] { "1.1" });
            return ((SearchResponse)_conn.SendRequest(req)).Entries.Count > 0;
        }
        catch (DirectoryException) { return false; }
    }

    /// <summary>
    /// What a copy needs of one group. A group in another domain, or one
    /// that cannot be read, comes back unread and is treated as privileged.
    /// </summary>
    private AdCopyPolicy.GroupInfo ReadGroupInfo(string dn)
    {
        // A group of another domain gets no read at all and comes back unread, so the copy treats
        // it as privileged.
        if (AdCopyPolicy.IsOtherDomain(dn, BaseDn)) return AdCopyPolicy.GroupInfo.Unread(dn);
        try
        {
            // Only the attributes GroupInfo carries are asked for.
            var e = ReadEntry(dn, "name", "sAMAccountName", "groupType", "adminCount", "objectSid");
            if (e == null)
            {
                Note?.Invoke("could not read the group " + dn + " for a copy (no entry); it is treated as privileged");
                return AdCopyPolicy.GroupInfo.Unread(dn);
            }
            var name = GetString(e, "name");
            var sid = GetSid(e);
            return new AdCopyPolicy.GroupInfo
            {
                Dn = dn,
                Name = name.Length > 0 ? name : AdDn.RdnValue(dn),
                Sam = GetString(e, "sAMAccountName"),
                GroupType = e.Attributes.Contains("groupType") ? GetLong(e, "groupType") : (long?)null,
                AdminCount = e.Attributes.Contains("adminCount") ? GetLong(e, "adminCount") : (long?)null,
                Sid = sid.Length > 0 ? sid : null,
                Readable = true,
            };
        }
        catch (DirectoryException ex)
        {
            Note?.Invoke($"could not read the group {dn} for a copy ({AdErrorMap.ShortReason(ex)}); it is treated as privileged");
            return AdCopyPolicy.GroupInfo.Unread(dn);
        }
    }

    /// <summary>
    /// Returns null when no primary-group SID can be formed. Dn and Name stay null when the SID
    /// does not resolve to an object, and only a resolved group gets the extra ReadGroupInfo read
    /// for adminCount and readability.
    /// </summary>
    private AdCopyPolicy.PrimaryInfo PrimaryOfTemplate(SearchResultEntry entry)
    {
        var primary = PrimaryGroupOf(entry);
        if (primary == null) return null;
        var info = new AdCopyPolicy.PrimaryInfo
        {
            Rid = primary.Rid,
            Sid = primary.Sid,
            Dn = NullIfEmpty(primary.Group?.Dn),
            Name = NullIfEmpty(primary.Group?.Name),
        };
        if (info.Dn != null)
        {
            var group = ReadGroupInfo(info.Dn);
            info.AdminCount = group.AdminCount;
            info.Readable = group.Readable;
        }
        return info;
    }

    /// <summary>
    /// Any failure, not only a directory one, becomes false plus a Note, so the copy simply does
    /// not carry the setting.
    /// </summary>
    private bool TryCannotChangePassword(string dn)
    {
        try
        {
            return CannotChangePassword(dn);
        }
        catch (Exception ex)
        {
            Note?.Invoke($"could not read whether {dn} may change its password ({AdErrorMap.ShortReason(ex)}); the copy does not carry it");
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing object, an empty name or a DirectoryException; other exceptions
    /// propagate.
    /// </summary>
    private string TryName(string dn)
    {
        try
        {
            var e = ReadEntry(dn, "name");
            return e == null ? null : NullIfEmpty(GetString(e, "name"));
        }
        catch (DirectoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// The planning half of copying a user: every read the plan needs,
    /// nothing written. A template that is no copyable account is refused.
    /// </summary>
    internal AdCopyPolicy.CopyUserPlan PrepareCopyUser(IReadOnlyDictionary<string, string> p)
    {
        // Parse turns the raw parameter map into the request, including the attribute selection
        // and kept groups.
        var req = AdCopyPolicy.CopyUserRequest.Parse(p);
        var schema = CopySchema();
        // ValuesForCopy narrows the schema's copyable attributes to the request's choice; without
        // a schema nothing is copied.
        var selected = schema.Ok
            ? AdCopyPolicy.ValuesForCopy(schema.Schema, req.Attrs, out _)
            : new List<string>();
        var template = ReadUserTemplate(req.Dn, selected, schema, out var entry);
        // A non-null note is the reason for refusal; it is raised together with the template's
        // structural class.
        var note = AdCopyPolicy.RefuseUserTemplate(template.Classes);
        if (note != null)
            throw new AdRefusalException(AdErrorMap.CopyUnsupported(note, AdCopyPolicy.StructuralClass(template.Classes), req.Dn), null);
        // When the request states the setting itself, the template's DACL is not read.
        if (!req.CannotChange.HasValue)
            template.CannotChange = TryCannotChangePassword(req.Dn);
        // One read per group the request keeps.
        var groupInfo = new Dictionary<string, AdCopyPolicy.GroupInfo>(StringComparer.OrdinalIgnoreCase);
        // GroupsToRead chooses from the request's groups and the template's memberships. The
        // dictionary ignores case, so DNs differing only in case share one entry.
        foreach (var dn in AdCopyPolicy.GroupsToRead(req.Groups, template.Memberships))
            groupInfo[dn] = ReadGroupInfo(dn);
        // 513 is Domain Users, the default every new account gets anyway.
        var primaryInfo = template.PrimaryGroupId > 0 && template.PrimaryGroupId != 513
            ? PrimaryOfTemplate(entry) : null;
        return AdCopyPolicy.PlanUser(req, template, schema, groupInfo, primaryInfo, BaseDn);
    }

    /// <summary>
    /// The planning half of copying a group - see PrepareCopyUser.
    /// </summary>
    internal AdCopyPolicy.CopyGroupPlan PrepareCopyGroup(IReadOnlyDictionary<string, string> p)
    {
        var req = AdCopyPolicy.CopyGroupRequest.Parse(p);
        var src = ReadGroupSource(req.Dn);
        var note = AdCopyPolicy.RefuseGroupSource(src.Classes, src.GroupType, out var structural);
        if (note != null)
            throw new AdRefusalException(AdErrorMap.CopyUnsupported(note, structural, req.Dn), null);
        // One read per group the request keeps.
        var groupInfo = new Dictionary<string, AdCopyPolicy.GroupInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var dn in AdCopyPolicy.GroupsToRead(req.Groups, src.Memberships))
            groupInfo[dn] = ReadGroupInfo(dn);
        // Members are read to their end only when the request asks to copy them; otherwise
        // PlanGroup receives null.
        var members = req.CopyMembers ? ReadDnValued(req.Dn, "member") : null;
        return AdCopyPolicy.PlanGroup(req, src, groupInfo, BaseDn, members);
    }
}
