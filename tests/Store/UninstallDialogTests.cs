using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DALTALIX;
using Security.Tests.Cleanup;
using Xunit;

namespace Security.Tests.Stores
{
    /// <summary>
    /// The password dialog that `vup &lt;token&gt;` without a password shows, driven in-process under Xvfb.
    /// </summary>
    public class UninstallDialogTests
    {
        [Fact]
        public void TypedPasswordIsCheckedAgainstTheList()
        {
            List<string> boxes = Ui.Run(() =>
            {
                using (var dlg = new UninstallPwd_Dlg())
                {
                    dlg.CompareList = new List<string> { "Uninstall1" };
                    dlg.FailureTitle = "Client";
                    dlg.FailureMessage = "Mismatch";
                    dlg.Show();
                    TextBox text = Ui.Find<TextBox>(dlg, "Password_Text");
                    Button ok = Ui.Find<Button>(dlg, "Uninstall_Button");

                    text.Text = "Uninstall2";
                    ok.PerformClick();
                    Assert.False(dlg.Passed);
                    Assert.Equal(1, dlg.CntAttempt);

                    text.Text = "Uninstall1";
                    ok.PerformClick();
                    Assert.True(dlg.Passed);
                    Assert.Equal("Uninstall1", dlg.Password);
                    Assert.False(dlg.Visible);
                }
            });
            Assert.Equal(new[] { "Client: Mismatch" }, boxes);
        }
    }
}
