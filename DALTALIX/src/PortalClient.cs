/*
 * Connects to the portal service over a client IPC channel and authenticates against it. Both
 * constructors register a new, uniquely named client channel and build the message and auth URIs
 * from a channel base. They then run the token exchange at once, so Id and Token are already set
 * when construction returns. The remote proxies are created on first property access and cached,
 * and Close unregisters the channel.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using DALTALIX.Config;
using DALTALIX.Utility;

namespace DALTALIX
{
    /// <summary>
    /// PortalClient
    /// sets up client channel to the PortalConnectionService
    /// </summary>
    public class PortalClient : IPortalClient
    {
	#region member variables
	private IpcClientChannel m_channel = null;
	// channel names for Portal service	    
	private string m_channelBase=null;
	private Type m_messageType;
	private string m_channelMessage=null;
        private string m_channelAuth=null;
        private Type m_authType;
	// is this the engine
	private bool m_bEngine = false;
        // auth and message services  
        private IAuthService m_auth = null;
	private IPortalMessage m_message  = null;		
	#endregion

	#region construction
        /// <summary>
        /// Reads the "portal" value under the service registry key. A missing or empty value gives
        /// Guid.Empty, and text that is not a GUID makes the Guid constructor throw
        /// FormatException.
        /// </summary>
        public static Guid ChannelGuidFromRegistry()
        {
            string channelGuidString = RegHelper.GetRegistryString(Directories.Instance.RegKeyPath, "portal", string.Empty);
            if (!string.IsNullOrEmpty(channelGuidString))
                return new Guid(channelGuidString);

            return Guid.Empty;
        }

        public static string ChannelBase(Guid channelGuid)
        {
            // The "N" format writes 32 hex digits with no hyphens or braces. The remote object
            // paths in Load are appended directly after the trailing slash.
            return "ipc://" + channelGuid.ToString("N") + "/";
        }

	private void Load(string channelBase, bool bEngine)
	{
	    m_bEngine = bEngine;

	    // setup names for remote objects
	    m_channelBase = channelBase;
	    
	    // open ipc channel
	    m_channel = new IpcClientChannel(Guid.NewGuid().ToString("N"), new BinaryClientFormatterSinkProvider());
	    // The channel name is a new random GUID, so several clients in one process do not collide
	    // on a name when each registers its own channel.
	    ChannelServices.RegisterChannel(m_channel, false);
		
	    m_channelMessage = m_channelBase + "Portal/message.rem";
	    m_messageType = typeof(PortalMessage);
                
            m_channelAuth = m_channelBase + "portal/AuthService.rem";
	    m_authType = typeof(AuthService);
	}

	public PortalClient(Guid guid, 
			    bool bEngine,
			    string responseChannel,
			    ConnectionRequestsHandled requests)			    
	{	   
            string channelBase = ChannelBase(guid);
	   
	    Load(channelBase, bEngine);
	    try
	    {
		Authenticate(responseChannel, requests);
	    }
	    catch
	    {
		Close();
		throw;
	    }
	}

	public PortalClient(string channelBase,
			    bool bEngine,
			    string responseChannel,
			    ConnectionRequestsHandled requests)
	{	    
	    Load(channelBase, bEngine);
	    try
	    {
		Authenticate(responseChannel, requests);
	    }
	    catch
	    {
		Close();
		throw;
	    }
	}

	#endregion

        #region auth
        /// <summary>
        /// Asks the auth service for an address list and an id, passing responseChannel along. It
        /// then turns the addresses into a numeric token with PortalAuth.Munge and stores both
        /// values. Finalize must run last, because it sends the stored Id and Token together with
        /// this process's session id and process id.
        /// </summary>
        public void Authenticate(string responseChannel, ConnectionRequestsHandled requests)
        {
            IAuthService auth = this.auth;
            string cId = null;
            uint tok = 0;

            DALTALIX.Engine.Management.PortalAuth compare = new DALTALIX.Engine.Management.PortalAuth();
            Guid[] addr = null;
            auth.TokenList(out addr, out cId, responseChannel);           
            compare.Munge(addr, ref tok);
            Id = cId;
            Token = tok;

            // get session id
            using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess())
            {
                // The Process object is disposed as soon as its session id and process id have
                // been read.
                auth.Finalize(Id, Token, p.SessionId, p.Id, requests);
            }
        }

	#endregion

        #region services
        public string Id { get; private set; }
        public uint Token { get; private set; }

        /// <summary>
        /// Activator.GetObject only builds a proxy and does not contact the service. A wrong URI or
        /// a stopped service therefore shows up only when a member of the proxy is first called.
        /// </summary>
        public IPortalMessage message
	{
	    get
	    {
		if (m_message == null)
		{
		    m_message = (IPortalMessage)Activator.GetObject(m_messageType, m_channelMessage);
		}
		return m_message;
	    }
	}

        public IAuthService auth
        {
            get
            {
                if (m_auth == null)
                {
                    m_auth = (IAuthService)Activator.GetObject(m_authType, m_channelAuth);
                }
                return m_auth;
            }
        }

	/// <summary>
	/// The field is cleared after unregistering, so a second call does nothing.
	/// </summary>
	public void Close()
	{
	    if (m_channel != null)
	    {		
		ChannelServices.UnregisterChannel(m_channel);
		m_channel = null;
	    }	    
	}
	#endregion

	public override string ToString()
	{
	    return string.Format("Engine: {0}: ID: {1}, Token: {2}, Channel: {3}", m_bEngine, Id, Token, m_channelBase);	    		
	}	
    }    
}
