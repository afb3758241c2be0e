/*
 * Defines the binary protocol between this program and two kernel drivers: fixed control codes
 * built from a device type and a function number, request classes whose constructors stamp a
 * per-request magic number and a new AUTHENTICATION block, reply classes the driver fills, and
 * event bodies the driver reports. Every class is laid out sequentially so the interop marshaler
 * can copy it to and from unmanaged buffers field by field. Event bodies come in V0 and VA
 * layouts, and each has a ToCurrent method that copies its fields into a managed event object that
 * does not depend on the layout version. The static size helpers measure these layouts with
 * Marshal.SizeOf so a caller can size one receive buffer for any event body, and two of them cache
 * their result in shared static fields.
 */
using System;
using System.Runtime.InteropServices;

using DALTALIX.Native.Win32;

/* IOCTL.cs ------------------+
The IOCTL class contains: 
- This file contains general IOCTL definitions, like IOCTL codes,
structs and constants used in the file system filter driver
- These constants and structs are used to define the IOCTLs used in the file system filter driver.
*/
namespace DALTALIX.DriverIO.FileSystem
{
   /// <summary>
   /// A container only: every member is static, constant or a nested type, so no instance state
   /// exists. The only mutable state is the two cached size fields, shared by every caller in the
   /// process.
   /// </summary>
   class IOCTL
   {
      #region Class Variables
      /// <summary>
      /// Cached result of MaxReportEventSize. The value -1 means nothing has been measured yet;
      /// Marshal.SizeOf never returns a negative number, so the sentinel cannot clash with a real
      /// size. Nothing here resets it, so once set it lasts for the life of the process.
      /// </summary>
      private static int g_maxReportEventSize = -1;    // need to hold the max event structure size.
      /// <summary>
      /// Cache for MaxZESDAC_ReportEventSize, with the same -1 sentinel. It is kept apart from the
      /// field above, so the two helpers never read each other's value.
      /// ZESDAC_MaxReportEventSize_VA touches neither cache because it passes fresh.
      /// </summary>
      private static int g_maxZESDAC_ReportEventSize = -1;    // need to hold the max event structure size.
      #endregion

      #region File system IOCTLS.
      /// <summary>
      /// Device type for every filter driver control code below. Together with ST_ID_BASE it fixes
      /// each code's value, so changing either one renumbers every STFSFD and ZESFSFD code at once.
      /// </summary>
      public const uint PRITERIO_DEVICE_TYPE = 0x000093DE;
      /// <summary>
      /// Base function number for the filter driver codes, and each code adds its own offset. For
      /// example, STFSFD_DEBUGGING uses 0x0A0E + 5 = 0x0A13, and ZESFSFD_SET_SECURE_STORE_PATH uses
      /// 0x0A0E + 67 = 0x0A51.
      /// </summary>
      public const uint ST_ID_BASE = 0x00000A0E;
      /// <summary>
      /// Device type and base function number for the device access driver's codes. For example,
      /// ZESDAC_GET_EVENT uses function 0x100 + 3 = 0x103 under this device type.
      /// </summary>
      public const uint DaltalixDAC_DEVICE_TYPE = 0x00009ABE;
      public const uint DaltalixDAC_ID_BASE = 0x00000100;

      /// <summary>
      /// Access levels for the device access driver. READ and WRITE are separate bits and ALLOW is
      /// their union, 0x1 | 0x2 = 0x3, so a mask test for either bit also succeeds on ALLOW. DENY
      /// is zero and matches neither bit.
      /// </summary>
      public const uint ZESDAC_ACCESS_DENY = 0x00000000;
      public const uint ZESDAC_ACCESS_READ = 0x00000001;
      public const uint ZESDAC_ACCESS_WRITE = 0x00000002;
      public const uint ZESDAC_ACCESS_ALLOW = 0x00000003;

      /// <summary>
      /// Named boolean values, so a call that adds or removes a device can pass a readable name
      /// instead of a bare true or false.
      /// </summary>
      public const bool ADD_DEVICE = true;
      public const bool REMOVE_DEVICE = false;

      /// <summary>
      /// Both lengths serve as SizeConst in the secure store request classes, so they fix the byte
      /// layout sent to the driver. Changing either one changes the size and field offsets of
      /// INPUT_WRITE_SS_WITH_HASH, INPUT_READ_SS_WITH_HASH and INPUT_DELETE_SS_WITH_HASH.
      /// </summary>
      public const int SS_HASH_MAX_FILENAME_LENGTH = 64;
      public const int SS_HASH_LENGTH = 20;

      /// <summary>
      /// Magic number that INPUT_GUS_TO_USER stamps into its requests. INPUT_GUS_TO_DRVR declares
      /// its own constant with the same name and value, and that constant hides this one inside
      /// that class.
      /// </summary>
      public const uint GUS_MAGIC_NUMBER = 0xE1914047;
      /// <summary>
      /// A single bit, bit 28, which does not overlap the ZESDAC access values 0 to 3 declared
      /// above.
      /// </summary>
      public const uint HARDWARE_WRITE_PROTECTED = 0x10000000;

      /// <summary>
      /// Passes fresh as false, so this overload always reads the shared cache and fills it on the
      /// first call.
      /// </summary>
      public static int MaxReportEventSize(Type[] eventTypes)
      {
         return (MaxReportEventSize(eventTypes, false));
      }

      /// <summary>
      /// Returns the largest unmanaged size among eventTypes by measuring each type with
      /// Marshal.SizeOf and keeping a running maximum. With fresh false, the first result is stored
      /// in g_maxReportEventSize, and every later call returns it without looking at eventTypes
      /// again. With fresh true, the cache is neither read nor written. An empty array throws
      /// IndexOutOfRangeException at the first element, and a type the marshaler cannot size throws
      /// ArgumentException.
      /// </summary>
      public static int MaxReportEventSize(Type[] eventTypes, bool fresh)
      {
         // The measurement runs either when nothing has been cached yet or when the caller asks
         // for a fresh result.
         if (g_maxReportEventSize == -1 || fresh)
         {
            // Seeding the maximum with the first element lets the loop start at index 1, and it is
            // also why the array must hold at least one type.
            int largest = Marshal.SizeOf(eventTypes[0]);
            for (int index = 1; index < eventTypes.Length; index++)
            {
               int size = Marshal.SizeOf(eventTypes[index]);
               if (size > largest)
                  largest = size;
            }

            // A fresh measurement returns before the store below, so it never replaces the cached
            // value that other callers read.
            if (fresh)
               return (largest);

            g_maxReportEventSize = largest;
         }
         return (g_maxReportEventSize);
      }

      /// <summary>
      /// Measures the six V0 event bodies, with Unicode strings at two bytes per character.
      /// ALLOWED_READ_WRITE_EVENT_V0 is the largest: a 128-byte DeviceName, an 8-byte time, two
      /// 8-byte counters, a 520-byte Filename, an 8-byte FileSize and four 4-byte fields total 696
      /// bytes, against 656 for DEVICE_BLOCKED_EVENT_V0. Because fresh is not passed, the result
      /// goes through the shared cache.
      /// </summary>
      public static int MaxReportEventSize_V0()
      {
         return (MaxReportEventSize(new Type[] {
            typeof(IOCTL.DEVICE_BLOCKED_EVENT_V0),
            typeof(IOCTL.WRITE_BLOCKED_EVENT_V0),
            typeof(IOCTL.VOL_MOUNTED_EVENT_V0),
            typeof(IOCTL.FAC_ACCESSED_EVENT_V0),
            typeof(IOCTL.MOUNT_POINT_MAP_EVENT_V0),
            typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_V0) }));
      }

