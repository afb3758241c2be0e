/*
 * Wraps a Win32 handle to a volume and sends device and file-system control codes through it. The
 * handle is opened lazily: Control calls Open with the stored name the first time, and Close or
 * Dispose releases it. Static helpers create a short-lived instance to read a storage device
 * number or to dismount a volume, while LockVolume, UnlockVolume and DismountVolume act on an
 * existing instance.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32.SafeHandles;

using DALTALIX.Native.Win32;
using DALTALIX.Primitives;

namespace DALTALIX.Volumes
{
    public class VolumeIO : IDisposable
    {
        SafeFileHandle m_handle;
        /// <summary>
        /// Set by Open and cleared by Close; Control checks it to decide whether to open the handle
        /// using m_sName.
        /// </summary>
        bool m_bOpen;
        string m_sName;
        private bool disposed = false;

        #region Structures

        /// <summary>
        /// Sequential layout of three 32-bit fields, filled by the device-number control code;
        /// being a class, it can be returned by RawDataToObject, and null can mean no result.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class STORAGE_DEVICE_NUMBER
        {
            public UInt32 DeviceType = 0;
            public UInt32 DeviceNumber = 0;
            public UInt32 PartitionNumber = 0;
        }

        #endregion

        #region Construct/Destruct

        public VolumeIO()
        {
            m_bOpen = false;
            m_handle = null;
        }

        public VolumeIO(string sName)
        {
            m_sName = sName;
            m_bOpen = false;
            m_handle = null;
        }

        ~VolumeIO()
        {
            Dispose();
        }

        /// <summary>
        /// Only the first disposing call closes the handle; later calls, and calls with disposing
        /// false, do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                Close();
            }
        }

        #endregion

        #region Properties

        SafeFileHandle DriverHandle
        {
            get { return m_handle; }
        }

        public string Name
        {
            get { return m_sName; }
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Opens the named volume for read and write, sharing read and write with other handles,
        /// and records the name.
        /// </summary>
        public virtual void Open(string volumeName)
        {
            m_handle = kernel.CreateFile(volumeName,
                            kernel.AccessMask.GENERIC_READ_WRITE,
                            FileShare.ReadWrite,
                            (IntPtr)0,
                            FileMode.Open,
                            0,
                            IntPtr.Zero);
            m_sName = volumeName;
            m_bOpen = true;
        }

        public virtual void Close()
        {
            // These checks skip a null, invalid or already closed handle, so Close can be called
            // repeatedly.
            if ((null != m_handle) && (!m_handle.IsInvalid) && (!m_handle.IsClosed))
            {
                m_handle.Close();
            }
            m_bOpen = false;
            m_handle = null;
        }

        /// <summary>
        /// Returns 0 on success or the Win32 error from GetLastWin32Error on failure, not a
        /// boolean; it opens the handle first if needed.
        /// </summary>
        public int Control(uint dwIoControlCode,
                              IntPtr lpInBuffer, Int32 nInBufferSize,
                              IntPtr lpOutBuffer, Int32 nOutBufferSize,
                              out Int32 lpBytesReturned)
        {
            Int32 status = 0;

            if (!m_bOpen)
                Open(this.Name);
            bool didIt = kernel.DeviceIoControl(DriverHandle, dwIoControlCode,
                lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize,
                out lpBytesReturned, IntPtr.Zero);
            if (!didIt)
                status = Marshal.GetLastWin32Error();
            return status;
        }

        /// <summary>
        /// Opens driveName only for this query and always closes it afterwards; on failure
        /// deviceNumber stays null and a nonzero status is returned.
        /// </summary>
        public static int GetDeviceNumber(string driveName, out STORAGE_DEVICE_NUMBER deviceNumber)
        {
            Int32 status = 0;

            // io control to volume to see if it's a match with our drive
            using (VolumeIO v = new VolumeIO(driveName))
            {
                Int32 size = Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER));
                byte[] buffer = new byte[size];
                IntPtr bufferIn = IntPtr.Zero, bufferOut = IntPtr.Zero;
                Int32 returned;

                deviceNumber = null;

                try
                {
                    // Unmanaged output buffer sized to the structure; the finally block frees it
                    // even when the call fails.
                    bufferOut = Marshal.AllocHGlobal(size);
                    status = v.Control(Imports.IOCTL_STORAGE_GET_DEVICE_NUMBER, bufferIn, 0, bufferOut, size, out returned);
                    if (status != 0)
                        return status;

                    if (returned < Marshal.SizeOf(size))
                        return 13;

                    // Copies the returned bytes into the managed buffer before converting them to
                    // the structure.
                    Conversion.IntPtrToBytes(bufferOut, returned, 0, returned, buffer);
                    deviceNumber = (STORAGE_DEVICE_NUMBER)Conversion.RawDataToObject(buffer, typeof(STORAGE_DEVICE_NUMBER));
                }
                finally
                {
                    if (bufferOut != IntPtr.Zero)
                        Marshal.FreeHGlobal(bufferOut);
                    v.Close();
                }
            }

            return status;
        }

        /// <summary>
        /// Dismounts and closes the volume, then calls GetLogicalDrives; the dismount result is
        /// ignored.
        /// </summary>
        public static void Remount(string Name)
        {
            using (VolumeIO v = new VolumeIO(Name))
            {
                v.DismountVolume();
            }
            // force windows to update the volume
            Imports.GetLogicalDrives();
        }

        public bool DismountVolume()
        {
            Int32 status;

            // Success is judged only by a zero status from Control.
            return (this.Control(Imports.FSCTL_DISMOUNT_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out status) == 0);
        }

        public bool UnlockVolume()
        {
            Int32 status;

            return (this.Control(Imports.FSCTL_UNLOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out status) == 0);
        }

        public bool LockVolume()
        {
            // Tries up to 10 times, 100 ms apart, about a second in all, before returning false.
            for (int i = 0; i < 10; i++)
            {
                Int32 status;

                if (this.Control(Imports.FSCTL_LOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out status) == 0)
                    return true;

                System.Threading.Thread.Sleep(100);
            }

            return false;
        }

        #endregion
    }
}
