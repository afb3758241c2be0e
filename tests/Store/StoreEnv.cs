using System;
using DALTALIX.Store;
using Security.Tests.Management;

namespace Security.Tests.Stores
{
    /// <summary>
    /// The library start that the stores need (that of the management tests), and the service
    /// store created as the service creates it.
    /// </summary>
    internal static class StoreEnv
    {
        private static readonly object s_lock = new object();
        private static bool s_started;

        public static void Start()
        {
            ManagementEnv.StartLibrary();
            lock (s_lock)
            {
                if (!s_started)
                {
                    using (new ServiceStore("store test: create", true, false))
                    {
                    }
                    s_started = true;
                }
            }
        }
    }
}
