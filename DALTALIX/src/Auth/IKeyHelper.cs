/*
 * Declares helper operations for key handling: ordering two dates as -1, 0 or 1, turning one
 * character into its integer value, and producing a hash string from an algorithm name, a key and
 * the text to hash. HexValue returns -1 for characters outside the supported range, so callers
 * test for -1 before using the result as a digit.
 */
using System;
namespace DALTALIX.Auth
{
    public interface IKeyHelper
    {
        /// <summary>
        /// DateCompare does a comparison to see if date1 occurs before(-1), equal to(0) or
        /// after(1) date2
        /// </summary>
        /// <param name="date1">the date to compare</param>
        /// <param name="date2">the date to compare against</param>
        /// <returns></returns>
        int DateCompare(DateTime date1, DateTime date2);
        /// <summary>
        /// Takes a single character and maps it to its integer value.
        /// If the character is outside of the data range for this algorithm, it returns -1
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        int HexValue(Char c);

        /// <summary>
        /// Generates a hash value from the given hash information
        /// </summary>
        /// <param name="item1">Hash info: hash algorithm type</param>
        /// <param name="item2">Hash info: key</param>
        /// <param name="item3">Hash info: string to hash</param>
        /// <returns></returns>
        string GenerateHash(string item1, string item2, string item3);
    }
}
