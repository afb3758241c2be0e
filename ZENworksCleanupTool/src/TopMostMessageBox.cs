/*
 * A message box that stays above every other window, so that a message from a dialog is not hidden
 * behind the tool's own windows or those of the programs it runs.
 */
using System;
using System.Windows.Forms;

namespace ZENworksCleanupTool
{
    /// <summary>
    /// Shows a message box owned by a hidden top-most form.
    /// </summary>
    internal static class TopMostMessageBox
    {
        /// <summary>
        /// Shows the message above all windows; owner is the window the message belongs to and is
        /// brought back to the front afterwards.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form topMost = new Form())
            {
                topMost.TopMost = true;
                topMost.ShowInTaskbar = false;
                DialogResult result = MessageBox.Show(topMost, text, caption, buttons, icon);

                Form ownerForm = owner as Form;
                if (ownerForm != null)
                {
                    ownerForm.BringToFront();
                }
                return result;
            }
        }
    }
}
