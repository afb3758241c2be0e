/*
 * Hands out providers that return an adapter's permanent address, connection status and physical
 * medium. The driver-backed provider is used while the driver is preferred and responding;
 * otherwise the direct provider is used. The driver check runs once and its answer is cached in a
 * static field until turning off the preference blocks it. GetInterface takes AdapterInfo's lock
 * before the availability lock.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using DALTALIX.Diagnostics;
using DALTALIX.DriverIO.Firewall;
using static DALTALIX.DriverIO.Firewall.CONST;
using DALTALIX.Interfaces;
using DALTALIX.Utils;

namespace DALTALIX
{
    public static class AdapterInfo
    {
        private static bool m_preferDriver = true;
        private static object m_monitor = new object();

        public static bool PreferDriver
        {
            get
            {
                lock (m_monitor)
                {
                    return m_preferDriver;
                }
            }

            // Turning the preference off also marks the driver unavailable. Setting it back to
            // true does not restore availability by itself.
            set
            {
                lock (m_monitor)
                {
                    m_preferDriver = value;

                    if ( !value )
                    {
                        FWDriverAdapterInfo.BlockAvailability();
                    }
                }
            }
        }

        /// <summary>
        /// Chooses under m_monitor, so a concurrent PreferDriver change waits. A new provider is
        /// returned on every call, and the caller owns it.
        /// </summary>
        public static IAdapterInfo GetInterface(string description)
        {
            lock (m_monitor)
            {
                if (m_preferDriver &&
                        FWDriverAdapterInfo.IsAvailable)
                {
                    return new FWDriverAdapterInfo(description);
                }
                return new DirectAdapterInfo(description);
            }
        }
    }

    public class FWDriverAdapterInfo : IAdapterInfo, IDisposable, ILogSource
    {
        private FirewallDriver m_driver;
        private string m_description;

        #region IAdapterInfo Members

        public FWDriverAdapterInfo(string description)
        {
            m_description = description;
            // Dispose disposes this driver and clears m_driver, so the object must not be queried
            // afterwards.
            m_driver = new FirewallDriver(null, description);
        }

        #region IDisposable

        private bool disposed;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && m_driver != null)
                {
                    m_driver.Dispose();
                    m_driver = null;
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private static object g_AvailabilityLock = new object();
        /// <summary>
        /// -1 means not yet checked, 0 unavailable, 1 available.
        /// </summary>
        public static int g_Availability = -1;

        public static void BlockAvailability()
        {
            lock(g_AvailabilityLock)
            {
                g_Availability = 0;
            }
        }

        public static bool IsAvailable
        {
            get
            {
                lock (g_AvailabilityLock)
                {
                    if (g_Availability == -1)
                    {
                        // Set to 0 first, so that a thrown exception or a non-responding driver
                        // both leave the driver unavailable and the probe never repeats.
                        g_Availability = 0;
                        try
                        {
                            if (FirewallDriver.IsResponding)
                            {
                                g_Availability = 1;
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.ToString();
                        }

                    }
                    return g_Availability == 1;
                }
            }
        }
        /// <summary>
        /// Each query logs, sets a default output, asks the driver and turns a FirewallException
        /// into its ErrorCode. Other exceptions pass to the caller.
        /// </summary>
        public int PermanentAddress(string id, out PhysicalAddress addr)
        {
            Service.Log.Write(Log.LogSeverity.Verbose, this, "Returning PermanentAddress via driver for network adapter: {0}", id);
            int err = 0;
            addr = PhysicalAddress.None;
            try
            {
                err = m_driver.AdapterPermanentAddress(id, out addr);
            }
            catch (FirewallException ex)
            {
                err = ex.ErrorCode;
            }
            Service.Log.Write(Log.LogSeverity.Verbose, this, "Returning PermanentAddress via driver for network adapter: {0}, address: {1}, error: {2}", id, Helper.PhysicalAddressToString(addr), err);
            return err;
        }

        public int ConnectionStatus(string id, out NDIS_MEDIA_STATE state)
        {
            Service.Log.Write(Log.LogSeverity.Verbose, this, "Retrieving Connection Status via driver for network adapter: {0}", id);
            int err = 0;
            // This default remains if the driver throws before setting state.
            state = NDIS_MEDIA_STATE.Unknown;
            try 
            {
                err = m_driver.AdapterConnectionStatus(id, out state);
            }
            catch (FirewallException ex)
            {
                err = ex.ErrorCode;
            }
            Service.Log.Write(Log.LogSeverity.Verbose, this, "Returning Connection status via driver for network adapter: {0}, status: {1}, error: {2}", id, (int)state, err);
            return err;
        }

        public int PhysicalMedium(string id, out NDIS_PHYSICAL_MEDIUM medium)
        {
            Service.Log.Write(Log.LogSeverity.Verbose, this, "Retrieving Physical Medium via driver for network adapter: {0}", id);
            int err = 0;
            // This default remains if the driver throws before setting medium.
            medium = NDIS_PHYSICAL_MEDIUM.Unspecified;

            try
            {
                err = m_driver.AdapterPhysicalMedium(id, out medium);
            }
			catch (FirewallException ex)
	        {
                err = ex.ErrorCode;
	        }
            Service.Log.Write(Log.LogSeverity.Verbose, this, "Returning Physical Medium via driver for network adapter: {0}, medium: {1}, error: {2}", id, (int)medium, err);
            return err;
        }
        #endregion

        #region ILogSource Members

        /// <summary>
        /// Uses the description when it is non-empty, otherwise the class name.
        /// </summary>
        public string ObjectName
        {
            get
            {
                if (!string.IsNullOrEmpty(m_description))
                {
                    return m_description;
                }
                return "FWDriverAdapterInfo";
            }
        }

        public Log.LogCat LCat
        {
            get { return Log.LogCat.Net; }
        }

        public Log.LogCat LCat2
        {
            get { return Log.LogCat.Generic; }
        }

        public eSensitivity Sensitivity
        {
            get { return eSensitivity.Low; }
        }

        #endregion
    }
}
