/*
 * Builds the device control codes and the fixed-layout records sent with them. Each code comes
 * from Kernel32.CTL_CODE with device type SDT, a function number offset from SIB, METHOD_BUFFERED
 * and access value 2. The codes are static fields computed once when IOCTL is first used. Each
 * request class is marshaled sequentially and mostly begins with an AUTHENTICATION block and a
 * per-request magic number, followed by the request fields. Output classes describe the reply
 * header. Static size helpers add the marshaled size of repeated payload records so a caller can
 * allocate one buffer for header plus entries.
 */
namespace DALTALIX.DriverIO.SES
{
    using System;
    using System.Runtime.InteropServices;
    using DALTALIX.Basic;
    using DALTALIX.Native.Win32.user;
    using Kernel32 = DALTALIX.Native.Win32.kernel;

    /// <summary>
    /// The marshaler lays out every StructLayout.Sequential class here in field declaration order
    /// with natural alignment. Reordering, adding or retyping a field changes the byte offsets the
    /// other side reads.
    /// </summary>
    class IOCTL
    {
        public const uint FILE_DEVICE_FILE_SYSTEM = 0x00000009;
        public const uint DT_PRIVATE_MSG = 0xCCC;
 
        /// <summary>
        /// SDT is the device type for every private code below. SIB is the base added to each
        /// function number: for example, GET_VERSION uses 0x001 + 0xB81 = 0xB82.
        /// </summary>
        public const uint SDT = 0x93F7;
        public const uint SIB = 0xB81;

