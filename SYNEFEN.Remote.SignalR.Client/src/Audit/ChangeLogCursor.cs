using System;
using System.Globalization;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// Where a reply ran out, so that the next reply begins where this one did.
///
/// It names the file by name and not by an index, and the byte offset of the
/// last line given out, so a continuation reads on from there.
internal sealed class ChangeLogCursor(string file, long offset)
{
	/// <summary>
	/// Decode refuses any other version, so changing the layout means changing this value.
	/// </summary>
	private const string Version = "1";

	public string File { get; } = file;

	public long Offset { get; } = offset;

	/// Unpadded base64url, so it is safe inside an MCP cursor and inside a
	/// query string.
	public string Encode()
	{
		// File names contain no colon, as Decode's check of the file name requires, so splitting
		// on ':' gives exactly three parts.
		var raw = Version + ":" + File + ":" + Offset.ToString(CultureInfo.InvariantCulture);
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}

	/// The position a cursor names, or null if it names none.
	public static ChangeLogCursor Decode(string token)
	{
		// Tokens over 256 characters are refused before decoding.
		if (string.IsNullOrWhiteSpace(token) || token.Length > 256)
		{
			return null;
		}
		try
		{
			var s = token.Trim().Replace('-', '+').Replace('_', '/');
			// Puts back the '=' padding Encode removed: a length of 10 gets two, a length of 12
			// none.
			s = s.PadRight(s.Length + ((4 - s.Length % 4) % 4), '=');
			var parts = Encoding.UTF8.GetString(Convert.FromBase64String(s)).Split(':');
			if (parts.Length != 3 || parts[0] != Version)
			{
				return null;
			}
			if (!ChangeLogPolicy.TryParseFileName(parts[1], out var _, out _))
			{
				return null;
			}
			return long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var offset)
				? new ChangeLogCursor(parts[1], offset)
				: null;
		}
		catch (FormatException)
		{
			return null;
		}
	}
}
