using System.Net;
using System.Runtime.InteropServices;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer;
using Xunit;
using I = SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer.DhcpsapiInterop;

namespace SYNEFEN.Tests.Roles;

public class DhcpRulesTests
{
    private static readonly DhcpScope Scope = new()
    {
        ScopeId = "192.168.1.0", StartRange = "192.168.1.10", EndRange = "192.168.1.200",
    };

    private static string? Create(string ip, string mac,
        DhcpReservation[]? reservations = null, DhcpLease[]? leases = null, DhcpScope? scope = null) =>
        DhcpWritePolicy.RefuseCreateReservation(scope ?? Scope, ip, mac,
            reservations ?? Array.Empty<DhcpReservation>(), leases ?? Array.Empty<DhcpLease>());

    [Fact]
    public void CreateReservation_RefusesEachBadRequest_InOrder()
    {
        Assert.Contains("not on this server", DhcpWritePolicy.RefuseCreateReservation(null, "192.168.1.20",
            "aa-bb-cc-dd-ee-ff", Array.Empty<DhcpReservation>(), Array.Empty<DhcpLease>()));
        Assert.Contains("not an IPv4", Create("fe80::1", "aa-bb-cc-dd-ee-ff"));
        Assert.Contains("not an IPv4", Create("192.168.20", "aa-bb-cc-dd-ee-ff"));
        Assert.Contains("needs the client's MAC", Create("192.168.1.20", "  "));
        Assert.Contains("does not look like a MAC", Create("192.168.1.20", "aa-bb-cc"));
        Assert.Contains("outside 192.168.1.0", Create("192.168.1.201", "aa-bb-cc-dd-ee-ff"));

        var held = new DhcpReservation { IPAddress = "192.168.1.20", ClientId = "11-22-33-44-55-66", Name = "printer" };
        Assert.Contains("already reserved for printer (11-22-33-44-55-66)", Create("192.168.1.20", "aa-bb-cc-dd-ee-ff", new[] { held }));
        // One reservation per client: the MAC is compared in its normalised form.
        Assert.Contains("already has 192.168.1.20 reserved", Create("192.168.1.30", "11:22:33:44:55:66", new[] { held }));

        var lease = new DhcpLease { IPAddress = "192.168.1.40", ClientId = "99-88-77-66-55-44", HostName = "", AddressState = "Active" };
        Assert.Contains("currently leased to 99-88-77-66-55-44", Create("192.168.1.40", "aa-bb-cc-dd-ee-ff", leases: new[] { lease }));
    }

    [Fact]
    public void CreateReservation_Accepts_RangeEnds_OwnLease_AndUnparseableBounds()
    {
        // Bounds are inclusive and compared numerically (".9" < ".10" although it sorts after as text).
        Assert.Null(Create("192.168.1.10", "AA:BB:CC:DD:EE:FF"));
        Assert.Null(Create("192.168.1.200", "aabb.ccdd.eeff"));
        Assert.NotNull(Create("192.168.1.9", "aabb.ccdd.eeff"));
        // A lease held by the same client, or a reservation row in the lease list, does not block.
        var own = new DhcpLease { IPAddress = "192.168.1.40", ClientId = "AA-BB-CC-DD-EE-FF", AddressState = "Active" };
        var reserved = new DhcpLease { IPAddress = "192.168.1.41", ClientId = "11-11-11-11-11-11", AddressState = "ActiveReservation" };
        Assert.Null(Create("192.168.1.40", "aabbccddeeff", leases: new[] { own }));
        Assert.Null(Create("192.168.1.41", "aabbccddeeff", leases: new[] { reserved }));
        Assert.Null(Create("10.9.9.9", "aabbccddeeff", scope: new DhcpScope { ScopeId = "10.0.0.0" }));
    }

    [Fact]
    public void Deletes_RefuseMissingRows_AndReservationsPosingAsLeases()
    {
        Assert.Contains("no lease for 10.0.0.5", DhcpWritePolicy.RefuseDeleteLease(null, "10.0.0.5"));
        Assert.Contains("is a reservation, not a lease",
            DhcpWritePolicy.RefuseDeleteLease(new DhcpLease { AddressState = "InactiveReservation" }, "10.0.0.5"));
        Assert.Null(DhcpWritePolicy.RefuseDeleteLease(new DhcpLease { AddressState = "Active" }, "10.0.0.5"));
        Assert.Contains("no reservation for 10.0.0.5", DhcpWritePolicy.RefuseDeleteReservation(null, "10.0.0.5"));
        Assert.Null(DhcpWritePolicy.RefuseDeleteReservation(new DhcpReservation(), "10.0.0.5"));
    }

