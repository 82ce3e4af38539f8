using System;
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// The two rules that keep an Active Directory edit safe, kept as pure decisions
    /// with no directory connection behind them.
    /// </summary>
    internal static class AdWritePolicy
    {
        /// <summary>
        /// Bit values of the userAccountControl flags word; RefuseEnable tests only the
        /// password-not-required bit.
        /// </summary>
        internal const int UF_ACCOUNTDISABLE = 0x0002;
        internal const int UF_PASSWD_NOTREQD = 0x0020;
        internal const int UF_NORMAL_ACCOUNT = 0x0200;

        /// <summary>The token the operator must echo back to turn the worst flag on.</summary>
        internal const string ConfirmAllowNoPasswordMarker = "[confirm:allowNoPassword]";

        /// <summary>
        /// The sentence that ends a multivalued attribute list shortened for display. A write-back built
        /// off that shortened list would send the list without the cut values and so delete them.
        /// Caught here for every attribute.
        /// </summary>
        internal const string TruncationMarker = "… (truncated,";

        /// <summary>
        /// Returns a refusal for enabling a "password not required" account without being told to,
        /// or null when the enabling is safe to go ahead with.
        /// </summary>
        internal static string RefuseEnable(long uac, bool confirmed)
        {
            // An account without the password-not-required bit needs no confirmation, whether or
            // not it was given.
            if ((uac & UF_PASSWD_NOTREQD) == 0) return null;
            if (confirmed) return null;

            // The refusal ends with the confirm marker so the operator can see which token to echo
            // back to go ahead.
            return "This account is flagged \"password not required\", which means it is allowed to have " +
                   "an empty password. Enabling it now could create a domain logon that needs no password " +
                   "at all. Set a password first, or confirm to enable it anyway. " + ConfirmAllowNoPasswordMarker;
        }

        /// <summary>
        /// Returns a refusal when any value carries the truncation sentence, or null when the list
        /// is null, empty or whole.
        /// </summary>
        internal static string RefuseTruncatedWrite(string attributeName, IEnumerable<string> values)
        {
            if (values == null) return null;
            foreach (String value in values)
            {
                // A null value inside the list is passed over, not treated as truncated.
                if (value != null && value.Contains(TruncationMarker))
                    return "That " + attributeName + " list is the shortened one this tool showed, not the whole " +
                           "attribute, so writing it back would delete every value past the cut. Nothing was " +
                           "changed. Edit this attribute in Active Directory Users and Computers instead.";
            }
            return null;
        }
    }

    /// <summary>
    /// The clipboard being unreadable, or unwritable, because the box has no GUI session to read it from.
    /// A distinct, structured failure.
    /// </summary>
    internal sealed class ClipboardUnavailableException : Exception
    {
        public ClipboardUnavailableException(string message) : base(message) { }
    }
}
