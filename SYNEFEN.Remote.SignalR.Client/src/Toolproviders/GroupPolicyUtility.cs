using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using log4net;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

/// <summary>
/// Runs gpresult.exe and converts its RSoP XML output into report rows.
/// </summary>
[SupportedOSPlatform("windows")]
public static class GroupPolicyUtility
{
	private static readonly ILog log = LogManager.GetLogger("GroupPolicyUtility");

	private const string SettingSeparator = " · ";

	// Description labels for known RSoP extension blocks, shown as the category.
	private static readonly Dictionary<string, string> ExtensionLabels = new(StringComparer.OrdinalIgnoreCase)
	{
		["RegistrySettings"] = "Administrative Templates",
		["SecuritySettings"] = "Security",
		["Scripts"] = "Scripts",
		["AuditSettings"] = "Advanced Audit Configuration",
		["PublicKeySettings"] = "Public Key Policies",
		["SoftwareInstallationSettings"] = "Software Installation",
		["FolderRedirectionSettings"] = "Folder Redirection",
		["InternetSettings"] = "Internet Explorer Maintenance",
		["WindowsFirewallSettings"] = "Windows Firewall",
		["WirelessSettings"] = "Wireless Network",
		["WiredSettings"] = "Wired Network",
		["QoSSettings"] = "QoS Packet Scheduler",
		["DeviceInstallationSettings"] = "Device Installation",
		["DiskQuotaSettings"] = "Disk Quota",
	};

	// Group heading per settings section, keyed by the section element's name; unmapped
	// sections keep their element name.
	private static readonly Dictionary<string, string> SettingGroupLabels = new(StringComparer.OrdinalIgnoreCase)
	{
		["Account"] = "Account Policies",
		["Audit"] = "Audit Policy",
		["UserRightsAssignment"] = "User Rights Assignment",
		["SecurityOptions"] = "Security Options",
		["SystemServices"] = "System Services",
		["RestrictedGroups"] = "Restricted Groups",
		["EventLog"] = "Event Log",
		["File"] = "File System",
		["Script"] = "Scripts",
	};

	private static readonly string[] NameElements = { "Name", "SubcategoryName", "KeyName", "Command" };
	private static readonly string[] ValueElements =
	{
		"State", "SettingNumber", "SettingBoolean", "SettingString", "SettingValue",
		"StartupMode", "Value", "Setting", "Mode",
	};

	public class GpRow
	{
		public string Scope { get; set; } = "";
		public string Category { get; set; } = "";
		public string Name { get; set; } = "";
		public string Details { get; set; } = "";
	}

	private sealed class RunResult
	{
		public bool Exited { get; set; }
		public int ExitCode { get; set; }
		public string StandardOutput { get; set; } = "";
	}

	public static bool RunCombined(string outPath, string user)
		=> Run($"/user \"{SafeArgument(user)}\" /x \"{outPath}\" /f", outPath, "combined (computer + user)");

	public static bool RunComputerScope(string outPath)
		=> Run($"/scope computer /x \"{outPath}\" /f", outPath, "computer scope");

	/// <summary>
	/// Writes an HTML report. With a user given, reports that user's settings. Otherwise it
	/// tries the computer scope first when running as SYSTEM and both scopes first otherwise,
	/// then falls back to the other variant.
	/// </summary>
	public static bool RunHtmlReport(string outPath, string user)
	{
		if (!string.IsNullOrWhiteSpace(user))
			return Run($"/user \"{SafeArgument(user)}\" /h \"{outPath}\" /f", outPath, "HTML report");

		const string computerScope = "/scope computer /h";
		const string bothScopes = "/h";
		// As SYSTEM the computer scope is tried first; otherwise both scopes are tried first.
		// Whatever fails is retried with the other variant.
		var system = IsRunningAsSystem();
		if (Run($"{(system ? computerScope : bothScopes)} \"{outPath}\" /f", outPath, "HTML report"))
			return true;

		log.Info("gpresult produced no HTML report in the first scope; retrying with the other one");
		return Run($"{(system ? bothScopes : computerScope)} \"{outPath}\" /f", outPath, "HTML report (retry)");
	}

	// gpresult rejects output paths above 127 characters as invalid parameters; checking up
	// front avoids a guaranteed-to-fail run (and its failure log as a side effect).
	private const int GpresultMaxOutputPathLength = 127;

	// gpresult can stall; kill it rather than hang the caller.
	private const int GpresultTimeoutMs = 30000;

	private static string GpresultPath
		=> Path.Combine(Environment.SystemDirectory, "gpresult.exe");

