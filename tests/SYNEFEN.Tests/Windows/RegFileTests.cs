using System.Text;
using Microsoft.Win32;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using Xunit;
using static SYNEFEN.Remote.SignalR.Client.Toolproviders.RegFile;

namespace SYNEFEN.Tests.Windows;

public class RegFileTests
{
    [Fact]
    public void Export_ParsesBack_ToTheSameValues()
    {
        // These values cover the default value (empty name), quotes and backslashes that need
        // escaping, CR LF inside REG_SZ, a negative DWORD, binary data long enough to wrap, and
        // empty REG_NONE data.
        var values = new (string Name, object Data, RegistryValueKind Kind)[]
        {
            ("", "default", RegistryValueKind.String),
            ("say \"hi\" C:\\", "C:\\path\\\"q\"", RegistryValueKind.String),
            ("two lines", "a\r\nb", RegistryValueKind.String),
            ("expand", "%SystemRoot%\\x", RegistryValueKind.ExpandString),
            ("multi", new[] { "one", "two" }, RegistryValueKind.MultiString),
            ("dword", -1, RegistryValueKind.DWord),
            ("qword", 0x1122334455667788L, RegistryValueKind.QWord),
            ("binary", Enumerable.Range(0, 100).Select(i => (byte) i).ToArray(), RegistryValueKind.Binary),
            ("none", Array.Empty<byte>(), RegistryValueKind.None),
        };
        // The header is followed by a blank line, as RegEdit writes it, before the first key.
        var sb = new StringBuilder(Header + "\r\n\r\n").Append(KeyLine(@"HKEY_CURRENT_USER\Software\T"));
        foreach (var v in values) sb.Append(ValueLine(v.Name, v.Data, v.Kind));
        // The short roots must be expanded to their long forms. "[-...]" deletes a key, and
        // "\"old\"=-" deletes a value of the key opened just before it.
        sb.Append("\r\n[-HKCU\\Software\\Gone]\r\n[HKLM\\Software\\T]\r\n\"old\"=-\r\n");
        // Long binary data is wrapped over continuation lines, as RegEdit writes it.
        Assert.Contains(",\\\r\n  ", sb.ToString());

        // The bytes are UTF-16 little-endian with the FF FE preamble in front, since GetBytes adds
        // none, so Decode has to detect the BOM itself.
        var bytes = new UnicodeEncoding(false, true).GetPreamble().Concat(Encoding.Unicode.GetBytes(sb.ToString())).ToArray();
        var ops = Parse(Decode(bytes));

        Assert.Equal(OpKind.CreateKey, ops[0].Kind);
        Assert.Equal(@"HKEY_CURRENT_USER\Software\T", ops[0].KeyPath);
        // The set-value steps follow the CreateKey directly, in file order.
        var set = ops.Skip(1).Take(values.Length).ToList();
        for (int i = 0; i < values.Length; i++)
        {
            Assert.Equal(OpKind.SetValue, set[i].Kind);
            Assert.Equal(values[i].Name, set[i].Name);
            Assert.Equal(values[i].Kind, set[i].ValueKind);
            Assert.Equal(values[i].Data, set[i].Value);
            Assert.Equal(@"HKEY_CURRENT_USER\Software\T", set[i].KeyPath);
        }
        var tail = ops.Skip(1 + values.Length).ToList();
        Assert.Equal((OpKind.DeleteKey, @"HKEY_CURRENT_USER\Software\Gone"), (tail[0].Kind, tail[0].KeyPath));
        Assert.Equal((OpKind.CreateKey, @"HKEY_LOCAL_MACHINE\Software\T"), (tail[1].Kind, tail[1].KeyPath));
        // The value deletion belongs to the HKLM key opened on the line before it.
        Assert.Equal((OpKind.DeleteValue, "old"), (tail[2].Kind, tail[2].Name));
    }

    [Fact]
    public void Regedit4_ReadsItsStringsAsSingleBytes()
    {
        // The header is REGEDIT4 with bare LF line endings, and the ";" line is a comment to skip.
        // In this format hex(2) takes one byte per character, so 41,42,00 reads as "AB" with the
        // closing zero dropped.
        var ops = Parse("REGEDIT4\n\n[HKEY_USERS\\S]\n\"e\"=hex(2):41,42,00\n; note\n\"d\"=dword:0000000a\n");
        Assert.Equal("AB", ops[1].Value);
        Assert.Equal(RegistryValueKind.ExpandString, ops[1].ValueKind);
        Assert.Equal(10, ops[2].Value);
    }

