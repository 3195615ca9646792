/*
 * String helpers for merging an edited value into a stored one, hashing the new value, and mapping
 * placeholders to null or to empty.
 */
using ServiceStack;
namespace Quaratra.Tools
{
    public static class StringExtension
    {
        /// <summary>
        /// Empty or null strNew keeps strLast: "a".GetNonEmpty("") gives "a", while
        /// "a".GetNonEmpty("b") gives "b".
        /// </summary>
        public static string GetNonEmpty(this string strLast, string strNew)
        {
            if (!string.IsNullOrEmpty(strNew)) return strNew;
            return strLast;
        }
        /// <summary>
        /// Only the new value is hashed; strLast comes back unchanged.
        /// </summary>
        public static string GetNonEmptyMD5(this string strLast, string strNew)
        {
            if (!string.IsNullOrEmpty(strNew)) return Functions.CalculateMD5Hash(strNew);
            return strLast;
        }
        /// <summary>Null for the " " marker of a new image with no stored path yet.</summary>
        public static string CheckSpace(this string str)
        {
            return str == " " ? null : str;
        }
        public static string GetNonNull(this string strLast)
        {
            return strLast??"";
        }
    }
    
}
