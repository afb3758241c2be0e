/*
 * Which direction of traffic an activity rule watches.
 */
namespace DALTALIX.Firewall
{
    public enum FWActivitySource
    {
        send = 0,
        receive = 1,
        both = 2
    }
}
