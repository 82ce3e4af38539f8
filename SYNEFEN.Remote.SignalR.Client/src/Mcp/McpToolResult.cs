using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Mcp;

/// <summary>A tool's answer: one or more text elements, optionally flagged as an error.</summary>
public sealed class McpToolResult
{
    public bool IsError { get; set; }

    /// <summary>
    /// Get-only but mutable: callers, including the message-size fitting, rewrite elements in
    /// place.
    /// </summary>
    public List<string> Text { get; } = new List<string>();

    public static McpToolResult Ok(string text)
    {
        return new McpToolResult { Text = { text } };
    }

    /// <summary>
    /// Fail results count as unsuccessful in the call log, since success is read as !IsError.
    /// </summary>
    public static McpToolResult Fail(string text)
    {
        return new McpToolResult { IsError = true, Text = { text } };
    }
}
