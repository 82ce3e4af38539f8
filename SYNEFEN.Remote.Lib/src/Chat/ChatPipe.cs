namespace SYNEFEN.Remote.Lib.Chat;

/// <summary>
/// Names shared by the agent's chat bridge and the user's chat window.
/// </summary>
public static class ChatPipe
{
    /// <summary>The named event the MSRA window sets to bring the chat window up (Windows only).</summary>
    public const string ShowEventName = @"Local\SYNEFENRemoteChatShow";

    /// <summary>One pipe per session, so two sessions' chats never meet.</summary>
    public static string PipeName(string sessionId) => "SYNEFENRemoteChat_" + sessionId;
}
