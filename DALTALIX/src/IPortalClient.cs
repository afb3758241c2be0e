/*
 * The client end of a portal connection (PortalClient), as a Connection holds it.
 */
using System;

namespace DALTALIX
{
    public interface IPortalClient
    {
        string Id { get; }
        uint Token { get; }
        IPortalMessage message { get; }
        IAuthService auth { get; }
        void Authenticate(string responseChannel, ConnectionRequestsHandled requests);
        void Close();
    }
}
