/*
 * Two ILog writers append each log entry as one line to a text file in the log folder, and a
 * per-instance lock makes their Log calls run one at a time. For every entry Log calls Open, which
 * picks or creates the current file and moves to the next numbered name once the file exceeds
 * MaxFileSize. For a new file, Open also grants the configured account rights, writes a header
 * line and deletes the oldest matching files beyond MaxNumFiles; WriteToFile then writes the
 * entry, flushes and closes. ObserverLogToFile names files by prefix, process start time and
 * sequence, while ObserverLogToSimpleFile uses only prefix and sequence and deletes any existing
 * file that already has the next name. A failed write is stored in WriteException and reported
 * back to the sender.
 */
using DALTALIX.Interfaces;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;

namespace DALTALIX.Log
{
    /**
     * Writes a new file for each time new log is started
     */
    public class ObserverLogToFile : ILog
    {
        // Default values
        /** total number of log files - default value.
         */
        public const int DEFAULT_TOTAL_FILES = 300;

        /** minimum number of log files.
         */
        public const int DEFAULT_MINIMUM_FILES = 2;

        /** Maximum allowed file size (default value) in BYTEs.
         * Default: 1 MB = 1048576 bytes.
         */
        public const long DEFAULT_MAXIMUM_SIZE = 1048576;

        /** Minimum size for maximum allowed file size in Bytes.
         * Default: 1 KB = 1024 bytes.
         */
        public const long DEFAULT_MINMAX_SIZE = 1048576 / 1024;

        /// <summary>
        /// Starts at zero and is raised before each name is built, so an instance's first file ends
        /// in 0001; it never resets while the instance lives.
        /// </summary>
        private int m_sequence;
        /// <summary>
        /// Full path of the current file, null until the first Log call, which makes Open generate
        /// the first name; Log compares it before and after Open to detect a change of file.
        /// </summary>
        private string m_fileName;
        private string m_filePrefix;
        /// <summary>
        /// Process start time as yyyyMMdd_HHmmss, fixed for the instance, so every file of one
        /// process run shares it and a restart gives new names of the form
        /// prefix_yyyyMMdd_HHmmss_0001.txt.
        /// </summary>
        private string m_sessionPrefix;
        /// <summary>
        /// Account given full control on each new file; null skips that step entirely.
        /// </summary>
        private string m_account;
        private ILogger m_logMgr;

        /// <summary>
        /// Guards Open and the write in Log so concurrent entries neither interleave in the file
        /// nor race on m_fileName and m_sequence.
        /// </summary>
        private object mLock = new object();

        public ObserverLogToFile(ILogger logMgr, string filePrefix, string account)
        {
            m_logMgr = logMgr;

            // Process is disposable; the using releases its handle once the start time has been
            // read.
            using (var proc = Process.GetCurrentProcess())
            {
                m_sessionPrefix = proc.StartTime.ToString("yyyyMMdd_HHmmss");
            }

            m_filePrefix = filePrefix;
            m_fileName = null;

            // Open reads both limits on every call, so a later change through the properties takes
            // effect at the next entry.
            this.MaxFileSize = DEFAULT_MAXIMUM_SIZE;
            this.MaxNumFiles = DEFAULT_TOTAL_FILES;

            m_account = account;

            // Starts with no recorded failure: LastWriteException at DateTime.MinValue and
            // WriteException null.
            ClearException();
        }

        public bool SystemOnly
        {
            get { return false; }
        }

        #region Properties
        /** maximum allowed file size in Bytes.
         */
        public long MaxFileSize { get; set; }

        /** total number of log files.
         */
        public int MaxNumFiles { get; set; }
        #endregion Properties

        #region ILog Members

        /// <summary>
        /// Set by Log, together with WriteException, when an entry fails, just before the sender is
        /// told through LogException.
        /// </summary>
        public DateTime LastWriteException { get; private set; }

        public Exception WriteException { get; private set; }

        /// <summary>
        /// Puts both failure fields back to the same no-failure state the constructor leaves.
        /// </summary>
        public void ClearException()
        {
            this.LastWriteException = DateTime.MinValue;
            this.WriteException = null;
        }

        /** display header.
         */
        public bool DisplayHeader { get; set; }

