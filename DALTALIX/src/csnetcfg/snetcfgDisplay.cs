/*
 * Reports, installs and uninstalls network components through the system network configuration
 * API, sending every line of text through the ShowMessage callback. Read-only operations open an
 * INetCfg object without a lock. Install and uninstall take a write lock named "csnetcfg", make
 * the change, call Apply and release the object, all through snetcfg helpers. Binding-path display
 * relies on snetcfg keeping one stored enumerator of each kind between calls, so each listing loop
 * must run until its helper returns nonzero before the next loop starts. Results are integers
 * where 0 is success and 1 means either no more data or a component that is not present.
 */
using COMInterop;
using NetCfg;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using DALTALIX.Native.Win32;
using HR = DALTALIX.Native.Win32.HR;

namespace csnetcfg
{
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    public static class snetcfgDisplay
    {
        public delegate void ShowMessageDelegate(string format, params object[] args);

        /// <summary>
        /// ShowHrMessage compares results to this value exactly. A result equal to it still counts
        /// as success but adds a reboot notice.
        /// </summary>
        public const int NETCFG_S_REBOOT = 0x0004A020;

        /// <summary>
        /// Parallel to networkClassGuid: entry i here is printed as the heading for the GUID at
        /// entry i there.
        /// </summary>
        public static string[] networkClassName = { "Network Adapters", 
                                                    "Network Protocols", 
                                                    "Network Services",
                                                    "Network Clients"};

        /// <summary>
        /// HrInstallNetComponent indexes this array with the numeric value of a NetClass, so that
        /// value must fall within these four entries. The first entry is the same string used for
        /// the adapter-class checks below.
        /// </summary>
        public static string[] networkClassGuid = { "{0x4d36e972, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}", 
                                                    "{0x4d36e975, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}", 
                                                    "{0x4d36e974, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}", 
                                                    "{0x4d36e973, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}",};

        /// <summary>
        /// While this is null, every message is dropped and the methods still run.
        /// </summary>
        public static ShowMessageDelegate ShowMessageCB = null;

        /// <summary>
        /// Returns the raw result of snetcfg.HrIsComponentInstalled: 0 when found, 1 when not
        /// found, anything else an error. Callers must therefore test for 1 separately from
        /// failure.
        /// </summary>
        public static int FindIfComponentInstalled(string componentId)
        {
            int hr = HR.S_OK;
            hr = snetcfg.HrIsComponentInstalled(componentId);
            if (HR.S_OK == hr)
            {
                ShowMessage("'{0}' is installed", componentId);
            }
            else if (1 == hr)
            {
                ShowMessage("'{0}' is not installed", componentId);
            }
            else
            {
                ShowMessage("Could not determine if '{0}' is installed. error code: 0x{1:X8}", componentId, hr);
            }

            return hr;
        }

        /// <summary>
        /// Prints each class heading and then its components, all from one read-only INetCfg. A
        /// failure inside a class is not returned; the result comes from opening or releasing
        /// INetCfg.
        /// </summary>
        public static int HrShowNetComponents()
        {
            INetCfg pnc;
            int hr = snetcfg.HrGetINetCfg(out pnc);
            if (HR.SUCCEEDED(hr))
            {
                for (int nClass = 0; nClass < networkClassName.Length; nClass++)
                {
                    ShowMessage("{0}", networkClassName[nClass]);
                    Guid guidNetClass = DALTALIX.HDC.GUID.value(networkClassGuid[nClass]);
                    HrShowNetComponents(pnc, guidNetClass);
                }
                hr = snetcfg.HrReleaseINetCfg(pnc);
            }
            return hr;
        }

        /// <summary>
        /// Enumerates the components of a class. For the network adapter class
        /// only components with characteristic 0x4 are shown.
        /// </summary>
        /// <param name="pnc">INetCfg</param>
        /// <param name="guidClass">of the class you want to enumerate</param>
        /// <returns></returns>
        public static int HrShowNetComponents(INetCfg pnc, Guid guidClass)
        {
            object o;
            // If the class query fails, the block is skipped and hr is returned unchanged, because
            // the end-of-data reset below only matches 1.
            int hr = pnc.QueryNetCfgClass(ref guidClass, ref NetCfg.GUID.IID_INetCfgClass, out o);
            if (HR.SUCCEEDED(hr))
            {
                // Same string as the first entry of networkClassGuid. The characteristics filter
                // applies only when the requested class equals it.
                Guid guidDevClassNet = DALTALIX.HDC.GUID.value("{0x4d36e972, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}");
                string szwId;
                string szwDisplayName;
                int dwCharacteristics;
                int celtFetched;

                INetCfgClass pncClass = (INetCfgClass) o;
                object p;
                hr = pncClass.EnumComponents(out p);
                IEnumNetCfgComponent pencc = (IEnumNetCfgComponent)p;
                // The walk continues on the enumerator in pencc, so the class object is released
                // right away.
                snetcfg.ReleaseObj(pncClass);

                // Next fetches one component at a time and returns 0 while it has one. At the end
                // it returns 1, which stops the loop and is turned into 0 below; any other value
                // also stops the loop and is returned.
                while (0 == hr)
                {
                    object p2;
                    hr = pencc.Next(1, out p2, out celtFetched);
                    if (0 == hr)
                    {
                        INetCfgComponent pncc = (INetCfgComponent)p2;
                        if (guidDevClassNet == guidClass)
                        {
                            hr = pncc.GetCharacteristics(out dwCharacteristics);
                            // A component whose characteristics cannot be read is skipped like one
                            // without the bit. hr is reset so the loop keeps going.
                            if (HR.FAILED(hr) || (0 == (dwCharacteristics & 4)))
                            {
                                hr = HR.S_OK;
                                snetcfg.ReleaseObj(pncc);
                                continue;
                            }
                        }

                        hr = pncc.GetId(out szwId);
                        if (0 == hr)
                        {
                            hr = pncc.GetDisplayName(out szwDisplayName);
                            if (HR.SUCCEEDED(hr))
                            {
                                ShowMessage("{0,-26} {1}", szwId, szwDisplayName);
                            }
                        }
                        // Reset so that a failed GetId or GetDisplayName on one component does not
                        // stop the walk over the rest.
                        hr = HR.S_OK;
                        snetcfg.ReleaseObj(pncc);
                    }
                }
                snetcfg.ReleaseObj(pencc);
            }

            // reset hr if eof was reached
            if (1 == hr)
            {
                hr = HR.S_OK;
            }

            return hr;
        }

        /// <summary>
        /// Lists net-class devices through Device.EnumerateDevices instead of INetCfg, one
        /// tab-separated line per device. If enumeration fails, nothing is printed and its result
        /// is returned.
        /// </summary>
        public static int HrShowNetAdapters()
        {
            System.Collections.Generic.List<DALTALIX.HDC.Devices.Device> devices = null;
            Guid GUID_DEVCLASS_NET = DALTALIX.HDC.GUID.value("{0x4d36e972, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}");
            int hr = DALTALIX.HDC.Devices.Device.EnumerateDevices(GUID_DEVCLASS_NET, out devices);
            if ( HR.SUCCEEDED(hr) )
            {
                ShowMessage("Instance ID\tDescription");
                ShowMessage("-----------\t-----------");
                foreach (DALTALIX.HDC.Devices.Device device in devices)
                {
                    ShowMessage("{0}\t{1}", device.PNPID, device.Description);
                }
            }
            return hr;
        }

        /// <summary>
        /// Prints every binding path below the component, then every path above it. Both loops
        /// share snetcfg's stored path enumerator, which is built on the first call with the given
        /// direction and discarded when it reports no more paths. That is why the EBP_BELOW loop
        /// must end before the EBP_ABOVE loop begins. A component FindComponent does not find
        /// returns 1 unchanged.
        /// </summary>
        public static int HrShowBindingPathsOfComponent(string componentId)
        {
            INetCfg pnc = null;
            int hr = snetcfg.HrGetINetCfg(out pnc);
            if (HR.SUCCEEDED(hr))
            {
                object o;
                hr = pnc.FindComponent(componentId, out o);
                if (0 == hr)
                {
                    INetCfgComponent pncc = (INetCfgComponent)o;
                    INetCfgBindingPath pncbp = null;
                    int hrShow = HR.S_OK;

                    ShowMessage("HrShowBindingPathsOfComponent: Binding paths starting with {0}", componentId);

                    /* display all component binding paths down from this 
                    each binding path, identifies the route through the stack to the adaptor this binding is away from the component */
                    while(0 == hr)
                    {
                        hr = snetcfg.HrGetNextBindingPath(pncc, BINDING_PATHS_FLAGS.EBP_BELOW, out pncbp);
                        if (0 == hr)
                        {
                            // HrShowBindingPath returns 0 at the end of its interfaces, so the
                            // loop moves on to the next path; a real failure is kept and returned
                            // once both loops have ended.
                            int hrPath = HrShowBindingPath(pncbp);
                            if (HR.FAILED(hrPath))
                            {
                                hrShow = hrPath;
                            }
                            snetcfg.ReleaseObj(pncbp);
                        }
                    }

                    ShowMessage("HrShowBindingPathsOfComponent: Binding paths ending with {0}", componentId);

                    /* display all component binding paths up from this */
                    hr = 0;
                    // hr was set back to 0 just above, because the first loop always ends with a
                    // nonzero value that would skip this loop.
                    while (0 == hr)
                    {
                        hr = snetcfg.HrGetNextBindingPath(pncc, BINDING_PATHS_FLAGS.EBP_ABOVE, out pncbp);
                        if (0 == hr)
                        {
                            hr = HrShowBindingPath(pncbp);
                            snetcfg.ReleaseObj(pncbp);
                        }
                    }

                    // reset hr if eof was reached
                    if (1 == hr)
                    {
                        hr = HR.S_OK;
                    }

                    if (HR.S_OK == hr && HR.FAILED(hrShow))
                    {
                        hr = hrShow;
                    }

                    snetcfg.ReleaseObj(pncc);
                }
                snetcfg.HrReleaseINetCfg(pnc);
            }
            return hr;
        }

        /// <summary>
        /// Walks one path interface by interface. The upper component of the first interface goes
        /// to the service log, and each interface's lower component is shown after an arrow. For
        /// interfaces joining A to B and B to C, A is logged, then " -&gt; B" and " -&gt; C" are
        /// shown. The walk uses snetcfg's stored interface enumerator, which is only cleared once
        /// Next reports nothing more.
        /// </summary>
        public static int HrShowBindingPath(INetCfgBindingPath pncbp)
        {
            int hr = HR.S_OK;
            bool fBegin = true;
            INetCfgBindingInterface pncbi;

            while (0 == hr)
            {
                hr = snetcfg.HrGetNextBindingInterface(pncbp, out pncbi);
                if (0 == hr)
                {
                    string szId;

                    // show the device/adapter/top most binding
                    if (fBegin)
                    {
                        fBegin = false;

                        object o;
                        // If this lookup fails, hr stays failed, the lower-component step is
                        // skipped and the loop ends with that failure.
                        hr = pncbi.GetUpperComponent(out o);
                        if (HR.SUCCEEDED(hr))
                        {
                            INetCfgComponent pncc = (INetCfgComponent)o;
                            hr = pncc.GetId(out szId);
                            snetcfg.ReleaseObj(pncc);
                            if (HR.SUCCEEDED(hr))
                            {
                                // This id goes to the service log, not to ShowMessageCB.
                                DALTALIX.Service.Log.Write(DALTALIX.Log.LogSeverity.Info, DALTALIX.Log.LogCat.WindowsFirewallActions, szId);
                            }
                        }
                    }

                    if (HR.SUCCEEDED(hr))
                    {
                        object o;
                        hr = pncbi.GetLowerComponent(out o);
                        if (HR.SUCCEEDED(hr))
                        {
                            INetCfgComponent pncc = null;
                            pncc = (INetCfgComponent)o;
                            hr = pncc.GetId(out szId);
                            if (HR.SUCCEEDED(hr))
                            {
                                ShowMessage(" -> {0}", szId);
                            }
                            snetcfg.ReleaseObj(pncc);
                        }
                    }
                    snetcfg.ReleaseObj(pncbi);
                }
            }

            // reset hr if eof was reached
            if (1 == hr)
            {
                hr = HR.S_OK;
            }

            return hr;
        }

        /// <summary>
        /// Any success prints done, and only the exact NETCFG_S_REBOOT value adds the reboot
        /// notice. A failure prints the code as eight hex digits.
        /// </summary>
        public static void ShowHrMessage(int hr)
        {
            if (HR.SUCCEEDED(hr))
            {
                ShowMessage("...done");
                if (NETCFG_S_REBOOT == hr)
                {
                    ShowMessage("*** You need to reboot your computer for this change to take effect ***");
                }
            }
            else
            {
                ShowMessage("..failed. Error code: 0x{0:X8}", hr);
            }
        }

        public static void ShowMessage(string format, params object[] args)
        {
            if ( ShowMessageCB != null)
            {
                ShowMessageCB(format, args);
            }
        }

        /// <summary>
        /// Takes the write lock as "csnetcfg", removes the component through the other overload,
        /// calls Apply only when removal returned exactly 0, and then releases the lock. The
        /// release result is discarded, so the returned value comes from locking, removal or Apply.
        /// </summary>
        public static int HrUninstallNetComponent(string szComponentId)
        {
            int hr = HR.S_OK;
            ShowMessage("HrUninstallNetComponent1: Trying to uninstall '{0}'...", szComponentId);

            INetCfg pnc;
            string lockedBy;
            hr = snetcfg.HrGetINetCfg(true, "csnetcfg", out pnc, out lockedBy);

            ShowMessage("HrUninstallNetComponent1: HrGetINetCfg returned 0x{0:X8}, lockedBy: {1}", hr, lockedBy);
            if (HR.SUCCEEDED(hr))
            {
                ShowMessage("HrUninstallNetComponent1: Calling HrUninstallNetComponent2");
                hr = csnetcfg.snetcfgDisplay.HrUninstallNetComponent(pnc, szComponentId);
                ShowMessage("HrUninstallNetComponent1: HrUninstallNetComponent2 returned 0x{0:X8}", hr);

                // A result of 1 means FindComponent did not find the component; nothing changed,
                // so Apply is skipped.
                if (HR.S_OK == hr)
                {
                    hr = pnc.Apply();
                    ShowMessage("HrUninstallNetComponent1: Apply returned 0x{0:X8}", hr);
                }
                else if (1 == hr)
                {
                    ShowMessage("HrUninstallNetComponent1: {0} is not installed.", szComponentId);
                }
                ShowMessage("HrUninstallNetComponent1");
                ShowMessage("Calling HrReleaseINetCfg");
                snetcfg.HrReleaseINetCfg(true, pnc);
            }

            ShowMessage("HrUninstallNetComponent1...Almost finished");

            // The pause runs only when Apply returned exactly 0. A reboot-required success code,
            // or the not-installed result 1, skips it.
            if (HR.S_OK == hr)
            {
                Thread.Sleep(3000);    // Wait 3 seconds
            }

            // Neither success or failure, continue
            // If the component doesn't exist we're done
            if (1 == hr)
            {
                hr = HR.S_OK;
            }

            snetcfgDisplay.ShowHrMessage(hr);

            ShowMessage("HrUninstallNetComponent1: Returning 0x{0:X8}", hr);

            return hr;
        }

        /// <summary>
        /// Removes one component inside an INetCfg that is already locked and initialized; Apply
        /// and release are left to the caller. It finds the component, reads its class GUID, opens
        /// that class and calls DeInstall for the user. FindComponent's result is returned whenever
        /// it is not 0.
        /// </summary>
        public static int HrUninstallNetComponent(INetCfg pnc, string szComponentId)
        {
            OBO_TOKEN token = new OBO_TOKEN();
            token.Type = OBO_TOKEN_TYPE.OBO_USER;
            Guid guidClass;

            ShowMessage("HrUninstallNetComponent2: Calling FindComponent");
            object o;
            int hr = pnc.FindComponent(szComponentId, out o);
            ShowMessage("HrUninstallNetComponent2: FindComponent returned 0x{0:X8}", hr);
            if (HR.S_OK == hr)
            {
                INetCfgComponent pncc = (INetCfgComponent)o;
                hr = pncc.GetClassGuid(out guidClass);
                ShowMessage("HrUninstallNetComponent2: GetClassGuid returned 0x{0:X8}, class: {1}", hr, guidClass);
                if (HR.S_OK == hr)
                {
                    object o2;
                    hr = pnc.QueryNetCfgClass(ref guidClass, ref NetCfg.GUID.IID_INetCfgClass, out o2);
                    ShowMessage("HrUninstallNetComponent2: QueryNetCfgClass returned 0x{0:X8}", hr);

                    if (HR.SUCCEEDED(hr))
                    {
                        INetCfgClass pncClass = (INetCfgClass)o2;
                        // The cast queries the same COM object for INetCfgClassSetup, so only
                        // pncClass is released afterwards.
                        INetCfgClassSetup pncClassSetup = (INetCfgClassSetup)pncClass;
                        string upperComponents;

                        ShowMessage("Calling DeInstall");
                        hr = pncClassSetup.DeInstall(pncc, ref token, out upperComponents);
                        ShowMessage("HrUninstallNetComponent2: DeInstall returned 0x{0:X8}", hr);
                        // For this one DeInstall result, upperComponents is printed as the
                        // components that still reference the one being removed.
                        if (303139 == hr)
                        {
                            ShowMessage("component: {0} is still referenced by {1}", szComponentId, upperComponents);
                        }

                        snetcfg.ReleaseObj(pncClass);
                    }
                }
                snetcfg.ReleaseObj(pncc);
            }
            ShowMessage("HrUninstallNetComponent2: Returning 0x{0:X8}", hr);
            return hr;
        }

        /// <summary>
        /// Only a protocol, service or client is installed; any other NetClass returns 0. If an INF
        /// path is given, the INF is first copied into the system INF store with SetupCopyOEMInf.
        /// The method then locks as "csnetcfg", installs under networkClassGuid[(int)nc], runs
        /// Apply if the install succeeded, and releases the lock.
        /// </summary>
        public static int HrInstallNetComponent(string szComponentId, NetClass nc, string szInfFullPath)
        {
            int hr = HR.S_OK;
            ShowMessage("Starting HrInstallNetComponent1");

            if (nc == NetClass.NetProtocol ||
                    nc == NetClass.NetService ||
                    nc == NetClass.NetClient)
            {
                ShowMessage("HrInstallNetComponent1: Trying to install '{0}'...", szComponentId);

                ShowMessage("HrInstallNetComponent: SetupCopyOEMInf with szInfFullPath: {0}...", szInfFullPath);
                ShowMessage("HrInstallNetComponent: setupapi.OemSourceMediaType.SPOST_PATH: {0}", setupapi.OemSourceMediaType.SPOST_PATH);
                ShowMessage("HrInstallNetComponent: setupapi.OemCopyStyle.SP_COPY_DEFAULT: {0}", setupapi.OemCopyStyle.SP_COPY_DEFAULT);
                if (!string.IsNullOrEmpty(szInfFullPath))
                {
                    // Receives the name the INF was copied to, which is printed on success; its
                    // capacity is passed as the buffer size.
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(2800);
                    uint requiredSize;
                    bool ret = false;

                    try
                    {
                        ret = setupapi.SetupCopyOEMInf(szInfFullPath, string.Empty, setupapi.OemSourceMediaType.SPOST_PATH, setupapi.OemCopyStyle.SP_COPY_DEFAULT, sb, (uint)sb.Capacity, out requiredSize, IntPtr.Zero);
                    }
                    catch(Exception ex)
                    {
                        ShowMessage("HrInstallNetComponent1: Exception for OEM copy INF: {0}", ex);
                    }
                    if ( ret )
                    {
                        ShowMessage("HrInstallNetComponent1: {0} was copied to {1}", szInfFullPath, sb);
                    }
                    else
                    {
                        // A failed copy returns the raw Win32 error at once, without locking and
                        // without ShowHrMessage. Callers therefore get a Win32 code here rather
                        // than an HRESULT.
                        int dwErr = Marshal.GetLastWin32Error();
                        ShowMessage("HrInstallNetComponent1: Error calling SetupCopyOEMInf: 0x{0:X8}", dwErr);
                        return dwErr;
                    }
                }
                
                if (HR.SUCCEEDED(hr))
                {
                    INetCfg pnc;
                    string szwLockedBy;
                
                    ShowMessage("HrInstallNetComponent1: Calling HrGetINetCfg");
                    hr = snetcfg.HrGetINetCfg(true, "csnetcfg", out pnc, out szwLockedBy);
                    ShowMessage("HrInstallNetComponent1: HrGetINetCfg returned 0x{0:X8}, locker: {1}", hr, szwLockedBy);

                    if (HR.SUCCEEDED(hr))
                    {
                        ShowMessage("HrInstallNetComponent1: Calling HrInstallNetComponent2");
                        try
                        {
                            // This relies on the numeric values of NetProtocol, NetService and
                            // NetClient matching their positions in networkClassGuid.
                            hr = snetcfg.HrInstallNetComponent(pnc, szComponentId, csnetcfg.snetcfgDisplay.networkClassGuid[(int)nc]);
                            ShowMessage("HrInstallNetComponent1: HrInstallNetComponent2 returned 0x{0:X8}", hr);
                        }
                        catch (Exception e)
                        {
                            ShowMessage("HrInstallNetComponent1: Exception with HrInstallNetComponentException: {0}", e);
                            hr = Marshal.GetHRForException(e);
                        }
                    
                        if (HR.SUCCEEDED(hr))
                        {
                            ShowMessage("HrInstallNetComponent1: Calling Apply");
                            try
                            {
                                hr = pnc.Apply();
                            }
                            catch(Exception ee)
                            {
                                ShowMessage("HrInstallNetComponent1: Exception with pncApplyException: {0}", ee);
                                hr = Marshal.GetHRForException(ee);
                            }
                            ShowMessage("HrInstallNetComponent1: Apply returned 0x{0:x08}", hr);
                        }

                        // Runs whatever the install or Apply result was, once the lock is held;
                        // its own result is not kept.
                        ShowMessage("HrInstallNetComponent1: Calling HrReleaseINetCfg");
                        try
                        {
                            snetcfg.HrReleaseINetCfg(true, pnc);
                        }
                        catch(Exception e)
                        {
                            ShowMessage("HrInstallNetComponent1: Exception with pncApplyException: {0}", e);
                        }
                    
                    }
                }

                snetcfgDisplay.ShowHrMessage(hr);
            }
            else
            {
                ShowMessage("HrInstallNetComponent1: Nothing to do");
            }
            return hr;
        }
    }
}
