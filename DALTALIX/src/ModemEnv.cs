/*
 * Lists present devices of one setup class through SetupAPI, lists active RAS connections, and
 * matches dial-up entries against a network environment policy. GetRASConnections picks a
 * connection record layout by OS edition and calls RasEnumConnections twice: first to learn the
 * needed size, then to fill the buffer, returning plain RASCONN objects. EnumDialupConnections
 * turns each connection whose status can be read into an "entry name [phone number]" string.
 * CompareLocToModemEnv searches those strings for each policy dial-up value and appends hits to
 * the match object's dialupIsMatch list.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using DALTALIX.Native.Win32;
using DALTALIX.Primitives;

namespace DALTALIX
{
  /// <summary>
  /// Plain holder for one device's identifiers as read by GetModemList; the parameterless
  /// constructor leaves every property null.
  /// </summary>
  public class ModemInterface
  {
    public ModemInterface() { }
    public ModemInterface( string id, string mfg, string friendly, string pdo )
    {
      PnpId = id;
      Manufacturer = mfg;
      FriendlyName = friendly;
      PDOName = pdo;
    }
    public string PnpId { get; set; }
    public string Manufacturer { get; set; }
    public string FriendlyName { get; set; }
    public string PDOName { get; set; }
  }

  /// <summary>
  /// Counts name matches; Total simply mirrors nameIsMatch, and the constructor starts it at zero
  /// through Clear.
  /// </summary>
  public class ModemEnvMatch
  {
    public ModemEnvMatch()
    {
      this.Clear();
    }

    public int nameIsMatch { get; set; }
    public int Total { get { return nameIsMatch; } }

    public void Clear()
    {
      nameIsMatch = 0;
    }
  }

  /// <summary>
  /// Implements methods to enumerate 
  /// communication devices installed on the system, and
  /// access RAS attributes such as DUN.
  /// </summary>
  public class ModemEnv
  {
    /// <summary>
    /// Maximum string lengths for the RAS records below; each text field reserves one extra
    /// character for the terminating null, except the phonebook path, which is MAX_PATH long in
    /// total.
    /// </summary>
    private const int RAS_MaxEntryName = 256;
    private const int RAS_MaxDeviceType = 16;
    private const int RAS_MaxDeviceName = 128;
    private const int RAS_MaxPhoneNumber = 128;
    private const int MAX_PATH = 260;

    /// <summary>
    /// Two entry points bind the same native function: this one marshals a managed array of the
    /// older record layout, while the other takes a raw pointer so the newer, larger layout can be
    /// read from unmanaged memory.
    /// </summary>
    [DllImport( "rasapi32.dll", EntryPoint = "RasEnumConnections", CharSet = CharSet.Auto, SetLastError = true )]
    static extern Int32 RasEnumConnectionsXP( [In, Out] RASCONNXP[] rasconn, [In, Out] ref Int32 cb,
      out Int32 connections );

    [DllImport( "rasapi32.dll", EntryPoint = "RasEnumConnections", CharSet = CharSet.Auto, SetLastError = true )]
    static extern Int32 RasEnumConnectionsWin7( IntPtr rasconn, [In, Out] ref Int32 cb,
      out Int32 connections );

    [DllImport( "rasapi32.dll", CharSet = CharSet.Auto, SetLastError = true )]
    public static extern uint RasGetConnectStatus( [In()] IntPtr hRasconn, [In, Out] ref RASCONNSTATUS status );

    #region public static methods
    /// <summary>
    /// Enumerate the communication devices installed on the system
    /// </summary>
    public static void GetModemList( out ModemInterface[] modems )
    {
      System.Collections.Generic.List<ModemInterface> _modems = new System.Collections.Generic.List<ModemInterface>();
      Guid clsModem = new Guid( "{4d36e96d-e325-11ce-bfc1-08002be10318}" );
      // DIGCF_PRESENT restricts the set to devices currently present; an invalid handle skips the
      // loop, so the out array is empty rather than null.
      IntPtr hPnp = setupapi.SetupDiGetClassDevs( ref clsModem, 0, IntPtr.Zero, (uint) setupapi.DIGCF_PRESENT );

      if ( !Conversion.IntPtrEqual(hPnp, NativeConstants.INVALID_HANDLE_VALUE) )
      {
        setupapi.SP_DEVINFO_DATA devData = new setupapi.SP_DEVINFO_DATA();
        devData.cbSize = (uint) Marshal.SizeOf( devData );
        IntPtr dwSize = IntPtr.Zero;
        StringBuilder devId = new StringBuilder( 256 );
        StringBuilder device_mfg = new StringBuilder( 64 );
        StringBuilder device_name = new StringBuilder( 256 );
        StringBuilder device_PDOName = new StringBuilder( 256 );
        // uiProp receives the registry data type from each property read; dwSize is passed as
        // zero, so required sizes are not reported back.
        UInt32 uiProp = 1;
        UInt32 i = 0;
        // Walks device indexes from 0 upward until SetupDiEnumDeviceInfo fails, which is how the
        // end of the set is detected.
        while ( setupapi.SetupDiEnumDeviceInfo( hPnp, i, ref devData ) )
        {
          // A device whose instance ID cannot be read stops the whole enumeration, so later
          // devices are not listed.
          if ( !setupapi.SetupDiGetDeviceInstanceId( hPnp, ref devData, devId, 256, dwSize ) ) break;

          device_mfg.Length = 0;
          device_name.Length = 0;
          device_PDOName.Length = 0;
          setupapi.SetupDiGetDeviceRegistryProperty( hPnp, ref devData, (uint) setupapi.SPDRP_MFG, ref uiProp, device_mfg, 64, dwSize );
          setupapi.SetupDiGetDeviceRegistryProperty( hPnp, ref devData, (uint) setupapi.SPDRP_FRIENDLYNAME, ref uiProp, device_name, 256, dwSize );
          setupapi.SetupDiGetDeviceRegistryProperty( hPnp, ref devData, (uint) setupapi.SPDRP_PHYSICAL_DEVICE_OBJECT_NAME, ref uiProp, device_PDOName, 256, dwSize );

          // The string buffers are shared by all devices, so their contents are copied into new
          // strings before the next iteration overwrites them.
          var device = new ModemInterface( devId.ToString(), device_mfg.ToString(), device_name.ToString(), device_PDOName.ToString() ); 
          _modems.Add( device );

          i++;
        }
        setupapi.SetupDiDestroyDeviceInfoList( hPnp );
      }

      modems = _modems.ToArray();
    }

#pragma warning disable CA1822 // Mark members as static
    /// <summary>
    /// Ignores its argument and always reports adapterType.modem.
    /// </summary>
    public static adapterType GetAdapterType( ModemInterface modem )
#pragma warning restore CA1822 // Mark members as static
    {
      return adapterType.modem;
    }

    /// <summary>
    /// Enumerates all remote access connections that are currently active.
    /// </summary>
    /// <param name="rasConnections">Receives the active connection entries.</param>
    /// <returns>0 if successful, otherwise an error code.</returns>
    public static int GetRASConnections( out List<RASCONN> rasConnections )
    {
      int rc;
      int lpcConnections = 0;
      rasConnections = new List<RASCONN>();

      // Windows Server 2003 and earlier use the shorter RASCONNXP layout; later editions use
      // RASCONNWin7 with its extra GUID, flags and LUID fields, and the dwSize each record carries
      // must match the layout the system expects.
      if ( OS.Edition <= OSEdition.Windows2003 )
      {
        // The first call offers room for one record; if it returns ERROR_BUFFER_TOO_SMALL, it has
        // set lpcb to the bytes needed and lpcConnections to the count.
        int lpcb = Marshal.SizeOf( typeof(RASCONNXP) );
        var raw_data = new RASCONNXP[1];
        raw_data[0].dwSize = Marshal.SizeOf( typeof( RASCONNXP ) );
        rc = RasEnumConnectionsXP( raw_data, ref lpcb, out lpcConnections );

        if ( rc == NativeConstants.ERROR_BUFFER_TOO_SMALL )
        {
          // A too-small reply that reports zero connections ends the call with 0 and an empty
          // list.
          if ( lpcConnections == 0 ) return 0;

          // Some tools, such as Perfmon, may also specify more entries in rasConnections. In that case, the dwSize member (size of the first RASCONN structure) will not be the same as the value of the lpcb parameter divided by the value of the lpRasConn parameters lpcConnections parameter.
          //
          // Using too small a value can result in a severe stack overflow.
          //
          raw_data = new RASCONNXP[lpcConnections];
          // Every record gets its dwSize set, not just the first, before the second call, which
          // reuses the byte count from the first reply.
          for ( int i = 0; i < raw_data.Length; i++ )
          {
            raw_data[i].dwSize = Marshal.SizeOf( typeof( RASCONNXP ) );
          }

          rc = RasEnumConnectionsXP( raw_data, ref lpcb, out lpcConnections );
        }

        // On success each returned record is converted to a RASCONN; on any other code the list
        // stays empty and rc is returned as is.
        if ( rc == NativeConstants.NO_ERROR && lpcConnections > 0 )
        {
          for ( int i = 0; i < lpcConnections; i++ )
          {
            rasConnections.Add( raw_data[i].ToRasConn() );
          }
        }
      }
      else
      {
        // A null buffer with lpcb 0 asks only for the required size and connection count; if this
        // call succeeds outright, the list stays empty.
        int lpcb = 0;

        rc = RasEnumConnectionsWin7( IntPtr.Zero, ref lpcb, out lpcConnections );

        if ( rc == NativeConstants.ERROR_BUFFER_TOO_SMALL )
        {
          // Some tools, such as Perfmon, may also specify more entries in rasConnections. In that case, the dwSize member (size of the first RASCONN structure) will not be the same as the value of the lpcb parameter divided by the value of the lpRasConn parameters lpcConnections parameter.
          //
          // Using too small a value can result in a severe stack overflow.
          //
          var un = new Primitives.UnmanagedMemory( lpcb + 4048 );
          var raw_data = new RASCONNWin7[1];
          // The per-record size is derived from the first reply: for example, 1,600 bytes for 2
          // connections gives dwSize 800. That value is written into the first record of the
          // unmanaged buffer, where the API reads it to learn the caller's layout.
          raw_data[0].dwSize = lpcb / lpcConnections;
          un.CopyObject( raw_data[0], 0 );

          // The second call is told the full allocated buffer size, not the size from the first
          // reply.
          lpcb = un.Size;
          rc = RasEnumConnectionsWin7( un.Buffer, ref lpcb, out lpcConnections );

          if ( rc == NativeConstants.NO_ERROR && lpcConnections > 0 )
          {
            // copy buffer to managed objects

            int offset = 0;
            // Records are read back by byte offset using the byte count from the second call;
            // continuing the example, 1,600 bytes for 2 connections gives 800-byte slices at
            // offsets 0 and 800, each converted to RASCONNWin7 and then RASCONN. The loop also
            // stops once the offset reaches the buffer's end.
            int cb = lpcb / lpcConnections;
            byte[] rawBytes = new byte[cb];
            for ( int i = 0; i < lpcConnections && offset < un.Size; i++ )
            {
              un.CopyToBuffer( rawBytes, offset, cb );
              raw_data[0] = (RASCONNWin7) Conversion.RawDataToObject( rawBytes, typeof( RASCONNWin7 ) );

              rasConnections.Add( raw_data[0].ToRasConn() );
              offset += cb;
            }
          }
        }
      }

      return rc;
    }

    /// <summary>
    /// Enumerates all dialup connections
    /// </summary>
    /// <returns>one a dialup connection, in the format "entry name [phone number]"</returns>
    public static int EnumDialupConnections( out List<string> connections )
    {
      // A failure from GetRASConnections is returned at once, leaving connections empty.
      connections = new List<string>();

      var rasConns = new List<RASCONN>();
      var rc = GetRASConnections( out rasConns );
      if ( NativeConstants.NO_ERROR != rc ) return rc;

      var status4 = new RASCONNSTATUS();
      // One status record serves every connection; dwSize is set once before the loop because the
      // API checks it to identify the layout.
      status4.dwSize = (uint) Marshal.SizeOf( status4 );

      foreach ( var conn in rasConns )
      {
        // Connections whose status cannot be read are left out, and the method still returns
        // NO_ERROR; for example, entry "Office" with phone number "123" becomes "Office [123]".
        if ( RasGetConnectStatus( conn.Handle, ref status4 ) == NativeConstants.NO_ERROR )
        {
          connections.Add( conn.EntryName + " [" + status4.PhoneNumber + "]" );
        }
      }

      return NativeConstants.NO_ERROR;
    }

    /// <summary>
    /// Managed mirror of the older connection record; field order, Pack = 4 and the fixed string
    /// sizes define the byte layout the native call fills, so none can change independently. With
    /// CharSet.Auto the strings marshal as Unicode on NT-based Windows.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4 )]
    struct RASCONNXP
    {
      public int dwSize;
      private IntPtr hRasconn;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1 )]
      string szEntryName;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1 )]
      string szDeviceType;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1 )]
      string szDeviceName;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = MAX_PATH )]
      string szPhonebook;
      UInt32 dwSubEntry;

      public int Size { get { return dwSize; } }
      public IntPtr Handle { get { return hRasconn; } }
      /// <summary>
      /// Trailing null characters are trimmed from each fixed-length string before it is exposed.
      /// </summary>
      public string EntryName { get { return szEntryName.ToString().TrimEnd( '\0' ); } }
      public string DeviceType { get { return szDeviceType.ToString().TrimEnd( '\0' ); } }
      public string DeviceName { get { return szDeviceName.ToString().TrimEnd( '\0' ); } }
      public string Phonebook { get { return szPhonebook.ToString().TrimEnd( '\0' ); } }

      /// <summary>
      /// Copies everything but dwSize and dwSubEntry into the layout-independent RASCONN that
      /// callers use.
      /// </summary>
      public RASCONN ToRasConn()
      {
        return new RASCONN()
        {
          Handle = Handle,
          EntryName = EntryName,
          DeviceType = DeviceType,
          DeviceName = DeviceName,
          Phonebook = Phonebook
        };
      }
    }

    /// <summary>
    /// Newer connection record: the same leading fields as RASCONNXP, followed by the entry GUID,
    /// flags and LUID, which make each record larger.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4 )]
    struct RASCONNWin7
    {
      public int dwSize;
      private IntPtr hRasconn;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1 )]
      string szEntryName;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1 )]
      string szDeviceType;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1 )]
      string szDeviceName;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = MAX_PATH )]
      string szPhonebook;
      UInt32 dwSubEntry;
      Guid guidEntry;
      UInt32 dwFlags;
      Guid luid;

      public int Size { get { return dwSize; } }
      public IntPtr Handle { get { return hRasconn; } }
      public string EntryName { get { return szEntryName.ToString().TrimEnd( '\0' ); } }
      public string DeviceType { get { return szDeviceType.ToString().TrimEnd( '\0' ); } }
      public string DeviceName { get { return szDeviceName.ToString().TrimEnd( '\0' ); } }
      public string Phonebook { get { return szPhonebook.ToString().TrimEnd( '\0' ); } }

      public RASCONN ToRasConn()
      {
        return new RASCONN()
        {
          Handle = Handle,
          EntryName = EntryName,
          DeviceType = DeviceType,
          DeviceName = DeviceName,
          Phonebook = Phonebook
        };
      }
    }

    /// <summary>
    /// Layout-independent connection data returned by GetRASConnections; Handle is the value
    /// RasGetConnectStatus takes.
    /// </summary>
    public class RASCONN
    {
      public IntPtr Handle { get; set; }

      public string EntryName { get; set; }
      public string DeviceType { get; set; }
      public string DeviceName { get; set; }
      public string Phonebook { get; set; }
    }

    /// <summary>
    /// Status record for RasGetConnectStatus; callers set dwSize before the call, and PhoneNumber
    /// is what EnumDialupConnections appends to each entry name.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4 )]
    public struct RASCONNSTATUS
    {
      public UInt32 dwSize;
      uint RasConnState;
      UInt32 dwError;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1 )]
      string szDeviceType;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1 )]
      string szDeviceName;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1 )]
      string szPhoneNumber;

      public uint Size { get { return dwSize; } }
      public uint Error { get { return dwError; } }
      public string DeviceType { get { return szDeviceType.ToString().TrimEnd( '\0' ); } }
      public string DeviceName { get { return szDeviceName.ToString().TrimEnd( '\0' ); } }
      public string PhoneNumber { get { return szPhoneNumber.ToString().TrimEnd( '\0' ); } }
    };
    #endregion

    #region public static methods
    public static void CompareLocToModemEnv( NetworkEnvironmentPolicy policy, NetworkEnvMatch match )
    {
      // Dial-up rules apply only when the policy's adapter type is all or modem and it lists at
      // least one dial-up entry; otherwise match is left untouched.
      if ( policy.eAdapterType == adapterType.all || policy.eAdapterType == adapterType.modem )
      {
        if ( policy.dialupPhoneEntry.Count > 0 )
        {
          List<string> dialups;
          // The return code is not checked; a failure leaves dialups empty, so no entry is
          // recorded.
          ModemEnv.EnumDialupConnections( out dialups );

          if ( dialups.Count > 0 )
          {
            // match each of dup name
            foreach ( var dialup in policy.dialupPhoneEntry )
            {
              var matched = new System.Collections.Generic.List<string>();
              var notMath = new System.Collections.Generic.List<string>();
              for ( int j = 0; j < dialups.Count; j++ )
              {
                // Case-insensitive substring test against the "entry name [phone number]" string,
                // so a policy value can hit either the entry name or the phone number.
                if ( dialups[j].IndexOf( dialup.Value, StringComparison.InvariantCultureIgnoreCase ) >= 0 )
                {
                  matched.Add( dialups[j] );
                }
                else
                {
                  notMath.Add( dialups[j] );
                }
              }

              // A non-negated entry records when at least one connection contains its value; a
              // negated entry records only when none does, and then lists every connection.
              // Example: with "Office [123]" and "Home [456]", value "office" records Office,
              // while a negated "vpn" records both.
              if ( matched.Count > 0 )
              {
                if ( !dialup.negate )
                {
                  // One StringMustMatch per policy entry is appended to dialupIsMatch; the first
                  // connection goes into PrimaryMatchingValue and the rest into
                  // SecondaryMatchingValue.
                  StringMustMatch matchItem = null;
                  for ( int j = 0; j < matched.Count; j++ )
                  {
                    var item = new StringMustMatch();
                    item.Value = matched[j];
                    if ( null == matchItem )
                    {
                      matchItem = new StringMustMatch( dialup );
                      matchItem.PrimaryMatchingValue.Add( item );
                      match.dialupIsMatch.Add( matchItem );
                    }
                    else
                    {
                      matchItem.SecondaryMatchingValue.Add( item );
                    }
                  }
                }
              }
              else
              {
                // negative match
                if ( notMath.Count > 0 && dialup.negate )
                {
                  // Since matched is empty here, notMath holds every connection, so its non-empty
                  // check always holds once dialups.Count > 0.
                  StringMustMatch matchItem = null;
                  for ( int j = 0; j < notMath.Count; j++ )
                  {
                    var item = new StringMustMatch();
                    item.Value = notMath[j];
                    if ( null == matchItem )
                    {
                      matchItem = new StringMustMatch( dialup );
                      matchItem.PrimaryMatchingValue.Add( item );
                      match.dialupIsMatch.Add( matchItem );
                    }
                    else
                    {
                      matchItem.SecondaryMatchingValue.Add( item );
                    }
                  }
                }
              }
            }
          }
        }
      }
    }
    #endregion
  }
}
