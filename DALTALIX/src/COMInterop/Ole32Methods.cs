/*
 * Imports ole32 CoCreateInstance and defines the in-process context flag that snetcfg.HrGetINetCfg
 * uses to create INetCfg.
 */
using System.Runtime.InteropServices;

namespace COMInterop
{
    public static class Ole32Methods
    {

    #region DLL Imports

        /// <summary>
        /// Both object parameters are marshaled as IUnknown; callers pass null as the outer object.
        /// </summary>
        [DllImport("ole32.Dll")]
        public static extern int CoCreateInstance(
                           ref System.Guid clsid, 
                           [MarshalAs(UnmanagedType.IUnknown)]object inner,
                           uint context, 
                           ref System.Guid uuid,
                           [MarshalAs(UnmanagedType.IUnknown)]out object rReturnedComObject);
    #endregion

        #region *** Constants ***

        public static uint CLSCTX_INPROC_SERVER = 0x1;
        #endregion   // *** Constants ***


    }
}
