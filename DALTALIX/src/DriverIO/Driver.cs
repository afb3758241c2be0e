/*
 * Manages handles to device drivers and reports on them. Each Driver instance opens a device
 * lazily and sends synchronous control requests, and it is filed in a static, lock-guarded
 * registry keyed by name from construction until Dispose. StartIOCtl and CompleteIOCtl must be
 * called in pairs around each request so that its timing feeds per-driver and per-request
 * counters, which ToXml writes out. Auth builds a hashed authentication block over request data.
 * The static helpers check, install, disable and remove driver services, network components,
 * control-set registry values and INF files in Windows directories.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

using DALTALIX.ServiceControl;
using DALTALIX.Log;
using DALTALIX.Auth;
using DALTALIX.Configuration;
using DALTALIX.Native.Win32;

using csnetcfg;
using DALTALIX.Collections.Generic;

namespace DALTALIX.DriverIO
{
  public class Driver : IDisposable
  {
    #region public data
    /// <summary>
    /// Not read anywhere in this class.
    /// </summary>
    public static uint SUGGESTED_WAIT_TIME = 300000;
    /// <summary>
    /// Spare bytes added to a reply buffer beyond the records a request expects.
    /// </summary>
    public const int OVERAGE = 256;
    #endregion

    #region private data
    /// <summary>
    /// Null until Open runs and again after Close; Open only creates a new handle when m_bOpen is
    /// false.
    /// </summary>
    private SafeFileHandle m_handle;
    private string m_user = null;
    private string m_sName;
    private bool m_bOpen;
    /// <summary>
    /// Goes up in StartIOCtl and down in CompleteIOCtl, so it holds how many requests on this
    /// instance are still open, not a running total.
    /// </summary>
    private long m_totalIOCtl;
    #endregion

    /// <summary>
    /// Registers the instance under sName right away, so RemoveDriver can find it later only while
    /// Name still equals sName.
    /// </summary>
    public Driver(string userDescription, string sName)
    {
      m_sName = sName;
      m_bOpen = false;
      m_handle = null;
      m_user = userDescription;
      AddDriver(this);
    }

    #region disposable

    private bool disposed = false;
    private string m_curIOCtlName = string.Empty;
    private DateTime m_startIOCtl = DateTime.MinValue;
    /// <summary>
    /// Holds the outer request's name and start time while a nested request runs; StartIOCtl pushes
    /// and CompleteIOCtl pops.
    /// </summary>
    Stack<KeyValuePair<string, DateTime>> m_IOCtlNameStack = new Stack<KeyValuePair<string, DateTime>>();

    /// <summary>
    /// While the instance is in the static m_drivers list that list keeps it reachable, so this
    /// finalizer can only run after Dispose has removed it.
    /// </summary>
    ~Driver()
    {
      Dispose(false);
    }

    /// <summary>
    /// Only the explicit Dispose path unregisters and closes the handle; the finalizer path touches
    /// no managed objects and only marks the instance disposed. The disposed flag makes repeated
    /// calls harmless.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          RemoveDriver(this);
          Close();
        }
        disposed = true;
      }
    }
    #endregion

    #region Accessors

    SafeFileHandle DriverHandle { get { return m_handle; } }
    public string Name { get { return m_sName; } }
    public string UserDescription { get { return m_user; } }
    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion

    /// <summary>
    /// DeviceNameToID undoes this: "\\DEVICE\\" is 8 characters, so "Foo" becomes "\DEVICE\Foo" and
    /// Substring(8) gives back "Foo".
    /// </summary>
    public static string IDToDeviceName(string id)
    {
      return "\\DEVICE\\" + id;
    }

    public static string DeviceNameToID(string name)
    {
      // Throws when name is shorter than 8 characters; it does not check that the prefix is really
      // there.
      return name.Substring(8);
    }

    /// <summary>
    /// One lock for the guid cache, the instance registry and all counters; Monitor locks are
    /// re-entrant, so ToXml can call DriverHandleCount and the counter writers while it holds this
    /// lock.
    /// </summary>
    private static object m_monitor = new object();
    public static NoThrowDictionary<string, string> driverGuids = new NoThrowDictionary<string, string>();

    /// <summary>
    /// Reads the DeviceClass registry value once per key and caches it. The code treats a null from
    /// the dictionary indexer as a missing key. Only non-empty results are cached, so a key without
    /// a value goes back to the registry on every call.
    /// </summary>
    public static void GetGuidForDriver(string szKeyName, ref string szGuid)
    {
      szGuid = string.Empty;
      lock (m_monitor)
      {
        szGuid = driverGuids[szKeyName];

        if (string.IsNullOrEmpty(szGuid) && !driverGuids.ContainsKey(szKeyName))
        {
          szGuid = RegHelper.GetRegistryString(szKeyName, "DeviceClass", string.Empty);

          if (!string.IsNullOrEmpty(szGuid))
          {
            driverGuids.Add(szKeyName, szGuid);
          }
        }
      }
    }

    #region device open/close

    /// <summary>
    /// The first call creates the handle with read/write access and no sharing. m_bOpen is set
    /// whether or not creation succeeded, so the result is decided only by the handle checks below;
    /// true means a usable handle.
    /// </summary>
    public virtual bool Open(string driverName)
    {
      if (!m_bOpen)
      {
        m_handle = kernel.CreateFile(driverName,
                            kernel.AccessMask.GENERIC_READ_WRITE, // the device must be opened while specifying at least either this flag for both write and read access
                            FileShare.None,
                            IntPtr.Zero,
                            FileMode.Open,              // for normal devices only that already exist
                            FileAttributes.Normal,
                            IntPtr.Zero);

        m_sName = driverName;
        m_bOpen = true;
      }

      // The handle is tested three ways, and the third compares the raw value against
      // INVALID_HANDLE_VALUE.
      if (!m_handle.IsInvalid && !m_handle.IsClosed && !Primitives.Conversion.IntPtrEqual(m_handle.DangerousGetHandle(), -1))  // INVALID_HANDLE_VALUE is -1
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Nulling the handle and clearing m_bOpen lets a later Open or Control create a fresh handle.
    /// </summary>
    public virtual void Close()
    {
      if (m_handle != null && !m_handle.IsInvalid && !m_handle.IsClosed)
      {
        m_handle.Close();
      }
      m_bOpen = false;

      m_handle = null;
    }
    #endregion device open/close
    #region IOCTL Processing

    /// <summary>
    /// Returns 0 on success or the Win32 error from GetLastWin32Error on failure. Opens the device
    /// by Name first if no handle is open. The null overlapped argument makes the call block until
    /// the driver completes it.
    /// </summary>
    public int Control(uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
                        IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned)
    {
      int eval = 0;

      if (!m_bOpen)
      {
        Open(Name);
      }

      if (!kernel.DeviceIoControl(
        DriverHandle,        // device to be queried
        dwIoControlCode,     // operation to perform
        lpInBuffer, nInBufferSize,        // input buffer
        lpOutBuffer, nOutBufferSize,      // output buffer
        out lpBytesReturned, // # bytes returned
        (IntPtr)0))         // synchronous I/O
      {
        eval = Marshal.GetLastWin32Error();
      }
      return eval;
    }
    #endregion IOCTL processing
    #region IOCTL Profiling

    /// <summary>
    /// Begins timing a request. If another request is already being timed on this instance, its
    /// name and start time are pushed so they come back when the inner request completes. Example:
    /// Start("A") then Start("B") pushes A, so B is now current.
    /// </summary>
    public void StartIOCtl(string curIOCtl)
    {
      Service.Assert(!string.IsNullOrEmpty(curIOCtl), LogCat.Authentication, "curIOCtl parameter is null or empty");
      m_totalIOCtl++;
      if (m_startIOCtl != DateTime.MinValue)
      {
        lock (m_IOCtlNameStack)
        {
          m_IOCtlNameStack.Push(new KeyValuePair<string, DateTime>(m_curIOCtlName, m_startIOCtl));
        }
      }

      m_curIOCtlName = curIOCtl;
      m_startIOCtl = DateTime.Now;
    }

    /// <summary>
    /// Ends the innermost timed request, keeps its name and times as the "last" values, and
    /// restores the outer request from the stack or clears the current one. The finished request
    /// then goes into the global summary. Continuing the example, completing B records B and makes
    /// A current again.
    /// </summary>
    public void CompleteIOCtl()
    {
      Service.Assert(!string.IsNullOrEmpty(m_curIOCtlName), LogCat.Authentication, "m_curIOCtlName is null or empty in CompleteIOCtl");
      m_totalIOCtl--;
      m_lastIOCtlName = m_curIOCtlName;
      m_lastStartIOCtl = m_startIOCtl;
      m_lastEndIOCtl = DateTime.Now;
      lock (m_IOCtlNameStack)
      {
        if (m_IOCtlNameStack.Count > 0)
        {
          KeyValuePair<string, DateTime> pair = m_IOCtlNameStack.Pop();
          m_curIOCtlName = pair.Key;
          m_startIOCtl = pair.Value;
        }
        else
        {
          m_curIOCtlName = string.Empty;
          m_startIOCtl = DateTime.MinValue;
        }
      }

      // AddIOCtlToSummary takes m_monitor; the values passed are locals of this instance that were
      // set above.
      AddIOCtlToSummary(this, m_lastIOCtlName, m_lastStartIOCtl, m_lastEndIOCtl);
    }

    string m_lastIOCtlName = string.Empty;
    DateTime m_lastStartIOCtl = DateTime.MinValue;
    DateTime m_lastEndIOCtl = DateTime.MinValue;

    public string CurIOCtl { get { return m_curIOCtlName; } }

    #endregion IOCTL Profiling
    #region Authentication

    /// <summary>
    /// Copies len bytes without checking bounds and returns the offset just past them, so calls can
    /// be chained to append fields one after another.
    /// </summary>
    internal static int CopyBuffer(byte[] outputBuf, int outOffset, byte[] buffer, int start, int len)
    {
      int i;

      for (i = 0; i < len; i++)
      {
        outputBuf[outOffset + i] = buffer[start + i];
      }

      return outOffset + len;
    }

    /// <summary>
    /// Fills AuthData with a version, the wait time, the current time and a hash (Mic). The hash
    /// covers the request bytes followed by those fields, a 20-byte value derived from the first 10
    /// characters of DriverGuid, and a fixed 16-byte array. DriverGuid must have at least 10
    /// characters, or indexing it throws.
    /// </summary>
    internal static void Auth(string DriverGuid, byte[] IoctlData, int IoctlOffset, int IoctlDataLen,
                              uint Maxwait, ref AUTHENTICATION AuthData)
    {
      if (!CommonModule.Instance.IsAuthenticated())
      {
        throw new ArgumentException("Driver: Common Module is not authenticated");
      }

      if (string.IsNullOrEmpty(DriverGuid))
      {
        throw new ArgumentException("Driver: Driver Guid is empty");
      }

      // Ten UTF-16 code units of the guid string are changed element by element and then written
      // out as 20 bytes.
      UInt16[] WideGuid = new UInt16[10];

      byte[] wByteBuf = new byte[20];

      byte[] ModuleGuid = new byte[] {   // placeholder
                                              0x00, 0x00, 0x00, 0x00,
                                              0x00, 0x00, 0x00, 0x00,
                                              0x00, 0x00, 0x00, 0x00,
                                              0x00, 0x00, 0x00, 0x00
                                            };

      int ModuleGuidLen = 16;
      DateTime SystemTime;
      int DataLen;
      int i;
      byte[] TempBuf;

      for (i = 0; i < 10; i++)
      {
        WideGuid[i] = DriverGuid[i];
      }

      WideGuid[0]++;         // Add 1 to first element
      WideGuid[2]--;         // Subtract 1 from third element
      WideGuid[2]--;         // Subtract 1 from third element
      WideGuid[3] = (ushort)~WideGuid[3];        // Negate value of fourth element
      WideGuid[4]++;         // Add 1 to fifth element
      WideGuid[5]++;         // Add 1 to sixth element
      WideGuid[6]--;         // Subtract 1 from seventh element

      int j = 0, k = 0;
      // Writes each 16-bit value low byte first; for example 0x0041 becomes 0x41, 0x00.
      for (j = 0; j < WideGuid.Length; j++)
      {
        wByteBuf[k] = (byte)(WideGuid[j] & 0xff);
        k++;
        wByteBuf[k] = (byte)((WideGuid[j] & 0xff00) >> 8);
        k++;
      }

      AuthData.AuthenticationVersion = 0x00000001;

      AuthData.MaxWait = Maxwait;
      SystemTime = DateTime.Now;

      AuthData.SystemTime = SystemTime.ToFileTime();
      DataLen = 0;

      // The buffer is sized with the struct size rather than the exact sum of the fields written,
      // so DataLen, not Buffer.Length, marks how many bytes are hashed.
      byte[] Buffer = new byte[IoctlDataLen + Marshal.SizeOf(typeof(AUTHENTICATION)) + 20 + ModuleGuidLen];
      DataLen = (int)0;
      DataLen = CopyBuffer(Buffer, 0, IoctlData, IoctlOffset, IoctlDataLen);

      TempBuf = BitConverter.GetBytes(AuthData.AuthenticationVersion);
      DataLen = CopyBuffer(Buffer, DataLen, TempBuf, 0, TempBuf.Length);

      TempBuf = BitConverter.GetBytes(AuthData.MaxWait);
      DataLen = CopyBuffer(Buffer, DataLen, TempBuf, 0, TempBuf.Length);

      // SystemTime is cast to long so that exactly 8 bytes are appended, in the same order as it
      // was written.
      TempBuf = BitConverter.GetBytes((long)AuthData.SystemTime);
      DataLen = CopyBuffer(Buffer, DataLen, TempBuf, 0, TempBuf.Length);

      DataLen = CopyBuffer(Buffer, DataLen, wByteBuf, 0, wByteBuf.Length);
      DataLen = CopyBuffer(Buffer, DataLen, ModuleGuid, 0, ModuleGuid.Length);

      byte[] bufferHash;
      Secure.GetBufferHash(Buffer, 0, DataLen, out bufferHash);
      AuthData.Mic = bufferHash;
    }
    #endregion authentication
    #region Driver Management

    /// <summary>
    /// Maps a driver name to every live instance using that name; lists are created on first use
    /// and stay in the map even when they become empty.
    /// </summary>
    static NoThrowDictionary<string, List<Driver>> m_drivers = new NoThrowDictionary<string, List<Driver>>();
    /// <summary>
    /// Counts every instance ever constructed and is never decremented.
    /// </summary>
    public static long g_totalDrivers = 0;

    /// <summary>
    /// Called from the constructor under m_monitor. Adds the instance to its name's list and bumps
    /// the lifetime counter for its (name, description) pair. Setting that counter's Count to 1
    /// stamps its first-seen time.
    /// </summary>
    static void AddDriver(Driver driver)
    {
      lock (m_monitor)
      {
        g_totalDrivers++;
        // The code relies on the indexer returning null for a name not yet added.
        List<Driver> driverList = m_drivers[driver.Name];

        if (driverList == null)
        {
          driverList = new List<Driver>();
          m_drivers.Add(driver.Name, driverList);
        }

        driverList.Add(driver);
        ItemCounter driverCounter = new ItemCounter(driver.Name, driver.UserDescription);
        ItemCounter savedCounter = m_driverCounters[driverCounter];
        if (savedCounter == null)
        {
          m_driverCounters.Add(driverCounter, driverCounter);
          savedCounter = driverCounter;
        }
        savedCounter.Count++;
      }
    }

    /// <summary>
    /// Looks the instance up by its current Name. If Open has since replaced that name, the list
    /// found is not the one it was added to and the asserts fire.
    /// </summary>
    static void RemoveDriver(Driver driver)
    {
      lock (m_monitor)
      {
        List<Driver> driverList = m_drivers[driver.Name];

        Service.Assert(driverList != null, LogCat.Authentication, "driver '{0}' not found", driver.Name);
        Service.Assert(driverList.Contains(driver), LogCat.Authentication, "found driver list does not contain driver '{0}'", driver.Name);

        driverList.Remove(driver);
      }
    }

    /// <summary>
    /// Sums all live instances across all names; empty lists add 0.
    /// </summary>
    public static int DriverHandleCount
    {
      get
      {
        lock (m_monitor)
        {
          int drivers = 0;
          foreach (KeyValuePair<string, List<Driver>> driverList in m_drivers)
            drivers += driverList.Value.Count;

          return drivers;
        }
      }
    }

    public static int DriverCount(string name)
    {
      lock (m_monitor)
      {
        List<Driver> driverList = m_drivers[name];
        if (driverList != null)
          return driverList.Count;

        return 0;
      }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can walk it while other threads add or
    /// remove instances.
    /// </summary>
    public static List<Driver> DriverList(string name)
    {
      lock (m_monitor)
      {
        List<Driver> driverList = new List<Driver>();
        List<Driver> driverListReference = m_drivers[name];
        if (driverListReference != null)
          foreach (Driver driver in driverListReference)
            driverList.Add(driver);
        return driverList;
      }
    }

    public static void DisplayDriverHandles()
    {
      lock (m_monitor)
      {
        foreach (KeyValuePair<string, List<Driver>> driverList in m_drivers)
        {
          foreach (Driver driver in driverList.Value)
          {
            Service.Log.Write(LogSeverity.Detail, LogCat.Authentication, "Driver: {0} -> {1}, curIoctl: '{2}'",
              driver.Name, driver.UserDescription, driver.CurIOCtl);
          }
        }
      }
    }

    /// <summary>
    /// Appends a DriverList element with global totals and one Driver element per live instance. It
    /// also appends the InstanceList and IOCTLSummary elements beside it under parent. Any
    /// exception is logged and swallowed, so parent may be left with a partial tree.
    /// </summary>
    public static void ToXml(XmlNode parent)
    {
      XmlNode driversNode = XmlHelper.AddElement("DriverList", null, parent);
      try
      {
        lock (m_monitor)
        {
          XmlHelper.AddAttributeAsInt("Count", DriverHandleCount, driversNode);
          XmlHelper.AddAttributeAsInt("TypeCount", m_drivers.Count, driversNode);
          XmlHelper.AddAttributeAsDate("CurrentTime", DateTime.Now, driversNode, false);
          XmlHelper.AddAttributeAsLong("AllocatedDrivers", g_totalDrivers, driversNode);
          XmlHelper.AddAttributeAsLong("TotalIOCTL", g_totalIOCTL, driversNode);
          foreach (KeyValuePair<string, List<Driver>> driverList in m_drivers)
          {
            foreach (Driver driver in driverList.Value)
            {
              XmlNode driverNode = XmlHelper.AddElement("Driver", null, driversNode);
              XmlHelper.AddAttribute("Name", driver.Name, driverNode);
              XmlHelper.AddAttribute("Description", driver.UserDescription, driverNode);
              XmlHelper.AddAttributeAsBool("Open", driver.m_bOpen, driverNode);
              XmlHelper.AddAttributeAsLong("Count", driver.m_totalIOCtl, driverNode);
              if (!string.IsNullOrEmpty(driver.CurIOCtl))
              {
                XmlHelper.AddAttribute("Current", driver.CurIOCtl, driverNode);
                XmlHelper.AddAttributeAsDate("curStartTime", driver.m_startIOCtl, driverNode, false);
                // Shows how long the request still in flight has been running, measured from its
                // start to now.
                TimeSpan curTime = Helper.TimeDiff(DateTime.Now, driver.m_startIOCtl);
                XmlHelper.AddAttributeAsLong("curTime", (long)curTime.TotalMilliseconds, driverNode);
              }

              if (!string.IsNullOrEmpty(driver.m_lastIOCtlName))
              {
                XmlHelper.AddAttribute("Last", driver.m_lastIOCtlName, driverNode);
                XmlHelper.AddAttributeAsDate("LastStartTime", driver.m_lastStartIOCtl, driverNode, false);
                TimeSpan lastTime = Helper.TimeDiff(driver.m_lastEndIOCtl, driver.m_lastStartIOCtl);
                // The end time is written only when the last request took more than one second;
                // LastTime in milliseconds is always written.
                if (lastTime.TotalSeconds > 1)
                  XmlHelper.AddAttributeAsDate("LastEndTime", driver.m_lastEndIOCtl, driverNode, false);

                XmlHelper.AddAttributeAsLong("LastTime", (long)lastTime.TotalMilliseconds, driverNode);
              }
              else
                Service.Log.Write(LogSeverity.Warn, LogCat.Authentication, "Driver.ToXml, driver.m_totalIOCtl <= 1");
            }
          }

          ItemCountersToXml(m_driverCounters, "InstanceList", parent);
          IoctlCountersToXml(g_ioctlCounters, "IOCTLSummary", parent);
        }
      }
      catch (Exception e)
      {
        Service.Log.Write(LogSeverity.Error, LogCat.Authentication,
            e, "Driver.ToXml");
      }
    }
    #endregion
    #region DriverSummary

    /// <summary>
    /// Both dictionaries use the value itself as its own key; the comparers match on (Key, Key2),
    /// so a new probe object finds the stored counter with the same names.
    /// </summary>
    static NoThrowDictionary<ItemCounter, ItemCounter> m_driverCounters = new NoThrowDictionary<ItemCounter, ItemCounter>(ItemCounter.ItemComparer);
    static NoThrowDictionary<IOCtlCounter, IOCtlCounter> g_ioctlCounters = new NoThrowDictionary<IOCtlCounter, IOCtlCounter>(IOCtlCounter.IOCTLComparer);
    public static long g_totalIOCTL = 0;

    /// <summary>
    /// Counts how often a (Key, Key2) pair was seen, with first and last timestamps kept by the
    /// Count setter.
    /// </summary>
    internal class ItemCounter : ICloneable
    {
      ulong m_count;

      public ItemCounter(string key, string key2)
      {
        Key = key;
        Key2 = key2;
        m_count = 0;
      }

      public ItemCounter(ItemCounter source)
      {
        Key = source.Key;
        Key2 = source.Key2;
        m_count = source.Count;
        First = source.First;
        Last = source.Last;
      }

      #region ICloneable Members

      public virtual object Clone()
      {
        return new ItemCounter(this);
      }

      #endregion

      public string Key { get; private set; }
      public string Key2 { get; private set; }
      /// <summary>
      /// Every set stamps Last with the current time; a set to exactly 1 also stamps First. The
      /// callers increment by one, so First marks the first occurrence.
      /// </summary>
      public ulong Count
      {
        get { return m_count; }
        set
        {
          if (value == 1)
          {
            First = DateTime.Now;
          }
          Last = DateTime.Now;
          m_count = value;
        }
      }
      public DateTime Last { get; private set; }
      public DateTime First { get; private set; }

      public virtual XmlNode ToXml(XmlNode parent)
      {
        XmlNode node = XmlHelper.AddElement("Counter", null, parent);
        XmlHelper.AddAttribute("Name", Key, node);
        XmlHelper.AddAttribute("Description", Key2, node);
        XmlHelper.AddAttributeAsUInt64("Count", Count, node);
        XmlHelper.AddAttributeAsDate("FirstSeen", First, node, false);
        XmlHelper.AddAttributeAsDate("LastSeen", Last, node, false);

        return node;
      }

      public static IEqualityComparer<ItemCounter> ItemComparer { get { return new Comparer(); } }

      protected class Comparer : IEqualityComparer<ItemCounter>
      {
        #region IEqualityComparer<ItemCounter> Members

        /// <summary>
        /// Key and Key2 must both be non-null, or hashing throws.
        /// </summary>
        public int GetHashCode(ItemCounter ec)
        {
          return ec.Key.GetHashCode() ^ ec.Key2.GetHashCode();
        }

        public bool Equals(ItemCounter ecA, ItemCounter ecB)
        {
          if (string.Compare(ecA.Key, ecB.Key) == 0 &&
              string.Compare(ecA.Key2, ecB.Key2) == 0)
            return true;
          return false;
        }

        #endregion
      }
    }

    /// <summary>
    /// One latency range in milliseconds with inclusive ends; it records how many times fell inside
    /// it and the most recent one.
    /// </summary>
    internal class BucketTimes
    {
      public BucketTimes(ulong start, ulong end)
      {
        Start = start;
        End = end;
      }

      public ulong Start { get; set; }

      public ulong End { get; set; }

      public int Count { get; set; }

      public DateTime Last { get; set; }

      public ulong LastTime { get; set; }

      /// <summary>
      /// Times outside [Start, End] are ignored, so each bucket only sees its own range.
      /// </summary>
      public void AddToBuckets(ulong time, DateTime itemTime)
      {
        if (time >= Start && time <= End)
        {
          Count++;
          Last = itemTime;
          LastTime = time;
        }
      }
    }

    /// <summary>
    /// An ItemCounter for one (driver name, request name) pair that also tracks last, maximum and a
    /// smoothed average duration, plus a histogram over five ranges.
    /// </summary>
    internal class IOCtlCounter : ItemCounter
    {
      public const ulong AVERAGE_OVER = 10;
      List<BucketTimes> buckets = new List<BucketTimes>();

      public IOCtlCounter(string key, string key2)
        : base(key, key2)
      {
        MaxTime = 0;
        MaxAt = DateTime.MinValue;
        AvgTime = 0;
        // The bounds 0–10, 11–100, 101–1000, 1001–10000 and 10001 up adjoin without gaps or
        // overlap, so each whole-millisecond time lands in exactly one bucket.
        BucketTimes b = new BucketTimes(0, AVERAGE_OVER);
        buckets.Add(b);
        b = new BucketTimes(AVERAGE_OVER + 1, 100);
        buckets.Add(b);
        b = new BucketTimes(101, 1000);
        buckets.Add(b);
        b = new BucketTimes(1001, 10000);
        buckets.Add(b);
        b = new BucketTimes(10001, unchecked((ulong)Int64.MaxValue));
        buckets.Add(b);
      }

      public IOCtlCounter(IOCtlCounter source)
        : base(source)
      {
        MaxTime = source.MaxTime;
        MaxAt = source.MaxAt;
        AvgTime = source.AvgTime;
      }

      #region ICloneable Members

      public override object Clone()
      {
        return new IOCtlCounter(this);
      }

      #endregion

      public override XmlNode ToXml(XmlNode parent)
      {
        XmlNode node = XmlHelper.AddElement("Counter", null, parent);
        XmlHelper.AddAttribute("Name", Key, node);
        XmlHelper.AddAttribute("Description", Key2, node);
        XmlHelper.AddAttributeAsUInt64("Count", Count, node);
        XmlHelper.AddAttributeAsDate("FirstSeen", First, node, false);
        XmlHelper.AddAttributeAsDate("LastSeen", Last, node, false);
        // LastTime and MaxTime are written only after more than one sample; AvgTime is always
        // written.
        if (Count > 1)
        {
          XmlHelper.AddAttributeAsUInt64("LastTime", LastTime, node);
        }

        XmlHelper.AddAttributeAsUInt64("AvgTime", AvgTime, node);

        if (Count > 1 && MaxTime > 0)
        {
          XmlHelper.AddAttributeAsUInt64("MaxTime", MaxTime, node);
          XmlHelper.AddAttributeAsDate("MaxAt", MaxAt, node, false);
        }
        // The Buckets element is created only when at least one bucket has a count, so unused
        // histograms leave nothing in the output.
        XmlNode bucketsNode = null;

        foreach (BucketTimes b in buckets)
        {
          if (b.Count > 0)
          {
            if (bucketsNode == null)
            {
              bucketsNode = XmlHelper.AddElement("Buckets", null, node);
            }

            XmlNode bucketNode = XmlHelper.AddElement("Bucket", null, bucketsNode);

            XmlHelper.AddAttributeAsUInt64("Start", b.Start, bucketNode);
            XmlHelper.AddAttributeAsUInt64("End", b.End, bucketNode);
            XmlHelper.AddAttributeAsInt("Count", b.Count, bucketNode);
            XmlHelper.AddAttributeAsUInt64("LastTime", b.LastTime, bucketNode);
            XmlHelper.AddAttributeAsDate("LastSeen", b.Last, bucketNode, false);
          }
        }

        return node;
      }

      /// <summary>
      /// Records one duration in whole milliseconds (the fraction is dropped), updates the maximum
      /// and its start time, and feeds every bucket. It then moves the average toward the new
      /// sample, weighting the old average by at most AVERAGE_OVER. Example: Count 20 caps to 10,
      /// and with AvgTime 50 and LastTime 160 it gives (500+160)/11 = 60.
      /// </summary>
      public void AddStat(DateTime startTime, DateTime endTime)
      {
        TimeSpan totalTime = Helper.TimeDiff(endTime, startTime);
        LastTime = (ulong)totalTime.TotalMilliseconds;
        if (MaxTime < LastTime)
        { // if this is the max time
          MaxTime = LastTime;
          MaxAt = startTime;
        }

        foreach (BucketTimes b in buckets)
        {
          b.AddToBuckets(LastTime, startTime);
        }

        // The callers raise Count before calling, so the old average is weighted by the samples
        // before this one; the count < 1 branch is taken for the first sample.
        ulong count = Count > 0 ? Count - 1 : 0;
        if (count > AVERAGE_OVER)
          count = AVERAGE_OVER;

        if (count < 1)
        {
          AvgTime = LastTime;
        }
        else
        {
          ulong totalAvg = count * AvgTime;
          totalAvg += LastTime;
          AvgTime = totalAvg / (count + 1);
        }
      }

      public ulong MaxTime { get; private set; }

      public DateTime MaxAt { get; private set; }

      public ulong AvgTime { get; private set; }

      public ulong LastTime { get; private set; }

      public static IEqualityComparer<IOCtlCounter> IOCTLComparer { get { return new ioctlComparer(); } }

      protected class ioctlComparer : IEqualityComparer<IOCtlCounter>
      {
        #region IEqualityComparer<IOCtlCounter> Members

        public int GetHashCode(IOCtlCounter ec)
        {
          return ec.Key.GetHashCode() ^ ec.Key2.GetHashCode();
        }

        public bool Equals(IOCtlCounter ecA, IOCtlCounter ecB)
        {
          if (string.Compare(ecA.Key, ecB.Key) == 0 &&
              string.Compare(ecA.Key2, ecB.Key2) == 0)
            return true;
          return false;
        }

        #endregion
      }
    }

    /// <summary>
    /// Set whenever a network component is installed or uninstalled.
    /// </summary>
    public static DateTime NetworkServiceChangeTimestamp = DateTime.MinValue;

    /// <summary>
    /// Called under no lock of its own, from CompleteIOCtl; it takes m_monitor, counts the request
    /// globally, finds or adds the counter for (driver name, request name), and increments it
    /// before adding the timing, so Count already includes this sample inside AddStat.
    /// </summary>
    public static void AddIOCtlToSummary(Driver driver, string ioctlName, DateTime startIOCtl, DateTime endIOCtl)
    {
      lock (m_monitor)
      {
        g_totalIOCTL++;
        IOCtlCounter ioctlCounter = new IOCtlCounter(driver.Name, ioctlName);
        IOCtlCounter savedCounter = g_ioctlCounters[ioctlCounter];
        if (savedCounter == null)
        {
          g_ioctlCounters.Add(ioctlCounter, ioctlCounter);
          savedCounter = ioctlCounter;
        }
        savedCounter.Count++;
        savedCounter.AddStat(startIOCtl, endIOCtl);
      }
    }

    /// <summary>
    /// Writes one Counter element per entry and sets Count to the sum of all counters and Items to
    /// the number of distinct pairs.
    /// </summary>
    static XmlNode ItemCountersToXml(NoThrowDictionary<ItemCounter, ItemCounter> counterList, string listName, XmlNode parent)
    {
      lock (m_monitor)
      {
        ulong accumulatedCount = 0;
        XmlNode instanceRoot = XmlHelper.AddElement(listName, null, parent);

        foreach (KeyValuePair<ItemCounter, ItemCounter> pair in counterList)
        {
          ItemCounter instance = pair.Value;
          instance.ToXml(instanceRoot);
          accumulatedCount += instance.Count;
        }

        XmlHelper.AddAttributeAsUInt64("Count", accumulatedCount, instanceRoot);
        XmlHelper.AddAttributeAsInt("Items", counterList.Count, instanceRoot);
        return instanceRoot;
      }
    }

    static XmlNode IoctlCountersToXml(NoThrowDictionary<IOCtlCounter, IOCtlCounter> counterList, string listName, XmlNode parent)
    {
      lock (m_monitor)
      {
        ulong accumulatedCount = 0;
        XmlNode instanceRoot = XmlHelper.AddElement(listName, null, parent);

        foreach (KeyValuePair<IOCtlCounter, IOCtlCounter> pair in counterList)
        {
          // ToXml is virtual, so the IOCtlCounter override runs here even through the base type
          // and adds the timing and bucket data.
          ItemCounter instance = pair.Value;
          instance.ToXml(instanceRoot);
          accumulatedCount += instance.Count;
        }

        XmlHelper.AddAttributeAsUInt64("Count", accumulatedCount, instanceRoot);
        XmlHelper.AddAttributeAsInt("Items", counterList.Count, instanceRoot);
        return instanceRoot;
      }
    }
    #endregion

    #region Driver Management

    /// <summary>
    /// True only when the service control manager returns the service's state without error; a
    /// failure is logged with its Win32 message.
    /// </summary>
    private static bool IsSCMangerInstalled(LogCat cat, string caller, string serviceName)
    {
      SERVICE_STATE serviceState;
      int hr = SCManager.ServiceState(serviceName, out serviceState);
      if (hr != 0)
      {
        Service.Log.Write(LogSeverity.Warn, cat,
          "{0}: IsSCMangerInstalled: Service State: {1} failed: {2}: {3}",
          caller, serviceName, hr, new Win32Exception(hr).Message);
        return false;
      }
      return true;
    }

    /// <summary>
    /// True as soon as any trace of the driver exists: the .sys file in the system Drivers
    /// directory, the service registry key, or a state reported by the service control manager.
    /// Checks run in that order and stop at the first hit.
    /// </summary>
    public static bool IsPartialInstall(LogCat cat, string caller, string serviceName)
    {
      string fileName = Path.ChangeExtension(serviceName, "sys");
      string installedFile = Path.Combine(Path.Combine(Service.Directories.SystemPath, "Drivers"), fileName);
      if (File.Exists(installedFile))
      {
        Service.Log.Write(LogSeverity.Warn, cat,
          "{0}: IsSCMangerInstalled: {1}: {2} file found",
          caller, serviceName, installedFile);
        return true;
      }
      string serviceKey = string.Format("SYSTEM\\CurrentControlSet\\services\\{0}", serviceName);
      using (RegistryKey s = Registry.LocalMachine.OpenSubKey(serviceKey))
      {
        if (null != s)
        {
          Service.Log.Write(LogSeverity.Warn, cat,
          "{0}: IsSCMangerInstalled: {1}: Registry Key found",
          caller, serviceName);
          return true;
        }
      }
      return IsSCMangerInstalled(cat, caller + ":IsPartialInstall", serviceName);
    }

    /// <summary>
    /// Requires all of these: the .sys file exists, the service ImagePath equals
    /// "system32\drivers\&lt;name&gt;.sys" or "\SystemRoot\system32\drivers\&lt;name&gt;.sys"
    /// ignoring case, and Start lies in 0..4. Example: for "foo" the file is foo.sys, and an
    /// ImagePath of \SystemRoot\System32\Drivers\foo.sys matches.
    /// </summary>
    private static bool IsDriverInstalled(LogCat cat, string caller, string serviceName)
    {
      string fileName = Path.ChangeExtension(serviceName, "sys");
      string installedFile = Path.Combine(Path.Combine(Service.Directories.SystemPath, "Drivers"), fileName);
      if (!File.Exists(installedFile))
      {
        Service.Log.Write(LogSeverity.Warn, cat, "{0}: IsDriverInstalled: {1}, File: {2} not found",
          caller, serviceName, installedFile);
        return false;
      }

      string systemRootSysPath = Path.Combine(@"system32\drivers", fileName);
      string unqualifiedSysPath = Path.Combine(@"\SystemRoot\system32\drivers", fileName);
      string serviceKey = string.Format("SYSTEM\\CurrentControlSet\\services\\{0}", serviceName);
      string imagePath = RegHelper.GetRegistryExpandString(Registry.LocalMachine.Name, serviceKey, "ImagePath", string.Empty);
      if (string.IsNullOrEmpty(imagePath))
      {
        Service.Log.Write(LogSeverity.Warn, cat, "{0}: IsDriverInstalled: {1}: Registry Image Path, not found",
          caller, serviceName);
        return false;
      }

      if (0 != string.Compare(systemRootSysPath, imagePath, true) &&
          0 != string.Compare(unqualifiedSysPath, imagePath, true))
      {
        Service.Log.Write(LogSeverity.Warn, cat, "{0}: IsDriverInstalled: {1}: Image Path does not match either path, {2} -> {3}",
          caller, serviceName, systemRootSysPath, imagePath);
        return false;
      }

      // -1 is the default used when the value is absent, so a missing Start value fails the range
      // check.
      int startVal = RegHelper.GetRegistryInt(Registry.LocalMachine.Name, serviceKey, "Start", -1);
      if (startVal < 0 || startVal > 4) // valid values between SERVICE_BOOT_START --> SERVICE_DISABLED
      {
        Service.Log.Write(LogSeverity.Warn, cat, "{0}: IsDriverInstalled: {1}: registry start value invalid: {2}",
          caller, serviceName, startVal);
        return false;
      }
      return true;
    }

    public static bool IsServiceOnlyInstalled(LogCat cat, string caller, string driverName)
    {
      SERVICE_STATE serviceState;
      int hr = SCManager.ServiceState(driverName, out serviceState);
      if (hr != 0)
      {
        Service.Log.Write(LogSeverity.Warn, cat,
          "IsDriverInstalled: {0}: Service State: {1} failed: {2}: {3}",
          caller, driverName, hr, new Win32Exception(hr).Message);
        return false;
      }
      return true;
    }

    /// <summary>
    /// The file and registry checks run first; the service control manager is asked only when they
    /// pass.
    /// </summary>
    public static bool IsServiceInstalled(LogCat cat, string caller, string driverName)
    {
      if (!IsDriverInstalled(cat, caller, driverName))
        return false;
      return IsServiceOnlyInstalled(cat, caller, driverName);
    }

    /// <summary>
    /// Returns the HRESULT of the state query and sets driverRunning only on success with
    /// SERVICE_RUNNING; on failure the out value stays false and the error is logged.
    /// </summary>
    public static int IsDriverRunning(LogCat cat, string driverName, out bool driverRunning)
    {
      driverRunning = false;
      SERVICE_STATE serviceState;
      int hr = SCManager.ServiceState(driverName, out serviceState);
      if (hr == 0)
      {
        if (serviceState == SERVICE_STATE.SERVICE_RUNNING)
          driverRunning = true;
      }
      else
      {
        Service.Log.Write(LogSeverity.Warn, cat,
          "IsDriverRunning: Service State: {0} failed: {1}: {2}",
          driverName, hr, new Win32Exception(hr).Message);
      }
      return hr;
    }

    /// <summary>
    /// Changes the registry Start value, which takes effect at the next boot. It is written only
    /// when it differs, so the log shows real changes. An absent value reads as SERVICE_DISABLED.
    /// Drivers failing IsDriverInstalled raise an assert instead.
    /// </summary>
    public static void SetStartType(LogCat cat, string driverName, SERVICE_START_TYPES startType)
    {
      if (IsDriverInstalled(cat, "StartDriver", driverName))
      {
        string serviceKey = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\" + driverName;
        int newStart = RegHelper.GetRegistryInt(serviceKey, "Start", (int)SERVICE_START_TYPES.SERVICE_DISABLED);
        if (newStart != (int)startType)
        {
          RegHelper.SetRegistryInt(serviceKey, "Start", (int)startType);
          Service.Log.Write(LogSeverity.Detail, cat, "Start Type for {0} next boot, {1}", driverName,
                          TagList.Find(SCManager.SERVICE_START_TYPES_TAGS, (int)startType));
        }
      }
      else
      {
        Service.Assert(false, cat, "SetStartType: {0} appears not to be installed", driverName);
      }
    }

    public static void DisableDriver(LogCat cat, string driverName)
    {
      string serviceKey = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\" + driverName;
      // Defaulting an absent value to SERVICE_BOOT_START makes a missing Start count as not
      // disabled, so the disabled value gets written.
      int newStart = RegHelper.GetRegistryInt(serviceKey, "Start", (int)SERVICE_START_TYPES.SERVICE_BOOT_START);
      if (newStart != (int)SERVICE_START_TYPES.SERVICE_DISABLED)
      {
        RegHelper.SetRegistryInt(serviceKey, "Start", (int)SERVICE_START_TYPES.SERVICE_DISABLED);
        Service.Log.Write(LogSeverity.Detail, cat, "Disable driver next boot, {0}", driverName);
      }
    }

    /// <summary>
    /// Rewrites the multi-string only when valueToRemove is in it. Every case-insensitive match is
    /// dropped, and the remaining entries are also made unique ignoring case, keeping first
    /// spellings. Example: ["A","b","B","x"] with "x" removed becomes ["A","b"].
    /// </summary>
    public static void CleanRegistryMultiString(LogCat cat, string key, string valueName, string valueToRemove)
    {
      string[] multiStr = RegHelper.GetRegistryMultiString(key, valueName, null);
      if (multiStr == null || multiStr.Length == 0)
        return;
      if (StringListHelper.InList(multiStr, valueToRemove))
      {
        List<string> newMultiStr = new List<string>();
        foreach (string str in multiStr)
        {
          if (0 != string.Compare(valueToRemove, str, true) && // case insensitive
              !StringListHelper.InList(newMultiStr, str, true))  // saving from duplication
            newMultiStr.Add(str);
        }
        RegHelper.SetRegistryMultiString(key, valueName, newMultiStr.ToArray());
        Service.Log.Write(LogSeverity.Detail, cat, "Removed {0} to {1}/{2}", valueToRemove,
          key, valueName);
      }
    }

    public static void CleanRegistryControlSetsMultiString(LogCat cat, string key, string valueName, string valueToRemove)
    {
      // clean the current
      using (RegistryKey currentControlSetKey = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet", true))
      {
        // Errors here are not caught, unlike those in the numbered control sets below.
        if (currentControlSetKey != null)
          CleanRegistryMultiString(cat, currentControlSetKey.Name + "\\" + key, valueName, valueToRemove);
      }

      // remove the last boot networks
      for (int currentControlSet = 1; currentControlSet < 999; currentControlSet++)
      {
        // The format gives ControlSet001, ControlSet002 and so on; the loop stops at the first
        // number that does not exist, so a gap ends the scan early.
        string lastBootRegKey = string.Format("SYSTEM\\ControlSet{0:000}", currentControlSet);
        using (RegistryKey lastBootKey = Registry.LocalMachine.OpenSubKey(lastBootRegKey, true))
        {
          if (lastBootKey != null)
          {
            try
            {
              CleanRegistryMultiString(cat, lastBootKey.Name + "\\" + key, valueName, valueToRemove);
            }
            catch
            {
            }
          }
          else
            // did not find any more key
            break;
        }
      }
    }

    /**
     * Use this routine to clean up the registry after an uninstall.
     * This routine should be thought of a workaround, as the expectations
     * are that the settings would go away from the registry without this.
     * Errors here will be silently ignored, as the result may be innocuous.
     * 
     * No runtime dependencies.
     **/
    public static void CleanRegistryControlSets(LogCat cat, List<TaggedString> controlRegistryKeysToRemove)
    {
      // Each entry's Tag is a path relative to the control set and its Value the subkey deleted
      // with its whole tree, first under CurrentControlSet and then under each numbered set.
      using (RegistryKey currentControlSetKey = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet", true))
      {
        if (currentControlSetKey != null)
        {
          foreach (TaggedString currentTaggedStr in controlRegistryKeysToRemove)
          {
            try
            {
              using (RegistryKey keyToRemove = currentControlSetKey.OpenSubKey(currentTaggedStr.Tag, true))
              {
                if (keyToRemove != null)
                {
                  keyToRemove.DeleteSubKeyTree(currentTaggedStr.Value);
                  Service.Log.Write(LogSeverity.Detail, cat, "Uninstall, removed registry key {0}\\{1}", keyToRemove.Name, currentTaggedStr.Value);
                }
              }
            }
            catch
            {
            }
          }
        }
      }

      // Walks the numbered sets with the same stop-at-first-gap rule as
      // CleanRegistryControlSetsMultiString, swallowing each delete failure.
      for (int currentControlSet = 1; currentControlSet < 999; currentControlSet++)
      {
        string lastBootRegKey = string.Format("SYSTEM\\ControlSet{0:000}", currentControlSet);
        using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(lastBootRegKey, true))
        {
          if (subKey != null)
          {
            foreach (TaggedString currentTaggedStr in controlRegistryKeysToRemove)
            {
              try
              {
                using (RegistryKey keyToRemove = subKey.OpenSubKey(currentTaggedStr.Tag, true))
                {
                  if (keyToRemove != null)
                  {
                    keyToRemove.DeleteSubKeyTree(currentTaggedStr.Value);
                    Service.Log.Write(LogSeverity.Detail, cat, "Uninstall, removing registry key {0}\\{1}", keyToRemove.Name, currentTaggedStr.Value);
                  }
                }
              }
              catch
              {
              }
            }
          }
          else
            // did not find any more key
            break;
        }
      }
    }

    /// <summary>
    /// Deletes &lt;driverName&gt;.sys from system32\drivers and the named INF from the Windows inf
    /// directory when they exist; an empty name skips its part, and errors from File.Delete are not
    /// caught.
    /// </summary>
    public static void CleanupNetworkServiceFiles(LogCat cat, string description, string driverName, string inffile)
    {
      if (!string.IsNullOrEmpty(driverName))
      {
        string systempath = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
        string sysfile = Path.ChangeExtension(driverName, "sys");
        string driverFile = Path.Combine(systempath, sysfile);
        if (File.Exists(driverFile))
        {
          Service.Log.Write(LogSeverity.Detail, cat,
            "{0}, driver file: {1}, deleting", description, driverFile);
          File.Delete(driverFile);
        }
      }
      if (!string.IsNullOrEmpty(inffile))
      {
        string infpath = Path.Combine(Path.Combine(Service.Directories.WindowsPath, "inf"), inffile);
        if (File.Exists(infpath))
        {
          Service.Log.Write(LogSeverity.Detail, cat,
            "{0}: inf file: {1}, deleting", description, infpath);
          File.Delete(infpath);
        }
      }
    }

    /// <summary>
    /// Copies the driver binary for this OS bitness into system32\drivers, then installs the
    /// network service component from the INF next to the executable. It copies the binary again if
    /// the install left no file. Each step runs only if the one before returned 0, and the first
    /// nonzero code is returned.
    /// </summary>
    public static int InstallNetworkService(snetcfgDisplay.ShowMessageDelegate logMessage, LogCat cat,
      string description, string driverName, string inffile, string serviceName)
    {
      int hr = 0;

      // The callback is attached to a static event for the duration of the call; the finally block
      // detaches it so later installs do not call it.
      snetcfgDisplay.ShowMessageCB += logMessage;

      try
      {
        NetworkServiceChangeTimestamp = DateTime.Now;

        string buildSystemInfPath = Path.Combine(Service.Directories.ExecPath, "drivers");
        string buildSystemInfFile = Path.Combine(buildSystemInfPath, inffile);

        string installedInfFile = Path.Combine(Path.Combine(Service.Directories.WindowsPath, "inf"), inffile);

        string systempath = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
        string sysfile = Path.ChangeExtension(driverName, "sys");

        string buildSystemFileName;

        if (Primitives.OS.Is32Bit)
        {
          // For driverName "foo" this yields "foo.sys.x86", taken from the drivers folder under
          // the executable's directory.
          buildSystemFileName = Path.ChangeExtension(driverName, "sys.x86");
        }
        else
        {
          buildSystemFileName = Path.ChangeExtension(driverName, "sys.x64");
        }

        string buildSystemDriverFile = Path.Combine(buildSystemInfPath, buildSystemFileName);
        string driverFile = Path.Combine(systempath, sysfile);

        // copies files if needed.


        if (hr == 0)
        {
          logMessage("{0}, Copy driver file: {1} -> {2}", description,
            buildSystemDriverFile, driverFile);

          hr = Helper.CopyFile(cat, "Copy driver in place",
            buildSystemDriverFile, driverFile);
        }

        if (hr == 0)
        {
          logMessage("{0}, Install Component: service: {1}, file: {2}", description,
            serviceName, buildSystemInfFile);

          hr = snetcfgDisplay.HrInstallNetComponent(serviceName,
            NetClass.NetService, buildSystemInfFile);
        }

        if (hr == 0 && !File.Exists(driverFile))
        {
          hr = Helper.CopyFile(cat, "Copy driver in place",
            buildSystemDriverFile, driverFile);
        }
      }
      finally
      {
        snetcfgDisplay.ShowMessageCB -= logMessage;
      }
      return hr;

    }

    /// <summary>
    /// Detaches the callback in finally, as InstallNetworkService does, and returns the uninstall
    /// code unchanged.
    /// </summary>
    public static int UninstallNetworkService(snetcfgDisplay.ShowMessageDelegate logMessage, LogCat cat,
      string description, string serviceName)
    {
      int hr = 0;

      snetcfgDisplay.ShowMessageCB += logMessage;

      try
      {
        NetworkServiceChangeTimestamp = DateTime.Now;

        logMessage("{0}, Uninstall Component: service: {1}", description,
          serviceName);

        hr = snetcfgDisplay.HrUninstallNetComponent(serviceName);
      }
      finally
      {
        snetcfgDisplay.ShowMessageCB -= logMessage;
      }

      return hr;
    }

    /// <summary>
    /// Scans each component under the Control\Network class key and fills the outputs from the one
    /// whose Ndi\Service matches serviceName, ignoring case. If several match, the last one read
    /// wins; if none match, all three stay empty.
    /// </summary>
    public static void CurrentOEMInfo(string serviceName, out string componentName, out string description, out string infName)
    {
      componentName = string.Empty;
      description = string.Empty;
      infName = string.Empty;

      string rootRegistry = @"SYSTEM\CurrentControlSet\Control\Network\{4d36e974-e325-11ce-bfc1-08002be10318}";
      using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(rootRegistry))
      {
        if (rootKey != null)
        {
          rootKey.GetSubKeyNames();
          foreach (string subKeyName in rootKey.GetSubKeyNames())
          {
            if (0 == string.Compare(RegHelper.GetRegistryString(rootKey.Name + "\\" + subKeyName + "\\Ndi", "Service", string.Empty),
              serviceName, StringComparison.InvariantCultureIgnoreCase))
            {
              string adapterKey = rootKey.Name + "\\" + subKeyName;
              componentName = RegHelper.GetRegistryString(adapterKey, "ComponentId", string.Empty);
              description = RegHelper.GetRegistryString(adapterKey, "Description", string.Empty);
              infName = RegHelper.GetRegistryString(adapterKey, "InfPath", string.Empty);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns full paths of every .inf file in the Windows Inf directory that
    /// Helper.IsStringInFile reports as containing pattern; none found gives an empty list.
    /// </summary>
    public static List<string> FindOEMInfFiles(string pattern)
    {
      List<string> foundOEMInfs = new List<string>();
      foreach (string infPath in Directory.GetFiles(Path.Combine(Service.Directories.WindowsPath, "Inf"), "*.inf"))
      {
        if (Helper.IsStringInFile(infPath, pattern))
          foundOEMInfs.Add(infPath);
      }
      return foundOEMInfs;
    }

    /// <summary>
    /// Deletes every matching INF and its .PNF companion, except the INF whose path ends with the
    /// InfPath currently registered for driverName. Each delete is logged as removed or failed, and
    /// one failure does not stop the rest.
    /// </summary>
    public static void RemoveOldOEMInfFiles(LogCat cat, string pattern, string driverName)
    {
      LogSource logsource = new LogSource("RemoveOldOEMInfFiles", cat);
      List<string> oldOEMInfFiles = Driver.FindOEMInfFiles(pattern);
      if (!string.IsNullOrEmpty(driverName))
      {
        // remove the current file if it exists in this list
        string oemComponent, oemDescription, oemInfPath;
        Driver.CurrentOEMInfo(driverName, out oemComponent, out oemDescription, out oemInfPath);
        // Matches are gathered first and removed in a second loop, because removing from
        // oldOEMInfFiles while enumerating it would throw.
        List<string> filesRemoved = new List<string>();
        foreach (string file in oldOEMInfFiles)
        {
          if (!string.IsNullOrEmpty(oemInfPath) && file.EndsWith(oemInfPath))
            filesRemoved.Add(file);
        }
        foreach (string file in filesRemoved)
        {
          Service.Log.Write(LogSeverity.Detail, cat, "Keeping current OEM file: {0}", file);
          oldOEMInfFiles.Remove(file);
        }
      }

      if (oldOEMInfFiles.Count > 0)
      {
        foreach (string oldOEMInfFile in oldOEMInfFiles)
        {
          if (Helper.DeleteFile(logsource, oldOEMInfFile))
          {
            Service.Log.Write(LogSeverity.Detail, logsource, "Removed Old OEM files: {0}", oldOEMInfFile);
          }
          else
          {
            Service.Log.Write(LogSeverity.Detail, logsource, "Failed to remove Old OEM files: {0}", oldOEMInfFile);
          }
          // The companion file shares the INF's name with a .PNF extension and is attempted even
          // when the INF delete failed.
          string oldOEMPNFFile = Path.ChangeExtension(oldOEMInfFile, ".PNF");
          if (Helper.DeleteFile(logsource, oldOEMPNFFile))
          {
            Service.Log.Write(LogSeverity.Detail, logsource, "Removed Old OEM files: {0}", oldOEMPNFFile);
          }
          else
          {
            Service.Log.Write(LogSeverity.Detail, logsource, "Failed to remove Old OEM files: {0}", oldOEMPNFFile);
          }
        }

      }
      else
        Service.Log.Write(LogSeverity.Detail, logsource, "No Old OEM files to remove");
    }


    #endregion
  }
}
