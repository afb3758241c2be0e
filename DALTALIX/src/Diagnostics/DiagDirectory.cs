/*
 * Writes recursive directory listings of the executable folder, the system Drivers folder and the
 * application data folder into the diagnostics folder. work runs the three listings in a fixed
 * order through DirectoryList, which runs cmd.exe with dir and redirects the output to a text
 * file. A failed command is recorded in its own error file and the next listing still runs. The
 * base work always runs last, from the finally block.
 */
using System;
using System.Text;
using System.Xml.XPath;

using System.IO;

using DALTALIX.Primitives;
using DALTALIX.DriverIO.OAS;
using api = DALTALIX.Native.Win32.api;
using oasapi = DALTALIX.Native.Win32.oas;
using DALTALIX.Interfaces;

using DALTALIX.Event;

using DALTALIX.Op.Firewall;

using System.Security.Permissions;

namespace DALTALIX.Diagnostics
{
    public class DiagDirectory : DiagProcess, IComponentBase
    {
        DiagSettings        m_settings;

        public DiagDirectory(DiagSettings settings, ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
            m_settings = settings;
        }

        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        public string FileName { get { return "Directory Listings"; } }

        /// <summary>
        /// Failures inside the try are caught here, so a caller only sees exceptions from the
        /// logging or path steps above it.
        /// </summary>
        private void DirectoryList(string dirName, string fileName)
        {
            Service.Log.Write(Log.LogSeverity.Info, this, "DiagDirectory, exporting: {0}", dirName);
            string outFile = Path.Combine(Service.Directories.DiagPath, fileName);
            string cmdCode = Path.Combine(
              Environment.GetFolderPath(System.Environment.SpecialFolder.System), "cmd.exe");
            try
            {
                // The old listing is removed before the command runs, because the redirect below
                // writes the new listing.
                RemoveFile(fileName);
                // /C makes cmd run one command and exit, /s recurses into subdirectories, and the
                // quotes keep paths with spaces intact.
                Helper.ExecuteCommand(LCat, cmdCode, "/C dir \"" + dirName + "\" /s > \"" + outFile + "\"", Service.Directories.DiagPath, true);
            }
            catch (Exception excp)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} failed: {1}", ObjectName, excp.ToString());
                // The error file name is fileName with .txt appended, so a failure for
                // Listing_exe.txt is written to Listing_exe.txt.txt.
                Helper.WriteUTF8File(Helper.MakeFilePath(fileName + ".txt", Service.Directories.DiagPath), sb.ToString());
            }
        }

        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            try
            {
                // Listings are produced only when Display is false; otherwise only the base work
                // runs.
                if (!Display)
                {
                    DirectoryList(Service.Directories.ExecPath, "Listing_exe.txt");
                    DirectoryList(Path.Combine(Service.Directories.SystemPath, "Drivers"), "Listing_Drivers.txt");
                    DirectoryList(Service.Directories.AppDataPath, "Listing_AppData.txt");
                }
            }
            catch (Exception excp)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} failed: general catch, {1}",
                    ObjectName, excp.ToString());
                Helper.WriteUTF8File(Helper.MakeFilePath(FileName + ".txt", Service.Directories.DiagPath), sb.ToString());
            }
            finally
            {
                base.work(mgr, obj, threadInfo);
            }
        }
    }
}
