using System;
using SYNEFEN.Remote.Lib.DataClasses;

namespace SYNEFEN.Remote.Wpf;

/// <summary>
/// Starts the desktop UIs of QuickSupport and MSRA. The UIs are Avalonia; the name is kept from the
/// program's start.
/// </summary>
public static class WpfAppHost
{
    public static int RunQuickSupport() => NotYet("quick-support");

    public static int RunConsentGui(AccessLevel accessLevel, bool quickSupport, bool useVnc) => NotYet("consent");

    public static int RunChat(string chatSessionId) => NotYet("chat");

    private static int NotYet(string ui)
    {
        Console.Error.WriteLine($"The {ui} window cannot be started yet: its screens are not in this build.");
        return 2;
    }
}
