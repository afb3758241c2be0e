using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;                   // Dictionary, List<string>
using System.Runtime.CompilerServices;              // extension
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;


using Microsoft.Win32;

namespace DALTALIX
{
    /// <summary>
    /// Implementation of standard file system access
    /// </summary>
    public sealed class Directories : IDirectories
    {
        static public string TransferDir = Path.Combine(ReportDir, "Transfer");
        static public string ArchiveTransferDir = Path.Combine(ArchiveDir, "Transfer");
        static public string AuditDir = Path.Combine(ReportDir, "Audit");
        static public string ArchiveAuditDir = Path.Combine(ArchiveDir, "Audit");

        /// <summary>
        /// Constructor of Directories singleton
        /// </summary>
        private Directories()
        {
        }

        #region Directories
        public string FolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
        /// <summary>
        /// Make a file path for creation: Optionally create the file directory
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="directory">path to file</param>
        /// <param name="bCreateDirectory">create the directory if true</param>
        /// <returns>full file path</returns>
        public string MakeFilePath(string fileName, string directory, bool bCreateDirectory)
        {
            if (bCreateDirectory)
            {
                Helper.MakeDirectory(directory);
            }
            // construct and return path to file
            return Path.Combine(directory, fileName);
        }

        // The directories and path to files are created and loaded at instance creation

        #region Store
        /// <summary>
        /// Folder for the store
        /// </summary>
        public const string StoreDir = "Store";
        /// <summary>
        /// File system path to credential store
        /// </summary>
        private string m_storePath;     // full storePath (path + dir name)
        /// <summary>
        /// Read-only property giving path to working store
        /// </summary>
        public string StorePath
        {
            get
            {
                return m_storePath;
            }
        }
        /// <summary>
        /// Returns path to a file in the store
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="createDir">if true, will create the directory path if it does not exist</param>
        /// <returns></returns>
        public string GetStoreFilePath(string fileName, bool createDir)
        {
            return MakeFilePath(fileName, StorePath, createDir);
        }
        #endregion

