/*
 * Backs up the Application, Security, System and DALTALIXEventLog event logs to .evt files in the
 * diagnostics folder. BackupLog opens each log on the local machine, writes the backup and always
 * closes the handle. A failed open or backup is only logged with its Win32 error code, so the
 * remaining logs are still tried. Any exception ends the sequence and is written to EventLog.txt,
 * and the base work runs last in every case.
 */
using System;
using System.Text;
using System.Xml.XPath;

using System.Runtime.InteropServices;

using DALTALIX.Interfaces;
using DALTALIX.Primitives;
using WMI = DALTALIX.Query.WMI;

using DALTALIX.Event;
using DALTALIX.Native.Win32;

namespace DALTALIX.Diagnostics
{
    public class DiagEventLog : DiagProcess, IComponentBase
    {
        static string Ext = ".evt";

        public DiagEventLog(ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
            // Raises the request timeout before any work starts, since four log backups can take a
            // while.
            eventArg.RequestTimeOut = 600; //10 min
        }

        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        public string FileName { get { return "EventLog"; } }

        /// <summary>
        /// A null server name opens the log on the local computer; a zero handle means the open
        /// failed and nothing is written.
        /// </summary>
        private void BackupLog(string logName)
        {
            IntPtr hEventLog = DALTALIX.Native.Win32.advapi.OpenEventLog(/*local*/null, logName);
            if (hEventLog != IntPtr.Zero)
            {
                try
                {
                    // The backup file is named after the log, so the Security log becomes
                    // Security.evt.
                    string fileName = Helper.MakeFilePath(logName + Ext, Service.Directories.DiagPath);
                    if (!DALTALIX.Native.Win32.advapi.BackupEventLog(hEventLog, fileName))
                        Service.Log.Write(Log.LogSeverity.Info, this, "BackupEventLog failed for {0}, 0x{1:x}",
                                logName, Marshal.GetLastWin32Error());
                }
                finally
                {
                    // Closing happens in finally so the handle is released even if the path step
                    // or the backup throws.
                    DALTALIX.Native.Win32.advapi.CloseEventLog(hEventLog);
                }
            }
            else
                Service.Log.Write(Log.LogSeverity.Info, this, "OpenBackupEventLog failed for {0}, 0x{1:x}",
                    logName, Marshal.GetLastWin32Error());
        }

        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            try
            {
                if (!Display)
                {
                    BackupLog("Application");
                    BackupLog("Security");
                    BackupLog("System");
                    BackupLog("DALTALIXEventLog");
                }
            }
            catch (Exception excp)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} failed: {1}", ObjectName, excp.ToString());
                Helper.WriteUTF8File(Helper.MakeFilePath(FileName + ".txt", Service.Directories.DiagPath), sb.ToString());
            }
            finally
            {
                base.work(mgr, obj, threadInfo);
            }
        }
    }
}
