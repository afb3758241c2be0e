/*
 * Defines the remoted command-line object that the management service exposes, and a client that
 * reaches it and the management auth service over IPC. CmdLine.Command checks the caller's id and
 * token with Service.Connections before passing the arguments to Service.Management.Execute.
 * Client reads the management channel GUID from the registry, registers its own uniquely named
 * client channel, and hands out proxies that are created on first access.
 */
using System;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using DALTALIX.Config;

namespace DALTALIX.Management
{
	public class Const
	{
		public const string ChannelRegKey = "management";
	}

    public class CmdLine : MarshalByRefObject
    {
    	public const string UriName = "Management/CmdLine.rem";

		public CmdLine()
		{
		}

		/// <summary>
		/// Returns 87 for a null or empty argv without checking the login, and 1 when verification
		/// fails. Otherwise it returns Execute's result. Any non-zero result except the auth
		/// failure is logged in hex, so 87 appears as 0x57.
		/// </summary>
		public int Command(string Id, uint token, string[] argv)
		{
			Thread.CurrentThread.FixCultureDatePatternForLogging();
			Thread.CurrentThread.SetName("Command Thread");
	    
			int result = 87; // invalid or missing arguments
			string cmdStr = null;

			// argv[0] is the command name. The rest, from index 1, is joined for the log line
			// only, and the full argv goes to Execute.
			if ((argv != null) && (argv.Length != 0))
			{
				// build command string for logging
				cmdStr = argv[0] + " " + Util.GetArgumentString(argv, 1);
                    
				// check login
				if (Service.Connections.Verify(Id, token) == null)
				{
					Service.Log.Write(Log.LogSeverity.Warning, Log.LogCat.Tracking, "Auth failed for {0} on command: {1}", Id, cmdStr);
					return 1;
				}

				// call execute method (once for the entire process tree)
				Service.Log.Write(Log.LogSeverity.Warning, Log.LogCat.Policy, "executing: {0}", cmdStr);
				result = Service.Management.Execute(CmdFlags.Original, argv);
			}

			//
			// Log errors
			//
			if (result != 0)
				Service.Log.Write(Log.LogSeverity.Warning, Log.LogCat.Policy, "return from {0} = 0x{1:x}", cmdStr, result);

			return result;
		}

		/// <summary>
		/// Gives the same result as the returning overload, through an out parameter.
		/// </summary>
		public void Command(string Id, uint token, string[] argv, out int result)
		{
			result = Command(Id, token, argv);
		}

        // Enable long-lived objects
        public override Object InitializeLifetimeService()
        {
            // A null lease gives this remoted object an unlimited lifetime, so remoting does not
            // disconnect it when the default lease runs out.
            return null;
        }
    }

    public class Client
    {
        #region member variables
        // ipc channel bse name
	    private IpcClientChannel m_channel = null;
	    private string m_channelBase = null;
	    private Type m_cmdLineType;
	    private string m_channelCmdLine = null;
	    private Type m_authType;
		private string m_channelAuth = null;
				
	    // service objects
	    private CmdLine m_cmdLine = null;				    
	    private AuthService m_auth = null;
        private Guid m_channelGuid = Guid.Empty;

	    #endregion

	    #region construction
	    public Client()
	    {	        
		    // When the value is missing, the GUID stays Guid.Empty and the channel base is still
		    // built from it. A value that is not a GUID makes the Guid constructor throw.
		    string regValue = RegHelper.GetRegistryString(Directories.Instance.RegKeyPath, Const.ChannelRegKey, null);
            if (regValue != null)
                m_channelGuid = new Guid(regValue);
                
		    m_channelBase = "ipc://" + m_channelGuid.ToString("N") + "/";		

		    // open ipc channel
		    m_channel = new IpcClientChannel(Guid.NewGuid().ToString("N"), new BinaryClientFormatterSinkProvider());
		    // A new random channel name keeps several clients in one process from colliding when
		    // each registers its channel.
		    ChannelServices.RegisterChannel(m_channel, false);

		    string s = CmdLine.UriName;
		    m_channelCmdLine = m_channelBase + s;
		    m_cmdLineType = typeof(CmdLine);

		    s = "management/AuthService.rem";
		    m_channelAuth = m_channelBase + s;
		    m_authType = typeof(AuthService);		    
	    }
	    #endregion

        #region services
        public CmdLine cmdLine
        {
            get
            {
                // GetObject only builds a proxy, so an unreachable service first shows up when a
                // member of the proxy is called.
                if (m_cmdLine == null)
                {
                    m_cmdLine = (CmdLine)Activator.GetObject(m_cmdLineType, m_channelCmdLine);
                }
                return m_cmdLine;
            }
        }

        public AuthService auth
        {
            get
            {
                if (m_auth == null)
                {
                    m_auth = (AuthService)Activator.GetObject(m_authType, m_channelAuth);
                }
                return m_auth;
            }
        }

        #endregion
    }
}
