/*
 * Second half of ProcessInfo: reads the version resource of a process's executable through the
 * open file handle that ProcessWatch hands out. The handle's path is fetched from Windows, the
 * version resource of that file is read, every string the versionSetters table names is stored,
 * and the numeric parts and the flag bits (debug 0x1, pre-release 0x2, patched 0x4, private
 * build 0x8, special build 0x20) are kept.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using DALTALIX.Native.Win32;

namespace DALTALIX
{
    public partial class ProcessInfo
    {
        /// <summary>
        /// Prefix Windows puts before the path GetFinalPathNameByHandle returns.
        /// </summary>
        const string FINAL_PATH_PREFIX = @"\\?\";

        /// <summary>
        /// Throws Win32Exception when the handle's path cannot be read; processID only names the
        /// process in that message.
        /// </summary>
        void GetVersionFromHandle(IntPtr fileHandle, uint processID)
        {
            StringBuilder path = new StringBuilder(kernel.MAX_PATH);
            uint length = kernel.GetFinalPathNameByHandle(fileHandle, path, (uint)path.Capacity, 0);
            if (length >= path.Capacity)
            {
                path = new StringBuilder((int)length + 1);
                length = kernel.GetFinalPathNameByHandle(fileHandle, path, (uint)path.Capacity, 0);
            }
            if (length == 0)
            {
                int err = Marshal.GetLastWin32Error();
                throw new Win32Exception(err, string.Format("GetVersionFromHandle: path of process {0}", processID));
            }

            string fileName = path.ToString();
            if (fileName.StartsWith(FINAL_PATH_PREFIX))
            {
                fileName = fileName.Substring(FINAL_PATH_PREFIX.Length);
            }

            FileVersionInfo info = FileVersionInfo.GetVersionInfo(fileName);
            foreach (var setter in versionSetters)
            {
                string value = typeof(FileVersionInfo).GetProperty(setter.Key).GetValue(info, null) as string;
                if (value != null)
                {
                    setter.Value(this, value);
                }
            }

            Language = info.Language;
            FileMajorPart = info.FileMajorPart;
            FileMinorPart = info.FileMinorPart;
            FileBuildPart = info.FileBuildPart;
            FilePrivatePart = info.FilePrivatePart;
            ProductMajorPart = info.ProductMajorPart;
            ProductMinorPart = info.ProductMinorPart;
            ProductBuildPart = info.ProductBuildPart;
            ProductPrivatePart = info.ProductPrivatePart;

            mFlags = (info.IsDebug ? 0x1 : 0) | (info.IsPreRelease ? 0x2 : 0) | (info.IsPatched ? 0x4 : 0) |
                (info.IsPrivateBuild ? 0x8 : 0) | (info.IsSpecialBuild ? 0x20 : 0);
        }
    }
}
