/*
 * Plain property bags with no behaviour: a primary group reference, options for a new user, the
 * GPO links on a container, a site link, and replication neighbour and cursor state.
 */
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    public sealed class PrimaryGroupRef
    {
        public long Rid { get; set; }

        /// <summary>
        /// Sid starts as an empty string rather than null, as does every string here that has an
        /// initializer, so readers need no null check for these values.
        /// </summary>
        public string Sid { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a reference can hold just the Rid and Sid without a resolved group object.
        /// </summary>
        public AdObject? Group { get; set; }
    }

    public sealed class NewUserDetails
    {
        public string? GivenName { get; set; }

        public string? Surname { get; set; }

        public string? Initials { get; set; }

        public bool MustChangePassword { get; set; }

        public bool PasswordNeverExpires { get; set; }
    }

    public sealed class GpoLinkSet
    {
        public string Dn { get; set; } = string.Empty;

        /// <summary>
        /// Links starts as an empty list rather than null, and Sites below does the same, so items
        /// can be added straight away.
        /// </summary>
        public List<GpoLinkDetail> Links { get; set; } = new List<GpoLinkDetail>();

        public bool BlockInheritance { get; set; }
    }

    public sealed class SiteLinkInfo
    {
        public string Name { get; set; } = string.Empty;

        public string Dn { get; set; } = string.Empty;

        public string Transport { get; set; } = string.Empty;

        public List<string> Sites { get; set; } = new List<string>();

        public int Cost { get; set; }

        public int IntervalMinutes { get; set; }
    }

    public sealed class ReplNeighbor
    {
        public string Partner { get; set; } = string.Empty;

        public string PartnerDn { get; set; } = string.Empty;

        public string Address { get; set; } = string.Empty;

        public string NamingContext { get; set; } = string.Empty;

        /// <summary>
        /// LastAttempt and LastSuccess are plain strings: any time format comes from whatever fills
        /// them, and nothing here parses them.
        /// </summary>
        public string LastAttempt { get; set; } = string.Empty;

        public string LastSuccess { get; set; } = string.Empty;

        /// <summary>
        /// LastResult and Failures stay zero when nothing sets them.
        /// </summary>
        public int LastResult { get; set; }

        public int Failures { get; set; }

        public string SourceDsaGuid { get; set; } = string.Empty;
    }

    public sealed class ReplCursor
    {
        public string Source { get; set; } = string.Empty;

        public string SourceDn { get; set; } = string.Empty;

        public string LastSuccess { get; set; } = string.Empty;

        /// <summary>
        /// Usn is held as a string, so no arithmetic or ordering is done on it here.
        /// </summary>
        public string Usn { get; set; } = string.Empty;

        public string InvocationId { get; set; } = string.Empty;

        public string NamingContext { get; set; } = string.Empty;
    }
}
