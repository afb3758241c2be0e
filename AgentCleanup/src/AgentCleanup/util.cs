/*
 * Holds the run-wide state that every cleanup class shares, as static fields: the log file path,
 * the option flags and a failure counter. The setters have to run before cleanup starts, the log
 * path above all, because every step logs through Log. Each get and should pair returns the same
 * field.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Management;

namespace AgentCleanup
{
    class Util
    {
        /// <summary>
        /// Null until setLogFile or setlogfile runs. File.AppendAllText throws on a null path, so
        /// Log cannot be used before then.
        /// </summary>
        private static String logfile = null;
        private static bool silent=false;
        private static bool vanish = false;
        private static bool removecasa = false;
        /// <summary>
        /// The only flag that starts true, so this option applies unless it is turned off.
        /// </summary>
        private static bool removezav = true;
        private static bool restoregina = false;
        private static bool skipUninstall = false;
        /// <summary>
        /// Incremented once per failing helper call and read back through gerErrorCount.
        /// </summary>
        private static int errorCount = 0;


        
        public static void setLogFile(string logpath)
        {
            logfile = logpath;
        }

        public static void Log(string message)
        {
            // Opens, appends to and closes the file on every call, so each line is on disk as soon
            // as it is written. Lines end in a bare \n.
            File.AppendAllText(logfile, message + "\n");
        }

        public static void Consoleout(string message)
        {
            if (!silent)
            {
                Console.WriteLine(message);
            }
        }

        public static int getOSArchitecture()
        {
            string OSArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            string wow64Architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
            if (!string.IsNullOrEmpty(wow64Architecture))
            {
                OSArchitecture = wow64Architecture;
            }

            // Compares only the first three characters, ignoring case. For example, "AMD64" gives
            // 64, "x86" gives 32, and an unset or empty variable gives 32.
            if (!string.IsNullOrEmpty(OSArchitecture) && String.Compare(OSArchitecture, 0, "x86", 0, 3, true) != 0)
            {
                return 64;
            }
            return 32;
        }

        public static void updateErrorCount()
        {
            errorCount++;
        }

        /// <summary>
        /// Returns the number of failed helper calls so far.
        /// </summary>
        public static int gerErrorCount()
    {
        return errorCount;
    }

        /// <summary>
        /// Has the same effect as setLogFile.
        /// </summary>
        internal static void setlogfile(string p)
        {
            logfile = p;
        }

        internal static void setSilent(bool p)
        {
            silent = p;
        }

        internal static void setSkipUninstall(bool p)
        {
            skipUninstall = p;
        }

        internal static void setVanish(bool p)
        {
            vanish = p;
        }

        internal static bool getVanish()
        {
            return vanish;
        }


        internal static void setRemoveCasa(bool p)
        {
            removecasa = p;
        }

        internal static bool getRemoveCasa()
        {
            return removecasa;
        }

        /// <summary>
        /// Returns the same field as getRemoveCasa. RegistryHandler checks this flag before
        /// touching the add-on's entries.
        /// </summary>
        internal static bool shouldRemoveCasa()
        {
            return removecasa;
        }


        internal static void setRemoveZAV(bool p)
        {
            removezav = p;
        }

        internal static bool getRemoveZAV()
        {
            return removezav;
        }

        internal static bool shouldRemoveZAV()
        {
            return removezav;
        }

        internal static void setRestoreGina(bool p)
        {
            restoregina = p;
        }

        internal static bool getRestoreGina()
        {
            return restoregina;
        }

        internal static bool shouldRestoreGina()
        {
            return restoregina;
        }

        internal static bool shouldSkipUninstall()
        {
            return skipUninstall;
        }
    }
}