        /** Default (recommended) maximum Log file size (in Bytes).
         */
        public long DefaultMaxFileSize
        {
            get { return DEFAULT_MAXIMUM_SIZE; }
        }

        /** Default (recommended) maximum number of Log files.
         */
        public long DefaultMaxNumFiles
        {
            get { return DEFAULT_TOTAL_FILES; }
        }

        #endregion ILog Members

        private string GenerateNextLogFileName()
        {
            // Increments first, so every call uses up a number even if that file is never opened;
            // each retry in Open therefore moves on to the next number.
            m_sequence++;

            // D04 pads to four digits: sequence 7 gives prefix_session_0007.txt, and from 10000 on
            // the number simply grows wider.
            string fileName = String.Format("{0}_{1}_{2:D04}.txt", m_filePrefix, m_sessionPrefix, m_sequence);
            // Only the bare name is built here; the folder part comes from
            // Service.Directories.GetLogFilePath.
            return Service.Directories.GetLogFilePath(fileName);
        }

        private void SetAccessRights(string fileName)
        {
            // Add new access rights if configured
            if (m_account != null)
            {
                try
                {
                    // Reads the file's current access list, appends an Allow rule with FullControl
                    // for the account and writes it back; any exception from these calls is caught
                    // and handed to DoNothing, so logging carries on without the extra rule.
                    FileSecurity fsec = File.GetAccessControl(fileName);
                    fsec.AddAccessRule(new FileSystemAccessRule(m_account, FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(fileName, fsec);
                }
                catch (System.Exception e)
                {
                    e.DoNothing();
                }
            }
        }

        /// <summary>
        /// Writes one line, then always flushes and, when closeStream is true, closes; each stage
        /// has its own try so a failure in one still lets the next run.
        /// </summary>
        private void WriteToFile(StreamWriter writer, string data, bool closeStream)
        {
            try
            {
                writer.WriteLine(data);
            }
            catch (Exception e)
            {
                try
                {
                // A failed write is sent to Trace as a warning instead of being thrown, so the
                // caller still gets its writer flushed and closed.
                Trace.WriteLine(new LogEventArgs
                {
                    Category = LogCat.Trace,
                    Sensitivity = eSensitivity.HighWhenDefault,
                    Severity = LogSeverity.Warning,
                    Message = "File Log: Failed to write following message",
                    Exception = e
                }.ToString());
                // The text that could not be written follows the warning on its own Trace line, so
                // the entry is not lost entirely.
                Trace.WriteLine(data);
                }
                catch (Exception ex)
                {
                    ex.DoNothing();
                }
            }
            finally
            {
                
                try
                {
                    // Runs even after a failed write, pushing buffered text to disk before any
                    // close.
                    writer.Flush();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(new LogEventArgs
                    {
                        Category = LogCat.Trace,
                        Sensitivity = eSensitivity.HighWhenDefault,
                        Severity = LogSeverity.Warning,
                        Message = "File Log: Failed to flush stream",
                        Exception = e
                    }.ToString());
                }
                finally
                {
                    try
                    {
                        // Open's header write passes false so the same writer stays usable for the
                        // entry that Log writes next.
                        if (closeStream)
                            writer.Close();
                    }
                    catch (Exception ee)
                    {
                        Trace.WriteLine(new LogEventArgs
                        {
                            Category = LogCat.Trace,
                            Sensitivity = eSensitivity.HighWhenDefault,
                            Severity = LogSeverity.Warning,
                            Message = "File Log: Failed to close stream",
                            Exception = ee
                        }.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Returns an appending writer to the current file, looping until one opens: an oversize
        /// file or any failure sets rollToNewFileSize, which makes the next pass take a new
        /// sequence number. Example: with MaxFileSize 1048576, a current file _0003 of 1048577
        /// bytes makes the loop switch to _0004. A failure on a name this call took fresh is
        /// passed on.
        /// </summary>
        private StreamWriter Open()
        {
            StreamWriter writer = null;
            FileInfo curFile = null;
            bool rollToNewFileSize = false;
            bool isNewFile = false;
            bool triedNewName = false;
            long maxFileSize = this.MaxFileSize;

            isNewFile = false;
            // Clamps small or negative limits to DEFAULT_MINMAX_SIZE, which is 1048576 / 1024 =
            // 1024 bytes; with a limit of zero every entry after the header would start a new
            // file.
            if (maxFileSize < DEFAULT_MINMAX_SIZE)
                maxFileSize = DEFAULT_MINMAX_SIZE;

            do
            {
                // Reset on each pass so that only the file finally opened decides whether the
                // new-file steps below run.
                isNewFile = false;

                try
                {
                    if (rollToNewFileSize || m_fileName == null)
                    {
                        triedNewName = true;
                        m_fileName = GenerateNextLogFileName();
                    }

                    rollToNewFileSize = false;

                    curFile = new FileInfo(m_fileName);
                    // Taken before the writer is created, because opening with append creates the
                    // file and it would then always exist.
                    isNewFile = !curFile.Exists;

                    // The log folder is created on demand, so a deleted folder is rebuilt at the
                    // next entry.
                    if (!curFile.Directory.Exists) // attempt to create new directory
                    {
                        Trace.WriteLine(new LogEventArgs
                        {
                            Category = LogCat.Trace,
                            Sensitivity = eSensitivity.HighWhenDefault,
                            Severity = LogSeverity.Information,
                            Message = String.Format("{0}.{1}: Creating Directory - {2}",
                                this.GetType().Name, MethodBase.GetCurrentMethod().Name, curFile.DirectoryName)
                        }.ToString());
                        Directory.CreateDirectory(curFile.DirectoryName);
                    }

                    // Uses the size before this entry, so a file can exceed the limit by one
                    // entry; a file of exactly the limit still takes another write because the
                    // test is strictly greater.
                    if (curFile.Exists && (curFile.Length > maxFileSize))
                    {
                        Trace.WriteLine(new LogEventArgs
                        {
                            Category = LogCat.Trace,
                            Sensitivity = eSensitivity.HighWhenDefault,
                            Severity = LogSeverity.Information,
                            Message = String.Format("{0}.{1}: Rollover size exceeded: {2} - {3}",
                                this.GetType().Name, MethodBase.GetCurrentMethod().Name, curFile.Name, curFile.Length)
                        }.ToString());

                        rollToNewFileSize = true;
                        isNewFile = true;
                    }

                    if (!rollToNewFileSize)
                    {
                        try
                        {
                            // The true argument appends, so reopening a file for each entry keeps
                            // what is already in it.
                            writer = new StreamWriter(m_fileName, true);
                        }
                        // Catch Failure code generated when file position is higher than what is
                        // physically written in the file (absurdely huge size)
                        catch (IOException e)
                        {
                            Trace.WriteLine(new LogEventArgs
                            {
                                Category = LogCat.Trace,
                                Sensitivity = eSensitivity.HighWhenDefault,
                                Severity = LogSeverity.Error,
                                Message = String.Format("{0}.{1}: Roll to new file, Open failed: {2}",
                                    this.GetType().Name, MethodBase.GetCurrentMethod().Name, curFile.Name),
                                Exception = e
                            }.ToString());

                            // Gives up on this name and retries with the next sequence number
                            // rather than failing the entry, unless this name was already fresh.
                            rollToNewFileSize = true;
                            if (writer != null)
                            {
                                writer.Dispose();
                                writer = null;
                            }
                            if (triedNewName)
                                throw;
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(new LogEventArgs
                    {
                        Category = LogCat.Trace,
                        Sensitivity = eSensitivity.HighWhenDefault,
                        Severity = LogSeverity.Error,
                        Message = String.Format("{0}.{1}: Roll to new file, general problem: {2}",
                            this.GetType().Name, MethodBase.GetCurrentMethod().Name, m_fileName),
                        Exception = e
                    }.ToString());

                    // Any other failure, such as creating the folder, also moves to a fresh name;
                    // if a fresh name was already tried in this call, the failure is passed on.
                    if (writer != null)
                        writer.Dispose();
                    writer = null;
                    curFile = null;
                    rollToNewFileSize = true;
                    if (triedNewName)
                        throw;
                }
            }
            while (rollToNewFileSize);

            // Rights are added only to files this call found missing, not to files that are
            // reopened.
            if (isNewFile)
            {
                SetAccessRights(m_fileName);
            }

            // DisplayHeader forces one header into an existing file; clearing it makes the request
            // apply once.
            if (isNewFile || this.DisplayHeader)
            {
                this.DisplayHeader = false;
                this.WriteToFile(writer, new LogEventArgs
                    {
                        LogObjectName = "OLogToFile",
                        Category = LogCat.Init,
                        Sensitivity = eSensitivity.HighWhenDefault,
                        Severity = LogSeverity.Information,
                        Message = m_logMgr.Header
                    }.ToString(), false);
            }

            // File rollover - delete oldest files
            if (isNewFile)
            {
                try
                {
                    // Lists every file of this prefix in the log folder, including those from
                    // earlier sessions, ordered oldest creation time first.
                    DirectoryInfo currentDirInfo = new DirectoryInfo(Service.Directories.LogPath);
                    FileInfo[] fileInfoOrderedByCreationTime = currentDirInfo.GetFiles(String.Format("{0}_*.txt", m_filePrefix))
                                                                   .OrderBy(info => info.CreationTime).ToArray();

                    int maxNumFiles = this.MaxNumFiles;
                    // Counts below 2 fall back to DEFAULT_TOTAL_FILES, 300, rather than being
                    // raised to the minimum.
                    if (maxNumFiles < DEFAULT_MINIMUM_FILES)
                        maxNumFiles = DEFAULT_TOTAL_FILES;

                    if (fileInfoOrderedByCreationTime.Length > maxNumFiles)
                    {
                        // Example: 305 matching files with a limit of 300 delete the five oldest;
                        // the file just created is the newest and so is normally kept.
                        int deleteCount = (fileInfoOrderedByCreationTime.Length - maxNumFiles);
                        for (int i = 0; i < deleteCount; i++)
                        {
                            FileInfo fileInfo = fileInfoOrderedByCreationTime[i];

                            Trace.WriteLine(new LogEventArgs
                            {
                                Category = LogCat.Trace,
                                Sensitivity = eSensitivity.HighWhenDefault,
                                Severity = LogSeverity.Information,
                                Message = String.Format("Removing log file: {0}", fileInfo.Name)
                            }.ToString());
                            fileInfo.Delete();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Trimming failures are only traced; the writer is still returned and the
                    // entry still written.
                    Trace.WriteLine(new LogEventArgs
                    {
                        Category = LogCat.Trace,
                        Sensitivity = eSensitivity.HighWhenDefault,
                        Severity = LogSeverity.Error,
                        Message = "ZESM Error",
                        Exception = e
                    }.ToString());
                }
            }

            return writer;
        }

        /// <summary>
        /// Handles each event by opening, writing one line and closing under mLock, so the file is
        /// reopened for every entry; any exception is stored and reported to the sender through
        /// LogException instead of being thrown.
        /// </summary>
        public void Log(ILogger sender, LogEventArgs e)
        {
            try
            {
                lock (mLock)
                {
                    // Kept to find out whether Open moved to a different file.
                    string oldFileName = m_fileName;

                    using (StreamWriter writer = Open())
                    {
                        this.WriteToFile(writer, e.ToString(), true);
                    }

                    // When the name changed, on the first entry or after a switch to a new file,
                    // Service.Settings is given the new file for this prefix; this is skipped
                    // while Settings is null.
                    if (oldFileName != m_fileName && Service.Settings != null) // quick and dirty
                    {
                        Service.Settings.UpdateLogFileName(m_filePrefix, m_fileName);
                    }

                }
            }
            catch (Exception exception)
            {
                this.LastWriteException = DateTime.Now;
                this.WriteException = exception;
                sender.LogException(this);
            }
        }
    }

    /** modified version of ObserverLogToFile.
     */
    public class ObserverLogToSimpleFile : ILog
    {
        /// <summary>
        /// Public static fields that can be changed at run time, unlike the first class's
        /// constants; apart from keeping 10 files instead of 300 they use the same values.
        /// </summary>
        public static int DEFAULT_TOTAL_FILES = 10;
        public static int DEFAULT_MINIMUM_FILES = 2;
        public static long DEFAULT_MAXIMUM_SIZE = 1048576;
        public static long DEFAULT_MINMAX_SIZE = 1048576 / 1024;

        private int m_sequence;
        private string m_fileName;
        private string m_filePrefix;
        private string m_account;
        private ILogger m_logMgr;

        private object mLock = new object();

        public ObserverLogToSimpleFile(ILogger logMgr, string filePrefix, string account)
        {
            m_logMgr = logMgr;

            m_filePrefix = filePrefix;
            // The first name is chosen at construction, so creating an instance already deletes
            // any prefix_0001.txt left by an earlier run; every run reuses the same numbers.
            m_fileName = GenerateNextLogFileName();

            this.MaxFileSize = DEFAULT_MAXIMUM_SIZE;
            this.MaxNumFiles = DEFAULT_TOTAL_FILES;

            m_account = account;

            ClearException();
        }

        public bool SystemOnly
        {
            get { return false; }
        }

        #region Properties
        /** maximum allowed file size in Bytes.
         */
        public long MaxFileSize { get; set; }

        /** total number of log files.
         */
        public int MaxNumFiles { get; set; }
        #endregion Properties

        #region ILog Members

        public DateTime LastWriteException { get; private set; }

        public Exception WriteException { get; private set; }

        public void ClearException()
        {
            this.LastWriteException = DateTime.MinValue;
            this.WriteException = null;
        }

        /** display header.
         */
        public bool DisplayHeader { get; set; }
        #endregion ILog Members

        private string GenerateNextLogFileName()
        {
            m_sequence++;

            // No session part: sequence 3 gives prefix_0003.txt on every run.
            string fileName = String.Format("{0}_{1:D04}.txt", m_filePrefix, m_sequence);
            string fullFileName = Service.Directories.GetLogFilePath(fileName);
            // An existing file with this name is deleted so the new file starts empty instead of
            // being appended to.
            if (File.Exists(fullFileName))
            {
                var fileInfo = new FileInfo(fullFileName);
                fileInfo.Delete();
            }

            return fullFileName;
        }

        private void SetAccessRights(string fileName)
        {
            // Add new access rights if configured
            if (m_account != null)
            {
                try
                {
                    FileSecurity fsec = File.GetAccessControl(fileName);
                    fsec.AddAccessRule(new FileSystemAccessRule(m_account, FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(fileName, fsec);
                }
                catch (System.Exception e)
                {
                    e.DoNothing();
                }
            }
        }

        /// <summary>
        /// Same sequence as the first class's WriteToFile, but only a write failure reaches Trace;
        /// flush and close failures go to DoNothing.
        /// </summary>
        private void WriteToFile(StreamWriter writer, string data, bool closeStream)
        {
            try
            {
                writer.WriteLine(data);
            }
            catch (Exception e)
            {
                try
                {
                Trace.WriteLine(new LogEventArgs
                {
                    Category = LogCat.Trace,
                    Sensitivity = eSensitivity.HighWhenDefault,
                    Severity = LogSeverity.Error,
                    Message = "Failed to write following message",
                    Exception = e
                }.ToString());
                Trace.WriteLine(data);
                }
                catch (Exception ex)
                {
                    ex.DoNothing();
                }
            }
            finally
            {
                try
                {
                writer.Flush();
                }
                catch (Exception e)
                {
                    e.DoNothing();
                }
                finally
                {
                    try
                    {
                        if (closeStream)
                            writer.Close();
                    }
                    catch (Exception ex)
                    {
                        ex.DoNothing();
                    }
                }
            }
        }

        /// <summary>
        /// A missing folder is created and the same name retried, while an oversize file moves to
        /// the next name, whose existing file is deleted first; the new-file steps then follow as
        /// in the first class.
        /// </summary>
        private StreamWriter Open()
        {
            StreamWriter writer = null;
            FileInfo curFile = null;
            bool isNewFile = false;
            bool rollToNewFileSize = false;
            long maxFileSize = this.MaxFileSize;

            if (maxFileSize < DEFAULT_MINMAX_SIZE)
                maxFileSize = DEFAULT_MINMAX_SIZE;

            do
            {
                isNewFile = false;
                // Reset on each pass; only the two cases below set it again to repeat the loop.
                rollToNewFileSize = false;

                try
                {
                    // isNewFile is read here, before the writer creates the file.
                    curFile = new FileInfo(m_fileName);
                    isNewFile = !curFile.Exists;

                    writer = new StreamWriter(m_fileName, true);
                }
                catch (DirectoryNotFoundException)
                {
                    // Creates the folder and loops to retry the same name, since m_fileName is not
                    // changed here.
                    Directory.CreateDirectory(new FileInfo(m_fileName).DirectoryName);
                    rollToNewFileSize = true;
                }

                // Checked after opening, with the length from before this entry; the open writer
                // is released before switching files.
                if (curFile.Exists && curFile.Length > maxFileSize)
                {
                    if (writer != null)
                        writer.Dispose();
                    writer = null;

                    Trace.WriteLine(new LogEventArgs
                    {
                        Category = LogCat.Trace,
                        Sensitivity = eSensitivity.HighWhenDefault,
                        Severity = LogSeverity.Information,
                        Message = String.Format(
                            "ZESM: Log Rollover size exceeded: {0} - {1}",
                            m_fileName, curFile.Length)
                    } .ToString());

                    // Also deletes any existing file with the next number, so the next pass opens
                    // it as a new, empty file.
                    m_fileName = GenerateNextLogFileName();
                    rollToNewFileSize = true;
                }
            }
            while (rollToNewFileSize);

            if (isNewFile)
            {
                // Rights are added only to files found missing on the final pass.
                SetAccessRights(m_fileName);
            }

            if (isNewFile || this.DisplayHeader)
            {
                // Cleared so a requested header is written once.
                this.DisplayHeader = false;
                this.WriteToFile(writer, new LogEventArgs
                    {
                        LogObjectName = "OLogToSFile",
                        Category = LogCat.Init,
                        Sensitivity = eSensitivity.HighWhenDefault,
                        Severity = LogSeverity.Information,
                        Message = m_logMgr.Header
                    }.ToString(), false);
            }

            // File rollover - delete oldest files
            if (isNewFile)
            {
                try
                {
                    // Lists every file of this prefix in the log folder, oldest creation time
                    // first.
                    DirectoryInfo currentDirInfo = new DirectoryInfo(Service.Directories.LogPath);
                    FileInfo[] fileInfoOrderedByCreationTime = currentDirInfo.GetFiles(String.Format("{0}_*.txt", m_filePrefix))
                                                                   .OrderBy(info => info.CreationTime).ToArray();

                    int maxNumFiles = this.MaxNumFiles;
                    // Counts below 2 fall back to DEFAULT_TOTAL_FILES, 10 unless that static field
                    // was changed.
                    if (maxNumFiles < DEFAULT_MINIMUM_FILES)
                        maxNumFiles = DEFAULT_TOTAL_FILES;

                    if (fileInfoOrderedByCreationTime.Length > maxNumFiles)
                    {
                        // Example: 12 matching files with a limit of 10 delete the two oldest.
                        int deleteCount = (fileInfoOrderedByCreationTime.Length - maxNumFiles);
                        for (int i = 0; i < deleteCount; i++)
                        {
                            var fileInfo = fileInfoOrderedByCreationTime[i];

                            Trace.WriteLine(new LogEventArgs
                            {
                                Category = LogCat.Trace,
                                Sensitivity = eSensitivity.HighWhenDefault,
                                Severity = LogSeverity.Information,
                                Message = String.Format("Removing log file: {0}", fileInfo.Name)
                            }.ToString());
                            fileInfo.Delete();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Trimming failures are only traced, and the entry is still written.
                    Trace.WriteLine(new LogEventArgs
                    {
                        Category = LogCat.Trace,
                        Sensitivity = eSensitivity.HighWhenDefault,
                        Severity = LogSeverity.Error,
                        Message = "ZESM Error",
                        Exception = e
                    }.ToString());
                }
            }

            return writer;
        }

        /// <summary>
        /// Same locking and failure reporting as the first class's Log, but nothing is sent to
        /// Service.Settings when the file changes.
        /// </summary>
        public void Log(ILogger sender, LogEventArgs e)
        {
            try
            {
                lock (mLock)
                {
                    using (StreamWriter writer = Open())
                    {
                        this.WriteToFile(writer, e.ToString(), true);
                    }
                }
            }
            catch (Exception exception)
            {
                this.LastWriteException = DateTime.Now;
                this.WriteException = exception;
                sender.LogException(this);
            }
        }
    }
}
