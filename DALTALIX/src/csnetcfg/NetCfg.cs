/*
 * COM interop declarations of the Windows network configuration API (netcfgx.h): the INetCfg
 * object that CoCreateInstance(CLSID_CNetCfg) returns, its write lock, component classes and
 * their setup, components, their bindings, binding paths and binding interfaces, and the
 * enumerators of each. Methods are listed in vtable order and return the HRESULT (PreserveSig);
 * IsEnabled returns S_OK (0) for an enabled path and S_FALSE (1) for a disabled one.
 */
using System;
using System.Runtime.InteropServices;

namespace NetCfg
{
    public static class GUID
    {
        public static Guid CLSID_CNetCfg = new Guid("5B035261-40F9-11D1-AAEC-00805FC1270E");
        public static Guid IID_INetCfg = new Guid("C0E8AE93-306E-11D1-AACF-00805FC1270E");
        public static Guid IID_INetCfgLock = new Guid("C0E8AE9F-306E-11D1-AACF-00805FC1270E");
        public static Guid IID_INetCfgClass = new Guid("C0E8AE97-306E-11D1-AACF-00805FC1270E");
        public static Guid IID_INetCfgClassSetup = new Guid("C0E8AE9D-306E-11D1-AACF-00805FC1270E");
    }

    public enum OBO_TOKEN_TYPE
    {
        OBO_USER = 1,
        OBO_COMPONENT = 2,
        OBO_SOFTWARE = 3,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OBO_TOKEN
    {
        public OBO_TOKEN_TYPE Type;
        public IntPtr pncc;
        public string pszwManufacturer;
        public string pszwProduct;
        public string pszwDisplayName;
        public bool fRegistered;
    }

    public enum NETWORK_INSTALL_TIME
    {
        NSF_PRIMARYINSTALL = 1,
        NSF_POSTSYSINSTALL = 2,
    }

    /// <summary>
    /// The same flags as INetCfgComponentBindings.EnumBindingPaths takes them in the firewall code.
    /// </summary>
    public enum NCBP
    {
        NCBP_UPPER = csnetcfg.BINDING_PATHS_FLAGS.EBP_ABOVE,
        NCBP_LOWER = csnetcfg.BINDING_PATHS_FLAGS.EBP_BELOW,
    }

    /// <summary>
    /// Characteristics bits of a network component (INetCfgComponent.GetCharacteristics).
    /// </summary>
    public static class NetCfgCOMPBindFlags
    {
        public const int NCF_VIRTUAL = 0x00000001;
        public const int NCF_SOFTWARE_ENUMERATED = 0x00000002;
        public const int NCF_PHYSICAL = 0x00000004;
        public const int NCF_HIDDEN = 0x00000008;
        public const int NCF_NO_SERVICE = 0x00000010;
        public const int NCF_NOT_USER_REMOVABLE = 0x00000020;
        public const int NCF_MULTIPORT_INSTANCED_ADAPTER = 0x00000040;
        public const int NCF_HAS_UI = 0x00000080;
        public const int NCF_FILTER = 0x00000400;
        public const int NCF_DONTEXPOSELOWER = 0x00001000;
        public const int NCF_HIDE_BINDING = 0x00002000;
        public const int NCF_NDIS_PROTOCOL = 0x00004000;
        public const int NCF_FIXED_BINDING = 0x00020000;
        public const int NCF_LW_FILTER = 0x00040000;
    }

