using System;
using DALTALIX;
using DALTALIX.Auth;
using DALTALIX.Store;
using Security.Tests.Management;
using Xunit;

namespace Security.Tests.Stores
{
    /// <summary>
    /// The library start that the stores need, on the data folder of the management tests: the
    /// common module handshake, the security library, the service store's access tags, and the
    /// service store created as the service creates it.
    /// </summary>
    internal static class StoreEnv
    {
        private static readonly object s_lock = new object();
        private static bool s_started;

        public static void Start()
        {
            string root = ManagementEnv.Root;
            lock (s_lock)
            {
                if (!s_started)
                {
                    Assert.True(CommonModule.Instance.Load(CommonMunge));
                    string reason;
                    Assert.Equal(0, Secure.Init(out reason));
                    ServiceStore.AccessTag1 = 1808;
                    ServiceStore.AccessTag2 = 1809;
                    using (new ServiceStore("store test: create", true, false))
                    {
                    }
                    s_started = true;
                }
            }
        }

        /// <summary>
        /// The hash of the common module handshake, as its callers compute it.
        /// </summary>
        private static void CommonMunge(Guid[] tokens, out uint rdwHash)
        {
            uint hash = 0;
            foreach (Guid token in tokens)
            {
                byte[] b = token.ToByteArray();
                hash += BitConverter.ToUInt32(b, 0);
                hash -= BitConverter.ToUInt16(b, 4);
                hash |= BitConverter.ToUInt16(b, 6);
                hash += 5;
            }
            rdwHash = hash;
        }
    }
}