    [Theory]
    [InlineData("AA:BB:CC:DD:EE:FF", "aa-bb-cc-dd-ee-ff")]
    [InlineData(" aabb.ccdd.eeff ", "aa-bb-cc-dd-ee-ff")]
    [InlineData(" 01-aa-bb ", "01-aa-bb")]   // not twelve digits: only trimmed
    public void NormaliseClientId_DashesTwelveHexDigits(string input, string expected) =>
        Assert.Equal(expected, DhcpWritePolicy.NormaliseClientId(input));

    [Fact]
    public void ScopeRows_LineUpWithColumns_AndBlankCountsWithoutStatistics()
    {
        var rows = DhcpView.ScopeRows(new[]
        {
            new DhcpScope { ScopeId = "10.0.0.0", StartRange = "10.0.0.1", EndRange = "10.0.0.9", LeaseDuration = TimeSpan.FromHours(8),
                HasStatistics = true, AddressesInUse = 3, AddressesFree = 4, PercentageInUse = 42.57 },
            new DhcpScope { ScopeId = "10.1.0.0", AddressesInUse = 5 },
        });
        Assert.Equal(DhcpView.ScopeColumns.Count, rows[0].Count);
        Assert.Equal(new[] { "10.0.0.1 - 10.0.0.9", "", "8h", "3", "4", "42.6" }, rows[0].Skip(3));
        Assert.Equal(new[] { "", "", "" }, rows[1].Skip(6));
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(45, "0m")]
    [InlineData(90 * 60, "1h 30m")]
    [InlineData(2 * 3600, "2h")]
    [InlineData(27 * 3600 + 20 * 60, "1d 3h")]
    [InlineData(365_000.0 * 86400, "unlimited")]
    public void FormatLease_TwoUnitsAtMost(double seconds, string expected) =>
        Assert.Equal(expected, DhcpView.FormatLease(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void Search_MatchesFieldsAndAnyMacSpelling_ButNotBlank()
    {
        var leases = new[]
        {
            new DhcpLease { IPAddress = "10.0.0.5", HostName = "PC-Sales", ClientId = "aa-bb-cc-dd-ee-ff", ScopeId = "10.0.0.0" },
            new DhcpLease { IPAddress = "10.0.1.7", HostName = "", ClientId = "11-22-33-44-55-66", ScopeId = "10.0.1.0" },
        };
        Assert.Empty(DhcpView.Search(leases, "   "));
        Assert.Equal("10.0.0.5", Assert.Single(DhcpView.Search(leases, "pc-sales")).IPAddress);
        Assert.Equal("10.0.0.5", Assert.Single(DhcpView.Search(leases, "AA:BB:CC")).IPAddress);
        Assert.Equal("10.0.1.7", Assert.Single(DhcpView.Search(leases, "10.0.1.")).IPAddress);
        Assert.Equal("2024-03-01 12:00:00 UTC", DhcpView.FormatExpiry(new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc)));
        Assert.Equal("reservation", DhcpView.LeaseRows(new[] { new DhcpLease { AddressState = "ActiveReservation" } })[0][4]);
    }

    [Fact]
    public void Diagnosis_SendsTheOperatorToTheRightPlace()
    {
        Assert.Contains("does not run the DHCP Server role", DhcpDiagnosis.Explain("x", DhcpDiagnosis.ServiceState.Missing));
        Assert.Contains("not running", DhcpDiagnosis.Explain("x", DhcpDiagnosis.ServiceState.Stopped));
        string running = DhcpDiagnosis.Explain("  Access denied ", DhcpDiagnosis.ServiceState.Running);
        Assert.Contains("refused the request (Access denied). This is usually a permissions problem", running);
        Assert.Equal("The DHCP management provider did not answer, and whether a DHCP service exists on this machine could not be determined.",
            DhcpDiagnosis.Explain(" ", DhcpDiagnosis.ServiceState.Unknown));
    }

    [Theory]
    [InlineData("192.168.1.10", 0xC0A8010Au)]
    [InlineData("10.0.0.256", 0u)]
    [InlineData("10.0.0", 0u)]
    [InlineData(null, 0u)]
    public void ToDword_ReadsDottedQuads_AndZeroForAnythingElse(string? text, uint expected)
    {
        Assert.Equal(expected, I.ToDword(text!));
        if (expected != 0) Assert.Equal(text, I.ToAddress(expected));
    }

    [Fact]
    public void StripReservationUid_DropsOnlyThisSubnetsHeader()
    {
        uint subnet = I.ToDword("192.168.1.0");
        Assert.Equal("aa-bb-cc-dd-ee-ff", I.StripReservationUid("00-01-A8-C0-01-aa-bb-cc-dd-ee-ff", subnet));
        Assert.Equal("00-02-a8-c0-01-aa-bb-cc-dd-ee-ff", I.StripReservationUid("00-02-a8-c0-01-aa-bb-cc-dd-ee-ff", subnet));
        Assert.Equal("aa-bb-cc-dd-ee-ff", I.StripReservationUid("aa-bb-cc-dd-ee-ff", subnet));
    }

    [Fact]
    public void ReadDate_FileTimeOrNull()
    {
        long ft = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).ToFileTimeUtc();
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
            I.ReadDate(new I.DATE_TIME { dwLowDateTime = (uint)ft, dwHighDateTime = (uint)(ft >> 32) }));
        Assert.Null(I.ReadDate(default));
        Assert.Null(I.ReadDate(new I.DATE_TIME { dwHighDateTime = 0x80000000 }));                 // top bit: negative
        Assert.Null(I.ReadDate(new I.DATE_TIME { dwHighDateTime = 0x7FFFFFFF, dwLowDateTime = ~0u })); // past year 9999
    }

    [Fact]
    public void SearchByIp_PutsTheAddressAtTheUnionOffset()
    {
        nint p = I.BuildSearchByIp(0x0A000001);
        try
        {
            Assert.Equal((int)I.DhcpSearchInfoType.ClientIpAddress, Marshal.ReadInt32(p));
            Assert.Equal(0x0A000001, Marshal.ReadInt32(p, nint.Size));
            Assert.Equal(0, Marshal.ReadInt32(p, 4));   // padding zeroed on 64-bit
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    [Fact]
    public void FormatOption_DecimalNumbers_DottedAddresses_Strings()
    {
        int size = I.OptionDataElementSize, at = I.ElementUnionOffset;
        nint elements = Marshal.AllocHGlobal(size * 4);
        nint text = Marshal.StringToHGlobalUni("corp.example");
        try
        {
            Marshal.WriteInt32(elements, (int)I.DhcpOptionDataType.DWord);
            Marshal.WriteInt32(elements + at, unchecked((int)4_000_000_000u));    // lease time beyond int.MaxValue
            Marshal.WriteInt32(elements + size, (int)I.DhcpOptionDataType.IpAddress);
            Marshal.WriteInt32(elements + size + at, 0x0A000001);
            Marshal.WriteInt32(elements + 2 * size, (int)I.DhcpOptionDataType.String);
            Marshal.WriteIntPtr(elements + 2 * size + at, text);
            Marshal.WriteInt32(elements + 3 * size, (int)I.DhcpOptionDataType.Word);
            Marshal.WriteInt16(elements + 3 * size + at, unchecked((short)0xFFFF));
            string value = DhcpsapiBackend.FormatOption(new I.DHCP_OPTION_DATA { NumElements = 4, Elements = elements });
            Assert.Equal("4000000000, 10.0.0.1, corp.example, 65535", value);
        }
        finally { Marshal.FreeHGlobal(text); Marshal.FreeHGlobal(elements); }
    }

    [Theory]
    [InlineData("", true)]
    [InlineData(@"\\.", true)]
    [InlineData(" localhost ", true)]
    [InlineData("dhcp01.corp.example", false)]
    public void TargetsThisMachine_LocalSpellings(string server, bool local) =>
        Assert.Equal(local, CimDhcpBackend.TargetsThisMachine(server));

    [Fact]
    public void TargetsThisMachine_OwnNameBareOrQualified()
    {
        Assert.True(CimDhcpBackend.TargetsThisMachine(@"\\" + Environment.MachineName.ToLowerInvariant() + ".corp.example"));
        Assert.False(CimDhcpBackend.TargetsThisMachine(Environment.MachineName + "x"));
    }
}
