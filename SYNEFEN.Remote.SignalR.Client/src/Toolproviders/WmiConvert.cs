using System;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Lenient conversions of values read from management providers: a null
    /// or unconvertible value becomes the type's default instead of an error.
    /// </summary>
    internal static class WmiConvert
    {
        /// <summary>Unsigned from whatever the provider handed back, or 0.</summary>
        public static uint ToUInt(object? value)
        {
            // Convert throws on strings that are not numbers, on negatives and on values above
            // uint.MaxValue; every such value becomes 0, so 0 cannot tell "missing" from
            // "unreadable".
            if (value == null) return 0;
            try { return Convert.ToUInt32(value); }
            catch { return 0; }
        }

        /// <summary>
        /// Same rule as ToUInt for 64-bit values: null, negative or unparseable input gives 0.
        /// </summary>
        public static ulong ToUInt64(object? value)
        {
            if (value == null) return 0;
            try { return Convert.ToUInt64(value); }
            catch { return 0; }
        }

        /// <summary>
        /// Doubles are rounded by Convert, not truncated: 2.5 gives 2 and 3.5 gives 4. Out-of-range
        /// values give 0.
        /// </summary>
        public static int ToInt(object? value)
        {
            if (value == null) return 0;
            try { return Convert.ToInt32(value); }
            catch { return 0; }
        }

        public static bool ToBool(object? value)
        {
            if (value == null) return false;
            // Strings must read "True" or "False"; "yes" or "1" as text fall into the catch and
            // give false.
            try { return Convert.ToBoolean(value); }
            catch { return false; }
        }
    }
}
