/*
 * Shows the state of the three agent components. The state labels are public, so other forms can
 * set their text. Closing is refused while CleanupToolForm.CanClose is false. When the dialog does
 * close, its owner form is activated and brought back to the front.
 */
using System;
using System.Windows.Forms;
using DALTALIX;

namespace ZENworksCleanupTool
{
    public partial class StatusDialog : Form
    {
        /// <summary>
        /// constructor for status dialog. not much to do since all we are dealing with is the main form
        /// status bar text
        /// </summary>
        public StatusDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// On close, make sure to bring the main dialog back to the front and activate it
        /// </summary>
        /// <param name="e">EventArgs - not used</param>
        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            //reactivate the main form and bring it to front
            if (this.Owner != null)
            {
                // Owner is null when the dialog was shown without one, and then nothing is
                // reactivated.
                this.Owner.Activate();
                this.Owner.BringToFront();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancel is set before base.OnClosing raises the Closing event, so any handler sees
            // the refusal and can still change it.
            e.Cancel = !CleanupToolForm.CanClose;

            base.OnClosing(e);
        }

        /// <summary>
        /// close the dialog
        /// </summary>
        /// <param name="sender">object - not used</param>
        /// <param name="e">EventArgs - not used</param>
        private void buttonStatusDialogClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// when this form is loaded, activate it and bring it to the front
        /// </summary>
        /// <param name="sender">object - not used</param>
        /// <param name="e">EventArgs - not used</param>
        private void StatusDialog_Load(object sender, EventArgs e)
        {
            // Activating on Load gives the dialog focus as soon as it first appears.
            Activate();
            this.BringToFront();
        }
    }
}
