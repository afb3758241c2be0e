/*
 * Wraps the Windows setup library (setupapi.dll) for the device enumeration of this library:
 * device information sets of one class or interface class, their members, instance IDs and
 * registry properties, interface paths, enabling or disabling a device through a property change,
 * class names and copying an INF into the Windows INF folder. Every handle returned by
 * SetupDiGetClassDevs(Ex) is released with SetupDiDestroyDeviceInfoList; INVALID_HANDLE_VALUE (-1)
 * means the set could not be built.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DALTALIX.Native.Win32
{
  public static class setupapi
  {
    #region constants

    public const uint DIGCF_DEFAULT = 0x00000001;
    public const uint DIGCF_PRESENT = 0x00000002;
    public const uint DIGCF_ALLCLASSES = 0x00000004;
    public const uint DIGCF_PROFILE = 0x00000008;
    public const uint DIGCF_DEVICEINTERFACE = 0x00000010;

    public enum eDiGetClassFlags : uint
    {
      DIGCF_DEFAULT = setupapi.DIGCF_DEFAULT,
      DIGCF_PRESENT = setupapi.DIGCF_PRESENT,
      DIGCF_ALLCLASSES = setupapi.DIGCF_ALLCLASSES,
      DIGCF_PROFILE = setupapi.DIGCF_PROFILE,
      DIGCF_DEVICEINTERFACE = setupapi.DIGCF_DEVICEINTERFACE,
    }

    public const uint SPDRP_DEVICEDESC = 0x00000000;
    public const uint SPDRP_HARDWAREID = 0x00000001;
    public const uint SPDRP_COMPATIBLEIDS = 0x00000002;
    public const uint SPDRP_DRIVER = 0x00000009;
    public const uint SPDRP_MFG = 0x0000000B;
    public const uint SPDRP_FRIENDLYNAME = 0x0000000C;
    public const uint SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E;

    public enum SPDRP_PROPERTY : uint
    {
      SPDRP_DEVICEDESC = 0x00000000,
      SPDRP_HARDWAREID = 0x00000001,
      SPDRP_COMPATIBLEIDS = 0x00000002,
      SPDRP_SERVICE = 0x00000004,
      SPDRP_CLASS = 0x00000007,
      SPDRP_CLASSGUID = 0x00000008,
      SPDRP_DRIVER = 0x00000009,
      SPDRP_CONFIGFLAGS = 0x0000000A,
      SPDRP_MFG = 0x0000000B,
      SPDRP_FRIENDLYNAME = 0x0000000C,
      SPDRP_LOCATION_INFORMATION = 0x0000000D,
      SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,
      SPDRP_CAPABILITIES = 0x0000000F,
      SPDRP_UI_NUMBER = 0x00000010,
      SPDRP_UPPERFILTERS = 0x00000011,
      SPDRP_LOWERFILTERS = 0x00000012,
      SPDRP_BUSTYPEGUID = 0x00000013,
      SPDRP_LEGACYBUSTYPE = 0x00000014,
      SPDRP_BUSNUMBER = 0x00000015,
      SPDRP_ENUMERATOR_NAME = 0x00000016,
      SPDRP_ADDRESS = 0x0000001C,
    }

    public enum InstallFunction : uint
    {
      DIF_SELECTDEVICE = 0x00000001,
      DIF_INSTALLDEVICE = 0x00000002,
      DIF_PROPERTYCHANGE = 0x00000012,
    }

    public static class StateChange
    {
      public enum DICS : uint
      {
        DICS_ENABLE = 0x00000001,
        DICS_DISABLE = 0x00000002,
        DICS_PROPCHANGE = 0x00000003,
        DICS_START = 0x00000004,
        DICS_STOP = 0x00000005,
      }

      public enum DICS_FLAG : uint
      {
        DICS_FLAG_GLOBAL = 0x00000001,
        DICS_FLAG_CONFIGSPECIFIC = 0x00000002,
        DICS_FLAG_CONFIGGENERAL = 0x00000004,
      }
    }

    public enum OemSourceMediaType : uint
    {
      SPOST_NONE = 0,
      SPOST_PATH = 1,
      SPOST_URL = 2,
    }

    public enum OemCopyStyle : uint
    {
      SP_COPY_DEFAULT = 0x0000000,
      SP_COPY_NEWER_OR_SAME = 0x0000004,
      SP_COPY_NOOVERWRITE = 0x0000008,
      SP_COPY_OEMINF_CATALOG_ONLY = 0x0040000,
      SP_COPY_REPLACEONLY = 0x0000002,
    }

    #endregion

    #region structures

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVINFO_DATA
    {
      public uint cbSize;
      public Guid ClassGuid;
      public uint DevInst;
      public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVICE_INTERFACE_DATA
    {
      public uint cbSize;
      public Guid InterfaceClassGuid;
      public uint Flags;
      public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SP_DEVICE_INTERFACE_DETAIL_DATA
    {
      public uint cbSize;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
      public string DevicePath;
    }

    /// <summary>
    /// The native header of SP_DEVICE_INTERFACE_DETAIL_DATA (size plus one character), whose
    /// padded size is the cbSize a 64-bit caller must pass.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVICE_INTERFACE_DETAIL_DATA_SIZE_OF
    {
      public uint cbSize;
      public char DevicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_CLASSINSTALL_HEADER
    {
      public int cbSize;
      public uint InstallFunction;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_PROPCHANGE_PARAMS
    {
      public SP_CLASSINSTALL_HEADER ClassInstallHeader;
      public uint StateChange;
      public uint Scope;
      public uint HwProfile;
    }

    #endregion

    #region imports

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, uint Enumerator, IntPtr hwndParent, uint Flags);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevsEx(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags,
      IntPtr DeviceInfoSet, string MachineName, IntPtr Reserved);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid,
      uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
      ref SP_DEVICE_INTERFACE_DETAIL_DATA DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, ref uint RequiredSize,
      ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
      StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, IntPtr RequiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Property,
      ref uint PropertyRegDataType, StringBuilder PropertyBuffer, int PropertyBufferSize, IntPtr RequiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Property,
      ref uint PropertyRegDataType, ref int PropertyBuffer, int PropertyBufferSize, IntPtr RequiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Property,
      ref uint PropertyRegDataType, IntPtr PropertyBuffer, int PropertyBufferSize, ref int RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiSetClassInstallParams(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
      IntPtr ClassInstallParams, int ClassInstallParamsSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiChangeState(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiClassNameFromGuid(ref Guid ClassGuid, StringBuilder ClassName, int ClassNameSize, ref int RequiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupCopyOEMInf(string SourceInfFileName, string OEMSourceMediaLocation, OemSourceMediaType OEMSourceMediaType,
      OemCopyStyle CopyStyle, StringBuilder DestinationInfFileName, uint DestinationInfFileNameSize, out uint RequiredSize,
      IntPtr DestinationInfFileNameComponent);

    #endregion
  }
}
