namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// One listing row of a directory object. Type is User, Computer, Group, OU, Container, Object
    /// or Unknown; Status is Enabled, Disabled, Locked, a group scope, or empty.
    /// </summary>
    public sealed class AdObject
    {
        public string Name { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public bool Locked { get; set; }

        public string Description { get; set; } = string.Empty;

        public string Dn { get; set; } = string.Empty;

        public string LastLogon { get; set; } = string.Empty;

        public string Sam { get; set; } = string.Empty;

        public string Upn { get; set; } = string.Empty;

        /// <summary>True on the row of the account's primary group (not listed in memberOf).</summary>
        public bool IsPrimaryGroup { get; set; }

        /// <summary>When the membership link was added, filled only when link dates are asked for.</summary>
        public string LinkAdded { get; set; } = string.Empty;
    }

    /// <summary>A group policy object from CN=Policies,CN=System.</summary>
    public sealed class GpoInfo
    {
        /// <summary>The {GUID} that is the policy's cn.</summary>
        public string Guid { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Dn { get; set; } = string.Empty;

        public int UserVersion { get; set; }

        public int ComputerVersion { get; set; }

        public bool UserEnabled { get; set; }

        public bool ComputerEnabled { get; set; }

        public string WmiFilter { get; set; } = string.Empty;

        public string SysvolPath { get; set; } = string.Empty;

        public string Created { get; set; } = string.Empty;

        public string Changed { get; set; } = string.Empty;
    }

    /// <summary>A GPO link that reaches an object, and where it is linked.</summary>
    public sealed class GpoLink
    {
        public string Name { get; set; } = string.Empty;

        public bool Enabled { get; set; }

        public bool Enforced { get; set; }

        /// <summary>"This object" or the first RDN of the container that links it.</summary>
        public string Scope { get; set; } = string.Empty;

        public string Guid { get; set; } = string.Empty;

        public string Dn { get; set; } = string.Empty;
    }

    /// <summary>One link of a container's gPLink, with its order as the console shows it.</summary>
    public sealed class GpoLinkDetail
    {
        public int Order { get; set; }

        public string Guid { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string GpoDn { get; set; } = string.Empty;

        public string ContainerDn { get; set; } = string.Empty;

        public bool Enabled { get; set; }

        public bool Enforced { get; set; }
    }

    /// <summary>One entry of a GPO's security list.</summary>
    public sealed class GpoAce
    {
        public string Trustee { get; set; } = string.Empty;

        public string Sid { get; set; } = string.Empty;

        public bool Allow { get; set; }

        public string Right { get; set; } = string.Empty;

        public bool AppliesGroupPolicy { get; set; }

        public bool Inherited { get; set; }
    }

    public sealed class SiteInfo
    {
        public string Name { get; set; } = string.Empty;

        public string Dn { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Location { get; set; } = string.Empty;

        public int Servers { get; set; }

        public int Subnets { get; set; }

        public string Changed { get; set; } = string.Empty;
    }

    public sealed class SubnetInfo
    {
        public string Prefix { get; set; } = string.Empty;

        public string Dn { get; set; } = string.Empty;

        public string SiteDn { get; set; } = string.Empty;

        public string SiteName { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Location { get; set; } = string.Empty;
    }

    public sealed class SiteServerInfo
    {
        public string Name { get; set; } = string.Empty;

        public string Dn { get; set; } = string.Empty;

        public string DnsName { get; set; } = string.Empty;

        public string SiteDn { get; set; } = string.Empty;

        public bool IsDomainController { get; set; }
    }

    public sealed class SiteConnectionInfo
    {
        public string Name { get; set; } = string.Empty;

        public string Dn { get; set; } = string.Empty;

        /// <summary>The name of the server the connection replicates from.</summary>
        public string FromServer { get; set; } = string.Empty;

        public bool Generated { get; set; }

        public bool Enabled { get; set; }
    }
}
