/*
 * COM interop declarations of the Windows Active Scripting interfaces (activscp.h) through which
 * ActiveScriptingHost drives a VBScript or JScript engine and is called back as its site. The
 * methods stand in the header's vtable order. No engine exists outside Windows: there creating
 * the engine fails and the host reports that error.
 */
using System;
using System.Runtime.InteropServices;
using EXCEPINFO = System.Runtime.InteropServices.ComTypes.EXCEPINFO;

namespace DALTALIX.Script
{
    /// <summary>
    /// Flags of ParseScriptText and AddScriptlet (SCRIPTTEXT_*).
    /// </summary>
    [Flags]
    public enum ScriptText : uint
    {
        None = 0,
        DelayExecution = 0x00000001,
        IsVisible = 0x00000002,
        IsExpression = 0x00000020,
        IsPersistent = 0x00000040,
        HostManageSource = 0x00000080
    }

    [ComImport, Guid("BB1A2AE1-A4F9-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActiveScript
    {
        void SetScriptSite([In, MarshalAs(UnmanagedType.Interface)] IActiveScriptSite site);
        void GetScriptSite(ref Guid riid, out IntPtr site);
        void SetScriptState(uint state);
        void GetScriptState(out uint state);
        void Close();
        void AddNamedItem([In, MarshalAs(UnmanagedType.LPWStr)] string name, uint flags);
        void AddTypeLib(ref Guid typeLib, uint major, uint minor, uint flags);
        void GetScriptDispatch([In, MarshalAs(UnmanagedType.LPWStr)] string itemName, [MarshalAs(UnmanagedType.IDispatch)] out object dispatch);
        void GetCurrentScriptThreadID(out uint thread);
        void GetScriptThreadID(uint win32Thread, out uint thread);
        void GetScriptThreadState(uint thread, out uint state);
        void InterruptScriptThread(uint thread, in EXCEPINFO info, uint flags);
        void Clone([MarshalAs(UnmanagedType.Interface)] out IActiveScript script);
    }

    [ComImport, Guid("DB01A1E3-A42B-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActiveScriptSite
    {
        [PreserveSig]
        int GetLCID(out uint id);
        [PreserveSig]
        int GetItemInfo([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.U4)] uint returnMask,
            [MarshalAs(UnmanagedType.IUnknown)] out object item, IntPtr typeInfo);
        [PreserveSig]
        int GetDocVersionString(out string version);
        [PreserveSig]
        int OnScriptTerminate(ref object result, ref EXCEPINFO info);
        [PreserveSig]
        int OnStateChange(uint state);
        [PreserveSig]
        int OnScriptError([In, MarshalAs(UnmanagedType.IUnknown)] object error);
        [PreserveSig]
        int OnEnterScript();
        [PreserveSig]
        int OnLeaveScript();
    }

    [ComImport, Guid("D10F6761-83E9-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActiveScriptSiteWindow
    {
        [PreserveSig]
        int GetWindow(out IntPtr hwnd);
        [PreserveSig]
        int EnableModeless([MarshalAs(UnmanagedType.Bool)] bool enable);
    }

    [ComImport, Guid("539698A0-CDCA-11CF-A5EB-00AA0047A063"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActiveScriptSiteInterruptPoll
    {
        [PreserveSig]
        int QueryContinue();
    }

    [ComImport, Guid("EAE1BA61-A4ED-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActiveScriptError
    {
        void GetExceptionInfo(ref EXCEPINFO info);
        void GetSourcePosition(out uint context, out uint lineNumber, out int charPosition);
        void GetSourceLineText([MarshalAs(UnmanagedType.BStr)] out string line);
    }

    [ComImport, Guid("BB1A2AE2-A4F9-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActiveScriptParse32
    {
        [PreserveSig]
        int InitNew();
        [PreserveSig]
        int AddScriptlet([MarshalAs(UnmanagedType.LPWStr)] string defaultName, [MarshalAs(UnmanagedType.LPWStr)] string code,
            [MarshalAs(UnmanagedType.LPWStr)] string itemName, [MarshalAs(UnmanagedType.LPWStr)] string subItemName,
            [MarshalAs(UnmanagedType.LPWStr)] string eventName, [MarshalAs(UnmanagedType.LPWStr)] string delimiter,
            int sourceContextCookie, uint startingLineNumber, ScriptText flags,
            [MarshalAs(UnmanagedType.BStr)] out string name, ref EXCEPINFO exceptionInfo);
        [PreserveSig]
        int ParseScriptText([MarshalAs(UnmanagedType.LPWStr)] string code, [MarshalAs(UnmanagedType.LPWStr)] string itemName,
            [MarshalAs(UnmanagedType.IUnknown)] object context, [MarshalAs(UnmanagedType.LPWStr)] string delimiter,
            int sourceContextCookie, uint startingLineNumber, ScriptText flags,
            IntPtr result, out EXCEPINFO exceptionInfo);
    }

    [ComImport, Guid("C7EF7658-E1EE-480E-97EA-D52CB4D76D17"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActiveScriptParse64
    {
        [PreserveSig]
        int InitNew();
        [PreserveSig]
        int AddScriptlet([MarshalAs(UnmanagedType.LPWStr)] string defaultName, [MarshalAs(UnmanagedType.LPWStr)] string code,
            [MarshalAs(UnmanagedType.LPWStr)] string itemName, [MarshalAs(UnmanagedType.LPWStr)] string subItemName,
            [MarshalAs(UnmanagedType.LPWStr)] string eventName, [MarshalAs(UnmanagedType.LPWStr)] string delimiter,
            long sourceContextCookie, uint startingLineNumber, ScriptText flags,
            [MarshalAs(UnmanagedType.BStr)] out string name, ref EXCEPINFO exceptionInfo);
        [PreserveSig]
        int ParseScriptText([MarshalAs(UnmanagedType.LPWStr)] string code, [MarshalAs(UnmanagedType.LPWStr)] string itemName,
            [MarshalAs(UnmanagedType.IUnknown)] object context, [MarshalAs(UnmanagedType.LPWStr)] string delimiter,
            long sourceContextCookie, uint startingLineNumber, ScriptText flags,
            [MarshalAs(UnmanagedType.Struct)] ref object result, out EXCEPINFO exceptionInfo);
    }
}
