/*
 * Works out, once per process in the static constructor, which Windows edition is running and when
 * and how it last started. The edition comes from Environment.OSVersion, GetVersionEx's product
 * type and suite mask, and, from major version 6 upward, GetProductInfo. The display name is built
 * from a table plus the product type, then replaced by the registry ProductName when one is
 * present. Build and release strings come from the CurrentVersion registry key. Boot time is the
 * current time minus the uptime tick count, and the boot type comes from the newest matching
 * System event log record. Everything is exposed as read-only static properties.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using DALTALIX.Log;
using static DALTALIX.Native.Win32.kernel;
using static DALTALIX.Native.Win32.User32;

namespace DALTALIX.Primitives {
    public static class OS {
        /// <summary>
        /// Suite mask bit used only on 5.2 servers, to pick out the home server edition.
        /// </summary>
        private const int VER_SUITE_WH_SERVER = 0x8000;

        static OS() {
            OperatingSystem osInfo = Environment.OSVersion;
            Description = osInfo.ToString();
            OSVERSIONINFOEX osInfoEx = new OSVERSIONINFOEX {
                dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFOEX)),
            };
            // If GetVersionEx fails, the machine is treated as a workstation. A product type of 1
            // also means workstation; any other value means server.
            if (!GetVersionEx(ref osInfoEx)) {
                IsWorkstation = true;
            }
            else if (osInfoEx.wProductType == 1) {
                IsWorkstation = true;
            }
            else {
                IsWorkstation = false;
            }

            // Default for platforms other than Win32NT, which skip the switch below and keep this
            // value.
            if (IsWorkstation) {
                Edition = EditionID.Win10;
            }
            else {
                Edition = EditionID.WinServer10;
            }

            switch (osInfo.Platform) {
                case PlatformID.Win32NT:
                    switch (osInfo.Version.Major) {
                        case 3:
                            Edition = EditionID.WinNT35;
                            break;
                        case 4:
                            Edition = IsWorkstation ? EditionID.WinNT4 : EditionID.WinNT4Server;
                            break;
                        case 5:
                            switch (osInfo.Version.Minor) {
                                case 0:
                                    Edition = EditionID.Win2000;
                                    break;
                                case 1:
                                    Edition = EditionID.WinXP;
                                    break;
                                case 2:
                                    if (IsWorkstation) {
                                        Edition = EditionID.WinXP;
                                    }
                                    else if ((osInfoEx.wSuiteMask & VER_SUITE_WH_SERVER) == VER_SUITE_WH_SERVER) {
                                        Edition = EditionID.WinHomeServer;
                                    }
                                    else {
                                        // On 5.2 servers, the SM_SERVERR2 metric separates the R2
                                        // release; zero means the plain release.
                                        Edition = (GetSystemMetrics(SystemMetric.SM_SERVERR2) == 0) ? EditionID.WinServer2003 : EditionID.WinServer2003R2;
                                    }
                                    break;
                            }
                            break;
                        case 6:
                            // From major version 6 the product type is also fetched, passing the
                            // full four-part version from OSVersion.
                            GetProductInfo(osInfo.Version.Major, osInfo.Version.Minor, osInfo.Version.MajorRevision,
                                osInfo.Version.MinorRevision, out var dwReturnedProductType);
                            ProductType = (ProductTypeID)dwReturnedProductType;
                            switch (osInfo.Version.Minor) {
                                case 0:
                                    if (IsWorkstation) {
                                        Edition = EditionID.WinVista;
                                    }
                                    else {
                                        Edition = EditionID.WinServer2008;
                                    }

                                    break;
                                case 1:
                                    if (IsWorkstation) {
                                        Edition = EditionID.Win7;
                                    }
                                    else {
                                        Edition = EditionID.WinServer2008R2;
                                    }

                                    break;
                                case 2:
                                    if (IsWorkstation) {
                                        Edition = EditionID.Win8;
                                    }
                                    else {
                                        Edition = EditionID.WinServer2012;
                                    }

                                    break;
                                case 3:
                                    if (IsWorkstation) {
                                        Edition = EditionID.Win81;
                                    }
                                    else {
                                        Edition = EditionID.WinServer2012R2;
                                    }

                                    break;
                                case 4:
                                // Minor 4 and any later minor fall back to the newest edition in
                                // the enum.
                                default:
                                    if (IsWorkstation) {
                                        Edition = EditionID.Win10;
                                    }
                                    else {
                                        Edition = EditionID.WinServer10;
                                    }

                                    break;
                            }

                            break;
                        case 7:
                        case 8:
                        case 9:
                        case 10:
                        // Any major version above 6 is treated as the newest edition in the enum,
                        // workstation or server.
                        default:
                            GetProductInfo(osInfo.Version.Major, osInfo.Version.Minor, osInfo.Version.MajorRevision,
                                osInfo.Version.MinorRevision, out var dwRti);
                            ProductType = (ProductTypeID)dwRti;
                            if (IsWorkstation) {
                                Edition = EditionID.Win10;
                            }
                            else {
                                Edition = EditionID.WinServer10;
                            }
                            break;
                   }

                    break;
            }

            // EditionNames is indexed by the enum value, so its entries must stay in the same
            // order as EditionID; Max has no entry.
            EditionName = EditionNames[(int)Edition];
            if (ProductType != ProductTypeID.NotDetermined) {
                // The product type's enum name is lower-cased, split on underscores, and each part
                // capitalised with a leading space, so a name such as ab_cd becomes " Ab Cd".
                string productType = string.Concat(
                    ProductType.ToString().ToLower().Split('_')
                        .Select(s => " " + s.Substring(0, 1).ToUpper() + s.Substring(1)));
                // On servers, when the product text already contains Server, the word is dropped
                // from the edition. "Windows Server 2008" becomes "Windows 2008" once the double
                // space collapses, and the product text is then appended.
                if (!IsWorkstation && EditionName.Contains("Server") && productType.Contains("Server")) {
                    EditionName = EditionName.Replace("Server", "").Replace("  ", " ").Trim();
                }

                EditionName += productType;
            }

            // Builds "CurrentBuildNumber.UBR". Trim('.') removes the dot when either value is
            // missing, so build 12345 with no UBR gives "12345", and neither value gives an empty
            // string.
            OSBuild = $"{RegHelper.GetRegistryString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", "")}.{RegHelper.GetRegistryString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "UBR", "")}".Trim('.');
            ReleaseId = RegHelper.GetRegistryString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "");
            // The registry ProductName, when present, replaces the name built above; the built
            // name is only the fallback default.
            EditionName = RegHelper.GetRegistryString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", EditionName);

            // Relies on the order of EditionID: every edition up to WinServer2003R2 uses the
            // 32-bit tick counter.
            if (Edition <= EditionID.WinServer2003R2) {
                // GetTickCount64 may not be available
                Trace.WriteLine(
                    new LogEventArgs {
                        Severity = LogSeverity.Debug,
                        Category = LogCat.Timers,
                        Message = "Tick Boot Time Timer",
                    }.ToString()
                );
                // Boot time is now minus the milliseconds since start, so 3,600,000 ticks gives a
                // time one hour ago.
                BootTime = DateTime.Now.AddMilliseconds(-(double)unchecked((uint)Environment.TickCount));
                Trace.WriteLine(
                    new LogEventArgs {
                        Severity = LogSeverity.Debug,
                        Category = LogCat.Timers,
                        Message = $"Tick Boot Time Timer End {BootTime}",
                    }.ToString()
                );
            }
            else {
                Trace.WriteLine(
                    new LogEventArgs {
                        Severity = LogSeverity.Debug,
                        Category = LogCat.Timers,
                        Message = "Tick64 Boot Time Timer",
                    }.ToString()
                );
                BootTime = DateTime.Now.AddMilliseconds(-GetTickCount64());
                Trace.WriteLine(
                    new LogEventArgs {
                        Severity = LogSeverity.Debug,
                        Category = LogCat.Timers,
                        Message = $"Tick64 Boot Time Timer End {BootTime}",
                    }.ToString()
                );
            }

            // Runs last because it reads the Edition set above.
            DetermineBootType();
        }

        #region Boot Type

        /// <summary>
        /// Unknown is -1, so Restart, Shutdown, Hibernate and Sleep take the values 0 to 3. Numeric
        /// event data is parsed onto these positions, so reordering the members changes parsed
        /// results.
        /// </summary>
        public enum BootTypeID {
            Unknown = -1,
            Restart,
            Shutdown,
            Hibernate,
            Sleep,
        }

        private static void DetermineBootType() {
            // Restart is the result for early editions, for logs with no matching record, and
            // whenever reading the log throws first.
            BootType = BootTypeID.Restart;
            // Editions ordered at or before WinHomeServer in EditionID return with Restart without
            // reading the event log.
            if (Edition <= EditionID.WinHomeServer) {
                Trace.WriteLine(
                    new LogEventArgs {
                        Severity = LogSeverity.Debug,
                        Category = LogCat.Timers,
                        Message = string.Format($"{nameof(DetermineBootType)}: BootType is {{0}}", (int)BootType),
                    }.ToString()
                );
                return;
            }

            try {
                // The event log reader lives in its own method, so that a runtime without the
                // event log types fails inside this try and keeps the Restart default.
                ReadBootTypeFromEventLog();
            }
            catch (Exception ex) {
                // Any failure opening or reading the log is only traced, and BootType keeps the
                // value it had.
                Trace.WriteLine(
                    new LogEventArgs {
                        Severity = LogSeverity.Debug,
                        Category = LogCat.Timers,
                        Message = string.Format($"{nameof(DetermineBootType)}: Exception {{0}}", ex),
                    }.ToString()
                );
            }

            Trace.WriteLine(
                new LogEventArgs {
                    Severity = LogSeverity.Debug,
                    Category = LogCat.Timers,
                    Message = string.Format($"{nameof(DetermineBootType)}: BootType is {{0}}", (int)BootType),
                }.ToString()
            );
        }

        /// <summary>
        /// Reads the newest power event from the System event log into BootType.
        /// </summary>
        private static void ReadBootTypeFromEventLog() {
                Trace.WriteLine(
                    new LogEventArgs {
                        Severity = LogSeverity.Debug,
                        Category = LogCat.Timers,
                        Message = $"{nameof(DetermineBootType)}: query event log",
                    }.ToString()
                );
                // Selects records from the two providers with ID 1 or 27. ReverseDirection puts
                // the newest match first, so the loop reports the most recent power event.
                string query = "*[System[Provider[@Name='Microsoft-Windows-Kernel-Boot' or @Name='Microsoft-Windows-Power-Troubleshooter'] and (EventID=1 or EventID=27)]]";
                EventLogQuery eventsQuery = new EventLogQuery("System", PathType.LogName, query);
                eventsQuery.ReverseDirection = true;
                using (EventLogReader logReader = new EventLogReader(eventsQuery)) {
                    var record = logReader.ReadEvent();
                    while (record != null) {
                        // An ID 1 record from the power troubleshooter is taken as a wake from
                        // sleep and ends the search.
                        if (record.Id == 1 && record.ProviderName == "Microsoft-Windows-Power-Troubleshooter") {
                            Trace.WriteLine(
                                new LogEventArgs {
                                    Severity = LogSeverity.Debug,
                                    Category = LogCat.Timers,
                                    Message = string.Format($"{nameof(DetermineBootType)}: BootType set as Sleep from System EventLog")
                                }.ToString()
                            );
                            BootType = BootTypeID.Sleep;
                            break;
                        }
                        else if (record.Id == 27 && record.ProviderName == "Microsoft-Windows-Kernel-Boot") {
                            Trace.WriteLine(
                                new LogEventArgs {
                                    Severity = LogSeverity.Debug,
                                    Category = LogCat.Timers,
                                    Message = string.Format($"{nameof(DetermineBootType)}: BootType found in EventLog and is {{0}}", record.Properties[0].Value)
                                }.ToString()
                            );
                            // Enum.Parse accepts a member name or a number, so event data "2"
                            // parses to Hibernate. Either outcome stops the search, and a parse
                            // failure leaves BootType unchanged.
                            if (TryParse(record.Properties[0].Value.ToString(), out BootTypeID bootType)) {
                                BootType = bootType;
                                break;
                            }
                            else {
                                Trace.WriteLine(
                                    new LogEventArgs {
                                        Severity = LogSeverity.Debug,
                                        Category = LogCat.Timers,
                                        Message = string.Format($"{nameof(DetermineBootType)}: enable to parse BootType: {{0}}", record.Properties[0].Value)
                                    }.ToString()
                                );
                                break;
                            }
                        }

                        // Records that match the query but neither provider and ID pair are
                        // skipped.
                        record.Dispose();
                        record = logReader.ReadEvent();
                    }
                    record?.Dispose();
                }
        }

        /// <summary>
        /// Returns false, with bt left at its default, for any exception from Enum.Parse, such as
        /// an empty or unknown name.
        /// </summary>
        private static bool TryParse<T>(string value, out T bt) {
            bt = default;
            try {
                bt = (T)Enum.Parse(typeof(T), value);
            }
            catch (Exception e) {
                e.DoNothing();
                return false;
            }

            return true;
        }

        #endregion

        #region Edition

        public enum EditionID {
            None,
            WinNT35,
            WinNT4,
            WinNT4Server,
            Win2000,
            WinXP,
            WinServer2003,
            WinHomeServer,
            WinServer2003R2,
            WinVista,
            WinServer2008,
            Win7,
            WinServer2008R2,
            Win8,
            WinServer2012,
            Win81,
            WinServer2012R2,
            Win10,
            WinServer10,
            Max
        }

        /// <summary>
        /// Older names of EditionID members that callers compare OS.Edition with.
        /// </summary>
        public static class Editions {
            public const EditionID WIN7 = EditionID.Win7;
        }

        public static class OSEdition {
            public const EditionID WinVista = EditionID.WinVista;
        }

        private static string[] EditionNames = { "None", "Windows NT 3.51", "Windows NT 4.0", "Windows NT 4.0 Server", "Windows 2000", "Windows XP", "Windows Server 2003", "Windows Home Server", "Windows Server 2003 R2", "Windows Vista", "Windows Server 2008", "Windows 7", "Windows Server 2008 R2", "Windows 8", "Windows Server 2012", "Windows 8.1", "Windows Server 2012 R2", "Windows 10", "Windows 10 Server", };

        #endregion

        /// <summary>
        /// Holds Environment.OSVersion's own string, unchanged by the edition detection.
        /// </summary>
        public static string Description { get; private set; }
        public static bool IsWorkstation { get; private set; }
        public static DateTime BootTime { get; private set; }
        public static EditionID Edition { get; private set; }
        public static string EditionName { get; private set; }
        public static ProductTypeID ProductType { get; private set; }

        public static BootTypeID BootType { get; private set; }

        public static string OSBuild { get; private set; }
        public static string ReleaseId { get; private set; }

        /// <summary>
        /// Both properties reflect the width of the current process, not of the operating system.
        /// </summary>
        public static bool Is32Bit { get { return IntPtr.Size == 4; } }
        public static bool Is64Bit { get { return IntPtr.Size == 8; } }

        public static long GetUpTicks() {
            // Uses the same edition split as the boot time calculation, so GetUpTicks and BootTime
            // read the same counter.
            if (Edition <= EditionID.WinServer2003R2) {
                return unchecked((uint)Environment.TickCount);
            }
            return GetTickCount64();
        }

        // called to force static constructor
        public static void Initialize() { }
    }
}
