/*
 * Reply layouts and event bodies of the encryption driver, and the exception its wrapper throws.
 * The reply layouts are read from the driver's output buffers; the event bodies follow the
 * OUTPUT_EVENT_TO_USER header, and only the encrypt and decrypt events carry a field the service
 * reads, the address of the user buffer holding the data.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DALTALIX.DriverIO.SES
{
    /// <summary>
    /// Carries the failing step and the driver's Win32 status.
    /// </summary>
    [Serializable]
    public class SESException : Win32Exception
    {
        public SESException(string methodName, int win32ErrorCode)
            : base(win32ErrorCode, String.Format("Encryption driver request failed: {0}", methodName))
        {
        }

        /// <summary>
        /// For failures that are not a driver status; the code is 1.
        /// </summary>
        public SESException(string methodName, string reason)
            : base(1, String.Format("Encryption driver request failed: {0}: {1}", methodName, reason))
        {
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DRIVER_VERSIONS
    {
        public uint DriverVersion;
        public uint InterfaceVersion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DIAG_CRYPTO_AMOUNT
    {
        public UInt64 BytesEncrypted;
        public UInt64 BytesDecrypted;
    }

    /// <summary>
    /// A volume the driver is attached to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class VolumeInfo
    {
        public uint VolumeState;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEFINE.IMAGE_NAME_SIZE)]
        public string VolumeName;
    }

    /// <summary>
    /// A directory under the encryption policy: its name and the name's length in characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class DirectoryPolicyInfo2
    {
        public uint DirectoryNameLen;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DirectoryName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class EncryptEvent
    {
        public UInt64 pUserBuffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DecryptEvent
    {
        public UInt64 pUserBuffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class FileLookupEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class FileCloseEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class StreamLookupEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class StreamCloseEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class TooNewHeaderEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class PolicyChangeEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VolumeLookupEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VolumeCloseEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class RenameAllowedLookupEvent
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class RenameStreamHeaderEvent
    {
    }
}
