/*
 * Tracks the time a device spends at one location, along with where it came from and went to, and
 * saves or loads a list of such trackers as location history. StoreReport is called repeatedly; it
 * adds elapsed time to Duration and signals, about once a minute, that a record is due.
 * UpdateReport resets the baseline, so that Duration - BaseDuration and the time since Reported
 * both count again from zero. ToXml in report mode writes those deltas. The history methods write
 * and read the full totals through an encrypted store, with a plain copy kept in a support file.
 */
using System;
using System.Xml;
using System.Collections.Generic;

using DALTALIX.Interfaces;
using DALTALIX.Log;
using DALTALIX.Store;

namespace DALTALIX.Location
{
    public class LocationTracker : ICloneable
    {
        public static string XML_CHANGE_TRACKING = "ChangeTracking";
        public static string XML_NETWORK_ENVIRONMENT = "NetworkEnvironment";

        /// <summary>
        /// Starts at the default location with no moves and both durations at zero; Reported is the
        /// construction time, so the first report's AtLocation counts from here.
        /// </summary>
        public LocationTracker()
        {
            Location        = new LocationInfo();
            MovedFrom       = null;
            MovedTo         = null;
            Duration        = 0;
            BaseDuration    = 0;
            Reported        = DateTime.Now;
        }

        /// <summary>
        /// Copies Duration and puts the location and both summaries into new objects; BaseDuration,
        /// AtLocation and Reported are not copied and hold their type defaults.
        /// </summary>
        public LocationTracker(LocationTracker source)
        {
            Duration                = source.Duration;
            Location                = new LocationInfo(source.Location);
            MovedFrom               = source.MovedFrom != null ? new LocationSummary(source.MovedFrom) : null;
            MovedTo                 = source.MovedTo   != null ? new LocationSummary(source.MovedTo) : null;
        }

        // ICloneable
        public Object Clone()
        {
            return new LocationTracker(this);
        }

        public long Duration        { get; set; }
        /// <summary>
        /// Recomputed by ToXml only in report mode; otherwise it keeps the value set by FromXml or
        /// a caller.
        /// </summary>
        public long AtLocation      { get; set; }
        public LocationInfo Location { get; set; }
        public LocationSummary MovedFrom { get; set; }
        public LocationSummary MovedTo { get; set; }
        /// <summary>
        /// Duration as it was at the last UpdateReport; report output subtracts it.
        /// </summary>
        public long BaseDuration    { get; set; }
        public DateTime Reported    { get; set; }

        /// <summary>
        /// Adds the seconds since the previous call to Duration. Returns true when at least 60
        /// seconds have passed since the last true result, or when the clock went backwards. The
        /// first call measures from construction and, since m_lastLocRecorded starts at
        /// DateTime.MinValue, always returns true.
        /// </summary>
        public bool StoreReport(String locationType)
        {
            bool valid = false;
            DateTime now = DateTime.Now;

            TimeSpan elapsed = now - m_lastCalled;

            // Whole seconds are counted now and the fraction is carried. Example: 2.7 s elapsed
            // with 0.5 carried gives 2 seconds and 1.2 carried; that is over 1.0, so 3 seconds are
            // added and 0.2 is carried on.
            long seconds = (long)elapsed.TotalSeconds;
            m_adjustment += (elapsed.TotalSeconds - seconds);

            if (m_adjustment > 1.0)
            {
                seconds += (long)m_adjustment;
                m_adjustment -= (long)m_adjustment;
            }

            // A clock set backwards adds nothing and drops the carried fraction.
            if (seconds < 0)
            {
                seconds = 0;
                m_adjustment = 0;
            }

            // However long the gap, at most 90 seconds are added per call; a 10-minute gap adds
            // 90.
            if (seconds > 90)
            {
                seconds = 90;
                m_adjustment = 0;
            }

            m_lastCalled = now;

            Duration += seconds;

            elapsed = now - m_lastLocRecorded;
            // A negative elapsed time also counts as due, so a backward clock change cannot hold
            // off recording until the clock catches up.
            if ((elapsed.TotalSeconds >= 60) || (elapsed.TotalSeconds < 0))
            {
                TimeSpan locTime = Helper.TimeDiff(now, Reported);

                Service.Log.Write(LogSeverity.Debug, g_logger, "Record {0} location: duration: {1}, @Location: {2}, adj: {3}",
                    locationType, Duration-BaseDuration,locTime.TotalSeconds, m_adjustment);

                m_lastLocRecorded = now;
                valid = true;
            }

            return valid;
        }

        public void UpdateReport()
        {
            BaseDuration = Duration;
            Reported = DateTime.Now;
        }

        /// <summary>
        /// Writes a tracker element whose Destination child is the location, with Duration and
        /// AtLocation as attributes on it. With report true, Duration is the amount since the last
        /// UpdateReport (500 - 380 = 120), and AtLocation is recomputed from Reported and stored.
        /// With report false, the totals are written.
        /// </summary>
        public XmlNode ToXml(XmlNode parentNode, String elemName, bool report)
        {
            XmlNode  result = XmlHelper.AddElement(elemName, null, parentNode);

            XmlNode destNode = Location.ToXml("Destination", result, report);

            if (report)
                XmlHelper.AddAttributeAsLong("Duration", Duration - BaseDuration, destNode);
            else
                XmlHelper.AddAttributeAsLong("Duration", Duration, destNode);

            if (report)
            {
                TimeSpan elapsed = DateTime.Now - Reported;
                AtLocation = (long)elapsed.TotalSeconds;
            }

            XmlHelper.AddAttributeAsLong("AtLocation", AtLocation, destNode);

            // A summary is left out when it is null or still at the default location ID.
            if ((MovedFrom != null) && (!(Helper.IdEqual(MovedFrom.Id, "A89C2C3A64EF4bb69795A56DA2830BD4"))))
                MovedFrom.ToXml("MovedFrom", result);

            if ((MovedTo != null) && (!(Helper.IdEqual(MovedTo.Id, "A89C2C3A64EF4bb69795A56DA2830BD4"))))
                MovedTo.ToXml("MovedTo", result);

            return result;
        }

