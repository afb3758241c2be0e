/*
 * DNS record types of an address cache entry (the record type numbers of DNS).
 */
namespace DALTALIX
{
    public enum DNSQueryTypes
    {
        RTYPE_A = 1,
        RTYPE_PTR = 12,
        RTYPE_AAAA = 28
    }
}
