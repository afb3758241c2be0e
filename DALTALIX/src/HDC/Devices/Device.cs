/*
 * Models one Plug and Play device node: its IDs, names, class GUID, capabilities, driver, hardware
 * and filter lists, and an enabled or disabled status. A Device is filled from a Configuration
 * Manager device instance through its constructors and LoadFromDevInst, from a SetupAPI class
 * enumeration through EnumerateDevices, or from XML through ReadXml. Status is queried lazily and
 * cached in three fields until ResetDeviceStatus clears them. SetStatus finds the device by PNPID
 * in its class set and enables or disables it with a SetupAPI property change. AddXml writes
 * attributes that ReadXml reads back, alone or inside a DeviceList element.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using DALTALIX.Log;
using DALTALIX.Primitives;
using DALTALIX.Native.Win32;

namespace DALTALIX.HDC.Devices
{


	public class Device
	{

		/// <summary>
		/// Maps each status value to the text used in the Status XML attribute; AddXml and ReadXml
		/// both convert through this table.
		/// </summary>
		public static TagList[] DeviceStatusTags = { new TagList((int) e_DeviceStatus.notset, "not_set"), new TagList((int) e_DeviceStatus.failed, "failed"), 
							new TagList((int) e_DeviceStatus.disabled, "disabled"),  new TagList((int) e_DeviceStatus.enabled, "enabled")};

		
		/// <summary>
		/// Cache for DeviceStatus; notset means not yet queried, and UpdateStatus refills it only
		/// from that state.
		/// </summary>
		e_DeviceStatus m_deviceStatus;
		/// <summary>
		/// CR code or device problem number from the last Status call, as returned by
		/// DeviceStatusError.
		/// </summary>
		int m_deviceStatusError;
		/// <summary>
		/// Raw devnode status bits; these are kept only when the status query succeeded.
		/// </summary>
		int m_deviceStatusFlag;

		/// <summary>
		/// Resets to empty strings, an empty GUID and an unqueried status. The ID lists, Driver,
		/// DeviceName and the other auxiliary properties are not touched, so they stay null on a
		/// new instance.
		/// </summary>
		private void Clear()
		{
			ClassGuid = Guid.Empty;
			PNPID = "";
			Description = "";
			FriendlyName = "";
			ParentPNPID = "";
			Capabilities = 0;
			InstFound = false;

			m_deviceStatus = e_DeviceStatus.notset;
			m_deviceStatusError = 0;
			m_deviceStatusFlag = 0;
	
		}


		public Device()
		{
			Clear();
		}

		/// <summary>
		///  Load Device info
		/// </summary>
		void LoadFromDevInst(UInt32 devInst)
		{
			UInt32 flag = 0;
			UInt32 size = 0;
			int ret;
			int buffer = 0;
			// One 2048-byte unmanaged buffer is reused for every string property read below and is
			// disposed in the finally block.
			UnmanagedMemory mem = new UnmanagedMemory(2048);
			try
			{

				GetPNPID(devInst);
				GetParentPNPID(devInst);
				// Set once the IDs have been read; it is cleared again only when the class GUID
				// cannot be read.
				InstFound = true;

				size = (uint)mem.Size;
				ret = cfgmgr.CM_Get_DevNode_Registry_Property(devInst, (int)cfgmgr.PropertyTypes.CM_DRP_FRIENDLYNAME, ref flag, mem.Buffer, ref size, 0);
				// Each string is taken only when Configuration Manager returns 0 and reports a
				// nonzero size, so a missing property leaves the earlier value.
				if (size > 0 && ret == 0)
				{
					FriendlyName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(mem.Buffer);
				}

				InstFound = true;
				size = (uint)mem.Size;
				ret = cfgmgr.CM_Get_DevNode_Registry_Property(devInst, (int)cfgmgr.PropertyTypes.CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME, ref flag, mem.Buffer, ref size, 0);
				if (size > 0 && ret == 0)
				{
					DeviceName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(mem.Buffer);
				}

				mem.ZeroMemory();
				size = (uint)mem.Size;
				ret = cfgmgr.CM_Get_DevNode_Registry_Property(devInst, (int)cfgmgr.PropertyTypes.CM_DRP_DEVICEDESC, ref flag, mem.Buffer, ref size, 0);
				if (size > 0 && ret == 0)
				{
					Description = System.Runtime.InteropServices.Marshal.PtrToStringAuto(mem.Buffer);
				}

				mem.ZeroMemory();
				// Capabilities is a 4-byte integer read into buffer, which starts at 0. It is
				// assigned whatever is there without checking ret.
				size = 4;
				ret = cfgmgr.CM_Get_DevNode_Registry_Property(devInst, (int)cfgmgr.PropertyTypes.CM_DRP_CAPABILITIES, ref flag, ref buffer, ref size, 0);
				Capabilities = (int)buffer;

				mem.ZeroMemory();
				size = (uint)mem.Size;
				ret = cfgmgr.CM_Get_DevNode_Registry_Property(devInst, (int)cfgmgr.PropertyTypes.CM_DRP_CLASSGUID, ref flag, mem.Buffer, ref size, 0);
				string guid = "";
				try
				{
					if (size > 0 && ret == 0)
					{
						guid = System.Runtime.InteropServices.Marshal.PtrToStringAuto(mem.Buffer);
						// A malformed GUID string throws here; the inner catch logs it and keeps
						// the rest of the loaded data.
						ClassGuid = new Guid(guid);
					}
					else
					{
						InstFound = false;
						Service.Log.Write(LogSeverity.warn, LogCat.HDC, "LoadFromDevInst: Invalid GUID for PNPID: {0}, guid empty: {1}, CM Error: {2}", PNPID, size, ret);
					}
				}
				catch (Exception ex)
				{
					Service.Log.Write(LogSeverity.warn, LogCat.HDC, ex, "LoadFromDevInst: Invalid GUID for PNPID: {0}, GUID: {1}", PNPID, guid);
				}
			}
			catch (Exception ex)
			{
				Service.Log.Write(LogSeverity.warn, LogCat.HDC, ex, "LoadFromDevInst: Failed: DevInst: {0}, {1}", devInst, PNPID);
			}
			finally
			{
				if (mem != null)
				{
					mem.Dispose();
					mem = null;
				}
			}
		}

		/// <summary>
		/// Does not chain to the parameterless constructor, so Clear is not run and any property
		/// LoadFromDevInst fails to set keeps its type default.
		/// </summary>
		public Device(UInt32 devInst)
		{
			LoadFromDevInst(devInst);
		}

		public Device(string PnpId)
			: this()
		{
			UInt32 devInst = 0;
			int error;

			// Looks up the live devnode for the ID. If the lookup fails, only PNPID is kept and
			// everything else keeps the defaults from Clear.
			error = cfgmgr.CM_Locate_DevNode(ref devInst, PnpId, 0);

			if (error == (int)cfgmgr.CR.CR_SUCCESS)
			{
				LoadFromDevInst(devInst);
			}
			else
			{
				this.PNPID = PnpId;
			}
		}

		/// <summary>
		/// On a successful lookup ClassGuid comes from the registry and the classGuid argument is
		/// ignored; it is used only when the device cannot be located.
		/// </summary>
		public Device(Guid classGuid, string PnpId)
			: this()
		{
			UInt32 devInst = 0;
			int error;

			error = cfgmgr.CM_Locate_DevNode(ref devInst, PnpId, 0);
			
			if (error == (int) cfgmgr.CR.CR_SUCCESS)
			{
				LoadFromDevInst(devInst);
			}
			else
			{
				ClassGuid = classGuid;
				this.PNPID = PnpId;
			}
		}


		public Guid ClassGuid
		{
			get;
			private set;
		}

		public string Description
		{
			get;
			set;
		}

		public string FriendlyName
		{
			get;
			set;
		}

		public string DeviceName
		{
			get;
			set;
		}

		public string PNPID
		{
			get;
			set;
		}

		public string ParentPNPID
		{
			get;
			set;
		}

		public int Capabilities
		{
			get;
			private set;
		}

		public bool InstFound
		{
			get;
			set;
		}

		public string PhyiscalDeviceName
		{
			get;
			set;
		}

		public bool HasAddress
		{
			get;
			set;
		}

		public List<string> HardwareIds
		{
			get;
			set;
		}

		public List<string> CompatibleIds
		{
			get;
			set;
		}

		public string Driver
		{
			get;
			set;
		}

		public string NetCfgInstanceId
		{
			get;
			set;
		}

		public List<string> LowerFilters
		{
			get;
			set;
		}

		public List<string> UpperFilters
		{
			get;
			set;
		}

		/// <summary>
		/// Find the device of this device class for the pnpid provided
		/// </summary>
		/// <param name="devSet"></param>
		/// <returns></returns>
		private int FindData(out IntPtr devSet, out setupapi.SP_DEVINFO_DATA data)
		{
			int ret = 0;
			Guid classGuid = ClassGuid;
			StringBuilder sb = new StringBuilder(2048);
			data = new setupapi.SP_DEVINFO_DATA();

			devSet = setupapi.SetupDiGetClassDevs(ref classGuid, 0, IntPtr.Zero, (uint)setupapi.eDiGetClassFlags.DIGCF_PROFILE);
			if (Conversion.IntPtrEqual(devSet, -1))
			{
				return (int) cfgmgr.CR.CR_DEVICE_NOT_THERE;
			}
			data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(setupapi.SP_DEVINFO_DATA));
			data.DevInst = 0;
			data.ClassGuid = Guid.Empty;
			data.Reserved = IntPtr.Zero;

			uint index = 0;
			while (true)
			{
				bool _result = setupapi.SetupDiEnumDeviceInfo(devSet, index, ref data);
				if (_result == false)
				{
					setupapi.SetupDiDestroyDeviceInfoList(devSet);
					ret = (int) cfgmgr.CR.CR_NO_SUCH_VALUE;
					break;
				}

				// Restores a fixed capacity before each call, including after sb has been replaced
				// by an empty builder.
				sb.Capacity = 1024;
				if (setupapi.SetupDiGetDeviceInstanceId(devSet, ref data, sb, sb.Capacity, IntPtr.Zero) == false)
				{
					// Replaced so that a failed ID read compares no text left over from the
					// previous device.
					sb = new StringBuilder("");
				}

				if (String.Compare(sb.ToString(), PNPID, true) == 0)
				{
					ret = (int)cfgmgr.CR.CR_SUCCESS;
					break;
				}
				index++;
			}

			return ret;
		}

		#region Disable and enable devices
		/// <summary>
		/// Asks Configuration Manager to rescan the devnode's children; the return is the locate
		/// error when the device is not found, otherwise the re-enumeration result.
		/// </summary>
		public int Enumerate()
		{
			uint devInst = 0;
			int ret;

			ret = cfgmgr.CM_Locate_DevNode(ref devInst, PNPID, 0);
			if (ret == (int) cfgmgr.CR.CR_SUCCESS)
			{
				ret = cfgmgr.CM_Reenumerate_DevNode(devInst, (uint) cfgmgr.DN_FLAG.NORMAL);
			}
			return ret;
		}

		/// <summary>
		/// Forces the next read of DeviceStatus, DeviceStatusError or DeviceStatusFlag to query the
		/// device again, for example after SetStatus.
		/// </summary>
		public void ResetDeviceStatus()
		{
			this.m_deviceStatus = e_DeviceStatus.notset;
			this.m_deviceStatusFlag = 0;
			this.m_deviceStatusError = 0;
		}

		/// <summary>
		/// Runs only while the cache is notset and sets only enabled or disabled, never failed. The
		/// error is stored even when nonzero, and the flags are kept only on success.
		/// </summary>
		void UpdateStatus()
		{
			if (this.m_deviceStatus == e_DeviceStatus.notset)
			{
				bool enabled;
				int flag;
				this.m_deviceStatusError = Status(out flag, out enabled);
				if (this.m_deviceStatusError == (int) cfgmgr.CR.CR_SUCCESS)
				{
					this.m_deviceStatusFlag = flag;
				}

				if (enabled)
				{
					this.m_deviceStatus = e_DeviceStatus.enabled;
				}
				else
				{
					this.m_deviceStatus = e_DeviceStatus.disabled;
				}
			}
		}

		/// <summary>
		/// The first read queries the device through Status; later reads return the cached value
		/// until ResetDeviceStatus is called.
		/// </summary>
		public e_DeviceStatus DeviceStatus
		{
			get {
				UpdateStatus();
				return this.m_deviceStatus;
			}
		}

		public int DeviceStatusError
		{
			get
			{
				UpdateStatus();
				return this.m_deviceStatusError;
			}
		}

		public int DeviceStatusFlag
		{
			get
			{
				UpdateStatus();
				return this.m_deviceStatusFlag;
			}
		}

		/// <summary>
		/// Returns a mix of codes: the CR code of the locate or status call, or the device problem
		/// number when there is one and the status call succeeded. A device that cannot be located
		/// reports disabled with flags 0. A located device counts as enabled only when its problem
		/// number is 0.
		/// </summary>
		public int Status(out int flags, out bool bEnabled)
		{
			uint devInst = 0;
			int devProbeProblemNumber = 0;
			bool enabled = false;
			int ret;
			int _flags = 0;

			flags = 0;
			ret = cfgmgr.CM_Locate_DevNode(ref devInst, PNPID, 0);
			if (ret == (int)cfgmgr.CR.CR_SUCCESS)
			{
				enabled = true;
				ret = cfgmgr.CM_Get_DevNode_Status(ref _flags, ref devProbeProblemNumber, devInst, 0);
				if (devProbeProblemNumber != 0)
				{
					flags = _flags;
					enabled = false;
					if (ret == (int)cfgmgr.CR.CR_SUCCESS)
						ret = devProbeProblemNumber;
				}
				else
				{
					flags = _flags;
				}
			}

			bEnabled = enabled;
			return ret;
		}

		/// <summary>
		/// An empty PNPID returns CR_DEVICE_NOT_THERE before any SetupAPI call is made. Otherwise
		/// FindData must match the device within its ClassGuid set, so a wrong ClassGuid gives
		/// CR_NO_SUCH_VALUE.
		/// </summary>
		public int SetStatus(bool bEnable)
		{
			IntPtr devSet;
			setupapi.SP_DEVINFO_DATA data;

			if (String.IsNullOrEmpty(PNPID))
				return (int) cfgmgr.CR.CR_DEVICE_NOT_THERE;

			int ret = FindData(out devSet, out data);
			if (ret == (int)cfgmgr.CR.CR_SUCCESS)
			{
				IntPtr propCh = IntPtr.Zero;
				bool bRet = false;
				try
				{
					// Builds a DIF_PROPERTYCHANGE request for the configuration-specific scope
					// with HwProfile 0, then copies it into unmanaged memory, since the class
					// install parameters are passed as a pointer and a size.
					setupapi.SP_PROPCHANGE_PARAMS propParam = new setupapi.SP_PROPCHANGE_PARAMS();
					propParam.ClassInstallHeader.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(setupapi.SP_CLASSINSTALL_HEADER));
					propParam.ClassInstallHeader.InstallFunction = (uint)setupapi.InstallFunction.DIF_PROPERTYCHANGE;
					propParam.Scope = (uint)setupapi.StateChange.DICS_FLAG.DICS_FLAG_CONFIGSPECIFIC;
					propParam.StateChange = bEnable ? (uint)setupapi.StateChange.DICS.DICS_ENABLE : (uint)setupapi.StateChange.DICS.DICS_DISABLE;
					propParam.HwProfile = 0;

					int propChSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(setupapi.SP_PROPCHANGE_PARAMS));
					propCh = System.Runtime.InteropServices.Marshal.AllocHGlobal(propChSize);
					System.Runtime.InteropServices.Marshal.StructureToPtr(propParam, propCh, true);

					setupapi.SetupDiSetClassInstallParams(devSet, ref data, propCh, propChSize);

					/*** 
					 * Note if Device has no driver, then we get an error 
					 * and this means we have to set the statechange which then means that
					 * windows will enable the device if there is a driver for the device
					 * otherwise the device will remain in a disabled state.
					 * 
					 * This is important, as we can not have problems enabling when there is no driver.
					 */
					bRet = setupapi.SetupDiChangeState(devSet, ref data);
					if (bRet == false)
					{
						// On failure the result is a Win32 error code rather than a CR code, so
						// callers receive either kind.
						ret = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
					}
					else
					{
						ret = (int)cfgmgr.CR.CR_SUCCESS;
					}

				}
				finally
				{
					if (propCh != IntPtr.Zero)
						System.Runtime.InteropServices.Marshal.FreeHGlobal(propCh);
					
					// Destroys the set that FindData left open on success; the property buffer is
					// freed first.
					setupapi.SetupDiDestroyDeviceInfoList(devSet);
				}
			}

			return ret;
		}

		#endregion
		#region Device Information

		/// <summary>
		/// Sets PNPID only on success and returns the CR code.
		/// </summary>
		private int GetPNPID(UInt32 devInst)
		{
			StringBuilder sb = new StringBuilder(2048);
			int ret;

			ret = cfgmgr.CM_Get_Device_ID(devInst, sb, sb.Capacity, 0);
			if (ret == (int)cfgmgr.CR.CR_SUCCESS)
			{
				PNPID = sb.ToString();
			}

			return ret;
		}

		/// <summary>
		/// Reads the parent devnode and then its ID. ParentPNPID is left unchanged if either step
		/// fails.
		/// </summary>
		int GetParentPNPID(UInt32 devInst)
		{
			UInt32 parent = 0;
			int ret;
			StringBuilder sb = new StringBuilder(2048);

			ret = cfgmgr.CM_Get_Parent(ref parent, devInst, 0);
			if (ret != (int)cfgmgr.CR.CR_SUCCESS)
				return ret;

			ret = cfgmgr.CM_Get_Device_ID(parent, sb, sb.Capacity, 0);
			if (ret == (int)cfgmgr.CR.CR_SUCCESS)
			{
				ParentPNPID = sb.ToString();
			}

			return ret;
		}

		#endregion
		#region XML
		/// <summary>
		/// Appends a Device element under parentNode. Reading DeviceStatus and DeviceStatusError
		/// here triggers the lazy status query, so writing a device that has not been queried calls
		/// into Configuration Manager.
		/// </summary>
		public XmlNode AddXml(XmlNode parentNode)
		{
			XmlNode deviceNode = XmlHelper.AddElement("Device", null, parentNode);
			XmlHelper.AddAttribute("FriendlyName", this.FriendlyName, deviceNode);
			XmlHelper.AddAttribute("Description", this.Description, deviceNode);
			XmlHelper.AddAttribute("ParentPnPId", this.ParentPNPID, deviceNode);
			XmlHelper.AddAttribute("PnPId", this.PNPID, deviceNode);
			XmlHelper.AddAttribute("Guid", this.ClassGuid.ToString("B"), deviceNode);
			XmlHelper.AddAttributeAsInt("Capability", this.Capabilities, deviceNode);
			XmlHelper.AddAttributeAsBool("InstFound", this.InstFound, deviceNode);

			XmlHelper.AddAttributeAsTag(DeviceStatusTags, "Status", (int) DeviceStatus, deviceNode);
			XmlHelper.AddAttributeAsInt("Error", DeviceStatusError, deviceNode);

			// This runs after those reads, so the flag is current. Each known DN flag bit that is
			// set becomes a true attribute, and the bits no tag covers are written as Unknown. For
			// example, with flag 11 and tags covering only 1 and 2, match is 3 and Unknown is ~3 &
			// 11 = 8.
			if (this.m_deviceStatusFlag != 0)
			{
				int match = 0;
				XmlNode flagsNode = XmlHelper.AddElement("StatusFlags", String.Empty, deviceNode);
				foreach (TagList de in cfgmgr.DN_FLAG_Tags)
				{
					if ((de.Tag & m_deviceStatusFlag) != 0)
					{
						XmlHelper.AddAttributeAsBool(de.Description, true, flagsNode);
						match |= de.Tag;
					}
				}
				if (match != this.m_deviceStatusFlag)
				{
					XmlHelper.AddAttributeAsInt("Unknown", ~match & this.m_deviceStatusFlag, flagsNode);
				}
			}


			return deviceNode;
		}

		/// <summary>
		/// Reads attributes from the reader's current Device element. The restored status goes
		/// straight into the cache, so DeviceStatus re-queries the device only when the stored
		/// value is not_set. The StatusFlags element is not read, so the flag keeps its current
		/// value. A missing or malformed Guid becomes Guid.Empty.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			this.FriendlyName =	XmlHelper.ReadAttributeAsString(reader, "FriendlyName", String.Empty);
			this.Description = XmlHelper.ReadAttributeAsString(reader, "Description", String.Empty);
			this.ParentPNPID = XmlHelper.ReadAttributeAsString(reader, "ParentPnPId", String.Empty);
			this.PNPID = XmlHelper.ReadAttributeAsString(reader, "PnPId", String.Empty);
			string sGuid = XmlHelper.ReadAttributeAsString(reader, "Guid", String.Empty);
			try { this.ClassGuid = new Guid(sGuid); }
			catch { this.ClassGuid = Guid.Empty; }
			this.Capabilities = XmlHelper.ReadAttributeAsInt(reader, "Capability", 0);
			this.InstFound = XmlHelper.ReadAttributeAsBool(reader, "InstFound", false);
			this.m_deviceStatus = (e_DeviceStatus) XmlHelper.ReadAttributeAsTag(reader, DeviceStatusTags, "Status", (int)e_DeviceStatus.notset);
			this.m_deviceStatusError = XmlHelper.ReadAttributeAsInt(reader, "Error", (int) cfgmgr.CR.CR_DEFAULT);
}
		#endregion
		#region Device List
		/// <summary>
		/// Wraps the devices in one DeviceList element, in list order.
		/// </summary>
		public static void AddXml(List<Device> list, XmlNode parent)
		{
			XmlNode listNode = XmlHelper.AddElement("DeviceList", null, parent);
			foreach (Device d in list)
			{
				d.AddXml(listNode);
			}
		}

		/// <summary>
		/// Appends every Device child of the first DeviceList element found in xml to the caller's
		/// list without clearing it; if there is no such element the list is unchanged.
		/// </summary>
		public static void ReadXml(string xml, List<Device> list)
		{
			bool found;

			using (XmlReader listReader = XmlHelper.FindElement(xml, "DeviceList", out found))
			{
				if (found)
				{
					using (XmlReader reader = listReader.ReadSubtree())
					{
						// ReadToDescendant positions the reader on the first Device, and
						// ReadToNextSibling then steps through the following ones at the same
						// depth.
						if (reader.ReadToDescendant("Device"))
						{
							do
							{
								Device d = new Device();
								d.ReadXml(reader);
								list.Add(d);
							} while (reader.ReadToNextSibling("Device"));
						}
					}
				}
			}
		}

		#endregion
		#region Enumerating all devices

		/// <summary>
		/// Splits a buffer of NUL-terminated strings that ends with an empty string, trimming each
		/// one. The step is (length + 1) × 2 bytes, which assumes 2-byte characters: "ACPI\X" (6
		/// characters) moves the pointer 14 bytes to the next string.
		/// </summary>
		private static List<string> ConvertToStringArray(IntPtr ptr, int maxSize)
		{
			List<string> list = new List<string>();
			IntPtr n = ptr;
			
			while (System.Runtime.InteropServices.Marshal.ReadByte(n) != 0)
			{
				string str = System.Runtime.InteropServices.Marshal.PtrToStringAuto(n);
				list.Add(str.Trim());
				int offset = (str.Length + 1) * 2;
				n = Conversion.IntPtrPlusOffset(n, offset);
			}

			return list;
		}
		/// <summary>
		/// Adds the devices of classGuid to deviceSet (a new set when -1 is passed) with no
		/// DIGCF_PRESENT filter, unlike DevInterfaceList.Enumerate. One Device is built per member
		/// until enumeration fails. The set handle is returned through deviceSet and the caller
		/// must destroy it. The result is CR_SUCCESS even for an empty class.
		/// </summary>
		public static int EnumerateDevices(Guid classGuid, ref IntPtr deviceSet, out List<Device> deviceList)
		{
			bool bResult = true;
			deviceList = new List<Device>();

			deviceSet = setupapi.SetupDiGetClassDevsEx(ref classGuid, null, IntPtr.Zero, 0, deviceSet, null, IntPtr.Zero);
			if (Conversion.IntPtrEqual(deviceSet, -1))
			{
				return (int) cfgmgr.CR.CR_DEVICE_NOT_THERE;
			}

			uint index = 0;
			setupapi.SP_DEVINFO_DATA data = new setupapi.SP_DEVINFO_DATA();

			while (bResult)
			{
				data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(setupapi.SP_DEVINFO_DATA));
				data.DevInst = 0;
				data.ClassGuid = Guid.Empty;
				data.Reserved = IntPtr.Zero;
				bResult = setupapi.SetupDiEnumDeviceInfo(deviceSet, index, ref data);
				if (bResult == false)
				{
					break;
				}

				Device d = new Device();
				// ClassGuid comes from the argument rather than from the member's own data.
				d.ClassGuid = classGuid;

				UInt32 outType = 0;
				// One builder is shared by all string properties of this device; each assignment
				// happens only when its read succeeds.
				StringBuilder sb = new StringBuilder(2048);
				setupapi.SPDRP_PROPERTY propEnum = setupapi.SPDRP_PROPERTY.SPDRP_HARDWAREID;
				int buffer = 0;

				if (setupapi.SetupDiGetDeviceInstanceId(deviceSet, ref data, sb, sb.Capacity, IntPtr.Zero))
				{
					d.PNPID = sb.ToString();
				}

				propEnum = setupapi.SPDRP_PROPERTY.SPDRP_DEVICEDESC;
				if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, sb,
					sb.Capacity, IntPtr.Zero))
				{
					d.Description = sb.ToString();
				}

				propEnum = setupapi.SPDRP_PROPERTY.SPDRP_FRIENDLYNAME;
				if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, sb,
						sb.Capacity, IntPtr.Zero))
				{
					d.FriendlyName = sb.ToString();
				}

				propEnum = setupapi.SPDRP_PROPERTY.SPDRP_CAPABILITIES;
				buffer = 0;
				if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, ref buffer,
					System.Runtime.InteropServices.Marshal.SizeOf(buffer), IntPtr.Zero))
				{
					d.Capabilities = (int) buffer;
				}

				propEnum = setupapi.SPDRP_PROPERTY.SPDRP_PHYSICAL_DEVICE_OBJECT_NAME;
				if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, sb,
						sb.Capacity, IntPtr.Zero))
				{
					d.PhyiscalDeviceName = sb.ToString();
				}

				propEnum = setupapi.SPDRP_PROPERTY.SPDRP_DRIVER;
				if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, sb,
						sb.Capacity, IntPtr.Zero))
				{
					d.Driver = sb.ToString();
					// Uses the driver value to locate a key under the class root through RegHelper
					// and reads NetCfgInstanceId from it, defaulting to empty.
					string tmpEnum = RegHelper.GetRegKeyPath(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class", d.Driver);
					string netCfg = RegHelper.GetRegistryString(tmpEnum, "NetCfgInstanceId", String.Empty);
					d.NetCfgInstanceId = netCfg;
				}

				IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(4096 + 2);
				int size = 0;

				try
				{
					outType = 0;
					propEnum = setupapi.SPDRP_PROPERTY.SPDRP_ADDRESS;
					// The address value itself is discarded; HasAddress records only whether the
					// property could be read.
					if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, ptr,
						4096, ref size))
					{
						d.HasAddress = true;
					}
					else
					{
						d.HasAddress = false;
					}
				}
				finally
				{
					System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
				}

				// One buffer serves all four multi-string properties. A list is built only when
				// its read succeeds, so any property that is absent stays null.
				ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(4096 + 2);
				try 
				{
					outType = 0;
					propEnum = setupapi.SPDRP_PROPERTY.SPDRP_HARDWAREID;
					if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, ptr, 4096,
						ref size))
					{
						var list = ConvertToStringArray(ptr, 4096);
						d.HardwareIds = list;
					}
					outType = 0;

					propEnum = setupapi.SPDRP_PROPERTY.SPDRP_COMPATIBLEIDS;
					if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, ptr, 4096,
						ref size))
					{
						var list = ConvertToStringArray(ptr, 4096);
						d.CompatibleIds = list;
					}

					outType = 0;
					propEnum = setupapi.SPDRP_PROPERTY.SPDRP_LOWERFILTERS;
					if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, ptr, 4096,
						ref size))
					{
						var list = ConvertToStringArray(ptr, 4096);
						d.LowerFilters = list;
					}

					outType = 0;
					propEnum = setupapi.SPDRP_PROPERTY.SPDRP_UPPERFILTERS;
					if (setupapi.SetupDiGetDeviceRegistryProperty(deviceSet, ref data, (uint)propEnum, ref outType, ptr, 4096,
						ref size))
					{
						var list = ConvertToStringArray(ptr, 4096);
						d.UpperFilters = list;
					}
				}
				finally
				{
					System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
				}

				// Fills ParentPNPID from the live devnode; it is left empty if there is no parent
				// or the lookup fails.
				d.GetParentPNPID(data.DevInst);
				deviceList.Add(d);

				index++;
			}

			return (int) cfgmgr.CR.CR_SUCCESS;
		}

		/// <summary>
		/// Starts from ~0, the invalid handle value, so a new set is created. The set is destroyed
		/// before returning, so callers of this overload never hold the handle.
		/// </summary>
		public static int EnumerateDevices(Guid classGuid, out List<Device> deviceList)
		{
			IntPtr intPtr = new IntPtr(~0);
			int ret = EnumerateDevices(classGuid, ref intPtr, out deviceList);

			if (Conversion.IntPtrCompare(intPtr, -1) != 0)
			{
				setupapi.SetupDiDestroyDeviceInfoList(intPtr);
				intPtr = new IntPtr(~0);
			}
			return ret;
		}

		#endregion
	}
}
