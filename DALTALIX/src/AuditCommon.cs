/*
 * Applies audit reporting changes to the service's list of report policies. Each handler reads the
 * current list from Service.RptSetting, updates it in place through
 * Reporting.ReportPolicy.SetReport, and writes it back with SetAuditSettings only when something
 * changed. The single-event handler touches one named entry. The array handler applies every
 * entry, then switches off each enabled, named policy whose audit name is absent from the array,
 * so the array acts as the complete set of wanted reports.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Log;

namespace DALTALIX
{
    /// <summary>
    /// AuditCommon: Common place to hold Audit setting change notification
    /// </summary>
    public static class AuditCommon
    {
        /// <summary>
        /// Log source shared by both handlers; every message written in this class goes through it,
        /// at info or verbose severity.
        /// </summary>
        private static LogSource g_logger = new LogSource("Audit Change Handler", LogCat.Service, eSensitivity.Secret, LogCat.None);
        /// <summary>
        /// AuditEventChangeHanlder: Handle change reported
        /// </summary>
        public static void AuditEventChangeHandler(Boolean start, String name, Boolean enabled, Int32 sample, Int32 gather)
        {
            List<Reporting.ReportPolicy> settings = Service.RptSetting.GetSettings();

            // SetReport's boolean result decides whether the list is written back; the false flag
            // and the trailing 0, 0 are passed the same way in both handlers.
            Boolean changed = Reporting.ReportPolicy.SetReport(settings, false, name, enabled, sample, gather, 0, 0);

            if (changed)
            {
                Service.Log.Write(LogSeverity.info, g_logger, "Single Reporting change:: {0}, enabled: {1}, sample: {2}, gather: {3}", name, enabled, sample, gather);
                // The updated list is written back only on a change, so an unchanged list is never
                // pushed to the settings store.
                Service.RptSetting.SetAuditSettings(settings);
            }
            else
            {
                Service.Log.Write(LogSeverity.info, g_logger, "Single Reporting no change: {0}, enabled: {1}, sample: {2}, gather: {3}", name, enabled, sample, gather);
            }
        }

        /// <summary>
        /// AuditEventChangeHander: Handle change, this is for reporting config
        /// 
        /// Even though the auditName can have many categroy associated with it. The reporting setting only cares
        /// about the first category. 
        /// 
        /// </summary>
        /// <param name="events"></param>
        public static void AuditEventChangeHandler(AuditEventConfig[] events)
        {
            // Counts both the entries SetReport updated and the policies switched off below; any
            // count above zero triggers a single save at the end.
            Int32 changes = 0;
            List<Reporting.ReportPolicy> settings = Service.RptSetting.GetSettings();
            
            // Names taken from the incoming array, used below to find policies the array did not
            // mention.
            List<String> auditnamelist = new List<String>();

            Service.Log.Write(LogSeverity.verbose, g_logger, "Received changes to reporting: events: {0}", events.Length);

            if (events.Length > 0)
            {

                foreach (AuditEventConfig item in events)
                {
                    auditnamelist.Add(item.Name);

                    Boolean changed = Reporting.ReportPolicy.SetReport(settings, false, item.Name, item.Enabled, item.SampleFrequency, item.GatherTime, 0, 0);

                    if (changed)
                    {
                        Service.Log.Write(LogSeverity.verbose, g_logger, "Reporting changed: {0}, enabled: {1}, sample: {2}, gather: {3}", item.Name, item.Enabled, item.SampleFrequency, item.GatherTime);
                        changes++;
                    }
                    else
                        Service.Log.Write(LogSeverity.verbose, g_logger, "Reporting no change: {0}, enabled: {1}, sample: {2}, gather: {3}", item.Name, item.Enabled, item.SampleFrequency, item.GatherTime);
                }
            }

            // now turn off the ones not listed

            foreach (Reporting.ReportPolicy rp in settings)
            {
                if (rp.Enabled)
                {
                    // Example: events lists only "A" and settings hold enabled policies "A" and
                    // "B"; "B" is not in the list, so its Policy is set to false and changes rises
                    // by one. An empty array therefore switches off every enabled policy with a
                    // non-empty AuditName, while policies without an AuditName are never switched
                    // off here.
                    if ((!String.IsNullOrEmpty(rp.AuditName)) && (!(StringListHelper.InList(auditnamelist, rp.AuditName))))
                    {
                        changes++;
                        rp.Policy = false;

                        // The category is looked up in the tag list only to make the log message
                        // readable.
                        Service.Log.Write(LogSeverity.verbose, g_logger, "Reporting no longer enabled: {0}, category: {1}", rp.AuditName, TagList.Find(DALTALIX.Event.ReportEvents.ReportCatXmlTagList, (int)rp.Category));
                    }

                }
            }

            if (changes > 0)
            {
                Service.Log.Write(LogSeverity.verbose, g_logger, "Applying changes to reporting: total changes: {0}", changes);
                // All updates and switch-offs are saved together in one call.
                Service.RptSetting.SetAuditSettings(settings);
            }
            else
            {
                Service.Log.Write(LogSeverity.verbose, g_logger, "No changes to reporting");
            }

        }
    }

    /// <summary>
    /// Plain data holder for one audit event's settings; the array handler passes Name, Enabled,
    /// SampleFrequency and GatherTime into SetReport as name, enabled, sample and gather.
    /// </summary>
    public class AuditEventConfig
    {
        public Boolean Enabled;
        public Int32 GatherTime;
        public Boolean LocalLoggingRequired;
        public String Name;
        public Int32 SampleFrequency;
    }

}
