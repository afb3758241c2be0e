/*
 * Wraps the filter manager library (fltlib.dll): the list of volumes that minifilters can attach
 * to, the DOS name of such a volume, and detaching a filter from one. LoadFilterVolumeList walks
 * FilterVolumeFindFirst/FindNext until the library reports no more items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace DALTALIX.Native.Win32
{
  public static class fltUser
  {
    /// <summary>
    /// HRESULT_FROM_WIN32(ERROR_NO_MORE_ITEMS), which ends a volume walk.
    /// </summary>
    public const int ERROR_NO_MORE_ITEMS_HR = unchecked((int)0x80070103);

    public enum FILTER_VOLUME_INFORMATION_CLASS
    {
      FilterVolumeBasicInformation = 0,
      FilterVolumeStandardInformation,
    }

    /// <summary>
    /// One volume of the list, by the name the filter manager gives it.
    /// </summary>
    public class FilterVolume
    {
      public string filterName;

      public FilterVolume(string name)
      {
        filterName = name;
      }
    }

    [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
    public static extern int FilterVolumeFindFirst(FILTER_VOLUME_INFORMATION_CLASS informationClass, IntPtr buffer, int bufferSize,
      out int bytesReturned, out IntPtr volumeIterator);

    [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
    public static extern int FilterVolumeFindNext(IntPtr volumeIterator, FILTER_VOLUME_INFORMATION_CLASS informationClass,
      IntPtr buffer, int bufferSize, out int bytesReturned);

    [DllImport("fltlib.dll")]
    public static extern int FilterVolumeFindClose(IntPtr volumeIterator);

    [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
    public static extern int FilterGetDosName(string volumeName, StringBuilder dosName, int dosNameBufferSize);

    [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
    public static extern int FilterDetach(string filterName, string volumeName, string instanceName);

    /// <summary>
    /// Returns S_OK with the volumes found, or the failing HRESULT with the volumes read so far.
    /// Each basic information record is a USHORT name length in bytes followed by the name.
    /// </summary>
    public static int LoadFilterVolumeList(out List<FilterVolume> list)
    {
      list = new List<FilterVolume>();
      const int size = 1024;
      IntPtr buffer = Marshal.AllocHGlobal(size);
      IntPtr iterator = IntPtr.Zero;
      try
      {
        int bytes;
        int hr = FilterVolumeFindFirst(FILTER_VOLUME_INFORMATION_CLASS.FilterVolumeBasicInformation, buffer, size, out bytes, out iterator);
        while (hr == HR.S_OK)
        {
          int nameLength = Marshal.ReadInt16(buffer);
          list.Add(new FilterVolume(Marshal.PtrToStringUni(buffer + 2, nameLength / 2)));
          hr = FilterVolumeFindNext(iterator, FILTER_VOLUME_INFORMATION_CLASS.FilterVolumeBasicInformation, buffer, size, out bytes);
        }
        return hr == ERROR_NO_MORE_ITEMS_HR ? HR.S_OK : hr;
      }
      finally
      {
        if (iterator != IntPtr.Zero)
        {
          FilterVolumeFindClose(iterator);
        }
        Marshal.FreeHGlobal(buffer);
      }
    }
  }
}
