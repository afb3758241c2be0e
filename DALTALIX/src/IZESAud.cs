/*
 * Declares the audit event service that components call. They register the event type strings they
 * raise, subscribe to configuration changes, ask whether an event ID is enabled and how it is
 * gathered and sampled, and then log it with an initiator, a target and optional text. Every
 * per-event query is keyed by the same string event ID that LogAuditEvent takes.
 * RegisterEventTypes needs a List, but UnRegisterEventTypes accepts any IEnumerable.
 */
using System.Collections.Generic;

namespace DALTALIX
{
    public interface IZESAud
    {
        #region Event type registration
        
        /// <summary>
        /// Register a new set of audited events with the DALTALIXAud component
        /// </summary>
        /// <param name="EventTypes">List of event types to register</param>
        void RegisterEventTypes (List<string> EventTypes);

        /// <summary>
        /// Unregister a set of event types
        /// </summary>
        /// <param name="eventTypes">List of event types to unregister</param>
        void UnRegisterEventTypes(IEnumerable<string> eventTypes);
        
        /// <summary>
        /// Register as a XML event config subscriber and starts listening for config change events
        /// </summary>
        void RegisterAuditEventConfigSettingsChangeHandler ();
        #endregion
        
        /// <summary>
        /// Actually logs the event to AdminEvents
        /// </summary>
        /// <param name="eventID">The ID of the event</param>
        /// <param name="initiatorUID">The ID of the initiator (in terms of UUID v4)</param>
        /// <param name="targetUID">The ID of the target</param>
        /// <param name="details">Optional field containing the event details</param>
        /// <param name="additionalData">Optional field containing additional data</param>
        void LogAuditEvent (string eventID, string initiatorUID, string targetUID, string details, string additionalData);

        /// <summary>
        /// Check if a specific event is subscribed to logging
        /// </summary>
        /// <param name="eventID"></param>
        /// <returns></returns>
        bool IsEventEnabled (string eventID);

        /// <summary>
        /// Returns how often the logging should occur for the passed event type
        /// </summary>
        /// <param name="eventID"></param>
        /// <returns></returns>
        int GetGatherTime(string eventID);

        /// <summary>
        /// Keyed by event ID and returning an int, in the same way as GetGatherTime.
        /// </summary>
        int GetSampleFrequency(string eventID);

        /// <summary>
        /// A single size hint for the whole service rather than per event ID, returned as a long,
        /// which is wider than the int per-event settings.
        /// </summary>
        long GetSuggestedMaxMessageSize();

        /// <summary>
        /// Returns an array, so a caller gets every event's configuration in one call instead of
        /// querying each event ID.
        /// </summary>
        AuditEventConfig[] GetEventsConfiguration ();

        string test();
    }
}
