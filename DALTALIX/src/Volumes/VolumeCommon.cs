/*
 * Holds shared volume management pieces: policy attribute names and defaults, rules for merging
 * two access settings, a per-device record keyed by a DOS device name, and kernel32 interop for
 * volumes, mount points and drives. The merge helpers treat Inherit as having no setting, so the
 * first non-Inherit value wins. DosDeviceInfo starts from read-write access and the default
 * thresholds and can be copied property by property. Imports wraps calls that return text in
 * caller buffers, retrying with a larger buffer when the API reports the size it needs and turning
 * NUL-separated output into string lists.
 */
using IO = System.IO;
using System;
using System.Text;
using System.Collections.Generic;

namespace DALTALIX.Volumes
{
    public class CONST
    {
        public const string CLIENT_STATUS_AREA                              = "Volume Management";

        /// <summary>
        /// Names of the access levels (VolumeAccess values, which the driver access masks share)
        /// and of the driver's device types, for logs and the device XML.
        /// </summary>
        public static TagList[] AccessTags                                  = RuleCommon.VolumePolicyAccessTag;
        public static TagList[] DeviceTypeTags                              = DALTALIX.DriverIO.FileSystem.CONST.DeviceTypeTags;

        public const string XML_ATTR_AUTOPLAY                               = "AutoPlay";
        public const string XML_ATTR_FLOPPY                                 = "Floppy";
        public const string XML_ATTR_OPTICAL                                = "Optical";
        public const string XML_ATTR_REMOVABLE                              = "Removable";
        public const string XML_ATTR_PORTABLE                               = "Portable";
        public const string XML_ATTR_FIXED                                  = "Fixed";
        public const string XML_ATTR_UNKNOWN                                = "Unknown";
        public const string XML_ATTR_DEFAULT_LIST                           = "DefaultListAccess";
        public const string XML_ATTR_WRITETHRESHOLD                         = "WriteThreshold"; 
        public const string XML_ATTR_READTHRESHOLD                          = "ReadThreshold";
        public const string XML_ATTR_ENABLE_DEVICELIST                      = "EnableDeviceList";
        public const string XML_ATTR_PAIR_USB_CD_ACCESS                     = "PairUSBCDAccess";  


        /// <summary>
        /// Pairs each AutoPlayAccess value, cast to int, with its tag text. The enum member
        /// BlockAutoplay is written with the tag BlockAutoPlay. The array is a public static field,
        /// so its elements can be replaced at run time.
        /// </summary>
        public static TagList[] AutoPlayTags                                = {new TagList((int)AutoPlayAccess.Inherit,          "Inherit"),
                                                                               new TagList((int)AutoPlayAccess.AllowAutoPlay,    "AllowAutoPlay"),
                                                                               new TagList((int)AutoPlayAccess.BlockAutoplay,    "BlockAutoPlay"),
                                                                               new TagList((int)AutoPlayAccess.BlockAutoRun,     "BlockAutoRun")};


        /// <summary>
        /// Both thresholds default to 1, and DosDeviceInfo.Init copies these values into every
        /// record built by its four-argument constructor.
        /// </summary>
        public const ulong                                                  READTHRESHOLD_DEFAULT = 1;
        public const ulong                                                  WRITETHRESHOLD_DEFAULT = 1;


        /// <summary>
        /// Returns access1 unless it is Inherit, in which case access2 is returned as is, even when
        /// it is also Inherit. Example: (Inherit, BlockAutoRun) gives BlockAutoRun, while
        /// (AllowAutoPlay, BlockAutoRun) gives AllowAutoPlay, so argument order sets precedence.
        /// </summary>
        public static AutoPlayAccess AutoPlayWinner(AutoPlayAccess access1, AutoPlayAccess access2)
        {
            if (access1 == AutoPlayAccess.Inherit)
                return access2;
            else
                return access1;
        }

        /// <summary>
        /// Uses the same precedence as AutoPlayWinner: the first argument wins unless it is
        /// VolumeAccess.Inherit.
        /// </summary>
        public static VolumeAccess VolumeAccessWinner(VolumeAccess access1, VolumeAccess access2)
        {
            if (access1 == VolumeAccess.Inherit)
                return access2;
            else
                return access1;
        }
    }