        /// <summary>
        /// FSCTL_DMK_PRIVATE_MSG
        /// </summary>
        public static uint FSCTL_DMK_PRIVATE_MSG =
                 Kernel32.CTL_CODE(
                 FILE_DEVICE_FILE_SYSTEM,
                 DT_PRIVATE_MSG, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
       
        
        /*****************System Independence*****************************/

        #region GetVersion

        public static uint GET_VERSION = Kernel32.CTL_CODE(
                    SDT,
                    0x001 + SIB, Kernel32.METHOD_BUFFERED, 2);

        /// <summary>
        /// Request body for GET_VERSION: the authentication block followed by this request's magic
        /// number.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_GET_VERSION
        {
            /// <summary>
            /// Each request type carries its own magic number, preset by the field initializer so a
            /// new instance is ready to send.
            /// </summary>
            public const uint MAGIC_NUMBER = 0x81025330;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;

        }

        #endregion

        #region RegisterModifyEvent

        /// <summary>
        /// Function number 0x002 + 0xB81 = 0xB83.
        /// </summary>
        public static uint REGISTER_MODIFY_EVENT = Kernel32.CTL_CODE(
                    SDT,
                    0x002 + SIB, Kernel32.METHOD_BUFFERED, 2);

        /// <summary>
        /// Registers an event handle together with DEFINE.EVENT_FLAGS_ bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_REGISTER_MODIFY_EVENT
        {
            public const uint MAGIC_NUMBER = 0x80A1F670;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            /// <summary>
            /// pad is part of the marshaled layout before the 8-byte handle. Keep it in place and
            /// zero when editing fields.
            /// </summary>
            public uint pad = 0x00000000;
            /// <summary>
            /// Declared as long, so the handle occupies 8 bytes whether the process is 32- or
            /// 64-bit. It defaults to DEFINE.INVALID_HANDLE_VALUE (-1) until a real handle is
            /// stored.
            /// </summary>
            public long hEventHandle = DEFINE.INVALID_HANDLE_VALUE;

            /// <summary>
            /// Bit combination of DEFINE.EVENT_FLAGS_ values. 0 requests none of them.
            /// </summary>
            public uint Flags = 0x00000000;

        }

        #endregion

        #region DeregisterModifyEvent

        /// <summary>
        /// Function number 0xB84.
        /// </summary>
        public static uint DEREGISTER_MODIFY_EVENT = Kernel32.CTL_CODE(
                    SDT,
                    0x003 + SIB, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_DEREGISTER_MODIFY_EVENT
        {
            public const uint MAGIC_NUMBER = 0x709AE510;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            /// <summary>
            /// Same 8-byte handle convention and -1 default as the register request.
            /// </summary>
            public long hEventHandle = DEFINE.INVALID_HANDLE_VALUE;
        }

        #endregion

        #region System Shut Down

        /// <summary>
        /// Function number 0x019 + 0xB81 = 0xB9A. The codes later in this class that add an extra 2
        /// (0xB92–0xBA3) stay distinct from it.
        /// </summary>
        public static uint SYSTEM_SHUTDOWN = Kernel32.CTL_CODE(
                    SDT,
                    0x019 + SIB, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_SYSTEM_SHUTDOWN
        {
            public const uint MAGIC_NUMBER = 0xB85012C0;
            /// <summary>
            /// Default value copied into Seconds.
            /// </summary>
            public const uint SECONDS = 5;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public uint Seconds = SECONDS;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_SYSTEM_SHUTDOWN
        {
            /// <summary>
            /// All three constants are 0, so a new reply object starts with every field at 0.
            /// </summary>
            public const uint READYFORSHUTDOWN = 0x00000000;
            public const uint ENCRYPTIONACTIVE = 0x00000000;
            public const uint POLICYCHANGESACTIVE = 0x00000000;

            public uint ReadyForShutdown = READYFORSHUTDOWN;
            public uint EncryptionActive = ENCRYPTIONACTIVE;
            public uint PolicyChangesActive = POLICYCHANGESACTIVE;
        }
        #endregion

        #region EventToUser

        /// <summary>
        /// Function number 0xB85.
        /// </summary>
        public static uint EVENT_TO_USER = Kernel32.CTL_CODE(
            SDT,
            0x004 + SIB, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_EVENT_TO_USER
        {
            public const uint MAGIC_NUMBER = 0xE1914050;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;

            /// <summary>
            /// BufferSize defaults to 0. MaxModifyEventSize gives a size large enough for any
            /// listed event record plus 8 bytes.
            /// </summary>
            public uint BufferSize = 0;
        }

        /// <summary>
        /// Sequential layout: Status at 0, RequiredBuffSize at 4, the 8-byte DriverContext at 8,
        /// Operation at 16, DataSize at 20, 24 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_EVENT_TO_USER
        {
            public uint Status;
            public uint RequiredBuffSize;
            public long DriverContext;
            public uint Operation;
            public uint DataSize;

            /// <summary>
            /// Returns the largest marshaled size among the listed event record types plus the size
            /// of a long (8). For example, if the biggest event marshals to 600 bytes, the result
            /// is 608. The OUTPUT_EVENT_TO_USER header is not included. Marshal.SizeOf throws if a
            /// listed type has no marshalable layout.
            /// </summary>
            public static int MaxModifyEventSize()
            {
                var total =  new System.Type[] {
                        typeof(EncryptEvent),
                        typeof(DecryptEvent),
                        typeof(FileLookupEvent),
                        typeof(FileCloseEvent),
                        typeof(StreamLookupEvent),
                        typeof(StreamCloseEvent),
                        typeof(TooNewHeaderEvent),
                        typeof(PolicyChangeEvent),
                        typeof(VolumeLookupEvent),
                        typeof(VolumeCloseEvent),
                        typeof(RenameAllowedLookupEvent),
                        typeof(RenameStreamHeaderEvent)
                    };
                // Seeds the maximum with the first entry, which requires the array to be
                // non-empty. It always is, since the list is fixed.
                int maxSize = Marshal.SizeOf(total[0]);
                for (int i = 1; i < total.Length; i++)
                {
                    var newSize = Marshal.SizeOf(total[i]);
                    if (newSize > maxSize) maxSize = newSize;
                }
                // Adds one long (8 bytes) on top of the largest event size.
                return maxSize   + Marshal.SizeOf(typeof(long));
            }
        }

        #endregion


        #region FipsCryptoDriver


        /// <summary>
        /// Function number 0xB86.
        /// </summary>
        public static uint FIPS_CRYPTO_TO_DRVR = Kernel32.CTL_CODE(
            SDT,
            0x005 + SIB, Kernel32.METHOD_BUFFERED, 2);


        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_CRYPTO_TO_DRVR
        {
            public AUTHENTICATION Authentication = new AUTHENTICATION();
            /// <summary>
            /// The magic number here is a literal rather than a MAGIC_NUMBER constant, so it must
            /// be changed in this line.
            /// </summary>
            public uint MagicNumber = 0xE1914050;
            public uint Status;
            public long DriverContext;
            public uint BytesInCryptoBuffer;
            /// <summary>
            /// The user buffer address is held in a long, so it is 8 bytes wide in both 32- and
            /// 64-bit processes.
            /// </summary>
            public long pUserBuffer;
        }

        /// <summary>
        /// Two single-byte fields, so this reply marshals to 2 bytes. The other OUTPUT_*_TO_DRVR
        /// replies share this shape.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_CRYPTO_TO_DRVR
        {
            public byte Reserved;
            public byte bMoreToCrypto;
        }

        #endregion

        #region FileHeaderToDriver

        /// <summary>
        /// Function number 0xB87.
        /// </summary>
        public static uint FILE_HEADER_TO_DRVR = Kernel32.CTL_CODE(
            SDT,
            0x006 + SIB, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_FILE_HANDLE_TO_DRVR
        {
            public const uint MAGIC_NUMBER = 0x97A00140;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public uint Status;
            public long DriverContext;
            public uint ClientHeaderInstructions;
            public uint ClientFileAccessInstructions;
            /// <summary>
            /// A one-byte field followed by an int. Alignment inserts 3 padding bytes before
            /// ValidBytesInThisGlob.
            /// </summary>
            public byte NotifyClientOnClose;
            public int ValidBytesInThisGlob;
            /// <summary>
            /// Glob is marshaled inline with a fixed element count of 512. The array allocated here
            /// matches SizeConst, and replacing it with a different length breaks that match.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512, ArraySubType = UnmanagedType.U1)]
            public byte[] Glob = new byte[512];
        }

        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_FILE_HANDLE_TO_DRVR
        {
            public byte Reserved;
            public byte bMoreToCrypto;
        }

        #endregion

        #region StreamHeaderToDriver

        /// <summary>
        /// Function number 0xB88. The record matches the file variant except that the
        /// access-instruction and close-notify fields are absent.
        /// </summary>
        public static uint STREAM_HEADER_TO_DRVR = Kernel32.CTL_CODE(
            SDT,
            0x007 + SIB, Kernel32.METHOD_BUFFERED, 2);


        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_STREAM_HANDLE_TO_DRVR
        {
            public const uint MAGIC_NUMBER = 0xBC82A770;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public uint Status;
            public long DriverContext;
            public uint ClientHeaderInstructions;
            public int ValidBytesInThisGlob;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512, ArraySubType = UnmanagedType.U1)]
            public byte[] Glob = new byte[512];
        }

        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_STREAM_HANDLE_TO_DRVR
        {
            public byte Reserved;
            public byte bMoreToCrypto;

        }
        #endregion

        #region Timeout

        /// <summary>
        /// Function number 0xB89.
        /// </summary>
        public static uint TIMEOUT = Kernel32.CTL_CODE(
            SDT,
            0x008 + SIB, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_TIMEOUT
        {
            public const uint MAGIC_NUMBER = 0x58106220;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public uint MinutesToAllowDecryption;
        }
        #endregion

        #region Ack

        /// <summary>
        /// Function number 0xB8A. The request carries only a DriverContext after the common header.
        /// </summary>
        public static uint ACK = Kernel32.CTL_CODE(
            SDT,
            0x009 + SIB, Kernel32.METHOD_BUFFERED, 2);


        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_STDT_ACK
        {
            public const uint MAGIC_NUMBER = 0xA88521E0;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public long DriverContext;

        }

        #endregion

        #region Attachments

        /// <summary>
        /// Function number 0xB8B.
        /// </summary>
        public static uint ATTACHED_VOLUMES = Kernel32.CTL_CODE(
                    SDT,
                    0x00A + SIB, Kernel32.METHOD_BUFFERED, 2);


        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_ATTACHMENTS
        {
            public const uint MAGIC_NUMBER = 0x833006A0;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            /// <summary>
            /// Pair this count with OUTPUT_ATTACHMENTS.ReturnSize(MaxStructuresToReturn) to size
            /// the output buffer.
            /// </summary>
            public uint MaxStructuresToReturn;
        }

        /// <summary>
        /// An 8-byte header of two uints, followed in the buffer by VolumeInfo records.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_ATTACHMENTS
        {
            public uint StructuresIncluded;
            public uint MaxStructures;

            /// <summary>
            /// Header size plus one VolumeInfo per requested entry. For example, ReturnSize(0) = 8,
            /// and ReturnSize(3) = 8 + 3 × SizeOf(VolumeInfo). The count is cast to int before
            /// multiplying, so very large counts are not bounded here.
            /// </summary>
            public static int ReturnSize(uint numStructs)
            {
                return Marshal.SizeOf(typeof(IOCTL.OUTPUT_ATTACHMENTS)) + Marshal.SizeOf(typeof(VolumeInfo)) * (int)numStructs;
            }
        }
        #endregion

        #region UserSpaceBuffer

        /// <summary>
        /// Function number 0xB8E.
        /// </summary>
        public static uint USER_SPACE_BUFFER = Kernel32.CTL_CODE(
                    SDT,
                    0x00D + SIB, Kernel32.METHOD_BUFFERED, 2);

        /// <summary>
        /// Profile  - User Space Buffer
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_USER_SPACE_BUFFER
        {
            public const uint MAGIC_NUMBER = 0x97DC1200;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            /// <summary>
            /// A single-byte Reclaim field precedes the 8-byte address, so alignment pads after it.
            /// </summary>
            public byte Reclaim;
            public long UserSpaceBufferAddress;
            public uint SizeofUserSpaceBuffer;


        }
        #endregion

        #region Diagnostics

        /// <summary>
        /// Function number 0x010 + 0xB81 = 0xB91.
        /// </summary>
        public static uint DIAGNOSTICS = Kernel32.CTL_CODE(
            SDT,
            0x010 + SIB, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_DIAGS
        {
            public const uint MAGIC_NUMBER = 0xA647C550;
            public const uint DIAG_TYPE_CRYPTO_AMOUNT = 0x00000001;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;

            /// <summary>
            /// ResetCounters is a single marshaled byte. DiagType takes a DIAG_TYPE_ constant, of
            /// which only DIAG_TYPE_CRYPTO_AMOUNT (1) is defined here.
            /// </summary>
            public byte ResetCounters;
            public uint DiagType;
        }

        /// <summary>
        /// Marshals to 16 bytes: DiagType at 0, bSupported at 4, 3 padding bytes, then
        /// iBytesRequired at 8 and iNumberOfStructs at 12.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_DIAGS
        {
            public uint DiagType;
            public byte bSupported;
            public uint iBytesRequired;
            public uint iNumberOfStructs;


            /// <summary>
            /// Buffer size for a diagnostics reply holding numberStructures DIAG_CRYPTO_AMOUNT
            /// records. The header is the 16-byte OUTPUT_DIAGS plus one extra uint, making 20
            /// bytes. With 2 structures the result is 20 + 2 × SizeOf(DIAG_CRYPTO_AMOUNT).
            /// </summary>
            public static int MaxBufferSize(int numberStructures)
            {
                int headerSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)) + Marshal.SizeOf(typeof(uint));
                int payLoad = Marshal.SizeOf(typeof(DIAG_CRYPTO_AMOUNT));

                return headerSize + (payLoad * numberStructures);
            }
        }
        #endregion

        #region VolumeLookup

        /// <summary>
        /// Function number 0x00F + 0xB81 + 2 = 0xB92, one above DIAGNOSTICS.
        /// </summary>
        public static uint VOLUME_HEADER_TO_DRVR = Kernel32.CTL_CODE(
            SDT,
            0x00F + SIB + 2, Kernel32.METHOD_BUFFERED, 2);


        /// <summary>
        ///  Volume Header Event
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_VOLUME_HANDLE_TO_DRVR
        {
            public const uint MAGIC_NUMBER = 0xE730A610;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public uint Status;
            public long DriverContext;
            /// <summary>
            /// Reserved and ValidBytesInThisGlob are uint here, unlike the int glob counts in the
            /// file and stream records, and both default to 0.
            /// </summary>
            public uint ClientAccessInstructions;
            public uint Reserved = 0;
            public uint ValidBytesInThisGlob = 0;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512, ArraySubType = UnmanagedType.U1)]
            public byte[] Glob = new byte[512];
        }

        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_VOLUME_HANDLE_TO_DRVR
        {
            public byte Reserved;
            public byte bMoreToCrypto;
        }
        #endregion

        #region RenameAllowed

        /// <summary>
        /// Function number 0xB93.
        /// </summary>
        public static uint RENAME_ALLOWED_TO_DRVR = Kernel32.CTL_CODE(
            SDT,
            0x010 + SIB + 2, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_RENAME_ALLOWED_TO_DRVR
        {
            public const uint MAGIC_NUMBER = 0xE730A630;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public uint Status;
            public long DriverContext;
            public uint ClientAccessInstructions;

        }

        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_RENAME_ALLOWED_TO_DRVR
        {
            public byte Reserved;
            public byte bMoreToCrypto;
        }

        #endregion

        #region StreamHeaderUpdate

        /// <summary>
        /// Despite its name, this code goes with the stream-header-update record below. Function
        /// number 0xB94.
        /// </summary>
        public static uint RENAME_UPDATE_TO_DRVR = Kernel32.CTL_CODE(
            SDT,
            0x011 + SIB + 2, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_STREAM_HEADER_UPDATE_TO_DRVR
        {
            public const uint MAGIC_NUMBER = 0xBC82A790;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public uint Status;
            public long DriverContext;
            public uint ClientHeaderInstructions;
            public int ValidBytesInThisGlob;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512, ArraySubType = UnmanagedType.U1)]
            public byte[] Glob = new byte[512];
        }

        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_STREAM_HEADER_UPDATE_TO_DRVR
        {
            public byte Reserved;
            public byte bMoreToCrypto;

        }

        #endregion

        #region PolicyOrPasswordChange

        /// <summary>
        /// Function number 0xB95.
        /// </summary>
        public static uint POLICY_OR_PASSWORD_CHANGE = Kernel32.CTL_CODE(
            SDT,
            0x012 + SIB + 2, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_POLICY_CHANGE
        {
            public const uint MAGIC_NUMBER = 0xA29BC310;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            /// <summary>
            /// A Guid marshals as 16 bytes and defaults to Guid.Empty.
            /// </summary>
            public Guid PolicyGuid = Guid.Empty;
        }

        #endregion

        #region DecryptTool

        /// <summary>
        /// Function number 0xB96.
        /// </summary>
        public static uint DECRYPT_TOOL = Kernel32.CTL_CODE(
            SDT,
            0x013 + SIB + 2, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_DECRYPT_TOOL
        {
            public const uint MAGIC_NUMBER = 0x85100C00;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            /// <summary>
            /// AllowedWriterPID is a process ID, stored as uint.
            /// </summary>
            public uint AllowedWriterPID;

        }

        #endregion

        #region GetVolumeDeviceType

        /// <summary>
        /// Function number 0xB98.
        /// </summary>
        public static uint GET_VOLUME_DEVICE_TYPE = Kernel32.CTL_CODE(
                   SDT,
                   0x015 + SIB + 2, Kernel32.METHOD_BUFFERED, 2);

        /// <summary>
        /// CharSet.Unicode makes VolIdentifier marshal as UTF-16 inline. Longer strings are cut to
        /// fit the 1024-character field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_GET_VOLUME_DEVICE_TYPE
        {
            public const uint MAGIC_NUMBER = 0x28AF2100;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEFINE.FULLY_QUALIFIED_FILENAME)]
            public string VolIdentifier;

            /// <summary>
            /// This is the only constructor, so instances are always created with a volume
            /// identifier.
            /// </summary>
            public INPUT_GET_VOLUME_DEVICE_TYPE(string volID)
            {
                Authentication = new AUTHENTICATION();
                MagicNumber = MAGIC_NUMBER;
                VolIdentifier = volID;
            }
        }

        #endregion


        #region DirectoriesInPolicy2Struct

        /// <summary>
        /// Function number 0xB9B.
        /// </summary>
        public static uint DIRECTORIES_IN_POLICY2 = Kernel32.CTL_CODE(
                    SDT,
                    0x018 + SIB + 2, Kernel32.METHOD_BUFFERED, 2);


        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_DIRECTORIES_IN_POLICY2
        {
            public const uint MAGIC_NUMBER = 0xC33A7F80;
            /// <summary>
            /// Selector values for ControlCode, compared by equality.
            /// </summary>
            public const uint SET_DIRECTORIES_LIST = 0x00000001;
            public const uint GET_DIRECTORIES_LIST = 0x00000002;
            public const uint REMOVE_DIRECTORIES = 0x00000003;
            public const uint CLEAR_DIRECTORIES_LIST = 0x00000004;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;
            public Guid PolicyGuid;
            public uint ControlCode;
            public uint EntriesInBuffer;

            /// <summary>
            /// Header size, including the authentication block, plus one DirectoryPolicyInfo2 per
            /// entry, for a request that carries its entries after the header. RequestSize(0)
            /// returns the header alone.
            /// </summary>
            public static int RequestSize(uint numStructs)
            {
                int header = Marshal.SizeOf(typeof(IOCTL.INPUT_DIRECTORIES_IN_POLICY2));
                int payload = Marshal.SizeOf(typeof(DirectoryPolicyInfo2)) * (int)numStructs;

                return header + payload;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public class OUTPUT_DIRECTORIES_IN_POLICY2
        {
            public uint DriverEntries;
            public uint EntriesInBuffer;

            /// <summary>
            /// An 8-byte header of two uints plus numStructs DirectoryPolicyInfo2 records. For
            /// example, ReturnSize(2) = 8 + 2 × SizeOf(DirectoryPolicyInfo2).
            /// </summary>
            public static int ReturnSize(uint numStructs)
            {
                return Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2)) + Marshal.SizeOf(typeof(DirectoryPolicyInfo2)) * (int)numStructs;
            }
        }

        #endregion

        #region RemovableMediaPolicy2

        /// <summary>
        /// Function number 0xB9C.
        /// </summary>
        public static uint REMOVABLE_MEDIA_POLICY2 = Kernel32.CTL_CODE(
                    SDT,
                    0x019 + SIB + 2, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential)]
        public class INPUT_REMOVABLE_MEDIA2
        {
            public const uint MAGIC_NUMBER = 0x409113C0;

            public AUTHENTICATION Authentication = new AUTHENTICATION();
            public uint MagicNumber = MAGIC_NUMBER;

            public uint EncryptRemovable = 0;          // encrypt (0), allow (1), block (2) removable media
            public Guid PolicyGuid = Guid.Empty;
            public uint VolumeInitialState = 1;
            public uint AlwaysCompleteRSDLookupEarly = 1;
         }

        #endregion

        #region EmailProgramPath
        /// <summary>
        /// Function number 0x020 + 0xB81 + 2 = 0xBA3.
        /// </summary>
        public static uint EMAIL_PROGRAM_PATH = Kernel32.CTL_CODE(
                    SDT,
                    0x020 + SIB + 2, Kernel32.METHOD_BUFFERED, 2);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_EMAIL_PROGRAM_INFO
        {
            public const uint STDT_EMAIL_PROGRAM_MAGIC_NUMBER = 0xB0A04878;
            
            public AUTHENTICATION Authentication = new AUTHENTICATION();

            public uint MagicNumber = STDT_EMAIL_PROGRAM_MAGIC_NUMBER;
            public uint Function = 0;
            public uint NumberOfEntriesToReturn = 0;

            /// <summary>
            /// Under CharSet.Unicode each char is 2 bytes, so the path field is 520 bytes inline.
            /// The array allocated here matches SizeConst.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
            public char[] PathExeName = new char[260];
        }

        /// <summary>
        /// The reply reuses the same 260-character inline path field after two uint counters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_EMAIL_PROGRAM_INFO
        {
            public uint NumberOfEntriesReturned = 0;
            public uint NumberOfEntriesInDriver = 0;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
            public char[] PathExeName = new char[260];
        }

        #endregion

        #region MapVolumeLetter
        /// <summary>
        /// The layout starts with MagicNumber, with no AUTHENTICATION block before it, so its
        /// offsets differ from every other request here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_MAP_VOLUME_LETTER
        {
            public const uint MAGIC_NUMBER = 0xC8A3512C;
            public uint MagicNumber = MAGIC_NUMBER;
            /// <summary>
            /// With CharSet.Unicode, DriveLetter marshals as one 2-byte character.
            /// </summary>
            public char DriveLetter;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEFINE.FULLY_QUALIFIED_FILENAME)]
            public string MountPath;

        }
        #endregion

