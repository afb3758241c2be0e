/*
 * The events the service host passes on to the engine: a change of a Windows session (a copy of
 * SessionChangeDescription that can also be made by hand) and the arrival, removal or change of a
 * device.
 */
using System;
using System.ServiceProcess;

namespace DALTALIX
{
    [Serializable]
    public struct SessionChangeDescription2
    {
        public SessionChangeDescription2(SessionChangeReason reason, int sessionId)
        {
            Reason = reason;
            SessionId = sessionId;
        }

        public SessionChangeDescription2(SessionChangeDescription change)
            : this(change.Reason, change.SessionId)
        {
        }

        public SessionChangeReason Reason;
        public int SessionId;

        public override string ToString()
        {
            return string.Format("{0} session {1}", Reason, SessionId);
        }
    }

    /// <summary>
    /// A device that came, went or changed: the reason, the device's class (interface GUID) and
    /// its name (the device path, or the drive for a volume).
    /// </summary>
    [Serializable]
    public class DeviceChangeEvent
    {
        public DeviceChangeEvent(DeviceChangeReason reason, Guid classGuid, string name)
        {
            Reason = reason;
            ClassGuid = classGuid;
            Name = name;
        }

        public DeviceChangeReason Reason { get; private set; }
        public Guid ClassGuid { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Reason, ClassGuid, Name);
        }
    }
}
