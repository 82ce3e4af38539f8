using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using Xunit;

namespace SYNEFEN.Tests.Windows;

public class WindowsRulesTests
{
    [Fact]
    public void TempUserNames_FitTwentyChars_PadShortIds_AndSkipTheDuplicate()
    {
        // A 15-character prefix leaves 5 characters for the id's letters and digits, with the
        // hyphens dropped.
        var names = TempUserNames.Candidates("ab-cd-1f").ToList();
        // Separators are skipped: "abcd1" is the first name, and the stem "abcd" + '1' would repeat it.
        Assert.Equal("SYNEFENTempUserabcd1", names[0]);
        Assert.Equal(9, names.Count);
        Assert.Equal("SYNEFENTempUserabcd2", names[1]);
        Assert.Equal("SYNEFENTempUserabcd9", names[8]);
        Assert.All(names, n => Assert.True(n.Length <= TempUserNames.MaxLength));

        // An id shorter than 5 characters is padded with zeros.
        Assert.Equal("SYNEFENTempUserx0000", TempUserNames.Candidates("x").First());
        Assert.Equal(10, TempUserNames.Candidates(null).Count());
    }

    [Theory]
    [InlineData("alice", "CORP", "Alice", true)]
    [InlineData(@"corp\alice", "CORP", "alice", true)]
    [InlineData(@"OTHER\alice", "CORP", "alice", false)]
    [InlineData("alice@corp.example", "CORP", "alice", true)]
    [InlineData("bob", "CORP", "alice", false)]
    [InlineData("", "CORP", "alice", false)]
    public void DesktopUser_MatchesTheSessionUser(string wanted, string domain, string user, bool matches)
    {
        // The wanted user may be a bare name, DOMAIN\name or name@domain, and names match without
        // case.
        Assert.Equal(matches, ImpersonationHelper.UserMatches(wanted, domain, user));
    }

    [Fact]
    public void DesktopUser_DotDomain_IsThisMachine()
    {
        // ".\" stands for this machine, so it matches only when the session's domain is the
        // machine name.
        Assert.True(ImpersonationHelper.UserMatches(@".\alice", Environment.MachineName, "alice"));
        Assert.False(ImpersonationHelper.UserMatches(@".\alice", "CORP", "alice"));
    }
}
