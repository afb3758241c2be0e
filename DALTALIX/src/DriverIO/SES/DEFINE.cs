/*
 * Defines the numeric codes shared by the client and the driver. Operation codes, status values,
 * access instructions, event flags and list-function codes are all plain uint constants. The IOCTL
 * request records store them in their uint fields. Several groups reuse the same small numbers: 0
 * and 1, for example, appear as a status, an access value and a volume state. A value is therefore
 * read by the field that holds it, not by the value alone.
 */
namespace DALTALIX.DriverIO.SES
{
    using DALTALIX.Native.Win32.user;
    using Kernel32 = DALTALIX.Native.Win32.kernel;

    public class DEFINE
    {
        #region INVALID_HANDLE_VALUE
        /// <summary>
        /// Declared as long so it can be assigned directly to the 8-byte handle fields of the
        /// request records, such as INPUT_REGISTER_MODIFY_EVENT.hEventHandle, which use it as their
        /// default.
        /// </summary>
        public const long INVALID_HANDLE_VALUE = -1;
        #endregion

        #region Operation
        /// <summary>
        /// Sequential codes compared by equality, not bit flags. They run from 0x01 to 0x0E with no
        /// 0x08 entry.
        /// </summary>
        public const uint OPERATION_ENCRYPT = 0x00000001;
        public const uint OPERATION_DECRYPT = 0x00000002;
        public const uint OPERATION_FILE_LOOKUP = 0x00000003;
        public const uint OPERATION_FILE_CLOSE = 0x00000004;
        public const uint OPERATION_STREAM_LOOKUP = 0x00000005;
        public const uint OPERATION_STREAM_CLOSE = 0x00000006;
        public const uint OPERATION_TOO_NEW_HEADER = 0x00000007;
        public const uint OPERATION_POLICY_CHANGE = 0x00000009;
        public const uint OPERATION_VOLUME_LOOKUP = 0x0000000A;
        public const uint OPERATION_VOLUME_CLOSE = 0x0000000B;
        public const uint OPERATION_RENAME_ALLOWED_LOOKUP = 0x0000000C;
        public const uint OPERATION_RENAME_STREAM_HEADER_UPDATE = 0x0000000D;
        public const uint OPERATION_HEARTBEAT = 0x0000000E;
        #endregion

        #region IMAGE_NAME_SIZE
        public const int IMAGE_NAME_SIZE = 128;
        #endregion

        #region FULLY_QUALIFIED_FILENAME
        /// <summary>
        /// Used as the ByValTStr SizeConst for VolIdentifier and MountPath, so it counts
        /// characters. Under CharSet.Unicode that is 2048 bytes inline.
        /// </summary>
        public const int FULLY_QUALIFIED_FILENAME = 1024;
        #endregion


        #region EVENT_FLAGS_
        /// <summary>
        /// Single-bit values meant to be OR'd into one uint, for example GIVE_PROCESS_INFORMATION |
        /// SEND_VOLUME_LOOKUPS = 0x5. The low nibble and the 0x1000–0x8000 bits do not overlap.
        /// </summary>
        public const uint EVENT_FLAGS_GIVE_PROCESS_INFORMATION = 0x00000001;
        public const uint EVENT_FLAGS_POLICY_CHANGE_NOTIFY = 0x00000002;
        public const uint EVENT_FLAGS_SEND_VOLUME_LOOKUPS = 0x00000004;
        public const uint EVENT_FLAGS_SEND_TOO_NEW_HEADER_EVENT = 0x00000008;
        public const uint EVENT_FLAGS_FORCE_VOLUME_TOO_NEW_HEADER = 0x00001000;
        public const uint EVENT_FLAGS_FORCE_DIR_TOO_NEW_HEADER = 0x00002000;
        public const uint EVENT_FLAGS_FORCE_FILE_TOO_NEW_HEADER = 0x00004000;
        public const uint EVENT_FLAGS_FORCE_STREAM_TOO_NEW_HEADER = 0x00008000;
        #endregion

        #region EVENT_STATUS_
        /// <summary>
        /// Status codes 0–3, compared by equality. The STREAM_HANDLE_ and STREAM_HEADER_UPDATE_
        /// groups use the same numbers.
        /// </summary>
        public const uint EVENT_STATUS_OK = 0x00000000;
        public const uint EVENT_STATUS_NEED_BIGGER = 0x00000001;
        public const uint EVENT_STATUS_NO_ENTRY = 0x00000002;
        public const uint EVENT_STATUS_MODIFICATION_FAILED = 0x00000003;
        #endregion

