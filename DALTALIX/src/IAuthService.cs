/*
 * The connection handshake of the service as a client sees it over IPC (AuthService serves it).
 */
using System;

namespace DALTALIX
{
    public interface IAuthService
    {
        void TokenList(out Guid[] tokens, out string Id, string responseChannel);
        Boolean Finalize(string Id, UInt32 token, Int32 winSessionID, Int32 winPID, ConnectionRequestsHandled requestsHandled);
        void TearDown(string Id, UInt32 token);
    }
}
