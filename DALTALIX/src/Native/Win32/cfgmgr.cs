/*
 * Wraps the Windows Configuration Manager library (cfgmgr32.dll) so that callers can find a device
 * node, walk up to its parent, read its ID, status and registry properties, and ask for
 * re-enumeration. The usual flow starts with CM_Locate_DevNode, which turns an ID string into a
 * device instance handle. That handle is then passed to the other imports. The status and
 * capability bits those calls return can be turned into display text by testing them against the
 * two tag tables at the end of the class. Every import returns the library's CONFIGRET code, where
 * 0 means success, so callers must check it before using any out value.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DALTALIX.Native.Win32
{
  public static class cfgmgr
  {
    public const int CM_DEVCAP_LOCKSUPPORTED = 0x00000001;
    public const int CM_DEVCAP_EJECTSUPPORTED = 0x00000002;
    public const int CM_DEVCAP_REMOVABLE = 0x00000004;
    public const int CM_DEVCAP_DOCKDEVICE = 0x00000008;
    public const int CM_DEVCAP_UNIQUEID = 0x00000010;
    public const int CM_DEVCAP_SILENTINSTALL = 0x00000020;
    public const int CM_DEVCAP_RAWDEVICEOK = 0x00000040;
    public const int CM_DEVCAP_SURPRISEREMOVALOK = 0x00000080;
    public const int CM_DEVCAP_HARDWAREDISABLED = 0x00000100;
    public const int CM_DEVCAP_NONDYNAMIC = 0x00000200;
    /// <summary>
    /// The CM_LOCATE_DEVNODE and CM_LOCATE_DEVINST groups hold identical values, so either name can
    /// be passed as ulFlags to CM_Locate_DevNode.
    /// </summary>
    public const int CM_LOCATE_DEVNODE_NORMAL = 0x00000000;
    public const int CM_LOCATE_DEVNODE_PHANTOM = 0x00000001;
    public const int CM_LOCATE_DEVNODE_CANCELREMOVE = 0x00000002;
    public const int CM_LOCATE_DEVNODE_NOVALIDATION = 0x00000004;
    /// <summary>
    /// The BITS constants OR together every valid flag in their group (1|2|4 = 7), so they serve as
    /// masks and not as flags to pass.
    /// </summary>
    public const int CM_LOCATE_DEVNODE_BITS = 0x00000007;
    public const int CM_LOCATE_DEVINST_NORMAL = 0x00000000;
    public const int CM_LOCATE_DEVINST_PHANTOM = 0x00000001;
    public const int CM_LOCATE_DEVINST_CANCELREMOVE = 0x00000002;
    public const int CM_LOCATE_DEVINST_NOVALIDATION = 0x00000004;
    public const int CM_LOCATE_DEVINST_BITS = 0x00000007;

    /// <summary>
    /// These CM_DRP values go in the ulProperty argument of CM_Get_DevNode_Registry_Property. Where
    /// a CM_CRP name shares a value with a CM_DRP name, both refer to the same property slot.
    /// </summary>
    public const int CM_DRP_DEVICEDESC = 0x00000001;
    public const int CM_DRP_HARDWAREID = 0x00000002;
    public const int CM_DRP_COMPATIBLEIDS = 0x00000003;
    public const int CM_DRP_UNUSED0 = 0x00000004;
    public const int CM_DRP_SERVICE = 0x00000005;
    public const int CM_DRP_UNUSED1 = 0x00000006;
    public const int CM_DRP_UNUSED2 = 0x00000007;
    public const int CM_DRP_CLASS = 0x00000008;
    public const int CM_DRP_CLASSGUID = 0x00000009;
    public const int CM_DRP_DRIVER = 0x0000000A;
    public const int CM_DRP_CONFIGFLAGS = 0x0000000B;
    public const int CM_DRP_MFG = 0x0000000C;
    public const int CM_DRP_FRIENDLYNAME = 0x0000000D;
    public const int CM_DRP_LOCATION_INFORMATION = 0x0000000E;
    public const int CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000F;
    /// <summary>
    /// Reading this property yields a word of CM_DEVCAP bits, so the ref int overload of the
    /// property call fits it.
    /// </summary>
    public const int CM_DRP_CAPABILITIES = 0x00000010;
    public const int CM_DRP_UI_NUMBER = 0x00000011;
    public const int CM_DRP_UPPERFILTERS = 0x00000012;
    public const int CM_DRP_LOWERFILTERS = 0x00000013;
    public const int CM_DRP_BUSTYPEGUID = 0x00000014;
    public const int CM_DRP_LEGACYBUSTYPE = 0x00000015;
    public const int CM_DRP_BUSNUMBER = 0x00000016;
    public const int CM_DRP_ENUMERATOR_NAME = 0x00000017;
    public const int CM_DRP_SECURITY = 0x00000018;
    public const int CM_CRP_SECURITY = 0x00000018;
    public const int CM_DRP_SECURITY_SDS = 0x00000019;
    public const int CM_CRP_SECURITY_SDS = 0x00000019;
    public const int CM_DRP_DEVTYPE = 0x0000001A;
    public const int CM_CRP_DEVTYPE = 0x0000001A;
    public const int CM_DRP_EXCLUSIVE = 0x0000001B;
    public const int CM_CRP_EXCLUSIVE = 0x0000001B;
    public const int CM_DRP_CHARACTERISTICS = 0x0000001C;
    public const int CM_CRP_CHARACTERISTICS = 0x0000001C;
    public const int CM_DRP_ADDRESS = 0x0000001D;
    public const int CM_DRP_UI_NUMBER_DESC_FORMAT = 0x0000001E;
    public const int CM_DRP_DEVICE_POWER_DATA = 0x0000001F;
    public const int CM_DRP_REMOVAL_POLICY = 0x00000020;
    public const int CM_DRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000021;
    public const int CM_DRP_REMOVAL_POLICY_OVERRIDE = 0x00000022;
    public const int CM_DRP_INSTALL_STATE = 0x00000023;

    /// <summary>
    /// The CM_DRP constants above as an enum, for callers that name them through PropertyTypes.
    /// </summary>
    public enum PropertyTypes
    {
      CM_DRP_DEVICEDESC = cfgmgr.CM_DRP_DEVICEDESC,
      CM_DRP_HARDWAREID = cfgmgr.CM_DRP_HARDWAREID,
      CM_DRP_COMPATIBLEIDS = cfgmgr.CM_DRP_COMPATIBLEIDS,
      CM_DRP_CLASSGUID = cfgmgr.CM_DRP_CLASSGUID,
      CM_DRP_DRIVER = cfgmgr.CM_DRP_DRIVER,
      CM_DRP_MFG = cfgmgr.CM_DRP_MFG,
      CM_DRP_FRIENDLYNAME = cfgmgr.CM_DRP_FRIENDLYNAME,
      CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME = cfgmgr.CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME,
      CM_DRP_CAPABILITIES = cfgmgr.CM_DRP_CAPABILITIES,
    }

    /// <summary>
    /// CONFIGRET codes that callers test; CR_DEFAULT is the code a device holds before any call.
    /// </summary>
    public enum CR
    {
      CR_SUCCESS = 0x00000000,
      CR_DEFAULT = 0x00000001,
      CR_INVALID_POINTER = 0x00000003,
      CR_NO_SUCH_DEVNODE = 0x0000000D,
      CR_NO_SUCH_VALUE = 0x00000025,
      CR_DEVICE_NOT_THERE = 0x00000033,
    }

    /// <summary>
    /// Flags of CM_Reenumerate_DevNode as an enum.
    /// </summary>
    public enum DN_FLAG : uint
    {
      NORMAL = CM_REENUMERATE_NORMAL,
      SYNCHRONOUS = CM_REENUMERATE_SYNCHRONOUS,
    }

    public const int CM_REENUMERATE_NORMAL = 0x00000000;
    public const int CM_REENUMERATE_SYNCHRONOUS = 0x00000001;
    public const int CM_REENUMERATE_RETRY_INSTALLATION = 0x00000002;
    public const int CM_REENUMERATE_ASYNCHRONOUS = 0x00000004;
    public const int CM_REENUMERATE_BITS = 0x00000007;

    public const int DN_ROOT_ENUMERATED = 0x00000001;
    public const int DN_DRIVER_LOADED = 0x00000002;
    public const int DN_ENUM_LOADED = 0x00000004;
    public const int DN_STARTED = 0x00000008;
    public const int DN_MANUAL = 0x00000010;
    public const int DN_NEED_TO_ENUM = 0x00000020;
    public const int DN_NOT_FIRST_TIME = 0x00000040;
    public const int DN_HARDWARE_ENUM = 0x00000080;
    public const int DN_LIAR = 0x00000100;
    public const int DN_HAS_MARK = 0x00000200;
    public const int DN_HAS_PROBLEM = 0x00000400;
    public const int DN_FILTERED = 0x00000800;
    public const int DN_MOVED = 0x00001000;
    public const int DN_DISABLEABLE = 0x00002000;
    public const int DN_REMOVABLE = 0x00004000;
    public const int DN_PRIVATE_PROBLEM = 0x00008000;
    public const int DN_MF_PARENT = 0x00010000;
    public const int DN_MF_CHILD = 0x00020000;
    public const int DN_WILL_BE_REMOVED = 0x00040000;
    public const int DN_NOT_FIRST_TIMEE = 0x00080000;
    public const int DN_STOP_FREE_RES = 0x00100000;
    public const int DN_REBAL_CANDIDATE = 0x00200000;
    public const int DN_BAD_PARTIAL = 0x00400000;
    public const int DN_NT_ENUMERATOR = 0x00800000;
    public const int DN_NT_DRIVER = 0x01000000;
    public const int DN_NEEDS_LOCKING = 0x02000000;
    public const int DN_ARM_WAKEUP = 0x04000000;
    public const int DN_APM_ENUMERATOR = 0x08000000;
    public const int DN_APM_DRIVER = 0x10000000;
    public const int DN_SILENT_INSTALL = 0x20000000;
    public const int DN_NO_SHOW_IN_DM = 0x40000000;
    /// <summary>
    /// 0x80000000 is larger than int.MaxValue, so unchecked reinterprets it as int.MinValue; a
    /// status word with this bit set is therefore negative.
    /// </summary>
    public const int DN_BOOT_LOG_PROB = unchecked((int)0x80000000);

    /// <summary>
    /// These aliases reuse existing bits, so a tag lookup on 0x100 shows "LIAR" even when the bit
    /// is read as need-restart.
    /// </summary>
    public const int DN_NEED_RESTART = DN_LIAR;
    public const int DN_DRIVER_BLOCKED = DN_NOT_FIRST_TIME;
    public const int DN_LEGACY_DRIVER = DN_MOVED;
    public const int DN_CHILD_WITH_INVALID_ID = DN_HAS_MARK;

    /// <summary>
    /// The OR of these fourteen bits is 0x61BB62C0; a status word ANDed with it keeps only the
    /// flags listed here.
    /// </summary>
    public const int DN_CHANGEABLE_FLAGS = (DN_NOT_FIRST_TIME |
                                            DN_HARDWARE_ENUM |
                                            DN_HAS_MARK |
                                            DN_DISABLEABLE |
                                            DN_REMOVABLE |
                                            DN_MF_CHILD |
                                            DN_MF_PARENT |
                                            DN_NOT_FIRST_TIMEE |
                                            DN_STOP_FREE_RES |
                                            DN_REBAL_CANDIDATE |
                                            DN_NT_ENUMERATOR |
                                            DN_NT_DRIVER |
                                            DN_SILENT_INSTALL |
                                            DN_NO_SHOW_IN_DM);

    /// <summary>
    /// Writes the parent's instance handle into parentDevInst when the call succeeds; ulFlags is
    /// expected to be 0.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern int CM_Get_Parent(ref UInt32 parentDevInst, UInt32 devInst, UInt32 ulFlags);
    /// <summary>
    /// With no CharSet given, the runtime marshals this string as ANSI and binds the A-suffixed
    /// export. BufferLen is the character capacity of Buffer, so the StringBuilder must be created
    /// with at least that capacity.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern int CM_Get_Device_ID(UInt32 dnDevInst, StringBuilder Buffer, int BufferLen, int ulFlags);
    /// <summary>
    /// Also marshalled as ANSI. On success pDevInst holds the handle that the other calls take; a
    /// null PnpID locates the root of the device tree.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern int CM_Locate_DevNode(ref UInt32 pDevInst, string PnpID, int ulFlags);
    /// <summary>
    /// status receives DN bits, decodable with DN_FLAG_Tags; probNum is meaningful only when
    /// DN_HAS_PROBLEM is set in status.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern int CM_Get_DevNode_Status(ref int status, ref int probNum, UInt32 devInst, int ulFlags);
    /// <summary>
    /// Callers step ClassIndex up from 0 and stop on the first non-zero return; each successful
    /// call fills ClassGuid with one class.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern int CM_Enumerate_Classes(UInt32 ClassIndex, ref Guid ClassGuid, UInt32 Params);
    /// <summary>
    /// Buffer-based overload for variable-length data such as strings. pulLength carries the buffer
    /// size in bytes on input and the size written or needed on output. A first call with length 0
    /// reports the needed size, the caller allocates that much unmanaged memory, and a second call
    /// fills it.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int CM_Get_DevNode_Registry_Property(UInt32 dnDevInst, UInt32 ulProperty, ref UInt32 pulRegDataType, IntPtr Buffer, ref UInt32 pulLength, UInt32 ulFlags);
    /// <summary>
    /// Overload for properties whose data is a single 32-bit word; pulLength should be 4 on entry.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int CM_Get_DevNode_Registry_Property(UInt32 dnDevInst, UInt32 ulProperty, ref UInt32 pulRegDataType, ref int Buffer, ref UInt32 pulLength, UInt32 ulFlags);
    /// <summary>
    /// ulFlags takes the CM_REENUMERATE constants; SetLastError lets Marshal.GetLastWin32Error be
    /// read after a failure.
    /// </summary>
    [DllImport("cfgmgr32.dll", SetLastError = true)]
    public static extern int CM_Reenumerate_DevNode(UInt32 dnDevInst, UInt32 ulFlags);

    /// <summary>
    /// Each entry pairs one capability bit with the name to display, so a capabilities word can be
    /// shown by listing the names of the entries whose bit is set. For example, 0x14 yields
    /// Removable and UniqueID.
    /// </summary>
    public static TagList[] CM_DEVCAP_Tags = new TagList[] {
      new TagList(CM_DEVCAP_LOCKSUPPORTED, "LockSupported"),
      new TagList(CM_DEVCAP_EJECTSUPPORTED, "EjectSupported"),
      new TagList(CM_DEVCAP_REMOVABLE, "Removable"),
      new TagList(CM_DEVCAP_DOCKDEVICE, "DockDevice"),
      new TagList(CM_DEVCAP_UNIQUEID, "UniqueID"),
      new TagList(CM_DEVCAP_SILENTINSTALL, "SilentInstall"),
      new TagList(CM_DEVCAP_RAWDEVICEOK, "RawDeviceOK"),
      new TagList(CM_DEVCAP_SURPRISEREMOVALOK, "SupriseRemovalOK"),
      new TagList(CM_DEVCAP_HARDWAREDISABLED, "HardwareDisabled"),
      new TagList(CM_DEVCAP_NONDYNAMIC, "NonDynamic"),
    };
    /// <summary>
    /// Maps DN status bits to names in rising bit order. Because aliases share bits, each shared
    /// bit shows only its base name.
    /// </summary>
    public static TagList[] DN_FLAG_Tags = new TagList[] {
      new TagList(DN_ROOT_ENUMERATED, "ROOT_ENUMERATED"),
      new TagList(DN_DRIVER_LOADED, "DRIVER_LOADED"),
      new TagList(DN_ENUM_LOADED, "ENUM_LOADED"),
      new TagList(DN_STARTED, "STARTED"),
      new TagList(DN_MANUAL, "MANUAL"),
      new TagList(DN_NEED_TO_ENUM, "NEED_TO_ENUM"),
      new TagList(DN_NOT_FIRST_TIME, "NOT_FIRST_TIME"),
      new TagList(DN_HARDWARE_ENUM, "HARDWARE_ENUM"),
      new TagList(DN_LIAR, "LIAR"),
      new TagList(DN_HAS_MARK, "HAS_MARK"),
      new TagList(DN_HAS_PROBLEM, "HAS_PROBLEM"),
      new TagList(DN_FILTERED, "FILTERED"),
      new TagList(DN_MOVED, "MOVED"),
      new TagList(DN_DISABLEABLE, "DISABLEABLE"),
      new TagList(DN_REMOVABLE, "DN_REMOVABLE"),
      new TagList(DN_PRIVATE_PROBLEM, "PRIVATE_PROBLEM"),
      new TagList(DN_MF_PARENT, "MF_PARENT"),
      new TagList(DN_MF_CHILD, "MF_CHILD"),
      new TagList(DN_WILL_BE_REMOVED, "WILL_BE_REMOVED"),
      new TagList(DN_NOT_FIRST_TIMEE, "NOT_FIRST_TIMEE"),
      new TagList(DN_STOP_FREE_RES, "STOP_FREE_RES"),
      new TagList(DN_REBAL_CANDIDATE, "REBAL_CANDIDATE"),
      new TagList(DN_BAD_PARTIAL , "BAD_PARTIAL"),
      new TagList(DN_NT_ENUMERATOR, "NT_ENUMERATOR"),
      new TagList(DN_NT_DRIVER, "NT_DRIVER"),
      new TagList(DN_NEEDS_LOCKING, "NEEDS_LOCKING"),
      new TagList(DN_ARM_WAKEUP, "ARM_WAKEUP"),
      new TagList(DN_APM_ENUMERATOR, "APM_ENUMERATOR"),
      new TagList(DN_APM_DRIVER, "APM_DRIVER"),
      new TagList(DN_SILENT_INSTALL, "SILENT_INSTALL"),
      new TagList(DN_NO_SHOW_IN_DM, "NO_SHOW_IN_DM"),
      new TagList(DN_BOOT_LOG_PROB, "BOOT_LOG_PROB"),
    };
  }
}
