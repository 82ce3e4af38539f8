/*
 * Sets up log4net for the desktop executable and hands UI work to the WPF host. SetupLogger stores
 * the log file name and folder as log4net global properties, loads the XML configuration from a
 * file in the working directory or else from an embedded resource, attaches a console on Windows
 * and then writes a startup banner. The banner step registers session ids from the command line
 * with the redactor before the command line itself is logged, and dumps every public constant of
 * the configuration class. UiHost forwards its three entry points to WpfAppHost and returns the
 * host's result.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Repository;
using log4net.Config;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.CommandLine;
using SYNEFEN.Remote.Lib.DataClasses;
using System.Diagnostics.CodeAnalysis;
using SYNEFEN.Remote.Wpf;

namespace SYNEFEN.Remote.Desktop;

class LogUtility
{
    /// <summary>
    /// Shared by every startup message in this class; those messages reach appenders only after
    /// SetupLogger has configured the repository.
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger(nameof(LogUtility));

    private const string CONFIG_FILE_NAME = "log4net.config";

    /// <summary>
    /// Writes "name = value" for each public static constant of T, including constants inherited
    /// from base types through FlattenHierarchy; IsLiteral true with IsInitOnly false selects
    /// compile-time constants and skips static readonly fields, whose raw constant value cannot be
    /// read.
    /// </summary>
    private static void LogConstants<T>(ILog logger)
    {
        foreach (var f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
        {
            if (f.IsLiteral && !f.IsInitOnly)
            {
                string name = f.Name;
                object value = f.GetRawConstantValue();

                logger.Info($"   {name} = {value}");
            }
        }
    }

    private static void InitialLogMessage()
    {
        log.Info("");
        log.Info("");
        log.Info("================================================================================");
        log.Info("=                                                                              =");
        log.Info("=                            SYNEFEN Remote Executable                            =");
        log.Info($"=                            Version {Assembly.GetExecutingAssembly().GetName().Version}                                   =");
        log.Info("=                                                                              =");
        log.Info("================================================================================");
        log.Info("");

        // Register the active SessionId with the log redactor BEFORE the first log statements
        // so even the command-line line carrying --SessionId=<guid> is redacted.
        var commandLineArgs = Environment.GetCommandLineArgs();
        // Only the first --SessionId argument is registered. Both "--SessionId=<id>" and
        // "--SessionId <id>" forms are accepted; a trailing flag with no value registers null.
        // The chat window's --ChatSessionId names a session too, and is masked the same way.
        foreach (var option in new[] { "--SessionId", "--ChatSessionId" })
        for (int i = 0; i < commandLineArgs.Length; i++)
        {
            var arg = commandLineArgs[i];
            // The index of the first '=' decides the form: with it, everything after that '=' is
            // the value, and without it, the next argument is. For example, "--SessionId=abc"
            // gives "abc", and "--SessionId" followed by "abc" also gives "abc".
            int eq = arg.IndexOf('=');
            if (arg.StartsWith(option, StringComparison.OrdinalIgnoreCase))
            {
                Lib.LogRedaction.RegisterSessionId(eq >= 0 ? arg.Substring(eq + 1) : (i + 1 < commandLineArgs.Length ? commandLineArgs[i + 1] : null));
                // This break leaves only the inner scan, so the outer loop still goes on to the
                // next option name and each option registers at most one value.
                break;
            }
        }

        log.Info("Command Line: " + Environment.CommandLine);
        log.Info("Current Directory: " + Environment.CurrentDirectory);
        log.Info("Application: " + Assembly.GetEntryAssembly()?.GetName().Name);
        log.Info("Executable Path: " + Assembly.GetExecutingAssembly().Location);
        log.Info($"OS Version: {Environment.OSVersion}");
        log.Info($".NET Version: {Environment.Version}");
        // The product version comes from the running process's file, while the banner shows the
        // executing assembly's version, so the two can differ.
        var fileVersion = FileVersionInfo.GetVersionInfo(Lib.Compat.ProcessPath);
        log.Info("File Version: " + fileVersion.ProductVersion);
        log.Info("Machine: " + Environment.MachineName);
        log.Info("User: " + Environment.UserName);
        log.Info("Configuration:");
        // Only compile-time constants of Configuration are listed; values it holds in static
        // readonly fields or properties do not appear.
        LogConstants<Lib.Configuration>(log);
        log.Info("=========================================================================");
    }

    public static void SetupLogger(string? overrideLogFileLocation, string? overrideLogFileName)
    {
        // Both global properties are set before the configuration is loaded, so a log4net
        // configuration that refers to LogFileName or LogLocation sees these values when its
        // appenders are built.
        if (overrideLogFileName != null)
        {
            GlobalContext.Properties["LogFileName"] = overrideLogFileName;
        }
        else
        {
            // The default name follows the assembly that called SetupLogger, not the entry
            // assembly used for the repository below.
            GlobalContext.Properties["LogFileName"] = Assembly.GetCallingAssembly().GetName().Name;
        }

        if (overrideLogFileLocation != null)
        {
            GlobalContext.Properties["LogLocation"] = overrideLogFileLocation;
        }
        else
        {
            GlobalContext.Properties["LogLocation"] = Directory.GetCurrentDirectory();
        }

        ILoggerRepository loggerRepo = LogManager.GetRepository(Assembly.GetEntryAssembly());

        // The relative name resolves against the current directory at call time, the same folder
        // used as the default LogLocation.
        var configFile = new FileInfo(CONFIG_FILE_NAME);

        if (configFile.Exists)
        {
            XmlConfigurator.Configure(loggerRepo, configFile);
        }
        else
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Single throws unless exactly one embedded resource name ends with the config file
            // name, so startup fails without a config file if that resource is missing or
            // duplicated.
            var resourceName = assembly.GetManifestResourceNames().Single(str => str.EndsWith(CONFIG_FILE_NAME));
            XmlConfigurator.Configure(loggerRepo, assembly.GetManifestResourceStream(resourceName));
        }

        // The console is only attached on Windows.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ConsoleUtility.AttachConsole();
        }

        // The banner comes last so it goes through the appenders just configured and, on Windows,
        // after the console has been attached.
        InitialLogMessage();
    }
}

/// <summary>
/// Each method passes its arguments to the matching WpfAppHost call and returns that call's int
/// result unchanged.
/// </summary>
internal static class UiHost
{
    public static int StartQuickSupport() => WpfAppHost.RunQuickSupport();

    public static int StartConsentGui(Lib.DataClasses.AccessLevel accessLevel, bool quickSupport, bool useVnc) => WpfAppHost.RunConsentGui(accessLevel, quickSupport, useVnc);

    public static int StartChat(string chatSessionId) => WpfAppHost.RunChat(chatSessionId);
}