	// Keeps a value inside its quoted argument.
	private static string SafeArgument(string? value)
		=> (value ?? "").Replace("\"", "").TrimEnd('\\');

	/// <summary>Runs gpresult with the given arguments and reports whether it produced the file.</summary>
	private static bool Run(string arguments, string outPath, string what)
	{
		// Checked before starting the process, so an over-long path costs no 30-second wait and
		// logs only this warning.
		if (outPath.Length > GpresultMaxOutputPathLength)
		{
			log.Warn($"gpresult ({what}) not started: output path is {outPath.Length} characters, " +
			         $"gpresult accepts at most {GpresultMaxOutputPathLength}");
			return false;
		}

		var result = Execute(arguments, what);
		// Success requires both a normal exit and the output file. A nonzero exit code alone does
		// not fail the run, because gpresult may still have written the report.
		return result.Exited && File.Exists(outPath);
	}

	/// <summary>
	/// Runs "gpresult /r" and returns the human-readable RSoP text (same format the command
	/// line prints), or "" on failure. As SYSTEM the computer scope is tried first, otherwise
	/// both scopes; the other variant is the fallback.
	/// </summary>
	public static string RunRawText()
	{
		// Same order as the HTML report: the computer scope first under SYSTEM, both scopes first
		// otherwise, and the other variant as the fallback.
		var system = IsRunningAsSystem();
		var first = system ? "/scope computer /r" : "/r";
		var fallback = system ? "/r" : "/scope computer /r";

		var text = RunRawText(first);
		// Whitespace-only output counts as no output, so the fallback runs.
		if (!string.IsNullOrWhiteSpace(text))
			return text;

		log.Info($"gpresult {first} produced no text; retrying with {fallback}");
		return RunRawText(fallback);
	}

	private static string RunRawText(string arguments)
	{
		var result = Execute(arguments, arguments);
		// Raw text is only kept when the exit code is 0, so partial output from a failed run
		// yields "" and triggers the fallback.
		return result.Exited && result.ExitCode == 0 ? result.StandardOutput : "";
	}

	/// <summary>Runs gpresult with its output redirected, killing it past the timeout.</summary>
	private static RunResult Execute(string arguments, string what)
	{
		try
		{
			var psi = new ProcessStartInfo
			{
				FileName = GpresultPath,
				Arguments = arguments,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};

			using var process = Process.Start(psi);
			if (process == null)
			{
				log.Warn($"gpresult ({what}) could not be started");
				return new RunResult();
			}

			var output = new StringBuilder();
			var error = new StringBuilder();
			process.OutputDataReceived += (_, e) => { if (e.Data != null) output.AppendLine(e.Data); };
			process.ErrorDataReceived += (_, e) => { if (e.Data != null) error.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			// A true result means the process exited on its own; on timeout the run is reported as
			// not exited, so callers treat it like a failure even if the file was partly written.
			if (!process.WaitForExit(GpresultTimeoutMs))
			{
				log.Warn($"gpresult ({what}) did not finish within {GpresultTimeoutMs} ms, killing it");
				// Kill can throw when the process exits between the timeout and this call; the run
				// is still reported as not exited.
				try { process.Kill(); } catch { /* raced with exit */ }
				return new RunResult();
			}

			// Guarantees the async readers have drained before the buffers are read.
			process.WaitForExit();

			if (process.ExitCode != 0)
			{
				// Standard error is preferred for the log line; standard output is used when
				// gpresult wrote its message there instead.
				var message = error.Length > 0 ? error.ToString() : output.ToString();
				log.Warn($"gpresult ({what}) exited {process.ExitCode}: {FirstLine(message)}");
			}

			return new RunResult { Exited = true, ExitCode = process.ExitCode, StandardOutput = output.ToString() };
		}
		catch (Exception e)
		{
			log.Warn($"gpresult ({what}) failed", e);
			return new RunResult();
		}
	}

	private static string FirstLine(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return "(no message)";

		// Carriage returns are stripped before splitting, so CRLF and LF text both give clean
		// lines. A result of "" is possible only when nothing but whitespace remains.
		return text
			.Replace("\r", "")
			.Split('\n')
			.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? "";
	}

	/// <summary>
	/// True when the agent runs under the SYSTEM account; false when that can't be determined.
	/// </summary>
	private static bool IsRunningAsSystem()
	{
		try
		{
			using var identity = WindowsIdentity.GetCurrent();
			return identity.IsSystem;
		}
		catch (Exception e)
		{
			log.Warn("Could not determine whether the agent runs as SYSTEM", e);
			// When the account can't be determined, this is treated as not SYSTEM, so the
			// both-scopes variant runs first.
			return false;
		}
	}

	/// <summary>
	/// Loads gpresult's XML output. DTDs are prohibited and no resolver is set.
	/// Refuses to parse a file that is a reparse point (symlink/junction).
	/// </summary>
	public static XDocument? Load(string xmlPath)
	{
		try
		{
			// Checked before opening the file so the reader never follows a symlink or junction to
			// some other target.
			if ((File.GetAttributes(xmlPath) & FileAttributes.ReparsePoint) != 0)
			{
				log.Warn($"Refusing to parse RSoP XML '{xmlPath}': path is a reparse point");
				return null;
			}

			// DTD processing is prohibited and no resolver is set, so the document cannot pull in
			// external entities or files.
			var settings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null,
			};

			using var reader = XmlReader.Create(xmlPath, settings);
			return XDocument.Load(reader);
		}
		catch (Exception e)
		{
			log.Warn($"Could not read RSoP XML '{xmlPath}'", e);
			return null;
		}
	}