    /// <summary>
    /// dos device logical match
    /// </summary>
    public class DosDeviceInfo : System.ICloneable
    {
        public string                                                   Name { get; set; }
        /// <summary>
        /// Inside this class the simple name System resolves to this property rather than the
        /// namespace. Namespace references in its members must therefore be written with global::
        /// or through using directives outside the class.
        /// </summary>
        public bool                                                     System { get; set; }
        public bool                                                     TreatAsFixed { get; set; }
        public bool                                                     CDBurnArea { get; set; }
        public VolumeAccessMatch                                        Match { get; set; }
        public uint                                                     ReportFlags { get; set; }
        public ulong                                                    ReadThreshold { get; set; }
        public ulong                                                    WriteThreshold { get; set; }

        /// <summary>
        /// Sets every property to its default: no name, read-write access, no report flags, and the
        /// CONST thresholds.
        /// </summary>
        void Init()
        {
            CDBurnArea = false;
            System = false;
            TreatAsFixed = false;
            Name= null;
            Match= new VolumeAccessMatch(VolumeAccess.ReadWrite);
            ReportFlags = 0;
            ReadThreshold = CONST.READTHRESHOLD_DEFAULT;
            WriteThreshold = CONST.WRITETHRESHOLD_DEFAULT;
        }

        /// <summary>
        /// Init runs first and then the four given values are applied, so Match, ReportFlags and
        /// both thresholds always start at their defaults.
        /// </summary>
        public DosDeviceInfo(bool bSystem, bool bTreatAsFixed, bool bCDBurnArea, string dosDeviceName)
        {
            Init();

            System = bSystem;
            TreatAsFixed = bTreatAsFixed;
            Name = dosDeviceName;
            CDBurnArea = bCDBurnArea;
        }

        /// <summary>
        /// Copies each property directly without calling Init, and Match is assigned from
        /// source.Match rather than constructed anew. A null source throws NullReferenceException
        /// on the first property read.
        /// </summary>
        public DosDeviceInfo(DosDeviceInfo source)
        {
            CDBurnArea = source.CDBurnArea;
            System = source.System;
            TreatAsFixed = source.TreatAsFixed;
            Name = source.Name;
            Match = source.Match;
            ReportFlags = source.ReportFlags;
            ReadThreshold = source.ReadThreshold;
            WriteThreshold = source.WriteThreshold;
        }

        #region ICloneable Members

        /// <summary>
        /// Delegates to the copy constructor, so a clone carries the same name, flags, thresholds
        /// and Match assignment as the original.
        /// </summary>
        public object Clone()
        {
            return new DosDeviceInfo(this);
        }

        #endregion
    }

    /***************************************************************/
	/* Control Codes and Constants
    /***************************************************************/
	internal static class Imports
	{
		
		public const UInt32                                             FILE_DEVICE_MASS_STORAGE        = 0x0000002d;
        // CTL_CODE
		public const UInt32                                             IOCTL_STORAGE_BASE              = FILE_DEVICE_MASS_STORAGE;
        /// <summary>
        /// These control codes are static fields computed by CTL_CODE once, when Imports is first
        /// initialized. Each is built from a device type, a function number, a transfer method and
        /// an access value.
        /// </summary>
        public static UInt32                                            IOCTL_STORAGE_GET_DEVICE_NUMBER = DALTALIX.Native.Win32.kernel.CTL_CODE(IOCTL_STORAGE_BASE, 0x0420, DALTALIX.Native.Win32.kernel.METHOD_BUFFERED, DALTALIX.Native.Win32.kernel.FILE_ANY_ACCESS);
		
		public const UInt32                                             IOCTL_VOLUME_BASE               = (UInt32) 'V';
        public static UInt32                                            IOCTL_VOLUME_ONLINE             = DALTALIX.Native.Win32.kernel.CTL_CODE(IOCTL_VOLUME_BASE, 2, DALTALIX.Native.Win32.kernel.METHOD_BUFFERED, 3);
		
