/*
 * Loads a helper assembly, checks it with a time-seeded handshake, and then uses it to read the
 * Windows Firewall state and to register or unregister the product firewall with Windows Security
 * Center. All state is static and shared: `Loaded` and `DllLoadFailed` gate every call, and the
 * remembered firewall state lives both in memory and in the tagged data store under
 * "ZESM"/"OldWindowsFirewallState". A later unregister can therefore restore that state, even
 * after a restart. The set and get methods load the helper lazily on first use, and they return at
 * once after a failed load.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;

using DALTALIX.Log;
using DALTALIX.Interfaces;
using DALTALIX.Utilities;

namespace DALTALIX
{
    /// <summary>
    /// Instances carry no state; they are created only to act as the log source for logged
    /// exceptions.
    /// </summary>
    public class WindowsSecurityCenter: ILogSource
    {
        /// <summary>
        /// Set only by a load; null until `CreateInstance` succeeds.
        /// </summary>
        private static IZESWsc WscObject = null;
        /// <summary>
        /// Passed with the seed to `Authenticate` on every load.
        /// </summary>
        private static byte[] WSCAuthGuids = new byte[64]; // authentication key goes here
        /// <summary>
        /// States passed to SetDALTALIXFirewallState: Off (0) unregisters the product firewall and
        /// restores Windows Firewall; On and Relaxed are the flags of a registered firewall.
        /// </summary>
        public enum ReenforceState
        {
            Off = 0,
            On = 1,
            Relaxed = 2,
        }

        public string ObjectName { get { return "WindowsSecurityCenter"; } }
        public LogCat LCat { get { return LogCat.WSC; } }
        public LogCat LCat2 { get { return LogCat.Debug; } }
        public eSensitivity Sensitivity { get { return eSensitivity.Sensitive; } }

        private static bool Loaded = false;                 // Have we loaded the component?
        private static bool DllLoadFailed = false;          // Loading the component failed
        /// <summary>
        /// Negative means unknown. Otherwise it holds the Windows Firewall state to put back when
        /// the product firewall is unregistered.
        /// </summary>
        public static int m_OldWindowsFirewallState = -1;
        /// <summary>
        /// True while the product firewall is believed registered: after a successful register
        /// call, or when a remembered state was found at load.
        /// </summary>
        public static bool m_DALTALIXFirewallIsRegistered = false;

        /// <summary>
        /// Indexed by `State &amp; 0x3` only to build log text.
        /// </summary>
        private static string[] CommandTypes = { "unregistering", "registering", "flagging on", "registering and flagging on" };

        // Return whether loaded
        public static bool IsLoaded()
        { return Loaded; }
        // Return whether load failed
        public static bool LoadFailed()
        { return DllLoadFailed; }

        /// <summary>
        /// Has the `System.Reflection.MemberFilter` signature and accepts every member.
        /// </summary>
        public static bool ReturnTrue(System.Reflection.MemberInfo objMemberInfo, object objSearch)
        { return true; }

        public static bool LoadWindowsSecurityCenterComponent()
        {
            // Failure is assumed up front, so every early exit or exception leaves `DllLoadFailed`
            // true; only a passed handshake clears it.
            Loaded = false;
            DllLoadFailed = true;
            Service.Log.Write(LogSeverity.Info, LogCat.WSC, "Loading Windows Security Center Library");
            // Cleared so that the fallback at the end runs unless a remembered value is parsed.
            m_OldWindowsFirewallState = -1;
            try
            {
                WscObject = ((IZESWsc)Assembly.LoadFile(Service.Directories.GetExecFilePath("DALTALIXWsc.dll")).CreateInstance("DALTALIXWsc"));
                if (WscObject != null)
                {
                    // The seed is split below: `(uint)seed` keeps the low 32 bits and `seed >> 32`
                    // gives the high bits.
                    long seed = DateTime.Now.ToFileTime();
                    // Passes only when the helper's reply, XORed with both halves of the seed,
                    // equals the fixed constant.
                    if ((WscObject.Authenticate(Service.Log, Service.Directories.ExecPath, WSCAuthGuids, seed) ^ (uint)seed ^ (uint)(seed >> 32)) == 508215919u) 
                    {
                        Loaded = true;
                        DllLoadFailed = false;
                        string Val=null;
                        int rc;
                        bool sw=false;
                        try
                        {
                            // A zero return with a value means an earlier registration saved the
                            // firewall state and did not clear it.
                            rc = TaggedDataStore.Instance.Item("ZESM", "OldWindowsFirewallState", out Val);
                        }
                        catch(Exception ex)
                        {
                            Service.Log.Write(LogSeverity.Info, LogCat.WSC, ex, "Exception reading 'OldWindowsFirewallState'");
                            // Any nonzero code is enough here to treat the read as "nothing
                            // stored".
                            rc = 1064;
                        }
                        m_DALTALIXFirewallIsRegistered = false;
                        // When `rc` is nonzero, short-circuiting skips `TryParse`, so the state
                        // stays -1 and the fallback below runs.
                        if ((rc == 0) && (int.TryParse(Val, out m_OldWindowsFirewallState)))
                        {
                            m_DALTALIXFirewallIsRegistered = true;
                            sw = true;
                            Service.Log.Write(LogSeverity.Info, LogCat.WSC, "LoadWscComponent: Remembered Windows Firewall state is {0}", Val);
                        }
                        if (!sw)
                        {
                            Service.Log.Write(LogSeverity.Info, LogCat.WSC, "No remembered Windows Firewall state");
                        }
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.WSC, "LoadWindowsSecurityCenterComponent: failed to authenticate");
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.WSC, "LoadWindowsSecurityCenterComponent: failed to create instance");
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, new WindowsSecurityCenter(), ex, "LoadWindowsSecurityCenterComponent: failed to load");
                Loaded = false;
            }
            if (m_OldWindowsFirewallState < 0)
            {
                // Asks the helper only after a good load. `Loaded` is already true here, so
                // `GetWindowsFirewallState` will not reload.
                m_OldWindowsFirewallState = Loaded ? WindowsSecurityCenter.GetWindowsFirewallState() : -1;
                if (m_OldWindowsFirewallState < 0)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.WSC, "LoadWindowsSecurityCenterComponent: using default Windows Firewall state");
                    m_OldWindowsFirewallState = 7;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Info, LogCat.WSC, "LoadWindowSecurityCenterComponent: Windows Firewall state from Windows is {0}", m_OldWindowsFirewallState);
                }
            }
            return Loaded;
        }

        /// <summary>
        /// State 0 unregisters and restores the saved Windows Firewall state. Any other value is
        /// passed through as flags. Returns true only when the helper call returns 0.
        /// </summary>
        public static bool SetDALTALIXFirewallState(int State)
        {
            // After one failed load this never retries. Only a direct call to
            // `LoadWindowsSecurityCenterComponent` resets the flags.
            if (DllLoadFailed)
                return false;
            try
            {
                if (!Loaded)
                {
                    WindowsSecurityCenter.LoadWindowsSecurityCenterComponent();
                    if (DllLoadFailed)
                    {
                        Service.Log.Write(LogSeverity.Warning, LogCat.WSC, "SetDALTALIXFirewallState: Load WSC failed");
                        return false;
                    }
                }
                if (WscObject == null)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.WSC, "SetDALTALIXFirewallState: Wsc not initialized");
                    return false;
                }
                int rc = 0;
                int OldFSVal;
                if (State == 0)
                {
                    // Unregisters only when the product firewall is believed registered. Otherwise
                    // it just clears the flag.
                    if (m_DALTALIXFirewallIsRegistered || !Loaded)
                    {
                        Service.Log.Write(LogSeverity.Debug, LogCat.WSC, "Wsc.SetDALTALIXFirewallState 0: Unregistering DALTALIX firewall with Windows Security Center");
                        Service.Log.Write(LogSeverity.Debug, LogCat.WSC, "Wsc.SetDALTALIXFirewallState: Setting Windows Firewall to state {0}", m_OldWindowsFirewallState);
                        if (m_OldWindowsFirewallState < 0)
                        {
                            Service.Log.Write(LogSeverity.Debug, LogCat.WSC, "Wsc.SetDALTALIXFirewallState 0: OldWindowsFirewallState was not read; using default");
                            m_OldWindowsFirewallState = 7;
                        }
                        // Hands over the saved state so the helper can put Windows Firewall back
                        // as it was.
                        rc = WscObject.SetDALTALIXFirewallState(Service.Log, State, m_OldWindowsFirewallState, out OldFSVal);
                        try
                        {
                            // Clears the stored value so the next load does not treat the product
                            // firewall as still registered.
                            TaggedDataStore.Instance.ClearItem("WSC Set Firewall", TaggedDataSource.Service, "ZESM", "OldWindowsFirewallState");
                        }
                        catch(Exception ex)
                        {
                            Service.Log.Write(LogSeverity.Info, LogCat.WSC, ex, "SetDALTALIXFirewallState: Exception clearing 'OldWindowsFirewallState'");

                        }
                    }
                    // Cleared whatever `rc` is, so a failed unregister is not retried through this
                    // flag.
                    m_DALTALIXFirewallIsRegistered = false;
                }
                else
                {
                    // Example: State 3 gives `3 & 0x3 = 3`, which logs "registering and flagging
                    // on". The mask keeps any int, even a negative one, inside the four entries.
                    Service.Log.Write(LogSeverity.Debug, LogCat.WSC, "Wsc.SetDALTALIXFirewallState {0}: {1} DALTALIX firewall with Windows Security Center", State, CommandTypes[State & 0x3]);
                    // `OldFSVal` receives the Windows Firewall state as it was before this call.
                    rc = WscObject.SetDALTALIXFirewallState(Service.Log, State, 0, out OldFSVal);
                    Service.Log.Write(LogSeverity.Debug, LogCat.WSC, "Wsc.SetDALTALIXFirewallState {0} returned 0x{1:X8}; old Windows Firewall state was {2}", State, rc, OldFSVal);
                    if (rc == unchecked((int)0x90250002))
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.WSC, "Wsc.SetDALTALIXFirewallState: Reregistering DALTALIX firewall with Windows Security Center");
                        // Retries with bit 0 set; for example, State 2 becomes 3, which adds
                        // registering to the request.
                        rc = WscObject.SetDALTALIXFirewallState(Service.Log, State | 1, 0, out OldFSVal);
                    }
                    // Saves the state only on the first registration, so later calls keep the
                    // value seen before the product took over. This runs even if `rc` is nonzero.
                    if (!m_DALTALIXFirewallIsRegistered)
                    {
                        // A negative old value falls back to 7, the same default the load uses.
                        m_OldWindowsFirewallState = OldFSVal >= 0 ? OldFSVal : 7;
                        Service.Log.Write(LogSeverity.Debug, LogCat.WSC, "Wsc.SetDALTALIXFirewallState: Remember old Windows Firewall state of {0}", m_OldWindowsFirewallState);

                        int rc2;
                        try
                        {
                            // Persisted so that a load after a restart restores
                            // `m_OldWindowsFirewallState` and the registered flag.
                            rc2 = Service.TaggedData.SetItem("WSC SetFirewall", TaggedDataSource.Service, "ZESM", "OldWindowsFirewallState", m_OldWindowsFirewallState.ToString());
                        }
                        catch (Exception ex)
                        {
                            Service.Log.Write(LogSeverity.Info, LogCat.WSC, ex, "Exception writing `OldWindowsFirewallState`: {0}'", m_OldWindowsFirewallState);
                            rc2 = 1064;
                        }
                        // A failed save is only logged. The in-memory value is kept for this
                        // session.
                        if (rc2 != 0)
                        {
                            Service.Log.Write(LogSeverity.Critical, LogCat.WSC, "Wsc.SetDALTALIXFirewallState {0}: SetTaggedData {1} failed - Error {2}", State, m_OldWindowsFirewallState, rc2);
                        }
                    }
                    // Registered only on success. After a failure, the next call will capture and
                    // save the old state again.
                    if (rc == 0)
                        m_DALTALIXFirewallIsRegistered = true;
                }
                if (rc != 0)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.WSC, "Wsc.SetDALTALIXFirewallState {0}: SetDALTALIXFirewallState failed - {1}", State, rc);
                    return false;
                }
                return true;
            }
            catch(Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, new WindowsSecurityCenter(), ex,"Wsc.SetDALTALIXFirewallState {0} failed", State);
                return false;
            }
        }
        /// <summary>
        /// Returns the helper's value as is, where negative means it failed, or -1 when the helper
        /// cannot be loaded or throws.
        /// </summary>
        public static int GetWindowsFirewallState()
        {
            if (DllLoadFailed)
                return -1;
            try
            {
                if (!Loaded)
                {
                    // The first call triggers the lazy load. Inside the load this method is
                    // reached only once `Loaded` is true, so it never recurses.
                    WindowsSecurityCenter.LoadWindowsSecurityCenterComponent();
                    if (!Loaded)
                    {
                        Service.Log.Write(LogSeverity.Warning, LogCat.WSC, "GetWindowsFirewallState: Load wsc failed");
                        return -1;
                    }
                }
                if (WscObject == null)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.WSC, "GetWindowsFirewallState: Wsc not initialized");
                    return -1;
                }
                // The helper's negative result is logged in hex and still returned to the caller.
                int rc =  WscObject.GetWindowsFirewallState(Service.Log);
                if (rc < 0) {
                    Service.Log.Write(LogSeverity.Error, LogCat.WSC, "GetWindowsFirewallState/Wsc.GetWindowsFirewallState failed - 0x{0:X08}", rc);
                }

                return rc;
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, new WindowsSecurityCenter(), ex, "GetWindowsFirewallState failed");
                return -1;
            }
        }
    }
}
