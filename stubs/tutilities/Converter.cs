// Replacement for the outside library tutilities: the string conversion that the actions call.
using System;

namespace tutilities
{
    /// <summary>
    /// String conversions
    /// </summary>
    public static class Converter
    {
        /// <summary>
        /// Returns the value without a leading 0x or 0X
        /// </summary>
        public static string Remove0x(this string value)
        {
            if (value != null && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return value.Substring(2);
            }
            return value;
        }
    }
}
