/*
 * Defines integer result codes in three families: small S_ success values, codes in the 0xA00E0000
 * to 0xA00EFFFF block, and Windows system error numbers used as status codes. The block codes do
 * not fit in an int, so each is reinterpreted with unchecked and stored as a negative number.
 * IS_STERR tells whether a value belongs to that block by casting it back to uint. Some values
 * repeat across and within families, so a bare number does not always identify one name.
 */
namespace DALTALIX
{
    #region Class: Error
    /// <summary>
    /// Identifies methods to return when there is a secure function error
    /// </summary>
    public class Error
    {
        /// <summary>
        /// Zero to two lie below the block, so IS_STERR returns false for them; these values also
        /// equal Success, InvalidFunction and FileNotFound further down.
        /// </summary>
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int S_ALREADYLOADED = 2;

                //General error codes
        public const int ZESC_ERR_PARAMETER = unchecked((int)0xA00E0001);
        /// <summary>
        /// Without unchecked this cast of a constant above int.MaxValue would not compile; for
        /// example 0xA00E0001 is stored as -1609695231.
        /// </summary>
        public const int ZESC_ERR_DATA_LENGTH = unchecked((int)0xA00E0002);
        public const int ZESC_ERR_KEY_LENGTH = unchecked((int)0xA00E0003);
        public const int ZESC_ERR_PAD_CHARACTER = unchecked((int)0xA00E0004);
        public const int ZESC_ERR_HEX_CHARACTER = unchecked((int)0xA00E0005);
        public const int ZESC_ERR_INSUFFICIENT_MEMORY = unchecked((int)0xA00E0006);
        public const int ZESC_ERR_HASH_FAILED = unchecked((int)0xA00E0007);

        //File System error codes
        public const int ZESC_FILE_NOT_FOUND = unchecked((int)0xA00E0008);
        /// <summary>
        /// The block values are not contiguous, since after 0x0008 this group starts at 0x0012, so
        /// a new code has to be checked against every existing value rather than taken as the next
        /// number.
        /// </summary>
        public const int ZESC_FSFD_OPEN_FAILED = unchecked((int)0xA00E0012);
        public const int ZESC_FSFD_WRITE_FAILED = unchecked((int)0xA00E0013);
        public const int ZESC_FSFD_READ_FAILED = unchecked((int)0xA00E0014);

        //file system error codes 2
        public const int ERR_VERSION_MISMATCH = unchecked((int)0xA00E0020);
        public const int ERR_LABEL_MISMATCH = unchecked((int)0xA00E0021);
        public const int ZESC_FSFD_DELETE_FAILED = unchecked((int)0xA00E0101);

