/*
 * Trigger kinds and process states as CONST.TriggerTypeTags and CONST.ProcessStateTags number
 * them.
 */

namespace DALTALIX.Triggers
{
    public enum TriggerType
    {
        Unknown = 0,
        Timer = 1,
        WithinTime = 2,
        TimeOfDay = 3,
        OnEvent = 4,
        ProcessChange = 5,
        LocationChange = 6,
        PolicyChange = 7,
        Immediate = 8,
        Once = 9,
        NetworkLocationChange = 10,
        AssignedLocationChange = 11
    }

    public enum ProcessState
    {
        start = 0,
        end = 1,
        both = 2
    }
}
