/*
 * Wraps Microsoft.Win32.Registry reads and writes of int, long, string, multi-string, date, bool,
 * expandable string and binary values, returning the caller's default and a presence flag when a
 * value is missing. Each public getter and setter first calls RecordAccess. Under the shared
 * m_counterMonitor lock, RecordAccess finds or adds an AccessCounter keyed by thread, operation,
 * path, name, kind and value, then increments its count and timing. When rate monitoring is on,
 * each access also appends a timestamped AccessCountRate to m_rateList, which is trimmed to the
 * last hour. AccessCounterToXml reads both collections under the same lock and writes totals,
 * time-window counts, modifying accesses and the most frequent entries as XML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MWin = Microsoft.Win32;
using System.Security;
using MSXml = System.Xml;
using MZCollections = DALTALIX.Collections.Generic;
using MNative = DALTALIX.Native.Win32;
using MPrimitives = DALTALIX.Primitives;

namespace DALTALIX
{
  /// <summary>
  /// All state is static and shared by every caller in the process; the counter collections and the
  /// monitoring flag are touched only inside a lock on AccessCounter.m_counterMonitor.
  /// </summary>
  public static class RegHelper
  {
    #region AccessCounter routines ...................................................
    /// <summary>
    /// Length of the window after boot during which DelayRegistryAccess reports true for session-0
    /// processes.
    /// </summary>
    private const int _registryAccessDelayInSeconds = 30;

    /// <summary>
    /// Session ID compared with the process session; session 0 is the Windows services session.
    /// </summary>
    private const int _servicesSessionID = 0;

    private static readonly DateTime _startTime = System.Diagnostics.Process.GetCurrentProcess().StartTime;
    /// <summary>
    /// Captured once at type initialization, so later changes in the process are not seen.
    /// </summary>
    private static readonly int      _processSessionID = System.Diagnostics.Process.GetCurrentProcess().SessionId;
    private static readonly DateTime _bootTime = MPrimitives.OS.BootTime;

    /// <summary>
    /// Switches rate monitoring under the counter lock so RecordAccess and AccessCounterToXml never
    /// see a half-changed state. Turning it off discards all rate entries, so re-enabling starts
    /// the hour-long windows from empty; per-key counters are kept either way.
    /// </summary>
    public static void RegWaitMonitorEnable(bool value)
    {
      lock (AccessCounter.m_counterMonitor)
      {
        g_RegRateMoniter = value;
        if (!g_RegRateMoniter)
        {
          //Clear the RateList...
          AccessCounter.m_rateList = new List<AccessCountRate>();
        }
      }
    }
        
    /// <summary>
    /// Joins with a single backslash, e.g. "HKEY_CURRENT_USER\Software" and "App" give
    /// "HKEY_CURRENT_USER\Software\App"; no trimming is done, so a trailing backslash on regKey
    /// yields a doubled one. Registry.GetValue and SetValue need the result to begin with a root
    /// key name.
    /// </summary>
    public static string GetRegKeyPath(string regKey, string subKey)
    {
      return String.Format("{0}\\{1}", regKey, subKey);
    }

    /// <summary>
    /// create readable path name from registry root name and key
    /// </summary>
    public static String GetRegKeyPath(MWin.RegistryKey root, string subKey)
    {
      // RegistryKey.Name is the key's full path, so the result has the same form as the string
      // overload.
      return String.Format( "{0}\\{1}", root.Name, subKey );
    }
    #endregion

    #region Logging ...................................................

    /// <summary>
    /// Gates rate-list recording and the time-window XML; read and written only inside the counter
    /// lock.
    /// </summary>
    private static bool g_RegRateMoniter = false;

    /// <summary>
    /// Pairs an access time with the shared AccessCounter it belongs to; the counter is referenced,
    /// not copied, so XML written from a rate entry shows that counter's current totals.
    /// </summary>
    internal class AccessCountRate
    {
      public AccessCountRate(DateTime dt, AccessCounter ac)
      {
        curTime = dt;
        access = ac;
      }

      public DateTime curTime { get; set; }
      public AccessCounter access { get; set; }

      /// <summary>
      /// Each call returns a new comparer; Ascending passes arguments in order to
      /// Helper.DateCompare and Descending swaps them to reverse the order.
      /// </summary>
      public static IComparer<AccessCountRate> AscendingOrderSorter => new AscendingOrder();

      public static IComparer<AccessCountRate> DescendingOrderSorter => new DescendingOrder();

      private class AscendingOrder : IComparer<AccessCountRate>
      {
        public int Compare(AccessCountRate acrA, AccessCountRate acrB)
        {
          return Helper.DateCompare(acrA.curTime, acrB.curTime);
        }
      }

      private class DescendingOrder : IComparer<AccessCountRate>
      {
        public int Compare(AccessCountRate acrA, AccessCountRate acrB)
        {
          return Helper.DateCompare(acrB.curTime, acrA.curTime);
        }
      }
    }

    /// <summary>
    /// One instance per distinct access; the same object serves as both key and value in
    /// m_accessCounters, and its Count setter keeps first, last and average-interval timing.
    /// </summary>
    internal class AccessCounter : ICloneable
    {
      /// <summary>
      /// Maps RegistryValueKind numbers to the names AddXml writes in the Kind attribute.
      /// </summary>
      static TagList[] RegistryValueKindTags =
      {
        new TagList((int)Microsoft.Win32.RegistryValueKind.Unknown, "Unknown"),
        new TagList((int)Microsoft.Win32.RegistryValueKind.String, "String"),
        new TagList((int)Microsoft.Win32.RegistryValueKind.ExpandString, "ExpandString"),
        new TagList((int)Microsoft.Win32.RegistryValueKind.Binary, "Binary"),
        new TagList((int)Microsoft.Win32.RegistryValueKind.DWord, "DWord"),
        new TagList((int)Microsoft.Win32.RegistryValueKind.MultiString, "MultiString"),
        new TagList((int)Microsoft.Win32.RegistryValueKind.QWord, "QWord")
      };

      /// <summary>
      /// Total number of recorded accesses across all counters, incremented only in RecordAccess.
      /// </summary>
      internal static long curCount = 0;  //not thread safe but will be in monitor.
      /// <summary>
      /// Single lock guarding curCount, m_accessCounters, m_rateList and the monitoring flag.
      /// </summary>
      internal static object m_counterMonitor = new object();
      /// <summary>
      /// Built with AccessComparer, so lookups match on thread, operation, path, name, kind and
      /// value rather than on reference identity.
      /// </summary>
      internal static MZCollections.NoThrowDictionary<AccessCounter, AccessCounter> m_accessCounters = NewCounterList();
      /// <summary>
      /// One timestamped entry per access while monitoring is on; entries older than an hour are
      /// pruned by RecordAccess and AccessCounterToXml.
      /// </summary>
      internal static List<AccessCountRate> m_rateList = new List<AccessCountRate>();

      internal static MZCollections.NoThrowDictionary<AccessCounter, AccessCounter> NewCounterList()
      {
        return new MZCollections.NoThrowDictionary<AccessCounter, AccessCounter>(AccessComparer);
      }

      /// <summary>
      /// Captures the calling thread's managed ID, so the same registry access made from two
      /// threads yields two counters. Count starts at 0; RecordAccess raises it to 1 on first use.
      /// </summary>
      public AccessCounter(string op, string path, string subValue, MWin.RegistryValueKind kind, bool modify, string value = null)
      {
        ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        this.Operation = op;
        this.Path = path; this.SubValue = subValue;
        this.Kind = kind;
        this.Modify = modify;
        this.Value = value;
      }
      /// <summary>
      /// Copies the count through the backing field so the Count setter does not run and overwrite
      /// First and Last with the current time.
      /// </summary>
      public AccessCounter(AccessCounter source)
      {
        ThreadId = source.ThreadId;
        this.Operation = source.Operation;
        this.Path = source.Path; this.SubValue = source.SubValue;
        this.Kind = source.Kind; this.Value = source.Value;
        this.m_count = source.Count;
        this.First = source.First; this.Modify = source.Modify; this.Last = source.Last;
      }

      public virtual object Clone()
      {
        return new AccessCounter(this);
      }

      public int ThreadId { get; private set; }

      public String Path { get; private set; }
      public String SubValue { get; private set; }
      public MWin.RegistryValueKind Kind { get; private set; }
      public String Operation { get; private set; }
      public bool Modify { get; private set; }
      public String Value { get; private set; }

      ulong m_count;
      /// <summary>
      /// Meant for ++ increments. Value 1 stamps First, any value above 1 folds the whole seconds
      /// since Last into Avg, and every set stamps Last and stores the count. this.Count still
      /// holds the previous count while the average is computed.
      /// </summary>
      public ulong Count 
      { 
        get { return m_count; }
        set
        {
          var time = DateTime.Now;              // Get current time
          if (value == 1)                       // First access ...
            First = time;
          if (value > 1)
          {
            // Truncated to whole seconds; e.g. 2.9 seconds gives 2.
            var interval = (ulong)(time - Last).TotalSeconds;  // # seconds from last access to current access
            // Up to 100 prior accesses, the average is rebuilt from the prior interval count with
            // integer division; e.g. prior Count 4, Avg 10, interval 6: (3*10+6)/4 = 9.
            if ( this.Count < 101 )
            {
              var avg0ane1 = (this.Count - 1) * this.Avg + interval; // Convert current average back to source values and add new interval
              this.Avg = avg0ane1 / this.Count;                // New count <= 100 Average
            }
            else
            {
              // From 101 prior accesses on, the old average carries a fixed weight of 100 against
              // one new interval; e.g. Avg 20, interval 121: (2000+121)/101 = 21.
              var avg100 = 100 * this.Avg + interval;
              this.Avg = avg100 / 101;
            }
          }
          Last = time;

          this.m_count = value;
        }  
      }
      public DateTime Last { get; private set; }
      public DateTime First { get; private set; }
      public ulong Avg { get; private set; }

      /// <summary>
      /// Appends one Access element under parent and returns it. Value is left out when empty, as
      /// it is for removals. LastTime and AvgInterval appear only after a second access. Times are
      /// converted with ToLocalTime and formatted with the current culture.
      /// </summary>
      public virtual MSXml.XmlNode AddXml(MSXml.XmlNode parent)
      {
        var access = XmlHelper.AddElement("Access", null, parent);

        XmlHelper.AddAttribute("Path", this.Path, access);
        XmlHelper.AddAttribute("Name", this.SubValue, access);
        XmlHelper.AddAttribute("Op", this.Operation, access);
        XmlHelper.AddAttributeAsTag(RegistryValueKindTags, "Kind", (int)this.Kind, access);
        XmlHelper.AddAttributeAsBool("Modify", this.Modify, access);
        if (!String.IsNullOrEmpty(this.Value))
          XmlHelper.AddAttribute("Value", this.Value, access);

        XmlHelper.AddAttributeAsUInt64("Count", this.Count, access);
        XmlHelper.AddAttribute("FirstTime", this.First.ToLocalTime().ToString(), access);
        if (Count > 1)
        {
          XmlHelper.AddAttribute("LastTime", this.Last.ToLocalTime().ToString(), access);

          XmlHelper.AddAttributeAsUInt64("AvgInterval", this.Avg, access);
        }

        XmlHelper.AddAttributeAsInt("ThreadId", this.ThreadId, access);
        // The thread name is added only when LookupThread still finds a thread for the recorded
        // ID.
        var thread = DALTALIX.DALTALIXThread.LookupThread(this.ThreadId);
        if (thread != null)
          XmlHelper.AddAttribute("Thread", thread.Name, access);
        
        return access;
      }

      /// <summary>
      /// Per thread comparitor based on Thread + Operation + Path + SubValue + Kind + Value
      /// </summary>
      static public IEqualityComparer<AccessCounter> AccessComparer { get { return new Comparer(); } }


      /// <summary>
      /// Operation, Path and SubValue compare case-insensitively and Value case-sensitively. Value
      /// takes part in Equals but not in the hash, so writes of different values to one name are
      /// counted separately yet share a hash code.
      /// </summary>
      class Comparer : IEqualityComparer<AccessCounter>
      {
        public int GetHashCode(AccessCounter ec)
        {
          var ci = StringComparer.CurrentCultureIgnoreCase;
          return ec.ThreadId.GetHashCode() ^ ci.GetHashCode(ec.Operation) ^ ci.GetHashCode(ec.SubValue) ^ ci.GetHashCode(ec.Path) ^ ec.Kind.GetHashCode();
        }

        public bool Equals(AccessCounter ecA, AccessCounter ecB)
        {
          if (ecA.ThreadId == ecB.ThreadId && ecA.Kind == ecB.Kind && String.Compare(ecA.Operation, ecB.Operation, true) == 0
            && String.Compare(ecA.Path, ecB.Path, true) == 0 && String.Compare(ecA.SubValue, ecB.SubValue, true) == 0 && String.Compare(ecA.Value, ecB.Value) == 0)
            return true;
          return false;
        }
      }
    }

    /// <summary>
    /// Holds the counter lock for the whole report, so counts, windows and removals come from one
    /// consistent snapshot. Appends List under parent, then the Last10, Last60 and Last300 elements
    /// when monitoring is on. It then appends ModifyList and, when any counter exists, MaxList.
    /// </summary>
    public static void AccessCounterToXml(MSXml.XmlNode parent)
    {
      lock (AccessCounter.m_counterMonitor)
      {
        long nLast10 = 0, nLast60 = 0, nLast300 = 0, nLast600 = 0, nLast3600 = 0;
        UInt64 nTotal = 0, nMaxCount = 0;
        var oldList = new List<AccessCountRate>();
        var curTime = DateTime.Now;
        var maxEntries = new List<AccessCounter>();

        var listNode = XmlHelper.AddElement("List", null, parent);
        XmlHelper.AddAttributeAsInt("Count", AccessCounter.m_accessCounters.Count, listNode);

        // Windows are cumulative: an access 8 seconds old is counted in all five and written under
        // Last10, Last60 and Last300.
        if (g_RegRateMoniter)
        {
          var wait10 = XmlHelper.AddElement( "Last10", null, parent);
          var wait60 = XmlHelper.AddElement("Last60", null, parent);
          var wait300 = XmlHelper.AddElement("Last300", null, parent);

          foreach (var acr in AccessCounter.m_rateList)
          {
            var tsLast  = Helper.TimeDiff(curTime, acr.curTime);  
            // Truncated to whole seconds, so an entry 10.9 seconds old still falls in the
            // 10-second window.
            long secLast = (long)tsLast.TotalSeconds;
            if (secLast <= 10)
            {
              nLast10++;
              acr.access.AddXml(wait10);
            }
            if (secLast <= 60)
            {
              nLast60++;
              acr.access.AddXml(wait60);
            }
            if (secLast <= 300)
            {
              nLast300++;
              acr.access.AddXml(wait300);
            }
            if (secLast <= 600)
              nLast600++;
            // Entries older than an hour are gathered here and removed only after all loops, since
            // removing from m_rateList inside this foreach would invalidate the enumerator.
            if (secLast <= 3600)
              nLast3600++;
            else
              oldList.Add(acr);
          }
          XmlHelper.AddAttributeAsLong("Last10", nLast10, listNode);
          XmlHelper.AddAttributeAsLong("Last60", nLast60, listNode);
          XmlHelper.AddAttributeAsLong("Last300", nLast300, listNode);
          XmlHelper.AddAttributeAsLong("Last600", nLast600, listNode);
          XmlHelper.AddAttributeAsLong("Last3600", nLast3600, listNode);
        }

        foreach (var ac in AccessCounter.m_accessCounters)
        {
          ac.Value.AddXml(listNode);
          // Keeps every counter tied for the highest count: a new maximum clears the list, and the
          // following equality check adds the new leader. E.g. counts 3, 5, 5 give MaxCount 5 with
          // two entries.
          if (ac.Value.Count > nMaxCount)
          {
            nMaxCount = ac.Value.Count;
            maxEntries.Clear();
          }
          if (ac.Value.Count == nMaxCount)
            maxEntries.Add(ac.Value);
          nTotal += ac.Value.Count;
        }
        XmlHelper.AddAttributeAsUInt64("Total", nTotal, listNode);

        // Second pass over the same counters, restricted to those recorded by set or remove
        // operations; nTotal is reused from zero.
        var modifyListNode = XmlHelper.AddElement("ModifyList", null, parent);
        int nModifyEntries = 0;
        nTotal = 0;
        foreach (var ac in AccessCounter.m_accessCounters)
        {
          if (ac.Value.Modify)
          {
            ac.Value.AddXml(modifyListNode);
            nModifyEntries++;
            nTotal += ac.Value.Count;
          }
        }
        XmlHelper.AddAttributeAsInt("Count", nModifyEntries, modifyListNode);
        XmlHelper.AddAttributeAsUInt64("Total", nTotal, modifyListNode);
        // Same cumulative windows as above, counting only modifying accesses; old entries were
        // already gathered in the first pass.
        if (g_RegRateMoniter)
        {
          nLast10 = 0; nLast60 = 0; nLast300 = 0; nLast600 = 0; nLast3600 = 0;

          foreach (var acr in AccessCounter.m_rateList)
          {
            if (acr.access.Modify)
            {
              var tsLast = Helper.TimeDiff(curTime, acr.curTime);
              long secLast = (long)tsLast.TotalSeconds;
              if (secLast <= 10)
                nLast10++;
              if (secLast <= 60)
                nLast60++;
              if (secLast <= 300)
                nLast300++;
              if (secLast <= 600)
                nLast600++;
              if (secLast <= 3600)
                nLast3600++;
            }
          }
          XmlHelper.AddAttributeAsLong("Last10", nLast10, modifyListNode);
          XmlHelper.AddAttributeAsLong("Last60", nLast60, modifyListNode);
          XmlHelper.AddAttributeAsLong("Last300", nLast300, modifyListNode);
          XmlHelper.AddAttributeAsLong("Last600", nLast600, modifyListNode);
          XmlHelper.AddAttributeAsLong("Last3600", nLast3600, modifyListNode);
        }

        // Empty only when there are no counters, since every stored counter has been incremented
        // to at least 1.
        if (maxEntries.Count > 0)
        {
          var nodeMax = XmlHelper.AddElement("MaxList", null, parent);
          XmlHelper.AddAttributeAsInt("Count", maxEntries.Count, nodeMax);
          XmlHelper.AddAttributeAsUInt64("MaxCount", nMaxCount, nodeMax);
          foreach (var ac in maxEntries)
            ac.AddXml(nodeMax);
        }

        if (g_RegRateMoniter)
        {
          foreach (var acr in oldList)
            AccessCounter.m_rateList.Remove(acr);
        }
      }
    }

    /// <summary>
    /// Replaces the dictionary rather than clearing it. m_rateList and curCount are left as they
    /// are, so rate entries keep referring to the discarded counters until they age out.
    /// </summary>
    public static void ResetAccessCounters()
    {
      lock (AccessCounter.m_counterMonitor)
      {
        AccessCounter.m_accessCounters = AccessCounter.NewCounterList();
      }
    }

    /// <summary>
    /// Used for reads: modify is false and no value is recorded.
    /// </summary>
    static void RecordAccess(string opName, string path, string subKey, MWin.RegistryValueKind kind)
    {
      RecordAccess(new AccessCounter(opName, path, subKey, kind, false));
    }

    static void RecordAccess(string opName, string path, string subKey, MWin.RegistryValueKind kind, bool modify, string value)
    {
      RecordAccess(new AccessCounter(opName, path, subKey, kind, modify, value));
    }

    /// <summary>
    /// Finds the stored counter matching lookup, or on a null result stores lookup itself as both
    /// key and value. It then increments that counter, which also updates its timing.
    /// </summary>
    static void RecordAccess(AccessCounter lookup )
    {
      lock (AccessCounter.m_counterMonitor)
      {
        var ace = AccessCounter.m_accessCounters[lookup];
        if (ace == null)
        {
          AccessCounter.m_accessCounters.Add(lookup, lookup);
          ace = lookup;
        }

        ++AccessCounter.curCount;
        ++ace.Count;

        if (g_RegRateMoniter)
        {
          // Each time the list holds a nonzero multiple of 100 entries, sorts it oldest first and
          // drops leading entries over an hour old; the early break relies on that order. E.g. at
          // 200 entries with the first 30 older than 3600 seconds, those 30 go and 170 remain.
          if (AccessCounter.m_rateList.Count > 0 && AccessCounter.m_rateList.Count % 100 == 0)
          {
            AccessCounter.m_rateList.Sort(AccessCountRate.AscendingOrderSorter);
            var removeList = new List<AccessCountRate>();
            var curTime = DateTime.Now;
            foreach (var acr in AccessCounter.m_rateList)
            {
              var tsCreated = Helper.TimeDiff(curTime, acr.curTime);
              if ((long)tsCreated.TotalSeconds > 3600)
                removeList.Add(acr);
              else
                break;
            }
            foreach (var acr in removeList)
              AccessCounter.m_rateList.Remove(acr);
          }

          // ace.Last was just set by the Count setter, so the entry carries this access's time.
          var rate = new AccessCountRate(ace.Last, ace);
          AccessCounter.m_rateList.Add(rate);
        }
      }
    }
    #endregion

    /// <summary>
    /// True only for a process in session 0 less than 30 seconds after boot; e.g. 12 seconds after
    /// boot a session-0 process gets true and any other session gets false.
    /// </summary>
    public static bool DelayRegistryAccess
    {
      get
      {
        var iElapseSinceStartup = (int) (DateTime.Now - _bootTime).TotalSeconds;

        return ( ( _processSessionID == _servicesSessionID) && ( iElapseSinceStartup < _registryAccessDelayInSeconds) );
      }
    }

    /// <summary>
    /// Seconds left in the 30-second post-boot window, floored at 0; e.g. 12 seconds after boot
    /// gives 18. Unlike DelayRegistryAccess, it does not check the session.
    /// </summary>
    public static int DelayRegistryAccessSeconds
    {
      get
      {
        return Math.Max( 0, _registryAccessDelayInSeconds - (int)( DateTime.Now - _bootTime ).TotalSeconds );
      }
    }

    #region Registry Methods ...................................................

    /// <summary>
    /// Reads by full key path. Registry.GetValue yields null here both for a missing value and for
    /// a missing key, so either case returns defaultValue with bPresent false; read exceptions are
    /// swallowed and also leave the default. Convert.ChangeType then converts outside the try, so a
    /// value it cannot convert, such as a non-numeric string read as int, throws to the caller.
    /// </summary>
    static T GetRegistry<T>(string path, string item, T defaultValue, out bool bPresent)
    {
      object objValue = null;
      objValue = defaultValue;
      bPresent = false;
      try
      {
        objValue = Microsoft.Win32.Registry.GetValue(path, item, null);
        if (objValue != null)
          bPresent = true;
        else
          objValue = defaultValue;
      }
      catch (Exception e)
      {
        e.ToString();
      }
      return (T)Convert.ChangeType(objValue, typeof(T));

    }

    public static int GetRegistryInt(string key, string subKey, string item, int defaultValue)
    {
      return GetRegistryInt(GetRegKeyPath(key, subKey), item, defaultValue);
    }
    public static int GetRegistryInt(string key, string subKey, string item, int defaultValue, out bool present)
    {
      return GetRegistryInt(GetRegKeyPath(key, subKey), item, defaultValue, out present);
    }
    public static int GetRegistryInt(string path, string item, int defaultValue)
    {
      bool present;
      return GetRegistryInt(path, item, defaultValue, out present);
    }

    /// <summary>
    /// Records the read before reading, so the count includes missing and failed reads. A string
    /// value holding a number converts through ChangeType.
    /// </summary>
    public static int GetRegistryInt(string path, string item, int defaultValue, out bool present)
    {
      RecordAccess("Read", path, item, Microsoft.Win32.RegistryValueKind.DWord);
      return GetRegistry<int>(path, item, defaultValue, out present);
    }

    public static void SetRegistryInt(string baseKey, string subKey, string item, int iValue)
    {
      SetRegistryInt(GetRegKeyPath(baseKey, subKey), item, iValue);
    }
    /// <summary>
    /// Registry.SetValue creates the key if it is missing; the access is recorded before the write,
    /// so a failing write is still counted.
    /// </summary>
    public static void SetRegistryInt(string path, string item, int iValue)
    {
      RecordAccess("Set", path, item, Microsoft.Win32.RegistryValueKind.DWord, true, iValue.ToString());
      Microsoft.Win32.Registry.SetValue(path, item, iValue, Microsoft.Win32.RegistryValueKind.DWord);
    }

    public static long GetRegistryLong(string path, string item, long defaultValue)
    {
      bool present;
      return GetRegistryLong(path, item, defaultValue, out present);
    }

    /// <summary>
    /// A DWORD value also converts to long through ChangeType.
    /// </summary>
    public static long GetRegistryLong(string path, string item, long defaultValue, out bool present)
    {
      RecordAccess("Read", path, item, Microsoft.Win32.RegistryValueKind.QWord);
      return GetRegistry<long>(path, item, defaultValue, out present);
    }

    public static void SetRegistryLong(string baseKey, string subKey, string item, long iValue)
    {
      SetRegistryLong(GetRegKeyPath(baseKey, subKey), item, iValue);
    }
    public static void SetRegistryLong(string path, string item, long iValue)
    {
      RecordAccess("Set", path, item, Microsoft.Win32.RegistryValueKind.QWord, true, iValue.ToString());
      Microsoft.Win32.Registry.SetValue(path, item, iValue, Microsoft.Win32.RegistryValueKind.QWord);
    }

    public static string GetRegistryString(string key, string subKey, string item, string sDefaultValue)
    {
      bool present;
      return GetRegistryString(GetRegKeyPath(key, subKey), item, sDefaultValue, out present);
    }
    public static string GetRegistryString(string key, string subKey, string item, string sDefaultValue, out bool present)
    {
      return GetRegistryString(GetRegKeyPath(key, subKey), item, sDefaultValue, out present);
    }
    public static string GetRegistryString(string path, string item, string sDefaultValue)
    {
      bool present;
      return GetRegistryString(path, item, sDefaultValue, out present);
    }
    /// <summary>
    /// A stored number is returned as its text through ChangeType.
    /// </summary>
    public static string GetRegistryString(string path, string item, string sDefaultValue, out bool present)
    {
      RecordAccess("Read", path, item, Microsoft.Win32.RegistryValueKind.String);
      return GetRegistry<string>(path, item, sDefaultValue, out present);
    }

    public static void SetRegistryString(string baseKey, string subKey, string item, string sValue)
    {
      SetRegistryString(GetRegKeyPath(baseKey, subKey), item, sValue);
    }
    public static void SetRegistryString(string path, string item, string sValue)
    {
      RecordAccess("Set", path, item, Microsoft.Win32.RegistryValueKind.String, true, sValue);
      Microsoft.Win32.Registry.SetValue(path, item, sValue, Microsoft.Win32.RegistryValueKind.String);
    }

    public static string[] GetRegistryMultiString(string key, string subKey, string item, string[] defaultValue)
    {
      bool present;
      return GetRegistryMultiString( GetRegKeyPath(key, subKey), item, defaultValue, out present);
    }
    public static string[] GetRegistryMultiString(string path, string item, string[] defaultValue)
    {
      bool present;
      return GetRegistryMultiString( path, item, defaultValue, out present);
    }
    /// <summary>
    /// Only values already stored as string arrays convert; other kinds throw from ChangeType.
    /// </summary>
    public static string[] GetRegistryMultiString(string path, string item, string[] defaultValue, out bool present)
    {
      RecordAccess("Read", path, item, Microsoft.Win32.RegistryValueKind.MultiString);
      return GetRegistry<string[]>(path, item, defaultValue, out present);
    }

    /// <summary>
    /// The recorded Value quotes each element and joins them with commas, e.g. {a, b} becomes "a",
    /// "b"; the array itself is written unchanged.
    /// </summary>
    public static void SetRegistryMultiString(string path, string item, string[] value)
    {
      var format = new StringBuilder();
      foreach (var s in value)
      {
        if (format.Length > 0)
          format.Append(", ");
        format.AppendFormat("\"{0}\"", s);
      }
      RecordAccess("Set", path, item, Microsoft.Win32.RegistryValueKind.MultiString, true, format.ToString());
      Microsoft.Win32.Registry.SetValue(path, item, value, Microsoft.Win32.RegistryValueKind.MultiString);
    }

    public static void SetRegistryDate(string baseKey, string subKey, string item, DateTime date)
    {
      var value = XmlHelper.XmlDateTime(date);
      SetRegistryDate(GetRegKeyPath(baseKey, subKey), item, date);
    }
    /// <summary>
    /// Stores the date as the text from XmlHelper.XmlDateTime, which GetRegistryDate parses back.
    /// </summary>
    public static void SetRegistryDate(string path, string item, DateTime date)
    {
      var value = XmlHelper.XmlDateTime(date);
      // The recorded Value is the date's current-culture text, not the stored XML form.
      RecordAccess("Set", path, item, Microsoft.Win32.RegistryValueKind.String, true, date.ToString());
      Microsoft.Win32.Registry.SetValue(path, item, value, Microsoft.Win32.RegistryValueKind.String);
    }

    public static DateTime GetRegistryDate(string key, string subKey, string item, DateTime defaultValue)
    {
      bool present;
      return GetRegistryDate(GetRegKeyPath(key, subKey), item, defaultValue, out present);
    }
    public static DateTime GetRegistryDate(string path, string item, DateTime defaultValue)
    {
      bool present;
      return GetRegistryDate(path, item, defaultValue, out present);
    }
    /// <summary>
    /// Reads through GetRegistry directly, so only one Read access is recorded. The text is parsed
    /// with XmlConvert in UTC mode. Empty or unparseable text returns defaultValue, although
    /// present stays true when the value exists.
    /// </summary>
    public static DateTime GetRegistryDate(string path, string item, DateTime defaultValue, out bool present)
    {
      RecordAccess("Read", path, item, Microsoft.Win32.RegistryValueKind.String);
      string value = GetRegistry<string>(path, item, String.Empty, out present);
      if (!String.IsNullOrEmpty(value))
      {
        try
        {
          return MSXml.XmlConvert.ToDateTime(value, MSXml.XmlDateTimeSerializationMode.Utc);
        }
        catch { }
      }
      return defaultValue;
    }

    public static bool GetRegistryBool(string key, string subKey, string item, bool bDefaultValue)
    {
      bool present;
      return GetRegistryBool(GetRegKeyPath(key, subKey), item, bDefaultValue, out present);
    }
    public static bool GetRegistryBool(string path, string item, bool bDefaultValue)
    {
      bool present;
      return GetRegistryBool(path, item, bDefaultValue, out present);
    }
    /// <summary>
    /// Any nonzero stored number reads as true; the default is mapped to 1 or 0 so a missing value
    /// returns bDefaultValue.
    /// </summary>
    public static bool GetRegistryBool(string path, string item, bool bDefaultValue, out bool present)
    {
      RecordAccess("Read", path, item, Microsoft.Win32.RegistryValueKind.DWord);
      int defaultValue = bDefaultValue ? 1 : 0;
      if ((int)GetRegistry<int>(path, item, defaultValue, out present) == 0)
        return false;
      return true;
    }
    public static void SetRegistryBool(string baseKey, string subKey, string item, bool bValue)
    {
      SetRegistryBool(GetRegKeyPath(baseKey, subKey), item, bValue);
    }
    /// <summary>
    /// Writes 1 or 0 as a DWORD and records "True" or "False".
    /// </summary>
    public static void SetRegistryBool(string path, string item, bool bValue)
    {
      RecordAccess("Set", path, item, Microsoft.Win32.RegistryValueKind.DWord, true, bValue.ToString());
      Microsoft.Win32.Registry.SetValue(path, item, ((bValue) ? 1 : 0), Microsoft.Win32.RegistryValueKind.DWord);
    }

    public static string GetRegistryExpandString(string key, string subKey, string item, string sDefaultValue)
    {
      bool present;
      return GetRegistryExpandString(GetRegKeyPath(key, subKey), item, sDefaultValue, out present);
    }

    public static string GetRegistryExpandString(string path, string item, string defaultValue)
    {
      bool present;
      return GetRegistryExpandString(path, item, defaultValue, out present);
    }

    /// <summary>
    /// Opens the key itself to read with DoNotExpandEnvironmentNames, so text such as
    /// %SystemRoot%\x comes back unexpanded, whereas Registry.GetValue would expand it. Every
    /// exception is swallowed and sValue returned. present turns true once a value is found; a
    /// value that is not a string then yields null.
    /// </summary>
    public static string GetRegistryExpandString(string path, string item, string defaultValue, out bool present)
    {
      present = false;
      string sValue = defaultValue;
      RecordAccess("Read", path, item, Microsoft.Win32.RegistryValueKind.ExpandString);
      try
      {
        MWin.RegistryKey root;
        string subKey;

        // SplitRegistryKey supplies the root key and relative subkey path that OpenSubKey needs.
        MNative.advapi.SplitRegistryKey(path, out root, out subKey);
        using (MWin.RegistryKey theKey = root.OpenSubKey(subKey))
        {
          if (theKey != null)
          {
            object objValue = theKey.GetValue(item, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (objValue != null)
            {
              present = true;
              sValue = objValue as string;
            }
          }
        }
      }
      catch { }
      return sValue;
    }

    public static void SetRegistryExpandString(string path, string item, string value)
    {
      RecordAccess("Set", path, item, Microsoft.Win32.RegistryValueKind.ExpandString, true, value);
      Microsoft.Win32.Registry.SetValue(path, item, value, Microsoft.Win32.RegistryValueKind.ExpandString);
    }

    public static byte[] GetRegistryBytes(string path, string item, byte[] defaultValue)
    {
      bool present;
      return GetRegistryBytes(path, item, defaultValue, out present);
    }
    /// <summary>
    /// Only values stored as byte arrays convert; GetRegistry sets present again.
    /// </summary>
    public static byte[] GetRegistryBytes(string path, string item, byte[] defaultValue, out bool present)
    {
      present = false;
      RecordAccess("Read", path, item, Microsoft.Win32.RegistryValueKind.Binary);
      return GetRegistry<byte[]>(path, item, defaultValue, out present);
    }

    /// <summary>
    /// The recorded Value is lowercase two-digit hex separated by spaces, e.g. {10, 255} gives "0a
    /// ff". iMax is checked after appending, so the text stops after the 33rd byte. The full array
    /// is written.
    /// </summary>
    public static void SetRegistryBytes(string path, string item, byte[] value)
    {
      var format = new StringBuilder();
      int iMax = 0;
      foreach (var b in value)
      {
        iMax++;
        if (format.Length > 0)
          format.Append(" ");
        format.AppendFormat("{0:x02}", b);
        if (iMax > 32)
          break;
      }
      RecordAccess("Set", path, item, Microsoft.Win32.RegistryValueKind.Binary, true, format.ToString());
      Microsoft.Win32.Registry.SetValue(path, item, value, Microsoft.Win32.RegistryValueKind.Binary);
    }
    /// <summary>
    /// Opens the subkey read-only and disposes it at once; exceptions from OpenSubKey, such as
    /// denied access, are not caught here.
    /// </summary>
    public static bool KeyPresent(Microsoft.Win32.RegistryKey root, string subKey)
    {
      using (MWin.RegistryKey baseKey = root.OpenSubKey(subKey))
      {
        if (baseKey != null)
          return true;
      }
      return false;
    }
    /// <summary>
    /// Any exception, including denied access, reads as not present.
    /// </summary>
    public static bool ValuePresent(Microsoft.Win32.RegistryKey root, string subKey, string item)
    {
      try
      {
        using (MWin.RegistryKey baseKey = root.OpenSubKey(subKey))
        {
          if (baseKey != null && baseKey.GetValue(item, null) != null)
          {
            return true;
          }
        }
      }
      catch (Exception e)
      {
        e.ToString();
      }
      return false;
    }

    /// <summary>
    /// Opens the subkey for writing. If it exists, the removal is recorded under the key's full
    /// name, and DeleteValue with throwOnMissingValue false does nothing for a missing value.
    /// Otherwise a separate "not found" operation is recorded under the relative subKey. Exceptions
    /// from opening are not caught.
    /// </summary>
    public static void RemoveRegistryValue(MWin.RegistryKey root, string subKey, string item)
    {
      using (MWin.RegistryKey baseKey = root.OpenSubKey(subKey, true))
      {
        if (baseKey != null)     //if present remove else leave since we do not need to change value
        {
          RecordAccess("Remove Value", baseKey.Name, item, Microsoft.Win32.RegistryValueKind.Unknown, true, String.Empty);
          baseKey.DeleteValue(item, false);
        }
        else
          RecordAccess("Remove Value - key not found", subKey, item, Microsoft.Win32.RegistryValueKind.Unknown, true, String.Empty);
      }
    }

    /// <summary>
    /// Deletes subKey and everything beneath it from the writable key opened at key under root. The
    /// access is recorded before the delete. Every exception, including the one from deleting a
    /// subtree that does not exist, is swallowed, so callers cannot tell whether anything was
    /// removed.
    /// </summary>
    public static void RemoveRegistrySubtree(MWin.RegistryKey root, string key, string subKey)
    {
      try
      {
        using (MWin.RegistryKey baseKey = root.OpenSubKey(key, true) )
        {
          if (baseKey != null)     //if present remove else leave since we do not need to change value
          {
            RecordAccess("Remove Subtree", baseKey.Name, subKey, Microsoft.Win32.RegistryValueKind.Unknown, true, String.Empty);
            baseKey.DeleteSubKeyTree(subKey);
          }
          else
            RecordAccess("Remove Subtree - not found", key, subKey, Microsoft.Win32.RegistryValueKind.Unknown, true, String.Empty);
        }
      }
      catch { }
    }
    #endregion
  }
}
