using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DALTALIX;
using DALTALIX.Auth;
using DALTALIX.Collections.Generic;
using DALTALIX.DriverIO.FileSystem;
using DALTALIX.Store;
using Security.Tests.Hosts;
using Security.Tests.Stores;
using Xunit;

namespace Security.Tests.Admin
{
    /// <summary>
    /// The commands of the admin command line, each run from the program's start (mono
    /// RemoteAdmin.exe) with the service down, so that they fall back to stand-alone. The
    /// program's registry points its AppData at the data folder of the management tests, so the
    /// settings written here through the service store are the ones the command reads.
    /// </summary>
    [Collection("Management")]
    public class AdminCommandTests
    {
        private const string Token = "Development";
        private const string UninstallTag = "759527E8B0D4412BA45B19A15181002C";
        private const string DeviceClass = "{6bdd1fc6-810f-11d0-bec7-08002be2092f}";

        /// <summary>
        /// A machine for the program whose data folder is the one of these tests; extra values
        /// of the Parameters key as name, data pairs.
        /// </summary>
        private static HostRun Admin(params string[] parameters)
        {
            StoreEnv.Start();
            var run = new HostRun();
            run.Key(HostRun.BaseKey + @"\Parameters", new[] { "AppData", Service.Directories.AppDataPath }.Concat(parameters).ToArray());
            return run;
        }

        /// <summary>
        /// The exit status of a command result (a process keeps the low 8 bits here).
        /// </summary>
        private static int Exit(int result)
        {
            return result & 0xFF;
        }

        private static void WriteSettings(string body)
        {
            using (var store = new ServiceStore("admin test: settings", false, false))
            {
                Assert.Equal(0, store.WriteEncryptedFile(GlobalSettings.SETTINGS_DOC, "<Settings><Version Value=\"5\" />" + body + "</Settings>"));
            }
        }

        private static string UninstallPassword(string password)
        {
            return "<PolicyUninstallPwdList><Password Tag=\"" + UninstallTag + "\">" + password + "</Password></PolicyUninstallPwdList>";
        }

        private static string DriverKey(string driver)
        {
            return @"SYSTEM\CurrentControlSet\Services\" + driver + @"\Parameters";
        }

        private static string CommandLog()
        {
            return string.Concat(Directory.GetFiles(Service.Directories.LogPath, "Cmd_*.txt").Select(File.ReadAllText));
        }

        [Fact]
        public void HelpOfOneCommand()
        {
            using (HostRun admin = Admin())
            {
                string output;
                Assert.Equal(0, admin.Admin(out output, "?", "comment"));
                Assert.Contains("  " + DALTALIX.Resource.Properties.Resources.HELP_COMMENT_CMD + Environment.NewLine, output);
                Assert.DoesNotContain("cleanupValidate", output);
            }
        }

        [Fact]
        public void HelpOfOneCommandAfterTheToken()
        {
            using (HostRun admin = Admin())
            {
                string output;
                Assert.Equal(0, admin.Admin(out output, "?", Token, "comment"));
                Assert.Contains("  " + DALTALIX.Resource.Properties.Resources.HELP_COMMENT_CMD + Environment.NewLine, output);
                Assert.DoesNotContain("cleanupValidate", output);
            }
        }

        [Fact]
        public void UninstallPasswordIsCheckedAgainstTheSettings()
        {
            using (HostRun admin = Admin())
            {
                WriteSettings(UninstallPassword("Uninstall1"));

                Assert.Equal(0, admin.Admin("hup", Token));
                Assert.Equal(0, admin.Admin("vup", Token, "Uninstall1"));
                Assert.Equal(Error.InvalidFunction, admin.Admin("vup", Token, "Uninstall2"));
                Assert.Equal(Exit(Error.SecurityFailure), admin.Admin("hup"));

                WriteSettings(string.Empty);
                Assert.Equal(0, admin.Admin("vup", Token, "Anything"));
            }
        }

