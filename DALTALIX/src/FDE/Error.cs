/*
 * Gives every failure in the product a fixed int code, with zero meaning success and almost every
 * other value negative, and turns any code back into text for logs and dialogs. The constants are
 * grouped into numeric bands by subsystem, and ErrorList pairs each code with its symbolic name
 * and a description. ErrorMsg hands a code to StringTranslation.Find over ErrorList and formats
 * the result as lowercase hex, adding the name and description only when an entry comes back.
 * Adding a code therefore takes two steps, a new constant and a matching ErrorList entry; without
 * the entry ErrorMsg prints the bare hex value only.
 */
using System;

#pragma warning disable 1591

namespace DALTALIX.FDE
{
    /// <summary>
    /// Summary description for Error.
    /// </summary>
	public static class Error
	{

        /// <summary>
        /// Zero is the only success value here, so ErrorMsg(0) gives "0x0, BERR_OK - Function
        /// successful". Because these are const fields, each value is copied into every calling
        /// assembly at compile time, so renumbering any code in this class needs those callers
        /// rebuilt to stay in step.
        /// </summary>
        public const int BERR_OK = 0;
		/// <summary>
		/// Negative codes print in two's-complement hex, so ErrorMsg(-1) starts with 0xffffffff and
		/// ErrorMsg(-2) with 0xfffffffe; the low hex digits, not the leading f's, tell the codes
		/// apart.
		/// </summary>
		public const int BERR_NOK = -1;
		public const int BERR_BADPTR = -2;
		/// <summary>
		/// For -2 to -19 the ErrorList description repeats the name before its text, so
		/// ErrorMsg(-3) reads "0xfffffffd, BERR_DISKFULL - BERR_DISKFULL: Disk volume full", with
		/// the name printed twice.
		/// </summary>
		public const int BERR_DISKFULL = -3;
		public const int BERR_DOSNOSHARE = -4;
		public const int BERR_INTERNAL = -5;
		public const int BERR_INVFILENAME = -6;
		public const int BERR_INVFILETYPE = -7;
		public const int BERR_INVPARAM = -8;
		public const int BERR_INVPATHNAME = -9;
		public const int BERR_INVRESID = -10;
		public const int BERR_MEMALLOC = -11;
		public const int BERR_NETWORK = -12;
		public const int BERR_NOACCESS = -13;
		public const int BERR_NOTHING = -14;
		public const int BERR_NO_RM_DRIVER = -15;
		public const int BERR_NOEXIST = -16;
		public const int BERR_NOTEMPPATH = -17;
		public const int BERR_TODO = -18;
		/// <summary>
		/// The int carries only -19, and ErrorMsg has no parameter for an OS error number, so any
		/// such number has to travel beside this code to be reported.
		/// </summary>
		public const int BERR_OS = -19;
		/// <summary>
		/// From -20 on, the ErrorList descriptions drop the repeated name, so ErrorMsg(-20) reads
		/// "0xffffffec, BERR_TIMEOUT - Operation could not be completed within timeout period".
		/// </summary>
		public const int BERR_TIMEOUT = -20;
		public const int BERR_VERSION = -21;
		/// <summary>
		/// Stays at -22 while BERR_DEVICE_MISSING has its own value, -216, so the two never compare
		/// equal.
		/// </summary>
		public const int BERR_NOVXD = -22;
		public const int BERR_TOOLARGE = -23;
		/// <summary>
		/// Shares -24 with BERR_BUFFER_OVERFLOW on the next line. An int comparison cannot tell the
		/// two apart, a switch listing both as case labels fails to compile with a duplicate-label
		/// error, and ErrorList holds two entries for -24, so ErrorMsg(-24), 0xffffffe8, can name
		/// only the entry that StringTranslation.Find returns.
		/// </summary>
		public const int BERR_WRITECACHE = -24;
        /// <summary>
        /// Same value as BERR_WRITECACHE, so any branch that tests for this code also fires for
        /// that one.
        /// </summary>
        public const int BERR_BUFFER_OVERFLOW = -24;
		/// <summary>
		/// Separate from BERR_WRONG_PWD (-103), whose ErrorList text also speaks of an incorrect
		/// password; the numbers differ, so a check for one does not catch the other.
		/// </summary>
		public const int BERR_INV_PASSWORD = -25;
		public const int BERR_CONTROL = -26;
		public const int BERR_UNKNOWN_USER = -27;
		public const int BERR_NOSYSDATA = -28;
		public const int BERR_UNKNOWN_APP = -29;
		/// <summary>
		/// ErrorMsg does not map unlisted values to this code; for a value with no ErrorList entry
		/// it returns only the hex form, for example "0x7b" for 123.
		/// </summary>
		public const int BERR_INVALID_CODE = -30;			// an unknown code was passed
		public const int BERR_DISK_ABSACCESS = -31;
		public const int BERR_RESOURCE = -32;
		public const int BERR_INVALIDDCB = -33;
		public const int BERR_LOAD_FAILED = -34;
		public const int BERR_BAD_INTERFACE = -35;
		public const int BERR_NO_DEFAULT = -36;
		public const int BERR_NOMS = -37;			// The Communication Mailslot hasn't been created yet
		/// <summary>
		/// Three separate PIN failure codes exist: this one, BERR_INV_PIN (-100) and
		/// BERR_PIN_VERIFY_FAILED (-405). They are distinct ints, so handling one does not cover
		/// the others.
		/// </summary>
		public const int BERR_WRONG_PIN = -38;
		/// <summary>
		/// Distinct from BERR_CARD_READER_INIT (-64), so a reader that is absent and a reader that
		/// fails to start give different values.
		/// </summary>
		public const int BERR_NO_CARD_READER = -39;

		/// <summary>
		/// Opens the -40 to -51 band for client load and GetProc failures. Only
		/// BERR_GETPROC_NSS_NW_INITAUTH has a description in ErrorList; the rest have an empty one,
		/// so ErrorMsg(-40) returns "0xffffffd8, BERR_LOAD_NW_CLIENT - " with nothing after the
		/// dash.
		/// </summary>
		public const int BERR_LOAD_NW_CLIENT = -40;
		public const int BERR_GETPROC_NSS_NW_INITAUTH = -41;		// specific GetProc() failures
		public const int BERR_GETPROC_NSS_NW_AUTHTEMP = -42;
		public const int BERR_GETPROC_NSS_NW_CHGPWD = -43;
		public const int BERR_GETPROC_NSS_NW_GETNLM = -44;
		/// <summary>
		/// The NT group starts here at -45, right after the four NW GetProc codes, so the two
		/// families are told apart by range: -40 to -44 and -45 to -51.
		/// </summary>
		public const int BERR_LOAD_NT_CLIENT = -45;
		public const int BERR_GETPROC_NSS_NT_INITAUTH = -46;
		public const int BERR_GETPROC_NSS_NT_AUTHTEMP = -47;
		public const int BERR_GETPROC_NSS_NT_CHGPWD = -48;
		public const int BERR_GETPROC_NSS_NT_LOGOUT = -49;
		public const int BERR_GETPROC_NSS_NT_GETDOMAIN = -50;
		public const int BERR_GETPROC_NSS_NT_AUTHSMRT = -51;

		/// <summary>
		/// Registry failures take -52 to -59 as one unbroken run. In ErrorList only
		/// BERR_REG_OPEN_KEY has a description, and it is the group label, so ErrorMsg(-53) ends in
		/// an empty description: "0xffffffcb, BERR_REG_SET_KEY - ".
		/// </summary>
		public const int BERR_REG_OPEN_KEY = -52;		// registry errors
		public const int BERR_REG_SET_KEY = -53;
		public const int BERR_REG_DELETE_KEY = -54;
		public const int BERR_REG_CLOSE_KEY = -55;
		public const int BERR_REG_SET_VALUE = -56;
		public const int BERR_REG_ENUM_KEY = -57;
		public const int BERR_REG_CREATE_KEY = -58;
		public const int BERR_REG_QUERY_VALUE = -59;

        
        /// <summary>
        /// Declared ahead of -60 though its value, -72, belongs after BERR_CHALLENGE_CODE_LEN
        /// (-71). Callers see only the number, so when picking a new code in this block, scan every
        /// value rather than taking the last line plus one; -60 to -81 are all taken.
        /// </summary>
        public const int BERR_INF_FILE_INVALID = -72;
		public const int BERR_SET_PASSWORD_MASK = -60;
		public const int BERR_SET_RDBM_FLAG = -61;
		public const int BERR_SET_MASTER_KEY = -62;
		public const int BERR_CPP_NEW = -63;			// a 'new' failed
		public const int BERR_CARD_READER_INIT = -64;	// couldn't init smartcard reader
		/// <summary>
		/// Distinct from BERR_FINGER_SCANNER_INIT (-110), so a reader that is missing and one that
		/// fails to start are reported apart.
		/// </summary>
		public const int BERR_NO_FINGERPRINT_READER = -65;
		public const int BERR_CREATE_PROCESS = -66;		// a CreateProcess() failed
		public const int BERR_CHALLENGE_FAILED = -67;	// non-matching challenge/response codes
		public const int BERR_CHALLENGE_CODE_GEN_FAIL = -68;	// problem generating challenge code
		public const int BERR_CRM_CRYPTO_INIT = -69;	// problem generating response code
		public const int BERR_RANDOM_SEED_GEN = -70;	// problem generating random seed
		/// <summary>
		/// Has an empty ErrorList description, so ErrorMsg(-71) shows only hex and name.
		/// </summary>
		public const int BERR_CHALLENGE_CODE_LEN = -71;

