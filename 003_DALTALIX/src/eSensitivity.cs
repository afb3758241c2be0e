/*
 * Ranks how sensitive a log entry is, from public to private.
 */
namespace DALTALIX
{
    public enum eSensitivity
    {
        publicEvent = 1,
        sensitiveEvent = 2,
        privateEvent = 3
    }

}