    [ComImport, Guid("C0E8AE93-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfg
    {
        [PreserveSig] int Initialize(IntPtr pvReserved);
        [PreserveSig] int Uninitialize();
        [PreserveSig] int Apply();
        [PreserveSig] int Cancel();
        [PreserveSig] int EnumComponents(ref Guid pguidClass, [MarshalAs(UnmanagedType.IUnknown)] out object ppenumComponent);
        [PreserveSig] int FindComponent([MarshalAs(UnmanagedType.LPWStr)] string pszwInfId, [MarshalAs(UnmanagedType.IUnknown)] out object pComponent);
        [PreserveSig] int QueryNetCfgClass(ref Guid pguidClass, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    }

    [ComImport, Guid("C0E8AE9F-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgLock
    {
        [PreserveSig] int AcquireWriteLock(int cmsTimeout, [MarshalAs(UnmanagedType.LPWStr)] string pszwClientDescription,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppszwClientDescription);
        [PreserveSig] int ReleaseWriteLock();
        [PreserveSig] int IsWriteLocked([MarshalAs(UnmanagedType.LPWStr)] out string ppszwClientDescription);
    }

    [ComImport, Guid("C0E8AE97-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgClass
    {
        [PreserveSig] int FindComponent([MarshalAs(UnmanagedType.LPWStr)] string pszwInfId, [MarshalAs(UnmanagedType.IUnknown)] out object ppnccItem);
        [PreserveSig] int EnumComponents([MarshalAs(UnmanagedType.IUnknown)] out object ppenumComponent);
    }

    [ComImport, Guid("C0E8AE9D-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgClassSetup
    {
        [PreserveSig] int SelectAndInstall(IntPtr hwndParent, ref OBO_TOKEN pOboToken, [MarshalAs(UnmanagedType.IUnknown)] out object ppnccItem);
        [PreserveSig] int Install([MarshalAs(UnmanagedType.LPWStr)] string pszwInfId, ref OBO_TOKEN pOboToken, NETWORK_INSTALL_TIME dwSetupFlags,
            int dwUpgradeFromBuildNo, [MarshalAs(UnmanagedType.LPWStr)] string pszwAnswerFile,
            [MarshalAs(UnmanagedType.LPWStr)] string pszwAnswerSections, [MarshalAs(UnmanagedType.IUnknown)] out object ppnccItem);
        [PreserveSig] int DeInstall(INetCfgComponent pComponent, ref OBO_TOKEN pOboToken, [MarshalAs(UnmanagedType.LPWStr)] out string pmszwRefs);
    }

    [ComImport, Guid("C0E8AE99-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgComponent
    {
        [PreserveSig] int GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string ppszwDisplayName);
        [PreserveSig] int SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string pszwDisplayName);
        [PreserveSig] int GetHelpText([MarshalAs(UnmanagedType.LPWStr)] out string pszwHelpText);
        [PreserveSig] int GetId([MarshalAs(UnmanagedType.LPWStr)] out string ppszwId);
        [PreserveSig] int GetCharacteristics(out int pdwCharacteristics);
        [PreserveSig] int GetInstanceGuid(ref Guid pGuid);
        [PreserveSig] int GetPnpDevNodeId([MarshalAs(UnmanagedType.LPWStr)] out string ppszwDevNodeId);
        [PreserveSig] int GetClassGuid(out Guid pGuid);
        [PreserveSig] int GetBindName([MarshalAs(UnmanagedType.LPWStr)] out string ppszwBindName);
        [PreserveSig] int GetDeviceStatus(out int pulStatus);
        [PreserveSig] int OpenParamKey(out IntPtr phkey);
        [PreserveSig] int RaisePropertyUi(IntPtr hwndParent, int dwFlags, [MarshalAs(UnmanagedType.IUnknown)] object punkContext);
    }

    [ComImport, Guid("C0E8AE9E-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgComponentBindings
    {
        [PreserveSig] int BindTo(INetCfgComponent pnccItem);
        [PreserveSig] int UnbindFrom(INetCfgComponent pnccItem);
        [PreserveSig] int SupportsBindingInterface(int dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszwInterfaceName);
        [PreserveSig] int IsBoundTo(INetCfgComponent pnccItem);
        [PreserveSig] int IsBindableTo(INetCfgComponent pnccItem);
        [PreserveSig] int EnumBindingPaths(uint dwFlags, [MarshalAs(UnmanagedType.IUnknown)] out object ppIEnum);
        [PreserveSig] int MoveBefore(INetCfgBindingPath pncbItemSrc, INetCfgBindingPath pncbItemDest);
        [PreserveSig] int MoveAfter(INetCfgBindingPath pncbItemSrc, INetCfgBindingPath pncbItemDest);
    }

    [ComImport, Guid("C0E8AE96-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgBindingPath
    {
        [PreserveSig] int IsSamePathAs(INetCfgBindingPath pPath);
        [PreserveSig] int IsSubPathOf(INetCfgBindingPath pPath);
        [PreserveSig] int IsEnabled();
        [PreserveSig] int Enable(bool fEnable);
        [PreserveSig] int GetPathToken([MarshalAs(UnmanagedType.LPWStr)] out string ppszwPathToken);
        [PreserveSig] int GetOwner([MarshalAs(UnmanagedType.IUnknown)] out object ppComponent);
        [PreserveSig] int GetDepth(out int pcInterfaces);
        [PreserveSig] int EnumBindingInterfaces([MarshalAs(UnmanagedType.IUnknown)] out object ppenumInterface);
    }

    [ComImport, Guid("C0E8AE94-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgBindingInterface
    {
        [PreserveSig] int GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppszwInterfaceName);
        [PreserveSig] int GetUpperComponent([MarshalAs(UnmanagedType.IUnknown)] out object ppnccItem);
        [PreserveSig] int GetLowerComponent([MarshalAs(UnmanagedType.IUnknown)] out object ppnccItem);
    }

    [ComImport, Guid("C0E8AE92-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumNetCfgComponent
    {
        [PreserveSig] int Next(int celt, [MarshalAs(UnmanagedType.IUnknown)] out object rgelt, out int pceltFetched);
        [PreserveSig] int Skip(int celt);
        [PreserveSig] int Reset();
        [PreserveSig] int Clone(out IEnumNetCfgComponent ppenum);
    }

    [ComImport, Guid("C0E8AE91-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumNetCfgBindingPath
    {
        [PreserveSig] int Next(int celt, [MarshalAs(UnmanagedType.IUnknown)] out object rgelt, out int pceltFetched);
        [PreserveSig] int Skip(int celt);
        [PreserveSig] int Reset();
        [PreserveSig] int Clone(out IEnumNetCfgBindingPath ppenum);
    }

    [ComImport, Guid("C0E8AE90-306E-11D1-AACF-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumNetCfgBindingInterface
    {
        [PreserveSig] int Next(int celt, [MarshalAs(UnmanagedType.IUnknown)] out object rgelt, out int pceltFetched);
        [PreserveSig] int Skip(int celt);
        [PreserveSig] int Reset();
        [PreserveSig] int Clone(out IEnumNetCfgBindingInterface ppenum);
    }

    public static class NetCfgExtensions
    {
        /// <summary>
        /// EnumBindingPaths for callers that hold the flags as a signed value.
        /// </summary>
        public static int EnumBindingPaths(this INetCfgComponentBindings bindings, int dwFlags, out object ppIEnum)
        {
            return bindings.EnumBindingPaths((uint)dwFlags, out ppIEnum);
        }
    }
}

namespace csnetcfg
{
    /// <summary>
    /// Which binding paths of a component to walk: those above it or those below it.
    /// </summary>
    [Flags]
    public enum BINDING_PATHS_FLAGS
    {
        EBP_ABOVE = 1,
        EBP_BELOW = 2,
    }

    /// <summary>
    /// Index into snetcfgDisplay.networkClassGuid of each network component class.
    /// </summary>
    public enum NetClass
    {
        NetAdapter = 0,
        NetProtocol = 1,
        NetService = 2,
        NetClient = 3,
    }
}

namespace DALTALIX.HDC
{
    public static class GUID
    {
        /// <summary>
        /// Parses a GUID written as a C initializer, {0x4d36e972, 0xe325, 0x11ce, {0xbf, ...}}.
        /// </summary>
        public static Guid value(string cStyle)
        {
            return new Guid(cStyle);
        }
    }
}