		public const UInt32                                             FILE_DEVICE_FILE_SYSTEM         = 0x00000009;

        /// <summary>
        /// The three file system control codes share every argument except the function numbers 6,
        /// 7 and 8.
        /// </summary>
        public static UInt32                                            FSCTL_LOCK_VOLUME               = DALTALIX.Native.Win32.kernel.CTL_CODE(FILE_DEVICE_FILE_SYSTEM,  6, DALTALIX.Native.Win32.kernel.METHOD_BUFFERED, DALTALIX.Native.Win32.kernel.FILE_ANY_ACCESS);
        public static UInt32                                            FSCTL_UNLOCK_VOLUME             = DALTALIX.Native.Win32.kernel.CTL_CODE(FILE_DEVICE_FILE_SYSTEM,  7, DALTALIX.Native.Win32.kernel.METHOD_BUFFERED, DALTALIX.Native.Win32.kernel.FILE_ANY_ACCESS);
        public static UInt32                                            FSCTL_DISMOUNT_VOLUME           = DALTALIX.Native.Win32.kernel.CTL_CODE(FILE_DEVICE_FILE_SYSTEM,  8, DALTALIX.Native.Win32.kernel.METHOD_BUFFERED, DALTALIX.Native.Win32.kernel.FILE_ANY_ACCESS);
	

        /// <summary>
        /// FindFirstVolume returns a search handle that FindNextVolume continues, and
        /// FindVolumeClose must release it. The Auto charset selects the Unicode entry points on
        /// current Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindFirstVolume(System.Text.StringBuilder sVolumeNameBuilder, int bufferLength);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool FindVolumeClose(IntPtr hVol);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool FindNextVolume(IntPtr hFindVolume, System.Text.StringBuilder sVolumeNameBuilder, int bufferLength);

        /// <summary>
        /// Mount point enumeration follows the same pattern: a handle from
        /// FindFirstVolumeMountPoint, then FindNextVolumeMountPoint, and finally
        /// FindVolumeMountPointClose to release it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindFirstVolumeMountPoint(string VolumePath, System.Text.StringBuilder sVolumeNameBuilder, int bufferLength);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool FindVolumeMountPointClose(IntPtr hMtPt);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool FindNextVolumeMountPoint(IntPtr hMtPt, System.Text.StringBuilder sVolumeNameBuilder, int bufferLength);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool GetVolumeNameForVolumeMountPoint(string VolumeMountPoint, System.Text.StringBuilder VolumeName, int bufferLength);
        
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool GetVolumePathName(string FileName, System.Text.StringBuilder VolumePathName, int bufferLength);
        
