using System;
using Avalonia;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.MSRA;
using SYNEFEN.Remote.MSRA.Services;

namespace SYNEFEN.Remote.Wpf;

/// <summary>
/// Starts the desktop UIs of QuickSupport and MSRA. The UIs are Avalonia; the name is kept from the
/// program's start.
/// </summary>
public static class WpfAppHost
{
    public static int RunQuickSupport() => Run(() => new QuickSupport.App());

    /// <summary>
    /// Refuses in one line, with a non-zero exit, when the session's sharing service cannot run here.
    /// </summary>
    public static int RunConsentGui(AccessLevel accessLevel, bool quickSupport, bool useVnc)
    {
        IRemoteDesktopService service;
        try
        {
            service = ConsentApp.CreateService(quickSupport, useVnc);
        }
        catch (NotSupportedException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        return Run(() => new ConsentApp(service, accessLevel));
    }

    public static int RunChat(string chatSessionId) => Run(() => new ChatApp(chatSessionId));

    private static int Run(Func<Application> app) =>
        AppBuilder.Configure(app).UsePlatformDetect().StartWithClassicDesktopLifetime(Array.Empty<string>());
}
