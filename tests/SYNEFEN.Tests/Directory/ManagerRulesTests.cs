using System.DirectoryServices.Protocols;
using System.Reflection;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using Xunit;

namespace SYNEFEN.Tests.ActiveDirectory;

/// <summary>
/// The rules inside ActiveDirectoryManager that need no server: a GPO's switches as read from its
/// entry, and a container's gPLink composition.
/// </summary>
public class ManagerRulesTests
{
    /// <summary>A search result as the LDAP client hands it over, holding string values.</summary>
    private static SearchResultEntry Entry(string dn, params (string Name, string Value)[] attrs)
    {
        // SearchResultEntry and its attribute collection have no public constructors, so both are
        // built through non-public members.
        const BindingFlags internals = BindingFlags.Instance | BindingFlags.NonPublic;
        var collection = (SearchResultAttributeCollection)Activator.CreateInstance(typeof(SearchResultAttributeCollection), true);
        var add = typeof(SearchResultAttributeCollection).GetMethod("Add", internals);
        foreach (var (name, value) in attrs) add.Invoke(collection, new object[] { name, new DirectoryAttribute(name, value) });
        var ctor = typeof(SearchResultEntry).GetConstructor(internals, new[] { typeof(string), typeof(SearchResultAttributeCollection) });
        return (SearchResultEntry)ctor.Invoke(new object[] { dn, collection });
    }

    [Theory]
    [InlineData("1", false, true, "computer")]   // flag 1 disables the user part
    [InlineData("2", true, false, "user")]       // flag 2 disables the computer part
    public void GpoSwitchesFollowTheFlagsBits(string flags, bool userEnabled, bool computerEnabled, string status)
    {
        // ToGpo is private static and reached by name. Renaming it breaks this test with a null
        // reference.
        var toGpo = typeof(ActiveDirectoryManager).GetMethod("ToGpo", BindingFlags.Static | BindingFlags.NonPublic);
        var gpo = (GpoInfo)toGpo.Invoke(null, new object[] { Entry("CN={31B2F340-016D-11D2-945F-00C04FB984F9},CN=Policies,CN=System,DC=corp",
            ("cn", "{31B2F340-016D-11D2-945F-00C04FB984F9}"), ("flags", flags), ("versionNumber", ((3 << 16) | 5).ToString()),
            ("whenChanged", "20260102030405.0Z")) });
        Assert.Equal((userEnabled, computerEnabled), (gpo.UserEnabled, gpo.ComputerEnabled));
        // versionNumber packs the user version into the high 16 bits and the computer version into
        // the low 16: (3 << 16) | 5 = 196613 gives user 3, computer 5.
        Assert.Equal((3, 5, "{31B2F340-016D-11D2-945F-00C04FB984F9}"), (gpo.UserVersion, gpo.ComputerVersion, gpo.Name));
        // The status column names the part that is still enabled.
        Assert.Equal(status, GroupPolicyView.GpoRows(new[] { gpo })[0][1]);
        // Generalized time "20260102030405.0Z" is shown as "2026-01-02 03:04:05 UTC".
        Assert.Equal("2026-01-02 03:04:05 UTC", gpo.Changed);
    }

    [Fact]
    public void ContainerLinksAreNumberedAsTheConsoleShowsThem()
    {
        // Links are numbered in reverse of their listing, so {BBB}, listed last, is order 1.
        // Option 3 means disabled and enforced; option 0 means enabled and not enforced.
        var gpLink = "[LDAP://cn={AAA},cn=policies,cn=system,DC=corp;0][LDAP://cn={BBB},cn=policies,cn=system,DC=corp;3]";
        // Lookup ignores case, so {AAA} takes the name "Baseline". {BBB} has no entry and keeps
        // its GUID text.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["{aaa}"] = "Baseline" };

        // gPOptions " 1 " is trimmed and means inheritance is blocked.
        var set = ActiveDirectoryManager.BuildLinkSet("OU=Staff,DC=corp", gpLink, " 1 ", names);

        Assert.True(set.BlockInheritance);
        Assert.Equal(new[] { (1, "{BBB}", false, true), (2, "Baseline", true, false) },
            set.Links.Select(l => (l.Order, l.Name, l.Enabled, l.Enforced)));
        // A null gPLink with options "0" gives no block and must not throw.
        Assert.False(ActiveDirectoryManager.BuildLinkSet("OU=Staff,DC=corp", null, "0", names).BlockInheritance);
    }
}
