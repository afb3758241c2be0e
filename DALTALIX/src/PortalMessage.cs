/*
 * Remoting endpoint for traffic on an already established portal connection. Every call first
 * checks the Id and token with Service.Connections.Verify and returns quietly when that fails.
 * Only then does Message hand the request to Service.PortalReceive, Ack mark the connection ready,
 * or Shutdown tear it down. Message is void, so results reach the client by other routes.
 */
using System;
using System.Threading;
using DALTALIX.Log;
using DALTALIX.Interface;
using DALTALIX.Utility;

namespace DALTALIX
{
    /// <summary>
    /// Handles the messaging over the already established Portal / Service messaging
    /// route.
    /// </summary>
    public class PortalMessage : MarshalByRefObject
                               , IPortalMessage
    {
        public const string UriName = "Portal/message.rem";

        #region IPortalMessage Members
        /// <summary>
        /// The base function of the service accepts messages as basic string requests
        /// It verifies the sender and hands the request on to the service for processing
        /// </summary>
        /// <param name="sLevel">Sensitivity level of the request</param>
        /// <param name="request">The request to process</param>
        public void Message(string Id, UInt32 token, eSensitivity sLevel, string request)
        {
            Thread.CurrentThread.FixCultureDatePatternForLogging();
            Thread.CurrentThread.SetName("Portal Message Thread");
            // Failed verification is only logged and the caller sees no error; in both paths the
            // request's length, not its content, is logged with sLevel.
            Connection c = Service.Connections.Verify(Id, token);
            if (c == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Portal, sLevel, "Auth failed for {0} on request of length: {1}",
                    Id, request == null ? 0 : request.Length);
                return;
            }
            Service.Log.Write(LogSeverity.Error, LogCat.Portal, sLevel, "processing request from: {0}, length: {1}",
                Id, request == null ? 0 : request.Length);
            // The verified Connection is passed on so processing knows which client sent the
            // request.
            Service.PortalReceive(c, sLevel, request);
            return;
        }

        /// <summary>
        /// The "ack" lets us know the client has connected properly and is able to process messages
        /// The response confirms requests is how we know the message was proccesed.
        /// </summary>
        /// <param name="token">The agreed upon token</param>
        /// <returns>TRUE - acked.   FALSE - auth failed</returns>
        public Boolean Ack(string Id, UInt32 token)
        {
            Thread.CurrentThread.FixCultureDatePatternForLogging();
            Thread.CurrentThread.SetName("Portal Ack Thread");
            Connection c = Service.Connections.Verify(Id, token);
            if ( c == null )
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Portal, "Ack failed for {0}", Id);
                return false;
            }
            // Ready is set only here, after a successful verify.
            c.Ready = true;
            Service.Log.Write(LogSeverity.Error, LogCat.Portal, "Ack accepted from : {0}", Id);
            return true;
        }

        /// <summary>
        /// Shutdown client Initiated 
        /// </summary>
        /// <param name="Id">The ID of the client</param>
        /// <param name="token">The token provided by the client</param>
        public void Shutdown(string Id, UInt32 token)
        {
            Thread.CurrentThread.FixCultureDatePatternForLogging();
            Thread.CurrentThread.SetName("Portal Shutdown Thread");
            Connection c = Service.Connections.Verify(Id, token);
            if (c == null)
            {
                Service.Log.Write(LogSeverity.Debug, LogCat.Portal, "Auth failed for {0} on shutdown", Id);
                return;
            }
            Service.Log.Write(LogSeverity.Debug, LogCat.Portal, "processing shutdown from: {0}", Id);
            // The portal side is torn down first; the outbound connection is then cleared, and
            // only when this connection is that outbound one.
            Service.PortalTearDown(c);
            if (c == Service.Connections.OutboundConnection)
            {
                Service.Connections.ClearOutboundConnection();
            }
        }

        #endregion

        public override object InitializeLifetimeService()
        {
            // As in AuthService, a null lease keeps this object alive for as long as the service
            // hosts it.
            return null;
        }
    }
}