        /// <summary>
        /// Completes the INF-file pair with BERR_INF_FILE_INVALID (-72), which is declared further
        /// up.
        /// </summary>
        public const int BERR_INF_FILE_ERROR = -73;
        public const int BERR_ALG_INCOMPAT = -74;
        public const int BERR_ALG_MISSING_COMPONENT = -75;
        /// <summary>
        /// The int itself carries no DAL detail; ErrorMsg prints only the fixed text listed for
        /// -76.
        /// </summary>
        public const int BERR_DALRESULT = -76;		// there'll be a DALResult variable which contains DAL error information
        /// <summary>
        /// Listed before -77 though its value is one lower. Distinct from BERR_NO_ADMIN (-301),
        /// whose ErrorList text also speaks of administrator rights, so a caller that tests for one
        /// admin failure does not see the other.
        /// </summary>
        public const int BERR_ACCESS_DENIED = -78;	// user is not an administrator
        public const int BERR_USER_CANCELLED = -77;	// user caused a premature abort
        public const int BERR_ALG_ALREADY_DEFINED = -79;
        /// <summary>
        /// Has an empty ErrorList description, so ErrorMsg(-80) reads "0xffffffb0, BERR_UNKNOWN -
        /// ".
        /// </summary>
        public const int BERR_UNKNOWN = -80;
        public const int BERR_ZERO_PIN = -81;   // found a zero-PIN card
        public const int BERR_DIALOG_CREATE = -82;  // any dialog creating error
        public const int BERR_INSTALL_PATH = -83;   // SyGetInstallPath() failed
        /// <summary>
        /// The password policy codes run -84 to -95 plus -97, one per rule, so a checker can report
        /// exactly which rule failed; -96 in between is a PIN rule, not a password rule.
        /// </summary>
        public const int BERR_PWD_SHORT = -84;  // user-supplied pwd too short
        public const int BERR_PWD_LONG = -85;   // user-supplied pwd too long
        public const int BERR_PWD_ALL_ALPHAS = -86; // pwd contains all alphas
        public const int BERR_PWD_ALL_NUMERICS = -87;   // pwd contains all numerics
        public const int BERR_PWD_REPEATING_PAIRS = -88;    // pwd contains repeating pairs
        public const int BERR_PWD_REPEATING_TRIPLES = -89;    // pwd contains repeating triples
        public const int BERR_PWD_REPEATING_QUADS = -90;    // pwd contains repeating quads
        public const int BERR_PWD_NUMERIC_REUSED = -91;  // numeric reused in password
        public const int BERR_PWD_ALPHA_REUSED = -92;   // alphabetic reused in password
        public const int BERR_PWD_CASE_SHIFTS = -93;    // incorrect # case shifts in pwd
        public const int BERR_PWD_USER_ID = -94;    // pwd contains user ID
        public const int BERR_PWD_REVERSE_USER_ID = -95;    // pwd contains reversed user ID
        /// <summary>
        /// Distinct from BERR_PIN_LENGTH (-99), which covers any invalid length, so a check for -96
        /// does not catch -99.
        /// </summary>
        public const int BERR_PIN_SHORT = -96;  // PIN less then 4 characters
        /// <summary>
        /// Carries the password band on after the PIN code at -96. Reuse of an old password is
        /// reported here, not under BERR_PWD_PROHIBITED (-250).
        /// </summary>
        public const int BERR_PWD_USE_OLD_PWD = -97;    // pwd has been used before
        public const int BERR_ALGORITHM_LOAD = -98; // privacy enc DLL couldn't load
        public const int BERR_PIN_LENGTH = -99; // entered PIN is invalid length
        public const int BERR_INV_PIN = -100;    // entered PIN incorrect for card
        public const int BERR_SMARTCARD_NO_SERIAL = -101;    // no serial number on card
        public const int BERR_SMARTCARD_READWRITE = -102;   // generic card read/write error
        public const int BERR_WRONG_PWD = -103;     // the user supplied an incorrect password
        /// <summary>
        /// Fingerscan codes run -104 to -111. The ErrorList texts tie -104 to -107 to the
        /// fingerscan API and -108 to -111 to the scanned finger, the scanner and the user.
        /// </summary>
        public const int BERR_UNKNOWN_DEVICE_SPECIFIED = -104;  // unknown fingerscan device requested
        public const int BERR_FINGERSCAN_NOT_SUPPORTED = -105;  // requested fingerscan functionality not supported
        public const int BERR_FINGERSCAN_UNKNOWN_ERROR = -106;  // unknown error returned from fingerscan API
        public const int BERR_FINGERSCAN_ARG_INVALID = -107;    // invalid arg passed to fingerscan API
        public const int BERR_FINGER_COULDNT_VERIFY = -108; // Known user, but finger not matched
        public const int BERR_FINGER_BAD_QUALITY = -109; // Scanned finger image too low quality to use
        public const int BERR_FINGER_SCANNER_INIT = -110;   // couldn't initialise finger scanner hardware
        public const int BERR_NOT_FINGERSCAN_USER = -111;   // non-fingerscan user tried to log on as one
        public const int BERR_NO_SERVER_AVALIBLE = -112;    // could not find any of the registered servers
        /// <summary>
        /// Distinct from BERR_FORCE_SHUTDOWN (-122), which ErrorList ties to too many failed
        /// logons, so callers can tell a chosen shutdown from an enforced one by value.
        /// </summary>
        public const int BERR_USER_SHUTDOWN = -113; // user wants to shut down Windows
        public const int BERR_LOCAL_USER_UPDATE = -114; // Local user update failed
        public const int BERR_SMARTCARD_INSUFFICIENT = -115;    // insufficient smartcard
        public const int BERR_SMARTCARD_EMPTY = -116;   // nor userid and password on the smartcard
        public const int BERR_NO_SMARTCARD_USERS = -117;   // a scard user was needed, but none found in db
        public const int BERR_NO_FINGERSCAN_USERS = -118;   // a f'scan user was needed, but none found in db
        /// <summary>
        /// Token codes -119 to -121 are separate from the smartcard codes at -101, -102 and -115 to
        /// -117.
        /// </summary>
        public const int BERR_NO_TOKEN_DEVICE = -119;	// no token attached
        public const int BERR_NO_TOKEN_INVALID = -120;   // invalid data on token
        public const int BERR_TOKEN_ERR_MODIFY_PIN = -121;	// cant change pin
        /// <summary>
        /// Last code in the -1 to -122 run; the next group jumps to -150, so no constant here uses
        /// -123 to -149.
        /// </summary>
        public const int BERR_FORCE_SHUTDOWN = -122;		// shutdown machine (max failed logons exceeded)

        /// <summary>
        /// The -150 to -155 band is for the INAC user database and the IDEX names. BERR_LOAD_INAC
        /// (-233) is a separate code for the case where that library cannot be loaded at all.
        /// </summary>
        public const int BERR_IDEX_CANT_OPEN_DATABASE = -150;   // Couldn't open 'INAC' user database
        public const int BERR_IDEX_DATABASE_NOT_FOUND = -151;   // Couldn't find 'INAC' user database
        public const int BERR_IDEX_DATABASE_BAD_PWD = -152; // 'INAC' database access password possibly hacked
        /// <summary>
        /// Separate from BERR_USER_CANCELLED (-77), so a handler for the general cancel does not
        /// see this one.
        /// </summary>
        public const int BERR_IDEX_ENROLMENT_CANCELLED = -153;  // user cancelled finger registration process
        public const int BERR_IDEX_INTERNAL = -154;   // INAC DLL internal error
        public const int BERR_IDEX_TRANSLATE_ERROR = -155; // unknown IDEX error code

        /// <summary>
        /// Stands alone at -156, between the IDEX band and the command-line band.
        /// </summary>
        public const int BERR_ERI_FILE_MISSING = -156;    // ERI is missing (for momentus drives pba init)

        // -160 to 180 are used by Windows Crypto lib for command line processing
        public const int BERR_CMDLINE_INVALID_SWITCH = -169;           // Invalid "/SWITCH" string
        /// <summary>
        /// The command-line codes declared here use -169 to -180, so -157 to -168 hold no constant
        /// in this class.
        /// </summary>
        public const int BERR_CMDLINE_INVALID_ARG = -170;              // Invalid argument for "/SWITCH:ARGUMENT"
        public const int BERR_CMDLINE_AMBIGUOUS = -171;                // Ambiguous switch or argument
        public const int BERR_CMDLINE_ESCAPE_SEQUENCE = -172;          // Unrecognized character escape sequence ('\')
        public const int BERR_CMDLINE_DELIMITER = -173;                // Bad or missing delimiter (bracket, quote, etc)
        public const int BERR_CMDLINE_MISSING = -174;                  // Missing compulsory switch, value or argument
        public const int BERR_CMDLINE_INCOMPAT_SWITCH = -175;          // Incompatible combination of switches
        public const int BERR_CMDLINE_MALFORMED = -176;                // Generic condition caused by parser insanity
        public const int BERR_CMDLINE_NOMOREARG = -177;                // No more argument in this section
        public const int BERR_CMDLINE_ENCRYPTED = -178;                // Script is encrypted
        public const int BERR_CMDLINE_INVALID_CONFIG = -179;           // invalid configuration set
        /// <summary>
        /// ErrorList lists -180 like the other codes in this band, so ErrorMsg(-180) returns
        /// "0xffffff4c, BERR_REBOOT_REQ - reboot required".
        /// </summary>
        public const int BERR_REBOOT_REQ = -180;                       // reboot required

