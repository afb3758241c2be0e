/*
 * Hashes the tokens of the management connection handshake (AuthService.TokenList). The client
 * (LocalCommandHandler.IssueClientCommand) and the service's connection list must compute the same
 * value from the same tokens, as ComponentAuth does for components.
 */
using System;
using DALTALIX.Auth;

namespace DALTALIX.Engine.Management
{
    public class CommandAuth
    {
        public void Munge(Guid[] tokens, ref UInt32 rdwHash)
        {
            RawGUID guid;
            UInt32 hash = 0;

            for (int i = 0; i < tokens.Length; i++)
            {
                guid = (RawGUID)AuthBase.RawDataToObject(tokens[i].ToByteArray(),
                                                typeof(RawGUID));

                hash += guid.Data1;
                hash ^= guid.Data2;
                hash += guid.Data3;
                hash += guid.Data4[0];
                hash |= guid.Data4[7];
                hash += 7;
            }

            rdwHash = hash;
        }
    }
}
