/*
 * Turns a host-name wildcard into an anchored, case-insensitive regular expression, where *
 * matches any run of characters and ? exactly one.
 */
using System;
using System.Text.RegularExpressions;

namespace DALTALIX
{
    public class DNSNameRegEx : Regex
    {
        public DNSNameRegEx(string pattern) : base(WildcardToRegex(pattern), RegexOptions.IgnoreCase) { }
        
        public static string WildcardToRegex(string pattern)
        {
            return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }
    }
}