        [Fact]
        public void AdminUninstallTokenIsUsedOnce()
        {
            string aisat = Guid.NewGuid().ToString();
            using (HostRun admin = Admin("AISAT", aisat))
            {
                WriteSettings(UninstallPassword("Uninstall1"));

                Assert.Equal(0, admin.Admin("aui", Token, aisat, "10"));
                Assert.Equal(0, admin.Admin("vup", Token));
                Assert.Equal(Exit(Error.SecurityFailure), admin.Admin("aui", Token, aisat, "10"));
            }
        }

        [Fact]
        public void SelfDefenseAndSecurityCenterSettingsAreKept()
        {
            using (HostRun admin = Admin())
            {
                admin.Key(DriverKey(FSFD.MINI_FILTER_DRIVER_NAME), "DeviceClass", DeviceClass);
                WriteSettings(string.Empty);

                Assert.Equal(0, admin.Admin("csd", Token, "1"));
                Assert.Equal(1, admin.Admin("csdEnabled", Token));
                Assert.Equal(0, admin.Admin("csd", Token, "0"));
                Assert.Equal(0, admin.Admin("csdEnabled", Token));

                Assert.Equal(Exit(-1), admin.Admin("wscRegistrationEnabled", Token));
                Assert.Equal(0, admin.Admin("wscRegistration", Token, "1"));
                Assert.Equal(1, admin.Admin("wscRegistrationEnabled", Token));
                Assert.Equal(0, admin.Admin("wscRegistration", Token, "0"));
                Assert.Equal(0, admin.Admin("wscRegistrationEnabled", Token));
                // The product firewall takes over from Windows Firewall, whose state is
                // remembered and put back by a later run.
                const string center = @"SOFTWARE\Microsoft\Security Center";
                admin.Key(center, "WindowsFirewallState", "5");
                Assert.Equal(0, admin.Admin("daltalixFirewallOn", Token));
                Assert.Equal("2", admin.Value(center, "ThirdPartyFirewall"));
                Assert.Equal("0", admin.Value(center, "WindowsFirewallState"));
                Assert.Equal(Exit(Error.SecurityFailure), admin.Admin("daltalixFirewallOff", "NotAToken"));
                Assert.Equal(0, admin.Admin("daltalixFirewallOff", Token));
                Assert.Equal("0", admin.Value(center, "ThirdPartyFirewall"));
                Assert.Equal("5", admin.Value(center, "WindowsFirewallState"));
            }
        }

        [Fact]
        public void EachFirewallTakeOverPutsBackTheStateItFound()
        {
            using (HostRun admin = Admin())
            {
                const string center = @"SOFTWARE\Microsoft\Security Center";
                foreach (string state in new[] { "5", "3" })
                {
                    admin.Key(center, "WindowsFirewallState", state);
                    Assert.Equal(0, admin.Admin("daltalixFirewallOn", Token));
                    Assert.Equal(0, admin.Admin("daltalixFirewallOff", Token));
                    Assert.Equal(state, admin.Value(center, "WindowsFirewallState"));
                }
            }
        }

        [Fact]
        public void FeatureQueriesReadTheConfiguredFeatures()
        {
            using (HostRun admin = Admin())
            {
                WriteSettings(string.Empty);
                GlobalSettings settings = Service.Settings;
                settings.DocInit = false;
                Assert.Equal(0, settings.Read());
                settings.AddConfigFeature(DALTALIXFeature.Firewall);
                settings.Write(null);

                Assert.Equal(1, admin.Admin("featureConfigured", "Firewall"));
                Assert.Equal(0, admin.Admin("featureBlocked", "Firewall"));
                Assert.Equal(0, admin.Admin("featureConfigured", "SES"));
                Assert.Equal(1, admin.Admin("featureBlocked", "SES"));
                // only the service knows what it has loaded
                Assert.Equal(Exit(1168), admin.Admin("featureLoaded", "Firewall"));
            }
        }

