/*
 * Checks the host for a disk filter driver file whose older versions count as incompatible, using
 * a four-part version comparison. hpdskfltCheck reads the file's version, chooses a minimum by OS
 * edition and reports a message string. An empty string means nothing was found that blocks
 * installation.
 */
using System;
using System.Diagnostics;
using System.IO;
using DALTALIX.Native.Win32;
using DALTALIX.Base;
using DALTALIX.Log;
using DALTALIX.Primitives;

namespace DALTALIX
{
    /// <summary>
    /// Static checks on the host system for pre-requesites for the driver and services.
    /// </summary>
    public static class InstallPreChecks
    {
        /// <summary>
        /// Compares a FileVersionInfo structure with a 4 part version number
        /// in the order of major, minor, build and private.
        /// </summary>
        /// <param name="vi">FileVersionInfo structure.</param>
        /// <param name="major">The major version number.</param>
        /// <param name="minor">The minor version number.</param>
        /// <param name="buildNum">The build portion of the version.</param>
        /// <param name="privatePart">The private portion of the version.</param>
        /// <returns>-1 if the FileVersionInfo instance comes before the comparison, 0 if the same and 1 if after.</returns>
        public static int CompareVersion(FileVersionInfo vi, int major, int minor, int buildNum, int privatePart)
        {
            if (vi.FileMajorPart > major)
            {
                return 1;
            }

            if (vi.FileMajorPart < major)
            {
                return -1;
            }

            if (vi.FileMinorPart > minor)
            {
                return 1;
            }

            if (vi.FileMinorPart < minor)
            {
                return -1;
            }

            if (vi.FileBuildPart > buildNum)
            {
                return 1;
            }

            if (vi.FileBuildPart < buildNum)
            {
                return -1;
            }

            if (vi.FilePrivatePart > privatePart)
            {
                return 1;
            }

            if (vi.FilePrivatePart < privatePart)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Hpdskflt.sys filter driver is not compatible with Endpoint Security devices
        /// </summary>
        /// <returns></returns>

        public static string hpdskfltCheck()
        {
            // Returns an empty string when the file is absent or at least the required version;
            // otherwise returns a message describing the failure.
            string fileName = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers\hpdskflt.sys");
            if (File.Exists(fileName))
            {
                try
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(fileName);
                    int res;
                    if (OS.Edition <= OSEdition.Server2008)
                    {
                        res = InstallPreChecks.CompareVersion(fvi, 1, 20, 50, 1);
                    }
                    else
                    {
                        res = InstallPreChecks.CompareVersion(fvi, 4, 2, 2, 1);
                    }
                    if (res < 0)
                    {
                        return string.Format("hpdskflt.sys failed version check: {0}", fvi.ProductVersion);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure reading the version is logged and reported as a message instead
                    // of being thrown.
                    Service.Log.SystemWrite(LogSeverity.Error, LogCat.Status | LogCat.Device, ex, "Failed hpdskflt.sys version check.");
                    return string.Format("hpdiskflt.sys present, could not read version");
                }
            }
            return string.Empty;
        }
    }
}
