using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DALTALIX.Store;
using Novell.Zenworks.ZeUtil;
using Xunit;
using ZENworksCleanupTool;

namespace Security.Tests.Cleanup
{
    /// <summary>
    /// The cleanup tool's window (part 001), driven in-process under Xvfb. Its stand-ins for
    /// Windows Installer and the service manager record their calls in Record.
    /// </summary>
    [Collection("CleanupTool")]
    public class CleanupToolTests : IDisposable
    {
        private readonly AgentHome m_home = new AgentHome();
        private readonly string m_dir;

        private string Record { get { return m_home.Record; } }

        public CleanupToolTests()
        {
            m_dir = m_home.Dir;
            CleanupTool.hideStatus = false;
            CleanupTool.hideAuthDialog = false;
        }

        public void Dispose()
        {
            m_home.Dispose();
        }

        [Fact]
        public void WindowOpensWithAllGroupsDisabled()
        {
            Ui.Run(() =>
            {
                using (var form = new CleanupToolForm("17.2.0.0"))
                {
                    form.Show();
                    Assert.Equal("ZENworks Clean-up Tool - Version: 17.2.0.0", form.Text);
                    foreach (string group in new[] { "groupBoxZAA", "groupBoxZESM", "groupBoxZFDE", "groupBoxAuthenticationParams" })
                    {
                        Assert.False(Ui.Find<GroupBox>(form, group).Enabled, group);
                    }
                    Assert.Equal(Path.Combine(Paths.ExePath, "Start_ZENCleanUp.bat"), form.textBoxBatchFilePath.Text);
                }
            });
        }

        [Fact]
        public void AgentStepTicksSecurityAndEncryptionSteps()
        {
            Ui.Run(() =>
            {
                using (var form = new CleanupToolForm("1"))
                {
                    form.Show();
                    form.checkBoxUninstallZAA.Checked = true;
                    Assert.True(form.checkBoxUninstallZESM.Checked);
                    Assert.True(form.checkBoxUninstallZFDE.Checked);
                    foreach (string group in new[] { "groupBoxZAA", "groupBoxZESM", "groupBoxZFDE", "groupBoxAuthenticationParams" })
                    {
                        Assert.True(Ui.Find<GroupBox>(form, group).Enabled, group);
                    }
                }
            });
        }

        [Fact]
        public void GenerateWritesTheOneLineBatchFile()
        {
            string batch = Path.Combine(m_dir, "Start_ZENCleanUp.bat");
            Ui.Run(() =>
            {
                using (var form = new CleanupToolForm("1"))
                {
                    form.Show();
                    form.checkBoxUninstallZAA.Checked = true;
                    form.checkBoxCASA.Checked = false;
                    form.radioButtonUserAdminPwd.Checked = true;
                    form.textBoxAdministrativePassword.Text = "pass word";
                    form.textBoxZaaLogFilePath.Text = @"C:\Tools\";
                    form.textBoxBatchFilePath.Text = batch;
                    Ui.Find<Button>(form, "buttonGenerateBatchFile").PerformClick();
                }
            });
            Assert.Equal(new[] { "ZENworksCleanupTool.exe -unZaa -vanish -restoreGina -silent -unZesm -showEncryptedDataWarning -unZfde"
                + " -logPath \"C:\\Tools\" -showAuthFailureDialog -chkUninstallPassword \"pass word\"" }, File.ReadAllLines(batch));
        }

        [Fact]
        public void WrongUninstallPasswordFailsAuthenticationAndStops()
        {
            // The agent's settings, in its (upgraded) service store, allow the uninstall password "right".
            Assert.True(CleanupTool.LoadSecurity());
            ServiceStore.WriteUpgradeVersion(1);
            using (var store = new ServiceStore("test", true, false))
            {
                Assert.Equal(0, store.WriteEncryptedFile("Settings.xml", "<Settings><PasswordList><Password Tag=\"1\">right</Password></PasswordList></Settings>"));
            }
            string zfde = null, zesm = null, overall = null;
            var boxes = Ui.Run(() =>
            {
                using (var form = new CleanupToolForm("1"))
                {
                    form.Show();
                    form.checkBoxUninstallZESM.Checked = true;
                    form.radioButtonUserAdminPwd.Checked = true;
                    form.textBoxAdministrativePassword.Text = "wrong";
                    form.textBoxZaaLogFilePath.Text = m_dir;
                    Ui.Find<Button>(form, "buttonStart").PerformClick();
                    zfde = form.labelZfdeStatusState.Text;
                    zesm = form.labelZesmStatusState.Text;
                    overall = form.labelOverallStatusValue.Text;
                }
            });
            Assert.Equal("Authentication FAILED!", zfde);
            Assert.Equal("Uninstall of ZENworks Location Awareness and ZESM FAILED!", zesm);
            Assert.Equal("FAILED", overall);
            Assert.False(File.Exists(Record));
            Assert.Contains(boxes, b => b.Contains("did not match"));
        }
    }
}
