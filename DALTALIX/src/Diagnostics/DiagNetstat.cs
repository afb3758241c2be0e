/*
 * Collects network diagnostics into text files in the diagnostics folder using netsh.exe and
 * netstat.exe from the system folder. On Vista and earlier, a netsh diag test runs first and is
 * followed by netstat -a and -b. On later systems, netstat -a and -b run first and are followed by
 * a netsh wlan report. Each command gets a 60000 ms timeout. An exception skips the remaining
 * commands and is written to Network.txt, and the base work always runs.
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
    public class DiagNetStat : DiagProcess, IComponentBase
    {
        public DiagNetStat(ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
        }

        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        public string FileName { get { return "Network"; } }

        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            // These paths are built outside the try, so their exceptions bypass the Network.txt
            // error file.
            String systemFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.System);
            string netSh = Path.Combine(systemFolder, "netsh.exe");
            string netStat = Path.Combine(systemFolder, "netstat.exe");

            try
            {
                if (!Display)
                {
                    // The older branch runs netsh diag show test, and later systems get wlan show
                    // all instead.
                    if (OS.Edition <= OSType.Vista) // xp
                    {
                        Helper.ExecuteCommand(LCat, netSh, "diag show test", "NetworkEnv.txt",
                            Service.Directories.DiagPath, /*60 secs*/60000, true);
                        // -a lists all connections and listening ports; -b below adds the
                        // executable behind each connection.
                        Helper.ExecuteCommand(LCat, netStat, "-a", "NetstatA.txt",
                            Service.Directories.DiagPath, /*60 secs*/60000, true);
                        Helper.ExecuteCommand(LCat, netStat, "-b", "NetstatB.txt",
                            Service.Directories.DiagPath, /*60 secs*/60000, true);
                    }
                    else // Windows 7+ syntax
                    {
                        Helper.ExecuteCommand(LCat, netStat, "-a", "NetstatA.txt",
                            Service.Directories.DiagPath, /*60 secs*/60000, true);
                        Helper.ExecuteCommand(LCat, netStat, "-b", "NetstatB.txt",
                            Service.Directories.DiagPath, /*60 secs*/60000, true);

                        // The wireless report runs last, so an exception in the netstat calls
                        // skips it.
                        Helper.ExecuteCommand(LCat, netSh, "wlan show all", "WiFiEnv.txt",
                            Service.Directories.DiagPath, /*60 secs*/60000, false);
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
