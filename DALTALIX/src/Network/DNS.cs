/*
 * Direct name resolution through the system resolver, bypassing the address cache. Results come
 * back in the cache's AddressCacheInfo shape; the return value is an HRESULT (0 on success).
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace DALTALIX.Network
{
    public static class DNS
    {
        /// <summary>
        /// Resolves name to its addresses. On failure resolved holds the name, no values and the
        /// error in LookupErr, and the result is the error as an HRESULT.
        /// </summary>
        public static int ResolveIPAddresses(string name, out AddressCacheInfo resolved)
        {
            resolved = new AddressCacheInfo();
            resolved.Name = name;
            resolved.ExpireTime = DateTime.Now;
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(name))
                {
                    resolved.Value.Add(address.ToString());
                }
                return 0;
            }
            catch (SocketException e)
            {
                resolved.LookupErr = e.ErrorCode;
                return HResultFromWin32(e.ErrorCode);
            }
            catch (ArgumentException)
            {
                // ERROR_INVALID_PARAMETER
                resolved.LookupErr = 87;
                return HResultFromWin32(87);
            }
        }

        private static int HResultFromWin32(int error)
        {
            return error <= 0 ? error : unchecked((int)(0x80070000u | ((uint)error & 0xFFFFu)));
        }
    }
}
