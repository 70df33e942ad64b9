using System;

namespace Rebex.TlsProxy.Util
{
    /// <summary>
    /// Text form of enum values: names, comma-separated for flag combinations.
    /// </summary>
    internal static class EnumUtil
    {
        /// <summary>
        /// Names match ignoring case; a flag combination is given as comma-separated names. An
        /// unknown name throws ArgumentException.
        /// </summary>
        public static T Parse<T>(string value) where T : struct, Enum
        {
            return Enum.Parse<T>(value, true);
        }

        /// <summary>
        /// The form <see cref="Parse{T}(string)"/> reads back.
        /// </summary>
        public static string ToString<T>(T value) where T : struct, Enum
        {
            return value.ToString();
        }
    }
}
