/*
 * Defines the request codes and the marshalled input and output layouts that ProcessWatch
 * exchanges with the driver. Every input class puts an AUTHENTICATION block first. A
 * request-specific magic constant follows, set by the constructor, and then the request arguments.
 * ProcessWatch fills the arguments, has Auth write the block from the bytes after it, and only
 * then copies the object to unmanaged memory. Output classes are read back with
 * Marshal.PtrToStructure or a byte conversion, so their field order and sizes must match the
 * driver's reply.
 */
using System.Runtime.InteropServices;

using DALTALIX.Native.Win32;

namespace DALTALIX.DriverIO.ProcessWatch
{
    /// <summary>
    /// All seven request codes use the same device type, buffered transfer and read access. They
    /// differ only in the function number, which runs from PW_BASE plus 0 to PW_BASE plus 6.
    /// </summary>
    class IOCTL
    {
        public const uint PW_DEVICE_TYPE = 0x873F;

        /// <summary>
        /// Static readonly fields are initialised in textual order, but PW_BASE is a const and is
        /// already known here even though it is declared below. If it were turned into a static
        /// readonly field, these codes would be built with zero as the base.
        /// </summary>
        public static readonly uint GET_PROCESS_WATCH_VERSION               = kernel.CTL_CODE(PW_DEVICE_TYPE, PW_BASE + 0, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint REGISTER_PROCESS_EVENT                  = kernel.CTL_CODE(PW_DEVICE_TYPE, PW_BASE + 1, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint DEREGISTER_PROCESS_EVENT                = kernel.CTL_CODE(PW_DEVICE_TYPE, PW_BASE + 2, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint GET_PROCESS_EVENT                       = kernel.CTL_CODE(PW_DEVICE_TYPE, PW_BASE + 3, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint GET_PROCESS_IMAGE_NAME                  = kernel.CTL_CODE(PW_DEVICE_TYPE, PW_BASE + 4, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint OPEN_PLP_FILEHANDLE                     = kernel.CTL_CODE(PW_DEVICE_TYPE, PW_BASE + 5, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint CLOSE_PLP_FILEHANDLE                    = kernel.CTL_CODE(PW_DEVICE_TYPE, PW_BASE + 6, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);

        public const uint PW_BASE = 0xA00;

        /// <summary>
        /// Sequential layout keeps the declared field order when marshalled. Authentication must
        /// stay the first field: ProcessWatch.Auth treats the first Marshal.SizeOf(AUTHENTICATION)
        /// bytes as the block and passes only the bytes after them to Driver.Auth.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_GET_VERSION
        {
            public const uint MAGIC_NUMBER = 0xA1057F20;

            public AUTHENTICATION Authentication;
            public uint MagicNumber;

            /// <summary>
            /// The constructor creates the block and stamps the magic number, so a new instance
            /// needs only Auth before it is marshalled.
            /// </summary>
            public INPUT_GET_VERSION()
            {
                Authentication = new AUTHENTICATION();
                MagicNumber = MAGIC_NUMBER;
            }
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_GET_VERSION
        {
            public uint DriverVersion;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class REGISTER_EVENT
        {
            public const uint REGISTER_EVENT_MAGIC_NUMBER = 0xA0B951E8;

            public AUTHENTICATION Authentication;
            public uint MagicNumber;
            /// <summary>
            /// Holds the event handle created by ProcessWatch. As an IntPtr this field, and so the
            /// whole structure size, is 4 or 8 bytes depending on process bitness.
            /// </summary>
            public System.IntPtr hEventHandle;
            /// <summary>
            /// Passed through unchanged from the eventMask argument of RegisterForEvents.
            /// </summary>
            public uint EventMask;

            public REGISTER_EVENT()
            {
                Authentication = new AUTHENTICATION();
                MagicNumber = REGISTER_EVENT_MAGIC_NUMBER;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_DEREGISTER_EVENT
        {
            public const uint DEREGISTER_EVENT_MAGIC_NUMBER = 0xC0043728;

            public AUTHENTICATION Authentication;
            public uint MagicNumber;
            public System.IntPtr hEventHandle;

            public INPUT_DEREGISTER_EVENT()
            {
                Authentication = new AUTHENTICATION();
                MagicNumber = DEREGISTER_EVENT_MAGIC_NUMBER;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_PROCESS_EVENT
        {
            public const uint GET_EVENT_MAGIC_NUMBER = 0x0D01A838;

            public AUTHENTICATION Authentication;
            public uint MagicNumber;

            public INPUT_PROCESS_EVENT()
            {
                Authentication = new AUTHENTICATION();
                MagicNumber = GET_EVENT_MAGIC_NUMBER;
            }
        }

        /// <summary>
        /// Reply to GET_PROCESS_EVENT. EventType decides which IPWReportEvent method receives the
        /// other fields, and all three numbers are 4 bytes, so the marshalled size is 12 plus 648
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class PW_PROCESS_INFO
        {
            public uint EventType;
            public int ProcessId;
            public int ParentId;
            /// <summary>
            /// ByValTStr with the Unicode character set reserves 324 UTF-16 units, 648 bytes,
            /// inline in the structure. On the way back the string ends at the first null
            /// character.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 324)]
            public string FullyQualifiedName;
        }

        /// <summary>
        /// ProcessId is an int here but a uint in the file-handle requests, matching the pid
        /// parameter types of GetImageName and GetProcessNames.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_GET_PROCESS_IMAGE_NAME
        {
            public const uint MAGIC_NUMBER = 0xC08F116A;

            public AUTHENTICATION Authentication;
            public uint MagicNumber;
            public int ProcessId;

            public INPUT_GET_PROCESS_IMAGE_NAME()
            {
                Authentication = new AUTHENTICATION();
                MagicNumber = INPUT_GET_PROCESS_IMAGE_NAME.MAGIC_NUMBER;
            }
        }

        /// <summary>
        /// The reply is a 4-byte id followed by the 648-byte name, 652 bytes in all, with no
        /// padding between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_GET_PROCESS_IMAGE_NAME
        {
            public int ProcessId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 324)]
            public string FullyQualifiedName;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_OPEN_PLP_FILEHANDLE
        {
            public const uint MAGIC_NUMBER = 0xC09A41B3;

            public AUTHENTICATION Authentication;
            public uint MagicNumber;
            public uint ProcessId;

            public INPUT_OPEN_PLP_FILEHANDLE()
            {
                Authentication = new AUTHENTICATION();
                MagicNumber = MAGIC_NUMBER;
            }
        };

        /// <summary>
        /// GetProcessNames copies all four values out to its caller. The FileHandle it returns is
        /// given back later through CLOSE_PLP_FILEHANDLE together with the same process id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_OPEN_PLP_FILEHANDLE
        {
            public uint ProcessId;
            public System.IntPtr FileHandle;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 324)]
            public string FullyQualifiedName;
            /// <summary>
            /// The 260- and 13-character fields follow the 324-character name. Each holds at most
            /// one fewer character than its size because of the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Filename;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string ShortFilename;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_CLOSE_PLP_FILEHANDLE
        {
            public const uint MAGIC_NUMBER = 0xC013850D;

            public AUTHENTICATION Authentication;
            public uint MagicNumber;
            public uint ProcessId;
            /// <summary>
            /// Set from the process id and handle exactly as GetProcessNames returned them.
            /// </summary>
            public System.IntPtr FileHandle;

            public INPUT_CLOSE_PLP_FILEHANDLE()
            {
                Authentication = new AUTHENTICATION();
                MagicNumber = MAGIC_NUMBER;
            }
        };
    } // IOCTL class
} // DALTALIX namespace

namespace DALTALIX.DriverIO.ProcessWatch
{
    /// <summary>
    /// EventType of a PW_PROCESS_INFO reply: a process was created or has terminated.
    /// </summary>
    public static class PW_PROCESS_EVENT_TYPE
    {
        public const uint PW_PROCESS_CREATED = 1;
        public const uint PW_PROCESS_TERMINATED = 2;
    }
}
