using System.Text.RegularExpressions;

namespace SoftwareInventoryLib
{
    public static class GlobalAVDefinition
    {
        /// <summary>
        /// Drops every character outside ASCII, e.g. a trademark sign in a product name.
        /// </summary>
        public static string RemoveNonASCII(string value)
        {
            return Regex.Replace(value, @"[^\u0000-\u007F]", string.Empty);
        }
    }
}