        [Fact]
        public void FeaturesWithAnOtherNameAreKnownByTheirOwn()
        {
            using (HostRun admin = Admin())
            {
                WriteSettings(string.Empty);
                GlobalSettings settings = Service.Settings;
                settings.DocInit = false;
                Assert.Equal(0, settings.Read());
                settings.AddConfigFeature(DALTALIXFeature.UserProcess);
                settings.Write(null);

                Assert.Equal(1, admin.Admin("featureConfigured", "UserProcess"));
                Assert.Equal(0, admin.Admin("featureConfigured", "ProtectStore"));
            }
        }

        [Fact]
        public void OperationAddsAndRemovesAConfiguredFeature()
        {
            using (HostRun admin = Admin())
            {
                WriteSettings(string.Empty);

                Assert.Equal(0, admin.Admin("operation", Token, "AddFeature", "Firewall"));
                Assert.Equal(1, admin.Admin("featureConfigured", "Firewall"));
                Assert.Equal(0, admin.Admin("operation", Token, "RemoveFeature", "Firewall"));
                Assert.Equal(0, admin.Admin("featureConfigured", "Firewall"));
            }
        }

        [Fact]
        public void LoadPolicyWritesThePolicyIntoTheStore()
        {
            using (HostRun admin = Admin())
            {
                WriteSettings("<General NewOperationNumber=\"40\" />");
                string policy = Path.Combine(admin.Dir, "policy.xml");
                File.WriteAllText(policy, "<Policy><Name>Admin test</Name></Policy>");

                Assert.Equal(0, admin.Admin("loadPolicy", policy));

                using (var store = new ServiceStore("admin test: policy", false, false))
                {
                    string text;
                    Assert.Equal(0, store.ReadEncryptedFile("NPOP41.xml", out text));
                    Assert.Contains("<Name>Admin test</Name>", text);
                }
            }
        }

        [Fact]
        public void CleanupKeysAreMadeForTheZoneAndValidated()
        {
            using (HostRun admin = Admin())
            {
                WriteSettings(UninstallPassword("Uninstall1"));
                var tagged = new NoThrowDictionary<string, TaggedDataStore.TaggedDataItem>();
                tagged.Add(TaggedDataStore.GenKey("LocationManager", "ZoneID"),
                    new TaggedDataStore.TaggedDataItem(TaggedDataSource.DALTALIXService, "LocationManager", "ZoneID", "zone-42", DateTime.Now));
                using (var store = new ServiceStore("admin test: zone", false, false))
                {
                    Assert.Equal(0, TaggedDataStore.Instance.Write(store, "Service_TaggedDataStore", tagged, 1));
                }
                string key;

                Assert.Equal(Error.AccessDenied, admin.Admin("cleanupGenKey", "Uninstall2", "KeyPwd", "2"));
                Assert.Equal(0, admin.Admin(out key, "cleanupGenKey", "Uninstall1", "KeyPwd", "2"));
                key = key.Trim();
                Assert.Equal(key, File.ReadAllText(Service.Directories.GetTempFilePath("CleanupKey")).Trim());

                Assert.Equal(0, admin.Admin("cleanupValidate", key, "KeyPwd"));
                Assert.Equal(Error.AccessDenied, admin.Admin("cleanupValidate", key, "OtherPwd"));
                Assert.Equal(Error.AccessDenied, admin.Admin("cleanupValidate", "not-a-key-000", "KeyPwd"));
                Assert.Equal(0, admin.Admin("isASupportKey", key));
                Assert.Equal(Error.InvalidFunction, admin.Admin("isASupportKey", "not-a-key-000"));

                // a support desk's key for client CLIENT7 makes a cleanup key of this zone
                var support = new SupportPassword(new KeyHelper());
                int hours = support.OffsetHours(DateTime.Now.AddDays(3));
                int flags = (int)SupportPassword.Features.Support;
                string hash = support.GenerateHash("Support1", "CLIENT7", new List<string>(), hours, flags, new List<string> { "", "", "" });
                string supportKey = support.BuildKey(hash, new List<string>(), hours, flags);
                Assert.Equal(Error.AccessDenied, admin.Admin("cleanupGenSupportKey", supportKey, "Support2", "CLIENT7", "KeyPwd2", "2"));
                Assert.Equal(0, admin.Admin(out key, "cleanupGenSupportKey", supportKey, "Support1", "CLIENT7", "KeyPwd2", "2"));
                Assert.Equal(0, admin.Admin("cleanupValidate", key.Trim(), "KeyPwd2"));
            }
        }

