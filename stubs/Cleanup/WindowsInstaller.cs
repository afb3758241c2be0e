/*
 * STAND-IN for Windows Installer's removal of an installed product (msiexec /x), which does not
 * exist off Windows. It removes nothing: it appends "uninstall <product>" to the record file that
 * StandInRecord names and answers 0, as a removal that went well. Compiled into
 * ZENworksCleanupTool.exe only.
 */
using System;
using System.IO;

namespace ZENworksCleanupTool.Stubs
{
    /// <summary>
    /// Product removal, recorded instead of done.
    /// </summary>
    internal static class WindowsInstaller
    {
        /// <summary>
        /// "Removes" the product of that name quietly; 0 (ERROR_SUCCESS).
        /// </summary>
        public static int UninstallProduct(string productName)
        {
            StandInRecord.Write("uninstall " + productName);
            return 0;
        }
    }

    /// <summary>
    /// The file the stand-ins record their calls in, one line each: the file named by the
    /// CLEANUP_STANDIN_RECORD environment variable, else standin-record.txt beside the executable.
    /// </summary>
    internal static class StandInRecord
    {
        public static void Write(string line)
        {
            string path = Environment.GetEnvironmentVariable("CLEANUP_STANDIN_RECORD");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(StandInRecord).Assembly.Location), "standin-record.txt");
            }
            File.AppendAllText(path, line + Environment.NewLine);
        }
    }
}