        //File I/O error codes
        public const int ZESC_FIO_FILE_IO_FAILED = unchecked((int)0xA00E0102);
        public const int ZESC_FIO_DIRECTORY_ACCESS_FAILED = unchecked((int)0xA00E0103);
        public const int ZESC_FIO_ENCRYPT_FAILED = unchecked((int)0xA00E0104);
        /// <summary>
        /// Same value as ZESC_FIO_ENCRYPT_FAILED, so both names compare equal and cannot both
        /// appear as case labels in one switch.
        /// </summary>
        public const int ERR_ENCRYPTFAILED = unchecked((int)0xA00E0104);
        public const int ZESC_FIO_DECRYPT_FAILED = unchecked((int)0xA00E0105);
        /// <summary>
        /// Shares 0xA00E0105 with ZESC_FIO_DECRYPT_FAILED in the same way.
        /// </summary>
        public const int ERR_DECRYPTFAILED = unchecked((int)0xA00E0105);
        public const int ZESC_FIO_SIG_FAILED = unchecked((int)0xA00E0106);
        public const int ZESC_FIO_SIG_CHECK_FAILED = unchecked((int)0xA00E0107);
        public const int ZESC_FIO_LIC_VERSION_ERROR = unchecked((int)0xA00E0108);
        public const int ZESC_FIO_STORED_MISMATCH = unchecked((int)0xA00E0109);
        public const int ZESC_FIO_CANT_RETRIEVE_STORED = unchecked((int)0xA00E010A);
        public const int ZESC_FIO_CANT_OPEN_DIAG_FILE = unchecked((int)0xA00E010B);
        public const int ZESC_FIO_CANT_MAKE_DIAG_CRYPT_KEY = unchecked((int)0xA00E010C);
        public const int ZESC_FIO_DIAG_DATA_ENCRYPTION_FAILED = unchecked((int)0xA00E010D);
        public const int ZESC_FIO_DIAG_KEY_ENCRYPTION_FAILED = unchecked((int)0xA00E010E);
        public const int ZESC_FIO_DIAG_KEY_DECRYPTION_FAILED = unchecked((int)0xA00E010F);
        public const int ZESC_FIO_CANT_WRITE_DIAG_FILE = unchecked((int)0xA00E0110);
        public const int ZESC_FIO_CANT_READ_DIAG_FILE = unchecked((int)0xA00E0111);
        public const int ZESC_FIO_BAD_DIAG_FILE_VERSION = unchecked((int)0xA00E0112);
        public const int ZESC_FIO_BAD_DIAG_FILE = unchecked((int)0xA00E0113);
        public const int ZESC_FIO_DIAG_KEY_MISSING = unchecked((int)0xA00E0114);
        public const int ZESC_FIO_ZIP_FAILED = unchecked((int)0xA00E0115);
        public const int ZESC_FIO_UNZIP_FAILED = unchecked((int)0xA00E0116);

        //hash functions error codes
        public const int ZESC_HASH_NOT_FIPS = unchecked((int)0xA00E0120);

        ///public key functions error codes
        public const int ZESC_BAD_PUBLIC_KEY_FORMAT = unchecked((int)0xA00E0130);
        //private key functions error codes
        public const int ZESC_BAD_PRIVATE_KEY_FORMAT = unchecked((int)0xA00E0131);

        //license support
        //checkfile error codes
        public const int ERR_HEADER_SIZE = unchecked((int)0xA00E0140);
        /// <summary>
        /// These license codes still fall inside the block, so IS_STERR accepts them.
        /// </summary>
        public const int ERR_GLOB_SIZE = unchecked((int)0xA00E0141);
        public const int ERR_HEADER_VERSION = unchecked((int)0xA00E0142);
        public const int ERR_FILE_SIZE = unchecked((int)0xA00E0143);
        public const int ERR_FILE_EMPTY = unchecked((int)0xA00E0144);

        // Status codes of the command handlers and the engine (Windows system error codes)
        public const int Success = 0;
        /// <summary>
        /// Unlike the block codes these are small positive numbers, apart from SecurityFailure, and
        /// none of them pass IS_STERR.
        /// </summary>
        public const int InvalidFunction = 1;
        public const int FileNotFound = 2;
        public const int PathNotFound = 3;
        public const int AccessDenied = 5;
        public const int BadFormat = 11;
        public const int GeneralFailure = 31;
        public const int NotSupported = 50;
        public const int InvalidParameter = 87;
        public const int TimedOut = 1460;
        public const int NotFound = 1168;
        public const int NotEncrypted = 6007;
        public const int RemotingFailure = 1726;
        /// <summary>
        /// A password or key was refused (the cleanup tool reads this as failed authentication).
        /// </summary>
        public const int SecurityFailure = -916;

        /// <summary>
        /// Casting to uint maps the negative stored codes back to their hexadecimal values:
        /// -1609695231 becomes 0xA00E0001 and passes, while SecurityFailure, -916, becomes
        /// 0xFFFFFC6C, above the upper bound, and fails, as does any non-negative value, which
        /// stays below 0xA00E0000.
        /// </summary>
        public static bool IS_STERR(int hr) { return ((uint)hr >= 0xA00E0000 && (uint)hr <= 0xA00EFFFF); }
    }
    #endregion
}
