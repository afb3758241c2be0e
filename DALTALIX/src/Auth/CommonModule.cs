/*
 * Runs a handshake in which two sides hash the same random GUIDs and must get the same value.
 * AuthToken.AuthenticationRequest gets tokens from a Package delegate, hashes them with a Munge
 * delegate, lets the caller's Authenticate delegate hash them too, and records whether the two
 * results match. CommonModule runs this with its own Package and Munge when Load is called, then
 * loads the system volume. ComponentAuth offers a second token generator and hash, which refuse to
 * run until CommonModule has authenticated.
 */
using System;

using DALTALIX.Resource;
using DALTALIX.Primitives;       // Primitive::HexValue
using DALTALIX.Interfaces;
using DALTALIX.Interfaces.Config;
using DALTALIX.Volumes;

namespace DALTALIX.Auth
{
    public class AuthToken
    {
        bool m_bAuthenticated;
        public AuthToken()
        {
            m_bAuthenticated = false;
        }
        /// <summary>
        /// With throwException true, a failed handshake surfaces as InvalidOperationException
        /// rather than as false.
        /// </summary>
        public bool IsValid(bool throwException)
        {
            if (m_bAuthenticated == true)
                return true;

            if (throwException == true)
                throw new InvalidOperationException(
                    "Module Authentication Failed.");

            return false;
        }
        public bool AuthenticationRequest(Authenticate p,
                                          Package package,
                                          Munge munge)
        {
            // Both hashes start at zero and are set only by the delegates; identical algorithms
            // over the same tokens make them equal. The token keeps the result of the latest
            // request.
            UInt32 hash1 = 0;
            UInt32 hash2 = 0;

            Guid[] tokens;

            package(out tokens);
            munge(tokens, out hash1);
            p(tokens, out hash2);

            m_bAuthenticated = (hash1 == hash2);

            return m_bAuthenticated;
        }
    }

    public class ComponentAuth
    {
        /// <summary>
        /// Random.Next excludes its upper bound, so Package makes 10 to 19 tokens.
        /// </summary>
        public int LowerBounds { get { return 10; } }
        public int UpperBounds { get { return 20; } }

        internal void Package(out Guid[] tokens)
        {
            System.Random rnd = new System.Random();
            int nSize = rnd.Next(LowerBounds, UpperBounds);

            tokens = new Guid[nSize];

            for (int i = 0; i < nSize; i++)
                tokens[i] = Guid.NewGuid();
        }

        internal void Munge(Guid[] tokens, out UInt32 rdwHash)
        {
            // Requires a successful CommonModule.Load first, because IsAuthenticated throws when
            // the shared token is not authenticated.
            if (CommonModule.Instance.IsAuthenticated() == false)
                throw new ArgumentException(
                    "Component Auth: Common not authenticated");

            RawGUID guid;
            UInt32 hash = 0;

            for (int i = 0; i < tokens.Length; i++)
            {
                guid = (RawGUID)Conversion.RawDataToObject(tokens[i].ToByteArray(),
                                                typeof(RawGUID));

                // UInt32 arithmetic wraps in the default unchecked context, so sums past
                // 4294967295 roll over instead of throwing.
                hash += guid.Data1;
                hash += guid.Data2;
                hash |= guid.Data3;
                hash += guid.Data4[0];
                hash += guid.Data4[1];
                hash += guid.Data4[2];
                hash &= guid.Data4[3];
                hash += guid.Data4[4];
                hash -= guid.Data4[5];
                hash += guid.Data4[6];
                hash += guid.Data4[7];
                hash += 13;
            }

            rdwHash = hash;
        }
    }


    public sealed class CommonModule
    {
        AuthToken g_authToken;

        public static CommonModule Instance
        {
            get
            {
                return Singleton<CommonModule>.Instance;
            }
        }

        CommonModule()
        {
            g_authToken = new AuthToken();
        }

        public bool IsAuthenticated()
        {
            return g_authToken.IsValid(true);
        }

        private void Package(out Guid[] tokens)
        {
            // Makes 7 to 14 tokens, because the upper bound is excluded.
            int nSize = new System.Random().Next(7, 15);

            tokens = new Guid[nSize];

            for (int i = 0; i < nSize; i++)
                tokens[i] = Guid.NewGuid();
        }

        private void Munge(Guid[] tokens, out UInt32 rdwHash)
        {
            RawGUID guid;
            UInt32 hash = 0;

            for (int i = 0; i < tokens.Length; i++)
            {
                guid = (RawGUID)Conversion.RawDataToObject(tokens[i].ToByteArray(),
                                                typeof(RawGUID));

                // The Authenticate delegate passed to Load must reproduce this exact sequence over
                // the same tokens, or the two hashes differ.
                hash += guid.Data1;
                hash -= guid.Data2;
                hash |= guid.Data3;
                hash += 5;
            }

            rdwHash = hash;
        }

        private bool AuthCommon(Authenticate p)
        {
            // delegates for modules to provide the work.

            g_authToken.AuthenticationRequest(p,
                                              new Package(Package),
                                              new Munge(Munge));

            // IsValid(true) throws when the hashes differed, so AuthCommon either returns true or
            // throws. Load passes that exception on before the system volume is loaded.
            if (g_authToken.IsValid(true) == false)
                return false;

            return true;
        }

        public bool Load(Authenticate p)
        {
            if (AuthCommon(p) == false)
                return false;

            //Auth is successful 
            //Optional function can be called on each module.
            Volume.LoadSystemVolume();

            return true;
        }
    }

}