	/// <summary>True when the document has an element with the given local name under any
	/// namespace.</summary>
	public static bool HasScope(XDocument doc, string resultsLocalName)
	{
		return doc.Descendants().Any(e => e.Name.LocalName == resultsLocalName);
	}

	public static List<GpRow> ParseScope(XDocument doc, string scope, string resultsLocalName)
	{
		var rows = new List<GpRow>();
		try
		{
			var root = doc.Root;
			// Matched by local name anywhere in the document, so the namespace prefix and nesting
			// depth don't matter. Only the first match is parsed.
			var results = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == resultsLocalName);
			if (results == null)
				return rows;

			void Summary(string label, string? value)
			{
				if (!string.IsNullOrWhiteSpace(value))
					rows.Add(new GpRow { Scope = scope, Category = "Summary", Name = label, Details = value!.Trim() });
			}

			Summary("Account", ChildValue(results, "Name"));
			Summary("Domain", ChildValue(results, "Domain"));
			Summary("Scope of management", ChildValue(results, "SOM"));
			Summary("Site", ChildValue(results, "Site"));
			Summary("Domain controller", ChildValue(results, "DomainController") ?? ChildValue(results, "DCName"));
			// ReadTime is taken from the document root, not from the scope element, so both scopes
			// show the same time.
			Summary("Last applied", FormatTime(root == null ? null : ChildValue(root, "ReadTime")));
			Summary("Slow link", ChildValue(results, "SlowLink"));

			foreach (var gpo in results.Elements().Where(e => e.Name.LocalName == "GPO"))
			{
				var name = ChildValue(gpo, "Name");
				if (string.IsNullOrWhiteSpace(name))
					continue;

				// Only explicit false values (false or 0) count as filtered, invalid or disabled.
				// A missing element counts as applied.
				var accessDenied = IsTrue(ChildValue(gpo, "AccessDenied"));
				var filtered = IsFalse(ChildValue(gpo, "FilterAllowed"));
				var invalid = IsFalse(ChildValue(gpo, "IsValid"));
				var disabled = IsFalse(ChildValue(gpo, "Enabled"));

				if (accessDenied || filtered || invalid || disabled)
				{
					// Access denied wins over the other reasons. A GPO that is only invalid falls
					// through to "Not applied".
					var reason = accessDenied ? "Access denied / security filtering"
						: filtered ? "WMI filter evaluated false"
						: disabled ? "Link disabled"
						: "Not applied";
					rows.Add(new GpRow { Scope = scope, Category = "Denied GPO", Name = name!.Trim(), Details = reason });
				}
				else
				{
					// Applied GPOs report the order they were evaluated in.
					var order = DescValue(gpo, "AppliedOrder") ?? DescValue(gpo, "SOMOrder") ?? DescValue(gpo, "LinkOrder");
					rows.Add(new GpRow
					{
						Scope = scope, Category = "Applied GPO", Name = name!.Trim(),
						Details = string.IsNullOrWhiteSpace(order) ? "" : "Link order " + order!.Trim(),
					});
				}
			}

			foreach (var group in results.Elements().Where(e => e.Name.LocalName == "SecurityGroup"))
			{
				var name = ChildValue(group, "Name");
				if (!string.IsNullOrWhiteSpace(name))
					rows.Add(new GpRow { Scope = scope, Category = "Security group", Name = name!.Trim(), Details = ChildValue(group, "SID")?.Trim() ?? "" });
			}

			rows.AddRange(ParseSettings(results, scope));

			foreach (var status in results.Elements().Where(e => e.Name.LocalName == "ExtensionStatus"))
			{
				var name = ChildValue(status, "Name");
				if (string.IsNullOrWhiteSpace(name))
					continue;

				var parts = new List<string>();
				var logging = ChildValue(status, "LoggingStatus");
				if (!string.IsNullOrWhiteSpace(logging))
					parts.Add(logging!.Trim());
				var error = ChildValue(status, "Error")?.Trim();
				// An error code of "0" means no error, so it is left out. For example, the parts
				// "Success" and "error 5" join as "Success · error 5".
				if (!string.IsNullOrEmpty(error) && error != "0")
					parts.Add("error " + error);
				var when = FormatTime(ChildValue(status, "EndTime") ?? ChildValue(status, "BeginTime"));
				if (!string.IsNullOrWhiteSpace(when))
					parts.Add(when);
				rows.Add(new GpRow { Scope = scope, Category = "Component Status", Name = name!.Trim(), Details = string.Join(SettingSeparator, parts) });
			}
		}
		catch (Exception e)
		{
			log.Warn($"Could not parse RSoP XML for scope '{scope}'", e);
		}

