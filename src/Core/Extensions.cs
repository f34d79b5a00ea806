/*
 * Wraps Regex.Replace, so pattern and replacement use .NET regex syntax, including $1 group
 * references.
 */
using System.Text.RegularExpressions;

namespace Silverlight_renroto.Extensions
{
    public static class StringExtensions
    {
        public static string ReplaceFromPattern(this string input, string pattern, string replacement)
        {
            return Regex.Replace(input, pattern, replacement);
        }
    }
}
