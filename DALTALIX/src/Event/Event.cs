/*
 * The older spelling DALTALIX.Event.Event.eSensitivity.X, which some rule classes use for the
 * sensitivity of the operations they post; each name is the eSensitivity of the same meaning.
 */
namespace DALTALIX.Event
{
    public static class Event
    {
        public static class eSensitivity
        {
            public const DALTALIX.eSensitivity internal_use = DALTALIX.eSensitivity.internal_use;
        }
    }
}