        /// <summary>
        /// -199 and -200 are key errors apart from BERR_CRYPTO_KEYLEN (-701) and
        /// BERR_CRYPTO_FAILURE (-702). ErrorList gives -199, -200 and -702 the same description
        /// text, so only the name in ErrorMsg's output tells them apart.
        /// </summary>
        public const int BERR_KEY_LENGTH = -199;  // Unsupported key length for FDE
        public const int BERR_KEY_INVALID = -200;	        // The key does not match the algorithm
        /// <summary>
        /// -210 to -212 use the DALRESULT names from their comments as ErrorList descriptions, so
        /// ErrorMsg(-210) reads "0xffffff2e, BERR_DAL_NOINIT - DALRESULT_NOT_INITIALIZED".
        /// </summary>
        public const int BERR_DAL_NOINIT = -210;            // DALRESULT_NOT_INITIALIZED
        public const int BERR_DAL_REINIT = -211;            // DALRESULT_ALREADY_INITIALIZED
        public const int BERR_DAL_NOSUPPORT = -212;         // DALRESULT_NOT_SUPPORTED
        /// <summary>
        /// -213 and -214 are unused; this code has an empty ErrorList description.
        /// </summary>
        public const int BERR_NOT_AVAILABLE = -215;
        /// <summary>
        /// Its value is -216, so a comparison against BERR_NOVXD (-22) does not match it. The text
        /// of the comment here is also the ErrorList description that ErrorMsg prints.
        /// </summary>
        public const int BERR_DEVICE_MISSING = -216;        // currently -22 (backwards compat BERR_NOVXD)
        public const int BERR_DEVICE_IO = -217;             // DevIoCtl() failure
        public const int BERR_SANITY = -218;                // Sanity check failure (bad or missing signature)
        public const int BERR_DRV_ENCRYPTED = -219;	        // Operation unsupported on encrypted drives
        public const int BERR_DRV_WITH_OIP = -220;          // Must finish (de/en)crypting drives in progress
        /// <summary>
        /// Distinct from NBX_ERR_DAL (-1006) and BERR_DALRESULT (-76); each DAL code has its own
        /// value.
        /// </summary>
        public const int BERR_DAL = -221;                   // Generic DAL Error
        public const int BERR_DRV_NOT_PLAIN = -222;	        // At least one drive is not plain
        public const int BERR_DAL_ENCRYPT_TRACK = -223;     // en- or decryption of a track failed
        /// <summary>
        /// Closes the -210 to -224 band; -225 to -229 are unused before the load codes at -230.
        /// </summary>
        public const int BERR_PBA_ALREADY_INSTALLED = -224; // PBA already installed

        /// <summary>
        /// Library load failures start at -230; BERR_LOAD_FAILED (-34) and BERR_ALGORITHM_LOAD
        /// (-98) are separate load codes with their own values.
        /// </summary>
        public const int BERR_LOAD_SNMP = -230;		    // Couldn't load B32SNMP.DLL
        public const int BERR_LOAD_NRMCT32 = -231;      // Couldn't load NRM_CT32.DLL
        public const int BERR_LOAD_KERNEL32 = -232;     // Couldn't load KERNEL32.DLL. Hope we never get this!
        public const int BERR_LOAD_INAC = -233;         // Couldn't load INAC.DLL
        /// <summary>
        /// The negative run of load codes ends here at -234; the next constant is +234.
        /// </summary>
        public const int BERR_LOAD_FINGSCAN = -234;     // Couldn't load FINGSCAN.DLL
        /// <summary>
        /// The only positive code in the class, so a test such as ret &lt; 0 does not count it as a
        /// failure. ErrorMsg(234) gives "0xea, BERR_COMPONENT_MISSING - a dll is missing or can not
        /// be loaded", with no leading f's.
        /// </summary>
        public const int BERR_COMPONENT_MISSING = 234;  //a dll is missing or can not be loaded

        // file handling
        public const int BERR_FILE_CREATE = -240;       // File could not be created
        /// <summary>
        /// File handling takes -240 to -243 as one run. ErrorList gives -241, -242 and -243 the
        /// same description text, so only the name in ErrorMsg's output tells open and read
        /// failures from write failures.
        /// </summary>
        public const int BERR_FILE_WRITE = -241;        // File could not be written
        public const int BERR_FILE_OPEN = -242;         // File could not be opened
        public const int BERR_FILE_READ = -243;         // File could not be read

        // LDAP errors
        public const int BERR_PWD_PROHIBITED = -250;    // The specified password is in the disallowed list
        /// <summary>
        /// -250 to -254 overlap the boot-system codes below: -250 to -253 each carry two names and
        /// only -254 is unique.
        /// </summary>
        public const int BERR_USER_NAME_TOO_SHORT = -251;   // The specified username is too short
        public const int BERR_USER_NAME_TOO_LONG = -252;   // The specified username is too long
        /// <summary>
        /// Equal to BERR_ALREADY_INITIALIZED, and distinct from BERR_FORCE_SHUTDOWN (-122), whose
        /// ErrorList text also mentions too many failed logons.
        /// </summary>
        public const int BERR_MAX_INVALID_LOGINS_EXCEEDED = -253;   // The maximum number of login attempts has been exceeded.
        public const int BERR_INVALID_USER_NAME = -254;   // The specified username contains not allowed characters

        /// <summary>
        /// Equal to BERR_PWD_PROHIBITED, just as BERR_SBS_NOT_INSTALLED equals
        /// BERR_USER_NAME_TOO_SHORT, BERR_BOOTSEC_NOT_INSTALLED equals BERR_USER_NAME_TOO_LONG and
        /// BERR_ALREADY_INITIALIZED equals BERR_MAX_INVALID_LOGINS_EXCEEDED. A switch cannot list
        /// both names of a pair, and ErrorMsg(-250), 0xffffff06, prints only one of the two
        /// ErrorList entries.
        /// </summary>
        public const int BERR_SBS_ALREADY_INSTALLED = -250;         // The Boot system is already installed
        public const int BERR_SBS_NOT_INSTALLED = -251;             // The Boot system is not installed
        public const int BERR_BOOTSEC_NOT_INSTALLED = -252;         // The Boot security is not installed
        /// <summary>
        /// Different from BERR_PBA_ALREADY_INSTALLED (-224) and BERR_DAL_REINIT (-211); each
        /// already-done state has its own value.
        /// </summary>
        public const int BERR_ALREADY_INITIALIZED = -253;           // The PBA is already initialized

        /// <summary>
        /// The only code between -255 and -299.
        /// </summary>
        public const int BERR_NO_MORE_DRIVE = -280; // No more drive for repartitioning

        // all errors above this line gotta be ironed out
        public const int BERR_NOT_IMPLEMENTED = -300;
        /// <summary>
        /// -300 to -305 are general status codes; ErrorMsg(-301) reads "0xfffffed3, BERR_NO_ADMIN -
        /// administrator rights required".
        /// </summary>
        public const int BERR_NO_ADMIN = -301;
        /// <summary>
        /// General form of the card-specific BERR_SBS_CARD_ALREADY_EXISTS (-501) and
        /// BERR_FDE_CARD_ALREADY_EXISTS (-503); the values differ, so a check for -302 does not
        /// catch those.
        /// </summary>
        public const int BERR_ALREADY_EXISTS = -302;	// item already exists
        /// <summary>
        /// Distinct from BERR_WRONG_LENGTH (-410) and BERR_TOOLARGE (-23).
        /// </summary>
        public const int BERR_WRONG_SIZE = -303;
        /// <summary>
        /// Carries an INFO_ prefix but is negative like the failures, so any test that treats every
        /// non-zero value as a failure treats it as one. ErrorMsg(-304) gives "0xfffffed0,
        /// INFO_NO_PASSWORD_NEEDED - " with an empty description.
        /// </summary>
        public const int INFO_NO_PASSWORD_NEEDED = -304;
        public const int BERR_ANOTHER_PROCESS_RUNNING = -305;           // another blocking process is already running

        /// <summary>
        /// Shares -401 with BERR_CORRUPTED_RETURN. ErrorList gives BERR_APDU the text "General
        /// APDU_ERROR" and BERR_CORRUPTED_RETURN an empty one, so which text ErrorMsg(-401),
        /// 0xfffffe6f, shows depends on which entry StringTranslation.Find returns.
        /// </summary>
        public const int BERR_APDU = -401;
        public const int BERR_CORRUPTED_RETURN = -401;
        /// <summary>
        /// Card command results form four sub-bands, -402 to -406, -410 to -412, -420 to -425 and
        /// -430 to -435, each starting on a round tens value; -407 to -409, -413 to -419, -426 to
        /// -429 and -434 are unused.
        /// </summary>
        public const int BERR_EOF = -402;
        public const int BERR_FILE_INVALIDATED = -403;
        public const int BERR_SELECTED_FILE_TERMINATED = -404;
        public const int BERR_PIN_VERIFY_FAILED = -405;
        public const int BERR_NO_INFORMATION = -406;
        public const int BERR_WRONG_LENGTH = -410;
        /// <summary>
        /// Distinct from BERR_INVPARAM (-8), so a parameter check on a card command and one on a
        /// function call give different values.
        /// </summary>
        public const int BERR_WRONG_PARAM = -411;
        public const int BERR_WRONG_INSTRUCTION = -412;
        public const int BERR_BAD_COMMAND = -420;
        public const int BERR_FILE_STRUCTURE = -421;
        public const int BERR_SECURITY_STATUS = -422;
        public const int BERR_AUTHENTICATION_BLOCKED = -423;
        public const int BERR_CONDITIONS_OF_USE = -424;
        public const int BERR_COMMAND_NOT_ALLOWED = -425;
        /// <summary>
        /// One of several not-supported codes, next to BERR_FINGERSCAN_NOT_SUPPORTED (-105),
        /// BERR_DAL_NOSUPPORT (-212) and BERR_NOT_IMPLEMENTED (-300); all are separate values.
        /// </summary>
        public const int BERR_NOT_SUPPORTED = -430;
        /// <summary>
        /// Distinct from BERR_NOEXIST (-16) and BERR_FILE_OPEN (-242), so the same missing file can
        /// be reported under different codes depending on the layer that returns it.
        /// </summary>
        public const int BERR_FILE_NOT_FOUND = -431;
        public const int BERR_RECORD_NOT_FOUND = -432;
        public const int BERR_NOT_ENOUGH_SPACE = -433;
        public const int BERR_AUTHENTICATION_ERROR = -435;


