using System;
using System.Security.Cryptography;
using System.Text;

namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// VNC password blob: bit-reverse each byte of the fixed key, DES-ECB over the
/// (zero-padded on the right) 8-byte password, append one zero byte and hex-encode in lower case.
/// </summary>
public static class VncPasswordEncoder
{
    private static readonly byte[] FixedKey = { 23, 82, 107, 6, 35, 78, 88, 7 };

    public static string Encrypt(string password)
    {
        // Only the first 8 bytes of the password are used.
        var plain = new byte[8];
        // A null password is treated as empty. Non-ASCII characters become '?' bytes.
        var source = Encoding.ASCII.GetBytes(password ?? string.Empty);
        // Longer passwords are truncated, and shorter ones are zero-padded on the right, e.g.
        // "abc" becomes 61 62 63 00 00 00 00 00.
        Array.Copy(source, plain, Math.Min(source.Length, plain.Length));

        var key = new byte[8];
        for (var i = 0; i < key.Length; i++)
            key[i] = ReverseBits(FixedKey[i]);

        using var des = DES.Create();
        des.Mode = CipherMode.ECB;
        // The input is always exactly one 8-byte block, so no padding is needed.
        des.Padding = PaddingMode.None;
        des.Key = key;

        using var encryptor = des.CreateEncryptor();
        var encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);

        // The extra byte stays zero, so the 8 cipher bytes plus 1 give 9 bytes, or 18 hex
        // characters.
        var blob = new byte[encrypted.Length + 1];
        Array.Copy(encrypted, blob, encrypted.Length);
        return Compat.ToHexString(blob).ToLowerInvariant();
    }

    /// <summary>
    /// This mirrors the bit order, e.g. 0x01 becomes 0x80 and 0x0B (00001011) becomes 0xD0
    /// (11010000).
    /// </summary>
    private static byte ReverseBits(byte value)
    {
        byte result = 0;
        for (var i = 0; i < 8; i++)
        {
            result <<= 1;
            result |= (byte) (value & 1);
            value >>= 1;
        }
        return result;
    }
}
