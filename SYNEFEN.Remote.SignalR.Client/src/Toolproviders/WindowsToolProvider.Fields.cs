using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Principal;
using Microsoft.Win32;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>The Windows provider's state: the change log, held sign-ins and connections, and the caches the tools share.</summary>
    public partial class WindowsToolProvider : ToolProvider
    {
        /// <summary>One change log per process, opened on first use.</summary>
        private static readonly Lazy<ChangeLogWriter> SharedChangeLog = new Lazy<ChangeLogWriter>(CreateChangeLog);

        private static ChangeLogIdentity _agentIdentity;

        private IChannelAudit _channelLog;

        // Operator sign-ins held for the session, one per role console.
        private OperatorCredential _adCredential;
        private OperatorCredential _dhcpCredential;
        private OperatorCredential _dnsCredential;
        private OperatorCredential _wsusCredential;

        /// <summary>Bumped whenever the AD credential changes, so connections bound under the old one are not reused.</summary>
        private long _adCredentialGeneration;

        private readonly AdConnectionSlot _adMachineSlot = new AdConnectionSlot();
        private readonly AdConnectionSlot _adOperatorSlot = new AdConnectionSlot();

        /// <summary>A held directory connection unused this long is probed before it is trusted.</summary>
        private static readonly TimeSpan IdleProbeAfter = TimeSpan.FromMinutes(2);

        /// <summary>This machine's DNS domain; empty when it is not joined to one.</summary>
        private readonly string computerDomain;

        private readonly bool isComputerDomainJoined;

        // Event viewer: the allowed log names and the administrative channels, each read once per process.
        private static HashSet<string> validLogsCache;
        private static readonly object validLogsLock = new object();
        private static List<string> adminChannelsCache;
        private static readonly object adminChannelsLock = new object();

        /// <summary>The five logs Event Viewer shows under "Windows Logs".</summary>
        private static readonly string[] WindowsLogs = { "Application", "Security", "Setup", "System", "ForwardedEvents" };

        /// <summary>The log name that asks for administrative events across every channel.</summary>
        private const string AdminLogMarker = "Administrative Events";

        // Inventory: the parts that do not change while the agent runs, and the live metrics sampled in the background.
        private List<AgentToolPair> staticInventoryCache;
        private readonly object staticInventoryLock = new object();
        private string[] liveMetricsSnapshot;
        private long liveMetricsSampledTicks;
        private int liveMetricsSampling;
        private const long LiveMetricsMaxAgeMs = 10_000;

        /// <summary>Stand-in texts that boards report in place of an empty memory-module field.</summary>
        private static readonly HashSet<string> MemoryPlaceholders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Unknown", "Undefined", "Not Specified", "None", "To Be Filled By O.E.M.", "Default string",
            "Manufacturer", "PartNum", "SerNum", "0000", "00000000", "Array1_PartNumber",
        };

        /// <summary>The registry's roots, by RegEdit name and short name.</summary>
        private static readonly (string SdkName, string ApiName, RegistryHive Hive)[] Hives =
        {
            ("HKEY_CLASSES_ROOT", "HKCR", RegistryHive.ClassesRoot),
            ("HKEY_CURRENT_USER", "HKCU", RegistryHive.CurrentUser),
            ("HKEY_LOCAL_MACHINE", "HKLM", RegistryHive.LocalMachine),
            ("HKEY_USERS", "HKU", RegistryHive.Users),
            ("HKEY_CURRENT_CONFIG", "HKCC", RegistryHive.CurrentConfig),
        };

        /// <summary>The registry's own nesting limit.</summary>
        private const int MaxRegistryDepth = 512;

        /// <summary>The answer of the last audited registry write, as it ran.</summary>
        private List<AgentToolResultChunk> appliedRegistryChunks;

        /// <summary>The temporary local account this session created; Cleanup removes it.</summary>
        private LocalUserManager tempUser;

        public WindowsToolProvider(string sessionId) : base(sessionId)
        {
            try
            {
                computerDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName ?? string.Empty;
            }
            catch (NetworkInformationException)
            {
                computerDomain = string.Empty;
            }
            isComputerDomainJoined = computerDomain.Length > 0;
        }

        /// <summary>The desktop user writes run as: the user of the console session, or null when none is signed in.</summary>
        private string GetResolvedDesktopUser() => ImpersonationHelper.ResolveSessionUsername(null);

        private string EffectiveUser => GetResolvedDesktopUser();

        /// <summary>Only an agent running as SYSTEM has to take on the desktop user; otherwise it already is that user.</summary>
        private static bool ShouldImpersonate
        {
            get
            {
                using var self = WindowsIdentity.GetCurrent();
                return self.IsSystem;
            }
        }

        /// <summary>Ends the Active Directory sign-in and drops its connections. Null when none was held or the sign-out was recorded, else why not.</summary>
        private string DisposeAdCredential(string note)
        {
            var held = _adCredential;
            _adCredential = null;
            CloseDirectoryConnections();
            if (held == null) return null;
            string unrecorded = AdAuditSignOut(held, note);
            held.Dispose();
            return unrecorded;
        }

        /// <summary>Drops the DHCP console's own sign-in. Null when none was held, otherwise what the sign-out audit reports.</summary>
        private string DisposeDhcpCredential(string auditNote = null)
        {
            var held = _dhcpCredential;
            _dhcpCredential?.Dispose();
            _dhcpCredential = null;
            return held == null ? null : RoleAuditSignOut("dhcp", held, auditNote);
        }

        /// <summary>The account DHCP actions run under: the DHCP console's own sign-in, or else the shared Active Directory one.</summary>
        private OperatorCredential EffectiveDhcpCredential => _dhcpCredential ?? _adCredential;

        private static HashSet<string> DhcpWriteActions => AgentToolIds.WriteActions["dhcp"];
    }
}
