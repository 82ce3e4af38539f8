using System;
using System.Collections.Generic;

namespace SYNEFEN.Remote.Lib
{
    /// <summary>
    /// One place for the runtime calls that shared code makes, each forwarding to the built-in API.
    /// </summary>
    public static class Compat
    {
        public static string ProcessPath => Environment.ProcessPath;

        public static int ProcessId => Environment.ProcessId;

        public static long TickCount64 => Environment.TickCount64;

        public static string ToHexString(byte[] bytes) => Convert.ToHexString(bytes);

        public static IEnumerable<string> SplitTrimmedNonEmpty(string value, char separator) =>
            (value ?? string.Empty).Split(separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}