        /// <summary>
        /// Card codes run -500 to -509 and all have empty ErrorList descriptions, so ErrorMsg shows
        /// only hex and name, such as "0xfffffe0c, BERR_NO_FDE_DRIVE - " for -500.
        /// </summary>
        public const int BERR_NO_FDE_DRIVE = -500; // Driver Card - Need an Admin role driver
        public const int BERR_SBS_CARD_ALREADY_EXISTS = -501; // Driver Card - Already have a SBS Driver Card
        public const int BERR_SBS_CARD_NOT_FOUND = -502; // Driver Card - Do not have a SBS Driver Card
        /// <summary>
        /// The card pairs follow one pattern: -501 and -502 are exists and not found for SBS, -503
        /// and -504 the same for FDE.
        /// </summary>
        public const int BERR_FDE_CARD_ALREADY_EXISTS = -503; // Driver Card - Already have a FDE Driver Card
        public const int BERR_FDE_CARD_NOT_FOUND = -504; // Driver Card - Do not have a FDE Driver Card
        public const int BERR_ISSUE_DCARD = -505; // Failed to issue a driver card
        public const int BERR_INIT_DCARD = -506; // Failed to init a driver card
        /// <summary>
        /// Distinct from BERR_TOKEN_ERR_MODIFY_PIN (-121), so a PIN change on a token and a PIN set
        /// here give different values.
        /// </summary>
        public const int BERR_SET_PIN = -507; // Failed to set PIN
        public const int BERR_WRONG_SID = -508; // Failed to call DeviceSetup
        public const int BERR_ACTIVATE_DCARD = -509; // Driver Card - Failed to activate a driver card
        
		/// <summary>
		/// The OA band -666 to -668 sits apart from the -500s and the -670s; -669 is unused.
		/// </summary>
		public const int BERR_OA_READWRITE = -666; // General OA db read/write problem
		public const int BERR_OA_OPEN_DB = -667; // Couldn't open OA database
		public const int BERR_OA_INIT = -668; //OA initialization problem

		// Substring passing errors, many deprecated but leave here to avoid accidental re-use
		// ---------------------
		public const int BERR_DAO_DB_OPEN = -670;		
		/// <summary>
		/// The database codes -670 to -681 stay reserved, so a new code needs a value outside this
		/// run even where a name here is no longer returned.
		/// </summary>
		public const int BERR_DAO_DB_CLOSE = -671;						
		public const int BERR_DAO_RECORDSET_OPEN = -672; 
		public const int BERR_DAO_RECORDSET_CLOSE = -673; 
		public const int BERR_DAO_RECORDSET_READ = -674;
		public const int BERR_DAO_RECORDSET_WRITE = -675; 
		public const int BERR_DAO_RECORDSET_ADDNEW = -676; 
		public const int BERR_DAO_RECORDSET_DELETE = -677;
		public const int BERR_DAO_RECORDSET_UPDATE = -678;
		public const int BERR_DAO_USER_QUERY_FAILED = -679; // A user query that should not have failed, did fail
		public const int BERR_DAO_GROUP_QUERY_FAILED = -680; // A gruop query that should not have failed, did fail
		/// <summary>
		/// ErrorMsg(-681) prints "%s" literally, as "0xfffffd57, BERR_DAO_GENERIC_ERROR - Database
		/// error please report error number %s", because the description is passed to string.Format
		/// as an argument, not as the format string, and string.Format does not read %s anyway.
		/// </summary>
		public const int BERR_DAO_GENERIC_ERROR = -681; // Database error please report error number %s

		// Crypto engine errors (part of corepriv - will be removed at some later date)
		// ---------------------
		public const int BERR_CRYPTO_KEYGEN = -700; 
		/// <summary>
		/// Distinct from BERR_KEY_LENGTH (-199), so key-length failures from the crypto engine and
		/// from the encryption path are told apart by value.
		/// </summary>
		public const int BERR_CRYPTO_KEYLEN = -701; 
		public const int BERR_CRYPTO_FAILURE = -702; // Unsupported key length

		/// <summary>
		/// -730 and -750 stand alone; -703 to -729 and -731 to -749 are unused.
		/// </summary>
		public const int BERR_RANDOM = -730; 
		public const int BERR_DIV0 = -750; 

		// Common issues with pre-boot config
		// ---------------------
		// First time power of 10 - starting to get sloppy about comment usage
		public const int BERR_SBSCONF = -800; // Error writing to SBS config
		/// <summary>
		/// The pre-boot config band started by BERR_SBSCONF runs -800 to -808; ErrorMsg(-800) reads
		/// "0xfffffce0, BERR_SBSCONF - Error writing to SBS config".
		/// </summary>
		public const int BERR_READERCONF = -801; // Error writing reader config
		public const int BERR_USERS_WRITE = -802; // Error writing userlist
		public const int BERR_SSO_WRITE = -803; // Error writing SSO config
		public const int BERR_ERR_DINSTALL = -804; // Error: encryption disk was detected while uninstall FDE", or pba is not install
		/// <summary>
		/// -805 and -806 are the specific open-disk failures and BERR_OPENDISK (-807) the general
		/// one; the two specific codes have empty descriptions in ErrorList.
		/// </summary>
		public const int BERR_OPENDISK_NO_DEVICE = -805;
		public const int BERR_OPENDISK_NO_ACCESS = -806;
		public const int BERR_OPENDISK	= -807; // "Open Harddisk or Volume failed", 
		/// <summary>
		/// Distinct from BERR_DEVICE_IO (-217) and from the direction-specific BERR_READ_DISK
		/// (-830) and BERR_WRITE_DISK (-831).
		/// </summary>
		public const int BERR_DISK_IO = -808; //"A DISK operation failed"

		// Disk error
		// ---------------------
		public const int BERR_READ_DISK = -830;
		/// <summary>
		/// -830 and -831 split read from write, unlike BERR_DISK_IO (-808); both have empty
		/// ErrorList descriptions, so ErrorMsg shows only hex and name.
		/// </summary>
		public const int BERR_WRITE_DISK = -831;

		// PUBLIC Error codes
		public const int NBX_ERR_REG_FAILURE = -1000;
		/// <summary>
		/// The NBX_ codes start at -1000, the largest magnitudes here, and all have empty
		/// descriptions, so ErrorMsg(-1000) reads "0xfffffc18, NBX_ERR_REG_FAILURE - ".
		/// </summary>
		public const int NBX_ERR_INST_SERVICE = -1001;
		public const int NBX_ERR_OPEN_SCM = -1002;
		public const int NBX_ERR_OPEN_SERVICE = -1003;
		public const int NBX_ERR_QUERY_SERVICE = -1004;
		public const int NBX_ERR_NAC = -1005;
		/// <summary>
		/// Distinct from BERR_DAL (-221) and BERR_DALRESULT (-76).
		/// </summary>
		public const int NBX_ERR_DAL = -1006;	
		/// <summary>
		/// Takes -1007, the next free value after NBX_ERR_DAL, so it is told apart from
		/// NBX_ERR_NAC (-1005); ErrorMsg(-1007) reads "0xfffffc11, NBX_ERR_START_SERVICE - ".
		/// </summary>
		public const int NBX_ERR_START_SERVICE = -1007;

