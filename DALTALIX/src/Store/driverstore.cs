/*
 * Routes each store operation to a DALTALIX.DriverIO.FileSystem.FSFD driver object that holds the named
 * files. Reads and writes are serialized across processes by one named Global mutex. The defense
 * flag is static and guarded by a static monitor, so every DriverStore in the process sees the
 * same state. List temporarily changes the driver's state so the folder can be enumerated
 * directly, then changes it back. Copies share the stats tracker and access tags but open their
 * own driver object. Names are always converted in munged form when paths are built or entries are
 * listed.
 */
using System;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

using DALTALIX.Primitives;
using DALTALIX.Log;


namespace DALTALIX.Store
{
    //================================================================
    // DriverStore: provides a Driver-based key-value store
    //================================================================

    /// <summary>
    /// DriverStore class
    /// </summary>
    internal class DriverStore : ISubStore, IDisposable
    {
        /// <summary>
        /// This is static, so one lock serves every instance in the process. Both reads of the
        /// defense flag and every SetSSState sequence run under it, so a flag read never lands
        /// between the two calls of an enable or disable.
        /// </summary>
        private static object m_staticMonitor = new object();    // used to signal driver-defense state change
        /// <summary>
        /// Starts true. DisableDefense and EnableDefense change it, but only after their first
        /// SetSSState call succeeds. List reads it to decide whether it must switch the driver
        /// state around its enumeration.
        /// </summary>
        private static bool g_bDefenseEnabled = true;

        /// <summary>
        /// Holds the interprocess mutex shared by all DriverStore instances. It is created on first
        /// use through DriverMutex.
        /// </summary>
        internal static class HideDriverMutex
        {
            /// <summary>
            /// Assigned by CreateMutex. DriverMutex reads it and creates the mutex when it is still
            /// null.
            /// </summary>
            internal static volatile Mutex g_DriverMutex;   // interprocess lock for the driver store

            /// <summary>
            /// Creates or opens the named mutex and grants FullControl to the World SID, so
            /// processes running under other accounts can open the same lock. initiallyOwned is
            /// false, so no thread holds the mutex after this call. mutexExisted is not read,
            /// because the same handle serves whether this process created the mutex or opened it.
            /// </summary>
            internal static Mutex CreateMutex()
            {
                MutexSecurity sec = new MutexSecurity();
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                sec.AddAccessRule(new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow));

                bool mutexExisted = false;

                // The "Global\" prefix puts the name in the machine-wide namespace, so processes
                // in different sessions get the same kernel object.
                g_DriverMutex = new Mutex(false, @"Global\{B7628DDA-7EA2-4AD3-B7D5-90CFBEE01F4D}.DriverStore.", out mutexExisted, sec);

                return g_DriverMutex;

            }
        }

        private DALTALIX.DriverIO.FileSystem.FSFD m_driver;
        private StoreStats m_statsTracker;

        /// <summary>
        /// Throws ArgumentException unless the common module reports that it is authenticated. The
        /// access tags are stored as given, and LastAccessTag starts at 0 until EnsureAccess
        /// records one.
        /// </summary>
        public DriverStore(string description, int accessTag1, int accessTag2)
        {
            if (!DALTALIX.Auth.CommonModule.Instance.IsAuthenticated())
                throw new ArgumentException("DriverStore: Common Module is not authenticated");

            LastAccessTag = 0;
            AccessTag1 = accessTag1;
            AccessTag2 = accessTag2;
            m_driver = new DALTALIX.DriverIO.FileSystem.FSFD(description);
            m_statsTracker = new StoreStats(description);
        }

        /// <summary>
        /// This copy constructor also checks authentication. It shares the source's StoreStats
        /// instance, so activity from both objects lands in one tracker. It opens a new driver
        /// object under the new description, so disposing either copy leaves the other's driver
        /// untouched.
        /// </summary>
        public DriverStore(DriverStore source, string description)
        {
            if (!DALTALIX.Auth.CommonModule.Instance.IsAuthenticated())
                throw new ArgumentException("DriverStore: Common Module is not authenticated");

            LastAccessTag = source.LastAccessTag;
            AccessTag1 = source.AccessTag1;
            AccessTag2 = source.AccessTag2;
            m_statsTracker = source.m_statsTracker;
            m_driver = new DALTALIX.DriverIO.FileSystem.FSFD(description);
        }

