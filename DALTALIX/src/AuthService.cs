/*
 * Remoting endpoint for the connection handshake. A client calls TokenList to get candidate tokens
 * and its assigned Id, then Finalize to bind the chosen token to its Windows session and process,
 * or TearDown to give up. All work goes to Service.Connections. The same class serves the portal
 * and management URIs, and the constructor's connection type tells Setup which kind is connecting.
 */
using System;
using System.Threading;
using DALTALIX.Log;
using DALTALIX.Interface;
using DALTALIX.Utility;

namespace DALTALIX
{
    /// <summary>
    /// A serviced object, running as part of the service.
    /// Handle all authentication and related requests
    /// </summary>
    public class AuthService : MarshalByRefObject
                             , IAuthService
    {
        public const string PortalUriName = "portal/AuthService.rem";
        public const string ManagementUriName = "management/AuthService.rem";

        /// <summary>
        /// Every instance sets this in the constructor, replacing the default.
        /// </summary>
        ConnectionType m_type = ConnectionType.portal;
        public AuthService(ConnectionType type)
        {
            m_type = type;
        }

        #region IAuthService Members
        /// <summary>
        /// After connecting, we get a list of tokens
        /// </summary>
        /// <param name="tokens">List of known tokens</param>
        /// <param name="Id">The Id assigned to us</param>
        public void TokenList(out Guid[] tokens, out string Id, string responseChannel)
        {
            // Remoting calls run on whatever thread the channel supplies, so each method fixes the
            // culture and names the thread for logging on entry.
            Thread.CurrentThread.FixCultureDatePatternForLogging();
            Thread.CurrentThread.SetName("Auth TokenList Thread");
            Service.Connections.Setup(out tokens, out Id, m_type, responseChannel);
        }

        /// <summary>
        /// Use the confirmed token to bind this connection
        /// </summary>
        /// <param name="Id">The ID we were given</param>
        /// <param name="token">The agreed upon token</param>
        /// <param name="winSessionID">the Windows session id</param>
        /// <param name="winPID">the Windows Process ID</param>
        public Boolean Finalize(string Id, UInt32 token, Int32 winSessionID, Int32 winPID, ConnectionRequestsHandled requestsHandled)
        {
            Thread.CurrentThread.FixCultureDatePatternForLogging();
            Thread.CurrentThread.SetName("Auth Finalize Thread");

            return Service.Connections.Finalize(Id, token, winSessionID, winPID, requestsHandled);
        }

        /// <summary>
        /// If they finished to soon, or there is another initialize error
        /// This is the way to close down.   the connection is also closed.  The client
        /// conenction prog must create a new connection for another request.
        /// </summary>
        /// <param name="Id">The ID we were given</param>
        /// <param name="token">The agreed upon token</param>
        public void TearDown(string Id, UInt32 token)
        {
            Thread.CurrentThread.FixCultureDatePatternForLogging();
            Thread.CurrentThread.SetName("Auth TearDown Thread");
            Service.Connections.TearDown(Id, token);
        }

        #endregion

        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting lifetime service never expires this object, so
            // clients need no lease renewal.
            return null;
        }
    }
}
