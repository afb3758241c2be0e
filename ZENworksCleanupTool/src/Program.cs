/*
 * Starts the cleanup tool. Without arguments it opens the window. With arguments, the switches
 * that the window's "Generate" button writes into the batch file, it runs the same steps
 * unattended: the switches are set on a window that is never shown and its Start runs them.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace ZENworksCleanupTool
{
    internal static class Program
    {
        /// <summary>
        /// The tool's entry point. Returns 0, or 1 when the unattended run's overall status is
        /// FAILED.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The library's trace output goes to the tool's log.
            Trace.Listeners.Add(new LogTraceListener());

            Application.EnableVisualStyles();

            if (args.Length == 0)
            {
                Application.Run(new CleanupToolForm(Application.ProductVersion));
                return 0;
            }

            using (CleanupToolForm form = new CleanupToolForm(Application.ProductVersion))
            {
                ApplySwitches(form, args);
                form.buttonStart_Click(form, EventArgs.Empty);
                return form.labelOverallStatusValue.Text.Contains("FAILED") ? 1 : 0;
            }
        }

        /// <summary>
        /// Sets the window's boxes from the batch line's switches: -unZaa [-vanish] [-casa]
        /// [-restoreGina] [-silent] [-unZesm] [-hideAuthDialog] [-showEncryptedDataWarning]
        /// [-hideStatusDialog] [-unZfde] [-reboot] [-logPath dir] [-showAuthFailureDialog]
        /// [-support key password client | -chkUninstallPassword password].
        /// </summary>
        private static void ApplySwitches(CleanupToolForm form, string[] args)
        {
            // The option boxes start checked in the window; on the batch line only the switches
            // that are there count.
            form.checkBoxVanish.Checked = false;
            form.checkBoxCASA.Checked = false;
            form.checkBoxGina.Checked = false;
            form.checkBoxSilent.Checked = false;
            form.checkBoxShowEncryptedDataWarning.Checked = false;
            form.checkBoxShowAuthDialogs.Checked = false;
            bool reboot = false;

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "-unzaa":
                        form.checkBoxUninstallZAA.Checked = true;
                        break;
                    case "-vanish":
                        form.checkBoxVanish.Checked = true;
                        break;
                    case "-casa":
                        form.checkBoxCASA.Checked = true;
                        break;
                    case "-restoregina":
                        form.checkBoxGina.Checked = true;
                        break;
                    case "-silent":
                        form.checkBoxSilent.Checked = true;
                        break;
                    case "-unzesm":
                        form.checkBoxUninstallZESM.Checked = true;
                        break;
                    case "-unzfde":
                        form.checkBoxUninstallZFDE.Checked = true;
                        break;
                    case "-hideauthdialog":
                        CleanupTool.hideAuthDialog = true;
                        break;
                    case "-showauthfailuredialog":
                        form.checkBoxShowAuthDialogs.Checked = true;
                        break;
                    case "-showencrypteddatawarning":
                        form.checkBoxShowEncryptedDataWarning.Checked = true;
                        break;
                    case "-hidestatusdialog":
                        CleanupTool.hideStatus = true;
                        form.checkBoxShowStatusDialog.Checked = false;
                        break;
                    case "-reboot":
                        reboot = true;
                        break;
                    case "-logpath":
                        form.textBoxZaaLogFilePath.Text = Next(args, ref i);
                        break;
                    case "-support":
                        form.radioButtonUseSupportKey.Checked = true;
                        form.textboxSupportKey.Text = Next(args, ref i);
                        form.textboxSupportPassword.Text = Next(args, ref i);
                        form.textboxSupportClient.Text = Next(args, ref i);
                        break;
                    case "-chkuninstallpassword":
                        form.radioButtonUserAdminPwd.Checked = true;
                        form.textBoxAdministrativePassword.Text = Next(args, ref i);
                        break;
                    default:
                        Console.Error.WriteLine("ZENworksCleanupTool: unknown switch {0}", args[i]);
                        break;
                }
            }

            // One -reboot stands for the reboot box of every chosen step.
            form.checkBoxRebootZaa.Checked = reboot && form.checkBoxUninstallZAA.Checked;
            form.checkBoxRebootZesm.Checked = reboot && form.checkBoxUninstallZESM.Checked;
            form.checkBoxRebootZfde.Checked = reboot && form.checkBoxUninstallZFDE.Checked;
        }

        /// <summary>
        /// The value after switch i, or an empty string when the line ends there.
        /// </summary>
        private static string Next(string[] args, ref int i)
        {
            return (i + 1 < args.Length) ? args[++i] : string.Empty;
        }
    }
}
