/*
 * Helpers for reading driver replies out of unmanaged buffers: an IntPtr offset by a byte count,
 * the structure a pointer points at, and the NDIS status and FILETIME constants the driver
 * wrappers compare with.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.Native.ConversionExtensions
{
    public static class IntPtrExtensions
    {
        /// <summary>
        /// The pointer moved by offset bytes.
        /// </summary>
        public static IntPtr Add(this IntPtr pointer, int offset)
        {
            return IntPtr.Add(pointer, offset);
        }

        /// <summary>
        /// Copies the structure at the pointer into a new T.
        /// </summary>
        public static T ToStructure<T>(this IntPtr pointer)
        {
            return (T)Marshal.PtrToStructure(pointer, typeof(T));
        }
    }
}

namespace DALTALIX.Native.CONST
{
    /// <summary>
    /// NDIS status codes of the driver's adapter queries.
    /// </summary>
    public static class resource
    {
        public const int NDIS_STATUS_SUCCESS = 0;
    }

    public static class WinTime
    {
        /// <summary>
        /// Spans in FILETIME units (100 ns).
        /// </summary>
        public static class FileTime
        {
            public const long TicksPerSecond = 10000000L;

            public static long Days(int days)
            {
                return days * 24L * 60L * 60L * TicksPerSecond;
            }
        }
    }
}
