/*
 * Short names for event and operation codes that the component classes switch on. Each has the
 * value of the DataEvents (or OpEvent.OpType) code of the same meaning: SettingsChangedEvent,
 * OperationEvent, Begin/Provider/End/ApplyPolicyEvent and OpType.OverrideRequest. ALivenessEvent
 * is the one code without an older name, placed right after the last data code (123).
 */
namespace DALTALIX.Event
{
    public static class EventID
    {
        public const long SettingsChangedEvent = 33;
        public const long Operation = 19;
        public const long Policy_Start = 58;
        public const long Policy_Reply = 59;
        public const long Policy_End = 60;
        public const long Policy_Apply = 61;
        /// <summary>Components answer it by posting one of their own</summary>
        public const long ALivenessEvent = 124;
        /// <summary>Operation code of an override password check</summary>
        public const long TestOverride = 9003;
    }
}
