/*
 * Shows a topmost error dialog with a single "Close Application" button and then shuts the desktop
 * application down once that dialog closes. Show posts the work to the Avalonia UI thread, builds
 * the dialog settings with CreateParams, awaits the window and only then calls Shutdown.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;

using log4net;

using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace SYNEFEN.Remote.Avalonia.Lib.MessageBoxes;

public static class FatalErrorMessageBox
{
    private static readonly Uri ICON_URI = new("avares://SYNEFEN.Remote.Avalonia.Lib/Assets/synefen_x.ico");
    private static readonly ILog log = LogManager.GetLogger("FatalErrorMessageBox");


    private static void Shutdown()
    {
        log.Warn("Signalling application to shutdown");
        (Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime).Shutdown(0);
    }


    private static MessageBoxCustomParams CreateParams(string Message)
    {
        log.Debug("Displaying FatalErrorMessageBox");

        var parameters = new MessageBoxCustomParams()
        {
            ButtonDefinitions = new List<ButtonDefinition> { new() { Name = "Close Application" } },

            ContentTitle = "Application Error",
            ContentMessage = Message,
            WindowIcon = new WindowIcon(AssetLoader.Open(ICON_URI)),
            Icon = Icon.Error,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            MaxWidth = 500,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInCenter = true,
            Topmost = true
        };
        return parameters;
    }


    public static void Show(string Message = "")
    {
        log.Debug("Show called with message " + Message);

        // Post queues the work and returns at once, so Show can be called from any thread and
        // never waits for the dialog.
        Dispatcher.UIThread.Post(async () => {
            await MessageBoxManager.GetMessageBoxCustom(CreateParams(Message)).ShowWindowAsync();
            // This runs once the dialog window is closed, whether through the button or the window
            // itself, so closing it always ends the application.
            Shutdown();
        });
    }
}