        /// <summary>
        /// Returns the process-wide interprocess mutex and creates it on the first call.
        /// </summary>
        internal static Mutex DriverMutex
        {
            get
            {
                return (HideDriverMutex.g_DriverMutex == null) ? HideDriverMutex.CreateMutex() : HideDriverMutex.g_DriverMutex;
            }
        }
        /// <summary>
        /// A label passed to Lock together with the mutex. The OS-level mutex name is the one set
        /// in CreateMutex, not this string.
        /// </summary>
        internal static string DriverMutexName
        {
            get
            {
                return "DriverStoreMutex";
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
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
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
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (m_driver != null)
                    {
                        // Dropping the reference after disposal means a repeated Dispose has
                        // nothing left to release, even apart from the disposed flag.
                        m_driver.Dispose();
                        m_driver = null;
                    }
                }

                // Note disposing has been done.
                disposed = true;
            }
        }
        // IDisposable - end

        //================================================================

        #region ISubStore

        //
        // Property: Copy
        // Description: return a copy of the current class
        public ISubStore Copy(string description)
        {
            // Goes through the copy constructor, so the result shares tags and stats with this
            // instance but gets its own driver object.
            return new DriverStore(this, description);
        }

        //
        // Property: StatsTracker
        // Description: returns a reference to the StoreStats class used to track stats
        //
        public StoreStats StatsTracker
        {
            get { return m_statsTracker; }
        }

        //
        // Method: Cleanup
        // Description: this method exists to interface with the trusted driver.  it instructs the driver to clear its files
        //
        public int Cleanup()
        {
            // NOTE: not needed
            return winerror.ERROR_SUCCESS;
        }

        // 
        // Method: IsAvailable
        // Description: returns true is substore is available to be used
        //
        public bool IsAvailable()
        {
            // Any exception thrown while the driver is queried is swallowed and reported as false.
            // Callers therefore get "unavailable" rather than an exception when the driver cannot
            // be reached.
            try
            {
                return m_driver.IsRunning();
            }
            catch { }

            return false;
        }

        //
        // Property: MungeBuffer
        // Description: returns the munge buffer
        //
        public byte[] MungeBuffer
        {
            // No key buffer is exposed for this store. Even so, IsStoreMunged reports true, and
            // GetFilePath and List always convert names in munged form.
            get { return null; }
        }

        //
        // Property: IsStoreMunged
        // Description: returns true is DAT Munge is active for this store
        //
        public bool IsStoreMunged
        {
            get { return true; }
        }

        //
        // Method: Size
        // Description: gets file size
        //
        public int Size(string fileName, out int size)
        {
            size = 0;
            // Size is not wrapped in the interprocess lock. Only Read and Write take DriverMutex
            // here.
            return m_driver.StoreFileSize(fileName, out size);
        }

        //
        // Method: Delete
        // Description: clears a key and its value
        //
        public int Delete(string fileName)
        {
            // Like Size, Delete calls the driver directly and does not take the interprocess lock.
            return m_driver.StoreFileDelete(fileName);
        }

        //
        // Method: Read
        // Description: gets a value
        //
        public int Read(string fileName, out UnmanagedMemory buffer)
        {
            // The read runs while DriverMutex is held, so it cannot interleave with a write from
            // another process that uses the same lock.
            using (Lock l = new Lock(DriverMutex, DriverMutexName))
            {
                return m_driver.StoreFileRead(fileName, out buffer);
            }
        }
        /// <summary>
        /// Copies the unmanaged result into a new managed array of temp.Size bytes. On any failure
        /// code, buffer stays null.
        /// </summary>
        public int Read(string fileName, out byte[] buffer)
        {
            buffer = null;
            UnmanagedMemory temp;
            int ret = Read(fileName, out temp);
            if (ret == winerror.ERROR_SUCCESS)
            {
                buffer = new byte[temp.Size];
                temp.CopyToBuffer(buffer);
            }

            return ret;
        }

        //
        // Method: ReadRaw
        // Description: Read without any de-obfuscation
        //
        public int ReadRaw(string fileName, out UnmanagedMemory buffer)
        {
            // ReadRaw and Read take the same path here, so both overloads return exactly what the
            // driver hands back.
            return Read(fileName, out buffer);
        }
        public int ReadRaw(string fileName, out byte[] buffer)
        {
            return Read(fileName, out buffer);
        }

        //
        // Method: Write
        // Description: sets a value for a key
        //
        public int Write(string fileName, int size, UnmanagedMemory buffer)
        {
            // The write is serialized with reads and writes in every process through the shared
            // Global mutex.
            using (Lock l = new Lock(DriverMutex, DriverMutexName))
            {
                return m_driver.StoreFileWrite(fileName, size, buffer);
            }
        }

        public int Write(string fileName, int size, byte[] buffer)
        {
            // The caller's array is copied into an unmanaged block of size bytes before the lock
            // is taken, so the lock covers only the driver call.
            using(UnmanagedMemory temp = new UnmanagedMemory(size))
            {
                temp.FillBuffer(0, buffer, 0, size - 1);

                 using (Lock l = new Lock(DriverMutex, DriverMutexName))
                 {
                    return m_driver.StoreFileWrite(fileName, size, temp);
                }
            }
        }

        //
        // Method: DeleteAll
        // Description: clears the entire store
        //
        public int DeleteAll(bool bUninstall)
        {
            // The uninstall flag goes to the driver unchanged. No lock is taken here.
            return m_driver.StoreDeleteAll(bUninstall);
        }

        //
        // Method: StorePath
        // Description: gets the path to this store
        //
        public string StorePath()
        {
            // The return code of GetSSPath is not checked. The method returns whatever string the
            // driver wrote to ss_path.
            m_driver.GetSSPath(out string ss_path);
            return ss_path;
        }

        public string GetFilePath(string fileName)
        {
            // Names are always converted with munging on. This matches List's UnConvertName(...,
            // true), so a name returned by List maps back to the same file here.
            string baseName = StoreCommon.ConvertName(fileName, true);
            return Path.Combine(StorePath(), baseName);
        }

        //
        // Property: AccessTag1
        //
        public int AccessTag1 { get; private set; }

        //
        // Property: AccessTag2
        //
        public int AccessTag2 { get; private set; }

        //
        // Property: LastAccessTag
        //
        public int LastAccessTag { get; private set; }

        //
        // Method: EnsureAccess
        // Description: ensures access to this store
        public int EnsureAccess(int accessTag)
        {
            // Only records the tag. No access change is made for the driver store, and ClearAccess
            // likewise returns success without doing anything.
            LastAccessTag = accessTag;
            return winerror.ERROR_SUCCESS;
        }

        //
        // Method: ClearAccess
        // Description: clears access to this store
        public int ClearAccess(int accessTag)
        {
            return winerror.ERROR_SUCCESS;
        }


        //
        // Method: IsDefenseEnabled
        // Description: returns true if Access Defense is active
        //
        public bool IsDefenseEnabled
        {
            get
            {
                // The flag is read under the same monitor that the enable and disable sequences
                // hold, so the value seen is one left by a completed sequence.
                lock (m_staticMonitor)
                {
                    return g_bDefenseEnabled;
                }
            }
        }

        //
        // Method: DisableDefense
        // Description: disables Access Defense
        public int DisableDefense()
        {
            lock (m_staticMonitor)
            {
                // Sends two driver state codes in order. The second is sent only if the first
                // succeeds, and in that case the flag is cleared whatever the second call returns.
                // The return value is the code of the last call made.
                int iRet = m_driver.SetSSState(3758101138);
                if (iRet == winerror.ERROR_SUCCESS)
                {
                    iRet = m_driver.SetSSState(3179316099);
                    g_bDefenseEnabled = false;
                }
                return iRet;
            }
        }
        //
        // Method: EnableDefense
        // Description: enables Access Defense
        public int EnableDefense()
        {
            lock (m_staticMonitor)
            {
                // Mirrors DisableDefense with its own pair of codes. The flag is set back to true
                // once the first call succeeds, and the last call's code is returned.
                int iRet = m_driver.SetSSState(3522867393);
                if (iRet == winerror.ERROR_SUCCESS)
                {
                    iRet = m_driver.SetSSState(3196093315);
                    g_bDefenseEnabled = true;
                }
                return iRet;
            }
        }

        //
        // Method: List
        // Description: get a list of files in the store
        //
        public int List(out string[] fileList)
        {
            // When defense is on, List sends the same first code that DisableDefense uses,
            // enumerates the folder, then sends the same first code that EnableDefense uses. When
            // defense is off, the folder is read directly with no state change.
            int iRet = winerror.ERROR_SUCCESS;

            fileList = null;
            string dirPath = StorePath();
            lock (m_staticMonitor)
            {
                if (g_bDefenseEnabled)
                {
                    iRet = m_driver.SetSSState(3758101138);
                }
            }

            if (iRet == winerror.ERROR_SUCCESS)
            {
                // An exception from Directory.GetFiles is not caught in this method and reaches
                // the caller.
                string[] names = Directory.GetFiles(dirPath);
                lock (m_staticMonitor)
                {        
                    if (g_bDefenseEnabled)
                    {
                        // The flag is read again under the lock rather than reused from before the
                        // enumeration, so the restore step follows whatever state the flag holds
                        // now.
                        iRet = m_driver.SetSSState(3522867393);
                    }
                }

                if (iRet == winerror.ERROR_SUCCESS)
                {
                    // Each on-disk name is turned back into a logical name with munging on. On any
                    // failing SetSSState, fileList stays null and the error code is returned after
                    // it is logged.
                    fileList = new string[names.Length];
                    for (int i = 0; i < names.Length; i++)
                    {
                        string name = StoreCommon.UnConvertName(Path.GetFileName(names[i]), true);
                        fileList[i] = name;
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.Store, "DriverStore.List: failed SSState On - error {0}", iRet);
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Store, "DriverStore.List: failed SSState off - error {0}", iRet);
            }

            return iRet;
        }

        /// <summary>
        /// Exposes the same mutex and label that Read and Write pass to Lock, so callers can group
        /// several operations under one hold.
        /// </summary>
        public Mutex GetMutex()
        {
            return DriverMutex;
        }

        public string GetMutexName()
        {
            return DriverMutexName;
        }

        #endregion ISubStore
    }
}
