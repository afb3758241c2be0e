/*
 * Wraps the NetworkUtils driver queries in methods that convert an adapter id with
 * Driver.DeviceNameToID and do not let an exception escape. Each query method first sets its out
 * value to a default, then returns the NetworkUtils result, the ErrorCode of a caught
 * Win32Exception, or 1 when any other exception is swallowed. No state is shared between calls, so
 * the methods can be called in any order.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;

using DALTALIX.DriverIO;
using DALTALIX.DriverIO.Firewall;

namespace DALTALIX.Diagnostics
{

	/// <summary>
	/// Provides Adapter information from a driver
	/// </summary>
	public class DirectAdapterInfo
	{
		bool disposed = false;
		private string m_description = string.Empty;

		/// <summary>
		/// Initializes a new instance of the <see cref="DirectAdapterInfo"/> class.
		/// </summary>
		/// <param name="description">The description.</param>
		public DirectAdapterInfo(string description)
		{
			m_description = description;
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			// Only flips the flag; the class holds no handles of its own, since every NetworkUtils
			// query opens and closes its own device handle.
			if (!disposed)
			{
				disposed = true;
			}
		}
		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);

		}


		/// <summary>
		/// Gets a value indicating whether this instance is available.
		/// </summary>
		/// <value><c>true</c> if this instance is available; otherwise, <c>false</c>.</value>
		public bool IsAvailable
		{
			get
			{
				// Always true; availability is not checked here, so a missing driver shows up only
				// as an error code from the query methods.
				return true;
			}
		}


		/// <summary>
		/// Currents the MAC address.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="addr">The addr.</param>
		/// <returns></returns>
		public int CurrentMacAddress(string id, out PhysicalAddress addr)
		{
			// 1 is what the caller gets when a non-Win32 exception is caught, because error is not
			// reassigned on that path.
			int error = 1;

			addr = PhysicalAddress.None;

			try
			{
				error = NetworkUtils.GetCurrentMacAddress(Driver.DeviceNameToID(id), out addr);
			}
			catch (Win32Exception ex)
			{
				error = ex.ErrorCode;
			}
			catch (Exception ex)
			{
				ex.ToString();
			}

			return error;
		}

		/// <summary>
		/// Permanents the address.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="addr">The addr.</param>
		/// <returns></returns>
		public int PermanentAddress(string id, out PhysicalAddress addr)
		{
			int error = 1;

			addr = PhysicalAddress.None;

			try
			{
				// Same pattern as CurrentMacAddress, asking the driver for the permanent address
				// instead of the current one.
				error = NetworkUtils.GetPermanentMacAddress(Driver.DeviceNameToID(id), out addr);
			}
			catch (Win32Exception ex)
			{
				error = ex.ErrorCode;
			}
			catch (Exception ex)
			{
				ex.ToString();
			}

			return error;
		}

		/// <summary>
		/// Connections the status.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="state">The state.</param>
		/// <returns></returns>
		public int ConnectionStatus(string id, out CONST.NDIS_MEDIA_STATE state)
		{
			int error = 1;

			// state stays Unknown if an exception is thrown before GetMediaConnectionState sets
			// it.
			state = CONST.NDIS_MEDIA_STATE.Unknown;

			try
			{
				error = NetworkUtils.GetMediaConnectionState(Driver.DeviceNameToID(id), out state);
			}
			catch (Win32Exception ex)
			{
				error = ex.ErrorCode;
			}
			catch (Exception ex)
			{
				ex.ToString();
			}

			return error;
		}

		/// <summary>
		/// Physicals the medium.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="medium">The medium.</param>
		/// <returns></returns>
		public int PhysicalMedium(string id, out CONST.NDIS_PHYSICAL_MEDIUM medium)
		{
			// Unlike the MAC and connection methods, no Win32Exception branch exists here, so
			// every exception leaves the result at 1.
			int error = 1;
			int value;

			medium = CONST.NDIS_PHYSICAL_MEDIUM.Unspecified;

			try
			{
				error = NetworkUtils.GetPhysicalMedum(Driver.DeviceNameToID(id), out value);
				// The cast runs after every normal return from GetPhysicalMedum, including failure
				// codes, where GetIntValue has left value at 0.
				medium = (CONST.NDIS_PHYSICAL_MEDIUM)value;
			}
			catch (Exception ex)
			{
				ex.ToString();
			}

			return error;
		}

		/// <summary>
		/// Links the status.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="state">The state.</param>
		/// <returns></returns>
		public int LinkStatus(string id, out NetworkUtils.NDIS_LINK_STATE state)
		{
			int error = 1;

			// state stays null unless GetLinkStatus succeeds, so callers must check for null as
			// well as the returned code.
			state = null;

			try
			{
				error = NetworkUtils.GetLinkStatus(Driver.DeviceNameToID(id), out state);
			}
			catch (Exception ex)
			{
				ex.ToString();
			}

			return error;
		}
	}
}