    [Theory]
    [InlineData("[HKEY_CURRENT_USER\\X]\n", "Not a registry file")]
    [InlineData(Header + "\n\"v\"=\"x\"\n", "Line 2 of the .reg file: a value must follow")]
    [InlineData(Header + "\n[HKEY_NOWHERE\\X]\n", "unknown registry root")]
    [InlineData(Header + "\n[HKCU\\X]\n[-HKCU\\X]\n\"v\"=dword:1\n", "a value must follow")]
    [InlineData(Header + "\n[HKCU\\X]\n\"v=\"x\"\n", "expected '='")]
    [InlineData(Header + "\n[HKCU\\X]\n\"v\"=\"x\n", "not closed")]
    [InlineData(Header + "\n[HKCU\\X]\n\"v\"=dword:123456789\n", "up to 8 hex digits")]
    [InlineData(Header + "\n[HKCU\\X]\n\"v\"=hex(5):00,00,00,01\n", "hex(5) cannot be imported")]
    [InlineData(Header + "\n[HKCU\\X]\n\"v\"=hex:0g\n", "comma-separated byte pairs")]
    public void Parse_RefusesWhatItCannotRead(string text, string message)
    {
        var e = Assert.Throws<FormatException>(() => Parse(text));
        Assert.Contains(message, e.Message);
    }

    [Theory]
    [InlineData(RegistryValueKind.DWord, "0x0000000a (10)", "10")]
    [InlineData(RegistryValueKind.QWord, "0xffffffffffffffff (18446744073709551615)", "18446744073709551615")]
    [InlineData(RegistryValueKind.MultiString, "a b", "a\nb")]
    [InlineData(RegistryValueKind.Binary, "01 ff", "01 ff")]
    public void EditorText_ParsesBack_AndTheListShowsRegeditsForm(RegistryValueKind kind, string shown, string edited)
    {
        object data = ParseData(edited, kind);
        Assert.Equal(shown, FormatData(data, kind));
        Assert.Equal(edited, EditableData(data, kind));
        // A lowercased type name still parses, so ParseKind ignores case.
        Assert.Equal(kind, ParseKind(TypeName(kind).ToLowerInvariant()));
    }

    [Fact]
    public void ParseData_TakesHexAndSigned_AndRefusesBadNumbers()
    {
        Assert.Equal(16, ParseData("0x10", RegistryValueKind.DWord));
        Assert.Equal(-1, ParseData("-1", RegistryValueKind.DWord));
        // 4294967295 is 0xFFFFFFFF and is stored as the int -1. One more, 4294967296, no longer
        // fits and overflows.
        Assert.Equal(-1, ParseData("4294967295", RegistryValueKind.DWord));
        Assert.Equal(new byte[] { 1, 2 }, ParseData("01,02", RegistryValueKind.Binary));
        Assert.Throws<OverflowException>(() => ParseData("4294967296", RegistryValueKind.DWord));
        Assert.Throws<FormatException>(() => ParseData("ten", RegistryValueKind.DWord));
        Assert.Throws<FormatException>(() => ParseData("abc", RegistryValueKind.Binary));
        Assert.Throws<ArgumentException>(() => ParseKind("REG_LINK"));
    }

    [Fact]
    public void NormalizeRoot_GivesTheLongRoot_OrNull()
    {
        // Surrounding spaces and a trailing backslash are dropped, and the short root is matched
        // without case.
        Assert.Equal(@"HKEY_CURRENT_USER\Software", NormalizeRoot(@" hkcu\Software\ "));
        Assert.Equal("HKEY_LOCAL_MACHINE", NormalizeRoot("HKEY_LOCAL_MACHINE"));
        Assert.Null(NormalizeRoot(@"C:\Windows"));
    }

