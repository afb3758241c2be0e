/*
 * Saves a System Information report as systemInfo.nfo in the diagnostics folder. The program path
 * comes from the registry; if it is missing, a warning is logged and nothing runs. The constructor
 * allows 1800 seconds for the request, and any exception is written to MSInfo.txt before the base
 * work runs.
 */
using System;
using System.Text;
using System.Xml.XPath;

using System.IO;

using DALTALIX.Interfaces;
using DALTALIX.Primitives;
using DALTALIX.Utils;
using DALTALIX.Event;

namespace DALTALIX.Diagnostics
{
    public class DiagMSInfo : DiagProcess, IComponentBase
    {
        public DiagMSInfo(ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
            eventArg.RequestTimeOut = 1800; // 30 min
        }

        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        public string FileName { get { return "MSInfo"; } }

        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            try
            {
                if (!Display)
                {
                    // The null default makes a missing key or value show up as an empty result,
                    // which the check below treats as not installed.
                    string msInfo = RegHelper.GetRegistryString(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Shared Tools\MSInfo",
                        "Path", null);
                    if (String.IsNullOrEmpty(msInfo))
                    {
                        Service.Log.Write(Log.LogSeverity.Warning, this, "Diagnostics: MSInfo not found in registry.");
                    }
                    else
                    {
                        // /nfo tells System Information to save its report to the named .nfo file
                        // instead of opening its window.
                        Helper.ExecuteCommand(LCat, msInfo, "/nfo systemInfo.nfo", Service.Directories.DiagPath, true);
                    }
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
