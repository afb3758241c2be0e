/*
 * Encrypts the Windows crash dump MEMORY.DMP and moves the encrypted copy to the user's desktop,
 * leaving marker files in the diagnostics folder to record the outcome. The dump is encrypted into
 * a temp file, moved to the desktop given to the constructor (or to the temp folder if none was
 * given), and then an empty file named after the package is created. If no dump exists, an empty
 * NoMemoryDMP file is created instead. Any exception is written to MemoryDump.txt, and the base
 * work always runs at the end.
 */
using System;
using System.Text;
using System.Xml.XPath;

using System.IO;

using DALTALIX.Interfaces;
using DALTALIX.Primitives;
using WMI = DALTALIX.Query.WMI;

using DALTALIX.Event;

namespace DALTALIX.Diagnostics
{
    public class DiagMemDump : DiagProcess, IComponentBase
    {
        /// <summary>
        /// The target folder for the encrypted dump; an empty value sends it to the temp folder.
        /// </summary>
        private string m_userDesktop = String.Empty;
        private const string MemDumpFile = "MEMORY.DMP";
        /// <summary>
        /// Appended after the .DMP suffix, so a package named P produces P.DMP.enc.
        /// </summary>
        private const string PACK_EXTENSION = ".enc";

        public DiagMemDump(string userDesktop, ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
            m_userDesktop = userDesktop;
            // Encrypting a large dump can be slow, so the request is given 600 seconds.
            eventArg.RequestTimeOut = 600; // 10 min
        }

        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        public string FileName { get { return "MemoryDump"; } }

        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            try
            {
                if (!Display)
                {
                    string memoryDumpFile = Service.Directories.GetWindowsFilePath(MemDumpFile);
                    if (System.IO.File.Exists(memoryDumpFile))
                    {
                        // build an encrypted file and move it to the user's desktop.
                        string packageName = this.PackageName + ".DMP";
                        string encryptedFile = Service.Directories.GetTempFilePath(packageName + PACK_EXTENSION);
                        int error = Secure.File.Encrypt(null /*platform*/, true /*auto encrypt*/, memoryDumpFile, encryptedFile);
                        // A nonzero result skips the move and the marker file, so the diagnostics
                        // folder then holds no sign of the dump.
                        if (error != 0)
                            Service.Log.Write(Log.LogSeverity.Fatal, this, "Diagnostics: File encrypting memdump: {0} -> {1}, error: {2}", memoryDumpFile, encryptedFile, error);
                        else
                        {
                            if (System.IO.File.Exists(encryptedFile))
                            {
                                string userDesktop = this.m_userDesktop;
                                if (String.IsNullOrEmpty(userDesktop))
                                {   // default location is temp
                                    Service.Log.Write(Log.LogSeverity.Fatal, this, "Diagnostics: No user environement or desktop path, cannot copy memory dump to desktop.");
                                    // With an empty name, the temp path call returns the temp
                                    // folder, so the encrypted file ends up there.
                                    userDesktop = Service.Directories.GetTempFilePath(String.Empty);
                                }

                                string fileNameDMP = Path.Combine(userDesktop, packageName + PACK_EXTENSION);
                                // File.Move throws if the destination already exists; that
                                // exception goes to the general catch below.
                                System.IO.File.Move(encryptedFile, fileNameDMP);
                            }

                            // The marker is created even when the encrypted file was not found.
                            // Disposing closes the handle that File.Create returns, so the empty
                            // file is not left open.
                            System.IO.File.Create(Service.Directories.GetDiagFilePath(packageName)).Dispose();
                        }
                    }
                    else
                    {
                        Service.Log.Write(Log.LogSeverity.Fatal, this, "Diagnostics: No memory dump available.");
                        System.IO.File.Create(Service.Directories.GetDiagFilePath("NoMemoryDMP")).Dispose();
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