        [Fact]
        public void UpgradeRemovesTheLegacyStoreFolder()
        {
            // the legacy store lies under the Windows folder, which is empty here: so under the
            // program's folder, its working folder
            string drivers = Path.Combine(Path.GetDirectoryName(typeof(HostRun).Assembly.Location), "System32\\drivers");
            string legacy = Path.Combine(drivers, "{4bb8218c-aebf-4113-882f-b10ae15c8218}");
            using (HostRun admin = Admin())
            {
                Directory.CreateDirectory(legacy);
                File.WriteAllText(Path.Combine(legacy, "Old.ENC"), "old");
                foreach (string version in Directory.GetFiles(Path.GetDirectoryName(Service.Directories.GetStoreFilePath("Service", false)), "*.ver"))
                {
                    File.Delete(version);
                }
                try
                {
                    // the system folder is empty here, so the new common store has no drive root
                    // and its copy fails: the legacy store stays for a later run
                    Assert.Equal(0, admin.Admin("upgrade"));
                    Assert.True(File.Exists(Path.Combine(legacy, "Old.ENC")));
                    Assert.Equal(1, ServiceStore.UpgradeVersion());
                    Assert.Equal(0, CommonStore.UpgradeVersion());

                    // once the common store is upgraded, the leftover folder goes
                    CommonStore.WriteUpgradeVersion(1);
                    Assert.Equal(0, admin.Admin("upgrade"));
                    Assert.False(Directory.Exists(legacy));
                }
                finally
                {
                    Directory.Delete(drivers, true);
                }
            }
        }

        [Fact]
        public void DiagnosticsBuildsThePackage()
        {
            using (HostRun admin = Admin())
            {
                string output;
                Assert.Equal(0, admin.Admin(out output, "diagnostics"));
                Assert.Contains("Sending package to desktop", output);
                // the package key is embedded in the product and cannot be read here
                Assert.Contains("Failed to encrypt package", output);
            }
        }

        [Fact]
        public void StorageReportIsWrittenThroughTheEngineAssembly()
        {
            using (HostRun admin = Admin())
            {
                string storage = Path.Combine(admin.Dir, "storage.xml");

                Assert.Equal(0, admin.Admin("report", "storage", "File=" + storage));
                Assert.Contains("<ESMReportGroup", File.ReadAllText(storage));
                Assert.Contains("DALTALIXEngine.dll", CommandLog());
            }
        }

        [Fact]
        public void NdisCheckReachesTheWiFiDriver()
        {
            using (HostRun admin = Admin())
            {
                admin.Key(DriverKey("DaltalixWIFI"), "DeviceClass", DeviceClass);

                Assert.Equal(1, admin.Admin("chkNDIS"));
            }
        }

        [Fact]
        public void StoreUninstallRemovesTheServiceStore()
        {
            using (HostRun admin = Admin())
            {
                WriteSettings(string.Empty);
                Assert.Equal(Exit(Error.SecurityFailure), admin.Admin("ssUninstall", "NotAToken"));
                try
                {
                    Assert.Equal(0, admin.Admin("ssUninstall", Token));
                    Assert.Empty(Directory.GetFiles(Service.Directories.GetStoreFilePath("Service", false)));
                }
                finally
                {
                    // the service store of the other tests, created again
                    using (new ServiceStore("admin test: create", true, false))
                    {
                    }
                }
            }
        }
    }
}
