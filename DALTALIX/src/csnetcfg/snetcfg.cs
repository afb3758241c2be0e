/*
 * Creates and initializes the INetCfg object, optionally under a write lock, and tears it down in
 * reverse order. The same helpers release COM wrappers and install a component into a class.
 * Binding paths and binding interfaces are walked through two static enumerators that persist
 * between calls. As a result, only one walk of each kind can be in progress, and a walk must
 * continue until it returns nonzero, which discards its enumerator.
 */
using System;
using NetCfg;
using DALTALIX.Native.Win32;
using HR = DALTALIX.Native.Win32.HR;

namespace csnetcfg
{
    public static class snetcfg
    {
        #region *** Methods ***
        /// <summary>
        /// Null is ignored. Any exception, such as for an object that is not a COM wrapper, is
        /// reported through ShowMessage instead of thrown.
        /// </summary>
        public static void ReleaseObj(object o)
        {
            if (o != null)
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject((object)o);
                }
                catch(Exception e)
                {
                    snetcfgDisplay.ShowMessage("ReleaseObj: exception - {0}", e);
                }
            }
        }

        //---------------------------------------------------------------------
        public static int HrIsComponentInstalled(string componentId)
        {
            // Returns FindComponent's result (0 found, 1 not found) or the error from opening
            // INetCfg. A found component is released at once, since only its presence matters.
            INetCfg pnc = null;
            object o;

            int hr = HrGetINetCfg(out pnc);
            if (0 == hr)
            {
                hr = pnc.FindComponent(componentId, out o);
                if (0 == hr)
                {
                    ReleaseObj(o);
                }
                HrReleaseINetCfg(false, pnc);
            }
            return hr;
        }

        //---------------------------------------------------------------------
        public static int HrReleaseINetCfg(INetCfg pnc)
        {
            return HrReleaseINetCfg(false, pnc);
        }

        //---------------------------------------------------------------------
        public static int HrReleaseINetCfg(bool fHasWriteLock, INetCfg pnc)
        {
            // Reverse of HrGetINetCfg: uninitialize first, then release the write lock through the
            // same object cast to INetCfgLock. The INetCfg wrapper is released in every case, so
            // pnc must not be used after this call.
            int hr = pnc.Uninitialize();
            if (HR.SUCCEEDED(hr) && fHasWriteLock)
            {
                INetCfgLock pnclock = (INetCfgLock)pnc;
                if (HR.SUCCEEDED(hr))
                {
                    hr = pnclock.ReleaseWriteLock();
                    snetcfg.ReleaseObj((INetCfgLock)pnclock);
                }
            }

            snetcfg.ReleaseObj((INetCfg)pnc);

            return hr;
        }

        //---------------------------------------------------------------------
        public static int HrGetINetCfg(out INetCfg ppnc)
        {
            string szwLockedBy;
            return HrGetINetCfg(false, string.Empty, out ppnc, out szwLockedBy);
        }

        //---------------------------------------------------------------------
        public static int HrGetINetCfg(bool fGetWriteLock, string locker, out INetCfg ppnc, out string lockedBy)
        {
            // The outputs start empty, so every failure path leaves ppnc null with nothing for the
            // caller to release.
            ppnc = null;
            lockedBy = string.Empty;
            INetCfg pnc = null;
            object o;
            int hr = COMInterop.Ole32Methods.CoCreateInstance(
                                                                ref NetCfg.GUID.CLSID_CNetCfg,
                                                                null,//punkOuter,
                                                                COMInterop.Ole32Methods.CLSCTX_INPROC_SERVER,
                                                                ref NetCfg.GUID.IID_INetCfg,
                                                                out o);
            if (HR.SUCCEEDED(hr))
            {
                snetcfgDisplay.ShowMessage("HrGetINetCfg: CoCreate Instance for pnc");

                pnc = (INetCfg) o;
                INetCfgLock pncLock = null;

                if (fGetWriteLock)
                {
                    pncLock = (INetCfgLock) pnc;
                    if (HR.SUCCEEDED(hr))
                    {
                        // Waits up to 15000 ms (15 seconds) for another holder to let go.
                        int msTimeout = 15000; // Specify the time you want to wait

                        hr = pncLock.AcquireWriteLock(msTimeout, locker, out lockedBy);
                        // Any result other than exactly 0, even a positive one, is replaced by
                        // -128. Initialize is then skipped and the object released below.
                        if (0 != hr)
                        {
                            snetcfgDisplay.ShowMessage("HrGetINetCfg: Failed to aquire lock, 0x{0:X8}", hr);
                            hr = -128;
                        }
                        else
                        {
                            snetcfgDisplay.ShowMessage("HrGetINetCfg: acquired lock");
                        }
                    }
                }

                if (HR.SUCCEEDED(hr))
                {
                    snetcfgDisplay.ShowMessage("HrGetINetCfg: Initialize pnc");
                    // Initialize runs only once the requested lock is held. On failure the lock is
                    // given back before the object is released.
                    hr = pnc.Initialize(IntPtr.Zero);
                    if (HR.SUCCEEDED(hr))
                    {
                        snetcfgDisplay.ShowMessage("HrGetINetCfg: set ppnc");
                        // The caller owns the object only on success and must pass it to
                        // HrReleaseINetCfg with the same lock choice.
                        ppnc = pnc;
                    }
                    else
                    {
                        snetcfgDisplay.ShowMessage("HrGetINetCfg: initialize failed 0x{0:X8}", hr);
                        if (pncLock != null)
                        {
                            snetcfgDisplay.ShowMessage("HrGetINetCfg: release lock", hr);
                            pncLock.ReleaseWriteLock();                
                        }
                    }
                }

                if (HR.FAILED(hr))
                {
                    ReleaseObj(pnc);
                }
            }
            else
            {
                snetcfgDisplay.ShowMessage("HrGetINetCfg: Failed to pnc, 0x{0:X8}", hr);
            }

            return hr;
        }


        //---------------------------------------------------------------------
        static IEnumNetCfgBindingPath pebp = null;

        /// <summary>
        /// Returns one path per call from pebp. The enumerator is built from pncc and
        /// bindingPathType on the first call and reused after that, so these arguments are ignored
        /// until it ends. When Next returns nonzero (1 at the end), the enumerator is released and
        /// cleared so the next call starts fresh, and pncbp stays null.
        /// </summary>
        public static int HrGetNextBindingPath(INetCfgComponent pncc, BINDING_PATHS_FLAGS bindingPathType, out INetCfgBindingPath pncbp)
        {
            int hr = HR.S_OK;
            pncbp = null;
            INetCfgBindingPath pbd = null;

            if (null == pebp)
            {
                INetCfgComponentBindings pnccbind = null;
                pnccbind = (INetCfgComponentBindings)pncc;
                if (0 == hr)
                {
                    object o;
                    hr = pnccbind.EnumBindingPaths((int)bindingPathType, out o);
                    if (0 == hr)
                    {
                        pebp = (IEnumNetCfgBindingPath)o;
                    }
                }
            }

            if (0 == hr)
            {
                int nFetched;
                object p;
                hr = pebp.Next(1, out p, out nFetched);
                if (0 == hr)
                {
                    pbd = (INetCfgBindingPath)p;
                }
            }

            if (0 == hr)
            {
                pncbp = pbd;
            }
            else
            {
                ReleaseObj(pebp);
                pebp = null;
            }

            return hr;
        }

        //---------------------------------------------------------------------
        static IEnumNetCfgBindingInterface pencbi = null;

        /// <summary>
        /// Same pattern for the interfaces of one path, held in pencbi: pncbp is used only when no
        /// walk is in progress.
        /// </summary>
        public static int HrGetNextBindingInterface(INetCfgBindingPath pncbp, out INetCfgBindingInterface ppncbi)
        {
            int hr = HR.S_OK;
            INetCfgBindingInterface pbi = null;
            ppncbi = null;
            if (null == pencbi)
            {
                object o;
                hr = pncbp.EnumBindingInterfaces(out o);
                if (0 == hr)
                {
                    pencbi = (IEnumNetCfgBindingInterface)o;
                }
            }

            if (0 == hr)
            {
                int nFetched;
                object p;
                hr = pencbi.Next(1, out p, out nFetched);
                if (0 == hr)
                {
                    pbi = (INetCfgBindingInterface)p;
                }
            }

            if (0 == hr)
            {
                ppncbi = pbi;
            }
            else
            {
                ReleaseObj(pencbi);
                pencbi = null;
            }

            return hr;
        }

        /// <summary>
        /// Installs into the class named by the GUID string, for the user, as a post-setup install,
        /// asking the class for INetCfgClassSetup directly. The new component's wrapper is released
        /// at once; Apply and lock release are left to the caller.
        /// </summary>
        public static int HrInstallNetComponent(INetCfg pnc, string szComponentId, string guidClass)
        {
            int hr = HR.S_OK;
            OBO_TOKEN token = new OBO_TOKEN();
            snetcfgDisplay.ShowMessage("Called HrInstallNetComponent with pnc: {0}, componentID of: {1}, and guidClass of: {2}", pnc, szComponentId, guidClass);

            token.Type = OBO_TOKEN_TYPE.OBO_USER;

            Guid GUID_CLASS = DALTALIX.HDC.GUID.value(guidClass);

            snetcfgDisplay.ShowMessage("HrInstallNetComponent: before pnc.QueryNetCfgClass, guid: {0}", guidClass);
            object o;
            hr = pnc.QueryNetCfgClass(ref GUID_CLASS, ref NetCfg.GUID.IID_INetCfgClassSetup, out o);
            snetcfgDisplay.ShowMessage("HrInstallNetComponent: after pnc.QueryNetCfgClass, guid: {0}, 0x{1:X8}", guidClass, hr);

            if (HR.SUCCEEDED(hr))
            {
                Int32 nOBOTokenSize = System.Runtime.InteropServices.Marshal.SizeOf(token);

                INetCfgClassSetup pncClassSetup = (INetCfgClassSetup)o;

                object pnccItem = pnc;
                snetcfgDisplay.ShowMessage("HrInstallNetComponent: before pncClassSetup.Install, componentId: {0}", szComponentId);
                hr = pncClassSetup.Install(szComponentId, ref token, NETWORK_INSTALL_TIME.NSF_POSTSYSINSTALL, 0, string.Empty, string.Empty, out pnccItem);
                snetcfgDisplay.ShowMessage("HrInstallNetComponent: after pncClassSetup.Install, componentId: {0}, 0x{1:X8}", szComponentId, hr);

                if (0 == hr)
                {
                    INetCfgComponent pncc = (INetCfgComponent)pnccItem;
                    snetcfgDisplay.ShowMessage("HrInstallNetComponent: release pncc");
                    ReleaseObj(pncc);
                }
                snetcfgDisplay.ShowMessage("HrInstallNetComponent: release pncClassSetup");
                ReleaseObj(pncClassSetup);
            }
            snetcfgDisplay.ShowMessage("HrInstallNetComponent: returning 0x{0:X8}", hr);
            return hr;
        }

        #endregion   // *** Methods ***
    }
}
