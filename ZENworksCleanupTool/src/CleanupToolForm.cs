/*
 * Removes up to three components from one Windows Forms window: the encryption step
 * (checkBoxUninstallZFDE), the endpoint-security step (checkBoxUninstallZESM) and the agent step
 * (checkBoxUninstallZAA). The CheckedChanged handlers keep the selections nested, so the agent
 * implies the security step and the security step implies encryption, and they enable only the
 * option groups that apply. buttonStart_Click runs the chosen steps in a fixed order, encryption
 * first and agent last. It passes switch arrays to CleanupTool.PerformCommand or a joined argument
 * string to CleanupTool.ExecuteCommand, and stops at the first failure. Each step writes its
 * outcome into a status label, and those label texts, not return codes, later decide the overall
 * result and the reboot prompt. buttonGenerateBatchFile_Click turns the same selections into a
 * one-line batch file for unattended runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.IO.Compression;
using Novell.Zenworks.ZeUtil;

namespace ZENworksCleanupTool
{
	/// <summary>
	/// Keeps the run state in its labels and in the static CanClose flag; most controls are public
	/// fields, so other classes in the assembly can read or set them directly.
	/// </summary>
	internal class CleanupToolForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Static, so it is shared by every instance; OnClosing refuses to close the window while
        /// it is false, and buttonStart_Click clears it for the length of a run and sets it back
        /// only at the end.
        /// </summary>
        public static bool CanClose = true;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.GroupBox groupBoxZAA;
        public System.Windows.Forms.CheckBox checkBoxGina;
        public System.Windows.Forms.CheckBox checkBoxCASA;
        public System.Windows.Forms.CheckBox checkBoxVanish;
        public System.Windows.Forms.CheckBox checkBoxSilent;
        public System.Windows.Forms.CheckBox checkBoxRebootZaa;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialogZaaLogPath;
        private System.Windows.Forms.GroupBox groupBoxZESM;
        public System.Windows.Forms.CheckBox checkBoxUninstallZESM;
        public System.Windows.Forms.CheckBox checkBoxUninstallZAA;
        private System.Windows.Forms.Label labelStatus;
        public System.Windows.Forms.Label labelZaaStatusState;
        private System.Windows.Forms.Label labelZesmStatus;
        public System.Windows.Forms.Label labelZesmStatusState;
        public System.Windows.Forms.CheckBox checkBoxSilentZESM;
        public System.Windows.Forms.CheckBox checkBoxRebootZesm;
        public System.Windows.Forms.CheckBox checkBoxUninstallZFDE;
        private System.Windows.Forms.Label labelZfdeStatus;
        public System.Windows.Forms.Label labelZfdeStatusState;
        private System.Windows.Forms.GroupBox groupBoxZFDE;
        public System.Windows.Forms.CheckBox checkBoxSilentZFDE;
        public System.Windows.Forms.CheckBox checkBoxRebootZfde;
        public System.Windows.Forms.CheckBox checkBoxShowEncryptedDataWarning;
        private System.Windows.Forms.GroupBox groupBoxAuthenticationParams;
        public System.Windows.Forms.TextBox textboxSupportKey;
        private System.Windows.Forms.Label Key_Label;
        public System.Windows.Forms.TextBox textboxSupportClient;
        private System.Windows.Forms.Label Client_Label;
        private System.Windows.Forms.Label Password_Label;
        public System.Windows.Forms.TextBox textboxSupportPassword;
        private System.Windows.Forms.RichTextBox richTextBoxWarningOnAuthentication;
        private System.Windows.Forms.Label labelOverallStatus;
        public System.Windows.Forms.Label labelOverallStatusValue;
        public System.Windows.Forms.CheckBox checkBoxShowStatusDialog;
        public System.Windows.Forms.CheckBox checkBoxShowAuthDialogs;
        private System.Windows.Forms.GroupBox groupBoxCleanupToolLogPath;
        private System.Windows.Forms.Button buttonBrowseLogFilePath;
        public System.Windows.Forms.TextBox textBoxZaaLogFilePath;
        private System.Windows.Forms.GroupBox groupBoxBatchFilePath;
        private System.Windows.Forms.Button buttonGenerateBatchFile;
        public System.Windows.Forms.TextBox textBoxBatchFilePath;
        private System.Windows.Forms.Button buttonBrowseBatchFile;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialogBatchFilePath;
		public System.Windows.Forms.TextBox textBoxAdministrativePassword;
		private System.Windows.Forms.Label labelAdministrativePassword;
		private System.Windows.Forms.ToolTip toolTipAdministrativePassword;
        private System.Windows.Forms.GroupBox groupBoxUninstallPassword;
        private System.Windows.Forms.GroupBox groupBoxSupportKeyInformation;
        public System.Windows.Forms.RadioButton radioButtonUserAdminPwd;
        public System.Windows.Forms.RadioButton radioButtonUseSupportKey;

        #region [CleanupToolForm]as Form
        /// <summary>
        /// Builds the controls, puts the version into the title, then brings every group box in
        /// line with the designer defaults: no uninstall box starts checked, so the three step
        /// groups and the authentication group all start disabled.
        /// </summary>
        public CleanupToolForm(string productVersion)
        {
	        //
	        // The InitializeComponent() call is required for Windows Forms designer support.
	        //
	        InitializeComponent();
            Text = "ZENworks Clean-up Tool - Version: " + productVersion;

            // Called by hand because the designer sets the support-key radio's Checked before
            // attaching its handler, so no CheckedChanged event ran; this call enables the
            // support-key fields and disables the password field.
            radioButtonUseSupportKey_CheckedChanged(this, null);

            if (checkBoxUninstallZAA.Checked == false)
            {
                groupBoxZAA.Enabled = false;
            }

            if (checkBoxUninstallZESM.Checked == false)
            {
                groupBoxZESM.Enabled = false;
            }

            if (checkBoxUninstallZFDE.Checked == false)
            {
                groupBoxZFDE.Enabled = false;
            }

            if ( (checkBoxUninstallZESM.Checked == false) && (checkBoxUninstallZFDE.Checked == false) )
            {
                groupBoxAuthenticationParams.Enabled = false;
            }

            labelZaaStatusState.Text = "idle";

            // The trailing backslash is removed so the path can later be quoted on a command line
            // without the backslash escaping the closing quote; the batch path defaults to a fixed
            // file name beside the executable.
            textBoxZaaLogFilePath.Text = Paths.ExePath.TrimEnd('\\');
            textBoxBatchFilePath.Text = Path.Combine(Paths.ExePath, "Start_ZENCleanUp.bat");
        }

        /// <summary>
        /// Cancelling here blocks every way of closing the window, including the title-bar button,
        /// while CanClose is false.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			e.Cancel = (!CanClose);
			base.OnClosing (e);
		}
        #endregion
        #region"buttonBrowse"

        /// <summary>
        /// Keeps the current path when SelectedPath comes back empty; a chosen folder loses its
        /// trailing backslash for the same quoting reason as in the constructor.
        /// </summary>
        private void buttonBrowse_Click(object sender, System.EventArgs e)
        {
            folderBrowserDialogZaaLogPath.ShowDialog();
            if (string.IsNullOrEmpty(folderBrowserDialogZaaLogPath.SelectedPath) == false) 
            {
                textBoxZaaLogFilePath.Text = folderBrowserDialogZaaLogPath.SelectedPath.TrimEnd('\\');
            }
			this.Refresh();
		}
        #endregion
        #region "Close Button"
		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			Close();
		}
        #endregion
        #region "buttonStart"
        /// <summary>
        /// Runs the checked steps one after another on the UI thread, calling Refresh after each
        /// label change so the window and the status dialog repaint while the blocking calls run.
        /// </summary>
        public void buttonStart_Click(object sender, System.EventArgs e)
		{  
            labelOverallStatusValue.Text = "Idle";
            labelOverallStatusValue.Text = "Uninstalling...";

			StatusDialog frmStatus = new StatusDialog();
            buttonStart.Enabled = false;
            buttonStart.Visible = false;

            /* reset the statuses */
            labelZaaStatusState.Text = "Idle...";
            labelZesmStatusState.Text = "Idle...";
            labelZfdeStatusState.Text = "Idle...";
            frmStatus.labelStatusDialogZAAState.Text = "Idle...";
            frmStatus.labelStatusDialogZESMState.Text = "Idle...";
            frmStatus.labelStatusDialogZFDEState.Text = "Idle...";
            
            List<string> commandParams = new List<string>();
            // The status dialog is shown here only when its box is checked and
            // CleanupTool.hideStatus is false; if it is skipped here, it can still appear at the
            // end of the run.
            if ((checkBoxShowStatusDialog.Checked == true) && (CleanupTool.hideStatus == false))
            {
                //Start the dialog
                frmStatus.Refresh();
                frmStatus.Visible = false;
                // Show(this) makes this form the dialog's owner, so the dialog stays above it and
                // closes with it.
                frmStatus.Show(this);
                frmStatus.Refresh();
            }

            if (checkBoxUninstallZAA.Checked == false)
            {
                frmStatus.labelStatusDialogZAAState.Text = "Skipping...";
            }

            if (checkBoxUninstallZESM.Checked == false)
            {
                frmStatus.labelStatusDialogZESMState.Text = "Skipping...";
            }

            if (checkBoxUninstallZFDE.Checked == false)
            {
                frmStatus.labelStatusDialogZFDEState.Text = "Skipping...";
            }

			//start clean up log
			Paths.LogFolder = Path.Combine((string.IsNullOrEmpty((textBoxZaaLogFilePath.Text ?? string.Empty).Trim()) == true ? Paths.ExePath : textBoxZaaLogFilePath.Text.Trim().TrimEnd('\\')), "Logs");
	        // The previous statement sets the log folder: a blank or whitespace path falls back to
	        // the executable folder, otherwise the trimmed path without a trailing backslash is
	        // used, and "Logs" is appended. For example, "C:\Tools\ " gives "C:\Tools\Logs". It
	        // has to be set before this call and before the agent step, which builds its -logpath
	        // from it.
	        CleanupTool.LogStartupInfo();


			//output variables
			int result = 0;
			bool stopCleanup = false;
			commandParams.Clear();
			// From here until the end of the method, the window cannot be closed.
			CanClose = false;

            // Set before any PerformCommand call, which both the encryption and the security steps
            // make.
            CleanupTool.commandContext = "ZENworksCleanupTool";
            //constract the unZfde parameter
            if (checkBoxUninstallZFDE.Checked == true)
            {
				labelZfdeStatusState.Text = "Uninstalling Full Disk Encryption.";
                frmStatus.labelStatusDialogZFDEState.Text = labelZfdeStatusState.Text;
                this.Refresh(); frmStatus.Refresh();

				// Switch order for this step: -unZfde, then optional -showEncryptedDataWarning and
				// -showAuthFailureDialog. After those comes either -chkUninstallPassword with the
				// password, or -support with key, password and client as three separate elements,
				// in that order.
				commandParams.Add("-unZfde");
                if (checkBoxShowEncryptedDataWarning.Checked == true)
                {
                    commandParams.Add("-showEncryptedDataWarning");
                }

                if (checkBoxShowAuthDialogs.Checked == true)
                {
                    commandParams.Add("-showAuthFailureDialog");
                }

                if (radioButtonUserAdminPwd.Checked)
                {
                    commandParams.Add("-chkUninstallPassword");
                    commandParams.Add(textBoxAdministrativePassword.Text);
                }
                else
                {
					commandParams.Add("-support");
					commandParams.Add(textboxSupportKey.Text);
					commandParams.Add(textboxSupportPassword.Text);
					commandParams.Add(textboxSupportClient.Text);
				}

				//Perform the uninstall of ZFDE
				result = CleanupTool.PerformCommand(commandParams.ToArray());

                // The code treats -916 as a failed authentication, 0 as success and any other
                // value as a failed uninstall; every non-zero branch puts FAILED into the label,
                // and the later checks depend on that word.
                if (result == -916)
                {
                    labelZfdeStatusState.Text = "Authentication FAILED!";
                }
                else if (result == 0) 
                {
					labelZfdeStatusState.Text = "Uninstall of ZENworks Full Disk Encryption completed.";
                    
				} 
                else 
                {
					labelZfdeStatusState.Text = "Uninstall of ZENworks Full Disk Encryption FAILED!";
				}

                //refresh the states on the main form and dialog
                frmStatus.labelStatusDialogZFDEState.Text = labelZfdeStatusState.Text;
                this.Refresh(); 
                frmStatus.Refresh();
                frmStatus.BringToFront();

                //Check if ZFDE failed or not. DO NOT do any more clean up if ZFDE Fails.
                if (result != 0)
                {
                    // Marks the two later steps as FAILED even though they never ran, so the
                    // overall status reads FAILED and their reboot boxes cannot trigger the reboot
                    // prompt; stopCleanup then skips both later blocks.
                    labelZaaStatusState.Text = "Uninstall of ZENworks Adaptive Agent FAILED.";
                    labelZesmStatusState.Text = "Uninstall of ZENworks Location Awareness and ZESM FAILED!";
                    stopCleanup = true;
                }
			}
            // Cleared so the next step starts from an empty switch list instead of the encryption
            // switches.
            commandParams.Clear();

            
			//constract the unZesm parameter
            if ((stopCleanup == false) && (checkBoxUninstallZESM.Checked == true))
            {
				/* Moved the GARRADEX_HPfilterDriverRegFix.vbs script from ZAA to the cleanup tool. This was 
				 * done as the ZAA uninstall process resides in the ZESM uninstall and there is no easy way to run a post 
				 * uninstall step. */
				labelZesmStatusState.Text = "Running registry clean-up script";
                frmStatus.labelStatusDialogZESMState.Text = labelZesmStatusState.Text;
                this.Refresh(); frmStatus.Refresh();

				// The registry fix script in the executable folder runs before the security
				// uninstall; its return value is not checked, so a failing script does not stop
				// the step.
				CleanupTool.ExecuteCommand(Path.Combine(Paths.ExePath, "GARRADEX_HPfilterDriverRegFix.vbs"), "", 60000, 1, false);
				// Waits five seconds before the uninstall starts; the window cannot respond during
				// this pause because it blocks the UI thread.
				Thread.Sleep(5000);
				labelZesmStatusState.Text = "Uninstalling Location Awareness and ZESM.";
                frmStatus.labelStatusDialogZESMState.Text = labelZesmStatusState.Text;
                this.Refresh(); frmStatus.Refresh();
                frmStatus.BringToFront();
                // The LogWriter calls in this block trace each switch as it is added, each with an
                // empty argument array.
                CleanupTool.LogWriter("Refreshed dialog with: " + labelZesmStatusState.Text, new object[0]);

				// Same layout as the encryption step, but without -showEncryptedDataWarning.
				commandParams.Add("-unZesm");
                CleanupTool.LogWriter("Adding -unZesm to commandParams", new object[0]);
				if (checkBoxShowAuthDialogs.Checked == true)
				{
					commandParams.Add("-showAuthFailureDialog");
                    CleanupTool.LogWriter("Adding -showAuthFailureDialog to commandParams", new object[0]);
				}

                if (radioButtonUserAdminPwd.Checked)
                {
                    commandParams.Add("-chkUninstallPassword");
                    commandParams.Add(textBoxAdministrativePassword.Text);
                    CleanupTool.LogWriter("Adding -chkUninstallPassword to commandParams", new object[0]);
                }
                else
                {
					commandParams.Add("-support");
                    commandParams.Add(textboxSupportKey.Text);
					commandParams.Add(textboxSupportPassword.Text);
					commandParams.Add(textboxSupportClient.Text);
					CleanupTool.LogWriter("Adding -support to commandParams", new object[0]);
				}

				//Perform the uninstall of ZESM
                CleanupTool.LogWriter("Calling PerformCommand with commandParams", new object[0]);
				result = CleanupTool.PerformCommand(commandParams.ToArray());
                CleanupTool.LogWriter("Returned from PerformCommand with value: " + result.ToString(), new object[0]);

				// Same result mapping as the encryption step; any label text containing FAILED
				// marks the step as failed for the overall check.
				if (result == -916)
				{
					labelZesmStatusState.Text = "Authentication FAILED!";
				}
				else if (result == 0)
				{
					labelZesmStatusState.Text = "Uninstall of ZENworks Location Awareness and ZESM COMPLETED.";
				}
				else
				{
					labelZesmStatusState.Text = "Uninstall of ZENworks Location Awareness and ZESM FAILED!";
				}

				//refresh the labels on the dialog and main form
                frmStatus.labelStatusDialogZESMState.Text = labelZesmStatusState.Text;
                this.Refresh(); frmStatus.Refresh();
                frmStatus.BringToFront();

                //Check if ZESM failed or not. DO NOT do any more clean up if ZESM Fails.
                if (result != 0)
                {
                    // The main security label is overwritten with the generic FAILED text here, so
                    // an "Authentication FAILED!" message stays only in the status dialog, which
                    // received it just before.
                    labelZaaStatusState.Text = "Uninstall of ZENworks Adaptive Agent FAILED.";
                    labelZesmStatusState.Text = "Uninstall of ZENworks Location Awareness and ZESM FAILED!";
                    stopCleanup = true;
                }
			}

			// The agent step hands its switches to ExecuteCommand as one command-line string, so
			// only flags and the quoted log path are added.
			commandParams.Clear();
			//currently these are all just switches, so they do not need to be constructed as above.
			//construct the unZaa parameter
			if ((stopCleanup == false) && checkBoxUninstallZAA.Checked)
			{
				labelZaaStatusState.Text = "Uninstalling ZENworks Adaptive Agent.";
                frmStatus.labelStatusDialogZAAState.Text = labelZaaStatusState.Text;
                this.Refresh(); frmStatus.Refresh();

				// -skipZU always comes first; the other flags follow the checked options in the
				// order silent, vanish, casa, restoregina.
				commandParams.Add("-skipZU");
				if (checkBoxSilent.Checked) {
					commandParams.Add("-silent");
				}
				if (checkBoxVanish.Checked) {
					commandParams.Add("-vanish");
				}
				if (checkBoxCASA.Checked) {
					commandParams.Add("-casa");
				}
				if (checkBoxGina.Checked) {
					commandParams.Add("-restoregina");
				}

				// The value is quoted so a log folder with spaces stays one argument; a log folder
				// "C:\My Tools\Logs" gives -logpath="C:\My Tools\Logs\zcmRemoval.log".
				commandParams.Add("-logpath=\"" + Path.Combine(Paths.LogFolder, "zcmRemoval.log") + "\"");

				// Services are stopped first, and AgentCleanup.exe runs only when this returns 0;
				// a non-zero result from either call leaves result non-zero and the step FAILED.
				result = CleanupTool.StopZenworksServices();
				if (result == 0)
				{
                    // With every option checked, this gives "-skipZU -silent -vanish -casa
                    // -restoregina" followed by the log path switch, joined by single spaces.
                    string parameters = String.Join(" ", commandParams.ToArray());
					result = CleanupTool.ExecuteCommand(Path.Combine(Paths.ExePath, "AgentCleanup.exe"), parameters, 600000, 1, true);
				}

				if (result == 0) {
					labelZaaStatusState.Text = "Uninstall of ZENworks Adaptive Agent COMPLETED.";
				}
				else
				{
					labelZaaStatusState.Text = "Uninstall of ZENworks Adaptive Agent FAILED.";
				}

				this.Refresh();
                // The dialog's agent label is copied only under this condition; otherwise it keeps
                // the in-progress text set at the start of the step.
                if ((checkBoxSilent.Enabled == true) && (CleanupTool.hideStatus == false))
                {
                    frmStatus.labelStatusDialogZAAState.Text = labelZaaStatusState.Text;
                }

                this.Refresh(); frmStatus.Refresh();
                frmStatus.BringToFront();
			}

			// Success is judged by searching the three main labels for FAILED. Labels of unchecked
			// steps still hold "Idle..." and count as success, so a run with nothing checked also
			// reads FINISHED.
			if ((!(labelZaaStatusState.Text.Contains("FAILED"))) && (!(labelZesmStatusState.Text.Contains("FAILED"))) && (!(labelZfdeStatusState.Text.Contains("FAILED"))))
			{
				labelOverallStatusValue.Text = "FINISHED";
				labelOverallStatusValue.ForeColor = System.Drawing.Color.DarkGreen;

                // With no reboot box checked but at least one step selected, the result becomes a
                // red bold pending-reboot notice instead of the green FINISHED.
                if ((!checkBoxRebootZaa.Checked) && !(checkBoxRebootZesm.Checked) && !(checkBoxRebootZfde.Checked))
				{
	                if ( (checkBoxUninstallZAA.Checked == true) || (checkBoxUninstallZESM.Checked == true) || (checkBoxUninstallZFDE.Checked == true) )
	                {
						labelOverallStatusValue.Text = "FINISHED - Pending REBOOT.";
						labelOverallStatusValue.ForeColor = System.Drawing.Color.Red;
						labelOverallStatusValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Bold);
	                }
				}
			}
			else
			{
				labelOverallStatusValue.Text = "FAILED";
				labelOverallStatusValue.ForeColor = System.Drawing.Color.DarkRed;
			}

			this.Refresh();

			// Offers the reboot when any reboot box is checked and the matching step's label does
			// not contain FAILED.
			if ((checkBoxRebootZaa.Checked && !(labelZaaStatusState.Text.Contains("FAILED"))) || (checkBoxRebootZesm.Checked && !(labelZesmStatusState.Text.Contains("FAILED"))) || (checkBoxRebootZfde.Checked && !(labelZfdeStatusState.Text.Contains("FAILED"))))
			{
				DialogResult difolder = DialogResult.None;
				try
				{
					// ServiceNotification shows the box on the active desktop; any exception while
					// showing it is caught and leaves difolder at None, which means no reboot.
					difolder = MessageBox.Show("The ZENworks Clean-up Tool has completed and requires a reboot.  Hit \"OK\" to reboot now or \"CANCEL\" to reboot manually on your own", "ZENworks Clean-up Tool - COMPLETE", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				}
				catch (Exception ex)
				{
					String test = String.Format("Error building dialog box: {0}", ex);
				}
				// Reset so only the shutdown call can change it from here on; its value is not
				// read again in this method.
				result = 0;

				if (difolder == DialogResult.OK)
				{
					// Runs shutdown through cmd.exe in the system folder: -r restarts, -f forces
					// running programs to close and -t 30 delays the restart by 30 seconds.
					result = CleanupTool.ExecuteCommand(Environment.SystemDirectory + @"\cmd.exe", "/C shutdown -r -f -t 30", 21600000, 0, false);
				}
                buttonStart.Enabled = true;
			}

            // The dialog's close button is enabled only now, after every step has returned.
            frmStatus.buttonStatusDialogClose.Enabled = true;

            //ensure the status labels reflect what we're expecting...
            if (checkBoxUninstallZAA.Checked == false)
            {
                // Unchecked steps change from "Skipping..." to "Skipped..." in the dialog, so it
                // shows the final state.
                frmStatus.labelStatusDialogZAAState.Text = "Skipped...";
            }

            if (checkBoxUninstallZESM.Checked == false)
            {
                frmStatus.labelStatusDialogZESMState.Text = "Skipped...";
            }

            if (checkBoxUninstallZFDE.Checked == false)
            {
                frmStatus.labelStatusDialogZFDEState.Text = "Skipped...";
            }

            /* show the status dialog on exit if not already showing. */
            if (checkBoxShowStatusDialog.Checked == true)
            {
                // Shown here even when hideStatus kept it hidden during the run, as long as the
                // show-status box is checked; calling Show on a form that is already visible just
                // brings it forward.
                frmStatus.Show();
                frmStatus.BringToFront();
            }

			// A switch on a bool with only a false case: when no reboot box is checked and some
			// step was selected, a message asks for a manual reboot, and its OK/Cancel result is
			// ignored.
			switch (checkBoxRebootZaa.Checked || checkBoxRebootZesm.Checked || checkBoxRebootZfde.Checked)
			{
	            case false:
	                if ((checkBoxUninstallZAA.Checked) || (checkBoxUninstallZESM.Checked) || (checkBoxUninstallZFDE.Checked))
	                {
						try
						{
							MessageBox.Show("The ZENworks Clean-up Tool has completed and requires a reboot to clean-up some residual files and folders.  Please reboot manually to complete the clean-up process entirely.", "ZENworks Clean-up Tool - COMPLETE", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
						}
						catch (Exception ex)
						{
							String test = String.Format("Error building dialog box: {0}", ex);
						}
	                }
	                break;
            }

			// Restores both buttons and CanClose; this is reached only when no exception escaped
			// the steps above.
			buttonStart.Enabled = true;
			buttonStart.Visible = true;
			buttonClose.Enabled = true;
			buttonClose.Visible = true;
			CanClose = true;
		}

        #endregion
        #region"checkBoxUninstallZAA"

        /// <summary>
        /// Checking the agent box checks both other steps, and unchecking it unchecks both. Each
        /// Checked assignment that changes a value raises that box's CheckedChanged handler, which
        /// then updates its own group boxes.
        /// </summary>
        private void checkBoxUninstallZAA_CheckedChanged(object sender, System.EventArgs e)
		{
			if (checkBoxUninstallZAA.Checked == true)
			{
				groupBoxZAA.Enabled = true;
                checkBoxUninstallZFDE.Checked = true;
				checkBoxUninstallZESM.Checked = true;
			}
			if (checkBoxUninstallZAA.Checked == false)
			{
				groupBoxZAA.Enabled = false;
				// The order matters: the ZFDE handler re-checks ZFDE while ZESM is still checked,
				// so unchecking ZFDE first would leave it checked once ZESM is cleared.
				checkBoxUninstallZESM.Checked = false;
                checkBoxUninstallZFDE.Checked = false;
            }
        }
        #endregion
        #region "checkBoxUninstallZFD"
        /// <summary>
        /// Keeps encryption selected while the security box is checked: unchecking it then
        /// re-checks it at once, which raises this handler again. The authentication group stays
        /// enabled while either box is checked.
        /// </summary>
        private void checkBoxUninstallZFDE_CheckedChanged(object sender, System.EventArgs e)
        {
            if (checkBoxUninstallZESM.Checked == true)
            {
                checkBoxUninstallZFDE.Checked = true;
            }

            if (checkBoxUninstallZFDE.Checked == true)
            {
                groupBoxZFDE.Enabled = true;
                groupBoxAuthenticationParams.Enabled = true;
            }
            if (checkBoxUninstallZFDE.Checked == false)
            {
                groupBoxZFDE.Enabled = false;
            }
            // Disabled only when neither step needs credentials, the same rule the constructor
            // applies.
            if ((checkBoxUninstallZESM.Checked == false) && (checkBoxUninstallZFDE.Checked == false))
            {
                groupBoxAuthenticationParams.Enabled = false;
            }
        }
		#endregion
		#region "radioButtonUninstallZESM"
		/// <summary>
		/// Keeps the nesting from the other side: while the agent box is checked, this box cannot
		/// stay unchecked, and checking it also checks encryption. For example, with the agent
		/// checked, unchecking this box sets it back to true, raising this handler again, which
		/// re-enables the ZESM group.
		/// </summary>
		private void checkBoxUninstallZESM_CheckedChanged(object sender, System.EventArgs e)
		{

			if (checkBoxUninstallZAA.Checked == true)
			{
				checkBoxUninstallZESM.Checked = true;
                checkBoxUninstallZFDE.Checked = true;
			}

			if (checkBoxUninstallZESM.Checked == true)
			{
                checkBoxUninstallZFDE.Checked = true;
                groupBoxZESM.Enabled = true;
				groupBoxAuthenticationParams.Enabled = true;
			}
			if (checkBoxUninstallZESM.Checked == false)
			{
				groupBoxZESM.Enabled = false;
			}
			if ((checkBoxUninstallZESM.Checked == false) && (checkBoxUninstallZFDE.Checked == false))
			{
				groupBoxAuthenticationParams.Enabled = false;
			}
        }
        #endregion
        #region "buttonGenerateBatchFile"

        private void buttonGenerateBatchFile_Click(object sender, EventArgs e)
        {
            // The executable name and the switches are joined into one line; each switch carries
            // its own leading space.
            string arguments = "ZENworksCleanupTool.exe";
            string commandParams = string.Empty;

            if (checkBoxUninstallZAA.Checked == true)
            {
                // The batch line selects the agent with -unZaa, followed by its option flags in
                // the order vanish, casa, restoreGina, silent.
                commandParams += " -unZaa";
                if (checkBoxVanish.Checked == true) {
                    commandParams += " -vanish";
                }

                if (checkBoxCASA.Checked == true) {
                    commandParams += " -casa";
                }

                if (checkBoxGina.Checked == true) {
                    commandParams += " -restoreGina";
                }

                if (checkBoxSilent.Checked == true) {
                    commandParams += " -silent";
                }

            }

            // Security and encryption options are written once for both steps; -hideAuthDialog and
            // -hideStatusDialog are added when their boxes are unchecked.
            if ((checkBoxUninstallZESM.Checked == true) || (checkBoxUninstallZFDE.Checked == true))
            {
                if (checkBoxUninstallZESM.Checked == true) {
                    commandParams += " -unZesm";
                }
                if (checkBoxShowAuthDialogs.Checked == false) {
                    commandParams += " -hideAuthDialog";
                }
                if (checkBoxShowEncryptedDataWarning.Checked == true) {
                    commandParams += " -showEncryptedDataWarning";
                }
                if (checkBoxShowStatusDialog.Checked == false)
                {
                    commandParams += " -hideStatusDialog";
                }
                if (checkBoxUninstallZFDE.Checked == true) {
                    commandParams += " -unZfde";
                }
            }

            // A single -reboot switch stands for all three reboot boxes.
            if ((checkBoxRebootZaa.Checked == true) || (checkBoxRebootZesm.Checked == true) || (checkBoxRebootZfde.Checked == true))
            {
                commandParams += " -reboot";
            }

            // The log path is quoted and loses its trailing backslash, so "C:\Tools\" is written
            // as -logPath "C:\Tools" and no backslash sits before the closing quote.
            if (string.IsNullOrEmpty((textBoxZaaLogFilePath.Text ?? string.Empty).Trim()) == false)
            {
                commandParams = String.Format("{0} -logPath \"{1}\"", commandParams, textBoxZaaLogFilePath.Text.Trim().TrimEnd('\\'));
            }

            // The group is enabled exactly when the security or encryption box is checked, so
            // credentials are written only for runs that use them; each value is wrapped in double
            // quotes so values with spaces stay single arguments.
            if (groupBoxAuthenticationParams.Enabled == true)
            {
                if ((checkBoxUninstallZESM.Checked == true) || (checkBoxUninstallZFDE.Checked == true))
                {
                    if (checkBoxShowAuthDialogs.Checked == true) {
                        commandParams += " -showAuthFailureDialog";
                    }

                    // With key K, password P and client C, this appends -support "K" "P" "C", the
                    // same order the run passes to PerformCommand.
                    if (radioButtonUseSupportKey.Checked == true) {
                        commandParams = String.Format("{0} -support \"{1}\" \"{2}\" \"{3}\"", commandParams, textboxSupportKey.Text, textboxSupportPassword.Text, textboxSupportClient.Text);
                    }
                    if (radioButtonUserAdminPwd.Checked == true) {
                        commandParams = String.Format("{0} -chkUninstallPassword \"{1}\"", commandParams, textBoxAdministrativePassword.Text);
                    }
                }
            }

            // The second argument, false, makes StreamWriter overwrite an existing file; a missing
            // folder or an invalid path throws here, and nothing is written.
            using (StreamWriter outputFile = new StreamWriter(textBoxBatchFilePath.Text, false))
            {
                // now write the passed text to the file.
                outputFile.WriteLine(arguments + commandParams);
            }

        }
        #endregion
        #region "buttonBrowseBatchFile"

        /// <summary>
        /// Only a folder is chosen and the fixed file name is appended, so a custom file name typed
        /// earlier in the text box is replaced.
        /// </summary>
        private void buttonBrowseBatchFile_Click(object sender, EventArgs e)
        {
            folderBrowserDialogBatchFilePath.ShowDialog();
            if (string.IsNullOrEmpty(folderBrowserDialogBatchFilePath.SelectedPath) == false)
            {
                textBoxBatchFilePath.Text = Path.Combine(folderBrowserDialogBatchFilePath.SelectedPath, "Start_ZENCleanUp.bat");
            }
            this.Refresh();
        }
        #endregion
        #region"radioButtonUseSupportKey"

        private void radioButtonUseSupportKey_CheckedChanged(object sender, System.EventArgs e)
		{
			// Both radios sit in the same group box, so Windows Forms already unchecks the other
			// one; the handler also sets it explicitly and switches which credential group is
			// enabled.
			if (radioButtonUseSupportKey.Checked == true)
			{
				groupBoxSupportKeyInformation.Enabled = true;
                radioButtonUserAdminPwd.Checked = false;
                groupBoxUninstallPassword.Enabled = false;
			}
			else
			{
				groupBoxSupportKeyInformation.Enabled = false;
                radioButtonUserAdminPwd.Checked = true;
                groupBoxUninstallPassword.Enabled = true;
			}
		}
		#endregion
        #region "radioButtonUp.Pw"

        private void radioButtonUserAdminPwd_CheckedChanged(object sender, System.EventArgs e)
		{
			// Mirrors the support-key handler for the password radio, so whichever radio ends up
			// checked decides which credential group is enabled.
			if (this.radioButtonUserAdminPwd.Checked == true)
			{
                groupBoxUninstallPassword.Enabled = true;
                radioButtonUseSupportKey.Checked = false;
                groupBoxSupportKeyInformation.Enabled = false;
            }
			else
			{
                groupBoxSupportKeyInformation.Enabled = false;
                radioButtonUseSupportKey.Checked = true;
                groupBoxSupportKeyInformation.Enabled = true;
            }
		}
		#endregion

		#region "Dispose"
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
	        // Disposes the designer container, which owns the tooltip, only on a Dispose call and
	        // not during finalization.
	        if (disposing == true)
	        {
		        if (components != null == true)
		        {
			        components.Dispose();
		        }
	        }
	        base.Dispose(disposing);
        }
        #endregion
        #region "Windows Form Designer generated code"

        // Required method for Designer support - do not modify
        // the contents of this method with the code editor.

        public void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CleanupToolForm));
            this.buttonStart = new System.Windows.Forms.Button();
            this.groupBoxZAA = new System.Windows.Forms.GroupBox();
            this.checkBoxRebootZaa = new System.Windows.Forms.CheckBox();
            this.checkBoxGina = new System.Windows.Forms.CheckBox();
            this.checkBoxCASA = new System.Windows.Forms.CheckBox();
            this.checkBoxVanish = new System.Windows.Forms.CheckBox();
            this.checkBoxSilent = new System.Windows.Forms.CheckBox();
            this.buttonClose = new System.Windows.Forms.Button();
            this.folderBrowserDialogZaaLogPath = new System.Windows.Forms.FolderBrowserDialog();
            this.groupBoxZESM = new System.Windows.Forms.GroupBox();
            this.checkBoxSilentZESM = new System.Windows.Forms.CheckBox();
            this.checkBoxRebootZesm = new System.Windows.Forms.CheckBox();
            this.checkBoxUninstallZESM = new System.Windows.Forms.CheckBox();
            this.checkBoxUninstallZAA = new System.Windows.Forms.CheckBox();
            this.labelStatus = new System.Windows.Forms.Label();
            this.labelZaaStatusState = new System.Windows.Forms.Label();
            this.labelZesmStatus = new System.Windows.Forms.Label();
            this.labelZesmStatusState = new System.Windows.Forms.Label();
            this.checkBoxUninstallZFDE = new System.Windows.Forms.CheckBox();
            this.labelZfdeStatus = new System.Windows.Forms.Label();
            this.labelZfdeStatusState = new System.Windows.Forms.Label();
            this.groupBoxZFDE = new System.Windows.Forms.GroupBox();
            this.checkBoxShowEncryptedDataWarning = new System.Windows.Forms.CheckBox();
            this.checkBoxSilentZFDE = new System.Windows.Forms.CheckBox();
            this.checkBoxRebootZfde = new System.Windows.Forms.CheckBox();
            this.groupBoxAuthenticationParams = new System.Windows.Forms.GroupBox();
            this.radioButtonUserAdminPwd = new System.Windows.Forms.RadioButton();
            this.radioButtonUseSupportKey = new System.Windows.Forms.RadioButton();
            this.groupBoxUninstallPassword = new System.Windows.Forms.GroupBox();
            this.textBoxAdministrativePassword = new System.Windows.Forms.TextBox();
            this.labelAdministrativePassword = new System.Windows.Forms.Label();
            this.groupBoxSupportKeyInformation = new System.Windows.Forms.GroupBox();
            this.textboxSupportKey = new System.Windows.Forms.TextBox();
            this.Key_Label = new System.Windows.Forms.Label();
            this.textboxSupportClient = new System.Windows.Forms.TextBox();
            this.Client_Label = new System.Windows.Forms.Label();
            this.Password_Label = new System.Windows.Forms.Label();
            this.textboxSupportPassword = new System.Windows.Forms.TextBox();
            this.checkBoxShowAuthDialogs = new System.Windows.Forms.CheckBox();
            this.richTextBoxWarningOnAuthentication = new System.Windows.Forms.RichTextBox();
            this.labelOverallStatus = new System.Windows.Forms.Label();
            this.labelOverallStatusValue = new System.Windows.Forms.Label();
            this.checkBoxShowStatusDialog = new System.Windows.Forms.CheckBox();
            this.groupBoxCleanupToolLogPath = new System.Windows.Forms.GroupBox();
            this.buttonBrowseLogFilePath = new System.Windows.Forms.Button();
            this.textBoxZaaLogFilePath = new System.Windows.Forms.TextBox();
            this.groupBoxBatchFilePath = new System.Windows.Forms.GroupBox();
            this.buttonGenerateBatchFile = new System.Windows.Forms.Button();
            this.textBoxBatchFilePath = new System.Windows.Forms.TextBox();
            this.buttonBrowseBatchFile = new System.Windows.Forms.Button();
            this.folderBrowserDialogBatchFilePath = new System.Windows.Forms.FolderBrowserDialog();
            this.toolTipAdministrativePassword = new System.Windows.Forms.ToolTip(this.components);
            this.groupBoxZAA.SuspendLayout();
            this.groupBoxZESM.SuspendLayout();
            this.groupBoxZFDE.SuspendLayout();
            this.groupBoxAuthenticationParams.SuspendLayout();
            this.groupBoxUninstallPassword.SuspendLayout();
            this.groupBoxSupportKeyInformation.SuspendLayout();
            this.groupBoxCleanupToolLogPath.SuspendLayout();
            this.groupBoxBatchFilePath.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonStart
            // 
            resources.ApplyResources(this.buttonStart, "buttonStart");
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // groupBoxZAA
            // 
            this.groupBoxZAA.Controls.Add(this.checkBoxRebootZaa);
            this.groupBoxZAA.Controls.Add(this.checkBoxGina);
            this.groupBoxZAA.Controls.Add(this.checkBoxCASA);
            this.groupBoxZAA.Controls.Add(this.checkBoxVanish);
            this.groupBoxZAA.Controls.Add(this.checkBoxSilent);
            resources.ApplyResources(this.groupBoxZAA, "groupBoxZAA");
            this.groupBoxZAA.Name = "groupBoxZAA";
            this.groupBoxZAA.TabStop = false;
            // 
            // checkBoxRebootZaa
            // 
            resources.ApplyResources(this.checkBoxRebootZaa, "checkBoxRebootZaa");
            this.checkBoxRebootZaa.Name = "checkBoxRebootZaa";
            this.checkBoxRebootZaa.UseVisualStyleBackColor = true;
            // 
            // checkBoxGina
            // 
            this.checkBoxGina.Checked = true;
            this.checkBoxGina.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.checkBoxGina, "checkBoxGina");
            this.checkBoxGina.Name = "checkBoxGina";
            this.checkBoxGina.UseVisualStyleBackColor = true;
            // 
            // checkBoxCASA
            // 
            this.checkBoxCASA.Checked = true;
            this.checkBoxCASA.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.checkBoxCASA, "checkBoxCASA");
            this.checkBoxCASA.Name = "checkBoxCASA";
            this.checkBoxCASA.UseVisualStyleBackColor = true;
            // 
            // checkBoxVanish
            // 
            this.checkBoxVanish.Checked = true;
            this.checkBoxVanish.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.checkBoxVanish, "checkBoxVanish");
            this.checkBoxVanish.Name = "checkBoxVanish";
            this.checkBoxVanish.UseVisualStyleBackColor = true;
            // 
            // checkBoxSilent
            // 
            this.checkBoxSilent.Checked = true;
            this.checkBoxSilent.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.checkBoxSilent, "checkBoxSilent");
            this.checkBoxSilent.Name = "checkBoxSilent";
            this.checkBoxSilent.UseVisualStyleBackColor = true;
            // 
            // buttonClose
            // 
            resources.ApplyResources(this.buttonClose, "buttonClose");
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // groupBoxZESM
            // 
            this.groupBoxZESM.Controls.Add(this.checkBoxSilentZESM);
            this.groupBoxZESM.Controls.Add(this.checkBoxRebootZesm);
            resources.ApplyResources(this.groupBoxZESM, "groupBoxZESM");
            this.groupBoxZESM.Name = "groupBoxZESM";
            this.groupBoxZESM.TabStop = false;
            // 
            // checkBoxSilentZESM
            // 
            resources.ApplyResources(this.checkBoxSilentZESM, "checkBoxSilentZESM");
            this.checkBoxSilentZESM.Checked = true;
            this.checkBoxSilentZESM.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSilentZESM.Name = "checkBoxSilentZESM";
            this.checkBoxSilentZESM.UseVisualStyleBackColor = true;
            // 
            // checkBoxRebootZesm
            // 
            resources.ApplyResources(this.checkBoxRebootZesm, "checkBoxRebootZesm");
            this.checkBoxRebootZesm.Name = "checkBoxRebootZesm";
            this.checkBoxRebootZesm.UseVisualStyleBackColor = true;
            // 
            // checkBoxUninstallZESM
            // 
            resources.ApplyResources(this.checkBoxUninstallZESM, "checkBoxUninstallZESM");
            this.checkBoxUninstallZESM.Name = "checkBoxUninstallZESM";
            this.checkBoxUninstallZESM.UseVisualStyleBackColor = true;
            this.checkBoxUninstallZESM.CheckedChanged += new System.EventHandler(this.checkBoxUninstallZESM_CheckedChanged);
            // 
            // checkBoxUninstallZAA
            // 
            resources.ApplyResources(this.checkBoxUninstallZAA, "checkBoxUninstallZAA");
            this.checkBoxUninstallZAA.Name = "checkBoxUninstallZAA";
            this.checkBoxUninstallZAA.UseVisualStyleBackColor = true;
            this.checkBoxUninstallZAA.CheckedChanged += new System.EventHandler(this.checkBoxUninstallZAA_CheckedChanged);
            // 
            // labelStatus
            // 
            resources.ApplyResources(this.labelStatus, "labelStatus");
            this.labelStatus.Name = "labelStatus";
            // 
            // labelZaaStatusState
            // 
            resources.ApplyResources(this.labelZaaStatusState, "labelZaaStatusState");
            this.labelZaaStatusState.Name = "labelZaaStatusState";
            // 
            // labelZesmStatus
            // 
            resources.ApplyResources(this.labelZesmStatus, "labelZesmStatus");
            this.labelZesmStatus.Name = "labelZesmStatus";
            // 
            // labelZesmStatusState
            // 
            resources.ApplyResources(this.labelZesmStatusState, "labelZesmStatusState");
            this.labelZesmStatusState.Name = "labelZesmStatusState";
            // 
            // checkBoxUninstallZFDE
            // 
            resources.ApplyResources(this.checkBoxUninstallZFDE, "checkBoxUninstallZFDE");
            this.checkBoxUninstallZFDE.Name = "checkBoxUninstallZFDE";
            this.checkBoxUninstallZFDE.UseVisualStyleBackColor = true;
            this.checkBoxUninstallZFDE.CheckedChanged += new System.EventHandler(this.checkBoxUninstallZFDE_CheckedChanged);
            // 
            // labelZfdeStatus
            // 
            resources.ApplyResources(this.labelZfdeStatus, "labelZfdeStatus");
            this.labelZfdeStatus.Name = "labelZfdeStatus";
            // 
            // labelZfdeStatusState
            // 
            resources.ApplyResources(this.labelZfdeStatusState, "labelZfdeStatusState");
            this.labelZfdeStatusState.Name = "labelZfdeStatusState";
            // 
            // groupBoxZFDE
            // 
            this.groupBoxZFDE.Controls.Add(this.checkBoxShowEncryptedDataWarning);
            this.groupBoxZFDE.Controls.Add(this.checkBoxSilentZFDE);
            this.groupBoxZFDE.Controls.Add(this.checkBoxRebootZfde);
            resources.ApplyResources(this.groupBoxZFDE, "groupBoxZFDE");
            this.groupBoxZFDE.Name = "groupBoxZFDE";
            this.groupBoxZFDE.TabStop = false;
            // 
            // checkBoxShowEncryptedDataWarning
            // 
            resources.ApplyResources(this.checkBoxShowEncryptedDataWarning, "checkBoxShowEncryptedDataWarning");
            this.checkBoxShowEncryptedDataWarning.Checked = true;
            this.checkBoxShowEncryptedDataWarning.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxShowEncryptedDataWarning.Name = "checkBoxShowEncryptedDataWarning";
            this.checkBoxShowEncryptedDataWarning.UseVisualStyleBackColor = true;
            // 
            // checkBoxSilentZFDE
            // 
            resources.ApplyResources(this.checkBoxSilentZFDE, "checkBoxSilentZFDE");
            this.checkBoxSilentZFDE.Checked = true;
            this.checkBoxSilentZFDE.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSilentZFDE.Name = "checkBoxSilentZFDE";
            this.checkBoxSilentZFDE.UseVisualStyleBackColor = true;
            // 
            // checkBoxRebootZfde
            // 
            resources.ApplyResources(this.checkBoxRebootZfde, "checkBoxRebootZfde");
            this.checkBoxRebootZfde.Name = "checkBoxRebootZfde";
            this.checkBoxRebootZfde.UseVisualStyleBackColor = true;
            // 
            // groupBoxAuthenticationParams
            // 
            this.groupBoxAuthenticationParams.Controls.Add(this.radioButtonUserAdminPwd);
            this.groupBoxAuthenticationParams.Controls.Add(this.radioButtonUseSupportKey);
            this.groupBoxAuthenticationParams.Controls.Add(this.groupBoxUninstallPassword);
            this.groupBoxAuthenticationParams.Controls.Add(this.groupBoxSupportKeyInformation);
            this.groupBoxAuthenticationParams.Controls.Add(this.checkBoxShowAuthDialogs);
            this.groupBoxAuthenticationParams.Controls.Add(this.richTextBoxWarningOnAuthentication);
            resources.ApplyResources(this.groupBoxAuthenticationParams, "groupBoxAuthenticationParams");
            this.groupBoxAuthenticationParams.Name = "groupBoxAuthenticationParams";
            this.groupBoxAuthenticationParams.TabStop = false;
            // 
            // radioButtonUserAdminPwd
            // 
            resources.ApplyResources(this.radioButtonUserAdminPwd, "radioButtonUserAdminPwd");
            this.radioButtonUserAdminPwd.Name = "radioButtonUserAdminPwd";
            this.radioButtonUserAdminPwd.UseVisualStyleBackColor = true;
            this.radioButtonUserAdminPwd.CheckedChanged += new System.EventHandler(this.radioButtonUserAdminPwd_CheckedChanged);
            // 
            // radioButtonUseSupportKey
            // 
            resources.ApplyResources(this.radioButtonUseSupportKey, "radioButtonUseSupportKey");
            this.radioButtonUseSupportKey.Checked = true;
            this.radioButtonUseSupportKey.Name = "radioButtonUseSupportKey";
            this.radioButtonUseSupportKey.TabStop = true;
            this.radioButtonUseSupportKey.UseVisualStyleBackColor = true;
            this.radioButtonUseSupportKey.CheckedChanged += new System.EventHandler(this.radioButtonUseSupportKey_CheckedChanged);
            // 
            // groupBoxUninstallPassword
            // 
            this.groupBoxUninstallPassword.Controls.Add(this.textBoxAdministrativePassword);
            this.groupBoxUninstallPassword.Controls.Add(this.labelAdministrativePassword);
            resources.ApplyResources(this.groupBoxUninstallPassword, "groupBoxUninstallPassword");
            this.groupBoxUninstallPassword.Name = "groupBoxUninstallPassword";
            this.groupBoxUninstallPassword.TabStop = false;
            // 
            // textBoxAdministrativePassword
            // 
            resources.ApplyResources(this.textBoxAdministrativePassword, "textBoxAdministrativePassword");
            this.textBoxAdministrativePassword.Name = "textBoxAdministrativePassword";
            this.toolTipAdministrativePassword.SetToolTip(this.textBoxAdministrativePassword, resources.GetString("textBoxAdministrativePassword.ToolTip"));
            this.textBoxAdministrativePassword.UseSystemPasswordChar = true;
            // 
            // labelAdministrativePassword
            // 
            resources.ApplyResources(this.labelAdministrativePassword, "labelAdministrativePassword");
            this.labelAdministrativePassword.BackColor = System.Drawing.Color.Transparent;
            this.labelAdministrativePassword.Name = "labelAdministrativePassword";
            this.toolTipAdministrativePassword.SetToolTip(this.labelAdministrativePassword, resources.GetString("labelAdministrativePassword.ToolTip"));
            // 
            // groupBoxSupportKeyInformation
            // 
            this.groupBoxSupportKeyInformation.Controls.Add(this.textboxSupportKey);
            this.groupBoxSupportKeyInformation.Controls.Add(this.Key_Label);
            this.groupBoxSupportKeyInformation.Controls.Add(this.textboxSupportClient);
            this.groupBoxSupportKeyInformation.Controls.Add(this.Client_Label);
            this.groupBoxSupportKeyInformation.Controls.Add(this.Password_Label);
            this.groupBoxSupportKeyInformation.Controls.Add(this.textboxSupportPassword);
            resources.ApplyResources(this.groupBoxSupportKeyInformation, "groupBoxSupportKeyInformation");
            this.groupBoxSupportKeyInformation.Name = "groupBoxSupportKeyInformation";
            this.groupBoxSupportKeyInformation.TabStop = false;
            // 
            // textboxSupportKey
            // 
            resources.ApplyResources(this.textboxSupportKey, "textboxSupportKey");
            this.textboxSupportKey.Name = "textboxSupportKey";
            // 
            // Key_Label
            // 
            resources.ApplyResources(this.Key_Label, "Key_Label");
            this.Key_Label.BackColor = System.Drawing.Color.Transparent;
            this.Key_Label.Name = "Key_Label";
            // 
            // textboxSupportClient
            // 
            resources.ApplyResources(this.textboxSupportClient, "textboxSupportClient");
            this.textboxSupportClient.Name = "textboxSupportClient";
            this.textboxSupportClient.UseSystemPasswordChar = true;
            // 
            // Client_Label
            // 
            resources.ApplyResources(this.Client_Label, "Client_Label");
            this.Client_Label.BackColor = System.Drawing.Color.Transparent;
            this.Client_Label.Name = "Client_Label";
            // 
            // Password_Label
            // 
            resources.ApplyResources(this.Password_Label, "Password_Label");
            this.Password_Label.BackColor = System.Drawing.Color.Transparent;
            this.Password_Label.Name = "Password_Label";
            // 
            // textboxSupportPassword
            // 
            resources.ApplyResources(this.textboxSupportPassword, "textboxSupportPassword");
            this.textboxSupportPassword.Name = "textboxSupportPassword";
            this.textboxSupportPassword.UseSystemPasswordChar = true;
            // 
            // checkBoxShowAuthDialogs
            // 
            this.checkBoxShowAuthDialogs.Checked = true;
            this.checkBoxShowAuthDialogs.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.checkBoxShowAuthDialogs, "checkBoxShowAuthDialogs");
            this.checkBoxShowAuthDialogs.Name = "checkBoxShowAuthDialogs";
            this.checkBoxShowAuthDialogs.UseVisualStyleBackColor = true;
            // 
            // richTextBoxWarningOnAuthentication
            // 
            resources.ApplyResources(this.richTextBoxWarningOnAuthentication, "richTextBoxWarningOnAuthentication");
            this.richTextBoxWarningOnAuthentication.Name = "richTextBoxWarningOnAuthentication";
            // 
            // labelOverallStatus
            // 
            resources.ApplyResources(this.labelOverallStatus, "labelOverallStatus");
            this.labelOverallStatus.Name = "labelOverallStatus";
            // 
            // labelOverallStatusValue
            // 
            resources.ApplyResources(this.labelOverallStatusValue, "labelOverallStatusValue");
            this.labelOverallStatusValue.Name = "labelOverallStatusValue";
            // 
            // checkBoxShowStatusDialog
            // 
            resources.ApplyResources(this.checkBoxShowStatusDialog, "checkBoxShowStatusDialog");
            this.checkBoxShowStatusDialog.Checked = true;
            this.checkBoxShowStatusDialog.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxShowStatusDialog.Name = "checkBoxShowStatusDialog";
            this.checkBoxShowStatusDialog.UseVisualStyleBackColor = true;
            // 
            // groupBoxCleanupToolLogPath
            // 
            this.groupBoxCleanupToolLogPath.Controls.Add(this.buttonBrowseLogFilePath);
            this.groupBoxCleanupToolLogPath.Controls.Add(this.textBoxZaaLogFilePath);
            resources.ApplyResources(this.groupBoxCleanupToolLogPath, "groupBoxCleanupToolLogPath");
            this.groupBoxCleanupToolLogPath.Name = "groupBoxCleanupToolLogPath";
            this.groupBoxCleanupToolLogPath.TabStop = false;
            // 
            // buttonBrowseLogFilePath
            // 
            resources.ApplyResources(this.buttonBrowseLogFilePath, "buttonBrowseLogFilePath");
            this.buttonBrowseLogFilePath.Name = "buttonBrowseLogFilePath";
            this.buttonBrowseLogFilePath.UseVisualStyleBackColor = true;
            this.buttonBrowseLogFilePath.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // textBoxZaaLogFilePath
            // 
            resources.ApplyResources(this.textBoxZaaLogFilePath, "textBoxZaaLogFilePath");
            this.textBoxZaaLogFilePath.Name = "textBoxZaaLogFilePath";
            // 
            // groupBoxBatchFilePath
            // 
            this.groupBoxBatchFilePath.Controls.Add(this.buttonGenerateBatchFile);
            this.groupBoxBatchFilePath.Controls.Add(this.textBoxBatchFilePath);
            this.groupBoxBatchFilePath.Controls.Add(this.buttonBrowseBatchFile);
            resources.ApplyResources(this.groupBoxBatchFilePath, "groupBoxBatchFilePath");
            this.groupBoxBatchFilePath.Name = "groupBoxBatchFilePath";
            this.groupBoxBatchFilePath.TabStop = false;
            // 
            // buttonGenerateBatchFile
            // 
            resources.ApplyResources(this.buttonGenerateBatchFile, "buttonGenerateBatchFile");
            this.buttonGenerateBatchFile.Name = "buttonGenerateBatchFile";
            this.buttonGenerateBatchFile.UseVisualStyleBackColor = true;
            this.buttonGenerateBatchFile.Click += new System.EventHandler(this.buttonGenerateBatchFile_Click);
            // 
            // textBoxBatchFilePath
            // 
            resources.ApplyResources(this.textBoxBatchFilePath, "textBoxBatchFilePath");
            this.textBoxBatchFilePath.Name = "textBoxBatchFilePath";
            // 
            // buttonBrowseBatchFile
            // 
            resources.ApplyResources(this.buttonBrowseBatchFile, "buttonBrowseBatchFile");
            this.buttonBrowseBatchFile.Name = "buttonBrowseBatchFile";
            this.buttonBrowseBatchFile.UseVisualStyleBackColor = true;
            this.buttonBrowseBatchFile.Click += new System.EventHandler(this.buttonBrowseBatchFile_Click);
            // 
            // toolTipAdministrativePassword
            // 
            this.toolTipAdministrativePassword.IsBalloon = true;
            this.toolTipAdministrativePassword.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.toolTipAdministrativePassword.ToolTipTitle = "Administrative Password Details:";
            // 
            // CleanupToolForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBoxBatchFilePath);
            this.Controls.Add(this.groupBoxCleanupToolLogPath);
            this.Controls.Add(this.checkBoxShowStatusDialog);
            this.Controls.Add(this.labelOverallStatusValue);
            this.Controls.Add(this.labelOverallStatus);
            this.Controls.Add(this.groupBoxAuthenticationParams);
            this.Controls.Add(this.groupBoxZFDE);
            this.Controls.Add(this.labelZfdeStatusState);
            this.Controls.Add(this.labelZfdeStatus);
            this.Controls.Add(this.checkBoxUninstallZFDE);
            this.Controls.Add(this.labelZesmStatusState);
            this.Controls.Add(this.labelZesmStatus);
            this.Controls.Add(this.labelZaaStatusState);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.checkBoxUninstallZAA);
            this.Controls.Add(this.checkBoxUninstallZESM);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.groupBoxZESM);
            this.Controls.Add(this.groupBoxZAA);
            this.Controls.Add(this.buttonStart);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Name = "CleanupToolForm";
            this.groupBoxZAA.ResumeLayout(false);
            this.groupBoxZESM.ResumeLayout(false);
            this.groupBoxZESM.PerformLayout();
            this.groupBoxZFDE.ResumeLayout(false);
            this.groupBoxZFDE.PerformLayout();
            this.groupBoxAuthenticationParams.ResumeLayout(false);
            this.groupBoxAuthenticationParams.PerformLayout();
            this.groupBoxUninstallPassword.ResumeLayout(false);
            this.groupBoxUninstallPassword.PerformLayout();
            this.groupBoxSupportKeyInformation.ResumeLayout(false);
            this.groupBoxSupportKeyInformation.PerformLayout();
            this.groupBoxCleanupToolLogPath.ResumeLayout(false);
            this.groupBoxCleanupToolLogPath.PerformLayout();
            this.groupBoxBatchFilePath.ResumeLayout(false);
            this.groupBoxBatchFilePath.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
    }
}