        /// <summary>
        /// This raw form writes NUL-separated paths into lpBuffer and reports the needed length in
        /// returnLength; the overload below wraps it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool GetVolumePathNamesForVolumeName(string VolumeName, [System.Runtime.InteropServices.Out] char[] lpBuffer, int bufferLength, out int returnLength);
        /// <summary>
        /// Starts with 1024 characters and repeats the call while Windows reports ERROR_MORE_DATA.
        /// In that case the out argument has already replaced minLength with the required length
        /// for the next allocation. Any other failure ends the loop and returns false with paths
        /// left empty.
        /// </summary>
        public static bool GetVolumePathNamesForVolumeName(string VolumeName, out List<String> paths)
        {
            int  minLength = 1024;
            paths = new List<string>();
            bool bRetVal;
            
            do
            {
                // The two spare characters beyond the length given to the API stay zero, so the
                // buffer always ends in NULs.
                char[] charArr = new char[minLength+2];
            
                bRetVal = GetVolumePathNamesForVolumeName(VolumeName, charArr, minLength, out minLength);
                if (bRetVal)
                {
                    // The result is a series of NUL-terminated paths ended by an extra NUL.
                    // RemoveEmptyEntries drops the terminators and the unused buffer, so only real
                    // paths remain. Example: a volume mounted at C:\ and at C:\mnt\data\ yields
                    // exactly those two strings.
                    paths.AddRange(new String(charArr).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
                }
                else
                {
                    int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    // either all valid data or unknown error
                    if (lastError != (int)DALTALIX.Native.Win32.kernel.SystemErrorCodes.ERROR_MORE_DATA)
                        break;
                }
            } while (!bRetVal);
                
            return bRetVal;
        }
	
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern int QueryDosDevice(string DeviceName, StringBuilder TargetPath, int ucchMax);
        /// <summary>
        /// Returns 0 on success with the target text in DosDeviceName. On failure it returns the
        /// Win32 error code and leaves DosDeviceName null. The buffer holds 1024 characters.
        /// </summary>
        public static int QueryDosDevice(string deviceName, out string DosDeviceName)
		{
			int lastError = 0;
			StringBuilder DDN = new StringBuilder(1024);
            DosDeviceName   = null;
			
			if (QueryDosDevice(deviceName, DDN, DDN.Capacity) != 0)
            {
                DosDeviceName = DDN.ToString();
            }
            else
            {
                lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            }
			return lastError;
		}

        /// <summary>
        /// The EntryPoint names the wide-character export explicitly. The result is a drive type
        /// code for a root path such as C:\.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
        public static extern uint GetDriveType(string rootPathName);

        /// <summary>
        /// Returns a bit mask of present drives, with bit 0 for A, bit 1 for B and so on; zero
        /// means the call failed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern UInt32 GetLogicalDrives();

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, SetLastError=true)] 
        private static extern int GetLogicalDriveStrings(int bufferLength, [System.Runtime.InteropServices.Out] char[] lpBuffer);
        /// <summary>
        /// Returns false only when the API returns 0. A larger return is the required size, so the
        /// buffer is reallocated at that size, and the loop repeats because retVal now equals
        /// minLength. Otherwise the text is split on NUL with empty entries removed. Example:
        /// drives C and D give exactly "C:\" and "D:\".
        /// </summary>
        public static bool GetLogicalDriveStrings(out List<string> list)
		{
			int minLength = 1024;
			
			list = new List<string>();
			int retVal;
			
			do
			{
                char[] charArr = new char[minLength];
				
				retVal = GetLogicalDriveStrings(minLength, charArr);
				if (retVal == 0)
					return false;
				else if (retVal > minLength)
					minLength = retVal;
				else
					list.AddRange(new String(charArr).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries) );
					
			} while (retVal == minLength);
			return true;
		}

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)] 
        private static extern bool GetVolumeInformation(   
            string RootPathName,System.Text.StringBuilder VolumeNameBuffer,int VolumeNameSize,   
            out uint VolumeSerialNumber,out uint MaximumComponentLength,   
            out uint FileSystemFlags,StringBuilder FileSystemNameBuffer,   
            int nFileSystemNameSize);
        /// <summary>
        /// Both text outputs are filled only on success and stay null on failure. The numeric
        /// outputs are not reset by this wrapper. Both buffers hold MAX_PATH characters.
        /// </summary>
        public static bool GetVolumeInformation(
            string RootPathName, out string VolumeName, out uint VolumeSerialNumber, out uint MaximumComponentLength, out uint FileSystemFlags, out string FileSystemName)
        {
            StringBuilder SB = new StringBuilder(DALTALIX.Native.Win32.kernel.MAX_PATH);
            StringBuilder FSNB = new StringBuilder(DALTALIX.Native.Win32.kernel.MAX_PATH);

            VolumeName = null;
            FileSystemName = null;
            bool bRetVal = GetVolumeInformation(RootPathName, SB, SB.Capacity, out VolumeSerialNumber, out MaximumComponentLength, out FileSystemFlags, FSNB, FSNB.Capacity);
            if (bRetVal)
            {
                VolumeName = SB.ToString();
                FileSystemName = FSNB.ToString();
            }

            return bRetVal;
        }    

        /// <summary>
        /// DeleteVolumeMountPoint and SetVolumeMountPoint return false on failure, and because
        /// SetLastError is true the error code is available from Marshal.GetLastWin32Error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool DeleteVolumeMountPoint(string volumeMountPoint);

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool SetVolumeMountPoint(string volumeMountPoint, string volumeName);

    }
}
