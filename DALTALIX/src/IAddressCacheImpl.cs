/*
 * The name/address cache behind AddressCache. Entries are kept per tag (one tag per policy or
 * user of the cache) so that a user's entries can be dropped together. Lookups return 0 or the
 * resolver's error code, and the answer (or the error) in an AddressCacheInfo.
 */
using System.Net;

namespace DALTALIX
{
    public interface IAddressCacheImpl
    {
        int NameToAddress(int tag, string dnsName, bool cache, out AddressCacheInfo info);
        int AddressToName(int tag, IPAddress ipAddress, bool cache, out AddressCacheInfo info);
        void RemoveName(int tag, string dnsName);
        void RemoveAddress(int tag, IPAddress ipAddress);

        /// <summary>
        /// Drops every entry of the tag.
        /// </summary>
        void Clear(int tag);

        /// <summary>
        /// Names a tag, for the log.
        /// </summary>
        void TagToDescription(int tag, string description);

        /// <summary>
        /// Seconds a failed lookup with this error stays cached.
        /// </summary>
        uint ErrorTTL(int error);
    }
}
