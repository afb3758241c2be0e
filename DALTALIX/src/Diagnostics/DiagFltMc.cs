/*
 * Runs fltmc.exe from the system folder three times, for filters, instances and volumes, and saves
 * each output to its own text file in the diagnostics folder. Each run gets a 60000 ms timeout. An
 * exception skips the remaining runs, is written to FltMc.txt, and the base work still runs from
 * the finally block.
 */
using System;
using System.Text;
using System.Xml.XPath;

using System.IO;

using DALTALIX.Interfaces;
using DALTALIX.Primitives;
using DALTALIX.Utils;
using DALTALIX.Native.Win32;

using DALTALIX.Event;

namespace DALTALIX.Diagnostics
{
    public class DiagFltMc : DiagProcess, IComponentBase
    {
        public DiagFltMc(ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
        }

        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        public string FileName { get { return "FltMc"; } }

        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            // The path is built outside the try, so an exception here is not written to FltMc.txt.
            string fltMC = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.System), "fltmc.exe");
            try
            {
                if (!Display)
                {
                    // The order matters only in that an exception from one run skips the runs
                    // after it.
                    Helper.ExecuteCommand(LCat, fltMC, "filters", "FltMcFilters.txt", Service.Directories.DiagPath, /*60 secs*/60000, true);
                    Helper.ExecuteCommand(LCat, fltMC, "instances", "FltMCInstances.txt", Service.Directories.DiagPath, /*60 secs*/60000, true);
                    Helper.ExecuteCommand(LCat, fltMC, "volumes", "FltMCVolumes.txt", Service.Directories.DiagPath, /*60 secs*/60000, false);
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
