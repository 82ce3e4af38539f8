namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// What <see cref="UserProcess.Run"/> gives back: the exit code, everything written to stdout, and
/// whether the run was cut off by its timeout.
/// </summary>
public sealed record UserProcessResult(int ExitCode, byte[] Output, bool TimedOut);
