using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Turns directory refusals into an <see cref="AdError"/>: one sentence for the helpdesk and a
    /// trailing marker "[ad-error:code;key=value;…]" that carries the stable code and the facts.
    /// In the marker '%', ';', '=', '[', ']' and line breaks are written as %XX, so any value
    /// round-trips through <see cref="TryParseMarker"/>.
    /// </summary>
    internal static class AdErrorMap
    {
        /// <summary>
        /// TryParseMarker looks for the last occurrence, so an earlier copy inside the sentence
        /// does not move the split.
        /// </summary>
        internal const string MarkerOpen = "[ad-error:";

        // Win32 codes AD puts at the front of its error text ("00000562: UpdErr: ...").
        private const int ErrorUserExists = 0x524;
        private const int ErrorGroupExists = 0x526;
        private const int ErrorPasswordRestriction = 0x52D;
        private const int ErrorMembersPrimaryGroup = 0x55E;
        private const int ErrorMemberNotInGroup = 0x561;
        private const int ErrorMemberInGroup = 0x562;

        /// <summary>The write a failure belongs to: its action and the parameters it was given.</summary>
        internal sealed class AdRequest
        {
            internal AdRequest(string action, IReadOnlyDictionary<string, string> values)
            {
                Action = action ?? string.Empty;
                // Null parts become empty ones, so the indexer and ActionText never meet a null.
                Values = values ?? new Dictionary<string, string>();
            }

            public string Action { get; }

            public IReadOnlyDictionary<string, string> Values { get; }

            /// <summary>A parameter, or null when it is absent or blank.</summary>
            public string this[string key] =>
                Values.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        }

        internal static AdError NotFound(string dn) =>
            new("object_not_found", $"{Quote(dn)} was not found in the directory.", ("dn", dn));

        /// <summary>
        /// Any note other than AdCopyPolicy.RefuseBuiltin gets the class sentence.
        /// </summary>
        internal static AdError CopyUnsupported(string note, string structuralClass, string dn) =>
            new("copy_unsupported",
                note == AdCopyPolicy.RefuseBuiltin
                    ? $"{Quote(dn)} is a built-in group, and built-in groups cannot be copied."
                    : $"{Quote(dn)} is of class '{structuralClass}', which cannot be copied this way.",
                ("reason", note), ("class", structuralClass), ("dn", dn));

        internal static AdError Protected(string dn, bool isMove) =>
            new("object_protected",
                $"{Quote(dn)} is protected from accidental deletion, so it cannot be {(isMove ? "moved" : "deleted")}. Clear the protection first.",
                ("dn", dn));

        internal static AdError HasChildren(string dn, string child) =>
            new("object_has_children",
                $"{Quote(dn)} still holds other objects, so it cannot be deleted. Move or delete them first.",
                ("dn", dn), ("child", child));

        internal static AdError SamInvalid(string field, string sam, AdNamePolicy.SamProblem problem)
        {
            var what = $"The pre-Windows 2000 name '{sam}'";
            var sentence = problem.Reason switch
            {
                AdNamePolicy.ReasonEmpty => "The pre-Windows 2000 name is empty.",
                AdNamePolicy.ReasonChars => $"{what} holds characters it may not hold: {AdNamePolicy.Printable(problem.Chars ?? string.Empty)}.",
                AdNamePolicy.ReasonTrailingDot => $"{what} may not end in a dot.",
                AdNamePolicy.ReasonLength => $"{what} is longer than {problem.Max} characters.",
                _ => $"{what} is not accepted.",
            };
            return new AdError("sam_invalid", sentence, ("field", field), ("reason", problem.Reason),
                ("max", problem.Max?.ToString(CultureInfo.InvariantCulture)), ("chars", problem.Chars));
        }

        internal static AdError TooLong(string field, int? limit) =>
            new("value_too_long",
                limit.HasValue
                    ? $"The value of '{field}' is longer than the directory allows ({limit.Value} characters)."
                    : $"The value of '{field}' is longer than the directory allows.",
                ("field", field), ("max", limit?.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Without a holder DN the sentence says "another account" instead of quoting one.
        /// </summary>
        internal static AdError SamTaken(string field, string sam, string holderDn) =>
            new("sam_taken", $"The pre-Windows 2000 name '{sam}' is already used by {(holderDn == null ? "another account" : Quote(holderDn))}.",
                ("field", field), ("holder", holderDn));

        internal static AdError UpnTaken(string field, string upn, string holderDn) =>
            new("upn_taken", $"The logon name '{upn}' is already used by {Quote(holderDn)}.",
                ("field", field), ("holder", holderDn));

        internal static AdError NameTaken(string field, string name, string parentDn, string holderDn) =>
            new("name_taken", $"An object named '{name}' already exists in {Quote(parentDn)}.",
                ("field", field), ("parent", parentDn), ("holder", holderDn));

        /// <summary>
        /// A missing response compares unequal, so the answer is false.
        /// </summary>
        internal static bool IsAccessDenied(DirectoryOperationException ex) =>
            ex.Response?.ResultCode == ResultCode.InsufficientAccessRights;

        /// <summary>An add of a member already there: AD answers 68 (0x562), other servers 20.</summary>
        internal static bool IsAlreadyMember(DirectoryOperationException ex) =>
            ex.Response?.ResultCode is ResultCode.EntryAlreadyExists or ResultCode.AttributeOrValueExists;

        /// <summary>A removal of a member not there: AD answers 53 with 0x561, other servers 16.</summary>
        internal static bool IsNotMember(DirectoryOperationException ex) =>
            ex.Response?.ResultCode == ResultCode.NoSuchAttribute
            || (ex.Response?.ResultCode == ResultCode.UnwillingToPerform && TryRead(ex, out _, out var w) && Win32Code(w) == ErrorMemberNotInGroup);

        /// <summary>
        /// The LDAP result code and AD's Win32 code (the hex digits before the first ':' of the
        /// server's message, or null) of a directory failure; false for any other exception.
        /// </summary>
        internal static bool TryRead(Exception ex, out int ldapCode, out string win32)
        {
            string message;
            switch (ex)
            {
                // A DirectoryOperationException without a response falls to default and reads as
                // not a directory failure.
                case DirectoryOperationException d when d.Response != null:
                    ldapCode = (int)d.Response.ResultCode;
                    message = d.Response.ErrorMessage;
                    break;
                case LdapException l:
                    ldapCode = l.ErrorCode;
                    message = l.ServerErrorMessage;
                    break;
                default:
                    ldapCode = 0;
                    win32 = null;
                    return false;
            }
            // Example: "00000562: UpdErr: ..." gives head "00000562" and win32 "00000562". Win32
            // is null when the message is null, has no colon or starts with one, or when the head
            // is longer than 8 characters or holds a non-hex character.
            var colon = (message ?? string.Empty).IndexOf(':');
            var head = colon > 0 ? message.Substring(0, colon).Trim() : string.Empty;
            win32 = head.Length > 0 && head.Length <= 8 && head.All(Uri.IsHexDigit) ? head : null;
            return true;
        }

        /// <summary>AD's hex Win32 code as the decimal number the change log records; null when none.</summary>
        internal static string Win32Text(string win32)
        {
            var code = Win32Code(win32);
            // Example: "00000562" reads as 0x562 and is recorded as "1378".
            return code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : null;
        }

        private static int? Win32Code(string win32) =>
            int.TryParse(win32, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : null;

        /// <summary>A one-line reason for notes: a refusal's sentence, an LDAP failure's name and code, or the message.</summary>
        internal static string ShortReason(Exception ex)
        {
            if (ex == null) return string.Empty;
            if (ex is AdRefusalException r) return r.Error.Sentence;
            if (TryRead(ex, out var code, out var win32))
            {
                var w = Win32Text(win32);
                return LdapName(code) + " (LDAP " + code.ToString(CultureInfo.InvariantCulture)
                       + (w != null && w != "0" ? ", Win32 " + w : string.Empty) + ")";
            }
            // Only the first line goes into a note, with carriage returns removed.
            var text = (ex.Message ?? string.Empty).Replace("\r", string.Empty).Split('\n')[0].Trim();
            // An empty message falls back to the exception's type name.
            return text.Length > 0 ? text : ex.GetType().Name;
        }

        /// <summary>
        /// The sentence and marker for a failed write, worded from the request; null when the
        /// failure has no wording here, and the caller then shows the exception's own message.
        /// </summary>
        internal static string Describe(AdRequest request, Exception ex)
        {
            // A refusal built earlier already carries its sentence and marker.
            if (ex is AdRefusalException refusal) return refusal.Error.Text;
            if (!TryRead(ex, out var code, out var win32)) return null;
            // A missing Win32 code becomes 0, which matches none of the constants above.
            var w = Win32Code(win32) ?? 0;
            var dn = request["dn"];
            var member = request["member"];
            var membership = request.Action is "add-member" or "remove-member";
            // Arms are tried top to bottom, so the membership arm must stay above the unguarded
            // object_exists arm. AttributeOrValueExists outside a membership and without 0x562
            // matches nothing and gives null. 81, 85 and 91 are the codes LdapName names server
            // down, timeout and connect error.
            AdError error = (ResultCode)code switch
            {
                ResultCode.InsufficientAccessRights => new AdError("access_denied",
                    $"The signed-in account may not {ActionText(request.Action)} {Quote(dn)}.", ("dn", dn)),
                ResultCode.NoSuchObject => NotFound(dn),
                ResultCode.NotAllowedOnNonLeaf => HasChildren(dn, null),
                ResultCode.EntryAlreadyExists or ResultCode.AttributeOrValueExists when membership || w == ErrorMemberInGroup =>
                    new AdError("group_membership_exists", $"{Quote(member)} is already a member of {Quote(dn)}.", ("dn", dn), ("member", member)),
                ResultCode.EntryAlreadyExists when w is ErrorUserExists or ErrorGroupExists =>
                    SamTaken("sam", request["sam"], null),
                ResultCode.EntryAlreadyExists => new AdError("object_exists", $"{Quote(dn)} already exists.", ("dn", dn)),
                ResultCode.NoSuchAttribute when membership =>
                    new AdError("group_membership_missing", $"{Quote(member)} is not a member of {Quote(dn)}.", ("dn", dn), ("member", member)),
                ResultCode.UnwillingToPerform or ResultCode.ConstraintViolation when w == ErrorPasswordRestriction =>
                    new AdError("password_policy", "The password does not meet the domain's password policy (length, complexity or history).", ("dn", dn)),
                ResultCode.UnwillingToPerform when w == ErrorMemberNotInGroup =>
                    new AdError("group_membership_missing", $"{Quote(member)} is not a member of {Quote(dn)}.", ("dn", dn), ("member", member)),
                ResultCode.UnwillingToPerform when w == ErrorMembersPrimaryGroup =>
                    new AdError("primary_group_member", $"{Quote(dn)} is the primary group of {Quote(member)}, so the membership cannot be removed.", ("dn", dn), ("member", member)),
                ResultCode.Busy or ResultCode.Unavailable or (ResultCode)81 or (ResultCode)85 or (ResultCode)91 =>
                    new AdError("server_unavailable", $"The domain controller did not answer ({LdapName(code)}).", ("dn", dn)),
                _ => null,
            };
            // Null sends the caller back to the exception's own message.
            if (error == null) return null;
            // The ldap key is always added. The win32 key gets null when there is no code or when
            // it is 0.
            return error.WithKey("ldap", code.ToString(CultureInfo.InvariantCulture))
                .WithKey("win32", w == 0 ? null : Win32Text(win32)).Text;
        }

        private static string ActionText(string action) => action switch
        {
            "delete" => "delete",
            "move" => "move",
            "rename" => "rename",
            "reset-password" => "reset the password of",
            "add-member" => "add members to",
            "remove-member" => "remove members from",
            _ when action.StartsWith("create-", StringComparison.Ordinal) => "create",
            _ => "change",
        };

        /// <summary>
        /// The listed codes are named before the enum lookup. Any other code outside ResultCode
        /// reads "LDAP error".
        /// </summary>
        private static string LdapName(int code) => code switch
        {
            81 => "server down",
            82 => "local error",
            85 => "timeout",
            91 => "connect error",
            _ when Enum.IsDefined(typeof(ResultCode), code) => Words(((ResultCode)code).ToString()),
            _ => "LDAP error",
        };

        /// <summary>
        /// Splits at each capital: "InsufficientAccessRights" gives "insufficient access rights".
        /// </summary>
        private static string Words(string pascal)
        {
            var sb = new StringBuilder();
            foreach (var c in pascal)
            {
                if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null or empty DN reads as "the object".
        /// </summary>
        private static string Quote(string dn) => string.IsNullOrEmpty(dn) ? "the object" : "'" + dn + "'";

        /// <summary>The marker for a code and its facts: "[ad-error:code;key=value;…]".</summary>
        internal static string FormatMarker(string code, IReadOnlyList<KeyValuePair<string, string>> keys)
        {
            var sb = new StringBuilder(MarkerOpen).Append(Escape(code));
            // Null keys give a marker with the code alone, "[ad-error:code]".
            foreach (var k in keys ?? Array.Empty<KeyValuePair<string, string>>())
                sb.Append(';').Append(Escape(k.Key)).Append('=').Append(Escape(k.Value));
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Splits a text ending in a marker into the sentence before it, the code and the facts;
        /// false when the text does not end in one (a later '[' also disqualifies it).
        /// </summary>
        internal static bool TryParseMarker(string text, out string sentence, out string code, out List<KeyValuePair<string, string>> keys)
        {
            sentence = code = null;
            keys = null;
            var t = (text ?? string.Empty).Trim();
            var at = t.LastIndexOf(MarkerOpen, StringComparison.Ordinal);
            // After trimming, the text must end in ']' and no '[' may follow the opening. Escape
            // writes '[' as %5B, so a formatted marker never holds one.
            if (at < 0 || !t.EndsWith("]", StringComparison.Ordinal) || t.IndexOf('[', at + 1) >= 0) return false;
            // Takes what lies between the opening and the final ']'; parts[0] is the code.
            var parts = t.Substring(at + MarkerOpen.Length, t.Length - at - MarkerOpen.Length - 1).Split(';');
            var list = new List<KeyValuePair<string, string>>();
            foreach (var part in parts.Skip(1))
            {
                var eq = part.IndexOf('=');
                // One part without '=' fails the whole parse and leaves every output null.
                if (eq < 0) return false;
                // The first '=' splits, because Escape writes any '=' inside a key or value as
                // %3D.
                list.Add(new KeyValuePair<string, string>(Unescape(part.Substring(0, eq)), Unescape(part.Substring(eq + 1))));
            }
            sentence = t.Substring(0, at).TrimEnd();
            code = Unescape(parts[0]);
            keys = list;
            return true;
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder();
            // A null key or value is written as empty and comes back as "", not null.
            foreach (var c in s ?? string.Empty)
            {
                // Example: "a;b" becomes "a%3Bb". Every escaped character is ASCII, so two hex
                // digits always suffice.
                if (c is '%' or ';' or '=' or '[' or ']' or '\r' or '\n') sb.Append('%').Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            // Without '%' the same string comes back.
            if (s.IndexOf('%') < 0) return s;
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '%' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                {
                    // Each %XX becomes one char, which matches Escape because it only encodes
                    // ASCII characters. A '%' not followed by two hex digits stays literal.
                    sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