    [Fact]
    public void Caps_RefuseTooLargeToEdit_AndCutLongCells()
    {
        // A value of exactly EditMaxBytes may still be edited; one byte more is refused.
        Assert.Null(RegistryCaps.EditRefusal(RegistryCaps.EditMaxBytes));
        Assert.Contains("too large to edit here (257 KB)", RegistryCaps.EditRefusal(RegistryCaps.EditMaxBytes + 1));
        // A multi-string is sized as UTF-16 "ab\0cd\0\0": 7 chars × 2 = 14 bytes.
        Assert.Equal(14, RegistryCaps.RawSize(new[] { "ab", "cd" }, RegistryValueKind.MultiString));
        // A QWORD is always 8 bytes, whatever its value.
        Assert.Equal(8, RegistryCaps.RawSize(5L, RegistryValueKind.QWord));
        string cell = RegistryCaps.DataCell(new string('x', 2000), RegistryValueKind.String, FormatData);
        Assert.StartsWith(new string('x', RegistryCaps.DataCellMaxChars) + " ... [truncated: 2000 chars]", cell);
    }

    /// <summary>
    /// The fake counts opens and disposals so the tests can prove that each opened subkey is
    /// closed. It reports every value as REG_SZ.
    /// </summary>
    private sealed class FakeKey : IRegistryKeyView
    {
        public readonly Dictionary<string, FakeKey> Subs = new();
        public readonly Dictionary<string, object> Values = new();
        public int Disposed, Opened;

        public (RegistryValueKind Kind, object Value) Value(string name) =>
            Values.TryGetValue(name, out var v) ? (RegistryValueKind.String, v) : (RegistryValueKind.None, null);
        public string[] ValueNames() => Values.Keys.ToArray();
        public string[] SubKeyNames() => Subs.Keys.ToArray();
        /// <summary>
        /// An unknown name throws KeyNotFoundException, so only names from SubKeyNames may be
        /// opened.
        /// </summary>
        public IRegistryKeyView OpenSubKey(string name) { Subs[name].Opened++; return Subs[name]; }
        public void Dispose() => Disposed++;
    }

    /// <summary>
    /// The tree is root(r) → a(x, y) → a1(z), plus an empty b: 4 keys and 4 values.
    /// </summary>
    private static FakeKey Tree()
    {
        var root = new FakeKey { Values = { ["r"] = "1" } };
        var a = new FakeKey { Values = { ["x"] = "2", ["y"] = "3" } };
        a.Subs["a1"] = new FakeKey { Values = { ["z"] = "4" } };
        root.Subs["a"] = a;
        root.Subs["b"] = new FakeKey();
        return root;
    }

    [Fact]
    public void TakeSnapshot_WalksDepthFirst_CountsPastTheValueLimit_AndClosesWhatItOpened()
    {
        var root = Tree();
        // With Values = 2, only root's r and a's x are listed. The y and z values are counted but
        // left out, which makes ValuesNotListed 2.
        var snap = TakeSnapshot(root, @"HKEY_CURRENT_USER\T", new SnapshotLimits { Values = 2 });

        Assert.Equal(new[] { @"HKEY_CURRENT_USER\T", @"HKEY_CURRENT_USER\T\a", @"HKEY_CURRENT_USER\T\a\a1", @"HKEY_CURRENT_USER\T\b" },
            snap.Keys.Select(k => k.Path));
        Assert.Equal(("x", RegistryValueKind.String, (object) "2"), snap.Keys[1].Values.Single());
        Assert.Equal(2, snap.ValuesNotListed);
        Assert.Null(snap.StoppedBecause);
        // The root belongs to the caller and must stay open.
        Assert.Equal(0, root.Disposed);
        Assert.All(new[] { root.Subs["a"], root.Subs["b"], root.Subs["a"].Subs["a1"] }, k => Assert.Equal(k.Opened, k.Disposed));
    }

    [Fact]
    public void TakeSnapshot_StopsAtTheKeyLimit_AndClosesTheKeysLeftOpen()
    {
        var root = Tree();
        // With Keys = 2, only root and a are listed. The a1 and b keys were opened but not listed,
        // and each must still be closed once.
        var snap = TakeSnapshot(root, "HKEY_USERS", new SnapshotLimits { Keys = 2 });

        Assert.Equal("keys", snap.StoppedBecause);
        Assert.Equal(2, snap.Keys.Count);
        Assert.Equal(1, root.Subs["b"].Disposed);
        Assert.Equal(1, root.Subs["a"].Subs["a1"].Disposed);
    }
}