        #region AppData
        private string m_appDataPath;       // common application data folder (ProgramData)
        private string m_companyDataPath;   // company folder under common application data
        private string m_daltalixAppDataPath;    // DALTALIX application data (under ProgramData\Novell normally)
        /// <summary>
        /// Read-only property showing path to DALTALIX data folder
        /// </summary>
        public string AppDataPath
        {
            get
            {
                return m_daltalixAppDataPath;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX data folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetAppDataFilePath(string fileName)
        {
            return MakeFilePath(fileName, AppDataPath, true);
        }
        #endregion

        #region Temporary
        /// <summary>
        /// Folder for temporary files
        /// </summary>
        public const string TempDir = "TempFiles";
        private string m_tempPath;  // full tempPath: path to TempFiles, e.g. %DALTALIX_AppData%/TempFiles
        /// <summary>
        /// Read-only property giving path to DALTALIX Temp folder
        /// </summary>
        public string TempPath
        {
            get
            {
                return m_tempPath;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX Temp folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetTempFilePath(string fileName)
        {
            return MakeFilePath(fileName, TempPath, true);
        }
        #endregion

        #region Reports
        /// <summary>
        /// Folder for reports
        /// </summary>
        public const string ReportDir = "Reports";

        private string m_reportPath;    // full report path: path + dir name

        /// <summary>
        /// Path in %DALTALIX_AppData% for Reports
        /// </summary>
        public string ReportPath
        {
            get
            {
                return m_reportPath;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX Reports folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetReportFilePath(string fileName)
        {
            return MakeFilePath(fileName, ReportPath, true);
        }
        #endregion

        #region Transfer
        private string m_transferPath;    // full transfer path: path + dir name

        /// <summary>
        /// Path in %DALTALIX_AppData% for Transfer
        /// </summary>
        public string TransferPath
        {
            get
            {
                return m_transferPath;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX Transfer folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetTransferFilePath(string fileName)
        {
            return MakeFilePath(fileName, TransferPath, true);
        }
        #endregion

        #region Audit
        private string m_auditPath;    // full audit path: path + dir name

        /// <summary>
        /// Path in %DALTALIX_AppData% for Audit
        /// </summary>
        public string AuditPath
        {
            get
            {
                return m_auditPath;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX Audit folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetAuditFilePath(string fileName)
        {
            return MakeFilePath(fileName, AuditPath, true);
        }
        #endregion

        #region Archive
        /// <summary>
        /// Folder for archive
        /// </summary>
        public const string ArchiveDir = "Archive";

        private string m_archivePath;    // full archive path: path + dir name

        /// <summary>
        /// Path in %DALTALIX_AppData% for Archive
        /// </summary>
        public string ArchivePath
        {
            get
            {
                return m_archivePath;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX Archive folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetArchiveFilePath(string fileName)
        {
            return MakeFilePath(fileName, ArchivePath, true);
        }
        #endregion

        #region Archive Transfer
        private string m_archiveTransferPath;    // full archive transfer path: path + dir name

        /// <summary>
        /// Path in %DALTALIX_AppData% for Archive Transfer
        /// </summary>
        public string ArchiveTransferPath
        {
            get
            {
                return m_archiveTransferPath;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX Archive Transfer folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetArchiveTransferFilePath(string fileName)
        {
            return MakeFilePath(fileName, ArchiveTransferPath, true);
        }
        #endregion

        #region Archive Audit
        private string m_archiveAuditPath;    // full archive audit path: path + dir name

        /// <summary>
        /// Path in %DALTALIX_AppData% for Archive Audit
        /// </summary>
        public string ArchiveAuditPath
        {
            get
            {
                return m_archiveAuditPath;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX Archive Audit folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetArchiveAuditFilePath(string fileName)
        {
            return MakeFilePath(fileName, ArchiveAuditPath, true);
        }
        #endregion

        #region Log
        /// <summary>
        /// Folder for log files
        /// </summary>
        public const string LogDir = "Logs";

        private string m_logPath;       // full log path: path to Logs
        /// <summary>
        /// Path in %DALTALIX_AppData% for Logfiles
        /// </summary>
        public string LogPath
        {
            get
            {
                return m_logPath;
            }
            set
            {
                m_logPath = value;
            }
        }
        /// <summary>
        /// Returned a path to file inside DALTALIX Logs folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetLogFilePath(string fileName)
        {
            return MakeFilePath(fileName, LogPath, true);
        }
        #endregion

        #region Diag
        /// <summary>
        /// Folder for diagnostic files
        /// </summary>
        public const string DiagDir = "Diag";

        private string m_diagPath;      // full diag path: path to Diag
        /// <summary>
        /// Path in %DALTALIX_AppData% for Diag
        /// </summary>
        public string DiagPath
        {
            get
            {
                return m_diagPath;
            }
        }
        /// <summary>
        /// Returned a path to Diag folder in DALTALIX AppData folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetDiagFilePath(string fileName)
        {
            return MakeFilePath(fileName, DiagPath, true);
        }
        #endregion

        #region Test
        /// <summary>
        /// Folder for Test files
        /// </summary>
        public const string TestDir = "Test";

        private string m_testPath;      // full Test path: path to Test
        /// <summary>
        /// Path in %DALTALIX_AppData% for Test
        /// </summary>
        public string TestPath
        {
            get
            {
                return m_testPath;
            }
        }
        /// <summary>
        /// Returned a path to Test folder in DALTALIX AppData folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetTestFilePath(string fileName)
        {
            return MakeFilePath(fileName, TestPath, true);
        }

        private string m_testReportPath;      // full Test Report path: path to Test Report
        /// <summary>
        /// Path in %DALTALIX_AppData% for Test Report
        /// </summary>
        public string TestReportPath
        {
            get
            {
                return m_testReportPath;
            }
        }
        /// <summary>
        /// Returned a path to Test Report folder in DALTALIX AppData folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetTestReportFilePath(string fileName)
        {
            return MakeFilePath(fileName, TestReportPath, true);
        }

        #endregion

        #region Support
        /// <summary>
        /// Folder for Support files
        /// </summary>
        public const string SupportDir = "Support";

        private string m_supportPath;      // full Support path: path to Support
        /// <summary>
        /// Path in %DALTALIX_AppData% for Support
        /// </summary>
        public string SupportPath
        {
            get
            {
                return m_supportPath;
            }
        }
        /// <summary>
        /// Returned a path to Support folder in DALTALIX AppData folder
        /// </summary>
        /// <param name="fileName">file name (no path)</param>
        /// <returns>path to file</returns>
        public string GetSupportFilePath(string fileName)
        {
            return MakeFilePath(fileName, SupportPath, true);
        }
        #endregion

        #region Windows
        private string m_systemPath;    // e.g. c:\Windows\system32
        /// <summary>
        /// Property showing path to Windows directory, e.g. c:\Windows
        /// </summary>
        public string WindowsPath
        {
            get
            {
                return m_windowsPath;
            }
        }
        /// <summary>
        /// Return path to file contained in Windows directory
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <returns>path to file, e.g. c:\Windows\&lt;fileName&gt;</returns>
        public string GetWindowsFilePath(string fileName)
        {
            return MakeFilePath(fileName, WindowsPath, false);
        }

        private string m_windowsPath;       // e.g. c:\Windows
        /// <summary>
        /// Property showing path to windows system directory, e.g. c:\Windows\system32
        /// </summary>
        public string SystemPath
        {
            get
            {
                return m_systemPath;
            }
        }
        /// <summary>
        /// Return path to file contained in OS system directory
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <returns>path to file, e.g. c:\Windows\system32\&lt;fileName&gt;</returns>
        public string GetSystemFilePath(string fileName)
        {
            return MakeFilePath(fileName, SystemPath, false);
        }
        #endregion

        #region Executable
        // application paths
        private string m_execPath;      // directory of the running executable
        /// <summary>
        /// Proprty showing path to EXE directory
        /// </summary>
        public string ExecPath
        {
            get
            {
                return m_execPath;
            }
        }
        /// <summary>
        /// Return path to file contained in EXE directory
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <returns>path to file in the EXE directory</returns>
        public string GetExecFilePath(string fileName)
        {
            return MakeFilePath(fileName, ExecPath, false);
        }

        #region Resources
        /// <summary>
        /// Resource folder path, found in execPath
        /// </summary>
        public const string ResourceDir = "res";       // folder: where resource files exist

        private string m_resourcePath;  // full resourcePath: path to Reosurces
        /// <summary>
        /// Proprty showing path to resource directory, the res folder in the EXE directory
        /// </summary>
        public string ResourcePath
        {
            get
            {
                return m_resourcePath;
            }
        }
        /// <summary>
        /// Return path to file contained in resource directory
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <returns>path to file in the resource directory</returns>
        public string GetResourceFilePath(string fileName)
        {
            return MakeFilePath(fileName, ResourcePath, false);
        }
        #endregion
        #endregion

        #region XSD
        /// <summary>
        /// XSD folders, found in execPath
        /// </summary>
        public const string XSDDir = "xsd";                // folder: where schema files exist
        public const string EffectiveXSDDir = "effective"; // folder: where effective schema files exist
        public const string PolicyXSDDir = "policy";       // folder: where policy schema files exist
        public const string ReportingXSDDir = "reporting"; // folder: where report schema files exist

        /// <summary>
        /// The directory under XSDPath where effective polcy validation schemas are located.
        /// Created when assembly is loaded.
        /// </summary>
        private string m_xsdPath;      // where xsds exist, the xsd folder in the EXE directory
        public string EffectiveXSDPath
        {
            get
            {
                return MakeFilePath(EffectiveXSDDir, m_xsdPath, false);
            }
        }
        /// <summary>
        /// The directory under XSDPath where policy validation schemas are located.
        /// Created when assembly is loaded.
        /// </summary>
        public string PolicyXSDPath
        {
            get
            {
                return MakeFilePath(PolicyXSDDir, m_xsdPath, false);
            }
        }
        /// <summary>
        /// The directory under XSDPath where report validation schemas are located.
        /// Created when assembly is loaded.
        /// </summary>
        public string ReportXSDPath
        {
            get
            {
                return MakeFilePath(ReportingXSDDir, m_xsdPath, false);
            }
        }
        #endregion

        #region Load and Unload versions of Directories
        /// <summary>
        /// Load paths to files defined in this singleton
        /// </summary>
        /// <remarks>Use this method to load paths and files when no need for registry or other MS stuff</remarks>
        /// <returns>true</returns>
        private bool LoadFilePaths()
        {
            Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, "Directories: LoadFilePaths - Begin");

            // Get system directory locations
            m_systemPath = Environment.SystemDirectory;
            m_windowsPath = string.IsNullOrEmpty(m_systemPath) ? string.Empty : Path.GetDirectoryName(m_systemPath);

            // Get application paths
            string fullExecName = ExecutableFile();
            m_execPath = Path.GetDirectoryName(fullExecName);

            // Load the current directory with the path whenever we start so that 
            // relative file paths will be relative to where the executable resides
            // (and the dlls can be found regardless of whether we are a service or not)
            Directory.SetCurrentDirectory(m_execPath);

            // Path to Diag folder
            m_diagPath = MakeFilePath(DiagDir, AppDataPath, true);

            // Pre-create Store directory before Archive and Temp as it's used in Encrypted Streams
            Helper.MakeDirectory(m_storePath);

            // temp folder setup
            try
            {
                m_tempPath = MakeFilePath(TempDir, AppDataPath, false);
                if (Service.ProcessType == ProcessTypeID.Service)
                {
                    // delete Temp Path and Temp Files before service starts
                    // empty temp folder and re-create it
                    if (Directory.Exists(m_tempPath))
                    {
                        Directory.Delete(m_tempPath, true);
                    }
                    Helper.MakeDirectory(m_tempPath);
                    Helper.AddFileSecurity(m_tempPath, SID.GetName("S-1-1-0"), FileSystemRights.Modify, AccessControlType.Allow);
                }
            }
            catch (Exception exc)
            {
                Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, exc, "Directories: LoadFilePaths");
            }

            // Path to Reports folder
            m_reportPath = MakeFilePath(ReportDir, AppDataPath, true);
            Helper.MakeDirectory(m_reportPath);

            // Path to Archive folder
            m_archivePath = MakeFilePath(ArchiveDir, AppDataPath, true);
            Helper.MakeDirectory(m_archivePath);

            // Path to Transfer folder
            m_transferPath = MakeFilePath(TransferDir, AppDataPath, true);
            Helper.MakeDirectory(m_transferPath);

            // Path to Archive Transfer folder
            m_archiveTransferPath = MakeFilePath(ArchiveTransferDir, AppDataPath, true);
            Helper.MakeDirectory(m_archiveTransferPath);

            // Path to Audit folder
            m_auditPath = MakeFilePath(AuditDir, AppDataPath, true);
            Helper.MakeDirectory(m_auditPath);

            // Path to Archive Audit folder
            m_archiveAuditPath = MakeFilePath(ArchiveAuditDir, AppDataPath, true);
            Helper.MakeDirectory(m_archiveAuditPath);

            // Path to Test folder
            m_testPath = MakeFilePath(TestDir, AppDataPath, true);

            // Path to Test Report folder
            m_testReportPath = MakeFilePath(ReportDir, m_testPath, false);

            // Path to Support folder
            m_supportPath = MakeFilePath(SupportDir, AppDataPath, true);
            Helper.MakeDirectory(m_supportPath);

            // Path to Logs folder
            m_logPath = MakeFilePath(LogDir, AppDataPath, true);
            Helper.MakeDirectory(m_logPath);

            // resource locations
            m_resourcePath = GetExecFilePath(ResourceDir);

            // XSD folder for XML schemas
            m_xsdPath = GetExecFilePath(XSDDir);

            Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, "Directories: LoadFilePaths - End");
            return true;
        }

        /// <summary>
        /// The running executable. Under Mono the process module is mono itself (and there is no
        /// system directory), so there the executable is the entry assembly.
        /// </summary>
        private static string ExecutableFile()
        {
            System.Reflection.Assembly entry = System.Reflection.Assembly.GetEntryAssembly();
            if (Type.GetType("Mono.Runtime") != null && entry != null)
            {
                return entry.Location;
            }
            using (Process thisProcess = Process.GetCurrentProcess())
            {
                return thisProcess.MainModule.FileName;
            }
        }

        /// <summary>
        /// Remove unwanted files
        /// </summary>
        private void RemoveTempFiles()
        {
            try
            {
                // empty temp folder and delete it
                if (TempPath != null && Directory.Exists(TempPath))
                {
                    Directory.Delete(TempPath, true);
                }
            }
            catch (Exception exc)
            {
                Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.FDE, exc, "Remove Temp Files");
            }
        }

        /// <summary>
        /// Unload file paths
        /// </summary>
        private void UnloadFilePaths()
        {
        }

        /// <summary>
        /// Load method for initial, pre-registry, stage
        /// </summary>
        /// <remarks>Does not use the registry</remarks>
        public void LoadBase()   // prior to registry operations
        {
            Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, "Directories: LoadBase - Begin");

            // Get system directory locations
            m_systemPath = Environment.SystemDirectory;
            m_windowsPath = string.IsNullOrEmpty(m_systemPath) ? string.Empty : Path.GetDirectoryName(m_systemPath);

            // Get application paths
            string fullExecName = ExecutableFile();
            m_execPath = Path.GetDirectoryName(fullExecName);

            // Load the current directory with the path whenever we start so that 
            // relative file paths will be relative to where the executable resides
            // (and the dlls can be found regardless of whether we are a service or not)
            Directory.SetCurrentDirectory(m_execPath);

            // Get ProgramData folder
            m_appDataPath = FolderPath(Environment.SpecialFolder.CommonApplicationData);
            m_companyDataPath = Path.Combine(m_appDataPath, "Novell");

            Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, "Directories: LoadBase - End");
        }

        /// <summary>
        /// Read-only instance property opening the DALTALIX registry key
        /// </summary>
        public RegistryKey BaseRegKey
        {
            get
            {
                return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Novell-DALTALIX");
            }
        }

        public string RegKeyPath
        {
            get
            {
                return @"HKEY_LOCAL_MACHINE\SOFTWARE\Novell-DALTALIX";
            }
        }
        /// <summary>
        /// Load method relying on registry settings and dependent paths
        /// </summary>
        public bool LoadRegistryKeys()
        {
            Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, "Directories: LoadRegistryKeys - Begin");

            if (Service.ProcessType == ProcessTypeID.Service)
            {
                // add the regsitry nodes
                using (RegistryKey daltalixNode = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Novell-DALTALIX"))
                {
                    using (RegistryKey pmNode = daltalixNode.CreateSubKey("Parameters"))
                    {
                        m_daltalixAppDataPath = RegHelper.GetRegistryString(pmNode.Name, "AppData", string.Empty);
                        m_storePath = RegHelper.GetRegistryString(pmNode.Name, "{4bb8218c-aebf-4113-882f-b10ae15c8218}", string.Empty);

                        // update InstallDir - if we can't find it or it does not match current path
                        string install = ExecPath + Path.DirectorySeparatorChar;
                        string storedInstallPath = RegHelper.GetRegistryString(pmNode.Name, "InstallDir", install);
                        
                        if (string.IsNullOrEmpty(storedInstallPath) || string.Compare(install, storedInstallPath, true) != 0)
                        {
                            RegHelper.SetRegistryString(pmNode.Name, "InstallDir", install);
                        }
                    }
                }
            }
            else
            {
                // just query the registry nodes
                using (RegistryKey daltalixNode = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Novell-DALTALIX"))
                {
                    if (daltalixNode != null)
                    {
                        using (RegistryKey pmNode = daltalixNode.OpenSubKey("Parameters"))
                        {
                            if (pmNode != null)
                            {
                                m_daltalixAppDataPath = RegHelper.GetRegistryString(pmNode.Name, "AppData", string.Empty);
                                m_storePath = RegHelper.GetRegistryString(pmNode.Name, "{4bb8218c-aebf-4113-882f-b10ae15c8218}", string.Empty);
                            }
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(m_daltalixAppDataPath))
                m_daltalixAppDataPath = Path.Combine(m_companyDataPath, "DALTALIX");

            if (string.IsNullOrEmpty(m_storePath))
                m_storePath = Path.Combine(m_daltalixAppDataPath, StoreDir);

            Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, "Directories: SecureStorePath set to {0}", m_storePath);
            Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, "Directories: AppDataPath set to {0}", m_daltalixAppDataPath);

            // dynamic registry monitor fields - must be updated at least once
            RegistryMonitorValues.Instance.SecureStorePath = m_storePath;
            RegistryMonitorValues.Instance.AppDataPath = m_daltalixAppDataPath;
            RegistryMonitorValues.Instance.CommonStorePath = string.Empty;

            Service.Log.Write(Log.LogSeverity.Detail, Log.LogCat.Startup, "Directories: LoadRegistryKeys - End");
            return true;
        }

        /// <summary>
        /// Unload DALTALIX registry key manipulation
        /// </summary>
        private void UnloadRegistryKeys()
        {
        }

        #region Singleton
        /// <summary>
        /// Access to class instance
        /// </summary>
        public static Directories Instance
        {
            get
            {
                return Singleton<Directories>.Instance;
            }
        }
        #endregion

        /// <summary>
        /// Load directory object
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        public bool Load()
        {
            LoadBase();
            if (!LoadRegistryKeys())
                return false;
            if (!LoadFilePaths())
                return false;
            return true;
        }

        /// <summary>
        /// Unload directory object
        /// </summary>
        public void Unload()
        {
            UnloadRegistryKeys();
            UnloadFilePaths();
        }
        #endregion
        #endregion
    }

    class StageInformation : ICloneable
    {
        public StageInformation()
        {
            stageTime = DateTime.MinValue;
            stage = string.Empty;
            step = string.Empty;
            error = string.Empty;
            errorNo = 0;
            enforcement = FDE.FDE_SERVICE_STATUS.NOT_SET;
            enfStatusAddInfo = string.Empty;
        }

        public StageInformation(StageInformation source)
        {
            stageTime = source.stageTime;
            stage = source.stage;
            step = source.step;
            error = source.error;
            errorNo = source.errorNo;
            enforcement = source.enforcement;
            enfStatusAddInfo = source.enfStatusAddInfo;
        }

        public object Clone()
        {
            return new StageInformation(this);
        }

        public DateTime stageTime
        {
            get;
            set;
        }
        public string stage
        {
            get;
            set;
        }
        public string step
        {
            get;
            set;
        }
        public string error
        {
            get;
            set;
        }
        public int errorNo
        {
            get;
            set;
        }
        public FDE.FDE_SERVICE_STATUS enforcement
        {
            get;
            set;
        }
        public string enfStatusAddInfo
        {
            get;
            set;
        }

        public XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode itemNode = XmlHelper.AddElement("Item", null, parentNode, null);

            // Date
            XmlHelper.AddAttributeAsDate("Date", stageTime, itemNode, false);

            XmlHelper.AddAttribute<string>("Date_Display", stageTime.ToLocalTime().ToString(), itemNode);

            // Stage
            XmlHelper.AddAttribute<string>("Stage", stage, itemNode);

            // Step
            if (!string.IsNullOrEmpty(step))
            {
                XmlHelper.AddAttribute<string>("Step", step, itemNode);
            }
            // Error
            if (!string.IsNullOrEmpty(error))
            {
                XmlHelper.AddAttribute<string>("Error", error, itemNode);

                if (errorNo != 0)
                {
                    XmlHelper.AddAttributeAsInt("ErrorNo", errorNo, itemNode);

                    XmlHelper.AddAttribute<string>("ErrorNo_Hex", errorNo.ToString("x"), itemNode);
                }
            }
            // Enforcement
            if (enforcement != FDE.FDE_SERVICE_STATUS.NOT_SET)
            {
                XmlHelper.AddAttributeAsTag(FDE.ReportConst.FDE_SERVICE_STATUS_TAGS, "Enforcement", (int)enforcement, itemNode);
            }
            if (!string.IsNullOrEmpty(enfStatusAddInfo))
            {
                XmlHelper.AddAttribute<string>("EnfStatusAddInfo", enfStatusAddInfo, itemNode);
            }
            return itemNode;
        }

        public void FromXml(XmlReader reader)
        {
            stageTime = XmlHelper.ReadAttributeAsDate(reader, "Date", DateTime.MinValue);
            stage = XmlHelper.ReadAttributeAsString(reader, "Stage", string.Empty);
            step = XmlHelper.ReadAttributeAsString(reader, "Step", string.Empty);
            error = XmlHelper.ReadAttributeAsString(reader, "Error", string.Empty);
            errorNo = XmlHelper.ReadAttributeAsInt(reader, "ErrorNo", 0);
            enforcement = (FDE.FDE_SERVICE_STATUS)XmlHelper.ReadAttributeAsTag(reader, FDE.ReportConst.FDE_SERVICE_STATUS_TAGS, "Enforcement", 1342177285);
            enfStatusAddInfo = XmlHelper.ReadAttributeAsString(reader, "EnfStatusAddInfo", string.Empty);
        }
    }

    class StageInformationList
    {
        public StageInformationList()
        {
            pn = new PolicyName();
            list = new List<StageInformation>();
        }
        public PolicyName pn
        {
            get;
            set;
        }
        public List<StageInformation> list
        {
            get;
            set;
        }
        public XmlNode AddXml(XmlNode parentNode, string nodeName)
        {
            XmlNode siListNode = XmlHelper.AddElement(nodeName, null, parentNode, null);
            
            if (pn != null && !string.IsNullOrEmpty(pn.Id))
            {
                pn.AddXml(siListNode);
            }

            foreach (StageInformation si in list)
            {
                si.AddXml(siListNode);
            }
            return siListNode;
        }
        public void ReadXmlList(XmlReader reader)
        {
            using (XmlReader siListReader = reader.ReadSubtree())
            {
                siListReader.Read(); // List element

                while (siListReader.Read()) // Item elements
                {
                    if (siListReader.NodeType == XmlNodeType.Element)
                    {
                        // Policy element
                        if (siListReader.Name == "Policy")
                        {
                            using (XmlReader policyReader = siListReader.ReadSubtree())
                            {
                                policyReader.Read();    // Policy node
                                pn.ReadXml(policyReader);    // read Policy node
                            }
                        }
                        // StageInformation element
                        else if (siListReader.Name == "Item")
                        {
                            using (XmlReader itemReader = siListReader.ReadSubtree())
                            {
                                itemReader.Read(); // Item node

                                StageInformation si = new StageInformation();
                                si.FromXml(itemReader);
                                list.Add(si);
                            }
                        }
                        else
                        {
                            using (siListReader.ReadSubtree())
                            {
                                // skip sub trees
                            }
                        }
                    }
                }
            }
        }
    }
    class ERIItem : ICloneable
    {
        public ERIItem()
        {
            PN = new PolicyName();
            Reason = string.Empty;
            Id = string.Empty;
            Password = string.Empty;
            Generated = DateTime.MinValue;
            Uploaded = DateTime.MinValue;
            ZoneId = string.Empty;
        }
        public ERIItem(string reason, PolicyName pn, string id, string pwd, DateTime generated, string zoneID)
        {
            PN = (PolicyName)pn.Clone();
            Reason = reason;
            Id = id;
            Password = pwd;
            Generated = generated;
            Uploaded = DateTime.MinValue;
            ZoneId = zoneID;
        }
        public ERIItem(ERIItem source)
            : this(source.Reason, source.PN, source.Id, source.Password, source.Generated, source.ZoneId)
        {
            Uploaded = source.Uploaded;
        }

        public object Clone()
        {
            return new ERIItem(this);
        }

        public string Reason
        {
            get;
            set;
        }

        public PolicyName PN
        {
            get;
            set;
        }

        public string Id
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        public DateTime Generated
        {
            get;
            set;
        }

        public DateTime Uploaded
        {
            get;
            set;
        }

        public string ZoneId
        {
            get;
            set;
        }

        public XmlNode AddXml(XmlNode parentNode, string nodeName)
        {
            XmlNode eriNode = XmlHelper.AddElement(nodeName, null, parentNode, null);

            XmlHelper.AddAttribute<string>("Reason", Reason, eriNode);

            // ZoneID
            XmlHelper.AddAttribute<string>("ZoneID", ZoneId, eriNode);

            if (!string.IsNullOrEmpty(PN.Id))
            {
                PN.AddXml(eriNode);
            }

            if (!string.IsNullOrEmpty(Id))
            {
                XmlHelper.AddAttribute<string>("ID", Id, eriNode);
            }

            if (!string.IsNullOrEmpty(Password))
            {
                XmlHelper.AddAttribute<string>("Password", Password, eriNode);
            }

            if (Generated != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("Generated", Generated, eriNode, false);

                XmlHelper.AddAttribute<string>("Generated_Display", Generated.ToLocalTime().ToString(), eriNode);
            }

            if (Uploaded != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("Uploaded", Uploaded, eriNode, false);

                XmlHelper.AddAttribute<string>("Uploaded_Display", Uploaded.ToLocalTime().ToString(), eriNode);
            }

            return eriNode;
        }

        public void FromXml(XmlReader reader)
        {
            Reason = XmlHelper.ReadAttributeAsString(reader, "Reason", string.Empty);
            ZoneId = XmlHelper.ReadAttributeAsString(reader, "ZoneID", string.Empty);
            Id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
            Password = XmlHelper.ReadAttributeAsString(reader, "Password", string.Empty);
            Generated = XmlHelper.ReadAttributeAsDate(reader, "Generated", DateTime.MinValue);
            Uploaded = XmlHelper.ReadAttributeAsDate(reader, "Uploaded", DateTime.MinValue);

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Policy element
                    if (reader.Name == "Policy")
                    {
                        using (XmlReader policyReader = reader.ReadSubtree())
                        {
                            policyReader.Read();    // Policy node
                            PolicyName pn = new PolicyName();
                            pn.ReadXml(policyReader);    // read Policy node
                            PN = pn;
                        }
                    }
                    else
                    {
                        using (reader.ReadSubtree())
                        {
                            // skip sub trees
                        }
                    }
                }
            }
        }

        public static XmlNode AddXmlList(List<ERIItem> erilist, XmlNode parentNode, string nodeName)
        {
            XmlNode listNode = XmlHelper.AddElement(nodeName, null, parentNode, null);

            foreach (ERIItem eri in erilist)
            {
                eri.AddXml(listNode, "Item");
            }
            return listNode;
        }

        public static void ReadXmlList(XmlReader reader, List<ERIItem> erilist)
        {
            using (XmlReader listReader = reader.ReadSubtree())
            {
                listReader.Read(); // List element

                while (listReader.Read()) // Item elements
                {
                    if (listReader.NodeType == XmlNodeType.Element)
                    {
                        // ERIItem element
                        if (listReader.Name == "Item")
                        {
                            using (XmlReader itemReader = listReader.ReadSubtree())
                            {
                                itemReader.Read(); // Item node

                                ERIItem eri = new ERIItem();
                                eri.FromXml(itemReader);
                                erilist.Add(eri);
                            }
                        }
                        else
                        {
                            using (listReader.ReadSubtree())
                            {
                                // skip sub trees
                            }
                        }
                    }
                }
            }

        }

        public static void ReadXmlList(string xml, out List<ERIItem> erilist, string nodeName)
        {
            erilist = new List<ERIItem>();

            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, nodeName, out found))
            {
                if (found)
                {
                    ERIItem.ReadXmlList(reader, erilist);
                }
            }
        }
    }
}
