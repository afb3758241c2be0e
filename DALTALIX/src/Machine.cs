/*
 * Supplies the machine name, read once when the class loads; the Windows domain or workgroup from
 * NetWkstaGetInfo; and a SID looked up for the machine name.
 */
using System;
using System.Runtime.InteropServices;
using DALTALIX.Native.Win32;

namespace DALTALIX
{
	public static class Machine
	{
		// statics for use w/ efficiency because twe call this MANY times
		static string MachineName = Environment.MachineName;
		static string _domain = string.Empty;

		/// <summary>
		/// the machine's name.
		/// </summary>
		public static string Name { get { return MachineName; } }

		/// <summary>
		/// The domain this machine belongs to.  If not defined in a domain, empty string is returned
		/// </summary>
		public static string Domain
		{
            get
            {
                // The result is cached only once it is non-empty, so a failed call, or a machine
                // with no group name, queries again on every read.
                if (string.IsNullOrEmpty(_domain))
                {
                    // Get domain
                    IntPtr wkstaInfoPtr;
                    if (0 == netapi.NetWkstaGetInfo(null, 100, out wkstaInfoPtr))
                    {
                        netapi.WKSTA_INFO_100 info = (netapi.WKSTA_INFO_100)Marshal.PtrToStructure(wkstaInfoPtr, typeof(netapi.WKSTA_INFO_100));
                        // PtrToStructure has already copied the structure into info, so the native
                        // buffer can be freed before lan_group is read.
                        netapi.NetApiBufferFree(wkstaInfoPtr);

                        _domain = info.lan_group ?? "";
                    }
                }
                return _domain;
            }
		}

		public static string SID 
		{ 
			get 
			{
				return DALTALIX.SID.Get(Machine.Name); 
			} 
		}
	}
}
