/*
 * Wraps a NetWare directory context handle to read the current user, name context and tree name.
 * InitNWLibrary initializes the client library once per process and sets Available. NewContext
 * then creates the handle that NDAPName, NDAPContainer and NDAPTree all query, replacing any
 * earlier one. Each query returns the native error code and leaves its out value null on failure.
 * Dispose frees the handle; the finalizer does not.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DALTALIX
{
  /// <summary>
  /// NetWare Directory Access Provider Methods and Codes
  /// </summary>
  public class NDAP : IDisposable
  {
#pragma warning disable CA1720 // Identifier contains type name
    /// <summary>
    /// Names that ValidateNDAPName treats, compared case-insensitively, as no user, returning null.
    /// </summary>
    public static string Public = "[Public]";
#pragma warning restore CA1720 // Identifier contains type name
    public static string Root = "[Root]";
    //***************************************************************************************
    // NetWare Directory Context Constants
    /// <summary>
    /// Returns the ref flags for a context.
    /// DCK_FLAGS gets bit flags containing:
    /// DCV_DEREF_ALIASES 
    /// Set: aliases encountered during object resolution should be dereferenced; otherwise, they are treated as normal objects
    /// DCV_XLATE_STRINGS 
    /// Set: Codepage translation occurs from Unicode to local, vice versa
    /// DCV_TYPELESS_NAMES 
    /// Set: Distinguished names are only attempted with the typeless format
    /// DCV_ASYNC_MODE 
    /// Set: NWDS turns on asynchronous mode during resolve calls
    /// DCV_CANONICALIZE_NAMES 
    /// Set: NWDS will process relative names to be absolute context
    /// DCV_DEREF_BASE_CLASS 
    /// Set: NWDS returns auxiliary classes as base classes
    /// DCV_DISALLOW_REFERRALS 
    /// Set: Client relies solely on the connected server and does not attempt to reach out for a new connection
    /// 
    /// Returns a NWDSOBJID pointer to an object id or a pointer to an empty object id when no context is registered.
    /// </summary>
    public const int DCK_FLAGS = 1;
    /// <summary>
    /// Keys passed to NWDSSetContext and NWDSGetContext to select which context setting is read or
    /// written; only DCK_FLAGS, DCK_NAME_CONTEXT and DCK_TREE_NAME are used here.
    /// </summary>
    public const int DCK_CONFIDENCE = 2;
    public const int DCK_NAME_CONTEXT = 3;
    public const int DCK_REFERRAL_SCOPE = 5;
    public const int DCK_LAST_CONNECTION = 8;
    public const int DCK_TREE_NAME = 11;

    //***************************************************************************************
    // NetWare Directory Context Values
    public const int DCV_DEREF_ALIASES = 1;
    /// <summary>
    /// Bit values ORed together as the value of the DCK_FLAGS key.
    /// </summary>
    public const int DCV_XLATE_STRINGS = 2;
    public const int DCV_TYPELESS_NAMES = 4;
    public const int DCV_ASYNC_MODE = 8;
    public const int DCV_CANONICALIZE_NAME = 16;
    public const int DCV_DEREF_BASE_CLASS = 64;
    public const int DCV_DISALLOW_REFERRALS = 128;

    // Confidence Level
    public const int DCV_LOW_CONF = 1;
    public const int DCV_MED_CONF = 2;
    public const int DCV_HIGH_CONF = 3;

    // Referral Scope
    public const int DCV_ANY_SCOPE = 0;
    public const int DCV_COUNTRY_SCOPE = 1;
    public const int DCV_ORGANIZATION_SCOPE = 2;
    public const int DCV_LOCAL_SCOPE = 3;
    #region class data
    /// <summary>
    /// Native context handle; 0 means none has been created yet.
    /// </summary>
    private int m_context = 0;
    private bool disposed = false;
    /// <summary>
    /// Static, so library initialization is shared by all instances in the process.
    /// </summary>
    private static bool bLibInit = false;
    #endregion

    //***************************************************************************************
    // NetWare calls dll extern functions ("calwin32.dll", "netwin32.dll")
    //
    [DllImport( "calwin32.dll" )]
    public static extern int NWCallsInit( byte reserved1, byte reserved2 );

    [DllImport( "netwin32.dll" )]
    public static extern int NWDSCreateContextHandle( ref int context );

    [DllImport( "netwin32.dll" )]
    public static extern int NWDSSetContext( int context, int key, ref int keyValue );
    [DllImport( "netwin32.dll" )]
    public static extern int NWDSSetContext( int context, int key, string keyValue );

    [DllImport( "netwin32.dll" )]
    public static extern int NWDSGetContext( int context, int key, ref int keyValue );
    [DllImport( "netwin32.dll" )]
    public static extern int NWDSGetContext( int context, int key, StringBuilder keyValue );

    [DllImport( "netwin32.dll" )]
    public static extern int NWDSWhoAmI( int context, StringBuilder NovellUserId );

    [DllImport( "netwin32.dll" )]
    public static extern int NWDSFreeContext( int context );

    //***************************************************************************************
    // NDAP methods

    /// <summary>
    /// Initializes the Novell calls library
    /// </summary>
    /// <returns>0 if successful, otherwise an error code</returns>
    public static int InitNWLibrary()
    {
      int rc = 0;

      // Only the first call tries NWCallsInit; later calls return 0 without retrying, whatever the
      // first result was.
      if ( !bLibInit )
      {
        try
        {
          rc = NWCallsInit( 0, 0 );
        }
        catch ( Exception e )
        {
          BaseExtensions.DoNothing (e);
          rc = e.HResult;
        }

        bLibInit = true;

        // Available is set only from the first attempt's code.
        if ( rc == 0 ) Available = true;
      }

      return rc;
    }

#pragma warning disable CA1707 // Identifiers should not contain underscores
    public static bool Available { get; private set; }
#pragma warning restore CA1707 // Identifiers should not contain underscores

    /// <summary>
    /// Creates Novell directory access context object and sets the context parameters.
    ///
    /// NWDSCreateContextHandle
    /// nwdsdefs.h
    /// LONG NWDSCreateContextHandle(NWDSContextHandle *context);
    /// 
    /// Requirements
    /// 
    /// Header: nwdsdefs.h 
    /// Library: NWDSNLMW.lib 
    /// Prototype: Not explicitly prototyped in SDK files.
    /// 
    /// Description
    /// 
    /// The NWDSCreateContextHandle function creates a context object in which you store context information, such as the scope in which objects are resolved with the NWDSResolveName function.
    /// 
    /// Parameters
    /// 
    /// *context 
    /// (OUT) Points to the newly created NWDSContextHandle. Remember to call NWDSFreeContext to allow NetWare to properly free any resources when you are finished with this NWDSContextHandle.
    /// 
    /// Return Values
    /// 
    /// <0 
    /// Indicates NWE was unable to access memory needed for the context handle.
    /// 
    /// 0 - Success
    /// 
    /// On failure returns an error code
    /// </summary>
    /// <returns>0 if successful, or an error code</returns>
    public int NewContext()
    {
      int rc = 0;

      // An existing handle is freed before a new one is created, so one instance holds at most one
      // context; only the create and set results are returned.
      if ( m_context != 0 )
      {
  	    // free existing context
        rc = NWDSFreeContext( m_context );
      }

      // Cleared so the freed handle is not kept if creation fails.
      m_context = 0;

      rc = NWDSCreateContextHandle( ref m_context );

      if ( rc == 0 )
      {
	      // set default context parameter    
        int pValue = DCV_XLATE_STRINGS | DCV_CANONICALIZE_NAME;
        rc = NWDSSetContext( m_context, DCK_FLAGS, ref pValue );
        if ( rc == 0 )
        {
          rc = NWDSSetContext( m_context, DCK_NAME_CONTEXT, "" );
        }
      }

      return rc;
    }

    /// <summary>
    /// validate user/context name 
    /// </summary>
    public string ValidateNDAPName( string name )
    {
      // Null, "[Public]" and "[Root]" all map to null; any other name is returned unchanged.
      if ( null == name || String.Compare( name, Public, true ) == 0 || String.Compare( name, Root, true ) == 0 )
      {
        return null;
      }

      return name;
    }

    /// <summary>
    /// Get the current user
    /// </summary>
    public int NDAPName( out string name )
    {
      var name1 = new StringBuilder( 256 );
      name = null;

      // Runs on the handle from NewContext, so NewContext must succeed first; the result is
      // validated before being returned.
      int rc = NWDSWhoAmI( m_context, name1 );

      if ( rc == 0 )
      {
	      name = ValidateNDAPName( name1.ToString() );
      }

      return rc;
    }

    public int NDAPContainer(out string container)
    {
      var container1= new StringBuilder( 256 );
      container = null;
      // Unlike NDAPName, the container string is returned without validation, through a
      // 256-character buffer.
      int rc = NWDSGetContext( m_context, DCK_NAME_CONTEXT, container1 );

      if ( rc == 0 )
      {
        container = container1.ToString();
      }

      return rc;
    }

    /// <summary>
    /// Get NDAP tree name
    /// </summary>
    public int NDAPTree(out string treeName)
    {
      // The tree name is read into a 32-character buffer.
      var _tree_name = new StringBuilder( 32 );
      treeName = null;
      int rc = NWDSGetContext( m_context, DCK_TREE_NAME, _tree_name );

      if ( rc == 0 )
      {
        treeName = _tree_name.ToString();
      }
      return rc;
    }

    /// <summary>
    /// Runs only when Dispose was not called, and passes false, so the native context is not freed
    /// here.
    /// </summary>
    ~NDAP()
    {
      Dispose( false );
    }

    /// <summary>
    /// The handle is freed only on an explicit Dispose, and the disposed flag makes repeated calls
    /// do nothing.
    /// </summary>
    protected virtual void Dispose( bool disposing )
    {
      if(!disposed)
      {
        if(disposing)
        {
          if(m_context != 0)
          {
            NWDSFreeContext( m_context );
          }
        }
        disposed = true;
		}		
    }

    public void Dispose()
    {
      Dispose( true );
      GC.SuppressFinalize( this );
	  }

  } // class
}