        /// <summary>
        /// Reads the children of the tracker element the reader is on. Each child is consumed
        /// through its own subtree reader, so nested elements are never seen by this loop, and
        /// children with other names are skipped.
        /// </summary>
        public void FromXml(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                    continue;

                using (XmlReader xReader = reader.ReadSubtree())
                {
                    xReader.Read();

                    if (xReader.Name == "Destination")
                    {
                        LocationInfo l = new LocationInfo();
                        // Duration and AtLocation are attributes of the Destination element
                        // itself, so they are read before LocationInfo.FromXml moves into its
                        // children.
                        Duration        = XmlHelper.ReadAttributeAsLong(xReader, "Duration", 0);
                        AtLocation      = XmlHelper.ReadAttributeAsLong(xReader, "AtLocation", 0);
                        l.FromXml(xReader);
                        Location        = l;
                        continue;
                    }

                    if (xReader.Name == "MovedFrom")
                    {
                        LocationSummary f = new LocationSummary();
                        f.FromXml(xReader);
                        MovedFrom = f;
                        continue;
                    }

                    if (xReader.Name == "MovedTo")
                    {
                        LocationSummary t = new LocationSummary();
                        t.FromXml(xReader);
                        MovedTo = t;
                    }
                }
            }
        }

        private static LogSource g_logger = new LogSource("Location Tracker", LogCat.Locations, eSensitivity.Normal, LogCat.Error | LogCat.Warning | LogCat.Debug);
        private double m_adjustment = 0;
        private DateTime m_lastLocRecorded = DateTime.MinValue;
        private DateTime m_lastCalled = DateTime.Now;

        /// <summary>
        /// Builds a History document with a Trackers element that holds one ChangeTracking element
        /// per tracker in full, non-report form; an empty list writes no Trackers element. The same
        /// text goes to the encrypted store and then to a plain support file.
        /// </summary>
        public static void RecordLocationHistoryDoc(EncStore store, LogCat cat, List<LocationTracker> trackerList, string fileName)
        {
            XmlDocument doc;
            XmlNode parentNode;

            XmlHelper.CreateDocument("History", out doc, out parentNode);

            if (trackerList.Count > 0)
            {
                XmlNode locChanges = XmlHelper.AddElement("Trackers", null, parentNode);
                foreach (LocationTracker l in trackerList)
                    l.ToXml(locChanges, XML_CHANGE_TRACKING, false);
            }

            string xmlText = XmlHelper.FormatOutput(doc);

            int result = store.WriteEncryptedFile(fileName, xmlText);
            // A non-zero store result is only logged, and the support file is still written.
            if (result != 0)
                Service.Log.Write(LogSeverity.Critical, cat, "Location History, failed write {0} to store, error {1}", fileName, result);

            string filePath = Service.Directories.GetSupportFilePath(fileName);

            // An exception while writing the support file is logged, not rethrown.
            try
            {
                Helper.WriteUTF8File(filePath, xmlText);
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Critical, cat, ex, "Cannot write {0}", fileName);
            }
        }

        /// <summary>
        /// Appends the trackers parsed from the encrypted store entry to trackerList without
        /// clearing it, so the logged count includes entries that were already there. Any exception
        /// is logged and swallowed, and trackers added before it stay in the list.
        /// </summary>
        public static void ReadHistoryFromFile(EncStore store, LogCat cat, String fileName, List<LocationTracker> trackerList)
        {
            String historyXml = String.Empty;

            try
            {
                int result = store.ReadEncryptedFile(fileName, out historyXml);

                if (result != 0)
                    Service.Log.Write(LogSeverity.Critical, cat, "error reading location history file: {0} - 0x{1:x}", fileName, result);
                else
                {
                    bool tfound;
                    using (XmlReader xReader = XmlHelper.FindElement(historyXml, "Trackers", out tfound))
		            {
		                // When no Trackers element is found, nothing is added and the count is
		                // still logged.
		                if (tfound)
		                {
		                    while (xReader.Read())
		                        if (xReader.NodeType == XmlNodeType.Element)
		                            using (XmlReader tReader = xReader.ReadSubtree())
		                            {
		                                tReader.Read();
		                                // Only ChangeTracking children become trackers; other
		                                // elements are skipped when their subtree reader is
		                                // disposed.
		                                if (tReader.Name == XML_CHANGE_TRACKING)
		                                {
		                                    LocationTracker lt = new LocationTracker();
		                                    lt.FromXml(tReader);
		                                    trackerList.Add(lt);
		                                }
		                            }
		                }
		            }

		            Service.Log.Write(LogSeverity.Info, cat, "found location history file: {0} with {1} location changes", fileName, trackerList.Count);
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Info, cat, ex, "Failed to load location history file: {0}", fileName);
            }
        }
    }
}
