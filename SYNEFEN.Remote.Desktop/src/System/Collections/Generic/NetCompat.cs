/*
 * Provides GetValueOrDefault for read-only dictionaries and a SupportedOSPlatform attribute,
 * declared inside the framework's own namespaces so code using those namespaces finds them without
 * extra using directives. Both types are internal to this assembly.
 */
namespace System.Collections.Generic
{
    internal static class NetFrameworkCollectionExtensions
    {
        /// <summary>
        /// A missing key gives default(TValue), such as 0 for int or null for a reference type, so
        /// callers cannot tell it from a stored default value.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                return default;
            }

            return value;
        }

        /// <summary>
        /// A missing key yields the caller's defaultValue, while a key that is present is returned
        /// as stored even if its value is default.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                return defaultValue;
            }

            return value;
        }
    }
}

namespace System.Runtime.Versioning
{
    /// <summary>
    /// AllowMultiple lets one member carry several platform names, and Inherited = false keeps the
    /// attribute off derived types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Constructor |
                  AttributeTargets.Enum | AttributeTargets.Event | AttributeTargets.Field |
                  AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Module |
                  AttributeTargets.Property | AttributeTargets.Struct, AllowMultiple = true, Inherited = false)]
    internal sealed class SupportedOSPlatformAttribute : Attribute
    {
        public SupportedOSPlatformAttribute(string platformName)
        {
            PlatformName = platformName;
        }

        public string PlatformName { get; }
    }
}