        #region Client To Driver
        /// <summary>
        /// The instruction codes sit in the 0x1001–0x1009 range. ACCESS_ALLOW and ACCESS_IGNORE are
        /// 0 and 1, outside that range.
        /// </summary>
        public const uint GLOB_IS_CURRENT = 0x00001001;
        public const uint FIRST_TIME_ENCRYPTION = 0x00001002;
        public const uint USE_NEW_STREAM_GLOB_REENCRYPT = 0x00001003;
        public const uint USE_NEW_CLIENT_DATA = 0x00001004;
        public const uint CAN_NOT_CRYPTO = 0x00001007;
        public const uint ACCESS_DENY = 0x00001008;
        public const uint ACCESS_RAW = 0x00001009;
        public const uint ACCESS_ALLOW = 0x00000000;
        public const uint ACCESS_IGNORE = 0x00000001;
        #endregion

        #region STREAM_HANDLE_STATUS_
        public const uint STREAM_HANDLE_STATUS_OK = 0x00000000;
        public const uint STREAM_HANDLE_NEED_BIGGER = 0x00000001;
        public const uint STREAM_HANDLE_NO_ENTRY = 0x00000002;
        public const uint STREAM_HANDLE_MODIFICATION_FAILED = 0x00000003;
        #endregion

        #region VOLUME_ACCESS
        /// <summary>
        /// Enumerated states, not flags. No value 5 is defined, so arithmetic over this range must
        /// not assume it is contiguous.
        /// </summary>
        public const uint VOLUME_ACCESS_UNDEFINED = 0x00000000;
        public const uint VOLUME_ACCESS_READ_ONLY = 0x00000001;
        public const uint VOLUME_ACCESS_FULL = 0x00000002;
        public const uint VOLUME_ACCESS_IGNORE = 0x00000003;
        public const uint VOLUME_ACCESS_DENY_ALL = 0x00000004;

        public const uint VOLUME_ACCESS_QUASI_IGNORE = 0x00000006;
        public const uint VOLUME_ACCESS_ONLY_ENCRYPT_WRITES = 0x00000007;
        #endregion
        #region VOLUME_HANDLE_STATUS_
        public const uint VOLUME_HANDLE_STATUS_OK = 0x00000000;
        public const uint VOLUME_HANDLE_NEED_BIGGER = 0x00000001;
        public const uint VOLUME_HANDLE_NO_ENTRY = 0x00000002;
        #endregion

        #region RENAME_ALLOWED_STATUS_
        /// <summary>
        /// RENAME_ALLOW and RENAME_DENY use 0xA and 0xB, so they cannot be confused with the 0–2
        /// status codes in the same region.
        /// </summary>
        public const uint RENAME_ALLOW = 0x0000000A;
        public const uint RENAME_DENY = 0x0000000B;
        public const uint RENAME_ALLOWED_STATUS_OK = 0x00000000;
        public const uint RENAME_ALLOWED_NEED_BIGGER = 0x00000001;
        public const uint RENAME_ALLOWED_NO_ENTRY = 0x00000002;
        #endregion

        #region STREAM_HEADER_UPDATE_STATUS_
        public const uint STREAM_HEADER_UPDATE_STATUS_OK = 0x00000000;
        public const uint STREAM_HEADER_UPDATE_NEED_BIGGER = 0x00000001;
        public const uint STREAM_HEADER_UPDATE_NO_ENTRY = 0x00000002;
        public const uint STREAM_HEADER_UPDATE_MODIFICATION_FAILED = 0x00000003;
        #endregion

        #region STDT_EMAIL_DIR_TYPE_
        public const uint STDT_EMAIL_DIR_TYPE_NONE = 0x00000000;
        public const uint STDT_EMAIL_DIR_TYPE_GROUPWISE = 0x00000001;
        public const uint STDT_EMAIL_DIR_TYPE_OUTLOOK = 0x00000002;
        public const uint STDT_EMAIL_DIR_TYPE_SHARED_GW = 0x00000003;
        #endregion

        #region STDT Email program exclusion
        /// <summary>
        /// Function selectors 1–4, compared by equality.
        /// </summary>
        public const uint EMAIL_PROGRAM_FUNCTION_ADD        = 0x00000001;
        public const uint EMAIL_PROGRAM_FUNCTION_REMOVE     = 0x00000002;
        public const uint EMAIL_PROGRAM_FUNCTION_CLEAR_ALL  = 0x00000003;
        public const uint EMAIL_PROGRAM_GET_LIST            = 0x00000004;
        #endregion
    }
}
