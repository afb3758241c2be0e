/*
 * Keeps each entry as a file in one folder. Names are converted through StoreCommon, and when
 * munging is on, contents are encrypted with a key buffer. The CRC32 of that key is taken at
 * construction and checked again on every read and write. Every operation that touches the
 * folder's contents takes a named Global mutex, so separate processes serialize. Write builds a
 * .tmp file and swaps it in with File.Replace, and Cleanup later removes any .tmp or .bak files
 * left behind. Access and defense changes go through FileStoreAccess, with a process-wide defense
 * flag updated through Interlocked.
 */
using System;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;

using DALTALIX.Primitives;
using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX.Store
{
    //================================================================
    // FileStore: provides a file-based key-value store
    //================================================================

    /// <summary>
    /// FileStore class
    /// </summary>
    internal class FileStore : ISubStore, IDisposable, IEventProducer
    {
        /// <summary>
        /// Holds the interprocess mutex for the file store. Its OS name differs from the driver
        /// store's mutex, so the two stores never wait on each other.
        /// </summary>
        internal static class HideStoreMutex
        {
            /// <summary>
            /// Assigned by CreateMutex. StoreMutex reads it and creates the mutex when it is still
            /// null.
            /// </summary>
            internal static Mutex g_StoreMutex;   // interprocess lock for the file store

            /// <summary>
            /// Creates or opens the named mutex with FullControl for the World SID, so processes
            /// under any account share it. initiallyOwned is false, and the existed flag is not
            /// used.
            /// </summary>
            internal static Mutex CreateMutex()
            {
                MutexSecurity sec = new MutexSecurity();
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                sec.AddAccessRule(new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow));

                bool mutexExisted = false;

                g_StoreMutex = new Mutex(false, @"Global\{B7628DDA-7EA2-4AD3-B7D5-90CFBEE01F4D}.FileStore.", out mutexExisted, sec);

                return g_StoreMutex;

            }

        }

        /// <summary>
        /// A long so that Interlocked can read and swap it: 0 means off and 1 means on. It starts
        /// at 0, so the first EnableDefense call in a process performs the enable, while a
        /// DisableDefense call before that returns success without doing anything.
        /// </summary>
        static long g_defenseEnabled = 0;

        /// <summary>
        /// The CRC32 of m_keyBuf, taken once in Init. ValidateMunge compares a fresh CRC against
        /// this value to detect the key array changing after construction.
        /// </summary>
        private long m_keyCRC;
        /// <summary>
        /// The key string's characters as bytes plus a trailing zero, or null when no key was
        /// given. Encrypt and Decrypt both use it.
        /// </summary>
        private byte[] m_keyBuf;
        /// <summary>
        /// The key used by the five-argument constructor.
        /// </summary>
        private const string BASE_SECRET_KEY = "<FILE_STORE_OBFUSCATION_KEY>";
        private StoreStats m_statsTracker;
        private string m_description = string.Empty;
        /// <summary>
        /// When true, names are converted in munged form, contents are encrypted on Write and
        /// decrypted on Read, and the key CRC is checked before each of those steps.
        /// </summary>
        private bool m_bMunge = true;
        private string m_filePath = string.Empty;

        /// <summary>
        /// Throws InvalidOperationException unless the common module is authenticated. It creates
        /// the folder before anything is stored and records the key's CRC as the baseline for later
        /// corruption checks.
        /// </summary>
        private void Init(int accessTag1, int accessTag2, string description, string filePath, bool bMunge, byte[] obfuscationKey)
        {
            if (!DALTALIX.Auth.CommonModule.Instance.IsAuthenticated())
                throw new InvalidOperationException(string.Format("FileStore: {0}: Common Module is not authenticated", description));

            LastAccessTag = 0;
            AccessTag1 = accessTag1;
            AccessTag2 = accessTag2;

            m_description = description;
            m_filePath = filePath;
            Helper.MakeDirectory(filePath);
            m_bMunge = bMunge;

            m_keyBuf = obfuscationKey;
            m_keyCRC = GetCRC32(m_keyBuf);

            m_statsTracker = new StoreStats(description);
        }

        /// <summary>
        /// Returns 32-bit encoded value, consistent with C version of ZLIB
        /// (long instead of int due to possible sign issues without it)
        /// </summary>
        private long GetCRC32(byte[] buffer)
        {
            // A null key yields 0. Because the same function fills m_keyCRC, ValidateMunge still
            // passes for a null key, since 0 equals 0.
            if (buffer != null)
            {
                ICSharpCode.SharpZipLib.Checksum.Crc32 crc32 = new ICSharpCode.SharpZipLib.Checksum.Crc32();
                crc32.Update(buffer);
                return crc32.Value;
            }
            return 0;
        }

        /// <summary>
        /// Each character is cast to a byte, which keeps only its low 8 bits, and a zero byte is
        /// appended. For example, "abc" becomes the 4 bytes 61 62 63 00. A null or empty key leaves
        /// the buffer null.
        /// </summary>
        public FileStore(int accessTag1, int accessTag2, string description, string filePath, bool bMunge, string key)
        {
            byte[] obfuscationKey = null;

            if (!string.IsNullOrEmpty(key))
            {
                obfuscationKey = new byte[key.Length + 1];
                for (int i = 0; i < key.Length; i++)
                    obfuscationKey[i] = (byte)key[i];
                obfuscationKey[key.Length] = 0;
            }

            Init(accessTag1, accessTag2, description, filePath, bMunge, obfuscationKey);
        }
        public FileStore(int accessTag1, int accessTag2, string description, string filePath, bool bMunge) : this(accessTag1, accessTag2, description, filePath, bMunge, BASE_SECRET_KEY)
        {
        }

        /// <summary>
        /// This copy constructor does not call Init. It takes the source's key array, its CRC,
        /// path, munge flag and stats tracker as they are, so both instances share one key array
        /// and one tracker.
        /// </summary>
        public FileStore(FileStore source, string description)
        {
            LastAccessTag = source.LastAccessTag;
            AccessTag1 = source.AccessTag1;
            AccessTag2 = source.AccessTag2;

            m_description = description;
            m_filePath = source.m_filePath;
            m_bMunge = source.m_bMunge;

            m_keyBuf = source.m_keyBuf;
            m_keyCRC = source.m_keyCRC;

            m_statsTracker = source.m_statsTracker;
        }

        /// <summary>
        /// Returns the process-wide interprocess mutex and creates it on the first call.
        /// </summary>
        public static Mutex StoreMutex
        {
            get
            {
                return (HideStoreMutex.g_StoreMutex == null) ? HideStoreMutex.CreateMutex() : HideStoreMutex.g_StoreMutex;
            }
        }
        /// <summary>
        /// A label passed to Lock together with the mutex. The OS-level name is the one set in
        /// CreateMutex.
        /// </summary>
        public static string StoreMutexName
        {
            get
            {
                return "FileStoreMutex";
            }
        }

        //================================================================

        // IDisposable - start (from http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx)

        // Track whether Dispose has been called.
        private bool disposed = false;

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            // No unmanaged resources are held. Dispose(bool) only sets the disposed flag, and no
            // method checks it.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // Note disposing has been done.
                disposed = true;
            }
        }
        // IDisposable - end

        //================================================================
        #region IEventProducer

        public string ObjectName { get { return "FileStore: " + m_description; } }
        /// <summary>
        /// Together with ObjectName, these members identify this instance when it is passed as the
        /// source object to Service.Log.Write.
        /// </summary>
        public DALTALIXFeature Feature { get { return DALTALIXFeature.Framework; } }

        /// <summary>
        /// Logging category
        /// </summary>
        public LogCat LCat { get { return LogCat.Store; } }

        /// <summary>
        /// Secondary Logging category
        /// <para>if LogCat.None is returned, there is no secondary log category</para>
        /// </summary>
        public LogCat LCat2 { get { return LogCat.None; } }

        /// <summary>
        /// Event Sensitivity - all FileStore events are internal
        /// </summary>
        public eSensitivity Sensitivity { get { return eSensitivity.Internal; } }

       #endregion IEventProducer

        #region ISubStore

        //
        // Property: StatsTracker
        // Description: returns a reference to the StoreStats class used to track stats
        //
        public StoreStats StatsTracker
        {
            get { return m_statsTracker; }
        }

        //
        // Property: AccessTag1
        //
        public int AccessTag1 { get; set; }

        //
        // Property: AccessTag2
        //
        public int AccessTag2 { get; set; }

        //
        // Property: LastAccessTag
        //
        public int LastAccessTag { get; set; }

        //
        // Property: Copy
        // Description: return a copy of the current class
        public ISubStore Copy(string description)
        {
            // Goes through the copy constructor, so the copy shares this instance's key array,
            // path and stats tracker.
            return new FileStore(this, description);
        }

        //
        // Method: Cleanup
        // Description: this method exists to interface with the trusted driver.  In the FileStore case it deletes leftover .tmp and .bak files
        //
        public int Cleanup()
        {
            // The folder is enumerated while the lock is held, and the lock is released before any
            // deletion. Each Delete takes the lock again for its own file. Any exception during
            // enumeration or conversion is logged and returns 1.
            int iRet = winerror.ERROR_SUCCESS;
            try
            {
                string dirPath = m_filePath;
                string[] names;
                using (Lock l = new Lock(StoreMutex, StoreMutexName))
                {
                    names = Directory.GetFiles(dirPath);
                }

                string[] fileList = new string[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    // On-disk names are converted back to logical names first, because Delete
                    // converts its argument again before building the path.
                    string name = StoreCommon.UnConvertName(Path.GetFileName(names[i]), m_bMunge);
                    fileList[i] = name;
                }

                foreach (string fileName in fileList)
                {
                    string fileExt = Path.GetExtension(fileName);

                    // The extension test runs case-insensitively on the converted name, so ".TMP"
                    // and ".tmp" are both removed. Every other entry is left alone.
                    if (string.Compare(fileExt, ".tmp", true) == 0)
                    {
                        this.Delete(fileName);
                    }
                    else if (string.Compare(fileExt, ".bak", true) == 0)
                    {
                        this.Delete(fileName);
                    }
                }
            }

            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, this, ex, "FileStore.Cleanup");
                iRet = 1;
            }

            return iRet;

        }

        // 
        // Method: IsAvailable
        // Description: returns true is substore is available to be used
        //
        public bool IsAvailable()
        {
            // Always true. A plain folder needs no separate service to be running.
            return true;
        }

        //
        // Property: MungeBuffer
        // Description: returns the munge buffer
        //
        public byte[] MungeBuffer
        {
            // Returns the key field's array itself, so a change made through this reference
            // changes the key that later reads and writes use.
            get { return m_keyBuf; }
        }

        /// <summary>
        /// Recomputes the CRC32 of the current key bytes and compares it with the value stored at
        /// construction. Any byte changed in memory since then makes this false.
        /// </summary>
        public bool ValidateMunge()
        {
            return GetCRC32(m_keyBuf) == m_keyCRC;
        }

        /// <summary>
        /// Compares the key buffer with the given bytes through the CompareEqual extension method.
        /// </summary>
        public bool ValidateMunge(byte[] buffer)
        {
            return m_keyBuf.CompareEqual(buffer);
        }

        //
        // Property: IsStoreMunged
        // Description: returns true is DAT Munge is active for this store
        //
        public bool IsStoreMunged
        {
            get { return m_bMunge; }
        }

        //
        // Method: StorePath
        // Description: gets the path to this store
        //
        public string StorePath()
        {
            // The folder passed at construction, or copied from the source store. It is never
            // resolved again.
            return m_filePath;
        }

        public string GetFilePath(string fileName)
        {
            // Size, Delete, ReadRaw and Write build their paths the same way, using this store's
            // munge flag. A name therefore maps to one file no matter which method is called.
            string baseName = StoreCommon.ConvertName(fileName, m_bMunge);
            return Path.Combine(StorePath(), baseName);
        }

        //
        // Method: Size
        // Description: gets a file size
        //
        public int Size(string fileName, out int size)
        {
            // Size does not take the interprocess lock. It reads the length through FileInfo and
            // casts it to int. A missing file returns ERROR_FILE_NOT_FOUND, and any other
            // exception returns 1.
            size = 0;
            string baseName = StoreCommon.ConvertName(fileName, m_bMunge);
            string fileNamePath = System.IO.Path.Combine(m_filePath, baseName);

            int iRet = 1;

            Service.Log.Write(LogSeverity.Trace, this, "FileStore.Size: {0}", fileName);

            try
            {
                if (File.Exists(fileNamePath))
                {
                    System.IO.FileInfo fi = new FileInfo(fileNamePath);

                    size = (int)fi.Length;
                    iRet = winerror.ERROR_SUCCESS;
                }

                else
                {
                    // file does not exist
                    iRet = winerror.ERROR_FILE_NOT_FOUND;

                    Service.Log.Write(LogSeverity.Trace, this, "FileStore.Size: {0}: file does not exist", fileName);
                }
            }

            catch (FileNotFoundException e)
            {
                e.ToString();
                iRet = winerror.ERROR_FILE_NOT_FOUND;
                Service.Log.Write(LogSeverity.Trace, this, "FileStore.Size: {0}: file not found", fileName);
            }

            catch (Exception ex)
            {
                iRet = 1;
                Service.Log.Write(LogSeverity.Error, this, ex, "FileStore.Size: {0}", fileName);
            }
            return iRet;
        }

        //
        // Method: Delete
        // Description: Deletes a file.
        //
        public int Delete(string fileName)
        {
            // A file that does not exist counts as success, so deleting the same name twice
            // returns success both times. Unexpected exceptions are logged and leave the result at
            // 1.
            string baseName = StoreCommon.ConvertName(fileName, m_bMunge);
            string fileNamePath = System.IO.Path.Combine(m_filePath, baseName);

            int iRet = 1;

            // The existence check and the delete run while the mutex is held, so another process
            // using the lock cannot recreate or replace the file between them.
            using (Lock l = new Lock(StoreMutex, StoreMutexName))
            {
                Service.Log.Write(LogSeverity.Trace, this, "FileStore.Delete: {0}", fileName);

                try
                {
                    if (File.Exists(fileNamePath))
                    {
                        FileInfo fi = new FileInfo(fileNamePath);
                        fi.Delete();
                        iRet = winerror.ERROR_SUCCESS;
                    }

                    else
                    {
                        // file does not exist

                        iRet = winerror.ERROR_SUCCESS;
                        Service.Log.Write(LogSeverity.Trace, this, "FileStore.Delete: {0}: file does not exist", fileName);
                    }
                }

                catch (FileNotFoundException e)
                {
                    iRet = winerror.ERROR_FILE_NOT_FOUND;
                    Service.Log.Write(LogSeverity.Error, this, e, "FileStore.Delete: {0}: file not found", fileName);
                }


                catch (Exception ex)
                {
                    Service.Log.Write(LogSeverity.Error, this, ex, "FileStore.Delete: {0}", fileName);
                }

                return iRet;
            }
        }

        //
        // Method: ReadRaw
        // Description: Reads without decryption.
        //
        public int ReadRaw(string fileName, out byte[] buffer)
        {
            // Returns the bytes exactly as stored on disk, without decryption. A missing file
            // returns ERROR_FILE_NOT_FOUND with buffer null.
            buffer = null;
            string baseName = StoreCommon.ConvertName(fileName, m_bMunge);
            string fileNamePath = System.IO.Path.Combine(m_filePath, baseName);

            int iRet = 1;

            using (Lock l = new Lock(StoreMutex, StoreMutexName))
            {
                Service.Log.Write(LogSeverity.Trace, this, "FileStore.Read: {0}", fileName);

                try
                {
                    if (File.Exists(fileNamePath))
                    {
                        buffer = File.ReadAllBytes(fileNamePath);
                        iRet = winerror.ERROR_SUCCESS;
                    }
                    else
                    {
                        // file does not exist
                        iRet = winerror.ERROR_FILE_NOT_FOUND;

                        Service.Log.Write(LogSeverity.Trace, this, "FileStore.Read: {0}: file does not exist", fileName);
                    }
                }
                catch (FileNotFoundException e)
                {
                    BaseExtensions.DoNothing(e);
                    iRet = winerror.ERROR_FILE_NOT_FOUND;

                    Service.Log.Write(LogSeverity.Trace, this, "FileStore.Read: {0}: file not found", fileName);
                }
                catch (System.Security.SecurityException e)
                {
                    Service.Log.Write(LogSeverity.Error, this, e, "FileStore.Read: {0}, Security", fileName);
                    // A SecurityException is reported as ERROR_ACCESS_DENIED rather than the
                    // generic code used for other failures.
                    iRet = winerror.ERROR_ACCESS_DENIED;

                }

                catch (Exception e)
                {
                    iRet = 1064;
                    // Logging is skipped only when both conditions hold: the last Win32 error is a
                    // sharing violation, and the message names dfac.lck. Every other exception is
                    // logged, and all of them return 1064.
                    if (winerror.ERROR_SHARING_VIOLATION != Marshal.GetLastWin32Error() ||
                        !e.Message.Contains(@"\dfac.lck'"))
                    {
                        // work around bug with Microsoft library: always logs these messages with a Win32 last error of 32 and a message specifically indicating that it's for dfac.lck.
                        Service.Log.Write(LogSeverity.Error, this, e, "FileStore.Read: {0}", fileName);
                    }
                }

                return iRet;
            }
        }
        /// <summary>
        /// Wraps the raw bytes in an UnmanagedMemory block of the same length. On failure, buffer
        /// stays null.
        /// </summary>
        public int ReadRaw(string fileName, out UnmanagedMemory buffer)
        {
            buffer = null;

            byte[] byteBuffer;
            int iRet = ReadRaw(fileName, out byteBuffer);

            if (iRet == winerror.ERROR_SUCCESS)
            {
                buffer = new UnmanagedMemory(byteBuffer.Length);
                buffer.FillBuffer(byteBuffer, 0, byteBuffer.Length);
            }

            return iRet;
        }

        //
        // Method: Read
        // Description: gets a value
        //
        public int Read(string fileName, out byte[] buffer)
        {
            // Decryption runs only when the raw read succeeded and munging is on. A failed key
            // check is logged and triggers Helper.ForceResendAllSettings, but decryption still
            // proceeds with the current key, and Decrypt's return code becomes the result. The
            // array handed back is the same one passed to Decrypt.
            int iRet = ReadRaw(fileName, out buffer);

            if (iRet == winerror.ERROR_SUCCESS && m_bMunge)
            {
                if (!ValidateMunge())
                {
                    Service.Log.Write(LogSeverity.Error, this, "FileStore.Read({0}): Munge buffer corrupted: {1}\r\nKey CRC should be: {2}", fileName, m_keyBuf.ToString("x"), m_keyCRC);
                    Helper.ForceResendAllSettings(this);
                }
                iRet = StoreCommon.Decrypt(buffer, m_keyBuf);
            }

            return iRet;
        }
        /// <summary>
        /// The same wrapping as the raw overload, applied after decryption.
        /// </summary>
        public int Read(string fileName, out UnmanagedMemory buffer)
        {
            buffer = null;

            byte[] byteBuffer;
            int iRet = Read(fileName, out byteBuffer);

            if (iRet == winerror.ERROR_SUCCESS)
            {
                buffer = new UnmanagedMemory(byteBuffer.Length);
                buffer.FillBuffer(byteBuffer, 0, byteBuffer.Length);
            }

            return iRet;
        }




        //
        // Method: Write
        // Description: sets a value for a key
        //
        public int Write(string fileName, int size, UnmanagedMemory buffer)
        {
            // Copies size bytes out of the unmanaged block into a managed array, then uses the
            // byte[] path, which handles encryption and locking.
            byte[] temp = new byte[size];
            buffer.CopyToBuffer(temp);
            return Write(fileName, size, temp);
        }

        /// <summary>
        /// Encryption happens before the lock is taken, so the lock covers only file work. The path
        /// is built from the converted name, and the .tmp and .bak paths are derived from it.
        /// </summary>
        public int Write(string fileName, int size, byte[] buffer)
        {
            string baseName = StoreCommon.ConvertName(fileName, m_bMunge);
            string fileNamePath = System.IO.Path.Combine(m_filePath, baseName);

            int iRet = 1;

            byte[] currentBuffer = buffer;

            // ensure munge intact in case memory trampled during runtime
            if (m_bMunge)
            {
                if (!ValidateMunge())
                {
                    Service.Log.Write(LogSeverity.Error, this, "FileStore.Write({0}): Munge buffer corrupted: {1}\r\nKey CRC should be: {2}", fileName, m_keyBuf.ToString("x"), m_keyCRC);
                    Helper.ForceResendAllSettings(this); 
                }

                // The caller's array is cloned so it stays in plaintext. Only the copy is
                // encrypted and written.
                currentBuffer = (byte[])buffer.Clone();
                StoreCommon.Encrypt(currentBuffer, m_keyBuf);
            }

            // these methods can be called by different processes, so the file store operations are serialized by an interprocess lock
            using (Lock l = new Lock(StoreMutex, StoreMutexName))
            {
                try
                {
                    // write a tmp file, then replace the old file with the new one
               
                    // delete .tmp if it exists
                    string tempPath = EncStore.AddTempExt(fileNamePath);
                    // A stale .tmp file from an earlier interrupted write is removed first, so the
                    // new temp file starts from nothing.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }

                    Service.Log.Write(LogSeverity.Trace, this, "FileStore.Write: {0}", fileName);
                    // if the original file does not exist, create an initial file
                    if (!File.Exists(fileNamePath))
                    {
                        // File.Replace requires the destination file to exist. On the first write
                        // of a name, the content is written here directly and then replaced by the
                        // same content through the temp file.
                        Helper.WriteFile(fileNamePath, currentBuffer);
                    }

                    // create .tmp file with the new file content, replace the original file, then delete .bak file
                    string backupPath = EncStore.AddBackupExt(fileNamePath);
                    Helper.WriteFile(tempPath, currentBuffer);
                    bool replaced = false;
                    try
                    {
                        // The old file is moved to the .bak path, and the temp file takes its
                        // place. The third argument tells File.Replace to ignore metadata merge
                        // errors. The backup is deleted right after.
                        File.Replace(tempPath, fileNamePath, backupPath, true);
                        replaced = true;
                        File.Delete(backupPath);
                    }
                    catch
                    {
                        // If the replace or the backup delete fails, a StringEvent carrying the
                        // backup path is posted, but only when an event service exists. A failed
                        // replace is then rethrown to the outer handler; a failed backup delete is
                        // not, as the new content is already in place.
                        if (Service.Event != null)
                        {
                            Event.StringEvent e = new StringEvent(48, eSensitivity.Internal, DALTALIXFeature.All, backupPath);
                            Service.Event.PostEvent(null, e, 5);
                        }
                        if (!replaced)
                            throw;
                    }

                    // Reached only when the replace step succeeded. An exception from the outer
                    // steps or from the replace sets the result to 1.
                    iRet = winerror.ERROR_SUCCESS;
                }
                catch (Exception ex)
                {
                    iRet = 1;
                    Service.Log.Write(LogSeverity.Error, this, ex, "FileStore.Write: {0}", fileName);
                }

                return iRet;
            }
        }

        //
        // Method: DeleteAll
        // Description: clears the entire store
        //
        public int DeleteAll(bool bUninstall)
        {
            // Deletes every file in the folder, including .tmp and .bak files, without any name
            // conversion. A failure on one file is logged and skipped. Only a failure to enumerate
            // the folder returns 1.
            int iRet = winerror.ERROR_SUCCESS;

            try
            {
                string[] names;
                string dirPath = m_filePath; ;
                using (Lock l = new Lock(StoreMutex, StoreMutexName))
                {
                    // The lock covers only the enumeration. The deletions that follow run without
                    // it.
                    names = Directory.GetFiles(dirPath);
                }
                
                foreach (string eachFileNamePath in names)
                {
                    try
                    {
                        Service.Log.Write(LogSeverity.Trace, this, "FileStore.DeleteAll: {0}", eachFileNamePath);
                        File.Delete(eachFileNamePath);
                    }

                    catch (Exception ex)
                    {
                        Service.Log.Write(LogSeverity.Error, this, ex, "FileStore.DeleteAll: {0}", eachFileNamePath);
                    }
                }
            }

            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, this, ex, "FileStore.DeleteAll");
                iRet = 1;
            }

            return iRet;
        }

        //
        // Method: List
        // Description: get a list of files in the store
        //
        public int List(out string[] fileList)
        {
            // Returns logical names in the order GetFiles produced them, including any .tmp or
            // .bak leftovers until Cleanup removes them. On any exception, fileList is null and
            // the result is 1.
            int iRet = winerror.ERROR_SUCCESS;

            try
            {
                string dirPath = m_filePath;
                string[] names;
                using (Lock l = new Lock(StoreMutex, StoreMutexName))
                {
                    names = Directory.GetFiles(dirPath);
                }

                fileList = new string[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    string name = StoreCommon.UnConvertName(Path.GetFileName(names[i]), m_bMunge);
                    fileList[i] = name;
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, this, ex, "FileStore.List");
                iRet = 1;
                fileList = null;
            }

            return iRet;
        }

        //
        // Method: EnsureAccess
        // Description: ensures access to this store
        public int EnsureAccess(int accessTag)
        {
            // Asserts a nonzero tag. The tag is recorded and access is applied while the
            // interprocess mutex is held, so the change cannot interleave with another process's
            // store operation.
            Service.Assert(accessTag != 0, this, "FileStore.EnsureAccess: Store Access Tag not set");

            int iRet = winerror.ERROR_SUCCESS;

            {
                using (Lock l = new Lock(StoreMutex, StoreMutexName))
                {
                    LastAccessTag = accessTag;
                    iRet = FileStoreAccess.EnsureStoreAccessInternal(accessTag, this.StorePath());
                }
            }
            
            return iRet;
        }

        //
        // Method: ClearAccess
        // Description: clears access to this store
        public int ClearAccess(int accessTag)
        {
            // Clears access through FileStoreAccess under the same lock. LastAccessTag keeps the
            // value that EnsureAccess last set.
            Service.Assert(accessTag != 0, this, "FileStore.ClearAccess: Store Access Tag not set");

            int iRet = winerror.ERROR_SUCCESS;
            
            {
                using (Lock l = new Lock(StoreMutex, StoreMutexName))
                {
                    iRet = FileStoreAccess.ClearStoreAccessInternal(accessTag);
                }
            }

            return iRet;
        }


        //
        // Method: IsDefenseEnabled
        // Description: returns true if Access Defense is active
        //
        public bool IsDefenseEnabled
        {
            get
            {
                // CompareExchange with both the new value and the comparand set to 1 never changes
                // the field: 1 stays 1 and 0 stays 0. It serves only as an atomic read.
                return Interlocked.CompareExchange(ref g_defenseEnabled, (long)1, (long)1) == (long)1;
            }
        }

        //
        // Method: DisableDefense
        // Description: disables Access Defense
        public int DisableDefense()
        {
            // Uses AccessTag1, not the tag last passed to EnsureAccess. It acts only when defense
            // is on, and the flag is cleared only when FileStoreAccess reports success. A second
            // call finds the flag off and returns success without calling anything.
            Service.Assert(AccessTag1 != 0, this, "FileStore.DisableDefense: Store Access Tag not set");

            int iRet = winerror.ERROR_SUCCESS;

            using (Lock l = new Lock(StoreMutex, StoreMutexName))
            {
                if (IsDefenseEnabled)
                {
                    iRet = FileStoreAccess.DisableStoreDefenseInternal(AccessTag1);
                    if (iRet == winerror.ERROR_SUCCESS)
                    {
                        Interlocked.Exchange(ref g_defenseEnabled, (long)0);
                    }
                }
            }

            return iRet;
        }

        //
        // Method: EnableDefense
        // Description: enables Access Defense
        public int EnableDefense()
        {
            // Mirrors DisableDefense and also passes the folder path. The flag is set only on
            // success, so a failed enable can be retried by calling again.
            Service.Assert(AccessTag1 != 0, this, "FileStore.EnableDefense: Store Access Tag not set");

            int iRet = winerror.ERROR_SUCCESS;
            
            using (Lock l = new Lock(StoreMutex, StoreMutexName))
            {
                if (IsDefenseEnabled == false)
                {
                    iRet = FileStoreAccess.EnableStoreDefenseInternal(AccessTag1, this.StorePath());
                    if (iRet == winerror.ERROR_SUCCESS)
                    {
                        Interlocked.Exchange(ref g_defenseEnabled, (long)1);
                    }
                }
            }
            
            return iRet;
        }

        /// <summary>
        /// Exposes the same mutex and label that every locked method here passes to Lock, so
        /// callers can group several store operations under one hold.
        /// </summary>
        public Mutex GetMutex()
        {
            return StoreMutex;
        }

        public string GetMutexName()
        {
            return StoreMutexName;
        }

        #endregion ISubStore

        /// <summary>
        /// An explicit static constructor, even an empty one, keeps the type from being marked
        /// beforefieldinit. g_defenseEnabled is therefore initialized when the type is first used.
        /// </summary>
        static FileStore()
        {
        }
    }
}
