/*
 * Lays out an authentication block at fixed byte offsets for marshaling to unmanaged code, with a
 * 20-byte Mic array carried inline at offset 16.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.DriverIO
{
    [StructLayout(LayoutKind.Explicit)]
    public struct AUTHENTICATION
    {
        public AUTHENTICATION(
            Int32 x = 0)
        {
            AuthenticationVersion = 0;
            MaxWait = 0;
            SystemTime = 0;
            // Mic is allocated only here; an instance made by default initialization has a null
            // Mic.
            Mic = new byte[MICSIZE];
        }

        public const Int32 MICSIZE = 20;
        public const Int32 CurrentAuthenticationVersion = 1;
        [FieldOffset(0)]
        public UInt32 AuthenticationVersion;
        [FieldOffset(4)]
        public UInt32 MaxWait;
        [FieldOffset(8)]
        public Int64 SystemTime;
        [FieldOffset(16)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MICSIZE)]
        public byte[] Mic;
    };
}
