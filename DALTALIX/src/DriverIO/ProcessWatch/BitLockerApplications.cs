/*
 * Exposes one shared, mutable list of application names that starts empty.
 */
using System.Collections.Generic;

namespace DALTALIX.DriverIO.ProcessWatch
{
    public static class BitLockerApplications
    {
        public static List<string> m_BitLockerApplicationList = new List<string>
        { 
        };
    }
}
