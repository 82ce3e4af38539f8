using System;
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>A captured snapshot of one directory object's attributes and flags.</summary>
    internal sealed class AdAuditSnapshot
    {
        /// <summary>Per-attribute multi-values. Case-insensitive keys.</summary>
        public Dictionary<string, List<string>> Values { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Attributes <see cref="Values"/> holds only an incomplete view of.</summary>
        public HashSet<string> Partial { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Attributes whose values are not plain text.</summary>
        public HashSet<string> NotText { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>True when the read ran clean.</summary>
        public bool ReadOk { get; set; }
        /// <summary>The error text when the read failed.</summary>
        public string Error { get; set; }

        /// <summary>
        /// Null on these properties means the value was never read; a read false is a separate
        /// state.
        /// </summary>
        public string Guid { get; set; }
        public bool? MemberPresent { get; set; }
        public bool? Protected { get; set; }
        public bool? CannotChangePassword { get; set; }
        public int? MemberOfCount { get; set; }

        /// <summary>The attribute's multi-values, or null when it's not present.</summary>
        public List<string> ValuesOf(string attr) =>
            Values.TryGetValue(attr, out var v) ? v : null;

        /// <summary>Values joined with '\n' for a text attribute; null when the read failed or
        /// the attribute is partial or not text; empty when the attribute is not present.</summary>
        public string? Joined(string attr)
        {
            // The null result is kept apart from the empty one, so callers can tell "could not
            // compare" from "attribute absent". A failed read, a partial view or binary data all
            // give null.
            if (!ReadOk || Partial.Contains(attr) || NotText.Contains(attr)) return null;
            // Three values ["a","b","c"] join to "a\nb\nc". A missing key gives "" rather than
            // null.
            return Values.TryGetValue(attr, out var v)
                ? string.Join("\n", v)
                : string.Empty;
        }
    }
}
