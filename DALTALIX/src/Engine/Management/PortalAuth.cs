/*
 * Hashes the tokens of the portal connection handshake (PortalClient.Authenticate). The user
 * process and the service's connection list must compute the same value from the same tokens, as
 * ComponentAuth does for components.
 */
using System;
using DALTALIX.Auth;

namespace DALTALIX.Engine.Management
{
    public class PortalAuth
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
                hash -= guid.Data3;
                hash |= guid.Data2;
                hash += guid.Data4[1];
                hash ^= guid.Data4[6];
                hash += 11;
            }

            rdwHash = hash;
        }
    }
}
