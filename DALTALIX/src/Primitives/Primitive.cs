/*
 * Classifies characters and converts single digits using plain ASCII ranges, so letters and digits
 * from other scripts are rejected.
 */
using System;

namespace DALTALIX.Primitives {
    public static class Primitive {
        public static bool IsDigit(char c) {
            return (('0' <= c) && (c <= '9'));
        }

        public static bool IsHex(char c) {
            return ((('a' <= c) && (c <= 'f')) || (('A' <= c) && (c <= 'F')) || IsDigit(c));
        }

        /// <summary>
        /// Accepts either case: 'c' gives 12 and 'F' gives 15. Any other character throws.
        /// </summary>
        public static int HexValue(char c) {
            if (('0' <= c) && (c <= '9')) {
                return c - '0';
            }
            else if (('a' <= c) && (c <= 'f')) {
                return 10 + (c - 'a');
            }
            else if (('A' <= c) && (c <= 'F')) {
                return 10 + (c - 'A');
            }

            throw new ArgumentOutOfRangeException("c", "not a hexidecimal value");
        }

        /// <summary>
        /// '7' gives 7; any other character throws rather than returning a marker value.
        /// </summary>
        public static int DecimalValue(char c) {
            if (('0' <= c) && (c <= '9')) {
                return c - '0';
            }

            throw new ArgumentOutOfRangeException("c", "not a decimal value");
        }

        public static bool IsAlpha(char c) {
            return ((('a' <= c) && (c <= 'z')) || (('A' <= c) && (c <= 'Z')));
        }

        public static bool isAlphaNumeric(char c) {
            return (IsAlpha(c) || IsDigit(c));
        }
    }
}
