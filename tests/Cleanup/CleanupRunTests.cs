using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using ZENworksCleanupTool;

namespace Security.Tests.Cleanup
{
    /// <summary>
    /// Runs of the cleanup tool with a support key made by the library's KeyHelper: from the
    /// window, from the generated batch line, and the authentication dialog itself.
    /// </summary>
    [Collection("CleanupTool")]
    public class CleanupRunTests : IDisposable
    {
        private readonly AgentHome m_home = new AgentHome();

        private static readonly string[] Removed = { "uninstall ZENworks Full Disk Encryption", "uninstall ZENworks Location Awareness and ZESM" };

        public CleanupRunTests()
        {
            CleanupTool.hideStatus = false;
            CleanupTool.hideAuthDialog = false;
        }

        public void Dispose()
        {
            // Main hands the process's trace output to the tool's log; that ends with the run.
            foreach (var listener in Trace.Listeners.OfType<LogTraceListener>().ToArray())
            {
                Trace.Listeners.Remove(listener);
            }
            m_home.Dispose();
        }

        /// <summary>The window with every step ticked and the given support key.</summary>
        private CleanupToolForm AllSteps(string key)
        {
            var form = new CleanupToolForm("1");
            form.Show();
            form.checkBoxUninstallZAA.Checked = true;
            form.textboxSupportKey.Text = key;
            form.textboxSupportPassword.Text = "pass";
            form.textboxSupportClient.Text = "client";
            form.textBoxZaaLogFilePath.Text = m_home.Dir;
            return form;
        }

        [Fact]
        public void ValidSupportKeyRemovesTheStepsInOrderAndRunsAgentCleanup()
        {
            string key = SupportKeys.Make("pass", "client");
            string[] labels = null, mirrored = null;
            Ui.Run(() =>
            {
                using (var form = AllSteps(key))
                {
                    Ui.Find<Button>(form, "buttonStart").PerformClick();
                    labels = new[] { form.labelZfdeStatusState.Text, form.labelZesmStatusState.Text, form.labelZaaStatusState.Text };
                    StatusDialog status = Application.OpenForms.OfType<StatusDialog>().Single();
                    mirrored = new[] { status.labelStatusDialogZFDEState.Text, status.labelStatusDialogZESMState.Text, status.labelStatusDialogZAAState.Text };
                    status.Close();
                }
            });
            Assert.Equal(new[] { "Uninstall of ZENworks Full Disk Encryption completed.", "Uninstall of ZENworks Location Awareness and ZESM COMPLETED.",
                "Uninstall of ZENworks Adaptive Agent COMPLETED." }, labels);
            Assert.Equal(labels, mirrored);
            Assert.Equal(Removed, File.ReadAllLines(m_home.Record));
            Assert.Contains("AgentCleanup.exe -skipZU -silent -vanish -casa -restoregina -logpath=" + m_home.AgentLog, File.ReadAllText(m_home.AgentLog));
        }

        [Fact]
        public void GeneratedBatchLineRunsTheSameStepsUnattended()
        {
            string key = SupportKeys.Make("pass", "client");
            string batch = Path.Combine(m_home.Dir, "Start_ZENCleanUp.bat");
            Ui.Run(() =>
            {
                using (var form = AllSteps(key))
                {
                    form.checkBoxSilent.Checked = false;
                    form.checkBoxShowStatusDialog.Checked = false;
                    form.textBoxBatchFilePath.Text = batch;
                    Ui.Find<Button>(form, "buttonGenerateBatchFile").PerformClick();
                }
            });
            // The batch line split as cmd.exe hands it over: quoted values are one argument.
            string[] args = Regex.Matches(File.ReadAllLines(batch).Single(), "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Skip(1).ToArray();
            // Run as the batch file runs it: a process of its own, whose command line holds the credentials.
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath), "ZENworksCleanupTool.exe");
            using (Process run = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardInput = true }))
            {
                run.StandardInput.Close();
                for (int i = 0; i < 240 && !run.WaitForExit(500); i++)
                {
                    Ui.CloseBoxes("ZENworks Clean-up Tool", "ZENworks Clean-up Tool - COMPLETE");
                }
                if (!run.HasExited)
                {
                    run.Kill();
                    throw new TimeoutException("ZENworksCleanupTool.exe");
                }
                Assert.Equal(0, run.ExitCode);
            }
            Assert.Equal(Removed, File.ReadAllLines(m_home.Record));
            Assert.Contains("AgentCleanup.exe -skipZU -vanish -casa -restoregina -logpath=" + m_home.AgentLog, File.ReadAllText(m_home.AgentLog));
            string log = File.ReadAllText(Path.Combine(m_home.Dir, "Logs", "ZENworksCleanupTool.log"));
            Assert.DoesNotContain(key, log);
            Assert.DoesNotContain("pass", log);
        }

        [Fact]
        public void SupportDialogEnablesApplyOnlyWhenEnoughIsTyped()
        {
            string key = SupportKeys.Make("pass", "client");
            Ui.Run(() =>
            {
                using (var dialog = new Support_Dlg(null, null, null, true))
                {
                    dialog.Show();
                    Button apply = Ui.Find<Button>(dialog, "Apply_Button");
                    dialog.Key__Textbox.Text = key;
                    dialog.Client_Textbox.Text = "client";
                    Assert.False(apply.Enabled);
                    dialog.Password_Textbox.Text = "pass";
                    Assert.True(apply.Enabled);
                }
            });
        }
    }
}
