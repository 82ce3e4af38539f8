/*
 * Declares the contract for a remote desktop session: its status, address, port and pause state,
 * events for status changes and new connections, and commands to open, close, switch between
 * view-only and control, end the connection, pause and resume.
 */
using System;
using System.ComponentModel;

namespace SYNEFEN.Remote.MSRA.Services;

public interface IRemoteDesktopService
{
    // ------------------------ Properties ------------------------
    RemoteDesktopStatus Status { get; }

    string IpAddress { get; }
    
    int Port { get; }

    bool IsPaused { get; }
    
    // ------------------------ Events ------------------------
    event EventHandler<RemoteDesktopStatus> StatusChanged;
    
    event EventHandler NewConnection;

    // ------------------------ Methods ------------------------
    void Open();

    void Close();

    void MakeReadonly();

    void MakeInteractive();

    void TerminateConnection();

    void Pause();
    
    void Resume();
}

/// <summary>
/// Each status carries its display text in a Description attribute, and the non-breaking space
/// keeps the last two words on one line.
/// </summary>
public enum RemoteDesktopStatus
{
    [Description("Not connected")] noConnection,
    [Description("Waiting for the supporter…")] waiting,
    [Description("Connected — the supporter can see your\u00A0screen")] viewing,
    [Description("Connected — the supporter can control your\u00A0PC")] interactive
}
