/*
 * The device names the file system filter sees the local volumes under. LoadFilterVolumeMap lists,
 * for each drive, its DOS name (Tag, "C:") and the device it stands for (Value,
 * "\Device\HarddiskVolume2"); VolumeToDeviceList gives all the device names of one volume.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using DALTALIX.Volumes;

namespace DALTALIX
{
	public static partial class Helper
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

		/// <summary>
		/// One entry per drive and device it maps to; empty where the system has no DOS devices.
		/// </summary>
		public static List<TaggedString> LoadFilterVolumeMap()
		{
			List<TaggedString> map = new List<TaggedString>();
			try
			{
				foreach (string drive in Environment.GetLogicalDrives())
				{
					string dosName = drive.TrimEnd('\\', '/');
					if (dosName.Length == 0)
						continue;
					StringBuilder target = new StringBuilder(1024);
					uint len = QueryDosDevice(dosName, target, target.Capacity);
					if (len == 0)
						continue;
					// The result is a list of names, each ended by a NUL.
					foreach (string device in target.ToString(0, (int)Math.Min(len, (uint)target.Length)).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
					{
						map.Add(new TaggedString(dosName, device));
					}
				}
			}
			catch (DllNotFoundException e)
			{
				e.DoNothing();
			}
			catch (EntryPointNotFoundException e)
			{
				e.DoNothing();
			}
			return map;
		}

		/// <summary>
		/// The volume's own device name, then every device the map gives for its DOS name, each
		/// once.
		/// </summary>
		public static List<string> VolumeToDeviceList(List<TaggedString> map, Volume volume)
		{
			List<string> list = new List<string>();
			if (volume == null)
				return list;
			if (!string.IsNullOrEmpty(volume.DeviceName))
				list.Add(volume.DeviceName);
			string dosName = (volume.DosDeviceName ?? volume.Name ?? string.Empty).TrimEnd('\\', '/');
			if (map != null && dosName.Length > 0)
			{
				foreach (TaggedString entry in map)
				{
					if (string.Compare(entry.Tag, dosName, true) == 0 && !list.Exists(d => string.Compare(d, entry.Value, true) == 0))
						list.Add(entry.Value);
				}
			}
			return list;
		}
	}
}
