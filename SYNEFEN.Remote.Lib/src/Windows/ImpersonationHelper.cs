using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using log4net;
using Microsoft.Win32.SafeHandles;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// Acts as the user signed in at a desktop session from the agent's service session: finds the
/// session, takes its user's token and starts processes in it. The user is named as "name",
/// "DOMAIN\name" or "name@domain"; an empty name stands for whoever holds the console. Taking a
/// session's token needs the agent to run as SYSTEM.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ImpersonationHelper
{
    private static readonly ILog log = LogManager.GetLogger("ImpersonationHelper");

    private const uint NoConsoleSession = 0xFFFFFFFF;
    private const int STARTF_USESHOWWINDOW = 0x00000001;
    private const uint CREATE_SUSPENDED = 0x00000004;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NO_WINDOW = 0x08000000;

    /// <summary>True when the user's session is found and its token can be had.</summary>
    public static bool CanImpersonate(string user)
    {
        try
        {
            using var token = GetUserAccessToken(user);
            return !token.IsInvalid;
        }
        catch (Exception ex)
        {
            log.Debug($"Cannot impersonate '{user}': {ex.Message}");
            return false;
        }
    }

    /// <summary>The SID of the session's user; null when there is no such session or token.</summary>
    public static SecurityIdentifier ResolveSessionUserSid(string user)
    {
        try
        {
            using var token = GetUserAccessToken(user);
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            return identity.User;
        }
        catch (Exception ex)
        {
            log.Debug($"No SID for the session of '{user}': {ex.Message}");
            return null;
        }
    }

    /// <summary>"DOMAIN\name" of the session's user, or the bare name; null when there is no such session.</summary>
    public static string ResolveSessionUsername(string user)
    {
        var server = WTSAPI32.WTSOpenServer(Environment.MachineName);
        try
        {
            var session = FindSession(server, user);
            if (session == null) return null;
            var name = QueryString(server, session.Value, WTSAPI32.WTS_INFO_CLASS.WTSUserName);
            if (string.IsNullOrEmpty(name)) return null;
            var domain = QueryString(server, session.Value, WTSAPI32.WTS_INFO_CLASS.WTSDomainName);
            return string.IsNullOrEmpty(domain) ? name : domain + "\\" + name;
        }
        finally
        {
            WTSAPI32.WTSCloseServer(server);
        }
    }

    /// <summary>A primary token of the session's user, for RunImpersonated or starting a process.</summary>
    /// <exception cref="InvalidOperationException">No session of that user is signed in.</exception>
    /// <exception cref="Win32Exception">The token could not be had.</exception>
    public static SafeAccessTokenHandle GetUserAccessToken(string user)
    {
        uint? session;
        var server = WTSAPI32.WTSOpenServer(Environment.MachineName);
        try
        {
            session = FindSession(server, user);
        }
        finally
        {
            WTSAPI32.WTSCloseServer(server);
        }
        if (session == null)
            throw new InvalidOperationException(string.IsNullOrEmpty(user)
                ? "No user is signed in at the console."
                : $"No session of '{user}' is signed in.");

        if (!WTSAPI32.WTSQueryUserToken(session.Value, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not take the token of session {session}");
        try
        {
            if (!ADVAPI32.DuplicateTokenEx(token, ADVAPI32.MAXIMUM_ALLOWED, IntPtr.Zero, ADVAPI32.SecurityImpersonation,
                    ADVAPI32.TokenPrimary, out var primary))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not duplicate the token of session {session}");
            return new SafeAccessTokenHandle(primary);
        }
        finally
        {
            ConPtyInterop.CloseHandle(token);
        }
    }

    /// <summary>
    /// Starts <paramref name="commandLine"/> as the user, on winsta0\<paramref name="desktop"/>
    /// of the user's session, in <paramref name="workingDirectory"/>, with the user's own
    /// environment; hidden starts it without a window. Null when it could not be started.
    /// </summary>
    public static Process CreateNewProcess(string commandLine, string user, string desktop, string workingDirectory, bool hidden)
    {
        var environment = IntPtr.Zero;
        try
        {
            using var token = GetUserAccessToken(user);
            if (!ConPtyInterop.CreateEnvironmentBlock(ref environment, token, false))
                throw new Win32Exception();

            var startup = new ConPtyInterop.STARTUPINFOEX();
            // The plain STARTUPINFO size: no attribute list is passed.
            startup.StartupInfo.cb = Marshal.SizeOf<ConPtyInterop.STARTUPINFO>();
            startup.StartupInfo.lpDesktop = @"winsta0\" + desktop;
            if (hidden)
            {
                startup.StartupInfo.dwFlags = STARTF_USESHOWWINDOW;
                startup.StartupInfo.wShowWindow = 0; // SW_HIDE
            }

            // Started suspended, so the Process object is taken before the child can run and exit.
            var flags = CREATE_SUSPENDED | CREATE_UNICODE_ENVIRONMENT | (hidden ? CREATE_NO_WINDOW : 0);
            if (!ConPtyInterop.CreateProcessAsUser(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags,
                    environment, workingDirectory, ref startup, out var pi))
                throw new Win32Exception();
            try
            {
                var process = Process.GetProcessById(pi.dwProcessId);
                KERNEL32.ResumeThread(pi.hThread);
                return process;
            }
            catch
            {
                ConPtyInterop.TerminateProcess(pi.hProcess, 1);
                throw;
            }
            finally
            {
                ConPtyInterop.CloseHandle(pi.hThread);
                ConPtyInterop.CloseHandle(pi.hProcess);
            }
        }
        catch (Exception ex)
        {
            log.Warn($"Could not start '{commandLine}' as '{user}'", ex);
            return null;
        }
        finally
        {
            if (environment != IntPtr.Zero) ConPtyInterop.DestroyEnvironmentBlock(environment);
        }
    }

    /// <summary>
    /// The session to act in: the console's when no user is named, else the first session whose
    /// user matches, active sessions before disconnected ones.
    /// </summary>
    private static uint? FindSession(IntPtr server, string user)
    {
        if (string.IsNullOrWhiteSpace(user))
        {
            var console = KERNEL32.WTSGetActiveConsoleSessionId();
            return console == NoConsoleSession ? null : console;
        }

        var sessions = IntPtr.Zero;
        var count = 0;
        if (WTSAPI32.WTSEnumerateSessions(server, 0, 1, ref sessions, ref count) == 0)
            throw new Win32Exception();
        try
        {
            uint? fallback = null;
            var size = Marshal.SizeOf<WTSAPI32.WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WTSAPI32.WTS_SESSION_INFO>(sessions + i * size);
                var name = QueryString(server, info.SessionID, WTSAPI32.WTS_INFO_CLASS.WTSUserName);
                var domain = QueryString(server, info.SessionID, WTSAPI32.WTS_INFO_CLASS.WTSDomainName);
                if (!UserMatches(user, domain, name)) continue;
                if (info.State == WTSAPI32.WTS_CONNECTSTATE_CLASS.WTSActive) return info.SessionID;
                fallback ??= info.SessionID;
            }
            return fallback;
        }
        finally
        {
            WTSAPI32.WTSFreeMemory(sessions);
        }
    }

    /// <summary>
    /// Whether the wanted user ("name", "DOMAIN\name" or "name@domain", any case) is the
    /// session's user. A bare name matches any domain; a named domain must match the session's
    /// (NetBIOS) domain, or the first label of a DNS domain; "." is this machine.
    /// </summary>
    internal static bool UserMatches(string wanted, string sessionDomain, string sessionUser)
    {
        if (string.IsNullOrEmpty(sessionUser) || string.IsNullOrWhiteSpace(wanted)) return false;
        wanted = wanted.Trim();
        string domain = null, name = wanted;
        var slash = wanted.IndexOf('\\');
        var at = wanted.LastIndexOf('@');
        if (slash > 0)
        {
            domain = wanted.Substring(0, slash);
            name = wanted.Substring(slash + 1);
        }
        else if (at > 0)
        {
            name = wanted.Substring(0, at);
            domain = wanted.Substring(at + 1).Split('.')[0];
        }
        if (!string.Equals(name, sessionUser, StringComparison.OrdinalIgnoreCase)) return false;
        // ".\name" names a local account: the session's domain is then this machine.
        if (domain == ".") domain = Environment.MachineName;
        return domain == null || string.Equals(domain, sessionDomain, StringComparison.OrdinalIgnoreCase);
    }

    private static string QueryString(IntPtr server, uint session, WTSAPI32.WTS_INFO_CLASS what)
    {
        if (!WTSAPI32.WTSQuerySessionInformation(server, session, what, out var buffer, out _)) return null;
        try
        {
            return Marshal.PtrToStringAnsi(buffer)?.Trim();
        }
        finally
        {
            WTSAPI32.WTSFreeMemory(buffer);
        }
    }
}
