using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests.AgentCleanup
{
    /// <summary>
    /// Each switch of AgentCleanup.exe, run as users run it (mono AgentCleanup.exe ...).
    /// </summary>
    public class AgentCleanupTests
    {
        private const string Products = @"SOFTWARE\Classes\Installer\Products\";
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string Services = @"SYSTEM\CurrentControlSet\Services\";
        private const string Notify = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\Notify\";
        private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string Components = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\";
        private const string UserDataProducts = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\";
        private const string Environ = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        /// <summary>Product code {12345678-ABCD-EF01-2345-6789ABCDEF01}, packed as Windows Installer keys it.</summary>
        private const string Packed = "87654321DCBA10FE32547698BADCFE10";
        private const string Code = "{12345678-ABCD-EF01-2345-6789ABCDEF01}";

        private static void Uninstaller(AgentRun r)
        {
            r.Script(Path.Combine(r.Home, "bin", "zenworksuninstall.exe"), "echo \"$PWD $*\" >> " + r.Dir + "/zu.txt");
            File.WriteAllText(r.Home + "\\bin\\modules\\UninstallAgent.dll", "");
        }

        private static string Read(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void HelpPrintsUsageAndExits1()
        {
            using (var r = new AgentRun())
            {
                r.Run("-help", "-logpath=" + r.LogFile);
                Assert.Equal(1, r.ExitCode);
                Assert.StartsWith("Usage:", r.Stdout);
                Assert.Null(r.Log);
            }
        }

        [Fact]
        public void InvalidSwitchIsRefused()
        {
            using (var r = new AgentRun())
            {
                r.Run("-Silent", "-logpath=" + r.LogFile);
                Assert.Equal(1, r.ExitCode);
                Assert.StartsWith("Error: Invalid Arguments", r.Stdout);
                Assert.Null(r.Log);
            }
        }

        [Fact]
        public void DuplicateSwitchIsRefused()
        {
            using (var r = new AgentRun())
            {
                Assert.StartsWith("Error: Duplicate  Arguments", r.Run("-casa", "-casa").Stdout);
                Assert.Equal(1, r.ExitCode);
                // Differing only in case, the parser still refuses it, reported as an exception.
                Assert.StartsWith("Error: Exception occured in AgentcleanupTool", r.Run("-casa", "-CASA").Stdout);
                Assert.Equal(1, r.ExitCode);
            }
        }

        [Fact]
        public void NotAdministratorIsRefused()
        {
            if (Environment.UserName != "root")
            {
                return;
            }
            using (var r = new AgentRun())
            {
                Process.Start("chmod", "-R 777 " + r.Dir).WaitForExit();
                r.Key(Services + "nzwinvnc");
                r.RunAs("nobody", "-skipZU", "-logpath=" + r.LogFile);
                Assert.Equal(1, r.ExitCode);
                Assert.Contains("Logged user is not Administrator", r.Stdout);
                Assert.Contains("Start Logging for the AgentCleanupTool", r.Log);
                Assert.DoesNotContain("task completed", r.Log);
                Assert.True(r.HasKey(Services + "nzwinvnc"));
            }
        }

        [Fact]
        public void PlainRunRemovesTheAgent()
        {
            using (var r = new AgentRun())
            {
                Uninstaller(r);
                r.Key(Products + Packed + @"\SourceList", "PackageName", "novell-zenworks-agent.msi");
                r.Key(Products + "11111111111111111111111111111111" + @"\SourceList", "PackageName", "other.msi");
                r.Key(Uninstall + Code);
                r.Key(@"SOFTWARE\Classes\Installer\Features\" + Packed);
                r.Key(UserDataProducts + Packed);
                r.Key(@"SOFTWARE\Classes\Installer\UpgradeCodes\U1", Packed, "");
                r.Key(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\U2", Packed, "");
                r.Key(Services + "nzwinvnc");
                r.Key(Services + "Other");
                r.Key(@"SOFTWARE\Novell\ZCM");
                r.Key(Notify + "nzrNotifier");
                r.Key(Uninstall + "ZENworks");
                r.Key(Components + "C1", "x", @"C:\Program Files\Novell\ZENworks\bin\a.dll");
                r.Key(Environ, "ZENWORKS_HOME", "x", "Path", "y");
                Directory.CreateDirectory(Path.Combine(r.Dir, "win\\novell\\zenworks"));
                File.Copy("/bin/sleep", Path.Combine(r.Dir, "ZenNotifyIcon"));
                Process.Start("chmod", "755 " + Path.Combine(r.Dir, "ZenNotifyIcon")).WaitForExit();
                using (Process agent = Process.Start(new ProcessStartInfo(Path.Combine(r.Dir, "ZenNotifyIcon"), "60") { UseShellExecute = false }))
                {
                    r.Run("-logpath=" + r.LogFile);
                    Assert.True(agent.WaitForExit(5000));
                }

                Assert.Equal(0, r.ExitCode);
                Assert.Contains("Successfully performed the agent cleanup.", r.Stdout);
                Assert.Contains("Found 1 instances of ZenNotifyIcon", r.Log);
                Assert.Contains("AgentCleanupTool task completed", r.Log);
                Assert.Equal(Path.Combine(r.Home, "bin") + " -c -i -j -q\n", Read(Path.Combine(r.Dir, "zu.txt")));
                Assert.True(File.Exists(r.Home + "\\bin\\modules\\IUninstallAgent.dll"));
                foreach (string gone in new[] { Products + Packed, Uninstall + Code, @"SOFTWARE\Classes\Installer\Features\" + Packed,
                    UserDataProducts + Packed, @"SOFTWARE\Classes\Installer\UpgradeCodes\U1",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\U2", Services + "nzwinvnc",
                    @"SOFTWARE\Novell\ZCM", Notify + "nzrNotifier", Uninstall + "ZENworks", Components + "C1" })
                {
                    Assert.False(r.HasKey(gone), gone);
                }
                Assert.True(r.HasKey(Products + "11111111111111111111111111111111"));
                Assert.True(r.HasKey(Services + "Other"));
                Assert.Null(r.Value(Environ, "ZENWORKS_HOME"));
                Assert.Equal("y", r.Value(Environ, "Path"));
                Assert.False(Directory.Exists(r.Home));
                Assert.False(Directory.Exists(Path.Combine(r.Dir, "win\\novell\\zenworks")));
            }
        }

        [Fact]
        public void SkipZUDoesNotRunTheUninstaller()
        {
            using (var r = new AgentRun())
            {
                Uninstaller(r);
                r.Run("-skipZU", "-logpath=" + r.LogFile);
                Assert.Equal(0, r.ExitCode);
                Assert.Null(Read(Path.Combine(r.Dir, "zu.txt")));
                Assert.True(File.Exists(r.Home + "\\bin\\modules\\UninstallAgent.dll"));
            }
        }

        [Fact]
        public void CasaRemovesTheAuthenticationComponent()
        {
            using (var r = new AgentRun())
            {
                Uninstaller(r);
                string provider = @"Software\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{692D4DB6-7E51-4370-A9AE-AE95848DBF1E}";
                string assembly = @"SOFTWARE\Classes\Installer\Assemblies\C:|Program Files|Novell|CASA|bin|CASAManager.exe";
                r.Key(Products + Packed + @"\SourceList", "PackageName", "CASA-client.msi");
                r.Key(Services + "Novell Identity Store");
                r.Key(Notify + "LCredMgr");
                r.Key(provider);
                r.Key(assembly);
                string casa = Path.Combine(r.Dir, "pf\\novell\\casa");
                Directory.CreateDirectory(casa);
                File.WriteAllText(Path.Combine(casa, "a.dll"), "");
                r.Run("-casa", "-logpath=" + r.LogFile);

                Assert.Equal(0, r.ExitCode);
                Assert.Contains("Successfully performed the agent cleanup.", r.Stdout);
                Assert.Equal(Path.Combine(r.Home, "bin") + " -c -i -j -a -q\n", Read(Path.Combine(r.Dir, "zu.txt")));
                foreach (string gone in new[] { Products + Packed, Services + "Novell Identity Store", Notify + "LCredMgr", provider, assembly })
                {
                    Assert.False(r.HasKey(gone), gone);
                }
                Assert.False(Directory.Exists(casa));
                // Mono has no GAC publishing; the tool logs that and goes on.
                Assert.Contains("Error while removing CASA assemblies", r.Log);
            }
        }

        [Fact]
        public void KeysTheMachineLacksAreSkipped()
        {
            using (var r = new AgentRun())
            {
                // no add-on keys at all, and a product without a package name listed first
                r.Key(Products + "00000000000000000000000000000000");
                r.Key(Products + Packed + @"\SourceList", "PackageName", "novell-zenworks-agent.msi");
                r.Run("-casa", "-skipZU", "-logpath=" + r.LogFile);

                Assert.Contains("Successfully performed the agent cleanup.", r.Stdout);
                Assert.False(r.HasKey(Products + Packed));
            }
        }

        [Theory]
        [InlineData("Novell Client for Windows", "nwgina.dll")]
        [InlineData("Other Logon", "msgina.dll")]
        public void RestoreGinaUnlessTheClientSharesIt(string sharedGina, string expected)
        {
            using (var r = new AgentRun())
            {
                r.Key(@"SOFTWARE\Novell\SharedGina", sharedGina, "1");
                r.Key(Winlogon, "GinaDLL", "nwgina.dll");
                r.Run("-restoregina", "-skipZU", "-logpath=" + r.LogFile);
                Assert.Equal(0, r.ExitCode);
                Assert.Equal(expected, r.Value(Winlogon, "GinaDLL"));
            }
        }

        [Fact]
        public void SilentPrintsOnlyTheVerdict()
        {
            using (var r = new AgentRun())
            {
                r.Run("-silent", "-skipZU", "-logpath=" + r.LogFile);
                Assert.Equal(0, r.ExitCode);
                Assert.Equal("Successfully performed the agent cleanup.\nNote: You must reboot your computer for the changes to take effect\n", r.Stdout);
                Assert.DoesNotContain("Successfully performed", r.Log);
            }
        }

        [Fact]
        public void VanishMarksTheToolForDeletionAtReboot()
        {
            using (var r = new AgentRun())
            {
                r.Run("-vanish", "-skipZU", "-logpath=" + r.LogFile);
                Assert.Equal(0, r.ExitCode);
                Assert.Equal(string.Format("{0}/AgentCleanup.exe\t\t4\n{0}/MsiLib.dll\t\t4\n{0}/DeleteDirectory.exe\t\t4\n{1}/bin\t\t4\n", r.Cwd, r.Home),
                    Read(Path.Combine(r.Dir, "movefile.txt")));
            }
        }

        [Theory]
        [InlineData("11.3.2", "cache\npstore\n")]
        [InlineData("11.2.4", null)]
        public void VersionAbove11_2CleansCacheAndPstore(string version, string expected)
        {
            using (var r = new AgentRun())
            {
                File.WriteAllText(r.Home + "\\version.txt", version);
                r.Script(Path.Combine(r.Cwd, "DeleteDirectory.exe"), "echo \"$1\" >> " + r.Dir + "/dd.txt");
                r.Run("-skipZU", "-logpath=" + r.LogFile);
                Assert.Equal(0, r.ExitCode);
                Assert.Equal(expected, Read(Path.Combine(r.Dir, "dd.txt")));
            }
        }
    }
}
