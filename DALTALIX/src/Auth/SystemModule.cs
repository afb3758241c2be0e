/*
 * The handshake of the system library, run by the command line after CommonModule (the same
 * pattern): Load hashes its own random tokens with Munge, lets the caller's Authenticate delegate
 * hash them too, and is authenticated when both agree. The caller passes Munge itself.
 */
using System;

namespace DALTALIX.Auth
{
    public sealed class SystemModule
    {
        AuthToken g_authToken;

        public static SystemModule Instance
        {
            get
            {
                return Singleton<SystemModule>.Instance;
            }
        }

        SystemModule()
        {
            g_authToken = new AuthToken();
        }

        public bool IsAuthenticated()
        {
            return g_authToken.IsValid(false);
        }

        private void Package(out Guid[] tokens)
        {
            int nSize = new System.Random().Next(5, 12);

            tokens = new Guid[nSize];

            for (int i = 0; i < nSize; i++)
                tokens[i] = Guid.NewGuid();
        }

        public void Munge(Guid[] tokens, out UInt32 rdwHash)
        {
            RawGUID guid;
            UInt32 hash = 0;

            for (int i = 0; i < tokens.Length; i++)
            {
                guid = (RawGUID)AuthBase.RawDataToObject(tokens[i].ToByteArray(),
                                                typeof(RawGUID));

                hash += guid.Data1;
                hash += guid.Data3;
                hash |= guid.Data2;
                hash += 3;
            }

            rdwHash = hash;
        }

        public bool Load(Authenticate p)
        {
            return g_authToken.AuthenticationRequest(p,
                                                     new Package(Package),
                                                     new Munge(Munge));
        }
    }
}