      /// <summary>
      /// Measures the eight VA event bodies, including the queue timeout and DAC read/write
      /// reports, which have no V0 form. ALLOWED_READ_WRITE_EVENT_VA is the largest: three 8-byte
      /// values (24), a 520-byte Filename (544), three 8-byte counters (568), six 4-byte fields
      /// (592) and a 648-byte ProcessLoadPath give 1240 bytes, ahead of FAC_ACCESSED_EVENT_VA at
      /// 1188. This call passes fresh, so it neither reads nor fills the shared cache.
      /// </summary>
      public static int MaxReportEventSize_VA()
      {
         return (MaxReportEventSize(new Type[] {
            typeof(IOCTL.DEVICE_BLOCKED_EVENT_VA),
            typeof(IOCTL.WRITE_BLOCKED_EVENT_VA),
            typeof(IOCTL.VOL_MOUNTED_EVENT_VA),
            typeof(IOCTL.FAC_ACCESSED_EVENT_VA),
            typeof(IOCTL.MOUNT_POINT_MAP_EVENT_VA),
            typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA),
            typeof(IOCTL.EVENT_QUEUE_TIMEOUT_EVENT),
            typeof(IOCTL.DAC_READ_WRITE_EVENT) }, true));
      }

      /// <summary>
      /// Measures the device access driver's two event bodies with fresh set, so it recomputes on
      /// every call and leaves g_maxReportEventSize untouched.
      /// ZESDAC_REPORT_ADD_REMOVE_DEVICE_EVENT is the larger at 392 bytes (a 4-byte flag, three
      /// 128-byte strings and a 4-byte mask), against 24 bytes for the timeout event.
      /// </summary>
      public static int ZESDAC_MaxReportEventSize_VA()
      {
         return (MaxReportEventSize(new Type[] {
            typeof(IOCTL.ZESDAC_REPORT_ADD_REMOVE_DEVICE_EVENT),
            typeof(IOCTL.ZESDAC_REPORT_EVENT_QUEUE_TIMEOUT_EVENT) }, true));
      }

      /// <summary>
      /// Uses the same running-maximum measurement as MaxReportEventSize, but with its own cache
      /// and no fresh option. The first call fixes the result, and later calls return it even when
      /// given a different array. On that first call, the same empty-array and unsizable-type
      /// exceptions apply.
      /// </summary>
      public static int MaxZESDAC_ReportEventSize(Type[] eventTypes)
      {
         if (g_maxZESDAC_ReportEventSize == -1)
         {
            int largest = Marshal.SizeOf(eventTypes[0]);
            for (int index = 1; index < eventTypes.Length; index++)
            {
               int size = Marshal.SizeOf(eventTypes[index]);
               if (size > largest)
                  largest = size;
            }
            g_maxZESDAC_ReportEventSize = largest;
         }
         return (g_maxZESDAC_ReportEventSize);
      }

      /// <summary>
      /// Measures the types used in the GUS exchange. Unlike the report helpers, it recomputes
      /// every time and caches nothing. Of the types declared here, QUERY_FAC_ACTION_VA is the
      /// largest at 1328 bytes, GUS_LONG_FILE_NAME_RESPONSE is 522 bytes and
      /// ALLOWED_READ_WRITE_EVENT_V0 is 696 bytes.
      /// </summary>
      public static int MaxGUSEventSize()
      {
         Type[] gusTypes = new Type[] {
            typeof(IOCTL.GUS_LONG_FILE_NAME_RESPONSE),
            typeof(GUSResponse),
            typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_V0),
            typeof(IOCTL.QUERY_FAC_ACTION_VA) };

         // The type list above is fixed and not empty, so seeding from index 0 cannot fail here.
         int largest = Marshal.SizeOf(gusTypes[0]);
         for (int index = 1; index < gusTypes.Length; index++)
         {
            int size = Marshal.SizeOf(gusTypes[index]);
            if (size > largest)
               largest = size;
         }
         return (largest);
      }

      /// <summary>
      /// Every filter driver code passes PRITERIO_DEVICE_TYPE, ST_ID_BASE plus an offset as the
      /// function number, 0 as the transfer method and FILE_WRITE_DATA as the required access. Only
      /// the offset differs between codes, so each offset must stay distinct. These are static
      /// fields computed once when the class initializes, not constants, so they cannot be used as
      /// switch case labels.
      /// </summary>
      static public uint STFSFD_DEBUGGING = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 5, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_CHECK_STATE = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 6, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SPECIAL_FILE = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 10, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SPECIAL_DELETE_ALL = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 12, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SET_FSFD_STATE = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 13, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_ENABLE_HW_CONTROL = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 17, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_REGISTEREVENT = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 19, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_DEREGISTEREVENT = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 20, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      /// <summary>
      /// This code and the register and deregister codes just above it sit on consecutive offsets
      /// 19, 20 and 21.
      /// </summary>
      static public uint STFSFD_GETEVENT = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 21, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SET_VOLUME_INFO = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 23, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SET_HDC_DEVICE_TYPES = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 24, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_DIAGNOSTICS = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 25, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SS_WRITE_WITH_HASH = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 36, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SS_READ_WITH_HASH = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 37, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SS_DELETE_WITH_HASH = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 38, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      /// <summary>
      /// The GUS codes sit on offsets 43 to 46: two transfer codes, one in each direction, followed
      /// by a register and deregister pair.
      /// </summary>
      static public uint STFSFD_GUS_TO_USER = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 43, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_GUS_TO_DRVR = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 44, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_REGISTER_GUS_EVENT = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 45, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_DEREGISTER_GUS_EVENT = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 46, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SET_REPORTING = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 47, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_GET_VERSION = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 48, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint STFSFD_SET_DEVICE_ACCESS = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 49, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      /// <summary>
      /// The ZESFSFD codes continue the same numbering from offset 50 under the same device type.
      /// Add, remove, clear and query for each list sit on consecutive offsets: 50 to 53 for DFAC
      /// entries and 62 to 65 for FAC ACL entries.
      /// </summary>
      static public uint ZESFSFD_ADD_DFAC_ENTRY = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 50, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_REMOVE_DFAC_ENTRY = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 51, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_CLEAR_DFAC_LIST = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 52, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_QUERY_DFAC_LIST = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 53, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_TRIGGER_OPEN_FILE_REPORTING = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 54, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_SET_GUS_TIMEOUT_TIME = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 55, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_QUERY_DEVICE_TYPE = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 56, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_ADD_FAC_ACL_ENTRY = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 62, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_REMOVE_FAC_ACL_ENTRY = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 63, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_CLEAR_FAC_ACL_LIST = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 64, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_QUERY_FAC_ACL_LIST = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 65, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_GET_SECURE_STORE_PATH = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 66, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESFSFD_SET_SECURE_STORE_PATH = kernel.CTL_CODE(PRITERIO_DEVICE_TYPE, ST_ID_BASE + 67, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);

      /// <summary>
      /// Device access driver codes use DaltalixDAC_DEVICE_TYPE and count from DaltalixDAC_ID_BASE,
      /// so these codes are told apart from the filter codes by their device type argument. They
      /// follow the same method and access arguments as the codes above.
      /// </summary>
      static public uint ZESDAC_GET_VERSION = kernel.CTL_CODE(DaltalixDAC_DEVICE_TYPE, DaltalixDAC_ID_BASE, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESDAC_REGISTEREVENT = kernel.CTL_CODE(DaltalixDAC_DEVICE_TYPE, DaltalixDAC_ID_BASE + 1, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESDAC_DEREGISTEREVENT = kernel.CTL_CODE(DaltalixDAC_DEVICE_TYPE, DaltalixDAC_ID_BASE + 2, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESDAC_GET_EVENT = kernel.CTL_CODE(DaltalixDAC_DEVICE_TYPE, DaltalixDAC_ID_BASE + 3, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESDAC_GET_DEVICE_LIST = kernel.CTL_CODE(DaltalixDAC_DEVICE_TYPE, DaltalixDAC_ID_BASE + 7, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESDAC_SET_DEVICE_ACCESS = kernel.CTL_CODE(DaltalixDAC_DEVICE_TYPE, DaltalixDAC_ID_BASE + 8, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      static public uint ZESDAC_GET_DRIVER_STATE = kernel.CTL_CODE(DaltalixDAC_DEVICE_TYPE, DaltalixDAC_ID_BASE + 9, 0, (uint)FILE_ACCESS.FILE_WRITE_DATA);
      //************ INPUT / OUTPUT structs for the Ctlcodes


      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_DEBUGGING
      {
         public const uint DEBUGGING_MAGIC_NUMBER = 0xF88DC110;
         /// <summary>
         /// Debugging flags are separate bits (0x01, 0x10, 0x20, 0x40 and 0x80), so several can be
         /// combined in DebuggingValue with bitwise OR. For example,
         /// DEBUGGING_DISPLAY_ATTACHMENT_NAMES with DEBUGGING_HIDE_EXECUTABLE gives 0x01 | 0x80 =
         /// 0x81.
         /// </summary>
         public const uint DEBUGGING_DISPLAY_ATTACHMENT_NAMES = 0x00000001;
         public const uint DEBUGGING_ATTACH_TO_FSRECOGNIZER = 0x00000010;
         public const uint DEBUGGING_ATTACH_TO_SHADOW_COPIES = 0x00000020;
         public const uint DEBUGGING_SHOW_READ_INFORMATION = 0x00000040;
         public const uint DEBUGGING_HIDE_EXECUTABLE = 0x00000080;


         /// <summary>
         /// Every request class starts with an AUTHENTICATION block followed by MagicNumber, and
         /// each constructor creates a new AUTHENTICATION rather than leaving the field null.
         /// </summary>
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint DebuggingValue;

         /// <summary>
         /// Builds a request with no flags set, so the caller ORs in exactly the flags it wants.
         /// </summary>
         public INPUT_DEBUGGING()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = DEBUGGING_MAGIC_NUMBER;
            DebuggingValue = 0;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_CHECK_STATE
      {
         public const uint CHECK_STATE_MAGIC_NUMBER = 0xF88CE5D0;
         // Use this request state to get the overall enforcer state
         public const uint REQUESTED_STATE_OVERALL = 0x00000001;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint RequestedState;

         /// <summary>
         /// Defaults RequestedState to the overall query, so a request built with no further
         /// changes still names a valid state to check.
         /// </summary>
         public INPUT_CHECK_STATE()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = CHECK_STATE_MAGIC_NUMBER;
            RequestedState = REQUESTED_STATE_OVERALL;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_CHECK_STATE
      {
         /// <summary>
         /// Both states are full 32-bit patterns rather than 0 and 1, so a zero-filled reply
         /// matches neither of them.
         /// </summary>
         public const uint CURRENT_STATE_INSTALLED = 0xFA8E2900;
         public const uint CURRENT_STATE_UNINSTALLED = 0xF109C0D0;
         public uint CurrentState;
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_SPECIAL_FILE
      {
         public const uint SPECIAL_FILE_MAGIC_NUMBER = 0xF9820F10;

         /// <summary>
         /// Operation codes are the sequential values 1 to 3, not bit flags, so each request
         /// carries exactly one operation.
         /// </summary>
         public const uint SPECIAL_FILE_OP_READ = 0x00000001;
         public const uint SPECIAL_FILE_OP_WRITE = 0x00000002;
         public const uint SPECIAL_FILE_OP_DELETE = 0x00000003;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint Operation;
         public Int32 NameLen;                     // GUS Feature: maximum length pathname see Driver code for restrictions
         /// <summary>
         /// With CharSet.Unicode, this field takes 100 UTF-16 characters, 200 bytes, inline. The
         /// marshaler truncates a longer string and keeps the last character slot for the
         /// terminator.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
         public string Name;
         public Int32 Buflen;
         [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 4)]
         public byte[] Pad;

         /// <summary>
         /// Pad gets a four-element array so the trailing bytes sent to the driver are known. A new
         /// byte array is already zero, so the four assignments below only restate that. Operation,
         /// NameLen, Name and Buflen are left for the caller.
         /// </summary>
         public INPUT_SPECIAL_FILE()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SPECIAL_FILE_MAGIC_NUMBER;
            Pad = new byte[4];
            Pad[0] = 0;
            Pad[1] = 0;
            Pad[2] = 0;
            Pad[3] = 0;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_SPECIAL_FILE
      {
         /// <summary>
         /// The reply holds a single signed 32-bit length, the same type as Buflen in the request.
         /// </summary>
         public Int32 Buflen;
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_DELETE_ALL
      {
         public const uint DELETE_ALL_MAGIC_NUMBER = 0xF7B01200;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// A 16-bit flag that is either 0 or nonzero. The constructor starts it at 0.
         /// </summary>
         public UInt16 bUninstall;

         public INPUT_DELETE_ALL()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = DELETE_ALL_MAGIC_NUMBER;
            bUninstall = (ushort)0;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class SET_FSFD_STATE
      {
         public const uint SET_FSFD_MAGIC_NUMBER = 0xF6124AA0;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Stored as uint so the marshaled field stays 32 bits, while the constructor and callers
         /// choose its value by casting an Operations member.
         /// </summary>
         public uint Operation;

         public SET_FSFD_STATE()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SET_FSFD_MAGIC_NUMBER;
            Operation = (uint)Operations.StopChecking; // assume disarm (no one really wants to RE-arm, arming can do that)
         }
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_ENABLE_HW_CONTROL
      {
         public const uint ENABLE_HDC_MAGIC_NUMBER = 0xE87140C0;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint EnableOrDisable;

         /// <summary>
         /// Defaults to enabling, so a caller that wants to disable must overwrite EnableOrDisable
         /// explicitly.
         /// </summary>
         public INPUT_ENABLE_HW_CONTROL()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = ENABLE_HDC_MAGIC_NUMBER;
            EnableOrDisable = (uint)ENABLE_OFF.EnableTrue;
         }
      };

      //+*+*+*+*+*+*+*+*+*+*+*+*+*+*+*+ DAC Structures


      [StructLayout(LayoutKind.Sequential)]
      internal class ZESDAC_REGISTER_EVENT
      {
         public const uint ZESDAC_REGISTER_EVENT_MAGIC_NUMBER = 0xD9C57480;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// hEventHandle is an IntPtr, so it takes 4 bytes in a 32-bit process and 8 in a 64-bit
         /// one. The class size and the offset of DesiredReports therefore follow the process
         /// bitness. The constructor leaves both fields at zero.
         /// </summary>
         public IntPtr hEventHandle;
         public uint DesiredReports;

         public ZESDAC_REGISTER_EVENT()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = ZESDAC_REGISTER_EVENT_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class ZESDAC_DEREGISTER_EVENT
      {
         public const uint ZESDAC_DEREGISTER_EVENT_MAGIC_NUMBER = 0xD0A9E63C;
         public AUTHENTICATION Authentication;
         /// <summary>
         /// Carries only the common header and magic number, with no handle or report mask.
         /// </summary>
         public uint MagicNumber;

         public ZESDAC_DEREGISTER_EVENT()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = ZESDAC_DEREGISTER_EVENT_MAGIC_NUMBER;
         }
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class ZESDAC_INPUT_SET_DEVICE_ACCESS
      {
         public const uint SET_DEVICE_ACCESS_MAGIC_NUMBER = 0xA2806A80;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Holds 64 UTF-16 characters, 128 bytes inline, like the other DeviceName fields here.
         /// The three 32-bit masks follow it directly.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         public uint HIDAccessMask;    // dac functions use the same bits define (from zesdefs) as fac/cac.
         public uint HDCAccessMask;
         public uint ReportMask;
         /// <summary>
         /// Sets only the header, so DeviceName stays null and the masks stay 0 until the caller
         /// fills them.
         /// </summary>
         public ZESDAC_INPUT_SET_DEVICE_ACCESS()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = (uint)SET_DEVICE_ACCESS_MAGIC_NUMBER;
         }
      };



      //+*+*+*+*+*+*+*+*+*+*+*+*+*+*+*+ Cac Structures


      // use this struct just for the standard fields you already have then add the info you want.
      [StructLayout(LayoutKind.Sequential)]
      internal class REGISTER_EVENT
      {
         public const uint REGISTER_EVENT_MAGIC_NUMBER = 0x80A1F660;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// The handle is pointer-sized, so this request is larger in a 64-bit process than in a
         /// 32-bit one.
         /// </summary>
         public IntPtr hEventHandle;

         public REGISTER_EVENT()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = REGISTER_EVENT_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class DEREGISTER_EVENT
      {
         public const uint DEREGISTER_EVENT_MAGIC_NUMBER = 0x709AE500;
         public AUTHENTICATION Authentication;
         /// <summary>
         /// Like ZESDAC_DEREGISTER_EVENT, this carries only the header, under its own magic number.
         /// </summary>
         public uint MagicNumber;

         public DEREGISTER_EVENT()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = DEREGISTER_EVENT_MAGIC_NUMBER;
         }
      };

      // use this struct just for the standard fields you already have then add the info you want.
      [StructLayout(LayoutKind.Sequential)]
      internal class REPORTING_EVENT_V0
      {
         /// <summary>
         /// next is pointer-sized, so this header is laid out differently by bitness. In a 32-bit
         /// process it is 4+4+4+2 bytes padded to 16; in a 64-bit process it is 8+4+4+2 bytes
         /// padded to 24.
         /// </summary>
         public IntPtr next;
         public UInt32 StructureType;
         public UInt32 NumberOfIdenticalEvents;
         /// <summary>
         /// A 16-bit flag rather than a bool, so its marshaled size is fixed at two bytes.
         /// </summary>
         public ushort bMore;

         public REPORTING_EVENT_V0()
         {
         }
      };

      // use this struct just for the standard fields you already have then add the info you want.
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class REPORTING_EVENT_VA
      {
         /// <summary>
         /// Fixed header for VA reports: StructureType at offset 0, NumberOfIdenticalEvents at 4,
         /// QuedTime at 8, a 128-byte DeviceName at 16 and DeviceType at 144, padded to 152 bytes.
         /// The VA event bodies leave out the device name and type, so those come only from this
         /// header.
         /// </summary>
         public UInt32 StructureType;
         public UInt32 NumberOfIdenticalEvents;
         public Int64 QuedTime;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         public UInt32 DeviceType;

         public REPORTING_EVENT_VA()
         {
         }
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class ZESDAC_REPORT_EVENT_QUEUE_TIMEOUT_EVENT
      {
         /// <summary>
         /// Three 8-byte fields make 24 bytes with no padding. The layout matches
         /// EVENT_QUEUE_TIMEOUT_EVENT but is declared separately for the device access driver's
         /// size calculation.
         /// </summary>
         public UInt64 EventsDropped;
         public Int64 OldestEventOnQueueTime;
         public Int64 QueueTimeoutTime;

         public ZESDAC_REPORT_EVENT_QUEUE_TIMEOUT_EVENT()
         {
         }
      };


      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class ZESDAC_INPUT_SET_HDC_DEVICE_TYPES
      {
         public const uint SET_HDC_DEVICE_MAGIC_NUMBER = 0xA2806A80;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         /// <summary>
         /// Each mask array is marshaled inline as exactly eight 32-bit values. The constructor
         /// does not allocate these arrays, so the caller assigns them.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 8)]
         public uint[] HIDAccess;
         [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 8)]
         public uint[] HDCAccessMask;
         [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 8)]
         public uint[] ReportMask;

         public ZESDAC_INPUT_SET_HDC_DEVICE_TYPES()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = (uint)SET_HDC_DEVICE_MAGIC_NUMBER;
         }
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class ZESDAC_REPORT_ADD_REMOVE_DEVICE_EVENT
      {
         /// <summary>
         /// An int rather than a bool, so its size is fixed at four bytes. ToCurrent passes it on
         /// unchanged, so any nonzero value reaches the managed event as it is.
         /// </summary>
         public int IsAddDevice;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceClassGUID;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceClassName;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceFriendlyName;
         public int CurrentHDCAccess;                          // mask matching the define in the input struct

         /// <summary>
         /// Copies all five fields into a new ZESDAC_AddRemoveDeviceEvent. Strings are references,
         /// so the result shares the same string objects with this instance.
         /// </summary>
         public ZESDAC_AddRemoveDeviceEvent ToCurrent()
         {
            ZESDAC_AddRemoveDeviceEvent temp = new ZESDAC_AddRemoveDeviceEvent();

            temp.IsAddDevice = this.IsAddDevice;
            temp.DeviceClassGUID = this.DeviceClassGUID;
            temp.DeviceClassName = this.DeviceClassName;
            temp.DeviceFriendlyName = this.DeviceFriendlyName;
            temp.CurrentHDCAccess = this.CurrentHDCAccess;

            return (temp);
         }
      };

      // use this struct just for the standard fields you already have then add the info you want.
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class ZESDAC_REPORTING_EVENT_VA
      {
         /// <summary>
         /// Same 152-byte layout as REPORTING_EVENT_VA, with the first field named EventType
         /// instead of StructureType.
         /// </summary>
         public uint EventType;
         public UInt32 NumberOfIdenticalEvents;
         public Int64 QuedTime;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         public UInt32 DeviceType;

         public ZESDAC_REPORTING_EVENT_VA()
         {
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_GET_EVENT_V0
      {
         /// <summary>
         /// The V0 event request carries only the header. INPUT_GET_EVENT_VA adds ReturnMaxEvents
         /// and uses a different magic number.
         /// </summary>
         public const uint GET_EVENT_MAGIC_NUMBER = 0xE87140C0;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;

         public INPUT_GET_EVENT_V0()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = GET_EVENT_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_GET_EVENT_VA
      {
         public const uint GET_EVENT_MAGIC_NUMBER = 0xE82760C8;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Left at 0 by the constructor, so the caller sets how many reports a single request may
         /// return.
         /// </summary>
         public uint ReturnMaxEvents;

         public INPUT_GET_EVENT_VA()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = GET_EVENT_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class OUTPUT_GET_EVENT_VA
      {
         /// <summary>
         /// Marshal.SizeOf gives 16 bytes for this reply, not 12, because the 8-byte first field
         /// sets 8-byte alignment and 8 + 4 rounds up to 16.
         /// </summary>
         public UInt64 ReportsStillInQue;
         public Int32 ReportsReturned;
      };
      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_ZESDAC_GET_EVENT_VA
      {
         /// <summary>
         /// The device access driver's counterpart of INPUT_GET_EVENT_VA, identical in layout but
         /// with its own magic number.
         /// </summary>
         public const uint ZESDAC_GET_EVENT_MAGIC_NUMBER = 0xE13A7E6C;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint ReturnMaxEvents;

         public INPUT_ZESDAC_GET_EVENT_VA()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = ZESDAC_GET_EVENT_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class OUTPUT_ZESDAC_GET_EVENT_VA
      {
         /// <summary>
         /// Same 16-byte layout as OUTPUT_GET_EVENT_VA, with padding after ReportsReturned.
         /// </summary>
         public UInt64 ReportsStillInQue;
         public Int32 ReportsReturned;
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_SET_VOLUME_INFO
      {
         public const uint SET_VOLUME_INFO_MAGIC_NUMBER = 0xC12F6A30;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;

         /// <summary>
         /// A 16-bit flag between the 128-byte DeviceName and the 520-byte MountPoint. All three
         /// fields are 2-byte aligned, so no padding falls between them.
         /// </summary>
         public UInt16 bSystemVolume;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]       // Path to mounted drive
         public string MountPoint;

         public INPUT_SET_VOLUME_INFO()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SET_VOLUME_INFO_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_SET_HDC_DEVICE_TYPES
      {
         public const uint SET_HDC_DEVICE_MAGIC_NUMBER = 0xB61298B0;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Two inline arrays of eight 32-bit values each, which the constructor leaves null for
         /// the caller to assign.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 8)]
         public uint[] DeviceControlActions;      // what to do for control of this dev type
         [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 8)]
         public uint[] AccessReportMasks;     // what open/create operations are to be reported.
         /// <summary>
         /// The two 64-bit thresholds give the class 8-byte alignment, so the marshaler may pad
         /// before them depending on where the arrays end.
         /// </summary>
         public UInt64 ReadSizeThreshold;
         public UInt64 WriteSizeThreshold;

         public INPUT_SET_HDC_DEVICE_TYPES()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SET_HDC_DEVICE_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_DIAGS
      {
         public const uint DIAGS_MAGIC_NUMBER = 0xC457AA90;

         // do not make up new types, just obtain info from existing ones.
         public const uint DIAG_TYPE_ALL_ATTACHMENTS = 0x00000001;
         /// <summary>
         /// Diagnostic selectors are the plain values 1 to 5, not bit flags, so DiagType holds
         /// exactly one of them.
         /// </summary>
         public const uint DIAG_TYPE_HDC_STATUS = 0x00000002;
         public const uint DIAG_TYPE_DRIVE_MAPPINGS = 0x00000003;
         public const uint DIAG_GET_HDC_GLOBAL_SETTINGS = 0x00000004;
         public const uint DIAG_GET_DRIVE_SETTINGS = 0x00000005;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint DiagType;          // one of the above

         public INPUT_DIAGS()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = DIAGS_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class OUTPUT_DIAGS
      {
         /// <summary>
         /// Layout: DiagType at offset 0 and the 2-byte bSupported at 4, then two padding bytes so
         /// that iBytesRequired starts at 8 and iNumberOfStructs at 12, for 16 bytes in all.
         /// </summary>
         public uint DiagType;      // pass to calculate the sizes using diag type
         public UInt16 bSupported;              // !CURRENTLY not implemented! true or false indicates support for the diagnostics type
         public uint iBytesRequired;   //size in bytes needed to contain all the structures.
         public uint iNumberOfStructs;    // how many structs are needed
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_WRITE_SS_WITH_HASH
      {
         public const uint WRITE_SS_HASH_MAGIC_NUMBER = 0xDD559A30;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Declared with SS_HASH_LENGTH elements, and the constructor allocates exactly that many,
         /// so the managed array length matches SizeConst.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = SS_HASH_LENGTH)]
         public byte[] HashValue;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SS_HASH_MAX_FILENAME_LENGTH)]
         public string FileName;
         /// <summary>
         /// iBufferSize and pFileData describe an unmanaged buffer owned by the caller. Only the
         /// pointer value is marshaled, so that memory must stay allocated while the driver uses
         /// it, and the pointer's width follows the process bitness.
         /// </summary>
         public uint iBufferSize;
         public IntPtr pFileData;

         public INPUT_WRITE_SS_WITH_HASH()
         {
            Authentication = new AUTHENTICATION();
            HashValue = new byte[SS_HASH_LENGTH];
            MagicNumber = WRITE_SS_HASH_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_READ_SS_WITH_HASH
      {
         public const uint READ_SS_HASH_MAGIC_NUMBER = 0xE9172FA0;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = SS_HASH_LENGTH)]
         public byte[] HashValue;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SS_HASH_MAX_FILENAME_LENGTH)]
         public string FileName;
         /// <summary>
         /// Same field layout as INPUT_WRITE_SS_WITH_HASH, told apart only by its magic number and
         /// control code.
         /// </summary>
         public uint iBufferSize;
         public IntPtr pFileData;

         public INPUT_READ_SS_WITH_HASH()
         {
            Authentication = new AUTHENTICATION();
            HashValue = new byte[SS_HASH_LENGTH];
            MagicNumber = READ_SS_HASH_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_READ_SS_WITH_HASH
      {
         public uint HashCompareResult;
         public uint FileSize;      // return the actual file size no matter the iBufferSize

         /// <summary>
         /// Starts HashCompareResult at the failure status, so a reply object the driver never
         /// overwrites reads as a failed comparison rather than a success.
         /// </summary>
         public OUTPUT_READ_SS_WITH_HASH()
         {
            HashCompareResult = (uint)P6XStatus.HASH_VALUE_FAILED;
            FileSize = 0;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_DELETE_SS_WITH_HASH
      {
         public const uint DELETE_SS_HASH_MAGIC_NUMBER = 0xF12AC330;

         /// <summary>
         /// Unlike the read and write requests, this has no hash or buffer fields, so the file is
         /// named only by FileName.
         /// </summary>
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SS_HASH_MAX_FILENAME_LENGTH)]
         public string FileName;

         public INPUT_DELETE_SS_WITH_HASH()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = DELETE_SS_HASH_MAGIC_NUMBER;
         }
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_CAUSE_BSOD
      {
         public const uint CAUSE_BSOD_MAGIC_NUMBER = 0xF92CD3C0;

         /// <summary>
         /// Carries a code and four 32-bit parameters after the common header. The constructor sets
         /// only the header, so these stay 0 until assigned.
         /// </summary>
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint BSOD_NUMBER;
         public uint Parameter1;
         public uint Parameter2;
         public uint Parameter3;
         public uint Parameter4;

         public INPUT_CAUSE_BSOD()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = CAUSE_BSOD_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_GUS_TO_USER
      {
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Stamped with the class-level GUS_MAGIC_NUMBER. BufferSize stays 0 until the caller sets
         /// it.
         /// </summary>
         public uint BufferSize;

         public INPUT_GUS_TO_USER()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = GUS_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_GUS_TO_USER
      {
         /// <summary>
         /// Status and RequiredBuffSize take 8 bytes, followed by the pointer-sized DriverContext
         /// and then Operation and BufferSize. That is 20 bytes in a 32-bit process and 24 in a
         /// 64-bit one. INPUT_GUS_TO_DRVR has a DriverContext field of the same type.
         /// </summary>
         public uint Status;
         public uint RequiredBuffSize;
         public IntPtr DriverContext;
         public uint Operation;
         public uint BufferSize;
      };

      //*******************
      //gus to driver struct
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_GUS_TO_DRVR
      {
         /// <summary>
         /// This constant hides IOCTL.GUS_MAGIC_NUMBER inside the class. Both hold the same value,
         /// so the two GUS requests stamp identical magic numbers.
         /// </summary>
         public const uint GUS_MAGIC_NUMBER = 0xE1914047;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint Status;
         public IntPtr DriverContext;
         public uint BufferSize;

         public INPUT_GUS_TO_DRVR()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = GUS_MAGIC_NUMBER;
         }
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_GUS_TO_DRVR
      {
         /// <summary>
         /// A single pointer-sized field, so the reply is 4 bytes in a 32-bit process and 8 in a
         /// 64-bit one.
         /// </summary>
         public IntPtr Reserved;
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class REGISTER_GUS_EVENT
      {
         public const uint REGISTER_GUS_EVENT_MAGIC_NUMBER = 0x81CCDE97;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Pointer-sized, as in the other register requests, so the layout follows the process
         /// bitness.
         /// </summary>
         public IntPtr hEventHandle;

         public REGISTER_GUS_EVENT()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = REGISTER_GUS_EVENT_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class DEREGISTER_GUS_EVENT
      {
         public const uint DEREGISTER_GUS_EVENT_MAGIC_NUMBER = 0x820DDDA7;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;

         public DEREGISTER_GUS_EVENT()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = DEREGISTER_GUS_EVENT_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class GUS_LONG_FILE_NAME_RESPONSE
      {
         /// <summary>
         /// Holds 261 UTF-16 characters, 522 bytes. That is one more than the 260-character paths
         /// elsewhere here, so a 260-character path still fits with its terminator.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 261)]
         public string filePath;
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class QUERY_FAC_ACTION_VA
      {
         /// <summary>
         /// 65 characters make 130 bytes, which is not a multiple of 4, so two padding bytes come
         /// before DeviceType. Filename at 261 characters likewise ends at 658, two bytes short of
         /// 4-byte alignment. These gaps produce the 1328-byte total that MaxGUSEventSize measures.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
         public string DeviceName; // dfac needs volume info as well
         public Int32 DeviceType;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 261)]
         public string Filename;
         public UInt32 DesiredAccess;
         public UInt32 ActionTaken;
         public Int32 ClientContext;
         public UInt32 GroupTag;
         public Int32 ProcessId;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (324))]
         public string ProcessLoadPath;
      };
      //**********************

      [StructLayout(LayoutKind.Sequential)]
      internal class SET_REPORTING
      {
         public const uint SET_REPORTING_MAGIC_NUMBER = 0xC03ADA30;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint DesiredReports;

         public SET_REPORTING()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SET_REPORTING_MAGIC_NUMBER;
            // Starts with no report types requested, so the caller adds the ones it wants to
            // DesiredReports.
            DesiredReports = (uint)SetReportType.SET_REPORT_TYPE_NONE;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_GET_VERSION
      {
         public const uint GET_VERSION_MAGIC_NUMBER = 0x81025326;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;

         public INPUT_GET_VERSION()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = GET_VERSION_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class OUTPUT_GET_VERSION
      {
         public UInt32 DriverVersion;
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_SET_DEVICE_ACCESS
      {
         public const uint SET_DEVICE_ACCESS_MAGIC_NUMBER = 0xDD2F6A80;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         /// <summary>
         /// Two 32-bit masks followed by two 64-bit thresholds. The 64-bit fields give the class
         /// 8-byte alignment.
         /// </summary>
         public UInt32 HDCAccessMask;
         public UInt32 AccessReportMask;
         public UInt64 ReadSizeThreshold;
         public UInt64 WriteSizeThreshold;

         public INPUT_SET_DEVICE_ACCESS()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SET_DEVICE_ACCESS_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_ADD_DFAC_ENTRY
      {
         public const uint ADD_DFAC_ENTRY_MAGIC_NUMBER = 0xA416E738;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// The entry is a DFACFile placed after the header, and the constructor does not assign
         /// it.
         /// </summary>
         public DFACFile fac;

         public INPUT_ADD_DFAC_ENTRY()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = ADD_DFAC_ENTRY_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_REMOVE_DFAC_ENTRY
      {
         public const uint REMOVE_DFAC_ENTRY_MAGIC_NUMBER = 0xD0936F8E;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Same layout as INPUT_ADD_DFAC_ENTRY apart from the magic number.
         /// </summary>
         public DFACFile fac;

         public INPUT_REMOVE_DFAC_ENTRY()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = REMOVE_DFAC_ENTRY_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_CLEAR_DFAC_LIST
      {
         public const uint CLEAR_DFAC_LIST_MAGIC_NUMBER = 0xC0039364;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// GroupTag is not set by the constructor and stays 0 unless the caller assigns it.
         /// </summary>
         public UInt32 GroupTag;

         public INPUT_CLEAR_DFAC_LIST()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = CLEAR_DFAC_LIST_MAGIC_NUMBER;
         }
      };
      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_QUERY_DFAC_LIST
      {
         public const uint DFAC_QUERY_MAGIC_NUMBER = 0x0C007A70;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint ReturnMaxFileEntries;
         public UInt32 GroupTag;

         public INPUT_QUERY_DFAC_LIST()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = DFAC_QUERY_MAGIC_NUMBER;
            // Starts at 0, so the caller sets how many entries its preallocated output buffer can
            // take before sending.
            ReturnMaxFileEntries = 0;
         }
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_QUERY_DFAC_LIST
      {
         /// <summary>
         /// The completion codes are full 32-bit patterns, so a zero-filled reply matches neither
         /// of them.
         /// </summary>
         public const uint DFAC_RESULT_COMPLETE = 0x7910FFE0;
         public const uint DFAC_RESULT_BUFFER_TOO_SMALL = 0xCDC038D8;
         public UInt32 CompletionCode; // response complete or buffer too small
         public UInt32 EntriesInBuffer; // how many are filled in the buffer (pre allocated)
         public UInt32 TotalEntries;         // how many are in the list?
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_TRIGGER_OPEN_FILE_REPORT
      {
         /// <summary>
         /// Unlike the other magic constants, this one is private, so only this class's constructor
         /// can supply it.
         /// </summary>
         private const uint OPEN_FILE_REPORT_MAGIC_NUMBER = 0xD37A6C80;
         /// <summary>
         /// The two trigger types are the alternatives 0 and 1, not flags, and the constructor
         /// picks 0.
         /// </summary>
         public const uint ACCESSED_OPEN_FILE_REPORT = 0x00000000;
         public const uint ALL_OPEN_FILE_REPORT = 0x00000001;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName; // "" -> all drives otherwise use shadow label or system for sysem;
         public UInt32 TriggerType;  // reporting sent contains all or only accessed file.

         public INPUT_TRIGGER_OPEN_FILE_REPORT()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = OPEN_FILE_REPORT_MAGIC_NUMBER;
            TriggerType = ACCESSED_OPEN_FILE_REPORT;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_SET_GUS_TIMEOUT_TIME
      {
         public const uint SET_GUS_TIMEOUT_TIME_MAGIC_NUMBER = 0xC0853CA0;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// TimeOutSetting is a 32-bit value that stays 0 unless the caller assigns it.
         /// </summary>
         public uint TimeOutSetting;

         public INPUT_SET_GUS_TIMEOUT_TIME()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SET_GUS_TIMEOUT_TIME_MAGIC_NUMBER;
         }
      };


      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_QUERY_DEVICE_TYPE
      {
         public const uint QUERY_DEVICE_TYPE_MAGIC_NUMBER = 0xD15A2C78;

         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;

         public INPUT_QUERY_DEVICE_TYPE()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = QUERY_DEVICE_TYPE_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_QUERY_DEVICE_TYPE
      {
         public uint DeviceType;
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class PSS_PER_FILE
      {
         /// <summary>
         /// Being const, PSS_PERSISTENT_FILE plays no part in the layout. Only the two uint fields
         /// are marshaled, 8 bytes in all.
         /// </summary>
         public const string PSS_PERSISTENT_FILE = "PSSPers";

         public const uint PSS_PERS_FILE_STRUCT_VER = (uint)1;       // version 1 of the persistent data structure.
         public uint StructureVersion;
         public uint ProtectSecureStoreState;


         /// <summary>
         /// New records start at version 1 with checking stopped, the same default that
         /// SET_FSFD_STATE uses.
         /// </summary>
         public PSS_PER_FILE()
         {
            StructureVersion = PSS_PERS_FILE_STRUCT_VER;
            ProtectSecureStoreState = (uint)Operations.StopChecking;
         }
      };

      // new dfac acl 

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_ADD_DFAC_ACL_ENTRY
      {
         public const uint ADD_DFAC_ACL_ENTRY_MAGIC_NUMBER = 0x80630E87;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Same shape as INPUT_ADD_DFAC_ENTRY, but carries a DFACProcess instead of a DFACFile.
         /// </summary>
         public DFACProcess fac;

         public INPUT_ADD_DFAC_ACL_ENTRY()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = ADD_DFAC_ACL_ENTRY_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_REMOVE_DFAC_ACL_ENTRY
      {
         public const uint REMOVE_DFAC_ACL_ENTRY_MAGIC_NUMBER = 0xD0866F8E;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         /// <summary>
         /// Same layout as the ACL add request apart from the magic number.
         /// </summary>
         public DFACProcess fac;

         public INPUT_REMOVE_DFAC_ACL_ENTRY()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = REMOVE_DFAC_ACL_ENTRY_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_CLEAR_DFAC_ACL_LIST
      {
         public const uint CLEAR_DFAC_ACL_LIST_MAGIC_NUMBER = 0xCD03980C;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public UInt32 GroupTag;

         public INPUT_CLEAR_DFAC_ACL_LIST()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = CLEAR_DFAC_ACL_LIST_MAGIC_NUMBER;
         }
      };
      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_QUERY_DFAC_ACL_LIST
      {
         public const uint DFAC_ACL_QUERY_MAGIC_NUMBER = 0x080C8A90;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         public uint ReturnMaxFileEntries;
         public UInt32 GroupTag;

         public INPUT_QUERY_DFAC_ACL_LIST()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = DFAC_ACL_QUERY_MAGIC_NUMBER;
            ReturnMaxFileEntries = 0;
         }
      };
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_QUERY_DFAC_ACL_LIST
      {
         /// <summary>
         /// Uses the same completion values as OUTPUT_QUERY_DFAC_LIST, so both list replies can be
         /// checked against either class's constants.
         /// </summary>
         public const uint DFAC_RESULT_COMPLETE = 0x7910FFE0;
         public const uint DFAC_RESULT_BUFFER_TOO_SMALL = 0xCDC038D8;
         public UInt32 CompletionCode; // response complete or buffer too small
         public UInt32 EntriesInBuffer; // how many are filled in the buffer (pre allocated)
         public UInt32 TotalEntries;         // how many are in the list?
      };

      [StructLayout(LayoutKind.Sequential)]
      internal class INPUT_GET_SECURE_STORE_PATH
      {
         public const uint SECURE_STORE_PATH_MAGIC_NUMBER = 0xD800C750;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;

         public INPUT_GET_SECURE_STORE_PATH()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SECURE_STORE_PATH_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class OUTPUT_GET_SECURE_STORE_PATH
      {
         /// <summary>
         /// Holds 260 characters, 520 bytes. When reading it back, the marshaler stops at the first
         /// null character or after all 260, so a path that fills the field is still read whole.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string DirectoryPath; // not null terminated!
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class INPUT_SET_SECURE_STORE_PATH
      {
         public const uint SECURE_STORE_PATH_MAGIC_NUMBER = 0xD800C7A8;
         public AUTHENTICATION Authentication;
         public uint MagicNumber;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string DirectoryPath; // not null terminated!

         public INPUT_SET_SECURE_STORE_PATH()
         {
            Authentication = new AUTHENTICATION();
            MagicNumber = SECURE_STORE_PATH_MAGIC_NUMBER;
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class DEVICE_BLOCKED_EVENT_V0
      {
         /// <summary>
         /// A 656-byte V0 body: DeviceType and Operation (8 bytes), a 128-byte DeviceName and a
         /// 520-byte MountPoint.
         /// </summary>
         public Int32 DeviceType;
         public UInt32 Operation;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string MountPoint;

         public DEVICE_BLOCKED_EVENT_V0()
         {
         }
         /// <summary>
         /// Environment.NewLine is passed as argument 4, so each field after the first starts on
         /// its own tab-indented line.
         /// </summary>
         public override string ToString()
         {
            return (string.Format("Device Blocked v0: DeviceType: {0}{4}" +
               "\tOperation: {1}{4}" +
               "\tDeviceName: {2:x}{4}" +
               "\tMountPoint: {3}", DeviceType, Operation, DeviceName, MountPoint, Environment.NewLine));
         }

         /// <summary>
         /// Copies all four V0 fields. ProcessID and ProcessLoadPath are not in the V0 layout, so
         /// they keep whatever defaults DeviceBlockedEvent gives them.
         /// </summary>
         public DeviceBlockedEvent ToCurrent()
         {
            DeviceBlockedEvent temp = new DeviceBlockedEvent();

            temp.DeviceName = this.DeviceName;
            temp.DeviceType = this.DeviceType;
            temp.MountPoint = this.MountPoint;
            temp.Operation = this.Operation;

            return (temp);
         }

      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class DEVICE_BLOCKED_EVENT_VA
      {
         /// <summary>
         /// A 1176-byte VA body: Operation, a 520-byte MountPoint, ProcessID and a 648-byte
         /// ProcessLoadPath. The device name and type come from the report header instead.
         /// </summary>
         public UInt32 Operation;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string MountPoint;
         public Int32 ProcessID;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 324)]
         public string ProcessLoadPath;

         public DEVICE_BLOCKED_EVENT_VA()
         {
         }
         public override string ToString()
         {
            // NewLine is argument 0 here, so the title line ends right after its label.
            return (string.Format("Device Blocked vA: {0}" +
               "\tOperation: {1}{0}" +
               "\tMountPoint: {2}{0}" +
               "\tProcess: {3}, {4}", Environment.NewLine, Operation,
               MountPoint, ProcessID, ProcessLoadPath));
         }

         /// <summary>
         /// Copies the four VA fields. DeviceName and DeviceType are left unset on the result,
         /// because this layout does not contain them.
         /// </summary>
         public DeviceBlockedEvent ToCurrent()
         {
            DeviceBlockedEvent temp = new DeviceBlockedEvent();

            temp.MountPoint = this.MountPoint;
            temp.Operation = this.Operation;
            temp.ProcessID = this.ProcessID;
            temp.ProcessLoadPath = this.ProcessLoadPath;

            return (temp);
         }
      };

      /// <summary>
      /// A 656-byte V0 body: a 4-byte DeviceType, a 128-byte DeviceName, a 520-byte Filename and a
      /// 4-byte ProcessId.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class WRITE_BLOCKED_EVENT_V0
      {
         public Int32 DeviceType;      // 32 bit integer
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string Filename;
         public int ProcessId;         // get the process id of the process that caused the event

         public WRITE_BLOCKED_EVENT_V0()
         {
         }
         public override string ToString()
         {
            return (string.Format("Write Blocked v0: " +
               "{4}\tDevice: {0}{4}" +
               "\tDeviceType: {1}{4}" +
               "\tFilename: {2}{4}" +
               "\tProcessId: {3}", DeviceName, DeviceType, Filename, ProcessId, Environment.NewLine));
         }

         /// <summary>
         /// The V0 layout has no process path, so ProcessLoadPath is set to an empty string and the
         /// converted event never carries a null path from this source.
         /// </summary>
         public WriteBlockedEvent ToCurrent()
         {
            WriteBlockedEvent temp = new WriteBlockedEvent();
            temp.DeviceName = this.DeviceName;
            temp.DeviceType = this.DeviceType;
            temp.Filename = this.Filename;
            temp.ProcessId = this.ProcessId;
            temp.ProcessLoadPath = string.Empty;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class WRITE_BLOCKED_EVENT_VA
      {
         /// <summary>
         /// A 1172-byte VA body. ProcessId sits between the two strings without padding, because
         /// both strings are 2-byte aligned and end on a 4-byte boundary.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string Filename;
         public int ProcessId;         // get the process id of the process that caused the event
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 324)]
         public string ProcessLoadPath;

         public WRITE_BLOCKED_EVENT_VA()
         {
         }
         public override string ToString()
         {
            return (string.Format("Write Blocked v9: {0}" +
               "\tFilename: {1}{0}" +
               "\tProcess: {2}, {3}", Environment.NewLine,
               Filename, ProcessId, ProcessLoadPath));
         }

         /// <summary>
         /// As with the other VA bodies, the device fields are left unset on the result.
         /// </summary>
         public WriteBlockedEvent ToCurrent()
         {
            WriteBlockedEvent temp = new WriteBlockedEvent();
            temp.Filename = this.Filename;
            temp.ProcessId = this.ProcessId;
            temp.ProcessLoadPath = this.ProcessLoadPath;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class FAC_ACCESSED_EVENT_V0
      {
         /// <summary>
         /// A 668-byte V0 body: a 128-byte DeviceName, a 520-byte Filename and five 4-byte fields.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string Filename;
         public Int32 ProcessId;
         public UInt32 DesiredAccess;
         public UInt32 ActionTaken;
         public Int32 ClientContext;
         public Int32 GroupTag;

         public FAC_ACCESSED_EVENT_V0()
         {
         }
         /// <summary>
         /// Prints ClientContext and GroupTag in decimal and, through the X format, in hexadecimal.
         /// For example, a GroupTag of 26 appears as 26 (0x1A).
         /// </summary>
         public override string ToString()
         {
            return (string.Format("DFAC App: Device: {0}" +
               "{7}" + "\tFileName: {1}" +
               "{7}" + "\tProcessID: {2}" +
               "{7}" + "\tDesiredAccess: {3:x}" +
               "{7}" + "\tActionTaken: {4}" +
               "{7}" + "\tListContext: {5}" + "(0x{5:X})" +
               "{7}" + "\tGroup Tag: {6} (0x{6:X})",
               DeviceName, Filename, ProcessId, DesiredAccess, ActionTaken, ClientContext, GroupTag, Environment.NewLine));
         }

         /// <summary>
         /// The V0 layout has no process path, so ProcessLoadPath is set to an empty string.
         /// </summary>
         public FACAccessEvent ToCurrent()
         {
            FACAccessEvent temp = new FACAccessEvent();
            temp.DeviceName = this.DeviceName;
            temp.Filename = this.Filename;
            temp.DesiredAccess = this.DesiredAccess;
            temp.ActionTaken = this.ActionTaken;
            temp.ClientContext = this.ClientContext;
            temp.GroupTag = this.GroupTag;
            temp.ProcessId = this.ProcessId;
            temp.ProcessLoadPath = string.Empty;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class FAC_ACCESSED_EVENT_V9
      {
         /// <summary>
         /// Combines the V0 device name with the VA process path: 128 + 520 + 20 + 648 = 1316
         /// bytes.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string Filename;
         public Int32 ProcessId;
         public UInt32 DesiredAccess;
         public UInt32 ActionTaken;
         public Int32 ClientContext;
         public Int32 GroupTag;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 324)]
         public string ProcessLoadPath;

         public FAC_ACCESSED_EVENT_V9()
         {
         }
         public override string ToString()
         {
            return (string.Format("DFAC App: Device: {0}" +
               "{8}" + "\tFileName: {1}" +
               "{8}" + "\tProcess: {2}, {3}" +
               "{8}" + "\tDesiredAccess: {4:x}" +
               "{8}" + "\tActionTaken: {5}" +
               "{8}" + "\tListContext: {6}" + "(0x{6:X})" +
               "{8}" + "\tGroup Tag: {7} (0x{7:X})",
               DeviceName, Filename, ProcessId, ProcessLoadPath,
               DesiredAccess, ActionTaken, ClientContext, GroupTag, Environment.NewLine));
         }

         /// <summary>
         /// Copies every field, including DeviceName and ProcessLoadPath, so no member of the
         /// result is left to default because of a gap in this layout.
         /// </summary>
         public FACAccessEvent ToCurrent()
         {
            FACAccessEvent temp = new FACAccessEvent();
            temp.DeviceName = this.DeviceName;
            temp.Filename = this.Filename;
            temp.DesiredAccess = this.DesiredAccess;
            temp.ActionTaken = this.ActionTaken;
            temp.ClientContext = this.ClientContext;
            temp.GroupTag = this.GroupTag;
            temp.ProcessId = this.ProcessId;
            temp.ProcessLoadPath = this.ProcessLoadPath;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class FAC_ACCESSED_EVENT_VA
      {
         /// <summary>
         /// Field order differs from FAC_ACCESSED_EVENT_V0: ProcessId follows GroupTag here but
         /// comes before DesiredAccess there. A buffer must therefore be read with the class that
         /// matches its layout version.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string Filename;             // 64-bit change pad
         public UInt32 DesiredAccess;
         public UInt32 ActionTaken;
         public Int32 ClientContext;
         public Int32 GroupTag;
         public Int32 ProcessId;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 324)]
         public string ProcessLoadPath;

         public FAC_ACCESSED_EVENT_VA()
         {
         }
         public override string ToString()
         {
            return (string.Format("DFAC App:" +
               "{7}" + "\tFileName: {0}" +
               "{7}" + "\tProcess: {1}, {2}" +
               "{7}" + "\tDesiredAccess: {3:x}" +
               "{7}" + "\tActionTaken: {4}" +
               "{7}" + "\tListContext: {5}" + "(0x{5:X})" +
               "{7}" + "\tGroup Tag: {6} (0x{6:X})",
               Filename, ProcessId, ProcessLoadPath, DesiredAccess, ActionTaken,
               ClientContext, GroupTag, Environment.NewLine));
         }

         /// <summary>
         /// DeviceName is absent from the VA body and stays unset on the result.
         /// </summary>
         public FACAccessEvent ToCurrent()
         {
            FACAccessEvent temp = new FACAccessEvent();
            temp.Filename = this.Filename;
            temp.DesiredAccess = this.DesiredAccess;
            temp.ActionTaken = this.ActionTaken;
            temp.ClientContext = this.ClientContext;
            temp.GroupTag = this.GroupTag;
            temp.ProcessId = this.ProcessId;
            temp.ProcessLoadPath = this.ProcessLoadPath;
            return (temp);
         }
      };


      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class ALLOWED_READ_WRITE_EVENT_V0
      {
         /// <summary>
         /// This 696-byte body sets the V0 maximum. OpenFileTime lands at offset 128 and FileSize
         /// at 672, both already 8-byte aligned, so no padding is inserted.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         public Int64 OpenFileTime;
         public UInt64 BytesRead;
         public UInt64 BytesWritten;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string Filename;
         public UInt64 FileSize;
         public Int32 ProcessId;
         public UInt32 DesiredAccess;
         public Int32 ClientContext;
         public Int32 GroupTag;

         public ALLOWED_READ_WRITE_EVENT_V0() { }

         /// <summary>
         /// Argument 9 is Environment.NewLine, and GroupTag was placed after it as argument 10, so
         /// the argument order does not follow the display order. A new field would take the next
         /// free index, 11.
         /// </summary>
         public override string ToString()
         {
            return (string.Format("Allowed Read/Write: " +
               "{9}" + "\tDevice Name: {0}" +
               "{9}" + "\tOpenFileTime: {1}" +
               "{9}" + "\tBytesRead: {2}" +
               "{9}" + "\tBytesWritten: {3}" +
               "{9}" + "\tFilename: {4}" +
               "{9}" + "\tFileSize: {5}" +
               "{9}" + "\tProcessId: {6}" +
               "{9}" + "\tDesiredAccess: {7:X}" +
               "{9}" + "\tClientContext: {8} (0x{8:X})" +
               "{9}" + "\tGroup Tag: {10} (0x{10:X})",
               DeviceName, OpenFileTime, BytesRead, BytesWritten, Filename, FileSize,
               ProcessId, DesiredAccess, ClientContext, Environment.NewLine, GroupTag));
         }

         /// <summary>
         /// Unlike the other conversions, this one is static and takes its source as a parameter,
         /// so a null source throws NullReferenceException at the first read. FileContext,
         /// LastAccessTime, CreateOptions and CreateStatusInfo have no V0 counterpart and keep the
         /// result's defaults, while ProcessLoadPath is set to an empty string.
         /// </summary>
         public static AllowedReadWriteEvent ToCurrent(IOCTL.ALLOWED_READ_WRITE_EVENT_V0 source)
         {
            AllowedReadWriteEvent temp = new AllowedReadWriteEvent();
            temp.DeviceName = source.DeviceName;
            temp.OpenFileTime = source.OpenFileTime;
            temp.BytesRead = source.BytesRead;
            temp.BytesWritten = source.BytesWritten;
            temp.Filename = source.Filename;
            temp.FileSize = source.FileSize;
            temp.ProcessId = source.ProcessId;
            temp.DesiredAccess = source.DesiredAccess;
            temp.ClientContext = source.ClientContext;
            temp.GroupTag = source.GroupTag;
            temp.ProcessLoadPath = string.Empty;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class ALLOWED_READ_WRITE_EVENT_VA
      {
         /// <summary>
         /// The largest VA body at 1240 bytes. Its offsets are 0 for this field, then 8 and 16,
         /// Filename at 24, the three counters at 544, 552 and 560, six 4-byte fields from 568, and
         /// ProcessLoadPath at 592.
         /// </summary>
         public UInt64 OCCListContext;
         public Int64 OpenFileTime;
         public Int64 LastAccessTime;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string Filename;
         public UInt64 BytesRead;
         public UInt64 BytesWritten;
         public UInt64 FileSize;
         public UInt32 DesiredAccess;
         public UInt32 CreateOptions;
         public UInt32 CreateStatusInfo;
         public Int32 ClientContext;
         public Int32 GroupTag;
         public Int32 ProcessId;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 324)]
         public string ProcessLoadPath;


         public ALLOWED_READ_WRITE_EVENT_VA() { }

         /// <summary>
         /// Environment.NewLine is argument 12, and ProcessId and ProcessLoadPath come after it as
         /// arguments 13 and 14.
         /// </summary>
         public override string ToString()
         {
            return (string.Format("Allowed Read/Write: " +
               "{12}" + "\tContext: {0}" +
               "{12}" + "\tOpenFileTime: {1}" +
               "{12}" + "\tLastAccessTime: {2}" +
               "{12}" + "\tFilename: {3}" +
               "{12}" + "\tBytesRead: {4}" +
               "{12}" + "\tBytesWritten: {5}" +
               "{12}" + "\tFileSize: {6}" +
               "{12}" + "\tDesiredAccess: {7:X}" +
               "{12}" + "\tCreatOptions: {8} (0x{8:X})" +
               "{12}" + "\tCreateStatusInfo: {9} (0x{9:X})" +
               "{12}" + "\tClientContext: {10} (0x{10:X})" +
               "{12}" + "\tGroup Tag: {11} (0x{11:X})" +
               "{12}" + "\tProcessId: {13}, {14}",
               OCCListContext, OpenFileTime, LastAccessTime, Filename,
               BytesRead, BytesWritten, FileSize, DesiredAccess, CreateOptions,
               CreateStatusInfo, ClientContext, GroupTag, Environment.NewLine,
               ProcessId, ProcessLoadPath));
         }
         /// <summary>
         /// OCCListContext is copied into the result's FileContext member. DeviceName is not part
         /// of the VA body and stays unset.
         /// </summary>
         public AllowedReadWriteEvent ToCurrent()
         {
            AllowedReadWriteEvent temp = new AllowedReadWriteEvent();
            temp.FileContext = this.OCCListContext;
            temp.OpenFileTime = this.OpenFileTime;
            temp.LastAccessTime = this.LastAccessTime;
            temp.BytesRead = this.BytesRead;
            temp.BytesWritten = this.BytesWritten;
            temp.Filename = this.Filename;
            temp.FileSize = this.FileSize;
            temp.ProcessId = this.ProcessId;
            temp.DesiredAccess = this.DesiredAccess;
            temp.CreateOptions = this.CreateOptions;
            temp.CreateStatusInfo = this.CreateStatusInfo;
            temp.ClientContext = this.ClientContext;
            temp.GroupTag = this.GroupTag;
            temp.ProcessLoadPath = this.ProcessLoadPath;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class VOL_MOUNTED_EVENT_V0
      {
         /// <summary>
         /// A 656-byte V0 body: two 4-byte fields, a 128-byte DeviceName and a 520-byte MountPoint.
         /// </summary>
         public Int32 DeviceType;      // 32 bit integer
         public UInt32 IsMountEvent;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string MountPoint;

         public VOL_MOUNTED_EVENT_V0()
         {
         }

         /// <summary>
         /// IsMountEvent is printed as its raw number, so a mount and an unmount differ only in
         /// that value.
         /// </summary>
         public override string ToString()
         {
            return (string.Format("Volume Mount: Mount: {0}" +
               "{4}" + "\tName: {1}" +
               "{4}" + "\tMountPoint: {2}" +
               "{4}" + "\tDeviceType: {3}{4}", IsMountEvent, DeviceName, MountPoint, DeviceType, Environment.NewLine));
         }

         public VolumeMountEvent ToCurrent()
         {
            VolumeMountEvent temp = new VolumeMountEvent();
            temp.DeviceName = this.DeviceName;
            temp.DeviceType = this.DeviceType;
            temp.IsMountEvent = this.IsMountEvent;
            temp.MountPoint = this.MountPoint;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class VOL_MOUNTED_EVENT_VA
      {
         /// <summary>
         /// A 524-byte VA body: IsMountEvent and a 520-byte MountPoint.
         /// </summary>
         public UInt32 IsMountEvent;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string MountPoint;

         public VOL_MOUNTED_EVENT_VA()
         {
         }

         public override string ToString()
         {
            return (string.Format("Volume Mount: Mount: {0}" + "{1}" +
               "\tMountPoint: {2}" + "{1}", IsMountEvent, Environment.NewLine, MountPoint));
         }

         /// <summary>
         /// Leaves DeviceName and DeviceType unset, because this layout does not carry them.
         /// </summary>
         public VolumeMountEvent ToCurrent()
         {
            VolumeMountEvent temp = new VolumeMountEvent();
            temp.IsMountEvent = this.IsMountEvent;
            temp.MountPoint = this.MountPoint;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class MOUNT_POINT_MAP_EVENT_V0
      {
         /// <summary>
         /// A 652-byte V0 body: DeviceType, a 128-byte DeviceName and a 520-byte MountPoint. 652 is
         /// already a multiple of 4, so there is no tail padding.
         /// </summary>
         public Int32 DeviceType;      // 32 bit integer
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string MountPoint;

         public MOUNT_POINT_MAP_EVENT_V0()
         {
         }

         public override string ToString()
         {
            return (string.Format("Mount Point Map:" +
               "{3}" + "\tName: {0}" +
               "{3}" + "\tMountPoint: {1}" +
               "{3}" + "\tDeviceType: {2}", DeviceName, MountPoint, DeviceType, Environment.NewLine));
         }

         public MountPointMapEvent ToCurrent()
         {
            MountPointMapEvent temp = new MountPointMapEvent();
            temp.DeviceName = this.DeviceName;
            temp.DeviceType = this.DeviceType;
            temp.MountPoint = this.MountPoint;
            return (temp);
         }
      };

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class MOUNT_POINT_MAP_EVENT_VA
      {
         /// <summary>
         /// At 520 bytes, this is the smallest VA body apart from the timeout report.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
         public string MountPoint;

         public MOUNT_POINT_MAP_EVENT_VA()
         {
         }

         public override string ToString()
         {
            return (string.Format("Mount Point Map:" + "{0}" +
               "\tMountPoint: {1}", Environment.NewLine, MountPoint));
         }

         /// <summary>
         /// Copies only MountPoint, the single field of this layout.
         /// </summary>
         public MountPointMapEvent ToCurrent()
         {
            MountPointMapEvent temp = new MountPointMapEvent();
            temp.MountPoint = this.MountPoint;
            return (temp);
         }
      };


      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class EVENT_QUEUE_TIMEOUT_EVENT
      {
         /// <summary>
         /// A 24-byte body of three 8-byte fields with no padding. It has no conversion method, so
         /// callers read its fields directly.
         /// </summary>
         public UInt64 EventsDropped;
         public Int64 OldestEventOnQueueTime;
         public Int64 QueueTimeoutTime;

         public EVENT_QUEUE_TIMEOUT_EVENT()
         {
         }
      };


      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class DAC_READ_WRITE_EVENT
      {
         /// <summary>
         /// Operation values are 0, 1 and 2. TRIGGERED_REPORT is zero, so a zero-filled event reads
         /// as a triggered report.
         /// </summary>
         public const uint TRIGGERED_REPORT = 0x00000000;
         public const uint SECTOR_READ = 0x00000001;
         public const uint DAC_SECTOR_WRITE = 0x00000002;

         /// <summary>
         /// Operation is 4 bytes and is followed by 8-byte fields, so four padding bytes come after
         /// it. Eight 8-byte fields then run to offset 72, ProcessId to 76 and the 648-byte path to
         /// 724, and the size rounds up to 728.
         /// </summary>
         public UInt32 Operation;
         public Int64 FirstReadAccessTime;
         public Int64 LastReadAccessTime;
         public Int64 FirsWritetAccessTime;
         public Int64 LastWriteAccessTime;
         public UInt64 ReadSize;
         public UInt64 WriteSize;
         public UInt64 TotalBytesRead;
         public UInt64 TotalBytesWritten;
         public Int32 ProcessId;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (324))]
         public string ProcessLoadPath;

         public DAC_READ_WRITE_EVENT()
         {
         }
      };


      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal class DIAG_SPECIFIC_ALL_ATTACHMENTS
      {
         /// <summary>
         /// A 128-byte record holding a single 64-character DeviceName.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
         public string DeviceName;

         public DIAG_SPECIFIC_ALL_ATTACHMENTS()
         {
         }
      };

      #endregion
   
      #region Codes named by the requests and the report handling

      /// <summary>
      /// Access right bits of the control codes (winnt.h).
      /// </summary>
      public enum FILE_ACCESS : uint
      {
         FILE_READ_DATA = 0x0001,
         FILE_WRITE_DATA = 0x0002,
      }

      /// <summary>
      /// SET_FSFD_STATE operations: stop or start the driver's checking.
      /// </summary>
      public enum Operations : uint
      {
         StopChecking = 0,
         StartChecking = 1,
      }

      public enum ENABLE_OFF : uint
      {
         EnableFalse = 0,
         EnableTrue = 1,
      }

      /// <summary>
      /// SET_REPORTING DesiredReports starts with no report type; the types are OR-ed in.
      /// </summary>
      public enum SetReportType : uint
      {
         SET_REPORT_TYPE_NONE = 0,
      }

      /// <summary>
      /// HashCompareResult of a secure store read.
      /// </summary>
      public enum P6XStatus : uint
      {
         HASH_VALUE_OK = 0,
         HASH_VALUE_FAILED = 1,
      }

      /// <summary>
      /// StructureType of a report the driver queues.
      /// </summary>
      public enum EventType : uint
      {
         DeviceBlocked = 1,
         WriteBlocked = 2,
         FACAccessed = 3,
         VolumeMounted = 4,
         MountPointMapped = 5,
         AllowedReadWrite = 6,
         OpenFile = 7,
         VolumeNotMapped = 8,
         FirstRead = 9,
         FirstWrite = 10,
         QueueMaintance = 11,
      }

      /// <summary>
      /// DiagType of INPUT_DIAGS, the DIAG_ constants of that request.
      /// </summary>
      public enum eDiagnostics : uint
      {
         DIAG_ALL_ATTACHMENTS = INPUT_DIAGS.DIAG_TYPE_ALL_ATTACHMENTS,
         DIAG_GLOBAL_SETTINGS = INPUT_DIAGS.DIAG_GET_HDC_GLOBAL_SETTINGS,
         DIAG_SPECIFIIC_DRIVE = INPUT_DIAGS.DIAG_GET_DRIVE_SETTINGS,
      }

      /// <summary>
      /// Operation of a special file request, the SPECIAL_FILE_OP_ constants.
      /// </summary>
      public enum SPECIAL_OPERATION : uint
      {
         SPECIAL_READ = INPUT_SPECIAL_FILE.SPECIAL_FILE_OP_READ,
         SPECIAL_WRITE = INPUT_SPECIAL_FILE.SPECIAL_FILE_OP_WRITE,
         SPECIAL_DELETE = INPUT_SPECIAL_FILE.SPECIAL_FILE_OP_DELETE,
      }

      /// <summary>
      /// Driver versions (packed as DRIVER_VERSION) from which a request or layout exists: the VA
      /// report layouts, and the driver that reports its secure store path itself (older ones use
      /// a fixed path).
      /// </summary>
      public enum eVersion : uint
      {
         Version_SSPath = 0x00008000,
         Version_VA = 0x00110000,
      }

      /// <summary>
      /// TriggerType of the open file report request.
      /// </summary>
      public enum eOpenFileTrigger : uint
      {
         TriggerTypeBlocked = INPUT_TRIGGER_OPEN_FILE_REPORT.ACCESSED_OPEN_FILE_REPORT,
         TriggerTypeAll = INPUT_TRIGGER_OPEN_FILE_REPORT.ALL_OPEN_FILE_REPORT,
      }

      /// <summary>
      /// Results of the driver: BUFFER_TO_LARGE is the Win32 more-data status of a read that did
      /// not fit; GUS_COMPLETED is the status of a user query reply when the queue is empty.
      /// </summary>
      public enum eDriverReturnValues
      {
         GUS_COMPLETED = 0,
         BUFFER_TO_LARGE = 234,
      }

      public enum GUS_STATUS : uint
      {
         GUS_REPLY_EVENT = 1,
      }

      /// <summary>
      /// Operations of the user queries (OUTPUT_GUS_TO_USER): an access decision, a reply that
      /// carries the long file name, and the driver's time-out of a query.
      /// </summary>
      public const uint DFAC_Action = 1;
      public const uint GUS_REPLY_WITH_LONG_FILE_NAME = 2;
      public const uint TIMEOUT_EVENT = 3;

      #endregion
};
}
