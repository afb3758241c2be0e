/*
 * Stepping an IP address by one, as the firewall range code walks the gaps between ranges; the
 * empty hardware address test and the list search with a match rule of the network environment.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using DALTALIX.Set;

namespace DALTALIX.Network
{
    public static class NetworkExtensions
    {
        /// <summary>
        /// The next address of the same family (the highest address wraps to the lowest).
        /// </summary>
        public static IPAddress Increment(this IPAddress address)
        {
            byte[] next;
            ExIPRange.Increment(address.GetAddressBytes(), out next);
            return new IPAddress(next);
        }

        /// <summary>
        /// The previous address of the same family (the lowest address wraps to the highest).
        /// </summary>
        public static IPAddress Decrement(this IPAddress address)
        {
            byte[] previous;
            ExIPRange.Decrement(address.GetAddressBytes(), out previous);
            return new IPAddress(previous);
        }

        /// <summary>
        /// True for no address or one of no bytes (PhysicalAddress.None).
        /// </summary>
        public static bool IsEmpty(this PhysicalAddress address)
        {
            return address == null || address.GetAddressBytes().Length == 0;
        }

        /// <summary>
        /// True when match accepts some item of the list for value, as match(item, value).
        /// </summary>
        public static bool Contains<T>(this IEnumerable<T> list, T value, Func<T, T, bool> match)
        {
            foreach (T item in list)
            {
                if (match(item, value))
                    return true;
            }
            return false;
        }
    }
}