        #region Cmd
        /// <summary>
        /// Operation codes of the events the driver queues for the service (OUTPUT_EVENT_TO_USER
        /// Operation); the values are DEFINE's OPERATION_ codes.
        /// </summary>
        public static class Cmd
        {
            public const uint OPERATION_ENCRYPT = DEFINE.OPERATION_ENCRYPT;
            public const uint OPERATION_DECRYPT = DEFINE.OPERATION_DECRYPT;
            public const uint OPERATION_FILE_LOOKUP = DEFINE.OPERATION_FILE_LOOKUP;
            public const uint OPERATION_FILE_CLOSE = DEFINE.OPERATION_FILE_CLOSE;
            public const uint OPERATION_STREAM_LOOKUP = DEFINE.OPERATION_STREAM_LOOKUP;
            public const uint OPERATION_STREAM_CLOSE = DEFINE.OPERATION_STREAM_CLOSE;
            public const uint OPERATION_TOO_NEW_HEADER = DEFINE.OPERATION_TOO_NEW_HEADER;
            public const uint OPERATION_POLICY_OR_PASSWORD_CHANGE = DEFINE.OPERATION_POLICY_CHANGE;
            public const uint OPERATION_VOLUME_LOOKUP = DEFINE.OPERATION_VOLUME_LOOKUP;
            public const uint OPERATION_VOLUME_CLOSE = DEFINE.OPERATION_VOLUME_CLOSE;
            public const uint OPERATION_RENAME_ALLOWED_LOOKUP = DEFINE.OPERATION_RENAME_ALLOWED_LOOKUP;
            public const uint OPERATION_RENAME_STREAM_HEADER_UPDATE = DEFINE.OPERATION_RENAME_STREAM_HEADER_UPDATE;
            public const uint OPERATION_HEARTBEAT = DEFINE.OPERATION_HEARTBEAT;
        }
        #endregion
    }
}
