/*
 * Collects the present device interfaces of one interface class GUID into a list and lets callers
 * iterate over it. Enumerate opens a SetupAPI set of present devices exposing that interface and
 * walks it by index until the enumeration call reports no more entries. For each interface it
 * reads the device path and owning device, and appends it unless it is a duplicate. Calling
 * Enumerate again adds to the same list.
 */
using System;
using System.Collections.Generic;

using DALTALIX.Native.Win32;
using DALTALIX.Primitives;

namespace DALTALIX.HDC.DevInterfaces
{
	public class DevInterfaceList : IEnumerable<DevInterface>
	{
		/// <summary>
		/// Enumerate appends to this list and both enumerators read it; nothing ever clears it.
		/// </summary>
		List<DevInterface> m_list = new List<DevInterface>();

		/// <summary>
		/// Linear scan that counts an entry as a duplicate only when interface GUID, device path
		/// and DevInst all match, so the same path under another GUID is kept.
		/// </summary>
		private bool FindData(ref DevInterface inf)
		{
			foreach (DevInterface _inf in m_list)
			{
				if (_inf.InterfaceGuid == inf.InterfaceGuid && _inf.DevicePath == inf.DevicePath && 
					_inf.DevInst == inf.DevInst)
					return true;
			}

			return false;
		}


		public void Enumerate(System.Guid devInterfaceGuid)
		{
			IntPtr handle;
			uint memberIndex;
			bool moreData;

			handle = setupapi.SetupDiGetClassDevs(ref devInterfaceGuid, 0, IntPtr.Zero, (uint)setupapi.eDiGetClassFlags.DIGCF_DEVICEINTERFACE | (uint)setupapi.eDiGetClassFlags.DIGCF_PRESENT);
			if (Conversion.IntPtrEqual(handle, -1) == false)
			{
				memberIndex = 0;
				moreData = true;

				while (moreData)
				{
					setupapi.SP_DEVICE_INTERFACE_DATA devInterfaceData = new setupapi.SP_DEVICE_INTERFACE_DATA();
					devInterfaceData.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(devInterfaceData);

					moreData = setupapi.SetupDiEnumDeviceInterfaces(handle, IntPtr.Zero, ref devInterfaceGuid, memberIndex, ref devInterfaceData);
					if (moreData)
					{
						bool ret;
						setupapi.SP_DEVINFO_DATA devData = new setupapi.SP_DEVINFO_DATA();
						devData.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(devData);

						setupapi.SP_DEVICE_INTERFACE_DETAIL_DATA devDet = new setupapi.SP_DEVICE_INTERFACE_DETAIL_DATA();
						// The detail struct's cbSize must match the native header size for the
						// process bitness; on 32-bit it is a 4-byte uint plus one 2-byte
						// character, giving 6.
						if (IntPtr.Size == 4)
							devDet.cbSize = (uint)(System.Runtime.InteropServices.Marshal.SizeOf(typeof(uint)) + System.Runtime.InteropServices.Marshal.SizeOf(typeof(ushort)));
						else
							devDet.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(setupapi.SP_DEVICE_INTERFACE_DETAIL_DATA_SIZE_OF));
						
						uint requiredSize = 0;
						uint detailSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(setupapi.SP_DEVICE_INTERFACE_DETAIL_DATA));
						// The buffer size passed is the managed struct's fixed size. If this call
						// fails the interface is skipped, but the index still advances.
						ret = setupapi.SetupDiGetDeviceInterfaceDetail(handle, ref devInterfaceData, ref devDet, detailSize, ref requiredSize, ref devData);
						if (ret)
						{
							DevInterface _newif = new DevInterface(devData.ClassGuid, devInterfaceGuid, devDet.DevicePath, devData.DevInst);
							if (FindData(ref _newif) == false)
							{
								m_list.Add(_newif);
							}
						}

					}
					memberIndex++;
				}

			}
			setupapi.SetupDiDestroyDeviceInfoList(handle);
		}

		#region IEnumerable<DevInterface> Members

		public IEnumerator<DevInterface> GetEnumerator()
		{
			foreach (DevInterface inf in m_list)
			{
				yield return inf;
			}
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
	}
}