		/// <summary>
		/// An array of string translations
		/// </summary>
		public static StringTranslation[] ErrorList = new StringTranslation[] {
				new StringTranslation(BERR_OK, 							"BERR_OK",			"Function successful"),
				new StringTranslation(BERR_NOK,							"BERR_NOK",			"Function unsuccessful (generic error)"),
				new StringTranslation(BERR_BADPTR,						"BERR_BADPTR",		"BERR_BADPTR: Invalid pointer passed to function"),
				new StringTranslation(BERR_DISKFULL,					"BERR_DISKFULL",	"BERR_DISKFULL: Disk volume full"),
				new StringTranslation(BERR_DOSNOSHARE,					"BERR_DOSNOSHARE",	"BERR_DOSNOSHARE: MSDOS SHARE.EXE not loaded"),
				new StringTranslation(BERR_INTERNAL,					"BERR_INTERNAL",	"BERR_INTERNAL: Internal program error or assertion failure"),
				new StringTranslation(BERR_INVFILENAME,					"BERR_INVFILENAME", "BERR_INVFILENAME: Invalid file name"),
				new StringTranslation(BERR_INVFILETYPE,					"BERR_INVFILETYPE", "BERR_INVFILETYPE: Invalid file type"),
				new StringTranslation(BERR_INVPARAM,					"BERR_INVPARAM",	"BERR_INVPARAM: Invalid function parameter"),
				new StringTranslation(BERR_INVPATHNAME,					"BERR_INVPATHNAME", "BERR_INVPATHNAME: Invalid path name"),
				new StringTranslation(BERR_INVRESID,					"BERR_INVRESID",	"BERR_INVRESID: Invalid resource id"),
				new StringTranslation(BERR_MEMALLOC,					"BERR_MEMALLOC",	"BERR_MEMALLOC: Internal memory allocation failure"),
				new StringTranslation(BERR_NETWORK,						"BERR_NETWORK",		"BERR_NETWORK: General network error"),
				new StringTranslation(BERR_NOACCESS,					"BERR_NOACCESS",	"BERR_NOACCESS: Access to file or resource denied"),
				new StringTranslation(BERR_NOTHING,						"BERR_NOTHING",		"BERR_NOTHING: Filler (nothing)"),
				new StringTranslation(BERR_NO_RM_DRIVER,				"BERR_NO_RM_DRIVER","BERR_NO_RM_DRIVER: Real-mode driver not loaded"),
				new StringTranslation(BERR_NOEXIST,						"BERR_NOEXIST",		"BERR_NOEXIST: Non-existent file or resource"),
				new StringTranslation(BERR_NOTEMPPATH,					"BERR_NOTEMPPATH",	"BERR_NOTEMPPATH: Invalid path or no path found for temporary files"),
				new StringTranslation(BERR_TODO,						"BERR_TODO",		"BERR_TODO: Code yet to be done"),
				new StringTranslation(BERR_OS,							"BERR_OS",			"BERR_OS: Operating system error -> 'errno'"),
				new StringTranslation(BERR_TIMEOUT,						"BERR_TIMEOUT",		"Operation could not be completed within timeout period"),
				new StringTranslation(BERR_VERSION,						"BERR_VERSION",		"Invalid program/module version"),
				new StringTranslation(BERR_NOVXD,						"BERR_NOVXD",		"Could not communicate with the required device"),
				new StringTranslation(BERR_TOOLARGE,					"BERR_TOOLARGE",	"Something was larger than we allowed for"),
				new StringTranslation(BERR_WRITECACHE,					"BERR_WRITECACHE",	"The function required no write-behind caching, but there was write-behind caching enabled"),
				new StringTranslation(BERR_BUFFER_OVERFLOW,				"BERR_BUFFER_OVERFLOW","The input buffer is to small"),
				new StringTranslation(BERR_INV_PASSWORD,				"BERR_INV_PASSWORD", "Access: The password supplied was incorrect"),
				new StringTranslation(BERR_CONTROL,						"BERR_CONTROL",		"Access: General access-control issue"),
				new StringTranslation(BERR_UNKNOWN_USER,				"BERR_UNKNOWN_USER", "Access: Unknown user"),
				new StringTranslation(BERR_NOSYSDATA,					"BERR_NOSYSDATA",	"Unable to retrieve system data"),
				new StringTranslation(BERR_UNKNOWN_APP,					"BERR_UNKNOWN_APP", "Access: Unknown application"),
				new StringTranslation(BERR_INVALID_CODE,				"BERR_INVALID_CODE","An unknown code was passed"),
				new StringTranslation(BERR_DISK_ABSACCESS,				"BERR_DISK_ABSACCESS", "A generic problem related to absolute access to a drive under Windows 95 or NT. The machine executing the code may have been in safe mode or otherwise deprived of 32-bit I/O drivers."),
				new StringTranslation(BERR_RESOURCE,					"BERR_RESOURCE",	"Resource problem (LoadString or similar)" ),
				new StringTranslation(BERR_INVALIDDCB,					"BERR_INVALIDDCB",	"The DCB structure is invalid" ),
				new StringTranslation(BERR_LOAD_FAILED,					"BERR_LOAD_FAILED",	"LoadLibrary failed to load the Nrm_Encx.dll specified by the given path." ),
				new StringTranslation(BERR_BAD_INTERFACE,				"BERR_BAD_INTERFACE","The specified DLL does not expose all of the functions required." ),
				new StringTranslation(BERR_NO_DEFAULT,					"BERR_NO_DEFAULT",	"An entry for a default encryption algorithm module could not be found." ),
				new StringTranslation(BERR_NOMS,						"BERR_NOMS",		"The Communication Mailslot hasn't been created yet" ),
				new StringTranslation(BERR_WRONG_PIN,					"BERR_WRONG_PIN",	"User supplied an incorrect PIN" ),
				new StringTranslation(BERR_NO_CARD_READER,				"BERR_NO_CARD_READER", "Smartcard reader was needed, but not found" ),

				new StringTranslation (BERR_LOAD_NW_CLIENT,				"BERR_LOAD_NW_CLIENT", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NW_INITAUTH,	"BERR_GETPROC_NSS_NW_INITAUTH", "specific GetProc() failures"),// specific GetProc() failures
				new StringTranslation (BERR_GETPROC_NSS_NW_AUTHTEMP,	"BERR_GETPROC_NSS_NW_AUTHTEMP", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NW_CHGPWD,		"BERR_GETPROC_NSS_NW_CHGPWD", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NW_GETNLM,		"BERR_GETPROC_NSS_NW_GETNLM", string.Empty),
				new StringTranslation (BERR_LOAD_NT_CLIENT,				"BERR_LOAD_NT_CLIENT", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NT_INITAUTH,	"BERR_GETPROC_NSS_NT_INITAUTH", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NT_AUTHTEMP,	"BERR_GETPROC_NSS_NT_AUTHTEMP", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NT_CHGPWD,		"BERR_GETPROC_NSS_NT_CHGPWD", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NT_LOGOUT,		"BERR_GETPROC_NSS_NT_LOGOUT", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NT_GETDOMAIN,	"BERR_GETPROC_NSS_NT_GETDOMAIN", string.Empty),
				new StringTranslation (BERR_GETPROC_NSS_NT_AUTHSMRT,	"BERR_GETPROC_NSS_NT_AUTHSMRT", string.Empty),

				new StringTranslation (BERR_REG_OPEN_KEY,				"BERR_REG_OPEN_KEY", "registry errors"),		// registry errors
				new StringTranslation (BERR_REG_SET_KEY,				"BERR_REG_SET_KEY", string.Empty),		
				new StringTranslation (BERR_REG_DELETE_KEY,				"BERR_REG_DELETE_KEY", string.Empty),
				new StringTranslation (BERR_REG_CLOSE_KEY,				"BERR_REG_CLOSE_KEY", string.Empty),
				new StringTranslation (BERR_REG_SET_VALUE,				"BERR_REG_SET_VALUE", string.Empty),
				new StringTranslation (BERR_REG_ENUM_KEY,				"BERR_REG_ENUM_KEY", string.Empty),
				new StringTranslation (BERR_REG_CREATE_KEY,				"BERR_REG_CREATE_KEY", string.Empty),
				new StringTranslation (BERR_REG_QUERY_VALUE,			"BERR_REG_QUERY_VALUE", string.Empty),

				new StringTranslation (BERR_SET_PASSWORD_MASK,			"BERR_SET_PASSWORD_MASK", string.Empty),
				new StringTranslation (BERR_SET_RDBM_FLAG,				"BERR_SET_RDBM_FLAG", string.Empty),
				new StringTranslation (BERR_SET_MASTER_KEY,				"BERR_SET_MASTER_KEY", string.Empty),
				new StringTranslation (BERR_CPP_NEW,					"BERR_CPP_NEW",	"a 'new' failed"),// a 'new' failed
				new StringTranslation (BERR_CARD_READER_INIT,			"BERR_CARD_READER_INIT", "couldn't init smartcard reader"),// couldn't init smartcard reader
				new StringTranslation (BERR_NO_FINGERPRINT_READER,		"BERR_NO_FINGERPRINT_READER", string.Empty),
				new StringTranslation (BERR_CREATE_PROCESS,				"BERR_CREATE_PROCESS",	"a CreateProcess() failed"),// a CreateProcess() failed
				new StringTranslation (BERR_CHALLENGE_FAILED,			"BERR_CHALLENGE_FAILED",	"non-matching challenge/response codes"),// non-matching challenge/response codes
				new StringTranslation (BERR_CHALLENGE_CODE_GEN_FAIL,	"BERR_CHALLENGE_CODE_GEN_FAIL",	"problem generating challenge code"),// problem generating challenge code
				new StringTranslation (BERR_CRM_CRYPTO_INIT,			"BERR_CRM_CRYPTO_INIT",	"problem generating response code"),// problem generating response code
				new StringTranslation (BERR_RANDOM_SEED_GEN,			"BERR_RANDOM_SEED_GEN",	"problem generating random seed"),// problem generating random seed
				new StringTranslation (BERR_CHALLENGE_CODE_LEN,			"BERR_CHALLENGE_CODE_LEN", string.Empty),
				new StringTranslation (BERR_INF_FILE_INVALID,			"BERR_INF_FILE_INVALID", string.Empty),
				new StringTranslation (BERR_INF_FILE_ERROR,				"BERR_INF_FILE_ERROR", string.Empty),
				new StringTranslation (BERR_ALG_INCOMPAT,				"BERR_ALG_INCOMPAT", string.Empty),
				new StringTranslation (BERR_ALG_MISSING_COMPONENT,		"BERR_ALG_MISSING_COMPONENT", string.Empty),
				new StringTranslation (BERR_DALRESULT,					"BERR_DALRESULT", "there'll be a DALResult variable which contains DAL error information"),		// there'll be a DALResult variable which contains DAL error information
				new StringTranslation (BERR_ACCESS_DENIED,				"BERR_ACCESS_DENIED", "user is not an administrator"),	// user is not an administrator
				new StringTranslation (BERR_USER_CANCELLED,				"BERR_USER_CANCELLED", "user caused a premature abort"),	// user caused a premature abort
				new StringTranslation (BERR_ALG_ALREADY_DEFINED,		"BERR_ALG_ALREADY_DEFINED", string.Empty),
				new StringTranslation (BERR_UNKNOWN,					"BERR_UNKNOWN", string.Empty),
				new StringTranslation (BERR_ZERO_PIN,					"BERR_ZERO_PIN", "found a zero-PIN card"),
				new StringTranslation (BERR_DIALOG_CREATE,				"BERR_DIALOG_CREATE", "any dialog creating error"),
				new StringTranslation (BERR_INSTALL_PATH,				"BERR_INSTALL_PATH", "SyGetInstallPath() failed"),
				new StringTranslation (BERR_PWD_SHORT,					"BERR_PWD_SHORT", "user-supplied pwd too short"),
				new StringTranslation (BERR_PWD_LONG,					"BERR_PWD_LONG", "user-supplied pwd too long"),
				new StringTranslation (BERR_PWD_ALL_ALPHAS,				"BERR_PWD_ALL_ALPHAS", "pwd contains all alphas"),
				new StringTranslation (BERR_PWD_ALL_NUMERICS,			"BERR_PWD_ALL_NUMERICS", "pwd contains all numerics"),
				new StringTranslation (BERR_PWD_REPEATING_PAIRS,		"BERR_PWD_REPEATING_PAIRS", "pwd contains repeating pairs"),
				new StringTranslation (BERR_PWD_REPEATING_TRIPLES,		"BERR_PWD_REPEATING_TRIPLES", "pwd contains repeating triples"),
				new StringTranslation (BERR_PWD_REPEATING_QUADS,		"BERR_PWD_REPEATING_QUADS", "pwd contains repeating quads"),
				new StringTranslation (BERR_PWD_NUMERIC_REUSED,			"BERR_PWD_NUMERIC_REUSED", "numeric reused in password"),
				new StringTranslation (BERR_PWD_ALPHA_REUSED,			"BERR_PWD_ALPHA_REUSED", "alphabetic reused in password"),
				new StringTranslation (BERR_PWD_CASE_SHIFTS,			"BERR_PWD_CASE_SHIFTS", "incorrect # case shifts in pwd"),
				new StringTranslation (BERR_PWD_USER_ID,				"BERR_PWD_USER_ID", "pwd contains user ID"),
				new StringTranslation (BERR_PWD_REVERSE_USER_ID,		"BERR_PWD_REVERSE_USER_ID", "pwd contains reversed user ID"),
				new StringTranslation (BERR_PIN_SHORT,					"BERR_PIN_SHORT", "PIN less then 4 characters"),
				new StringTranslation (BERR_PWD_USE_OLD_PWD,			"BERR_PWD_USE_OLD_PWD", "pwd has been used before"),
				new StringTranslation (BERR_ALGORITHM_LOAD,				"BERR_ALGORITHM_LOAD", "privacy enc DLL couldn't load"),
				new StringTranslation (BERR_PIN_LENGTH,					"BERR_PIN_LENGTH", "entered PIN is invalid length"),
				new StringTranslation (BERR_INV_PIN,					"BERR_INV_PIN", "entered PIN incorrect for card"),
				new StringTranslation (BERR_SMARTCARD_NO_SERIAL,		"BERR_SMARTCARD_NO_SERIAL", "no serial number on card"),
				new StringTranslation (BERR_SMARTCARD_READWRITE,		"BERR_SMARTCARD_READWRITE", "generic card read/write error"),
				new StringTranslation (BERR_WRONG_PWD,					"BERR_WRONG_PWD", "the user supplied an incorrect password"),
				new StringTranslation (BERR_UNKNOWN_DEVICE_SPECIFIED,	"BERR_UNKNOWN_DEVICE_SPECIFIED", "unknown fingerscan device requested"),
				new StringTranslation (BERR_FINGERSCAN_NOT_SUPPORTED,	"BERR_FINGERSCAN_NOT_SUPPORTED", "requested fingerscan functionality not supported"),
				new StringTranslation (BERR_FINGERSCAN_UNKNOWN_ERROR,	"BERR_FINGERSCAN_UNKNOWN_ERROR", "unknown error returned from fingerscan API"),
				new StringTranslation (BERR_FINGERSCAN_ARG_INVALID,		"BERR_FINGERSCAN_ARG_INVALID", "invalid arg passed to fingerscan API"),
				new StringTranslation (BERR_FINGER_COULDNT_VERIFY,		"BERR_FINGER_COULDNT_VERIFY", "Known user, but finger not matched"),
				new StringTranslation (BERR_FINGER_BAD_QUALITY,			"BERR_FINGER_BAD_QUALITY", "Scanned finger image too low quality to use"),
				new StringTranslation (BERR_FINGER_SCANNER_INIT,		"BERR_FINGER_SCANNER_INIT", "couldn't initialise finger scanner hardware"),
				new StringTranslation (BERR_NOT_FINGERSCAN_USER,		"BERR_NOT_FINGERSCAN_USER", "non-fingerscan user tried to log on as one"),
				new StringTranslation (BERR_NO_SERVER_AVALIBLE,			"BERR_NO_SERVER_AVALIBLE", "could not find any of the registered servers"),
				new StringTranslation (BERR_USER_SHUTDOWN,				"BERR_USER_SHUTDOWN", "user wants to shut down Windows"),
				new StringTranslation (BERR_LOCAL_USER_UPDATE,			"BERR_LOCAL_USER_UPDATE", "Local user update failed"),
				new StringTranslation (BERR_SMARTCARD_INSUFFICIENT,		"BERR_SMARTCARD_INSUFFICIENT", "insufficient smartcard"),
				new StringTranslation (BERR_SMARTCARD_EMPTY,			"BERR_SMARTCARD_EMPTY", "nor userid and password on the smartcard"),
				new StringTranslation (BERR_NO_SMARTCARD_USERS,			"BERR_NO_SMARTCARD_USERS", "a scard user was needed, but none found in db"),
				new StringTranslation (BERR_NO_FINGERSCAN_USERS,		"BERR_NO_FINGERSCAN_USERS", "a f'scan user was needed, but none found in db"),
				new StringTranslation (BERR_NO_TOKEN_DEVICE,			"BERR_NO_TOKEN_DEVICE", "no token attached"),
				new StringTranslation (BERR_NO_TOKEN_INVALID,			"BERR_NO_TOKEN_INVALID", "invalid data on token"),
				new StringTranslation (BERR_TOKEN_ERR_MODIFY_PIN,		"BERR_TOKEN_ERR_MODIFY_PIN", "cant change pin"), // cant change pin
				new StringTranslation (BERR_FORCE_SHUTDOWN,				"BERR_FORCE_SHUTDOWN", "shutdown machine (max failed logons exceeded)"), // shutdown machine (max failed logons exceeded)


				new StringTranslation (BERR_IDEX_CANT_OPEN_DATABASE,		"BERR_IDEX_CANT_OPEN_DATABASE", "Couldn't open 'INAC' user database"),
				new StringTranslation (BERR_IDEX_DATABASE_NOT_FOUND,	"BERR_IDEX_DATABASE_NOT_FOUND", "Couldn't find 'INAC' user database"),
				new StringTranslation (BERR_IDEX_DATABASE_BAD_PWD,		"BERR_IDEX_DATABASE_BAD_PWD", "'INAC' database access password possibly hacked"),
				new StringTranslation (BERR_IDEX_ENROLMENT_CANCELLED,	"BERR_IDEX_ENROLMENT_CANCELLED", "user cancelled finger registration process"),
				new StringTranslation (BERR_IDEX_INTERNAL,				"BERR_IDEX_INTERNAL", "INAC DLL internal error"),
				new StringTranslation (BERR_IDEX_TRANSLATE_ERROR,		"BERR_IDEX_TRANSLATE_ERROR", "unknown IDEX error code"),
				new StringTranslation (BERR_ERI_FILE_MISSING,			"BERR_ERI_FILE_MISSING", "ERI is missing (for momentus drives pba init)"),
				// -160 to 180 are used by Windows Crypto lib for command line processing
				new StringTranslation (BERR_CMDLINE_INVALID_SWITCH,		"BERR_CMDLINE_INVALID_SWITCH", "Invalid \"/SWITCH\" string"),
				new StringTranslation (BERR_CMDLINE_INVALID_ARG,		"BERR_CMDLINE_INVALID_ARG", "Invalid argument for \"/SWITCH:ARGUMENT\""),
				new StringTranslation (BERR_CMDLINE_AMBIGUOUS,			"BERR_CMDLINE_AMBIGUOUS", "Ambiguous switch or argument"),
				new StringTranslation (BERR_CMDLINE_ESCAPE_SEQUENCE,	"BERR_CMDLINE_ESCAPE_SEQUENCE", "Unrecognized character escape sequence ('\\')"),
				new StringTranslation (BERR_CMDLINE_DELIMITER,			"BERR_CMDLINE_DELIMITER", "Bad or missing delimiter (bracket, quote, etc)"),
				new StringTranslation (BERR_CMDLINE_MISSING,			"BERR_CMDLINE_MISSING", "Missing compulsory switch, value or argument"),
				new StringTranslation (BERR_CMDLINE_INCOMPAT_SWITCH,	"BERR_CMDLINE_INCOMPAT_SWITCH", "Incompatible combination of switches"),
				new StringTranslation (BERR_CMDLINE_MALFORMED,			"BERR_CMDLINE_MALFORMED", "Generic condition caused by parser insanity"),
				new StringTranslation (BERR_CMDLINE_NOMOREARG,			"BERR_CMDLINE_NOMOREARG", "No more argument in this section"),
				new StringTranslation (BERR_CMDLINE_ENCRYPTED,			"BERR_CMDLINE_ENCRYPTED", "Script is encrypted"),
				new StringTranslation (BERR_CMDLINE_INVALID_CONFIG,		"BERR_CMDLINE_INVALID_CONFIG", "invalid configuration set"),
				new StringTranslation (BERR_REBOOT_REQ,					"BERR_REBOOT_REQ", "reboot required"),

				new StringTranslation (BERR_KEY_LENGTH,					"BERR_KEY_LENGTH", "Unsupported key length"),		// Unsupported key length
				new StringTranslation (BERR_KEY_INVALID,				"BERR_KEY_INVALID", "Unsupported key length"),		// The key does not match the algorithm
				new StringTranslation (BERR_DAL_NOINIT,					"BERR_DAL_NOINIT", "DALRESULT_NOT_INITIALIZED"),
				new StringTranslation (BERR_DAL_REINIT,					"BERR_DAL_REINIT", "DALRESULT_ALREADY_INITIALIZED"),
				new StringTranslation (BERR_DAL_NOSUPPORT,				"BERR_DAL_NOSUPPORT", "DALRESULT_NOT_SUPPORTED"),
				new StringTranslation (BERR_NOT_AVAILABLE,				"BERR_NOT_AVAILABLE", string.Empty),
				new StringTranslation (BERR_DEVICE_MISSING,				"BERR_DEVICE_MISSING", "currently -22 (backwards compat BERR_NOVXD)"),
				new StringTranslation (BERR_DEVICE_IO,					"BERR_DEVICE_IO", "DevIoCtl() failure"),
				new StringTranslation (BERR_SANITY,						"BERR_SANITY", "Sanity check failure (bad or missing signature)"),
				new StringTranslation (BERR_DRV_ENCRYPTED,				"BERR_DRV_ENCRYPTED", "Operation unsupported on encrypted drives"),		// Operation unsupported on encrypted drives
				new StringTranslation (BERR_DRV_WITH_OIP,				"BERR_DRV_WITH_OIP", "Must finish (de/en)crypting drives in progress"), // Must finish (de/en)crypting drives in progress
				new StringTranslation (BERR_DAL,						"BERR_DAL", "Generic DAL Error"),				// Generic DAL Error
				new StringTranslation (BERR_DRV_NOT_PLAIN,				"BERR_DRV_NOT_PLAIN", "At least one drive is not plain"),		// At least one drive is not plain
				new StringTranslation (BERR_DAL_ENCRYPT_TRACK,			"BERR_DAL_ENCRYPT_TRACK", "en- or decryption of a track failed"),
				new StringTranslation (BERR_PBA_ALREADY_INSTALLED,		"BERR_PBA_ALREADY_INSTALLED", "PBA already installed"),

				new StringTranslation (BERR_LOAD_SNMP,					"BERR_LOAD_SNMP", "Couldn't load B32SNMP.DLL"),	// Couldn't load B32SNMP.DLL
				new StringTranslation (BERR_LOAD_NRMCT32,				"BERR_LOAD_NRMCT32", "Couldn't load NRM_CT32.DLL"),	// Couldn't load NRM_CT32.DLL
				new StringTranslation (BERR_LOAD_KERNEL32,				"BERR_LOAD_KERNEL32", "Couldn't load KERNEL32.DLL. Hope we never get this!"),	// Couldn't load KERNEL32.DLL. Hope we never get this!
				new StringTranslation (BERR_LOAD_INAC,					"BERR_LOAD_INAC", "Couldn't load INAC.DLL"),	// Couldn't load INAC.DLL
				new StringTranslation (BERR_LOAD_FINGSCAN,				"BERR_LOAD_FINGSCAN", "Couldn't load FINGSCAN.DLL"),	// Couldn't load FINGSCAN.DLL
				new StringTranslation (BERR_COMPONENT_MISSING,			"BERR_COMPONENT_MISSING", "a dll is missing or can not be loaded"),//a dll is missing or can not be loaded
				
				new StringTranslation (BERR_FILE_CREATE,				"BERR_FILE_CREATE", "File could not be created"),
				new StringTranslation (BERR_FILE_WRITE,					"BERR_FILE_WRITE", "File could not be written"),
				new StringTranslation (BERR_FILE_OPEN,					"BERR_FILE_OPEN", "File could not be written"),
				new StringTranslation (BERR_FILE_READ,					"BERR_FILE_READ", "File could not be written"),

				new StringTranslation (BERR_PWD_PROHIBITED,				"BERR_PWD_PROHIBITED", "The specified password is in the disallowed list"),
				new StringTranslation (BERR_USER_NAME_TOO_SHORT,		"BERR_USER_NAME_TOO_SHORT", "The specified username is too short"),
				new StringTranslation (BERR_USER_NAME_TOO_LONG,			"BERR_USER_NAME_TOO_LONG", "The specified username is too long"),
				new StringTranslation (BERR_MAX_INVALID_LOGINS_EXCEEDED, "BERR_MAX_INVALID_LOGINS_EXCEEDED", "The maximum number of login attempts has been exceeded."),
				new StringTranslation (BERR_INVALID_USER_NAME,			"BERR_INVALID_USER_NAME", "The specified username contains not allowed characters"),

				new StringTranslation (BERR_SBS_ALREADY_INSTALLED,		"BERR_SBS_ALREADY_INSTALLED", "The Boot system is already installed"),
				new StringTranslation (BERR_SBS_NOT_INSTALLED,			"BERR_SBS_NOT_INSTALLED", "The Boot system is not installed"),
				new StringTranslation (BERR_BOOTSEC_NOT_INSTALLED,		"BERR_BOOTSEC_NOT_INSTALLED", "The Boot security is not installed"),
				new StringTranslation (BERR_ALREADY_INITIALIZED,		"BERR_ALREADY_INITIALIZED", "The PBA is already initialized"),

				new StringTranslation (BERR_NO_MORE_DRIVE,				"BERR_NO_MORE_DRIVE", "No more drive for repartitioning"),

				new StringTranslation (BERR_NOT_IMPLEMENTED,			"BERR_NOT_IMPLEMENTED", "Function not implemented"),
				new StringTranslation (BERR_NO_ADMIN,					"BERR_NO_ADMIN", "administrator rights required"),
				new StringTranslation (BERR_ALREADY_EXISTS,				"BERR_ALREADY_EXISTS", "item already exists"),			// item already exists
				new StringTranslation (BERR_WRONG_SIZE,					"BERR_WRONG_SIZE", string.Empty),
				new StringTranslation (INFO_NO_PASSWORD_NEEDED,			"INFO_NO_PASSWORD_NEEDED", string.Empty),
				new StringTranslation (BERR_ANOTHER_PROCESS_RUNNING,	"BERR_ANOTHER_PROCESS_RUNNING", "another blocking process is already running"),

				new StringTranslation (BERR_APDU,						"BERR_APDU", "General APDU_ERROR"),
				new StringTranslation (BERR_CORRUPTED_RETURN,			"BERR_CORRUPTED_RETURN", string.Empty),
				new StringTranslation (BERR_EOF,						"BERR_EOF", string.Empty),
				new StringTranslation (BERR_FILE_INVALIDATED,			"BERR_FILE_INVALIDATED", string.Empty),
				new StringTranslation (BERR_SELECTED_FILE_TERMINATED,	"BERR_SELECTED_FILE_TERMINATED", string.Empty),
				new StringTranslation (BERR_PIN_VERIFY_FAILED,			"BERR_PIN_VERIFY_FAILED", string.Empty),
				new StringTranslation (BERR_NO_INFORMATION,				"BERR_NO_INFORMATION", string.Empty),
				new StringTranslation (BERR_WRONG_LENGTH,				"BERR_WRONG_LENGTH", string.Empty),
				new StringTranslation (BERR_WRONG_PARAM,				"BERR_WRONG_PARAM", string.Empty),
				new StringTranslation (BERR_WRONG_INSTRUCTION,			"BERR_WRONG_INSTRUCTION", string.Empty),
				new StringTranslation (BERR_BAD_COMMAND,				"BERR_BAD_COMMAND", string.Empty),
				new StringTranslation (BERR_FILE_STRUCTURE,				"BERR_FILE_STRUCTURE", string.Empty),
				new StringTranslation (BERR_SECURITY_STATUS,			"BERR_SECURITY_STATUS", string.Empty),
				new StringTranslation (BERR_AUTHENTICATION_BLOCKED,		"BERR_AUTHENTICATION_BLOCKED", string.Empty),
				new StringTranslation (BERR_CONDITIONS_OF_USE,			"BERR_CONDITIONS_OF_USE", string.Empty),
				new StringTranslation (BERR_COMMAND_NOT_ALLOWED,		"BERR_COMMAND_NOT_ALLOWED", string.Empty),
				new StringTranslation (BERR_NOT_SUPPORTED,				"BERR_NOT_SUPPORTED", string.Empty),
				new StringTranslation (BERR_FILE_NOT_FOUND,				"BERR_FILE_NOT_FOUND", string.Empty),
				new StringTranslation (BERR_RECORD_NOT_FOUND,			"BERR_RECORD_NOT_FOUND", string.Empty),
				new StringTranslation (BERR_NOT_ENOUGH_SPACE,			"BERR_NOT_ENOUGH_SPACE", string.Empty),
				new StringTranslation (BERR_AUTHENTICATION_ERROR,		"BERR_AUTHENTICATION_ERROR", string.Empty),

				// Driver CARD - INS_DCARD ISSUE, CREATE, CHANGE PIN, ADD, UPDATE, ACTIVATE, and etc'.
				new StringTranslation (BERR_NO_FDE_DRIVE,				"BERR_NO_FDE_DRIVE", string.Empty), // No FDE driver in loged on user's key chain
				new StringTranslation (BERR_SBS_CARD_ALREADY_EXISTS,	"BERR_SBS_CARD_ALREADY_EXISTS", string.Empty), // SBS card exist
				new StringTranslation (BERR_SBS_CARD_NOT_FOUND,			"BERR_SBS_CARD_NOT_FOUND", string.Empty), // The given SBS Exception Card was not found.
				new StringTranslation (BERR_FDE_CARD_ALREADY_EXISTS,	"BERR_FDE_CARD_ALREADY_EXISTS", string.Empty), // FDE card exist
				new StringTranslation (BERR_FDE_CARD_NOT_FOUND,			"BERR_FDE_CARD_NOT_FOUND", string.Empty), // The given FDE Exception Card was not found.
				new StringTranslation (BERR_ISSUE_DCARD,				"BERR_ISSUE_DCARD", string.Empty), // Failed to issue a exception card
				new StringTranslation (BERR_INIT_DCARD,					"BERR_INIT_DCARD", string.Empty), // Failed to init a exception card
				new StringTranslation (BERR_SET_PIN,					"BERR_SET_PIN", string.Empty), // Failed to set PIN
				new StringTranslation (BERR_WRONG_SID,					"BERR_WRONG_SID", string.Empty), // Failed to call DeviceSetup
				new StringTranslation (BERR_ACTIVATE_DCARD,				"BERR_ACTIVATE_DCARD", string.Empty), // Failed to activate exception card

				new StringTranslation (BERR_OA_READWRITE,				"BERR_OA_READWRITE", "General OA db read/write problem"),
				new StringTranslation (BERR_OA_OPEN_DB,					"BERR_OA_OPEN_DB", "Couldn't open OA database"),
				new StringTranslation (BERR_OA_INIT,					"BERR_OA_INIT", "OA initialization problem"),

				// Substring passing errors, many deprecated but leave here to avoid accidental re-use
				// ---------------------
				new StringTranslation (BERR_DAO_DB_OPEN,				"BERR_DAO_DB_OPEN", string.Empty),		
				new StringTranslation (BERR_DAO_DB_CLOSE,				"BERR_DAO_DB_CLOSE", string.Empty),						
				new StringTranslation (BERR_DAO_RECORDSET_OPEN,			"BERR_DAO_RECORDSET_OPEN", string.Empty), 
				new StringTranslation (BERR_DAO_RECORDSET_CLOSE,		"BERR_DAO_RECORDSET_CLOSE", string.Empty), 
				new StringTranslation (BERR_DAO_RECORDSET_READ,			"BERR_DAO_RECORDSET_READ", string.Empty),
				new StringTranslation (BERR_DAO_RECORDSET_WRITE,		"BERR_DAO_RECORDSET_WRITE", string.Empty), 
				new StringTranslation (BERR_DAO_RECORDSET_ADDNEW,		"BERR_DAO_RECORDSET_ADDNEW", string.Empty), 
				new StringTranslation (BERR_DAO_RECORDSET_DELETE,		"BERR_DAO_RECORDSET_DELETE", string.Empty),
				new StringTranslation (BERR_DAO_RECORDSET_UPDATE,		"BERR_DAO_RECORDSET_UPDATE", string.Empty), 
				new StringTranslation (BERR_DAO_USER_QUERY_FAILED,		"BERR_DAO_USER_QUERY_FAILED", "A user query that should not have failed, did fail"), 
				new StringTranslation (BERR_DAO_GROUP_QUERY_FAILED,		"BERR_DAO_GROUP_QUERY_FAILED", "A gruop query that should not have failed, did fail"), 
				new StringTranslation (BERR_DAO_GENERIC_ERROR,			"BERR_DAO_GENERIC_ERROR", "Database error please report error number %s"),

				// Crypto engine errors (part of corepriv - will be removed at some later date)
				// ---------------------
				new StringTranslation (BERR_CRYPTO_KEYGEN,				"BERR_CRYPTO_KEYGEN", string.Empty), 
				new StringTranslation (BERR_CRYPTO_KEYLEN,				"BERR_CRYPTO_KEYLEN", string.Empty),
				new StringTranslation (BERR_CRYPTO_FAILURE,				"BERR_CRYPTO_FAILURE", "Unsupported key length"),
				new StringTranslation (BERR_RANDOM,						"BERR_RANDOM", string.Empty),
				new StringTranslation (BERR_DIV0,						"BERR_DIV0", string.Empty),

				// Common issues with pre-boot config
				// ---------------------
				// First time power of 10 - starting to get sloppy about comment usage
				new StringTranslation (BERR_SBSCONF,					"BERR_SBSCONF", "Error writing to SBS config"), // Error writing to SBS config
				new StringTranslation (BERR_READERCONF,					"BERR_READERCONF", "Error writing reader config"), // Error writing reader config
				new StringTranslation (BERR_USERS_WRITE,				"BERR_USERS_WRITE", "Error writing userlist"), // Error writing userlist
				new StringTranslation (BERR_SSO_WRITE,					"BERR_SSO_WRITE", "Error writing SSO config"), // Error writing SSO config
				new StringTranslation (BERR_ERR_DINSTALL,				"BERR_ERR_DINSTALL", "Error: encryption disk was detected while uninstall FDE.or pba is not install"), // Error: encryption disk was detected while uninstall FDE", or pba is not install
				new StringTranslation (BERR_OPENDISK_NO_DEVICE,			"BERR_OPENDISK_NO_DEVICE", string.Empty),
				new StringTranslation (BERR_OPENDISK_NO_ACCESS,			"BERR_OPENDISK_NO_ACCESS", string.Empty),
				new StringTranslation (BERR_OPENDISK,					"BERR_OPENDISK", "Open Harddisk or Volume failed"),
				new StringTranslation (BERR_DISK_IO,					"BERR_DISK_IO", "A DISK operation failed"),

				// Disk error
				// ---------------------
				new StringTranslation (BERR_READ_DISK,					"BERR_READ_DISK", string.Empty),
				new StringTranslation (BERR_WRITE_DISK,					"BERR_WRITE_DISK", string.Empty),

				// PUBLIC Error codes
				new StringTranslation (NBX_ERR_REG_FAILURE,				"NBX_ERR_REG_FAILURE", string.Empty),
				new StringTranslation (NBX_ERR_INST_SERVICE,			"NBX_ERR_INST_SERVICE", string.Empty),
				new StringTranslation (NBX_ERR_OPEN_SCM,				"NBX_ERR_OPEN_SCM", string.Empty),
				new StringTranslation (NBX_ERR_OPEN_SERVICE,			"NBX_ERR_OPEN_SERVICE", string.Empty),
				new StringTranslation (NBX_ERR_QUERY_SERVICE,			"NBX_ERR_QUERY_SERVICE", string.Empty),
				new StringTranslation (NBX_ERR_NAC,						"NBX_ERR_NAC", string.Empty),
				new StringTranslation (NBX_ERR_DAL,						"NBX_ERR_DAL", string.Empty),	
				new StringTranslation (NBX_ERR_START_SERVICE,			"NBX_ERR_START_SERVICE", string.Empty) 
		};

        /// <summary>
        /// Returns a text message for an error code
        /// </summary>
        /// <param name="ret">The error ID</param>
        /// <returns>A string containing a message corresponding to the ID</returns>
		public static string ErrorMsg( int ret )
		{
			// Passes ret together with the whole ErrorList to StringTranslation.Find. ErrorList
			// follows declaration order, not value order, so a new entry can go beside its group;
			// a code listed twice, such as -24 or -250, yields at most one entry here.
			StringTranslation st = StringTranslation.Find( ErrorList, ret );

			// With an entry the text is hex, name and description, so ErrorMsg(-16) gives
			// "0xfffffff0, BERR_NOEXIST - BERR_NOEXIST: Non-existent file or resource"; with a
			// null result it is hex alone, such as "0x7b" for 123. {0:x} writes a negative
			// int as its 32-bit two's-complement form in lowercase with no padding, so 0 becomes
			// "0x0" and 234 becomes "0xea". Name and description are format arguments, so braces
			// or %s inside them are copied as they are.
			if ( st != null )
				return string.Format( "0x{0:x}, {1} - {2}", ret, st.Tag1, st.Tag2 );
			else
				return string.Format( "0x{0:x}", ret );
		}
	}
}
#pragma warning restore 1591
