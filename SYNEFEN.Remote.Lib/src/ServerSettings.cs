using System;

namespace SYNEFEN.Remote.Lib
{
    /// <summary>
    /// Where the server is. One setting serves the agent's hubs, the quick-support API and the file
    /// store: the environment variable SYNEFEN_SERVER_URL, else this machine.
    /// </summary>
    public static class ServerSettings
    {
        public const string EnvironmentVariable = "SYNEFEN_SERVER_URL";
        public const string DefaultUrl = "http://127.0.0.1:5080";

        public static string BaseUrl =>
            (Environment.GetEnvironmentVariable(EnvironmentVariable) is { Length: > 0 } url ? url : DefaultUrl).TrimEnd('/');
    }
}
