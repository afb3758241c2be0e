/*
 * Talks to a kernel firewall filter driver through a device handle. Each request fills a
 * marshalled input struct, signs its payload with Auth using a GUID read from the service's
 * registry key, sends it through Control and unmarshals any output. Most requests run in a retry
 * loop framed by StartIOCtl and CompleteIOCtl; the loop sleeps WaitTime and repeats only on status
 * 170, until StopIOCtl or the ContinueOnBusy callback ends it. Adapter query results live in one
 * static cache keyed by device name and function code, guarded by m_AdapterSpecificMonitor, and
 * GetEvent partly clears it on connectivity events. Events and reports need a set order: register
 * handlers, call RegisterForEvents or RegisterForReportEvents, wait on the handle, then drain with
 * HandleEvents or HandleReportEvents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Threading;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;

using DALTALIX.Event;
using DALTALIX.Interfaces;
using DALTALIX.Log;
using DALTALIX.Native;
using DALTALIX.Native.CONST;
using DALTALIX.Native.ConversionExtensions;
using DALTALIX.Native.Win32;
using DALTALIX.Network;
using DALTALIX.Primitives;
using NDIS_MEDIA_STATE = DALTALIX.DriverIO.Firewall.CONST.NDIS_MEDIA_STATE;
using NDIS_PHYSICAL_MEDIUM = DALTALIX.DriverIO.Firewall.CONST.NDIS_PHYSICAL_MEDIUM;

namespace DALTALIX.DriverIO.Firewall
{
    /// <summary>
    /// Each instance owns one Driver handle, its own retry counter, callback and event handles, so
    /// concurrent requests on one instance would share m_tryCount and the Driver's current request
    /// name. The version, the adapter cache, the responding and disabled flags and the in-use
    /// counter are static and shared by every instance.
    /// </summary>
    public class FirewallDriver : IDisposable
    {
        /// <summary>
        /// Serves as both key and value in g_adapterSpecificsCache. Only DeviceName and Function
        /// take part in equality, so a fresh item built from those two is enough to look up,
        /// replace or remove the stored one with its res, results and timestamps.
        /// </summary>
        public class AdapterSpecificItem
        {
            public const int MAX_NOT_FOUND_TIME = 10;

            public string DeviceName;
            /// <summary>
            /// Number of times Count has been assigned; zero for a newly built item, which Count's
            /// setter uses to decide when to set First.
            /// </summary>
            long m_count;

            public AdapterSpecificItem(string dName, uint function)
            {
                DeviceName = dName;
                Function   = function;

                m_count = 0;
            }

            public uint Function { get; set; }
            public int res { get; set; }
            public object results { get; set; }

            /// <summary>
            /// The assigned value is not stored. Each assignment, such as Count++, stamps Last with
            /// the local time, copies it to First when m_count is still zero, then adds one. For
            /// entries inserted by the Adapter getters the first increment happens just before
            /// insertion, so First is the insertion time and Count is one plus the cache hits.
            /// </summary>
            public long Count
            {
                get { return m_count; }
                set
                {
                    Last = DateTime.Now;
                    if (m_count == 0) First = Last;
                    m_count++;
                }
            }
            public System.DateTime Last { get; set; }
            public System.DateTime First { get; set; }

            /// <summary>
            /// Returns true for every entry, so the getters use any cached entry that exists;
            /// entries leave the cache only through the Remove methods or by being replaced in
            /// AddToAdapterSpecificCache.
            /// </summary>
            public bool IsStillValid()
            {
                return true;
            }

            /// <summary>
            /// Builds a new ASComparer on each read; the cache takes one at construction and keeps
            /// it.
            /// </summary>
            static public IEqualityComparer<AdapterSpecificItem> AdapterSpecificComparer
            {
                get { return new ASComparer(); }
            }
            protected class ASComparer : IEqualityComparer<FirewallDriver.AdapterSpecificItem>
            {
                /// <summary>
                /// XOR of the name hash and the function hash. Items equal under Equals share name
                /// and function and so share this hash. A null DeviceName throws here, so every
                /// cache key needs a name.
                /// </summary>
                public int GetHashCode(AdapterSpecificItem item)
                { return item.DeviceName.GetHashCode() ^ item.Function.GetHashCode(); }

                //Equals method  
                public bool Equals(AdapterSpecificItem asA, AdapterSpecificItem asB)
                {
                    // String.Compare with two arguments is case-sensitive, so device names that
                    // differ only in letter case are separate keys.
                    if (String.Compare(asA.DeviceName, asB.DeviceName) == 0 &&
                         asA.Function == asB.Function)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Boxes an int result so cache readers and AdapterSpecificCacheDoc can tell it apart by
        /// type from AdapterSpecificUInt and PhysicalAddress results.
        /// </summary>
        class AdapterSpecificInt
        {
            public AdapterSpecificInt (int v)
	        {
                Value   = v;
	        }
            public int Value { get; set; }
        }
        /// <summary>
        /// Boxes a uint result; AdapterLinkSpeed stores speeds this way, and
        /// AdapterSpecificCacheDoc writes it with the unsigned formatter.
        /// </summary>
        class AdapterSpecificUInt
        {
            public AdapterSpecificUInt (uint v)
            {
                Value   = v;
            }
            public uint Value { get; set; }
        }

        /// <summary>
        /// StartIOCtl calls it with complete false and a try count of zero. StopIOCtl calls it with
        /// complete false after each 170 reply, and a true return ends the retries. CompleteIOCtl
        /// calls it with complete true. Only the return value of the StopIOCtl call is used.
        /// </summary>
        public delegate bool ContinueOnBusyDelegate( string ioctlName, int tryCount, bool complete );

        string           m_deviceName;
        /// <summary>
        /// Win32 device path for the driver: the \\.\ prefix followed by the driver name chosen for
        /// this OS edition.
        /// </summary>
        public static string    DeviceName { get { return @"\\.\" + DetermineDriverName; } }

        string           m_driverName;
        /// <summary>
        /// Editions up to and including WIN7 get the NDIS51 name and later ones the NDIS60 name;
        /// the choice depends on how the OS.Editions values are ordered.
        /// </summary>
        public static string    DetermineDriverName
        {
            get
            {
                if (OS.Edition <= OS.Editions.WIN7)
                    return NDIS51_DRIVER_NAME;

                return NDIS60_DRIVER_NAME;
            }
        }

        /// <summary>
        /// Uses the same edition split as DetermineDriverName: demand start for the older driver,
        /// system start for the newer one. EnableDriver writes this value to the service and to
        /// RegistryMonitorValues.
        /// </summary>
        static public ServiceControl.SERVICE_START_TYPES DetermineStartValue
        {
            get
            {
                if (OS.Edition <= OS.Editions.WIN7)
                    return ServiceControl.SERVICE_START_TYPES.DEMAND_START;
                return ServiceControl.SERVICE_START_TYPES.SYSTEM_START;
            }
        }

        /// <summary>
        /// Service name for the same edition split. VerifyFiles builds the driver file names from
        /// it and CurrentOEMInfo passes it to Driver. Each value differs from the matching driver
        /// name only in letter case.
        /// </summary>
        public static string  DetermineServiceName
        {
            get
            {
                if (OS.Edition <= OS.Editions.WIN7)
                    return "ZESNDISIM";
                return "ZESFW";
            }
        }

        /// <summary>
        /// Static, but every constructor writes it. The value depends only on the driver name, so
        /// all instances write the same string.
        /// </summary>
        static string    m_subKey;
        /// <summary>
        /// Full registry path: the HKEY_LOCAL_MACHINE root name plus m_subKey. The constructor
        /// reads the driver GUID from here.
        /// </summary>
        string           m_keyName;

        ContinueOnBusyDelegate       m_ContinueOnBusy;
        /// <summary>
        /// Retry count for the current request. StartIOCtl sets it to zero and each read of
        /// StopIOCtl adds one.
        /// </summary>
        int                          m_tryCount;
        /// <summary>
        /// Caller's label, written into every request log line and passed to the Driver.
        /// </summary>
        string                       m_description;

        /// <summary>
        /// GUID read at construction. While it is null or empty, Auth refuses every request with
        /// code 13.
        /// </summary>
        string           m_szGuid;

        /// <summary>
        /// Owned by this instance. Dispose(true) disposes it and sets it to null, so the instance
        /// must not be used after Dispose.
        /// </summary>
        Driver           m_driver;

        /// <summary>
        /// Makes Dispose idempotent, so each event handle is closed only once.
        /// </summary>
        bool             disposed;

        // Event Handling
        IntPtr                      m_hEvent;
        public delegate void EventHandlerDelegate( FWEvent adapterEvent );
        /// <summary>
        /// Multicast delegate that HandleEvents calls with each event GetEvent reads.
        /// </summary>
        EventHandlerDelegate        m_EventHandler;

		/// <summary>
		/// Runs once, before the first use of any static member or instance, so IsResponding comes
		/// from a live driver probe before anything reads it.
		/// </summary>
		static FirewallDriver()
		{
			FirewallDriverResponding();
		}

		/// <summary>
		/// Probes the driver with GetVersion through a throwaway instance. A reply or status 170
		/// marks the driver responding. Any other FirewallException marks it not responding,
		/// including code 1058 from Open while disabled. Exceptions of other types propagate.
		/// GetVersion caches the version, so after one success later probes do not reach the driver
		/// and always report responding.
		/// </summary>
		public static void FirewallDriverResponding()
		{
			using ( FirewallDriver fwd = new FirewallDriver( null, "static Firewall initializer" ) )
            {
                try
                {
                    fwd.GetVersion();
                    IsResponding = true;
                }
                catch ( FirewallException ioe )
                {
                    // Status 170 is the one the retry loops wait out, so it counts as an answer
                    // from the driver.
                    if ( ioe.ErrorCode == 170 )
                        IsResponding = true;
                    else
                        IsResponding = false;
					ioe.ToString();
                }
            }
		}

        // Reporting handling
        IntPtr                      m_hReportEvent;
        /// <summary>
        /// Handler signature for blocked and allowed packet reports; PacketReport builds the
        /// argument from a raw record.
        /// </summary>
        public delegate void PacketReportDelegate( FWPacketReport blocked );
        public delegate void AddressActivityDelegate( FWIPActivityReport report );
        /// <summary>
        /// GetReportEvent routes PACKET reports here, ALLOW_PACKET reports to
        /// m_AllowedPacketHandler and ADDRESS_ACTIVITY reports to m_AddressActivityHandler.
        /// </summary>
        PacketReportDelegate        m_BlockPacketHandler;
        PacketReportDelegate        m_AllowedPacketHandler;
        AddressActivityDelegate     m_AddressActivityHandler;

        uint                        m_ReportingSetting;

        /// <summary>
        /// Process-wide count of successful requests sent with the in-use flag. Control increments
        /// it with Interlocked, so concurrent increments are not lost, and InUse reports true once
        /// it is non-zero.
        /// </summary>
        static long                 g_inuseIOCTL = 0;

        /// <summary>
        /// File time of the last INetCfg failure that RestoreBindingState logged. It limits those
        /// log lines to one a day.
        /// </summary>
        static long                 LastLogTime;

        /// <summary>
        /// Driver name per edition. It is also used for registry cleanup keys, file names and
        /// install calls.
        /// </summary>
        public static string        NDIS51_DRIVER_NAME = "DaltalixNDISIM";
        public static string        NDIS60_DRIVER_NAME = "DaltalixFW";

        /// <summary>
        /// Entries that UninstallCleanup passes to Driver.CleanRegistryControlSets on WIN7 and
        /// earlier. The field is declared after the name fields, and static initializers run in
        /// textual order, so the names are already set when this list is built; moving it above
        /// them would capture null.
        /// </summary>
        public static List<TaggedString> NDIS51ControlRegistryKeysToRemove = new List<TaggedString>
            {
                new TaggedString( @"Enum\Root", "LEGACY_" + NDIS51_DRIVER_NAME ),
                new TaggedString( @"Services\EventLog\System", NDIS51_DRIVER_NAME ),
                new TaggedString( @"Services", NDIS51_DRIVER_NAME ),
            };
        /// <summary>
        /// Same cleanup list for later editions, built from the NDIS60 name under the same ordering
        /// rule.
        /// </summary>
        public static List<TaggedString> NDIS60ControlRegistryKeysToRemove = new List<TaggedString>
            {
                new TaggedString( @"Enum\Root", "LEGACY_" + NDIS60_DRIVER_NAME ),
                new TaggedString( @"Services\EventLog\System", NDIS60_DRIVER_NAME ),
                new TaggedString( @"Services", NDIS60_DRIVER_NAME ),
            };

		/// <summary>
		/// Writes a snapshot of the cache under the lock: one Device element per entry inside a
		/// DeviceList element. Each carries name, function, status, first and last use, and a Value
		/// attribute formatted by the result's wrapper type. Results of any other type get no Value
		/// attribute.
		/// </summary>
		public static void AdapterSpecificCacheDoc(XmlNode parent)
		{
			lock ( m_AdapterSpecificMonitor )
			{
				XmlNode dc = XmlHelper.AddElement( "DeviceList", null, parent );
				foreach ( KeyValuePair<AdapterSpecificItem, AdapterSpecificItem> kvp in g_adapterSpecificsCache )
				{
					AdapterSpecificItem item = kvp.Value;
					XmlNode n = XmlHelper.AddElement( "Device", null, dc );
					XmlHelper.AddAttribute( "Device", item.DeviceName, n );
					XmlHelper.AddAttributeAsUInt( "Function", item.Function, n );
					XmlHelper.AddAttributeAsInt( "Results", item.res, n );
					XmlHelper.AddAttributeAsDate( "First", item.First, n );
					XmlHelper.AddAttributeAsDate( "Last", item.Last, n );
					if ( item.results is AdapterSpecificUInt )
					{
						AdapterSpecificUInt asi = item.results as AdapterSpecificUInt;
						XmlHelper.AddAttributeAsUInt( "Value", asi.Value, n );
					}
					else if ( item.results is AdapterSpecificInt )
					{
						AdapterSpecificInt asi = item.results as AdapterSpecificInt;
						XmlHelper.AddAttributeAsInt( "Value", asi.Value, n );
					}
					else if ( item.results is PhysicalAddress )
					{
						PhysicalAddress physAddress = item.results as PhysicalAddress;
						XmlHelper.AddAttribute( "Value", Helper.PhysicalAddressToString( physAddress ), n );
					}
				}
			}
		}

		/// <summary>
		/// Drops every cached entry for the device whose function code is above 0x1000, matching
		/// names case-insensitively; entries with lower codes stay. Matches are gathered first and
		/// removed after the enumeration ends, so the collection is not changed while it is being
		/// enumerated.
		/// </summary>
		public static void RemoveFromAdapterSpecificCache( string dName )
        {
            lock (m_AdapterSpecificMonitor)
            {
                List< AdapterSpecificItem > ri = new List< AdapterSpecificItem >( );
                foreach ( KeyValuePair< AdapterSpecificItem, AdapterSpecificItem > kvp in g_adapterSpecificsCache )
                {
                    AdapterSpecificItem rp = kvp.Value;

                    if ( String.Compare( rp.DeviceName, dName, true ) == 0 && rp.Function > 0x00001000 )
                    {
                        ri.Add( rp );
                    }
                }
                foreach ( AdapterSpecificItem rmi in ri )
                {
                    Service.Log.Write( LogSeverity.Info, LogCat.FirewallDriverIO, "Removing Adapter Specifics: 0x{0:x} for {1}",
                                        rmi.Function, rmi.DeviceName );
                    g_adapterSpecificsCache.Remove( rmi );
                }
            }
        }

		/// <summary>
		/// Removes the single entry for this device and function, if any. The lookup result is
		/// checked for null, so a missing key is not an error.
		/// </summary>
		public static void RemoveFromAdapterSpecificCacheByFunction( string dName, uint function )
		{
			lock (m_AdapterSpecificMonitor)
			{
				AdapterSpecificItem seach	= new AdapterSpecificItem( dName, function );
				AdapterSpecificItem rp		= g_adapterSpecificsCache[ seach ];
				if ( rp != null )
				{
					Service.Log.Write( LogSeverity.Info, LogCat.FirewallDriverIO, "Removing Adapter Specifics: 0x{0:x} for {1}",
										seach.Function, seach.DeviceName );
					g_adapterSpecificsCache.Remove( rp );
				}
			}
		}

		/// <summary>
		/// Returns the cached value for the device and function, or int.MinValue when no entry
		/// exists. The result is cast to AdapterSpecificInt, so it fits only functions stored that
		/// way, as by AddToAdapterSpecificCache, AdapterConnectionStatus or AdapterPhysicalMedium;
		/// a link speed or address entry would fail the cast.
		/// </summary>
		public static int ReadFromAdapterSpecificCacheByFunction( string dName, uint function )
		{
			lock (m_AdapterSpecificMonitor)
			{
				AdapterSpecificItem search	= new AdapterSpecificItem( dName, function );
				AdapterSpecificItem rp		= g_adapterSpecificsCache[ search ];
				if ( rp != null )
				{
					return ( ( AdapterSpecificInt )( rp.results ) ).Value;
				}
			}
			return int.MinValue;
		}

		/// <summary>
		/// Stores resValue as an int result with status res, replacing any entry for the same
		/// device and function. GetEvent uses it to record the connect state an event implies.
		/// Count is not touched, so First stays at its default and Last is set directly.
		/// </summary>
		public static void AddToAdapterSpecificCache( string dName, uint function, int res, int resValue )
        {
            lock (m_AdapterSpecificMonitor)
            {
                AdapterSpecificItem seach   = new AdapterSpecificItem( dName, function );
                AdapterSpecificItem rp      = g_adapterSpecificsCache[ seach ];
                if ( rp != null )
                    g_adapterSpecificsCache.Remove( rp );

                seach.res       = res;
                seach.results   = new AdapterSpecificInt( resValue );
                seach.Last      = DateTime.Now;
                g_adapterSpecificsCache.Add( seach, seach );
            }
        }

        /// <summary>
        /// One lock for all reads and writes of g_adapterSpecificsCache, across every instance and
        /// thread.
        /// </summary>
        private static object                                                                               m_AdapterSpecificMonitor
            = new object( );
        /// <summary>
        /// Process-wide cache built with AdapterSpecificComparer, so keys match on device name and
        /// function only; each item is stored as its own key and value.
        /// </summary>
        private static DALTALIX.Collections.Generic.NoThrowDictionary<AdapterSpecificItem, AdapterSpecificItem> g_adapterSpecificsCache
            = new DALTALIX.Collections.Generic.NoThrowDictionary<AdapterSpecificItem, AdapterSpecificItem>( AdapterSpecificItem.AdapterSpecificComparer );

		/// <summary>
		/// Builds names and paths for the current edition, creates the Driver without opening it,
		/// sets a 500 ms retry wait and reads the driver GUID. MaxAttempts is left at zero, so
		/// without a ContinueOnBusy callback the first status 170 already ends a request.
		/// </summary>
		public FirewallDriver(ContinueOnBusyDelegate ContinueOnBusy, string description)
        {
            m_driverName    = DetermineDriverName;
            m_description   = description;
            m_deviceName    = DeviceName;
            m_subKey        = @"SYSTEM\CurrentControlSet\Services\" + m_driverName + @"\Parameters";
            m_keyName       = Microsoft.Win32.Registry.LocalMachine.Name + "\\" + m_subKey;

            m_driver        = new Driver( m_description, m_deviceName );

            m_hEvent        = IntPtr.Zero;
            m_hReportEvent  = IntPtr.Zero;

            WaitTime = 500;         // Default, call is in mSec

            // Whatever this leaves in m_szGuid is what Auth checks; null or empty makes every
            // later request fail with code 13.
            Driver.GetGuidForDriver( m_keyName, ref m_szGuid );

            // A null callback leaves m_ContinueOnBusy null, and StopIOCtl then falls back to
            // MaxAttempts.
            if (ContinueOnBusy != null)
                m_ContinueOnBusy += ContinueOnBusy;
        }

        /// <summary>
        /// Finalizer path. It passes false so only the native event handles are closed and the
        /// managed Driver, which may already be finalized, is left alone.
        /// </summary>
        ~FirewallDriver()
        {
            Dispose( false );
        }

        /// <summary>
        /// Closes the event handles on both paths; the Driver is disposed only by an explicit
        /// Dispose. The disposed flag keeps a second call from closing the handles again.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if ( !disposed )
            {
                if ( disposing )
                {
                    if ( m_driver != null )
                    {
                        m_driver.Dispose( );
                        m_driver = null;
                    }
                }
                if ( IntPtr.Zero != m_hEvent )
                    kernel.CloseHandle( m_hEvent );
                if ( IntPtr.Zero != m_hReportEvent )
                    kernel.CloseHandle( m_hReportEvent );

                disposed = true;
            }
        }

        /// <summary>
        /// Opens the device, which throws code 1058 while the driver is disabled, sends one request
        /// and returns the driver's status without throwing for it. Only a zero status with
        /// inuseIOCtl set increments g_inuseIOCTL. Callers close the handle themselves in their
        /// finally blocks.
        /// </summary>
        protected int Control(bool inuseIOCtl,
                                uint dwIoControlCode,
                                IntPtr lpInBuffer,
                                Int32 nInBufferSize,
                                IntPtr lpOutBuffer,
                                Int32 nOutBufferSize,
                                ref Int32 lpBytesReturned)
        {
            Open();
            int r = m_driver.Control(dwIoControlCode,
                               lpInBuffer,
                               nInBufferSize,
                               lpOutBuffer,
                               nOutBufferSize,
                               ref lpBytesReturned);
            if (r == 0 && inuseIOCtl)
            {
                Interlocked.Increment(ref g_inuseIOCTL);
            }

            return r;
        }

        /// <summary>
        /// Driver binary name for the current edition, as a one-item list.
        /// </summary>
        static public List<string> FileList
        {
            get
            {
                List<String> l = new List<String>();
                if (OS.Edition <= OS.Editions.WIN7)
                    l.Add(NDIS51_DRIVER_NAME + ".sys");
                else
                    l.Add(NDIS60_DRIVER_NAME + ".sys");
                return l;
            }
        }

		public static int GroupTag
		{
			get { return 0x00000303; }
		}

		/// <summary>
		/// Public dispose. It suppresses finalization because the native handles are closed here.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

        /// <summary>
        /// Fails at once with code 1058 while IsDisabled is set. The retry loops retry only status
        /// 170, so this ends the request immediately.
        /// </summary>
        public bool Open()
        {
            if (IsDisabled)
                throw new FirewallException(@"Driver is Disabled", 1058);

            return m_driver.Open(m_deviceName);
        }

        public void Close()
        {
            m_driver.Close();
        }

        /// <summary>
        /// Reading this has side effects: it logs, adds one to m_tryCount and returns whether to
        /// give up. With a callback, the callback decides; otherwise it stops once m_tryCount
        /// exceeds MaxAttempts. Example with MaxAttempts 3: reads give counts 1, 2 and 3 (retry)
        /// and 4 (stop), so a request gets four tries with WaitTime between them. The loops read it
        /// only after the status check, so other failures do not count.
        /// </summary>
        public bool StopIOCtl
        {
            get
            {
                Service.Log.Write(
						LogSeverity.Verbose, LogCat.FirewallDriverIO, "Continuing: {0} : {1} - {2}", 
						m_driver.CurIOCtl, m_tryCount, m_description 
					);
                ++m_tryCount;
                if (m_ContinueOnBusy != null)
                    return m_ContinueOnBusy(m_driver.CurIOCtl, m_tryCount, false);

                if (m_tryCount > MaxAttempts)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Short form for requests that are logged without the ': Not Inuse' suffix.
        /// </summary>
        void StartIOCtl(string ioctlName)
        {
			StartIOCtl( ioctlName, true );
		}
		/// <summary>
		/// Starts a request bracket: logs, resets m_tryCount, gives the Driver the request name and
		/// notifies the callback. The flag only adds ': Not Inuse' to the name; whether
		/// g_inuseIOCTL counts the request is set by the first argument to Control.
		/// </summary>
		void StartIOCtl(string ioctlName, bool inuseIOCTL)
        {
			string name = ioctlName;
			if (!inuseIOCTL)
				name += ": Not Inuse";

            Service.Log.Write(
					LogSeverity.Verbose, LogCat.FirewallDriverIO, "Starting: {0} - {1}", name, m_description );
            m_tryCount = 0;

            m_driver.StartIOCtl( name );
			if (m_ContinueOnBusy != null)
				m_ContinueOnBusy( name, m_tryCount, false );
        }

        /// <summary>
        /// Ends the bracket. Callers run it from finally blocks, so it runs after success and after
        /// thrown errors. The callback gets complete true before Driver.CompleteIOCtl runs.
        /// </summary>
        void CompleteIOCtl()
        {
            Service.Log.Write(
					LogSeverity.Verbose, LogCat.FirewallDriverIO, "Complete: {0} : {1} - {2}", 
					m_driver.CurIOCtl, m_tryCount, m_description 
                );
            if (m_ContinueOnBusy != null)
                m_ContinueOnBusy(m_driver.CurIOCtl, m_tryCount, true);
            m_driver.CompleteIOCtl();
        }

        /// <summary>
        /// Retries allowed after status 170 when no callback is set; default 0 (see StopIOCtl).
        /// </summary>
        public int MaxAttempts { get; set; }
        /// <summary>
        /// Milliseconds slept between status-170 retries; the constructor sets 500.
        /// </summary>
        public int WaitTime { get; set; }

        /// <summary>
        /// Set by the static probe and by IsBusy. AdapterInfo and
        /// HandleNetworkEnvironmentChangeEvent skip driver calls while it is false, and
        /// EnableDriver clears IsDisabled only when it is true.
        /// </summary>
        public static bool IsResponding { get; private set; }
        /// <summary>
        /// Set by UninstallDriver, UninstallCleanup and DisableDriver, and cleared by EnableDriver.
        /// Open refuses every request while it is set.
        /// </summary>
        public static bool IsDisabled { get; private set; }
		/// <summary>
		/// When true, RestoreBindingState acts on this driver's bindings even if the driver is not
		/// responding.
		/// </summary>
		public static bool EnforceBindingState { get; set; }

		/// <summary>
		/// Signs a request. The AUTHENTICATION field must come first in the marshalled struct: the
		/// bytes from its end to the end of the struct are copied and passed with the GUID to
		/// Driver.Auth, which fills the caller's Authentication field. Example: a 40-byte struct
		/// with a 16-byte header signs bytes 16 to 39. The struct is boxed when passed, so every
		/// field must be set before this call; a field set afterwards is not covered.
		/// </summary>
		void Auth(Object ioctl, Type ioctlType, ref AUTHENTICATION auth)
		{
			if ( String.IsNullOrEmpty( m_szGuid ) )
				throw new FirewallException( "Auth - missing FW guid, ", 13 );

			int authSize   = Marshal.SizeOf( typeof( AUTHENTICATION ) );
			int totalSize  = Marshal.SizeOf( ioctlType );
			int dataSize   = totalSize - authSize;
			byte[] data    = new byte[ dataSize ];

			Conversion.UnManagedToBytes( ioctl, ioctlType, authSize, dataSize, data );

			Driver.Auth( m_szGuid, data,
							0,
							dataSize,
							Driver.SUGGESTED_WAIT_TIME,	// Hash driver wait time
							ref auth );
		}

        /// <summary>
        /// Process-wide cache of the driver and NDIS versions; MaxValue means not read yet.
        /// </summary>
        static UInt32 m_version = UInt32.MaxValue;
        static UInt32 m_ndisVersion = UInt32.MaxValue;

        /// <summary>
        /// Returns the cached driver version and asks the driver only until one query succeeds. A
        /// failed query throws and leaves the cache empty, so the next call asks again. It passes
        /// false as the in-use flag, so version checks never count toward InUse.
        /// </summary>
        public uint GetVersion()
        {
            if (m_version == UInt32.MaxValue)
            {
                uint driverVersion = UInt32.MaxValue;
                uint ndisVersion = UInt32.MaxValue;
                try
                {
                    StartIOCtl("GetVersion", false);
                    for (;;)
                    {
                        try
                        {
                            IOCTL.INPUT_GET_VERSION ioctl = new IOCTL.INPUT_GET_VERSION();

                            int inputSize = Marshal.SizeOf(ioctl);
                            int outputSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_VERSION));

                            this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                            IntPtr In = IntPtr.Zero;
                            IntPtr Out = IntPtr.Zero;
                            driverVersion = UInt32.MaxValue;
                            try
                            {

                                In = Marshal.AllocHGlobal(inputSize);
                                Marshal.StructureToPtr(ioctl, In, false);
                                Out = Marshal.AllocHGlobal(outputSize);

                                int bytesOut = 0;

                                int r = Control(false, IOCTL.FWD_GET_VERSION,
                                                In, inputSize,
                                                Out, outputSize,
                                                ref bytesOut );
                                if ( r != 0 )
                                    throw new FirewallException( "GetVersion", r );

                                IOCTL.OUTPUT_GET_VERSION results = Out.ToStructure<IOCTL.OUTPUT_GET_VERSION>();

                                driverVersion = results.DriverVersion;
                                ndisVersion = results.NDISVersion;
                            }
                            finally
                            {
                                Marshal.FreeHGlobal( In );
                                Marshal.FreeHGlobal( Out );

                                // Closed after every attempt, so the handle is not held between
                                // attempts or between requests.
                                m_driver.Close();
                            }
                            break;

                        }
                        catch (FirewallException fe)
                        {
                            // Rethrows any status other than 170 at once. For 170 it rethrows only
                            // when StopIOCtl says to stop; otherwise it falls through to the sleep
                            // and loops.
                            if ( fe.ErrorCode != 170 || StopIOCtl )
                                throw;
                        }

                        Thread.Sleep(WaitTime);
                    }
                }
                finally
                {
                    CompleteIOCtl();
                }
                // Reached only after the loop leaves through break; a thrown error skips this, so
                // the sentinel stays in place.
                m_version = driverVersion;
                m_ndisVersion = ndisVersion;
            }
            return m_version;
        }

        /// <summary>
        /// Reads the version first, so both cached values are filled by the same request.
        /// </summary>
        public uint GetNDISVersion()
        {
            GetVersion();
            return m_ndisVersion;
        }

        /// <summary>
        /// Single-try liveness check. It sends the adapter count request once and returns its raw
        /// status instead of throwing, without reading the count. Errors from Auth or Open still
        /// throw, and IsBusy turns them into a status.
        /// </summary>
        public int IsBusyCheck()
        {
            int r = 0;
            try
            {
                StartIOCtl("IsBusyCheck", false);

                IOCTL.FWD_GUID ioctl = new IOCTL.FWD_GUID();

                int inputSize = Marshal.SizeOf(ioctl);
                int outputSize = Marshal.SizeOf(typeof(Int32));

                // Clears the Guid buffer before Auth copies the payload, so this field is signed
                // in a known state.
                Helper.ZeroBuffer(ioctl.Guid);
                this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                IntPtr In = IntPtr.Zero;
                IntPtr Out = IntPtr.Zero;
                try
                {

                    In = Marshal.AllocHGlobal(inputSize);
                    Marshal.StructureToPtr(ioctl, In, false);
                    Out = Marshal.AllocHGlobal(outputSize);

                    int bytesOut = 0;

                    r = Control(false, IOCTL.FWD_GETADAPTERCOUNT,
                                    In, inputSize,
                                    Out, outputSize,
                                    ref bytesOut );
                }
                finally
                {
                    Marshal.FreeHGlobal( In );
                    Marshal.FreeHGlobal( Out );

                    m_driver.Close();
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return r;
        }

        /// <summary>
        /// Returns the adapter count from a 4-byte reply, retrying status 170. Any other failure
        /// throws, so -1 is never returned.
        /// </summary>
        public int AdapterCount()
        {
            int adapterCount = -1;
            try
            {
                StartIOCtl("AdapterCount");
                for (;;)
                {
                    try
                    {
                        int r = 0;
                        IOCTL.FWD_GUID ioctl = new IOCTL.FWD_GUID();

                        int inputSize = Marshal.SizeOf(ioctl);
                        int outputSize = Marshal.SizeOf(typeof(Int32));

                        Helper.ZeroBuffer(ioctl.Guid);
                        this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        IntPtr Out = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);
                            Out = Marshal.AllocHGlobal(outputSize);

                            int bytesOut = 0;

                            r = Control(false, IOCTL.FWD_GETADAPTERCOUNT,
                                            In, inputSize,
                                            Out, outputSize,
                                            ref bytesOut );
					        if ( r != 0 )
						        throw new FirewallException( "AdapterCount", r );

                            adapterCount = Marshal.ReadInt32(Out);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );
                            Marshal.FreeHGlobal( Out );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl( );
            }
            return adapterCount;
        }

        /// <summary>
        /// Fills the array from one request sized by AdapterCount. It returns an empty array when
        /// the driver reports no adapters. The record layout follows the cached version: below
        /// 0x4108 the ADAPTERINFO107 layout, otherwise ADAPTERINFO.
        /// </summary>
        public void AdapterInfo(out FWAdapterInfo[] adapterInfo)
        {
            if ( !IsResponding )
            {
                // Driver is not running, do not attempt to bind or get adapter info
                adapterInfo = new FWAdapterInfo[0];
                return;
            }
            uint version = GetVersion( );
            int adapterCount = AdapterCount();
            if (adapterCount == 0)
            {
                adapterInfo = new FWAdapterInfo[0];
                return;
            }
            try
            {
                StartIOCtl(string.Format("{0} Multiple", "AdapterInfo"));
                for (;;)
                {
                    try
                    {
                        IOCTL.GETADAPTERINFO ioctl = new IOCTL.GETADAPTERINFO();

                        int inputSize = Marshal.SizeOf(ioctl);
                        int ioctlAdapterSize;

                        if (version < 0x00004108)
                        {
                            ioctlAdapterSize = Marshal.SizeOf(typeof(IOCTL.ADAPTERINFO107));
                        }
                        else
                        {
                            ioctlAdapterSize = Marshal.SizeOf(typeof(IOCTL.ADAPTERINFO));
                        }

                        // The buffer holds one record more than counted, so a reply of count + 1
                        // records still fits. Example: 2 adapters and 600-byte records give an
                        // 1800-byte buffer.
                        int outputSize = ioctlAdapterSize *
                                            (adapterCount + 1);

                        this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        IntPtr Out = IntPtr.Zero;
                        int bytesCount = 0;
						try
						{
							In = Marshal.AllocHGlobal(inputSize);
							Marshal.StructureToPtr(ioctl, In, false);
							Out = Marshal.AllocHGlobal(outputSize);

							int bytesOut = 0;

							int r = Control(false, IOCTL.FWD_GETADAPTERINFO,
											In, inputSize,
											Out, outputSize,
											ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "AdapterInfo", r );

							// Number of whole records returned. More than count + 1 is treated as
							// a malformed reply with code 13, which the loop does not retry.
							bytesCount = bytesOut / ioctlAdapterSize;
							if (bytesCount < 0 || bytesCount > adapterCount + 1)
							{
								throw new FirewallException(
									string.Format(
										"{0} OutputDiag size", "AdapterInfo" ),
										13
									);
							}
							// A zero-record reply yields an empty array. The return still runs
							// both finally blocks, which free memory, close the handle and
							// complete the bracket.
							if (bytesCount == 0)
							{
                                adapterInfo = new FWAdapterInfo[0];

								return;
							}
                            // The array is sized to the record count, and the loop also stops if a
                            // record would run past bytesOut. Example: bytesOut 1200 with 600-byte
                            // records reads records at offsets 0 and 600.
                            adapterInfo = new FWAdapterInfo[bytesCount];
                            int p = 0;

                            if (version < 0x00004108)
                            {
                                for (int i = 0; i < bytesCount && p + ioctlAdapterSize <= bytesOut; p += ioctlAdapterSize, i++)
                                {
                                    IOCTL.ADAPTERINFO107 ioctlResult = Out.Add( p ).ToStructure<IOCTL.ADAPTERINFO107>( );

                                    // AdapterId drops the first 8 characters of the device name,
                                    // so a name of the form \DEVICE\{X} gives {X}. Names of 8
                                    // characters or fewer give an empty id and trip the assert
                                    // below. HandleNetworkEnvironmentChangeEvent matches adapters
                                    // by this id.
                                    adapterInfo[i] = new FWAdapterInfo()
                                    {
                                        FilterState = ioctlResult.FilterState,
                                        DeviceName = ioctlResult.DeviceName,
                                        FriendlyName = ioctlResult.FriendlyName,
                                        AdapterId = ioctlResult.DeviceName.Substring(Math.Min(8, ioctlResult.DeviceName.Length))
                                    };

                                    if ( ioctlResult.DeviceName.Length <= 8 )
                                    {
                                      Service.Assert( ioctlResult.DeviceName.Length > 8, LogCat.FirewallDriverIO, 
                                        "ioctl.DeviceName '{0}'.Length = {1} is not > 8", ioctlResult.DeviceName, ioctlResult.DeviceName.Length );
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < bytesCount && p + ioctlAdapterSize <= bytesOut; p += ioctlAdapterSize, i++)
                                {
                                    IOCTL.ADAPTERINFO ioctlResult = Out.Add( p ).ToStructure<IOCTL.ADAPTERINFO>( );

                                    // Same mapping and AdapterId rule for the newer record layout.
                                    adapterInfo[i] = new FWAdapterInfo()
                                    {
                                        FilterState = ioctlResult.FilterState,
                                        DeviceName = ioctlResult.DeviceName,
                                        FriendlyName = ioctlResult.FriendlyName,
                                        AdapterId = ioctlResult.DeviceName.Substring(Math.Min(8, ioctlResult.DeviceName.Length))
                                    };

                                    if ( ioctlResult.DeviceName.Length <= 8 )
                                    {
                                      Service.Assert( ioctlResult.DeviceName.Length > 8, LogCat.FirewallDriverIO, 
                                        "ioctl.DeviceName '{0}'.Length = {1} is not > 8", ioctlResult.DeviceName, ioctlResult.DeviceName.Length );
                                    }
                                }
                            }
						}
						finally
						{
							Marshal.FreeHGlobal( In );
							Marshal.FreeHGlobal( Out );

							m_driver.Close();
						}
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Looks up one adapter by device name and returns a status instead of throwing for driver
        /// errors. It returns 6 when the driver is not responding, 13 when the reply is not exactly
        /// one record, and otherwise the driver's status. Retries run on the returned status rather
        /// than on exceptions; Auth and Open failures still throw.
        /// </summary>
        public int AdapterInfo(string deviceName, out FWAdapterInfo adapterInfo)
        {
            int r = 0;
			if ( !IsResponding )
			{
				// Driver is not running, do not attempt to bind or get adapter info
				adapterInfo = null;
				return 6;
			}
			uint version = GetVersion( );

            try
            {
                StartIOCtl( string.Format( "{0} Single", "AdapterInfo" ) );
                for (;;)
                {
                    // Loop while firewall is in BusyCheck mode

                    IOCTL.GETADAPTERINFO ioctl = new IOCTL.GETADAPTERINFO();

                    int inputSize = Marshal.SizeOf(ioctl);
                    int outputSize;
                    if (version < 0x00004108)
                    {
                        outputSize = Marshal.SizeOf(typeof(IOCTL.ADAPTERINFO107));
                    }
                    else
                    {
                        outputSize = Marshal.SizeOf(typeof(IOCTL.ADAPTERINFO));
                    }
                    // Reset on each pass, so a failed or retried pass leaves null.
                    adapterInfo = null;
                    ioctl.DeviceName = deviceName;
                    this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                    IntPtr In = IntPtr.Zero;
                    IntPtr Out = IntPtr.Zero;
                    int bytesOut = 0;
                    try
                    {
                        In = Marshal.AllocHGlobal(inputSize);
                        Marshal.StructureToPtr(ioctl, In, false);
                        Out = Marshal.AllocHGlobal(outputSize);

                        r = Control(false, IOCTL.FWD_GETADAPTERINFO,
                                      In, inputSize,
                                      Out, outputSize,
                                      ref bytesOut );
						if ( r == 0 )
						{
                            // A whole-record count other than one ends the request with 13. The
                            // break leaves the loop after the finally block and skips the retry
                            // check.
                            if ((bytesOut / outputSize) != 1)
							{
                                r = 13;
                                break;
                            }
							else
							{
                                if (version < 0x00004108)
                                {
                                    IOCTL.ADAPTERINFO107 ioctlResult = Out.ToStructure< IOCTL.ADAPTERINFO107 >( );
										adapterInfo = new FWAdapterInfo()
										{
											FilterState = ioctlResult.FilterState,
											AdapterId = ioctlResult.DeviceName.Substring(Math.Min(8, ioctlResult.DeviceName.Length)),
											DeviceName = ioctlResult.DeviceName,
											FriendlyName = ioctlResult.FriendlyName,
										};
                                }
                                else
                                {
                                    IOCTL.ADAPTERINFO ioctlResult = Out.ToStructure< IOCTL.ADAPTERINFO >( );
										adapterInfo = new FWAdapterInfo()
										{
											FilterState = ioctlResult.FilterState,
											AdapterId = ioctlResult.DeviceName.Substring(Math.Min(8, ioctlResult.DeviceName.Length)),
											DeviceName = ioctlResult.DeviceName,
											FriendlyName = ioctlResult.FriendlyName,
										};
                                }
								// Success leaves the loop with r at zero.
								break;
							}
						}
					}
					finally
					{
						Marshal.FreeHGlobal( In );
						Marshal.FreeHGlobal( Out );

						m_driver.Close();
					}
					// Only status 170 loops. Any other non-zero status, or a stop from StopIOCtl,
					// is returned to the caller.
					if ( r != 170 || StopIOCtl )
						break;
					Thread.Sleep( WaitTime );
				}
			}
			finally
			{
				CompleteIOCtl();
			}

            return r;
        }

        /// <summary>
        /// Reads one adapter's counters and throws on any driver error left after retries. Older
        /// drivers answer with the shorter FWAdapterStatistics4107 layout. Newer ones fill a fixed
        /// 1024-byte buffer read as FWAdapterStatistics4108, which adds allow and drop counters and
        /// report queue counters.
        /// </summary>
        public void AdapterStats(string deviceName, out FWAdapterStatistics adapterStats)
        {
            uint version = GetVersion( );

            try
            {
                StartIOCtl("Adapter Stats", false);
                for (;;)
                {
                    try
                    {
                        IOCTL.GETADAPTERINFO ioctl = new IOCTL.GETADAPTERINFO();

                        int inputSize = Marshal.SizeOf(ioctl);
                        int outputSize;
                        if (version < 0x00004108)
                        {
                            outputSize = Marshal.SizeOf(typeof(IOCTL.FWAdapterStatistics4107));
                        }
                        else
                        {
                            outputSize = 1024;       // to hold IOCTL.FWAdapterStatistics4108, future proofing
                        }

                        ioctl.DeviceName = deviceName;
                        this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        IntPtr Out = IntPtr.Zero;
                        int bytesOut = 0;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);
                            Out = Marshal.AllocHGlobal(outputSize);

                            int r = Control(false, IOCTL.FWD_GETSTATISTICS,
                                              In, inputSize,
                                              Out, outputSize,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "AdapterStats.DeviceIOControl", r );

                            if (version < 0x00004108)
                            {
                                IOCTL.FWAdapterStatistics4107 ioctlResult = Out.ToStructure<IOCTL.FWAdapterStatistics4107>( );

                                adapterStats = new FWAdapterStatistics()
                                {
                                    DeviceName = deviceName,
                                    PacketsSent = ioctlResult.PacketsSent,
                                    PacketsReceived = ioctlResult.PacketsReceived,
                                    TCPPacketsDropped = ioctlResult.TCPPacketsDropped,
                                    UDPPacketsDropped = ioctlResult.UDPPacketsDropped,
                                    ArpPacketsDropped = ioctlResult.ArpPacketsDropped,
                                    ICMPPacketsDropped = ioctlResult.ICMPPacketsDropped,
                                    IPPacketsDropped = ioctlResult.IPPacketsDropped,
                                    IEEE8021XPacketsDropped = ioctlResult.IEEE8021XPacketsDropped,
                                    IPv6PacketsDropped = ioctlResult.IPv6PacketsDropped,
                                    				EthernetPacketsDropped = ioctlResult.EthernetPacketsDropped,
				                    SnapPacketsDropped = ioctlResult.SnapPacketsDropped,
				                    LLCPacketsDropped = ioctlResult.LLCPacketsDropped
                                };
                            }
                            else
                            {
                                IOCTL.FWAdapterStatistics4108 ioctlResult = Out.ToStructure< IOCTL.FWAdapterStatistics4108 >( );

                                adapterStats = new FWAdapterStatistics()
                                {
                                    DeviceName = deviceName,
                                    EntriesToFollow = ioctlResult.EntriesToFollow,
                                    PacketsSent = ioctlResult.PacketsSent,
                                    PacketsReceived = ioctlResult.PacketsReceived,
                                    AO_AllowedPackets = ioctlResult.AO_AllowedPackets,
                                    AC_PacketsDropped = ioctlResult.AC_PacketsDropped,
                                    PC_AllowedPackets = ioctlResult.PC_AllowedPackets,
                                    PC_PacketsDropped = ioctlResult.PC_PacketsDropped,
                                    TCPPacketsDropped = ioctlResult.TCPPacketsDropped,
                                    UDPPacketsDropped = ioctlResult.UDPPacketsDropped,
                                    ArpPacketsDropped = ioctlResult.ArpPacketsDropped,
                                    ICMPPacketsDropped = ioctlResult.ICMPPacketsDropped,
                                    IPPacketsDropped = ioctlResult.IPPacketsDropped,
                                    IEEE8021XPacketsDropped = ioctlResult.IEEE8021XPacketsDropped,
                                    IPv6PacketsDropped = ioctlResult.IPv6PacketsDropped,
                                    				EthernetPacketsDropped = ioctlResult.EthernetPacketsDropped,
				                    SnapPacketsDropped = ioctlResult.SnapPacketsDropped,
				                    LLCPacketsDropped = ioctlResult.LLCPacketsDropped,
                                    ReportEventsOverWritten = ioctlResult.ReportEventsOverWriten,
                                    DroppedPacketReportQueued = ioctlResult.DroppedPacketReportQueued,
                                    DroppedPacketReportNotSent = ioctlResult.DroppedPacketReportNotSent,
                                    AddressActivityReportQueued = ioctlResult.AddressActivityReportQueued,
                                    AddressActivityReportNotSent = ioctlResult.AddressActivityReportNotSent,
                                };
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );
                            Marshal.FreeHGlobal( Out );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Generic adapter query by function code. On success it copies returnSize bytes of the
        /// reply into buffer, a fresh array of MaxReturnSize bytes whose tail past returnSize stays
        /// zero. It returns the driver status and loops only on 170; it throws only for Auth or
        /// Open failures.
        /// </summary>
        int AdapterSpecifics(string deviceName, ushort function, out Int32 returnSize, out byte[] buffer )
        {
            int r = 0;
            try
            {
				StartIOCtl( string.Format( "Adapter Specifics - 0x{0:x}", function ) );
                for (;;)
                {
                    IOCTL.GET_ADAPTER_SPECIFICS ioctl = new IOCTL.GET_ADAPTER_SPECIFICS();

                    int inputSize = Marshal.SizeOf( ioctl );
                    int outputSize = IOCTL.GET_ADAPTER_SPECIFICS.MaxReturnSize();

                    ioctl.DeviceName = deviceName;
                    ioctl.Function	 = function;

                    this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                    IntPtr In = IntPtr.Zero;
                    IntPtr Out = IntPtr.Zero;
                    returnSize = 0;
                    buffer = new byte[outputSize];
					try
					{
						In = Marshal.AllocHGlobal(inputSize);
						Marshal.StructureToPtr(ioctl, In, false);
						Out = Marshal.AllocHGlobal(outputSize);

						r = Control(false, IOCTL.FWD_GET_ADAPTER_SPECIFICS,
										In, inputSize,
										Out, outputSize,
										ref returnSize	);
						if ( r == 0 )
						{
							// Copies only on success, so after a failure the caller sees a
							// zero-filled buffer.
							Conversion.IntPtrToBytes( Out, returnSize, 0, returnSize, buffer );
						}
					}
					finally
					{
						Marshal.FreeHGlobal( In );
						Marshal.FreeHGlobal( Out );

						m_driver.Close();
					}
					// Success, any status other than 170, or a stop request ends the loop; only
					// 170 with tries left sleeps and repeats.
					if ( r == 0 )
						break;

                    if ( r != 170 )
                        break;
                    
                    if ( StopIOCtl )
						break;

                    Thread.Sleep( WaitTime );
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return r;
        }

		/// <summary>
		/// Checks the cache first, then the driver. A hit returns the stored status and speed and
		/// counts the use. On a miss the lock is released during the driver call, so two threads
		/// can both query; the later insert finds an entry and keeps the first. The status is
		/// cached even on failure, with speed 0, so a failed lookup keeps returning that status
		/// until the entry is removed.
		/// </summary>
		public int AdapterLinkSpeed( string DeviceName, out uint speed )
		{
			speed = 0;

			AdapterSpecificItem find;
			Int32	returnSize;
			byte[]	buffer;
			int		res;

			lock (m_AdapterSpecificMonitor)
			{
                find = new AdapterSpecificItem( DeviceName, IOCTL.AS_LinkSpeed );
				AdapterSpecificItem asi = g_adapterSpecificsCache[ find ];
				if ( asi != null && asi.IsStillValid( ) )
				{
					asi.Count++;
					res = asi.res;
					// An entry holding another result type still returns its status, with speed
					// left at 0.
					AdapterSpecificUInt rs = asi.results as AdapterSpecificUInt;
					if ( rs != null )
						speed = rs.Value;
					return res;
				}
			}
            res = AdapterSpecifics( DeviceName, IOCTL.AS_LinkSpeed, out returnSize, out buffer );

			if ( res == resource.NDIS_STATUS_SUCCESS )
			{
                // The reply buffer is read as OUTPUT_LINK_SPEED from its first byte.
                IOCTL.OUTPUT_LINK_SPEED linkSpeed = Conversion.RawDataToObject<IOCTL.OUTPUT_LINK_SPEED>( buffer );

				speed = linkSpeed.LinkSpeed;
			}

            find			= new AdapterSpecificItem( DeviceName, IOCTL.AS_LinkSpeed );
			find.res		= res;
			find.results	= new AdapterSpecificUInt( speed );
			lock ( m_AdapterSpecificMonitor )
			{
				AdapterSpecificItem asi = g_adapterSpecificsCache[ find ];
				if ( asi == null )
				{
					// The first use is counted at insertion, which also sets First and Last.
					find.Count++;
					Service.Log.Write( LogSeverity.Info, LogCat.Environment, "Adding Adapter Specifics: LINK_SPEED {0} for {1} res: 0x{2:x}",
						find.Function, find.DeviceName, find.res );
					g_adapterSpecificsCache.Add( find, find );
				}
			}

			return res;
		}

		/// <summary>
		/// Same cache-first pattern for the media connect state, with two differences. A cache
		/// entry is used only if it holds an int result; otherwise the driver is asked again. Only
		/// a state other than Unknown is cached, so unknown and disconnected answers go to the
		/// driver on every call. Raw value 1 maps to Connected, 0 and 2 to Unknown, and anything
		/// else is logged and left Unknown.
		/// </summary>
		public int AdapterConnectionStatus( string DeviceName, out NDIS_MEDIA_STATE state )
		{
			state = NDIS_MEDIA_STATE.Unknown;
			AdapterSpecificItem find;
			AdapterSpecificItem asi;

			int res = resource.NDIS_STATUS_SUCCESS;

			{
				Int32	returnSize;
				byte[]	buffer;

				lock (m_AdapterSpecificMonitor)
				{
					find = new AdapterSpecificItem( DeviceName, IOCTL.AS_ConnectStatus );
					asi = g_adapterSpecificsCache[ find ];
					if ( asi != null && asi.IsStillValid( ) )
					{
						asi.Count++;
						res = asi.res;
						AdapterSpecificInt rs = asi.results as AdapterSpecificInt;
						if ( rs != null )
						{
							// Values stored by GetEvent through AddToAdapterSpecificCache come
							// back here as a raw cast to NDIS_MEDIA_STATE.
							state = ( NDIS_MEDIA_STATE )( rs.Value );
							return res;
						}
					}
				}

				res = AdapterSpecifics( DeviceName, IOCTL.AS_ConnectStatus, out returnSize, out buffer );

				if ( res == resource.NDIS_STATUS_SUCCESS )
				{
                    IOCTL.OUTPUT_CONNECT_STATUS  connectStatus = Conversion.RawDataToObject<IOCTL.OUTPUT_CONNECT_STATUS>( buffer );

					switch ( connectStatus.ConnectStatus )
					{
					case 1: // NDIS60 MediaConnectStateConnected:
						state = NDIS_MEDIA_STATE.Connected;
						break;
					case 2: // NDIS60 MediaConnectStateDisconnected:
						state = NDIS_MEDIA_STATE.Unknown;
						break;
					case 0: // NDIS60 MediaConnectStateUnknown:
						state = NDIS_MEDIA_STATE.Unknown;
						break;
					default:
						Service.Log.Write( LogSeverity.Verbose, LogCat.Environment, 
                            "NDIS 6.0 Adapter Connection Status returned unexpected value: {0} for {1}", connectStatus.ConnectStatus,
                            DeviceName );

						break;
					}
				}
			}

            find = new AdapterSpecificItem( DeviceName, IOCTL.AS_ConnectStatus );
			// Nothing is cached when the state is Unknown, which includes every failed query.
			if ( state != NDIS_MEDIA_STATE.Unknown )
			{
				find.res		= res;
				find.results	= new AdapterSpecificInt( ( int ) state );
				lock ( m_AdapterSpecificMonitor )
				{
					asi = g_adapterSpecificsCache[ find ];
					if ( asi == null )
					{
						find.Count++;
						Service.Log.Write( LogSeverity.Info, LogCat.Environment, "Adding Adapter Specifics: MEDIA_CONNECT_STATUS {0} for {1} res: 0x{2:x}",
							find.Function, find.DeviceName, find.res );
						g_adapterSpecificsCache.Add( find, find );
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Cache-first read of the physical medium. Failures are cached with Unspecified and their
		/// status. The driver's value is cast through int to NDIS_PHYSICAL_MEDIUM without checking
		/// it against the enum.
		/// </summary>
		public int AdapterPhysicalMedium( string DeviceName, out NDIS_PHYSICAL_MEDIUM medium )
		{
			medium = NDIS_PHYSICAL_MEDIUM.Unspecified;
			int res;

			{
				AdapterSpecificItem find;
				AdapterSpecificItem asi;
				Int32	returnSize;
				byte[]	buffer;

				lock (m_AdapterSpecificMonitor)
				{
					find = new AdapterSpecificItem( DeviceName, IOCTL.AS_PhysicalMedium );
					asi = g_adapterSpecificsCache[ find ];
					if ( asi != null && asi.IsStillValid( ) )
					{
						asi.Count++;
						res = asi.res;
						AdapterSpecificInt rs = asi.results as AdapterSpecificInt;
						if ( rs != null )
							medium = ( NDIS_PHYSICAL_MEDIUM )( rs.Value );
						return res;
					}
				}
				res = AdapterSpecifics( DeviceName, IOCTL.AS_PhysicalMedium, out returnSize, out buffer );

				if ( res == resource.NDIS_STATUS_SUCCESS )
				{
                    IOCTL.OUTPUT_PHYSICAL_MEDIUM  physicalMedium = Conversion.RawDataToObject<IOCTL.OUTPUT_PHYSICAL_MEDIUM>( buffer );

                    medium = ( NDIS_PHYSICAL_MEDIUM )( int )physicalMedium.PhysicalMedium;
				}

                find = new AdapterSpecificItem( DeviceName, IOCTL.AS_PhysicalMedium );
				find.res		= res;
				find.results	= new AdapterSpecificInt( ( int ) medium );
				lock ( m_AdapterSpecificMonitor )
				{
					asi = g_adapterSpecificsCache[ find ];
					if ( asi == null )
					{
						find.Count++;
						Service.Log.Write( LogSeverity.Info, LogCat.Environment, "Adding Adapter Specifics: PHYSICAL_MEDIUM {0} for {1} res: 0x{2:x}",
							find.Function, find.DeviceName, find.res );
						g_adapterSpecificsCache.Add( find, find );
					}
				}
			}

			return res;
		}

 
		/// <summary>
		/// Cache-first read of the current hardware address. On success the PhysicalAddress is
		/// built from the reply buffer. A failed query caches PhysicalAddress.None together with
		/// its status.
		/// </summary>
		public int AdapterCurrentAddress( string DeviceName, out PhysicalAddress pa )
		{
			int		res;

			AdapterSpecificItem asi;
			AdapterSpecificItem find;
			Int32	returnSize;
			byte[]	buffer;

			lock (m_AdapterSpecificMonitor)
			{
				find = new AdapterSpecificItem( DeviceName, IOCTL.AS_CurrentAddress );
				asi = g_adapterSpecificsCache[ find ];
				if ( asi != null && asi.IsStillValid( ) )
				{
					asi.Count++;
					res = asi.res;
					pa = asi.results as PhysicalAddress;
                    // An entry whose result is not a PhysicalAddress yields PhysicalAddress.None.
                    if (pa == null)
                        pa = PhysicalAddress.None;
					return res;
				}
			}
			res = AdapterSpecifics( DeviceName, IOCTL.AS_CurrentAddress, out returnSize, out buffer );

			if ( res == resource.NDIS_STATUS_SUCCESS )
			{
				pa = new PhysicalAddress( buffer );
			}
			else
			{
				pa = PhysicalAddress.None;
			}

			find		= new AdapterSpecificItem( DeviceName, IOCTL.AS_CurrentAddress );
			find.res	= res;
			find.results = pa;
			lock ( m_AdapterSpecificMonitor )
			{
				asi = g_adapterSpecificsCache[ find ];
				if ( asi == null )
				{
					find.Count++;
					Service.Log.Write( LogSeverity.Info, LogCat.Environment, "Adding Adapter Specifics: CURRENT_ADDRESS {0} for {1}, res: 0x{2:x}",
						find.Function, find.DeviceName, find.res );
					g_adapterSpecificsCache.Add( find, find );
				}
			}

			return res;
		}
		/// <summary>
		/// Same pattern as AdapterCurrentAddress for the permanent address, under its own cache
		/// key. On older drivers the redirected result is cached under the current-address key.
		/// </summary>
		public int AdapterPermanentAddress(string DeviceName, out PhysicalAddress pa)
		{
            if (GetVersion() < 0x00004107)
            {
                // Firewall driver 1067 and below does not support IOCTL.AS_PermanentAddress. Redirect to  AS_CurrentAddress
                return AdapterCurrentAddress(DeviceName, out pa);
            }

			int		res;

			AdapterSpecificItem asi;
			AdapterSpecificItem find;
			Int32	returnSize;
			byte[]	buffer;

			lock (m_AdapterSpecificMonitor)
			{
				find = new AdapterSpecificItem(DeviceName, IOCTL.AS_PermanentAddress);
				asi = g_adapterSpecificsCache[ find ];
				if ( asi != null && asi.IsStillValid( ) )
				{
					asi.Count++;
					res = asi.res;
					pa = asi.results as PhysicalAddress;
                    if (pa == null)
                        pa = PhysicalAddress.None;
					return res;
				}
			}

			res = AdapterSpecifics( DeviceName, IOCTL.AS_PermanentAddress, out returnSize, out buffer );

			if ( res == resource.NDIS_STATUS_SUCCESS )
			{
				pa = new PhysicalAddress( buffer );
			}
			else
			{
				pa = PhysicalAddress.None;
			}

			find		= new AdapterSpecificItem( DeviceName, IOCTL.AS_PermanentAddress );
			find.res	= res;
			find.results = pa;
			lock ( m_AdapterSpecificMonitor )
			{
				asi = g_adapterSpecificsCache[ find ];
				if ( asi == null )
				{
					find.Count++;
					Service.Log.Write( LogSeverity.Info, LogCat.Environment, "Adding Adapter Specifics: PERMANENT_ADDRESS {0} for {1} res: 0x{2:x}",
						find.Function, find.DeviceName, find.res );
					g_adapterSpecificsCache.Add( find, find );
				}
			}

			return res;
		}

        /// <summary>
        /// Handlers are combined into one multicast delegate, which HandleEvents calls for each
        /// event.
        /// </summary>
        public void RegisterEventHandler( EventHandlerDelegate handler )
        {
            m_EventHandler += handler;
        }

        public void DeregisterEventHandler( EventHandlerDelegate handler )
        {
            m_EventHandler -= handler;
        }

        /// <summary>
        /// On first use, creates an auto-reset, initially unsignalled event and hands its handle to
        /// the driver in an in-use request. A CreateEvent failure throws with the last Win32 error.
        /// </summary>
        public void RegisterForEvents()
        {
            try
            {
                StartIOCtl("RegisterForEvents");

                for (;;)
                {
                    try
                    {
                        // Created once per instance and closed only by Dispose, so registering
                        // again after DeRegisterForEvents passes the same handle.
                        if ( m_hEvent == IntPtr.Zero )
                        {
                            m_hEvent = kernel.CreateEvent(IntPtr.Zero, false, false, null);

                            if (m_hEvent == IntPtr.Zero)
                            {
                                 throw new FirewallException("RegisterForEvents.CreateEvent", Marshal.GetLastWin32Error());

                            }
                        }
                        IOCTL.REGISTEREVENT ioctl = new IOCTL.REGISTEREVENT();

                        int inputSize = Marshal.SizeOf(typeof(IOCTL.REGISTEREVENT));
                        ioctl.hEventHandle = m_hEvent;						
						this.Auth( ioctl, typeof(IOCTL.REGISTEREVENT), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_REGISTEREVENT,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "RegisterForEvents.DeviceIOControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }

                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Tells the driver to stop signalling this instance; the event handle stays open until
        /// Dispose.
        /// </summary>
        public void DeRegisterForEvents()
        {
            try
            {
                StartIOCtl("DeRegisterForEvents");

                for (;;)
                {
                    try
                    {
                        IOCTL.FWD_GUID ioctl = new IOCTL.FWD_GUID();

                        int inputSize = Marshal.SizeOf( typeof( IOCTL.FWD_GUID ) );

						this.Auth( ioctl, typeof(IOCTL.FWD_GUID), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_DEREGISTEREVENT,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );

							if ( r != 0 )
								throw new FirewallException( "DeRegisterForEvents.DeviceIOControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Fetches one queued event and returns true when one was read, so HandleEvents keeps
        /// calling until it gets false. Statuses 1168, 31, 2 and 170 end the drain quietly with no
        /// event; any other status throws. The handle is not closed per call; HandleEvents closes
        /// it after draining.
        /// </summary>
        bool GetEvent(out FWEvent adapterEvent)
        {
            bool moreBit = false;
            try
            {
                StartIOCtl("GetEvent");

                for (;;)
                {
                    try
                    {
                        IOCTL.GET_EVENT_INPUT ioctl = new IOCTL.GET_EVENT_INPUT();

                        int inputSize = Marshal.SizeOf(ioctl);
                        int outputSize = Marshal.SizeOf(typeof(IOCTL.FWD_EVENT));

                        moreBit = false;
                        adapterEvent = null;
						this.Auth( ioctl, typeof(IOCTL.GET_EVENT_INPUT), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        IntPtr Out = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;
                            Out = Marshal.AllocHGlobal(outputSize);

                            int r = Control(true, IOCTL.FWD_GETEVENT,
                                              In, inputSize,
                                              Out, outputSize,
                                              ref bytesOut );
                            if (r != 0)
                            {
                                moreBit = false;
                                if ((r != 1168) && (r != 31) && (r != 2) && (r != 170))
                                {
                                    Service.Log.Write(LogSeverity.Info, LogCat.FirewallDriverIO, "Get Events: Error: {0}", r);
                                    throw new FirewallException("GetEvent.DeviceIOControl", r);
                                }
                            }
                            else
                            {
                                moreBit = true;
                                IOCTL.FWD_EVENT ioctlEvent = Out.ToStructure<IOCTL.FWD_EVENT>();

                                adapterEvent = new FWEvent()
                                {
                                    eventType = ioctlEvent.Type,
                                    Reason = ioctlEvent.Reason,
                                    PortType = ioctlEvent.PortType,
                                    Port = ioctlEvent.Port,
                                    RequiredKeyLength = ioctlEvent.RequiredKeyLength,
                                    SpecifiedKeyLength = ioctlEvent.SpecifiedKeyLength,
                                    DeviceName = ioctlEvent.DeviceName,
                                    FriendlyName = ioctlEvent.FriendlyName
                                };

                                // Copies the SSID as ASCII and stops at SsidLength or the first
                                // zero byte. Example: length 4 with bytes 'a', 'b', 0, 'c' gives
                                // "ab". A zero length gives an empty string, never null.
                                if (ioctlEvent.CurrentSsid.SsidLength != 0)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    for (int i = 0; i < ioctlEvent.CurrentSsid.SsidLength; ++i)
                                    {
                                        if (ioctlEvent.CurrentSsid.Ssid[i] == 0) break;

                                        sb.Append(Encoding.ASCII.GetChars(ioctlEvent.CurrentSsid.Ssid, i, 1)[0]);
                                    }

                                    adapterEvent.currentSid = sb.ToString();
                                }
                                else
                                {
                                    adapterEvent.currentSid = string.Empty;
                                }

                                // For the four connectivity events, the event is given the current
                                // connect state and the device's high-numbered cache entries are
                                // dropped. The AddToAdapterSpecificCache calls run last, so after
                                // connect or disconnect the connect-state entry holds raw value 1
                                // or 0 with status 0, whatever the driver just answered.
                                if (adapterEvent.eventType == (int)IOCTL.ADAPTER_EVENT.MEDIA_CONNECTED ||
                                    adapterEvent.eventType == (int)IOCTL.ADAPTER_EVENT.MEDIA_DISCONNECTED ||
                                    adapterEvent.eventType == (int)IOCTL.ADAPTER_EVENT.ADAPTER_NOT_READY ||
                                    adapterEvent.eventType == (int)IOCTL.ADAPTER_EVENT.ADAPTER_READY)
                                {
                                    // The nested query runs its own StartIOCtl and CompleteIOCtl
                                    // on this instance, which resets m_tryCount and the Driver's
                                    // request name inside this request's bracket.
                                    NDIS_MEDIA_STATE ns;
                                    AdapterConnectionStatus( adapterEvent.DeviceName, out ns  );      // Call sets cache
                                    adapterEvent.ConnectionStatus = ns;

                                    // change in connectivity, make sure all Adapter Specific parameters are re-evaluated
                                    // We could check if Adapter in device path is the link change adapter, but not sure it is worth the trouble
                                    RemoveFromAdapterSpecificCache( adapterEvent.DeviceName );

                                    if (adapterEvent.eventType == (int)IOCTL.ADAPTER_EVENT.MEDIA_CONNECTED)
                                    {
                                        AddToAdapterSpecificCache(adapterEvent.DeviceName, IOCTL.AS_ConnectStatus, 0, 1 );
                                    }
                                    else if (adapterEvent.eventType == (int)IOCTL.ADAPTER_EVENT.MEDIA_DISCONNECTED)
                                    {
                                        AddToAdapterSpecificCache(adapterEvent.DeviceName, IOCTL.AS_ConnectStatus, 0, 0 );
                                    }
                                }
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );
                            Marshal.FreeHGlobal( Out );
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }

            return moreBit;
        }

        /// <summary>
        /// Waits up to timeout milliseconds on the event handle and returns true only when the wait
        /// returns 0, meaning the handle was signalled. A timeout, or a zero handle before
        /// RegisterForEvents, yields false. The event is auto-reset, so a successful wait also
        /// resets it.
        /// </summary>
        public bool WaitForEvent(int timeout)
        {
            int r = kernel.WaitForSingleObjectEx( m_hEvent, timeout, false );

            return ( r == 0 ) ? true : false;
        }

        /// <summary>
        /// Drains every queued event after a wake-up and passes each to the registered handlers. It
        /// closes the device handle at the end, even if a handler or a request throws.
        /// </summary>
        public void HandleEvents()
        {
            bool moreBit = true;
            try
            {
                while (moreBit)
                {
                    FWEvent e;
                    moreBit = GetEvent(out e);
                    if (e != null )
                        m_EventHandler(e);
                }
            }
            finally
            {
                m_driver.Close();
            }
        }

        public void RegisterBlockPacketHandler( PacketReportDelegate handler )
        {
            m_BlockPacketHandler += handler;
        }

        public void DeregisterBlockPacketHandler( PacketReportDelegate handler )
        {
            m_BlockPacketHandler -= handler;
        }

        public void RegisterAllowedPacketHandler( PacketReportDelegate handler )
        {
            m_AllowedPacketHandler += handler;
        }

        public void DeregisterAllowedPacketHandler( PacketReportDelegate handler )
        {
            m_AllowedPacketHandler -= handler;
        }

        public void RegisterAddressActivityHandler( AddressActivityDelegate handler )
        {
            m_AddressActivityHandler += handler;
        }

        public void DeregisterAddressActivityHandler( AddressActivityDelegate handler )
        {
            m_AddressActivityHandler -= handler;
        }

        /// <summary>
        /// Same as RegisterForEvents, but with a second event handle and the report registration
        /// code, so events and reports are signalled separately.
        /// </summary>
        public void RegisterForReportEvents()
        {
            try
            {
                StartIOCtl("RegisterForReportEvents");

                for (;;)
                {
                    try
                    {
                        if ( m_hReportEvent == IntPtr.Zero )
                        {
                            m_hReportEvent = kernel.CreateEvent(IntPtr.Zero, false, false, null);

                            if (m_hReportEvent == IntPtr.Zero)
                            {
                                 throw new FirewallException("RegisterForReportEvents.CreateEvent", Marshal.GetLastWin32Error());

                            }
                        }
                        IOCTL.REGISTEREVENT ioctl = new IOCTL.REGISTEREVENT();

                        int inputSize = Marshal.SizeOf(typeof(IOCTL.REGISTEREVENT));
                        ioctl.hEventHandle = m_hReportEvent;
						this.Auth( ioctl, typeof(IOCTL.REGISTEREVENT), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_REGISTERREPORTEVENT,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
                            if ( r != 0 )
                                throw new FirewallException( "RegisterForReportEvents.DeviceIOControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }

                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Stops report signalling; m_hReportEvent stays open until Dispose.
        /// </summary>
        public void DeRegisterForReportEvents()
        {
            try
            {
                StartIOCtl("DeRegisterForReportEvents");

                for (;;)
                {
                    try
                    {
                        IOCTL.FWD_GUID ioctl = new IOCTL.FWD_GUID();

                        int inputSize = Marshal.SizeOf( typeof( IOCTL.FWD_GUID ) );

						this.Auth( ioctl, typeof(IOCTL.FWD_GUID), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_DEREGISTERREPORTEVENT,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );

                            if ( r != 0 )
                                throw new FirewallException( "DeRegisterForReportEvents.DeviceIOControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Converts one raw packet record and calls the given handler directly. A nonzero
        /// bIsThisReceive becomes true, and SystemTime is read as a UTC file time.
        /// </summary>
        void PacketReport(IOCTL.PACKET_REPORT_DATA rpt, PacketReportDelegate prDelgate)
        {
            FWPacketReport report = new FWPacketReport()
            {

                BlockedPacketReason     = rpt.BlockedPacketReason,
                flag                    = rpt.flag,
                bIsThisReceive          = (rpt.bIsThisReceive == 0) ? false : true,
                Ethertype               = rpt.Ethertype,
                DSap                    = rpt.DSap,
                SSap                    = rpt.SSap,
                DestMACAddress          = ( PhysicalAddress )rpt.DestMACAddress,
                SrcMACAddress           = ( PhysicalAddress )rpt.SrcMACAddress,
                DestIPAddress           = ( System.Net.IPAddress )rpt.DestIPAddress,
                SourceIPAddress         = ( System.Net.IPAddress )rpt.SourceIPAddress,
                IPProtocol              = rpt.IPProtocol,
                SrcPort                 = rpt.SrcPort,
                DestPort                = rpt.DestPort,
                DeviceName              = rpt.DeviceName,
                FriendlyName            = rpt.FriendlyName,
                packetTime              = DateTime.FromFileTimeUtc(rpt.SystemTime),
                VendorID                = rpt.VendorID,
            };

            prDelgate(report);
        }

        /// <summary>
        /// Same conversion for address activity records, which go to m_AddressActivityHandler.
        /// </summary>
        void AddressActivityReport(IOCTL.ADDRESS_ACTIVITY_DATA data)
        {
            FWIPActivityReport report = new FWIPActivityReport()
            {

                bIsThisReceive          = (data.bIsThisReceive == 0) ? false : true,
                DestMACAddress          = ( PhysicalAddress )data.DestMACAddress,
                SrcMACAddress           = ( PhysicalAddress )data.SrcMACAddress,
                Ethertype               = data.Ethertype,
                DestIPAddress           = ( System.Net.IPAddress )data.DestIPAddress,
                SourceIPAddress         = ( System.Net.IPAddress )data.SourceIPAddress,
                IPProtocol              = data.IPProtocol,
                SrcPort                 = data.SrcPort,
                DestPort                = data.DestPort,
                DeviceName              = data.DeviceName,
                FriendlyName            = data.FriendlyName,
                packetTime              = DateTime.FromFileTimeUtc(data.SystemTime),
                ClientContext           = data.ClientContext,
                GroupTag                = data.GroupTag,
            };

            m_AddressActivityHandler(report);
        }

        /// <summary>
        /// Fetches one batch of up to 500 reports in fixed-size slots and dispatches each by type.
        /// It returns true when any slot came back, so HandleReportEvents asks again, and false
        /// once the driver returns nothing or status 1168 or 2. totalReports counts slots across
        /// all batches.
        /// </summary>
        bool GetReportEvent(ref int totalReports)
        {
            bool moreBit = false;
            int tryCount = 0;

            for (;;)
            {
                try
                {
                    IntPtr In = IntPtr.Zero;
                    IntPtr Out = IntPtr.Zero;

                    IOCTL.INPUT_REPORT_EVENT ioctl = new IOCTL.INPUT_REPORT_EVENT();

                    int inputSize = Marshal.SizeOf(ioctl);
                    int ReportCountMax = 500;
                    int ReportSize = IOCTL.OUTPUT_REPORT_EVENT.MaxReportEvent();
                    // Each report takes a slot of MaxReportEvent bytes, so the buffer holds 500
                    // slots.
                    int outputSize = ReportSize * ReportCountMax;
                    int r;
                    int bytesOut = 0;
                    try
                    {
                        try
                        {
                            StartIOCtl("GetReportEvent");
                            m_tryCount = tryCount;

                            moreBit = false;

                            ioctl.iMaxNumberOfElements = (uint)ReportCountMax;

                            this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );
                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            Out = Marshal.AllocHGlobal(outputSize);

                            r = Control(true, IOCTL.FWD_GETREPORTEVENT,
                                              In, inputSize,
                                              Out, outputSize,
                                              ref bytesOut);
                        }
                        finally
                        {
                            CompleteIOCtl();
                        }
                        // Status 170 is not in the quiet list, so it is thrown here and caught
                        // below, where it is retried like in the other loops.
                        if (r != 0)
                        {
                            moreBit = false;
                            if ((r != 1168) && (r != 2))
                            {
                                throw new FirewallException("GetReportEvent.DeviceIOControl", r);
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Info, LogCat.FirewallDriverIO, "GetReportEvent - morebit false error: 0x{0:x}", r);
                            }
                            break;
                        }

                        // Each slot starts with an OUTPUT_REPORT_EVENT header, and the payload
                        // follows at the header size.
                        int headerSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_REPORT_EVENT));

                        int p = 0;

                        // Example: 256-byte slots and bytesOut 768 give three reports at offsets
                        // 0, 256 and 512; a trailing partial slot is ignored. Slots of an unknown
                        // type are counted but not dispatched.
                        int count = bytesOut / ReportSize;
                        for (int i = 0; i < count && p + ReportSize <= bytesOut; p += ReportSize, i++)
                        {
                            totalReports++;

                            IOCTL.OUTPUT_REPORT_EVENT reportEvent = Out.Add(p).ToStructure< IOCTL.OUTPUT_REPORT_EVENT >( );
                            switch (reportEvent.ReportType)
                            {
                                case ( uint ) IOCTL.REPORT_TYPE.PACKET:
                                    {
                                        IOCTL.PACKET_REPORT_DATA packetReport = Out.Add( p + headerSize ).ToStructure< IOCTL.PACKET_REPORT_DATA >( );

                                        PacketReport(packetReport, m_BlockPacketHandler );
                                        break;
                                    }


                                case ( uint ) IOCTL.REPORT_TYPE.ALLOW_PACKET:
                                    {
                                        IOCTL.PACKET_REPORT_DATA packetReport = Out.Add( p + headerSize ).ToStructure< IOCTL.PACKET_REPORT_DATA >( );

                                        PacketReport(packetReport, m_AllowedPacketHandler );
                                        break;
                                    }

                                case ( uint ) IOCTL.REPORT_TYPE.ADDRESS_ACTIVITY:
                                    {
                                        IOCTL.ADDRESS_ACTIVITY_DATA addressActivity = Out.Add( p + headerSize ).ToStructure< IOCTL.ADDRESS_ACTIVITY_DATA >( );
                                        AddressActivityReport(addressActivity);
                                        break;
                                    }
                            }
                        }
                        // Any report in the batch makes the caller fetch again.
                        if (count > 0)
                        {
                            Service.Log.Write(LogSeverity.Verbose, LogCat.FirewallDriverIO, "Drop Packet events: {0}, total reports: {1}", count, totalReports);
                            Service.Log.Write(LogSeverity.Verbose, LogCat.FirewallDriverIO, "Event size: {0}, rptSize: {1}", bytesOut, ReportSize);
                            moreBit = true;
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal( In );
                        Marshal.FreeHGlobal( Out );
                    }
                    break;
                }
                catch (FirewallException fe)
                {
                    if ( fe.ErrorCode != 170 )
                        throw;
                    if ( StopIOCtl )
                    {
                        Service.Log.Write(LogSeverity.Verbose, LogCat.FirewallDriverIO, "Error timeout, Max Attempts: 0x{0:x}", fe.ErrorCode );
                        throw;
                    }
                    tryCount = m_tryCount;
                }

                Thread.Sleep(WaitTime);
            }

            return moreBit;
        }

        /// <summary>
        /// Same as WaitForEvent, for the report handle.
        /// </summary>
        public bool WaitForReportEvent(int timeout)
        {
            int r = kernel.WaitForSingleObjectEx( m_hReportEvent, timeout, false );

            return ( r == 0 ) ? true : false;
        }

        /// <summary>
        /// Calls GetReportEvent until a batch comes back empty, then closes the device handle once.
        /// It logs the total when any report was handled.
        /// </summary>
        public void HandleReportEvents()
        {
            bool moreBit = true;
            int totalReports = 0;
            try
            {
                while (moreBit)
                {
                    moreBit = GetReportEvent(ref totalReports);
                }
            }
            finally
            {
                m_driver.Close();
            }
            if (totalReports > 0)
            {
                Service.Log.Write(LogSeverity.Info, LogCat.FirewallDriverIO, "HandleReportEvents: total processed: {0}", totalReports );
            }
        }

        /// <summary>
        /// Sets the driver's report mask. m_ReportingSetting is written before the request, so it
        /// holds the new mask even if the request fails.
        /// </summary>
        public void SetReporting(uint reporting )
        {
            try
            {
                StartIOCtl("SetReporting");

                for (;;)
                {
                    try
                    {
                        IOCTL.INPUT_SET_REPORTING ioctl = new IOCTL.INPUT_SET_REPORTING();

                        int inputSize = Marshal.SizeOf(ioctl);

                        m_ReportingSetting = reporting;
                        ioctl.ReportingMask = reporting;
						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_SETREPORTING_LEVEL,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "SetBlockPacketReporting.DeviceIOControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Sends one filter for the device, copying every field from the FWFilter. Addresses are
        /// wrapped in the driver's IPADDRESS and MACADDRESS layouts. The initializer sets all
        /// fields before Auth runs.
        /// </summary>
        public void SetFilter(string DeviceName, FWFilter filter )
        {
            try
            {
                StartIOCtl("SetFilter");

                for (;;)
                {
                    try
                    {
                        IOCTL.FWD_IO ioctl = new IOCTL.FWD_IO()
                        {
                            Action                      = filter.Action,
                            FWFilterType                = filter.FWType,
                            HasPorts                    = filter.HasPorts,
                            PortType                    = filter.PortType,
                            StartPort                   = filter.PortStart,
                            EndPort                     = filter.PortEnd,
                            PortState                   = filter.PortState,
                            HasIPAddress                = filter.HasIPAddress,
                            RemoteIPAddressStart        = new IOCTL.IPADDRESS( filter.RemoteIPStart ),
                            RemoteIPAddressEnd          = new IOCTL.IPADDRESS( filter.RemoteIPEnd ),
                            HasMacAddress               = filter.HasMacAddress,
                            RemoteMacAddress            = new IOCTL.MACADDRESS(filter.RemoteMacAddress),
                            DeviceName                  = DeviceName
                        };

						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        int inputSize = Marshal.SizeOf(ioctl);

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_FILTER,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "SetFWFilter.DeviceIOControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Sends the new filter state for one device, retrying status 170 and throwing on any other
        /// failure.
        /// </summary>
        public void SetState(string deviceName, FilterState state)
        {
            try
            {
                StartIOCtl("SetState");

                for (;;)
                {
                    try
                    {
                        IOCTL.SETSTATE ioctl = new IOCTL.SETSTATE();

                        int inputSize = Marshal.SizeOf(ioctl);
                        ioctl.DeviceName = deviceName;
                        ioctl.ShieldState = state;

						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_SETSTATE,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "SetState.DeviceIOControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Sends resetMask for the device unchanged; the bits are interpreted by the driver.
        /// </summary>
        public void Reset(string deviceName, UInt32 resetMask)
        {
            try
            {
                StartIOCtl("Reset");

                for (;;)
                {
                    try
                    {
                        IOCTL.RESET ioctl = new IOCTL.RESET();

                        int inputSize = Marshal.SizeOf(ioctl);
                        ioctl.DeviceName = deviceName;
                        ioctl.ResetMask = resetMask;
						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_RESET,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "Reset.DeviceIOControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Sends only the device name; the request itself carries the meaning.
        /// </summary>
        public void SetSandboxActive(string deviceName)
        {
            try
            {
                StartIOCtl("SetSandboxActive");

                for (;;)
                {
                    try
                    {
                        IOCTL.SET_SANDBOX_ACTIVE_INPUT ioctl = new IOCTL.SET_SANDBOX_ACTIVE_INPUT();

                        int inputSize = Marshal.SizeOf(ioctl);
                        ioctl.DeviceName = deviceName;
						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_SET_SANDBOX_ACTIVE,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "SetSandboxActive", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Sends the message control word for the device, with the usual retry and throw rules.
        /// </summary>
        public void SetMessageControl(string deviceName, UInt32 control)
        {
            try
            {
                StartIOCtl("SetMessageControl");

                for (;;)
                {
                    try
                    {
                        IOCTL.MSG_CONTROL ioctl = new IOCTL.MSG_CONTROL();

                        int inputSize = Marshal.SizeOf(ioctl);
                        ioctl.DeviceName = deviceName;
                        ioctl.MessageControl = control;
						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_SET_MSG_CONTROL,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "SetMessageControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// The same MSG_CONTROL struct serves as output. Its MessageControl field is zero on input,
        /// and the driver's value is read back from the reply.
        /// </summary>
        public UInt32 GetMessageControl(string deviceName)
        {
            UInt32 r = 0;
            try
            {
                StartIOCtl("GetMessageControl");

                for (;;)
                {
                    try
                    {
                        IOCTL.MSG_CONTROL ioctl = new IOCTL.MSG_CONTROL();

                        int inputSize = Marshal.SizeOf(ioctl);
                        int outputSize = Marshal.SizeOf(ioctl);
                        ioctl.DeviceName = deviceName;
                        ioctl.MessageControl = 0;
						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        IntPtr Out = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            Out = Marshal.AllocHGlobal(outputSize);

                            int bytesOut = 0;

                            int rc = Control(true, IOCTL.FWD_GET_MSG_CONTROL,
                                              In, inputSize,
                                              Out, outputSize,
                                              ref bytesOut );
							if ( rc != 0 )
								throw new FirewallException( "GetMessageControl", rc );

                            r = Out.ToStructure<IOCTL.MSG_CONTROL>( ).MessageControl;
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );
                            Marshal.FreeHGlobal( Out );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return r;
        }

        /// <summary>
        /// flags is 2 when no IPv4 address is given and 1 otherwise. Each address slot is filled
        /// only when the argument has the matching family, and is sent empty otherwise. Example: an
        /// IPv6 address passed as ipAddress gives flags 1 with an empty IPv4 slot.
        /// </summary>
        public void SetSubNetControl(string DeviceName, System.Net.IPAddress ipAddress, System.Net.IPAddress ipv6Address)
        {
            try
            {
                StartIOCtl("SetSubNetControl");

                for (;;)
                {
                    try
                    {
                        IOCTL.SET_BROADCAST_SUBNET ioctl = new IOCTL.SET_BROADCAST_SUBNET()
                        {
                            DeviceName = DeviceName,
                            flags = ( uint )( ipAddress == null ? 2 : 1 ),
                            CurrentIPv4Address = ipAddress?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? new IOCTL.IPADDRESS( ipAddress ) : new IOCTL.IPADDRESS( ),
                            CurrentIPv6Address = ipv6Address?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? new IOCTL.IPADDRESS( ipv6Address ) : new IOCTL.IPADDRESS( )
                        };

                        int inputSize = Marshal.SizeOf(ioctl);
						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_SUBNET_CONTROL,
                                              In, inputSize,
                                              IntPtr.Zero, 0,
                                              ref bytesOut );
							if ( r != 0 )
								throw new FirewallException( "SetSubNetControl", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close();
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Reads one page of up to 100 filter entries for the device, adding port filters to ports
        /// and address-based filters to acls. It returns true when the driver reports entries still
        /// waiting. An unknown filter type throws with code 13, leaving the lists partly filled.
        /// The handle stays open for the next page; State closes it.
        /// </summary>
        bool StateInternal(string deviceName, IOCTL.ContinuationState continuationState, out FilterState fwState, 
                                                List<FWPortState> ports, List<FWACLState> acls)
        {
            bool status = false;
            try
            {
                StartIOCtl("StateInternal");

                for (;;)
                {
                    try
                    {
                        IOCTL.GETDRIVER_STATE_INPUT ioctl = new IOCTL.GETDRIVER_STATE_INPUT();

                        int inputSize = Marshal.SizeOf(typeof(IOCTL.GETDRIVER_STATE_INPUT));
                        int outputSize = Marshal.SizeOf(typeof(IOCTL.GETDRIVER_STATE_OUTPUT));

                        ioctl.DeviceName = deviceName;
                        ioctl.MaxStructuresToReturn = 100;
                        ioctl.ContinuationState = continuationState;

						this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        IntPtr Out = IntPtr.Zero;
                        try
                        {

                            In = Marshal.AllocHGlobal(inputSize);
                            Marshal.StructureToPtr(ioctl, In, false);

                            Out = Marshal.AllocHGlobal(outputSize);
                            int bytesOut = 0;

                            int r = Control(true, IOCTL.FWD_GETDRIVERSTATE,
                                              In, inputSize,
                                              Out, outputSize,
                                              ref bytesOut );
                            if (r != 0)
                            {
								throw new FirewallException( "StateInternal", r );
                            }
                            IOCTL.GETDRIVER_STATE_OUTPUT driverState = Out.ToStructure<IOCTL.GETDRIVER_STATE_OUTPUT>();

                            fwState = driverState.FilterState;

                            for (uint i = 0; i < driverState.StructuresReturned; ++i)
                            {
                                IOCTL.GETDRIVERSTATE state = driverState.FilterArray[i];
                                switch (state.FilterType)
                                {
                                    case FWFilterType.PORT:
                                        {
                                            FWPortState portState = new FWPortState()
                                            {
                                                PortType = state.PortType,
                                                PortStart = state.StartPort,
                                                PortEnd = state.EndPort,
                                                PortState = state.PortState
                                            };
                                            ports.Add(portState);
                                            break;
                                        }

                                    case FWFilterType.ACL:
                                    case FWFilterType.NACL:
                                    case FWFilterType.ACL_PORT:
                                    case FWFilterType.NACL_PORT:
                                        {
                                            FWACLState acl = new FWACLState()
                                            {
                                                FilterType = state.FilterType,
                                                HasPorts = state.HasPorts,
                                                PortType = state.PortType,
                                                PortStart = state.StartPort,
                                                PortEnd = state.EndPort,
                                                PortState = state.PortState,
                                                HasIPAddress = state.HasIPAddress,
                                                IPAddressStart = ( System.Net.IPAddress )state.IPAddressStart,
                                                IPAddressEnd = ( System.Net.IPAddress )state.IPAddressEnd,
                                                HasMacAddress = state.HasMacAddress,
                                                MacAddress = ( PhysicalAddress )state.MacAddress
                                            };
                                            acls.Add(acl);
                                            break;
                                        }
                                    default:
                                        {
											throw new FirewallException(
												string.Format(
													"{0} Unhandled ACL/Port state", "StateInternal"),
                                                    13
												);
                                        }
                                }
                            }
                            // True when the driver still holds entries, so State asks for another
                            // page.
                            status = (driverState.RemainingStructuresAtDriver != 0);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );
                            Marshal.FreeHGlobal( Out );
                        }
                        break;
                    }
                    catch (FirewallException fe)
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return status;
        }

        /// <summary>
        /// Pages through the filter table: FIRST for the first page, then CONTINUE until the driver
        /// reports nothing left. fwState ends up with the value from the last page. The handle is
        /// closed once at the end, even if a page throws.
        /// </summary>
        public void State(string deviceName, out FilterState fwState, out List<FWPortState> ports, out List<FWACLState> acls)
        {
            ports = new List<FWPortState>();
            acls = new List<FWACLState>();
            fwState = 0;

            try
            {
                IOCTL.ContinuationState continuationState = IOCTL.ContinuationState.FIRST;
                bool status = StateInternal(deviceName, continuationState, out fwState, ports, acls);
                while (status)
                {
                    continuationState = IOCTL.ContinuationState.CONTINUE;
                    status = StateInternal(deviceName, continuationState, out fwState, ports, acls);
                }
            }
            finally
            {
                m_driver.Close();
            }
        }

        /// <summary>
        /// Adds one address range to the driver's activity list. On drivers below 0x17020B, as
        /// GetVersion reports, it does nothing.
        /// </summary>
        public void AddIPAddressActivity( IP_ACTIVITY_ADDRESS addr )
        {
            if ( GetVersion( ) < 0x17020B )
                return;
            try
            {
                StartIOCtl( "AddIPAddressActivity" );

                for ( ;;)
                {
                    try
                    {
                        IOCTL.INPUT_ADD_IP_ADDRESS_ACTIVITY_LIST ioctl = new IOCTL.INPUT_ADD_IP_ADDRESS_ACTIVITY_LIST( );
                        int inputSize = Marshal.SizeOf( ioctl );

                        ioctl.ListEntry.IPAddressStart = new IOCTL.IPADDRESS( addr.IPAddressStart );
                        ioctl.ListEntry.IPAddressEnd = new IOCTL.IPADDRESS( addr.IPAddressEnd );
                        ioctl.ListEntry.Flags = addr.Flags;
                        ioctl.ListEntry.PortType = addr.PortType;
                        ioctl.ListEntry.StartPort = addr.StartPort;
                        ioctl.ListEntry.EndPort = addr.EndPort;
                        ioctl.ListEntry.ClientContext = addr.ClientContext;
                        ioctl.ListEntry.GroupTag = addr.GroupTag;
                        this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {
                            In = Marshal.AllocHGlobal( inputSize );
                            Marshal.StructureToPtr( ioctl, In, false );

                            int bytesOut = 0;

                            int r = Control( true, IOCTL.FWD_ADD_IP_ADDRESS_ACTIVITY_LIST,
                                                In, inputSize,
                                                IntPtr.Zero, 0,
                                                ref bytesOut );
                            if ( r != 0 )
                                throw new FirewallException( "AddIPAddressActivity", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close( );
                        }
                        break;
                    }
                    catch ( FirewallException fe )
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }
                    Thread.Sleep( WaitTime );
                }
			}
			finally
			{
				CompleteIOCtl();
			}
        }
		/// <summary>
		/// Removes the entry matching every field of addr; a no-op on drivers below 0x17020B.
		/// </summary>
		public void RemoveIPAddressActivity( IP_ACTIVITY_ADDRESS addr )
        {
            if ( GetVersion( ) < 0x17020B )
                return;

            try
            {
                StartIOCtl( "RemoveIPAddressActivity" );

                for ( ;;)
                {
                    try
                    {
                        IOCTL.INPUT_REMOVE_IP_ADDRESS_ACTIVITY_LIST ioctl = new IOCTL.INPUT_REMOVE_IP_ADDRESS_ACTIVITY_LIST( );
                        int inputSize = Marshal.SizeOf( ioctl );

                        ioctl.ListEntry.IPAddressStart = new IOCTL.IPADDRESS( addr.IPAddressStart );
                        ioctl.ListEntry.IPAddressEnd = new IOCTL.IPADDRESS( addr.IPAddressEnd );
                        ioctl.ListEntry.Flags = addr.Flags;
                        ioctl.ListEntry.PortType = addr.PortType;
                        ioctl.ListEntry.StartPort = addr.StartPort;
                        ioctl.ListEntry.EndPort = addr.EndPort;
                        ioctl.ListEntry.ClientContext = addr.ClientContext;
                        ioctl.ListEntry.GroupTag = addr.GroupTag;
                        this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {
                            In = Marshal.AllocHGlobal( inputSize );
                            Marshal.StructureToPtr( ioctl, In, false );

                            int bytesOut = 0;

                            int r = Control( true, IOCTL.FWD_REMOVE_IP_ADDRESS_ACTIVITY_LIST,
                                                In, inputSize,
                                                IntPtr.Zero, 0,
                                                ref bytesOut );
                            if ( r != 0 )
                                throw new FirewallException( "RemoveIPAddressActivity", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close( );
                        }
                        break;
                    }
                    catch ( FirewallException fe )
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }
                    Thread.Sleep( WaitTime );
                }
			}
			finally
			{
				CompleteIOCtl();
			}
		}
		/// <summary>
		/// Clears all activity entries carrying groupTag; a no-op on older drivers.
		/// </summary>
		public void ClearIPAddressActivity( uint groupTag )
		{
            if ( GetVersion( ) < 0x17020B )
                return;

            try
            {
                StartIOCtl( "ClearIPAddressActivity" );

                for ( ;;)
                {
                    try
                    {
                        IOCTL.INPUT_CLEAR_IP_ADDRESS_ACTIVITY_LIST ioctl = new IOCTL.INPUT_CLEAR_IP_ADDRESS_ACTIVITY_LIST( );
                        int inputSize = Marshal.SizeOf( ioctl );

                        ioctl.GroupTag = groupTag;
                        this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        try
                        {
                            In = Marshal.AllocHGlobal( inputSize );
                            Marshal.StructureToPtr( ioctl, In, false );

                            int bytesOut = 0;

                            int r = Control( true, IOCTL.FWD_CLEAR_IP_ADDRESS_ACTIVITY_LIST,
                                                In, inputSize,
                                                IntPtr.Zero, 0,
                                                ref bytesOut );
                            if ( r != 0 )
                                throw new FirewallException( "ClearIPAddressActivity", r );
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );

                            m_driver.Close( );
                        }
                        break;
                    }
                    catch ( FirewallException fe )
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }
                    Thread.Sleep( WaitTime );
                }
			}
			finally
			{
				CompleteIOCtl();
			}
		}
        /// <summary>
        /// Reads only the entry count for the group and returns 0 on older drivers.
        /// </summary>
        public int IPAddressActivityCount( uint groupTag )
        {
            int ipAddressCount = -1;

            if ( GetVersion( ) < 0x17020B )
                return 0;

            try
            {
                StartIOCtl( "IPAddressActivityCount" );

                for ( ;;)
                {
                    try
                    {
                        int r = 0;
                        IOCTL.INPUT_GET_IP_ADDRESS_ACTIVITY_LIST ioctl = new IOCTL.INPUT_GET_IP_ADDRESS_ACTIVITY_LIST( );

                        int inputSize = Marshal.SizeOf( ioctl );
                        // Room for the reply header and five entries; only the header's count is
                        // read.
                        int outputSize = Marshal.SizeOf( typeof( IOCTL.OUTPUT_GET_IP_ADDRESS_ACTIVITY_LIST ) ) +
                                          ( 5 * Marshal.SizeOf( typeof( IOCTL.IP_ADDRESS_WITH_TAG ) ) );

                        ioctl.GroupTag = groupTag;
                        this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        IntPtr Out = IntPtr.Zero;
                        try
                        {
                            In = Marshal.AllocHGlobal( inputSize );
                            Marshal.StructureToPtr( ioctl, In, false );

                            Out = Marshal.AllocHGlobal( outputSize );

                            int bytesOut = 0;
                            r = Control( true, IOCTL.FWD_GET_IP_ADDRESS_ACTIVITY_LIST,
                                              In, inputSize,
                                              Out, outputSize,
                                              ref bytesOut );
                            // Status 234 is accepted like success, because the count in the header
                            // is still read from the reply.
                            switch ( r )
                            {
                            case 0:
                            case 234:
                                IOCTL.OUTPUT_GET_IP_ADDRESS_ACTIVITY_LIST entry = Out.ToStructure< IOCTL.OUTPUT_GET_IP_ADDRESS_ACTIVITY_LIST >( );
                                ipAddressCount = entry.NumberOfEntrys;
                                break;
                            default:
								throw new FirewallException( "IPAddressActivityCount", r );
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );
                            Marshal.FreeHGlobal( Out );

                            m_driver.Close( );
                        }
                        break;
                    }
                    catch ( FirewallException fe )
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }
                    Thread.Sleep( WaitTime );
                }
			}
			finally
			{
				CompleteIOCtl();
			}
            return ipAddressCount;
        }
		/// <summary>
		/// Reads the whole list: first the count, then a buffer with the header and room for count
		/// + 1 entries. It returns an empty list for older drivers or a zero count. Entries follow
		/// the header, and parsing stops at NumberOfEntrys or at the last whole entry within
		/// bytesOut, whichever comes first.
		/// </summary>
		public void IPAddressActivityList( uint groupTag, out List< IP_ACTIVITY_ADDRESS > list )
		{
			list = new List< IP_ACTIVITY_ADDRESS >( );

			if ( GetVersion( ) < 0x17020B )
				return;

			int r = IPAddressActivityCount( groupTag );
			if ( r == 0 )
				return;

            int adapterCount = r;
            try
            {
                StartIOCtl( "IPAddressActivityList" );

                for ( ;;)
                {
                    try
                    {
                        IOCTL.INPUT_GET_IP_ADDRESS_ACTIVITY_LIST ioctl = new IOCTL.INPUT_GET_IP_ADDRESS_ACTIVITY_LIST( );

                        int inputSize = Marshal.SizeOf( ioctl );
                        int ioctlAddressSize = Marshal.SizeOf( typeof( IOCTL.OUTPUT_GET_IP_ADDRESS_ACTIVITY_LIST ) );
                        int outputSize = ioctlAddressSize +
                                          ( Marshal.SizeOf( typeof( IOCTL.IP_ADDRESS_WITH_TAG ) ) * ( adapterCount + 1 ) );

                        ioctl.GroupTag = groupTag;
                        this.Auth( ioctl, ioctl.GetType( ), ref ioctl.Authentication );

                        IntPtr In = IntPtr.Zero;
                        IntPtr Out = IntPtr.Zero;
                        try
                        {
                            In = Marshal.AllocHGlobal( inputSize );
                            Marshal.StructureToPtr( ioctl, In, false );

                            Out = Marshal.AllocHGlobal( outputSize );

                            int bytesOut = 0;

                            r = Control( false, IOCTL.FWD_GET_IP_ADDRESS_ACTIVITY_LIST,
                                                In, inputSize,
                                                Out, outputSize,
                                                ref bytesOut );
                            if ( r != 0 )
                                throw new FirewallException( "IPAddressActivityList", r );

                            int count;
                            // A reply shorter than the header ends the request with code 13, which
                            // is not retried.
                            if ( bytesOut < ioctlAddressSize )
                                throw new FirewallException(
                                    string.Format(
                                        "{0} buffer size", "IPAddressActivityList" ),
                                        13
                                    );

                            IOCTL.OUTPUT_GET_IP_ADDRESS_ACTIVITY_LIST entry = Out.ToStructure< IOCTL.OUTPUT_GET_IP_ADDRESS_ACTIVITY_LIST >( );

                            // The count from this reply replaces the earlier one, which may differ
                            // if the list changed between the two requests.
                            adapterCount = entry.NumberOfEntrys;

                            int ipAddressSize = Marshal.SizeOf(typeof(IOCTL.IP_ADDRESS_WITH_TAG));

                            int p = ioctlAddressSize;

                            count = adapterCount;
                            for ( int i = 0; i < count && p + ipAddressSize <= bytesOut; p += ipAddressSize, i++ )
                            {
                                IOCTL.IP_ADDRESS_WITH_TAG ioctlAddress = Out.Add( p ).ToStructure< IOCTL.IP_ADDRESS_WITH_TAG >( );

                                IP_ACTIVITY_ADDRESS info = new IP_ACTIVITY_ADDRESS( )
									{
										ClientContext = ioctlAddress.ClientContext,
										GroupTag = ioctlAddress.GroupTag,
										EndPort = ioctlAddress.EndPort,
										StartPort = ioctlAddress.StartPort,
										PortType = ioctlAddress.PortType,
										Flags = ioctlAddress.Flags,
										IPAddressStart = ( System.Net.IPAddress )ioctlAddress.IPAddressStart,
										IPAddressEnd = ( System.Net.IPAddress )ioctlAddress.IPAddressEnd
									};
								// Flags 0 and 1 gain the bits of 6: 0 becomes 6 and 1 becomes 7;
								// other values pass through unchanged.
								if ( BaseExtensions.IsOneOf( info.Flags, 0, 1 ) )
								{
									info.Flags |= 6;
								}
                                list.Add(info);
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal( In );
                            Marshal.FreeHGlobal( Out );

                            m_driver.Close( );
                        }

                        break;
                    }
                    catch ( FirewallException fe )
                    {
                        if ( fe.ErrorCode != 170 || StopIOCtl )
                            throw;
                    }

                    Thread.Sleep( WaitTime );
                }
			}
			finally
			{
				CompleteIOCtl();
			}
        }

        /// <summary>
        /// After a network change, checks that every typed adapter appears in the driver's adapter
        /// list, asked through a temporary instance. Each adapter with no matching AdapterId goes
        /// through RestoreBindingState. While the driver is disabled, found adapters go through it
        /// as well, so bindings follow the disabled state. Exceptions from AdapterInfo propagate to
        /// the caller.
        /// </summary>
        static public void HandleNetworkEnvironmentChangeEvent( IEventProducer source )
        {
            if ( !IsResponding )
                return;

            List<I_NIC> nicList;
            AdapterEnv[] adapterCurrent;
			NetworkInterfaceList.Instance.Current( out nicList, out adapterCurrent );
            // No current adapters means nothing to check.
            if ( adapterCurrent == null || adapterCurrent.Length == 0)
                return;

            List<AdapterEnv> adapterList = new List< AdapterEnv >();

            foreach ( AdapterEnv ae in adapterCurrent )
            {
                // Adapters whose type is none are not checked.
                if ( ae.eAdapterType != adapterType.none )
				{
                    adapterList.Add( ae );
				}
            }

            FWAdapterInfo[] adapterInfo = null;

			using ( FirewallDriver fwd = new FirewallDriver( null, "Bindings" ) )
            {
				fwd.AdapterInfo( out adapterInfo );
            }

			bool needReinstall = false;
			foreach ( AdapterEnv ae in adapterList )
			{
				bool found = false;
				if ( adapterInfo != null )
				{
					foreach ( FWAdapterInfo info in adapterInfo )
					{
						if ( info.AdapterId == ae.AdapterId )
						{
							found = true;
							break;
						}
					}
				}
				if ( !found )
				{
					m_rebindCheckRequired++;
					if ( !RestoreBindingState( source, ae.AdapterName ) )
						needReinstall = true;
				}
				else if ( IsDisabled )
				{
					m_rebindCheckRequired++;
					RestoreBindingState( source, ae.AdapterName );
				}
			}

			// Only a counter and a log entry are recorded; nothing here reinstalls.
			if ( needReinstall && !IsDisabled )
			{
				m_reinstallBindings++;
				Service.Log.Write( LogSeverity.Event, ( ILogSource )source, "Re-install of bindings requested" );
			}
        }

		/// <summary>
		/// Static counters for GetRebindStatus: checks run, binding paths changed, failed changes
		/// and reinstall requests.
		/// </summary>
		static int m_rebindRequired				= 0;
		static int m_rebindRequiredFailed			= 0;
		static int m_rebindCheckRequired			= 0;
		static int m_reinstallBindings				= 0;
		/// <summary>
		/// Writes nothing until a rebind check has run, and adds the rebind-required items only
		/// after a binding path was changed.
		/// </summary>
		public static void GetRebindStatus( XmlNode group )
		{
			if ( m_rebindCheckRequired == 0 )
				return;
			XmlNode metric = XmlHelper.AddElement( "Item", m_rebindCheckRequired.ToString(), group );
			XmlHelper.AddAttribute( "Name", "Rebind Check", metric );
			metric = XmlHelper.AddElement( "Item", m_reinstallBindings.ToString(), group );
			XmlHelper.AddAttribute( "Name", "Rebind Check: Failures", metric );
			if ( m_rebindRequired == 0 )
				return;
			metric = XmlHelper.AddElement( "Item", m_rebindRequired.ToString(), group );
			XmlHelper.AddAttribute( "Name", "Rebind Required:", metric );
			metric = XmlHelper.AddElement( "Item", m_rebindRequiredFailed.ToString(), group );
			XmlHelper.AddAttribute( "Name", "Rebind Required: Failures", metric );
		}

		/// <summary>
		/// Walks every component of the network class through INetCfg, not only the named adapter;
		/// AdapterName appears only in log and audit records. For the three component IDs it
		/// recognises, it enables or disables each upper binding path to match the driver's state.
		/// It returns false when INetCfg or the class cannot be obtained or an exception escapes,
		/// and true otherwise, even if nothing changed.
		/// </summary>
		static bool RestoreBindingState( IEventProducer source, string AdapterName )
		{
			Service.Log.Write( LogSeverity.Verbose, ( ILogSource )source,
				"RestoreBindingState({0}): Validating binding",
                    AdapterName );
			string lockedBy = "";
			NetCfg.INetCfg netCfg = null;
			try
			{
				int hr = csnetcfg.snetcfg.HrGetINetCfg( true, "DALTALIXService", out netCfg, out lockedBy );
				if ( !HR.SUCCEEDED( hr ) )
				{
					long now = System.DateTime.Now.ToFileTimeUtc();
					// File times count 100 ns units, so this logs a failure at most once a day,
					// and LastLogTime is updated only when it does.
					if ( ( ( long )( now - LastLogTime ) ) > WinTime.FileTime.Days( 1 ) )
					{
						Service.Log.Write( LogSeverity.Verbose, ( ILogSource )source,
							"RestoreBindingState({0}): HrGetINetCfg failed with status = 0x{1:X}",
								AdapterName, hr );
						LastLogTime = now;
					}
						return false;
				}

				// Parsed from the braced hexadecimal form that Guid accepts.
				Guid GUID_DEVCLASS_NET = new Guid( "{0x4d36e974, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}" );

                object netCfgClassAsObject;
				hr = netCfg.QueryNetCfgClass( ref GUID_DEVCLASS_NET, ref NetCfg.GUID.IID_INetCfgClass,
                                              out netCfgClassAsObject );
                // Releases INetCfg before the early return; the other exits release it at the end
                // of the try or in the catch.
                if ( netCfgClassAsObject == null )
				{
					csnetcfg.snetcfg.HrReleaseINetCfg( true, netCfg );
					long now = System.DateTime.Now.ToFileTimeUtc();
					if ( ( ( long )( now - LastLogTime ) ) > WinTime.FileTime.Days( 1 ) )
					{
						Service.Log.Write( LogSeverity.Verbose, ( ILogSource )source,
							"RestoreBindingState({0}): QueryNetCfgClass failed with status = 0x{1:X}",
								AdapterName, hr );
						LastLogTime = now;
					}
					return false;
				}
                NetCfg.INetCfgClass netCfgClass = ( NetCfg.INetCfgClass )netCfgClassAsObject;

                object enumCompAsObject;
				hr = netCfgClass.EnumComponents( out enumCompAsObject );
                NetCfg.IEnumNetCfgComponent enumNetCfgComponent = ( NetCfg.IEnumNetCfgComponent )enumCompAsObject;
				hr = enumNetCfgComponent.Reset();
				int pceltFetched;
				String compId = "";
                object comp;
				hr = enumNetCfgComponent.Next( 1, out comp, out pceltFetched );
                // Next reports zero fetched once the enumeration is exhausted, which ends the
                // loop.
                while ( pceltFetched != 0 )
				{
                    NetCfg.INetCfgComponent neCfgComp = ( NetCfg.INetCfgComponent )comp;
					hr = neCfgComp.GetId( out compId );
					if ( ( compId == "novell_zesfw" ) || ( compId == "novell_zeswifi" ) || (compId == "zesndisim_service") )
					{
						// binding is the wanted state. The Wi-Fi component follows WiFiDriver's
						// flags and the two firewall components follow this class's flags. A
						// component is skipped when its driver is not responding and binding is
						// not enforced, so an unresponsive driver's bindings are left alone unless
						// EnforceBindingState is set.
						bool binding = true;
						bool skip = false;

						if ( compId == "novell_zeswifi" )
						{
							if ( !DriverIO.WiFi.WiFiDriver.IsResponding && !DriverIO.WiFi.WiFiDriver.EnforceBindingState )
								skip = true;
							else
								binding = !DriverIO.WiFi.WiFiDriver.IsDisabled;
						}

						if ( !skip && ( compId == "novell_zesfw" || ( compId == "zesndisim_service" ) ) )
						{
							if ( !IsResponding && !EnforceBindingState )
								skip = true;
							else
								binding = !IsDisabled;
						}

						if ( !skip )
						{
						// status is the IsEnabled result a path in the wrong state returns.
						// INetCfgBindingPath.IsEnabled returns S_OK (0) when enabled and S_FALSE
						// (1) when disabled, so status 1 picks disabled paths to enable and status
						// 0 picks enabled paths to disable.
						int status = (binding == true) ? 1 : 0;
						String action = ((binding == true) ? "Re" : "Un") + "binding";

						object bindPath;
                        hr = ( ( NetCfg.INetCfgComponentBindings )neCfgComp ).EnumBindingPaths( ( uint )NetCfg.NCBP.NCBP_UPPER, out bindPath );
                        NetCfg.IEnumNetCfgBindingPath netBinding = ( NetCfg.IEnumNetCfgBindingPath )bindPath;
						hr = netBinding.Reset();
						object bindingPath;
						hr = netBinding.Next( 1, out bindingPath, out pceltFetched );
                        while ( pceltFetched != 0 )
						{
                            NetCfg.INetCfgBindingPath myBindPath = ( NetCfg.INetCfgBindingPath )bindingPath;
							string pszIdPath;
							hr = myBindPath.GetPathToken( out pszIdPath );

							if ( myBindPath.IsEnabled() == status )
							{
								m_rebindRequired++;
								Service.Log.Write( LogSeverity.Event, ( ILogSource )source,
									"RestoreBindingState: CSD-Environment change: {0} {1} -> {2} driver",
									action, AdapterName, compId );
								string action_result = "Succeeded";
								try
								{
									// The Enable and Apply results are not checked. Reading
									// IsEnabled again decides success, and a path still in its old
									// state counts as failed.
									hr = myBindPath.Enable( binding );
									hr = netCfg.Apply();

									hr = myBindPath.IsEnabled( );
									if ( hr == status )
									{
										action_result = "Failed";
										m_rebindRequiredFailed++;
										Service.Log.Write( LogSeverity.Sever, ( ILogSource )source,
											"RestoreBindingState: CSD-Environment change: {0} {1} -> {2} driver failed (PNP path: {3})",
											action, AdapterName, compId, pszIdPath );
									}
								}
								catch ( Exception e )
								{
									action_result = "Failed";
									Service.Log.Write( LogSeverity.Sever, ( ILogSource )source, e,
										"RestoreBindingState: CSD-Environment change: unable to {0} {1} -> {2} driver (PNP path: {3})",
										action, AdapterName, compId, pszIdPath );
								}

                                // One audit record is written per changed path, with its outcome.
                                DALTALIX.Audit.RecordSecurityEvent
									( source, ReportCat.SecurityEventsBindings,
											ReportEvents.SECURITY_BINDINGS_PROTECTION_RPT,
											"SelfDefense",
											"Driver " + action,
											action_result,
											AdapterName, compId );
                            }
							hr = netBinding.Next( 1, out bindingPath, out pceltFetched );

						}
						}
					}
					hr = enumNetCfgComponent.Next( 1, out comp, out pceltFetched );
				}
				// Releases INetCfg on the normal exit.
				if ( netCfg != null )
					csnetcfg.snetcfg.HrReleaseINetCfg( true, netCfg );
			}
			catch ( Exception e )
			{
				Service.Log.Write( LogSeverity.Sever, ( ILogSource )source, e,
					"RestoreBindingState: unable to restore binding state for adapter {0}", AdapterName );
				if ( netCfg != null )
					csnetcfg.snetcfg.HrReleaseINetCfg( true, netCfg );
				return false;
			}

			return true;
		}

		public static List< string > DefenseResourceFiles
		{
			get
			{
				List< string > l = new List< string >();
				if ( OS.Edition <= OS.Editions.WIN7 )
					l.Add( "RWSNDISIM_xml" );
				else
					l.Add( "RWSFW_xml" );
				return l;
			}
		}

		/// <summary>
		/// True while any Driver handle is open on the device path, or once any in-use request has
		/// succeeded in this process.
		/// </summary>
		public static bool InUse
		{
			get
			{
				if ( Driver.DriverCount( DeviceName ) != 0 )
					return true;

				if ( Interlocked.Read( ref g_inuseIOCTL ) != 0 )
					return true;

				return false;
			}
		}

		/// <summary>
		/// Logs each open Driver on the device path with its label.
		/// </summary>
		public static void LogInUseDrivers()
		{
			List< Driver > userList = Driver.DriverList( DeviceName );

			foreach ( Driver d in userList )
			{
				Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO,
					"Driver: {0} - {1}", d.Name, d.UserDescription );
			}
		}
		public static bool DriverNeedsCleanup
		{
			get
			{
                return Driver.IsPartialInstall( LogCat.FirewallDriverIO,
                                                "DriverNeedsCleanup",
                                                FirewallDriver.DetermineDriverName );
			}
		}
		public static bool IsInstalled
		{
			get
			{
                return Driver.IsServiceInstalled( LogCat.FirewallDriverIO,
                                                  "FW IsInstalled",
                                                  FirewallDriver.DetermineDriverName );
			}
		}
		/// <summary>
		/// Returns false when the running check itself fails, not only when the driver is stopped.
		/// </summary>
		public static bool IsLoaded
		{
			get
			{
				bool loaded = false;
				int hresult = Driver.IsDriverRunning( LogCat.FirewallDriverIO, DetermineDriverName, out loaded );
				if ( resource.NDIS_STATUS_SUCCESS == hresult )
					return loaded;

				return false;
			}
		}
		/// <summary>
		/// A property with side effects. It opens a temporary instance, runs IsBusyCheck once and
		/// updates IsResponding: true for success or 170, false otherwise, including code 1058
		/// while disabled. It returns the status; exceptions of other types propagate.
		/// </summary>
		public static int IsBusy
		{
			get
			{
				int r;
				using ( FirewallDriver fwd = new FirewallDriver( null, "Is Busy" ) )
				{
					try
					{
						r = fwd.IsBusyCheck();
					}
					catch ( FirewallException fe )
					{
						r = fe.ErrorCode;
					}

					if ( r == resource.NDIS_STATUS_SUCCESS || r == 170 )
                    {
						IsResponding = true;
                    }
					else
                    {
						IsResponding = false;
                    }
				}
				return r;
			}
		}

        /// <summary>
        /// Logging callback passed to Driver's network service install and uninstall calls.
        /// </summary>
        static void SNetCFGShowMessage( String format, params Object[] args )
        {
            Service.Log.Write( LogSeverity.Detail, LogCat.CSNetCFG, format, args );
        }

		/// <summary>
		/// Marks the driver not responding and disabled first, so Open refuses requests from then
		/// on. It then removes registry keys, installed files and old INF files for the edition. On
		/// later editions a file cleanup error is logged and ignored; on WIN7 and earlier it
		/// propagates.
		/// </summary>
		public static void UninstallCleanup()
		{
			IsResponding = false;
			IsDisabled = true;
			EnforceBindingState	= false;

            if ( OS.Edition <= OS.Editions.WIN7 )
            {
                Driver.CleanRegistryControlSets(LogCat.FirewallDriverIO,  NDIS51ControlRegistryKeysToRemove );
                Driver.CleanupNetworkServiceFiles( LogCat.FirewallDriverIO, "Cleanup NDISIM", String.Empty, "zesndisim.inf");
                Driver.CleanupNetworkServiceFiles( LogCat.FirewallDriverIO, "Cleanup NDISIM Miniport", NDIS51_DRIVER_NAME, "zesndisim_m.inf");
            }
            else
            {
                Driver.CleanRegistryControlSets(LogCat.FirewallDriverIO,  NDIS60ControlRegistryKeysToRemove );
                try
                {
                    Driver.CleanupNetworkServiceFiles( LogCat.FirewallDriverIO, "Cleanup DaltalixFW", NDIS60_DRIVER_NAME, "zesfw.inf");
                }
                catch (Exception e)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.FirewallDriverIO, "Failed deleting Firewall Driver, but this should not impact functionality: " + e.ToString());
                }
            }

            RemoveOldOEMInfFiles( );
        }

		/// <summary>
		/// Compares the shipped driver binary with the installed one. Example: service ZESFW on
		/// 64-bit compares Drivers\ZESFW.sys.x64 under the executable path with
		/// system32\drivers\ZESFW.sys under Windows. A missing file adds the service name to both
		/// lists, and a content mismatch adds it only to failedVerify. Returns true only when both
		/// lists are empty.
		/// </summary>
		public static bool VerifyFiles( out List< string > filesNotfound, out List< string > failedVerify )
		{
			Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "Verify Firewall Files called" );
            filesNotfound = new List<string>();
            failedVerify = new List<string>();

			String drvSrc = System.IO.Path.Combine( Service.Directories.ExecPath, "Drivers" );

			String file;
			String drvDst = System.IO.Path.Combine( Service.Directories.WindowsPath, @"system32\drivers" );

			String name;

            String svcName = DetermineServiceName;
			String sys = Path.ChangeExtension( svcName, "sys" );
			name = svcName + ".sys";

			if ( OS.Is32Bit )
				file = sys + ".x86";
			else
				file = sys + ".x64";

			String src = System.IO.Path.Combine( drvSrc, file );
			String dst = System.IO.Path.Combine( drvDst, name );

			if ( !System.IO.File.Exists( src ) || !System.IO.File.Exists( dst ) )
            {
                filesNotfound.Add( svcName );
                failedVerify.Add( svcName );
            }
            else
            {
                FileInfo srcFile = new System.IO.FileInfo(src);
                FileInfo dstFile = new System.IO.FileInfo(dst);
                if (!Helper.FilesContentsAreEqual(srcFile, dstFile))
                {
                    failedVerify.Add( svcName );
                }
            }
			if ( failedVerify.Count > 0 || filesNotfound.Count > 0 )
				return false;

			return true;
		}

		/// <summary>
		/// Removes any existing install first, then installs the network service for the edition.
		/// On WIN7 and earlier the miniport INF is installed only after the first INF succeeds. It
		/// returns the last install status and sets retryOnError when that status is in
		/// RetryOnErrorList.
		/// </summary>
		public static int InstallDriver( out bool retryOnError )
		{
			retryOnError = false;
			int r = resource.NDIS_STATUS_SUCCESS;

			if ( IsInstalled )
			{
				Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "InstallDriver: Service is already installed" );
				UninstallDriver();
			}

            if (OS.Edition <= OS.Editions.WIN7)
            {
                // The NDIS driver files are installed by 'Install Network Service' in the csnetcfg library

                r = Driver.InstallNetworkService(SNetCFGShowMessage, LogCat.FirewallDriverIO, "Install NDISIM", NDIS51_DRIVER_NAME, "zesndisim.inf", "zesndisim_service");
                Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "InstallDriver: InstallNetworkService returning (zesndisim.inf): 0x{0:x}", r );
                if (r == resource.NDIS_STATUS_SUCCESS)
                {
                    r = Driver.InstallNetworkService(SNetCFGShowMessage, LogCat.FirewallDriverIO, "Install NDISIM Miniport", NDIS51_DRIVER_NAME, "zesndisim_m.inf", "zesndisim_service");
                    Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "InstallDriver: InstallNetworkService returning (zesndisim_m.inf): 0x{0:x}", r );
                }
            }
            else
            {
                r = Driver.InstallNetworkService(SNetCFGShowMessage, LogCat.FirewallDriverIO, "Install DaltalixFW", NDIS60_DRIVER_NAME, "DaltalixFW.inf", "Novell_ZESFW");
                Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "InstallDriver: InstallNetworkService returning (ZESFW.inf): 0x{0:x}", r );
            }

            // The assignment inside the condition already sets retryOnError from Contains, so
            // non-matching statuses leave it false.
            if ( retryOnError = RetryOnErrorList.Contains( r ) )
            {
                // If we getting these errors on an initial install, or subsequent upgrades
                // do a retry in StartupAction
                retryOnError = true;
                Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "InstallDriver: error 0x{0:x} was in retry list ", r );
            }
            else if (r != (int) HR.S_OK)
            {
                Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "InstallDriver: error 0x{0:x} was not in retry list ", r );
            }

            return r;
		}

		/// <summary>
		/// Marks the driver disabled and not responding before uninstalling, whatever the result.
		/// On success it records a disabled start state and runs UninstallCleanup; on failure the
		/// flags stay set and nothing is cleaned up.
		/// </summary>
		public static int UninstallDriver( )
		{
			Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "Uninstall Driver called" );
			int r = resource.NDIS_STATUS_SUCCESS;

            IsDisabled = true;
			EnforceBindingState = false;
			IsResponding = false;

            if (OS.Edition <= OS.Editions.WIN7)
                r = Driver.UninstallNetworkService(SNetCFGShowMessage, LogCat.FirewallDriverIO, "Uninstall NDISIM", "zesndisim_service");
            else
                r = Driver.UninstallNetworkService(SNetCFGShowMessage, LogCat.FirewallDriverIO, "Uninstall DaltalixFW", "Novell_ZESFW");

            Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "UninstallDriver: UninstallNetworkService returning: 0x{0:x}", r );
			if ( r == resource.NDIS_STATUS_SUCCESS )
			{
                RegistryMonitorValues.Instance.FWDriverStartState = (int)DALTALIX.ServiceControl.SERVICE_START_TYPES.DISABLED;
                UninstallCleanup();
            }
            Service.Log.Write( LogSeverity.Detail, LogCat.FirewallDriverIO, "UninstallDriver: returning: 0x{0:x}", r );

            return r;
		}

		/// <summary>
		/// Writes the start type for the edition to RegistryMonitorValues and to the service. It
		/// clears IsDisabled and turns on binding enforcement only when IsResponding is already
		/// true; the driver is not probed again here. reboot is set to false, and the return value
		/// is the responding flag.
		/// </summary>
		public static bool EnableDriver( bool startDriver, out bool reboot )
		{
			reboot = false;

            RegistryMonitorValues.Instance.FWDriverStartState = (int)DetermineStartValue;
            Driver.SetStartType(LogCat.FirewallDriverIO, DetermineDriverName, DetermineStartValue);

			bool responding = IsResponding;
			if ( responding )
			{
				IsDisabled  = false;
				EnforceBindingState = true;
			} 
			return responding;
		}

		/// <summary>
		/// Marks the driver disabled and turns binding enforcement on, so RestoreBindingState
		/// unbinds it even when it does not respond. With setRegistry the start type is also set to
		/// disabled.
		/// </summary>
		public static void DisableDriver( bool setRegistry )
		{
            if (setRegistry)
            {
                RegistryMonitorValues.Instance.FWDriverStartState = (int)DALTALIX.ServiceControl.SERVICE_START_TYPES.DISABLED;
                Driver.DisableDriver(LogCat.FirewallDriverIO, DetermineDriverName);
            }
            IsDisabled = true;
            EnforceBindingState = true;
        }

		public static void CurrentOEMInfo( out string componentName, out string description, out string infName )
		{
			Driver.CurrentOEMInfo( DetermineServiceName, out componentName, out description, out infName );
		}

		/// <summary>
		/// Finds OEM INF files whose text matches the ServiceBinary pattern for the edition.
		/// </summary>
		public static List< string > OEMInfFiles( )
		{
			List< string > oemInfFiles;

            if ( OS.Edition <= OS.Editions.WIN7 )
            {
                oemInfFiles = Driver.FindOEMInfFiles( NDIS51InfMatch );
            }
            else
            {
                oemInfFiles = Driver.FindOEMInfFiles( NDIS60InfMatch );
            }

			return oemInfFiles;
		}

        /// <summary>
        /// Patterns for the ServiceBinary line of the driver's INF. %12% is the INF directory id
        /// for the drivers directory, and the backslash and dot are escaped for the regular
        /// expression.
        /// </summary>
        public const string NDIS60InfMatch = @"ServiceBinary.*=.*%12%\\ZESFW\.sys";
        public const string NDIS51InfMatch = @"ServiceBinary.*=.*%12%\\ZESNDISIM\.sys";

		/// <summary>
		/// Removes OEM INF files that match the edition's pattern; UninstallCleanup calls it last.
		/// </summary>
		public static void RemoveOldOEMInfFiles( )
		{
            if ( OS.Edition <= OS.Editions.WIN7 )
            {
                Driver.RemoveOldOEMInfFiles( LogCat.FirewallDriverIO, NDIS51InfMatch, String.Empty );
            }
            else
            {
                Driver.RemoveOldOEMInfFiles( LogCat.FirewallDriverIO, NDIS60InfMatch, String.Empty );
            }
		}

        /// <summary>
        /// Install statuses that make InstallDriver set retryOnError. The unchecked cast turns the
        /// HRESULT constant into the negative int that the install calls return.
        /// </summary>
        private static readonly List<Int32> RetryOnErrorList = new List<int>
        {
            unchecked((int)(0x800F0203L)),
        };

    }
}
