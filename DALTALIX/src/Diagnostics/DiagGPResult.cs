/*
 * Saves a Group Policy result report into the diagnostics folder with gpresult.exe. The command
 * line depends on the OS edition: Vista and earlier get a super-verbose /Z text report, while
 * later systems get an /H HTML report. The constructor raises the request timeout before the work
 * runs. An exception is written to GPResults.txt, and the base work always runs afterwards.
 */
using System;
using System.Text;
using System.Xml.XPath;

using System.IO;

using DALTALIX.Interfaces;
using DALTALIX.Primitives;
using WMI = DALTALIX.Query.WMI;
using DALTALIX.Event;

using System.Security.Principal;
using System.Security.AccessControl;

using System.ServiceProcess;

namespace DALTALIX.Diagnostics
{
    public class DiagGPResult : DiagProcess, IComponentBase
    {
        public DiagGPResult(ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
            // A verbose policy report can take a long time, so the request is given 900 seconds.
            eventArg.RequestTimeOut = 900; // 15 min
        }

        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        public string FileName { get { return "GPResults"; } }

        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            string gpResultsPath = Path.Combine(
                Environment.GetFolderPath(System.Environment.SpecialFolder.System),  "gpresult.exe");
            try
            {
                if (!Display)
                {
                    if (DALTALIX.Primitives.OS.Edition <= DALTALIX.Primitives.OSType.Vista)
                    {
                        // XP does not understand this command with .html or .htm
                        string fileNameSvc = Service.Directories.GetDiagFilePath("gpresultService.txt");
                        // This branch names the output file with a full diagnostics path and
                        // allows Int32.MaxValue as the timeout.
                        Helper.ExecuteCommand(LCat, gpResultsPath, "/Z", fileNameSvc,
                            Service.Directories.DiagPath, Int32.MaxValue, true);
                    }
                    else // Windows 7
                    {
                        // /H writes an HTML report; the name given is relative, with the
                        // diagnostics folder passed beside it.
                        Helper.ExecuteCommand(LCat, gpResultsPath, "/H gpresultService.html",
                            Service.Directories.DiagPath, true);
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
