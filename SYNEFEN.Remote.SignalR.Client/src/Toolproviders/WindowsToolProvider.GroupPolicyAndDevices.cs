/*
 * Answers group-policy and Active Directory site and replication queries through one action
 * dispatcher, lists devices, monitors and printers as tables, and adds hardware details to the
 * agent's inventory. GpDispatch passes each action's parameters to the ActiveDirectoryManager and
 * turns the results into rows with GroupPolicyView. ChunkTable or KeyValueChunks then pack those
 * rows into result chunks under the "group-policy" tool id, and GpErr turns a refusal into a
 * single error chunk. The replicate action checks write access and a refusal policy, records audit
 * facts and only then triggers a sync. The device, monitor and printer builders log an enumeration
 * failure and still return whatever rows they gathered before it. The inventory is a cached static
 * part followed by a dynamic part, and the processor and memory helpers query WMI and report
 * labelled pairs through a caller-supplied add callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

public partial class WindowsToolProvider : ToolProvider
{
    /// <summary>
    /// Chooses the query by the action string and always returns at least one chunk, either the
    /// result or a GpErr error chunk. Parameters are read from p by name: dn, guid, context,
    /// sourceId, partner and advanced.
    /// </summary>
    private List<AgentToolResultChunk> GpDispatch(string action, Dictionary<string, string> p, ActiveDirectoryManager ad)
    {
        switch (action)
        {
            case "gpos":
                return ChunkTable("group-policy", GroupPolicyView.GpoColumns, GroupPolicyView.GpoRows(ad.ListGpos()));
            case "node":
                {
                    // The addressed container's own links, then its child OUs, closed by its blocking flag.
                    string nodeDn = (p.GetValueOrDefault("dn") ?? string.Empty);
                    // A blank dn is passed on as an empty string, so what the node view addresses
                    // then is up to GetContainerLinks and ListContainers.
                    GpoLinkSet links = ad.GetContainerLinks(nodeDn);
                    List<AgentToolResultChunk> chunks = ChunkTable("group-policy", GroupPolicyView.LinkColumns, GroupPolicyView.LinkRows(links.Links));
                    // Clears the end marker on the link table chunks, so the child OU chunks
                    // appended next are not read as coming after the end of the answer.
                    foreach (AgentToolResultChunk chunk in chunks) chunk.IsLast = false;

                    // Keeps only containers whose Type is "OU" in any letter case, and sends each
                    // as a pair of its distinguished name and its display name.
                    chunks.AddRange(KeyValueChunks("group-policy", ad.ListContainers(nodeDn, IsTrue(p, "advanced")).Where(o => string.Equals(o.Type, "OU", StringComparison.OrdinalIgnoreCase)).Select(o => new KeyValuePair<string, string>(o.Dn, o.Name)).ToList()));
                    // The blocking flag rides on the Cursor of the final chunk, so a client reads
                    // "block-inheritance" there and reads an empty string when inheritance is
                    // open.
                    chunks[chunks.Count - 1].Cursor = links.BlockInheritance ? "block-inheritance" : string.Empty;
                    return chunks;
                }
            case "links":
                {
                    GpoLinkSet links = ad.GetContainerLinks(p.GetValueOrDefault("dn"));
                    List<AgentToolResultChunk> chunks = ChunkTable("group-policy", GroupPolicyView.LinkColumns, GroupPolicyView.LinkRows(links.Links));
                    // Unlike the node view, this guards against an empty chunk list before it sets
                    // the blocking flag on the last chunk.
                    if (chunks.Count > 0) chunks[chunks.Count - 1].Cursor = links.BlockInheritance ? "block-inheritance" : string.Empty;
                    return chunks;
                }
            case "sites":
                return ChunkTable("group-policy", GroupPolicyView.SiteColumns, GroupPolicyView.SiteRows(ad.ListSites()));
            case "subnets":
                return ChunkTable("group-policy", GroupPolicyView.SubnetColumns, GroupPolicyView.SubnetRows(ad.ListSubnets()));
            case "site-links":
                return ChunkTable("group-policy", GroupPolicyView.SiteLinkColumns, GroupPolicyView.SiteLinkRows(ad.ListSiteLinks()));
            case "connections":
                return ChunkTable("group-policy", GroupPolicyView.ConnectionColumns, GroupPolicyView.ConnectionRows(ad.ListSiteConnections()));
            case "site-servers":
                return ChunkTable("group-policy", GroupPolicyView.SiteServerColumns, GroupPolicyView.SiteServerRows(ad.ListSiteServers(Require(p, "dn"))));
            case "replication":
                {
                    List<ReplNeighbor> neighbors = new List<ReplNeighbor>();
                    // Collects neighbors across every naming context from NamingContextsFor, so
                    // the single table can hold rows from several partitions.
                    foreach (string context in NamingContextsFor(ad, p)) neighbors.AddRange(ad.ListReplNeighbors(context));
                    return ChunkTable("group-policy", GroupPolicyView.ReplNeighborColumns, GroupPolicyView.ReplNeighborRows(neighbors));
                }
            case "repl-cursors":
                {
                    List<ReplCursor> cursors = new List<ReplCursor>();
                    foreach (string context in NamingContextsFor(ad, p)) cursors.AddRange(ad.ListReplCursors(context));
                    return ChunkTable("group-policy", GroupPolicyView.ReplCursorColumns, GroupPolicyView.ReplCursorRows(cursors));
                }
            case "security":
                {
                    // The policy's edit rights, addressed by its distinguished name or else by its guid.
                    string securityDn = (p.GetValueOrDefault("dn") ?? string.Empty);
                    // A dn takes precedence, and the guid is only needed when dn is missing or
                    // whitespace.
                    if (string.IsNullOrWhiteSpace(securityDn))
                    {
                        GpoInfo named = ad.GetGpo(Require(p, "guid"));
                        // A guid that no longer resolves becomes an error chunk rather than a
                        // query against an empty distinguished name.
                        if (named == null) return GpErr("That group policy object is not in this domain any more.");
                        securityDn = named.Dn;
                    }
                    return ChunkTable("group-policy", GroupPolicyView.AceColumns, GroupPolicyView.AceRows(ad.GetGpoSecurity(securityDn)));
                }
            case "status":
                // Reports the connection and session state. signedIn is true only while a
                // credential object is held, and writable is the inverse of ReadOnlyAccess.
                return GpKeyValue(new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("domain", ad.DomainDnsName),
                    new KeyValuePair<string, string>("server", ad.Server),
                    new KeyValuePair<string, string>("baseDn", ad.BaseDn),
                    new KeyValuePair<string, string>("configDn", ad.ConfigurationDn),
                    new KeyValuePair<string, string>("signedIn", Bool(_adCredential is not null)),
                    new KeyValuePair<string, string>("user", _adCredential?.User ?? string.Empty),
                    new KeyValuePair<string, string>("writable", Bool(!ReadOnlyAccess()))});
            case "gpo":
                {
                    GpoInfo gpo = ad.GetGpo(Require(p, "guid"));
                    // Echoes the raw guid parameter back in the message, so the caller can see
                    // which id failed to resolve.
                    if (gpo == null) return GpErr("No group policy object with id '" + (p.GetValueOrDefault("guid")) + "' in this domain.");
                    return GpKeyValue(new List<KeyValuePair<string, string>> {
                        new KeyValuePair<string, string>("guid", gpo.Guid),
                        new KeyValuePair<string, string>("name", gpo.Name),
                        new KeyValuePair<string, string>("dn", gpo.Dn),
                        new KeyValuePair<string, string>("status", GroupPolicyView.StatusToken(gpo.UserEnabled, gpo.ComputerEnabled)),
                        new KeyValuePair<string, string>("userVersion", gpo.UserVersion.ToString(CultureInfo.InvariantCulture)),
                        new KeyValuePair<string, string>("computerVersion", gpo.ComputerVersion.ToString(CultureInfo.InvariantCulture)),
                        new KeyValuePair<string, string>("wmiFilter", gpo.WmiFilter),
                        new KeyValuePair<string, string>("sysvolPath", gpo.SysvolPath),
                        new KeyValuePair<string, string>("created", gpo.Created),
                        new KeyValuePair<string, string>("changed", gpo.Changed)});
                }
            case "linked-where":
                return ChunkTable("group-policy", GroupPolicyView.LinkColumns, GroupPolicyView.LinkRows(ad.FindLinksOf(Require(p, "guid"))));
            case "replicate":
                // The only action here that changes anything, so a read-only session throws before
                // any parameter is read or any query is made.
                if (ReadOnlyAccess()) throw new UnauthorizedAccessException(NO_ACCESS_ERROR);
                {
                    string context = (p.GetValueOrDefault("context") ?? string.Empty);
                    string sourceId = (p.GetValueOrDefault("sourceId") ?? string.Empty);
                    string partner = (p.GetValueOrDefault("partner") ?? string.Empty);
                    List<ReplNeighbor> neighbors = ad.ListReplNeighbors(context);
                    // The neighbor list is fetched first so the policy can check the requested
                    // source and partner against the real partners of this context. A null result
                    // means the sync may proceed, and anything else is the refusal text.
                    string refusal = ReplicationWritePolicy.RefuseSync(context, sourceId, partner, neighbors);
                    if (refusal != null) return GpErr(refusal);

                    // The audit scope gets the target server, and, when the source is a known
                    // partner, its last success and failure count as they stood before the sync.
                    // Begin then opens the audited operation.
                    ToolAuditScope.Server(ad.Server);
                    ReplNeighbor current = neighbors.FirstOrDefault(n => string.Equals(n.SourceDsaGuid, sourceId, StringComparison.OrdinalIgnoreCase));
                    if (current != null)
                    {
                        ToolAuditScope.Fact("lastSuccess", current.LastSuccess);
                        ToolAuditScope.Fact("failures", current.Failures.ToString(CultureInfo.InvariantCulture));
                    }
                    ToolAuditScope.Begin();

                    uint syncResult = ReplicationTrigger.Sync(ad.Server, context, Guid.Parse(sourceId));
                    // Zero is success. Any other value is logged, recorded in the audit as a Win32
                    // error code and reported in the error message, for example "error 8453".
                    if (syncResult != 0u)
                    {
                        log.Warn($"{sessionId}: replicate {context} from {partner} failed with {syncResult}");
                        ToolAuditScope.FailedWin32((int)syncResult);
                        return GpErr($"The controller refused the replication request (error {syncResult}).");
                    }
                    log.Info($"{sessionId}: replication of {context} from {partner} accepted");

                    // Reads the partner again after the accepted request. If it is no longer
                    // listed, the last-success field falls back to empty and the failure count to
                    // 0.
                    ReplNeighbor refreshed = ad.ListReplNeighbors(context).FirstOrDefault(n => string.Equals(n.SourceDsaGuid, sourceId, StringComparison.OrdinalIgnoreCase));
                    return GpKeyValue(new List<KeyValuePair<string, string>> {
                        new KeyValuePair<string, string>("accepted", Bool(true)),
                        new KeyValuePair<string, string>("partner", partner),
                        new KeyValuePair<string, string>("context", context),
                        new KeyValuePair<string, string>("lastSuccessBefore", refreshed?.LastSuccess ?? string.Empty),
                        new KeyValuePair<string, string>("failuresBefore", (refreshed?.Failures ?? 0).ToString(CultureInfo.InvariantCulture))});
                }
            default:
                return GpErr("Unknown group-policy action '" + action + "'.");
        }
    }

    /// <summary>
    /// A non-blank context is used alone after trimming, so " DC=x " becomes ["DC=x"]. A blank or
    /// missing context selects every naming context the domain controller replicates.
    /// </summary>
    private static List<string> NamingContextsFor(ActiveDirectoryManager ad, Dictionary<string, string> p)
    {
        string context = (p.GetValueOrDefault("context") ?? string.Empty);
        return context.Trim().Length > 0 ? new List<string> { context.Trim() } : ad.ReplicatedNamingContexts();
    }

    private List<AgentToolResultChunk> GpKeyValue(List<KeyValuePair<string, string>> pairs)
    {
        return KeyValueChunks("group-policy", pairs);
    }

    /// <summary>
    /// Builds a lone error chunk already marked as last, so it can be returned in place of any
    /// result list.
    /// </summary>
    private static List<AgentToolResultChunk> GpErr(string message)
    {
        return new List<AgentToolResultChunk> { new AgentToolResultChunk { ToolId = "group-policy", Kind = AgentToolResultKind.Error, IsLast = true, Error = message } };
    }

    /// <summary>
    /// Any exception during enumeration is only logged, and the rows read before it are still
    /// sorted and returned.
    /// </summary>
    private List<AgentToolResultChunk> BuildDevices()
    {
        List<List<string>> rows = new List<List<string>>();
        try
        {
            foreach (DeviceUtility.DeviceEntry device in DeviceUtility.GetDevices())
            {
                rows.Add(new List<string> { device.Name, device.Manufacturer, device.DeviceClass, device.Status, device.Problem });
            }
        }
        catch (Exception ex)
        {
            log.Warn(sessionId + ": Could not enumerate devices", ex);
        }
        // Sorts by Class (column 2) and then by Name (column 0), ignoring case, so devices of one
        // class sit together.
        rows = rows.OrderBy(r => r[2], StringComparer.OrdinalIgnoreCase).ThenBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
        return ChunkTable("devices", new List<string> { "Name", "Manufacturer", "Class", "Status", "Problem" }, rows);
    }

    private List<AgentToolResultChunk> BuildMonitors()
    {
        List<List<string>> rows = new List<List<string>>();
        try
        {
            foreach (MonitorDetail monitor in GetMonitorDetails())
            {
                // The name falls back from the friendly name to the manufacturer plus product
                // code, and then to "Monitor". A manufacturer "DEL" with an empty product code
                // yields "DEL" after trimming.
                string name = !string.IsNullOrWhiteSpace(monitor.FriendlyName) ? monitor.FriendlyName : (monitor.Manufacturer + " " + monitor.ProductCode).Trim();
                if (string.IsNullOrWhiteSpace(name)) name = "Monitor";
                rows.Add(new List<string> { name, monitor.Manufacturer, monitor.Serial, FormatMonitorSize(monitor.WidthCm, monitor.HeightCm), monitor.Active ? "Yes" : "No" });
            }
        }
        catch (Exception ex)
        {
            log.Warn(sessionId + ": Could not enumerate monitors", ex);
        }
        rows = rows.OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
        return ChunkTable("monitors", new List<string> { "Name", "Manufacturer", "Serial", "Size", "Active" }, rows);
    }

    /// <summary>
    /// Builds the printer table the same way as the device table, with each flag shown as "Yes" or
    /// "No".
    /// </summary>
    private List<AgentToolResultChunk> BuildPrinters()
    {
        List<List<string>> rows = new List<List<string>>();
        try
        {
            foreach (DeviceUtility.PrinterEntry printer in DeviceUtility.GetPrinters())
            {
                rows.Add(new List<string> { printer.Name, printer.Driver, printer.Port, printer.Status, printer.Default ? "Yes" : "No", printer.Shared ? "Yes" : "No", printer.Network ? "Yes" : "No" });
            }
        }
        catch (Exception ex)
        {
            log.Warn(sessionId + ": Could not enumerate printers", ex);
        }
        rows = rows.OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
        return ChunkTable("printers", new List<string> { "Name", "Driver", "Port", "Status", "Default", "Shared", "Network" }, rows);
    }

    /// <summary>
    /// Gives the diagonal in whole inches plus the raw size. For 60 by 34 cm, sqrt(3600 + 1156) =
    /// 68.96 cm, and dividing by 2.54 gives 27.15, shown as 27" (60×34 cm). A zero or negative side
    /// gives an empty string.
    /// </summary>
    private static string FormatMonitorSize(int widthCm, int heightCm)
    {
        if (widthCm <= 0 || heightCm <= 0) return "";
        double diagonalInches = Math.Sqrt((double)widthCm * widthCm + (double)heightCm * heightCm) / 2.54;
        return $"{diagonalInches:0}\" ({widthCm}×{heightCm} cm)";
    }

    /// <summary>
    /// Static pairs come first, then the dynamic pairs are appended on every call.
    /// </summary>
    protected override void AppendInventoryExtras(Action<string, string> add)
    {
        foreach (AgentToolPair pair in StaticInventory())
        {
            add(pair.Key, pair.Value);
        }
        AppendDynamicInventory(add);
    }

    /// <summary>
    /// Double-checked locking. The unlocked read serves callers after the first build, and the
    /// second check inside the lock keeps two first callers from both building the list. Values
    /// that are empty or whitespace are dropped before caching.
    /// </summary>
    private List<AgentToolPair> StaticInventory()
    {
        if (staticInventoryCache != null) return staticInventoryCache;
        lock (staticInventoryLock)
        {
            if (staticInventoryCache == null)
            {
                List<AgentToolPair> pairs = new List<AgentToolPair>();
                BuildStaticInventory((key, value) =>
                {
                    if (!string.IsNullOrWhiteSpace(value)) pairs.Add(new AgentToolPair(key, value));
                });
                staticInventoryCache = pairs;
            }
        }
        return staticInventoryCache;
    }

    private void AppendProcessorInventory(Action<string, string> add)
    {
        List<string> names = new List<string>();
        int sockets = 0;
        int cores = 0;
        int threads = 0;
        uint maxClockMHz = 0;
        // Each Win32_Processor instance counts as one socket. Cores and threads are summed across
        // sockets, and the clock keeps the highest value.
        TryWmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor", mo =>
        {
            sockets++;
            string name = (mo["Name"] as string ?? "").Trim();
            // Distinct names only, so two identical CPUs list their name once. For example, two
            // 8-core, 16-thread 2900 MHz parts give CPU Sockets 2, "16 cores / 32 threads" and
            // "2.9 GHz".
            if (name.Length > 0 && !names.Contains(name)) names.Add(name);
            cores += WmiConvert.ToInt(mo["NumberOfCores"]);
            threads += WmiConvert.ToInt(mo["NumberOfLogicalProcessors"]);
            maxClockMHz = Math.Max(maxClockMHz, WmiConvert.ToUInt(mo["MaxClockSpeed"]));
        });
        // Without any processor instance nothing is added, not even an empty CPU entry.
        if (sockets == 0) return;

        add("CPU", string.Join(", ", names));
        add("CPU Sockets", sockets.ToString(CultureInfo.InvariantCulture));
        // The cores line is skipped unless both totals are positive, so a missing count never
        // shows as "0 cores".
        if (cores > 0 && threads > 0)
        {
            add("CPU Cores", string.Format(CultureInfo.InvariantCulture, "{0} cores / {1} threads", cores, threads));
        }
        if (maxClockMHz > 0)
        {
            add("CPU Max Clock", string.Format(CultureInfo.InvariantCulture, "{0:0.0} GHz", maxClockMHz / 1000d));
        }
    }

    private void AppendMemoryModuleInventory(Action<string, string> add)
    {
        List<AgentToolPair> rows = new List<AgentToolPair>();
        List<string> types = new List<string>();
        HashSet<string> slots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        TryWmi("SELECT * FROM Win32_PhysicalMemory", mo =>
        {
            // The type is added for every module, including an empty one, so the uniformity check
            // below also sees modules whose type is unknown.
            string type = MemoryTypeName(WmiProperty(mo, "SMBIOSMemoryType"), WmiProperty(mo, "MemoryType"));
            types.Add(type);
            string slot = MeaningfulOrEmpty(WmiProperty(mo, "DeviceLocator"));
            if (slot.Length == 0) slot = MeaningfulOrEmpty(WmiProperty(mo, "BankLabel"));
            // A slot label comes from DeviceLocator, or else from BankLabel. When both are empty,
            // or the label is already taken, the module is named by its position, so a second
            // "DIMM 0" becomes "Module 2".
            if (slot.Length == 0 || !slots.Add(slot))
            {
                slot = string.Format(CultureInfo.InvariantCulture, "Module {0}", rows.Count + 1);
                slots.Add(slot);
            }
            string manufacturer = MeaningfulOrEmpty(WmiProperty(mo, "Manufacturer"));
            // A manufacturer that IsJedecId recognises is dropped, so the description does not
            // show that raw value.
            if (IsJedecId(manufacturer)) manufacturer = "";
            string description = DescribeMemoryModule(WmiConvert.ToUInt64(WmiProperty(mo, "Capacity")), type, WmiConvert.ToUInt(WmiProperty(mo, "Speed")), manufacturer, MeaningfulOrEmpty(WmiProperty(mo, "PartNumber")));
            rows.Add(new AgentToolPair("Memory " + slot, description));
        });
        // Types are added before rows in each callback, so once a row exists types[0] is safe to
        // read.
        if (rows.Count == 0) return;

        // Memory Type is reported only when every module gives the same non-empty type. One
        // unknown or differing module suppresses the line.
        if (types[0].Length > 0 && types.TrueForAll(t => t == types[0]))
        {
            add("Memory Type", types[0]);
        }

        int slotCount = 0;
        bool describesABoard = true;
        // Slot totals are summed over every memory array. An array with both capacity fields at
        // zero marks the data as not describing a board, which suppresses the slot line.
        TryWmi("SELECT * FROM Win32_PhysicalMemoryArray", mo =>
        {
            slotCount += WmiConvert.ToInt(WmiProperty(mo, "MemoryDevices"));
            if (WmiConvert.ToUInt64(WmiProperty(mo, "MaxCapacity")) == 0 && WmiConvert.ToUInt64(WmiProperty(mo, "MaxCapacityEx")) == 0)
            {
                describesABoard = false;
            }
        });
        // The slot line also needs at least as many slots as modules found. For example, 2 modules
        // and 4 slots give "2 of 4 used", while no array data gives 0 slots, so the line is
        // skipped.
        if (describesABoard && slotCount >= rows.Count)
        {
            add("Memory Slots", string.Format(CultureInfo.InvariantCulture, "{0} of {1} used", rows.Count, slotCount));
        }

        // The per-module lines come after the summary lines, in WMI enumeration order.
        foreach (AgentToolPair row in rows)
        {
            add(row.Key, row.Value);
        }
    }

    /// <summary>
    /// Joins only the parts that are present with " · ". For example, 17179869184 bytes, DDR4 and
    /// 3200 give "16 GB · DDR4 · 3200 MT/s", with maker and part number appended when known.
    /// </summary>
    private static string DescribeMemoryModule(ulong capacityBytes, string type, uint speed, string manufacturer, string partNumber)
    {
        List<string> parts = new List<string>();
        if (capacityBytes > 0)
        {
            // Divides by 2^30, and the format drops a zero decimal, so 8589934592 bytes shows "8
            // GB" and 13421772800 bytes shows "12.5 GB".
            parts.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.#} GB", capacityBytes / 1073741824.0));
        }
        if (type.Length > 0) parts.Add(type);
        if (speed > 0)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} MT/s", speed));
        }
        string maker = (manufacturer + " " + partNumber).Trim();
        if (maker.Length > 0) parts.Add(maker);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Prefers the SMBIOS type name, and falls back to the legacy MemoryType code only when the
    /// SMBIOS lookup yields an empty string.
    /// </summary>
    private static string MemoryTypeName(object smbiosType, object legacyType)
    {
        string name = SmbiosMemoryTypeName(WmiConvert.ToInt(smbiosType));
        return name.Length > 0 ? name : LegacyMemoryTypeName(WmiConvert.ToInt(legacyType));
    }
}
