/*
 * Holds the four copy action names and checks incoming action text against them, trimmed and
 * ignoring case. RunsOffHandler accepts a dispatch only when the tool id is exactly
 * "active-directory" and the parameters hold an "action" that IsCopyAction recognizes; IsCopyWrite
 * matches only the two non-preview names.
 */
using System;
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>Action names for the Copy-Group/Copy-User tool.</summary>
    internal static class AdCopyActions
    {
        internal const string CopyUserPreview  = "copy-user-preview";
        internal const string CopyUser         = "copy-user";
        internal const string CopyGroupPreview = "copy-group-preview";
        internal const string CopyGroup        = "copy-group";

        /// <summary>True for the actions that write (copy-group / copy-user). Previews are
        /// excluded.</summary>
        internal static bool IsCopyWrite(string action) =>
            string.Equals(action?.Trim(), CopyUser, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(action?.Trim(), CopyGroup, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when the trimmed action equals any name in All, ignoring case; a null action
        /// becomes empty, matches nothing and gives false.
        /// </summary>
        internal static bool IsCopyAction(string action)
        {
            var a = (action ?? string.Empty).Trim();
            // For example, "  Copy-User " trims to "Copy-User" and matches copy-user.
            foreach (var x in All)
                if (string.Equals(a, x, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>All four copy actions.</summary>
        internal static readonly IReadOnlyCollection<string> All = new[]
        {
            CopyUserPreview, CopyUser, CopyGroupPreview, CopyGroup,
        };

        /// <summary>True when an active-directory dispatch carries a copy action.</summary>
        internal static bool RunsOffHandler(
            string toolId, IReadOnlyDictionary<string, string> parameters)
            => string.Equals(toolId, "active-directory", StringComparison.Ordinal)
               && parameters != null
               && parameters.TryGetValue("action", out var a)
               && IsCopyAction(a);
    }
}
