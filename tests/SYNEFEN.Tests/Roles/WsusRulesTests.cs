using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer;
using Xunit;

namespace SYNEFEN.Tests.Roles;

public class WsusRulesTests
{
    private static readonly string[] Groups = { "Servers", "Workstations" };

    private static WsusUpdate Update(bool approved = false, bool declined = false, bool superseded = false, bool licence = false) =>
        new() { Id = "u1", Title = "KB1", IsApproved = approved, IsDeclined = declined, IsSuperseded = superseded, RequiresLicenseAcceptance = licence };

    [Fact]
    public void RefuseFetch_AllowsUpToMaxRows()
    {
        Assert.Null(WsusQueryPolicy.RefuseFetch(WsusQueryPolicy.MaxRows));
        Assert.StartsWith("2501 updates match, and this tool fetches at most 2500 at once.", WsusQueryPolicy.RefuseFetch(2501));
    }

    [Theory]
    [InlineData(null, "any", false)]
    [InlineData(" Not-Approved ", "notapproved", false)]
    [InlineData("DECLINED", "declined", false)]
    [InlineData("pending", "any", true)]
    public void ApprovalToken_NormalisesOrRefuses(string? raw, string token, bool refused)
    {
        Assert.Equal(token, WsusQueryPolicy.ApprovalToken(raw, out string? refusal));
        Assert.Equal(refused, refusal is not null);
    }

    [Fact]
    public void ParseDate_IsUtc_AndRefusesWhatItCannotRead()
    {
        var midnight = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(midnight, WsusQueryPolicy.ParseDate("2024-03-01", "from", out _));
        DateTime? shifted = WsusQueryPolicy.ParseDate("2024-03-01T02:00+02:00", "from", out string? none);
        Assert.Equal(midnight, shifted);
        Assert.Equal(DateTimeKind.Utc, shifted!.Value.Kind);
        Assert.Null(none);
        Assert.Null(WsusQueryPolicy.ParseDate("  ", "from", out none));
        Assert.Null(none);
        Assert.Null(WsusQueryPolicy.ParseDate("next tuesday", "to", out string? bad));
        Assert.Equal("'next tuesday' is not a date that can be read for to. Use yyyy-MM-dd.", bad);
    }

    [Fact]
    public void RefuseApprove_MissingThenLicenceThenGroup()
    {
        Assert.Equal("That update is not on this server any more.", WsusWritePolicy.RefuseApprove(null!, "Servers", Groups));
        // The licence wins even when the group is wrong too.
        Assert.Contains("Microsoft Software License Terms", WsusWritePolicy.RefuseApprove(Update(licence: true), "Nope", Groups));
        Assert.Equal("This server has no computer group called 'Nope'. It has: Servers, Workstations.",
            WsusWritePolicy.RefuseApprove(Update(), "Nope", Groups));
        Assert.Equal("Choose which computer group this applies to: .", WsusWritePolicy.RefuseGroup(" ", null!));
        Assert.Null(WsusWritePolicy.RefuseApprove(Update(), "servers", Groups));
    }

    [Fact]
    public void ApproveWarnings_InFixedOrder()
    {
        Assert.Empty(WsusWritePolicy.ApproveWarnings(null!, true));
        Assert.Empty(WsusWritePolicy.ApproveWarnings(Update(), false));
        Assert.Equal(new[] { "already", "undeclines", "superseded" },
            WsusWritePolicy.ApproveWarnings(Update(declined: true, superseded: true), true));
    }

    [Theory]
    [InlineData(0, "Nothing was selected.")]
    [InlineData(100, null)]
    [InlineData(101, "101 updates were selected, and this tool approves at most 100 in one go")]
    public void RefuseApproveMany_InclusiveLimit(int count, string? refusal)
    {
        string? got = WsusWritePolicy.RefuseApproveMany(count);
        if (refusal is null) Assert.Null(got);
        else Assert.StartsWith(refusal, got);
    }

    [Fact]
    public void DeclineAndWithdraw_RefuseWhatIsAlreadySo()
    {
        Assert.Equal("'KB1' is already declined.", WsusWritePolicy.RefuseDecline(Update(declined: true)));
        Assert.Null(WsusWritePolicy.RefuseDecline(Update(approved: true)));
        // The group is checked before the approval state.
        Assert.Contains("no computer group called 'Lab'", WsusWritePolicy.RefuseRemoveApproval(Update(), "Lab", Groups));
        Assert.Equal("'KB1' is not approved, so there is nothing to withdraw.", WsusWritePolicy.RefuseRemoveApproval(Update(), "Servers", Groups));
        Assert.Null(WsusWritePolicy.RefuseRemoveApproval(Update(approved: true), "Servers", Groups));
    }

    [Fact]
    public void Verify_ReadBackDecidesTheOutcome()
    {
        const string unknown = "The update could not be read back, so what happened is unknown.";
        Assert.Equal(unknown, WsusWritePolicy.VerifyApproved(null!));
        Assert.Contains("still reports the update as not approved", WsusWritePolicy.VerifyApproved(Update()));
        Assert.Null(WsusWritePolicy.VerifyApproved(Update(approved: true)));
        Assert.Contains("still reports the update as not declined", WsusWritePolicy.VerifyDeclined(Update(approved: true)));
        Assert.Null(WsusWritePolicy.VerifyDeclined(Update(declined: true)));
        Assert.Contains("still reports the update as approved", WsusWritePolicy.VerifyWithdrawn(Update(approved: true)));
        Assert.Null(WsusWritePolicy.VerifyWithdrawn(Update()));
    }

    [Theory]
    [InlineData(true, true, false, "declined")]
    [InlineData(true, false, true, "approved-superseded")]
    [InlineData(true, false, false, "approved")]
    [InlineData(false, false, true, "notapproved-superseded")]
    [InlineData(false, false, false, "notapproved")]
    public void StateToken_DeclinedFirst(bool approved, bool declined, bool superseded, string token) =>
        Assert.Equal(token, WsusView.StateToken(Update(approved, declined, superseded)));

    [Fact]
    public void UpdateRows_FollowTheColumns()
    {
        var u = new WsusUpdate
        {
            Id = "id", Title = "t", Classification = "c", Severity = "s", KbArticles = "kb", Arrival = "2024-01-02", IsApproved = true,
        };
        var row = Assert.Single(WsusView.UpdateRows(new[] { u }));
        Assert.Equal(WsusView.UpdateColumns.Count, row.Count);
        Assert.Equal(new[] { "t", "c", "approved", "s", "kb", "2024-01-02", "id" }, row);
        Assert.Equal("2500", WsusView.Count(2500));
    }
}