		return rows;
	}

	/// <summary>
	/// Maps RSoP ExtensionData blocks into per-setting rows: the display name, the value,
	/// and the winning GPO.
	/// </summary>
	private static List<GpRow> ParseSettings(XElement results, string scope)
	{
		var rows = new List<GpRow>();

		// GPO identifier (GUID path) -> display name, from the result's own GPO list, so
		// winning-GPO references can be shown by name instead of GUID.
		var gpoNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Later GPOs with the same identifier overwrite earlier ones. Lookups ignore case because
		// the key is compared ordinally without case.
		foreach (var gpo in results.Elements().Where(e => e.Name.LocalName == "GPO"))
		{
			var path = gpo.Elements().FirstOrDefault(e => e.Name.LocalName == "Path");
			var pathId = path == null ? null : ChildValue(path, "Identifier");
			var name = ChildValue(gpo, "Name");
			if (!string.IsNullOrWhiteSpace(pathId) && !string.IsNullOrWhiteSpace(name))
				gpoNames[pathId!.Trim()] = name!.Trim();
		}

		foreach (var block in results.Elements().Where(e => e.Name.LocalName == "ExtensionData"))
		{
			var extension = block.Elements().FirstOrDefault(e => e.Name.LocalName == "Extension");
			if (extension == null)
				continue;

			var category = ExtensionLabel(extension, block);

			// Each direct child of the extension is a candidate setting; children without a
			// recognisable name are skipped.
			foreach (var setting in extension.Elements())
			{
				var name = SettingName(setting);
				if (string.IsNullOrWhiteSpace(name))
					continue;

				var detail = new List<string>();
				var value = SettingValue(setting);
				if (!string.IsNullOrWhiteSpace(value))
					detail.Add(value!);

				var winner = WinningGpo(setting, gpoNames);
				if (!string.IsNullOrWhiteSpace(winner))
					detail.Add(winner!);

				rows.Add(new GpRow
				{
					Scope = scope,
					Category = category + " / " + SettingGroup(setting),
					Name = name!.Trim(),
					Details = string.Join(SettingSeparator, detail),
				});
			}
		}

		return rows;
	}

	private static string ExtensionLabel(XElement extension, XElement block)
	{
		// Extension carries an xsi:type local name like "q1:RegistrySettings"; strip any
		// namespace prefix and map to a friendly label.
		var type = extension.Attributes()
			.FirstOrDefault(a => a.Name.LocalName == "type" && a.Name.NamespaceName == "http://www.w3.org/2001/XMLSchema-instance")
			?.Value ?? "";

		// Only the text after the first colon is kept. For example, "q1:RegistrySettings" becomes
		// "RegistrySettings"; a type without a prefix is kept as it is.
		var colon = type.IndexOf(':');
		if (colon >= 0)
			type = type.Substring(colon + 1);

		if (!string.IsNullOrWhiteSpace(type) && ExtensionLabels.TryGetValue(type, out var mapped))
			return mapped;

		// Fall back to the block Name element (e.g. "Registry", "Security").
		var name = ChildValue(block, "Name");
		if (!string.IsNullOrWhiteSpace(name))
			return name!.Trim();

		// The order of fallbacks is the mapped label, then the block's Name element, then the raw
		// type, then "Settings".
		return !string.IsNullOrWhiteSpace(type) ? type : "Settings";
	}

	private static string SettingGroup(XElement setting)
	{
		// A <Category> or <Type> element on the setting wins over anything else.
		var category = ChildValue(setting, "Category") ?? ChildValue(setting, "Type");
		if (!string.IsNullOrWhiteSpace(category))
			return category!.Trim();

		// Otherwise fall back to the section element's name, mapped to a heading where known.
		var name = setting.Name.LocalName;
		return SettingGroupLabels.TryGetValue(name, out var label) ? label : name;
	}

	private static string? SettingName(XElement setting)
	{
		// The order of NameElements sets the priority. The first non-blank child wins, so Name
		// shadows KeyName or Command.
		foreach (var name in NameElements)
		{
			var value = ChildValue(setting, name);
			if (!string.IsNullOrWhiteSpace(value))
				return value!.Trim();
		}

		// Registry policies carry only a <Display> block.
		var display = setting.Elements().FirstOrDefault(e => e.Name.LocalName == "Display");
		var displayName = display == null ? null : ChildValue(display, "Name");
		return string.IsNullOrWhiteSpace(displayName) ? null : displayName!.Trim();
	}

	private static string? SettingValue(XElement setting)
	{
		// Audit settings: SuccessAttempts/FailureAttempts booleans.
		var success = ChildValue(setting, "SuccessAttempts");
		var failure = ChildValue(setting, "FailureAttempts");
		// The presence of either element marks an audit setting, even when it holds false. Both
		// false gives "No auditing"; both true gives "Success, Failure".
		if (success != null || failure != null)
		{
			var attempts = new List<string>();
			if (IsTrue(success))
				attempts.Add("Success");
			if (IsTrue(failure))
				attempts.Add("Failure");
			return attempts.Count > 0 ? string.Join(", ", attempts) : "No auditing";
		}

		// Checked in ValueElements order, so State wins over later elements such as Value or Mode.
		foreach (var name in ValueElements)
		{
			var value = ChildValue(setting, name);
			if (!string.IsNullOrWhiteSpace(value))
				return value!.Trim();
		}

		var members = setting.Elements()
			.Where(e => e.Name.LocalName == "Member")
			.Select(m => (ChildValue(m, "Name") ?? DescValue(m, "Name") ?? "").Trim())
			.Where(s => !string.IsNullOrWhiteSpace(s))
			.ToList();
		if (members.Count > 0)
			return string.Join(", ", members);

		var order = ChildValue(setting, "Order");
		if (!string.IsNullOrWhiteSpace(order))
		{
			var parameters = ChildValue(setting, "Parameters");
			// For example, Order 2 with Parameters "-q" gives "Order 2 (-q)".
			return string.IsNullOrWhiteSpace(parameters) ? "Order " + order!.Trim() : $"Order {order!.Trim()} ({parameters!.Trim()})";
		}

		return null;
	}

	private static string? WinningGpo(XElement setting, Dictionary<string, string> gpoNames)
	{
		var gpo = setting.Elements().FirstOrDefault(e => e.Name.LocalName == "GPO");
		if (gpo == null)
			return null;

		// Prefer the winning GPO's inline display Name; the Identifier lookup is the fallback.
		var name = ChildValue(gpo, "Name");
		if (!string.IsNullOrWhiteSpace(name))
			return name!.Trim();

		var id = ChildValue(gpo, "Identifier")?.Trim();
		if (string.IsNullOrEmpty(id))
			return null;

		// An identifier with no known name is shown raw rather than being dropped.
		return gpoNames.TryGetValue(id!, out var resolved) ? resolved : id;
	}

	private static string? ChildValue(XElement parent, string localName)
		=> parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

	private static string? DescValue(XElement parent, string localName)
		=> parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

	/// <summary>
	/// Only "true" (in any case) or "1" counts as true. null and other text count as neither true
	/// nor false.
	/// </summary>
	private static bool IsTrue(string? v) => string.Equals(v?.Trim(), "true", StringComparison.OrdinalIgnoreCase) || v?.Trim() == "1";

	private static bool IsFalse(string? v) => string.Equals(v?.Trim(), "false", StringComparison.OrdinalIgnoreCase) || v?.Trim() == "0";

	private static string? FormatTime(string? raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
			return raw;

		// A time without a zone is assumed to be UTC, then shown in local time. Text that can't be
		// parsed is returned trimmed as it was.
		if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
			return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

		return raw!.Trim();
	}
}
