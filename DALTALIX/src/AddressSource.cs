/*
 * Where an adapter address comes from, as network environment rules ask for it. A rule with
 * Unknown (written DontCare or All) takes either source; STATIC is Static spelled as the policy
 * tag table spells it.
 */
namespace DALTALIX
{
    public enum AddressSource
    {
        Unknown = 0,
        DHCP = 1,
        Static = 2,

        DONTCARE = Unknown,
        STATIC = Static
    }
}
