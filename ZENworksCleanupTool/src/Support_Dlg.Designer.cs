namespace ZENworksCleanupTool
{
    internal partial class Support_Dlg
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public System.Windows.Forms.TextBox Key__Textbox;
        private System.Windows.Forms.Label Key_Label;
        public System.Windows.Forms.TextBox Client_Textbox;
        private System.Windows.Forms.Label Client_Label;
        private System.Windows.Forms.Label Password_Label;
        private System.Windows.Forms.Button Apply_Button;
        private System.Windows.Forms.Label Expire_Time_Value;
        private System.Windows.Forms.Label Expire_Label;
        public System.Windows.Forms.TextBox Password_Textbox;
        private System.Windows.Forms.GroupBox groupBoxSupportKey;
        private System.Windows.Forms.GroupBox groupBoxUninstallPassword;
        private System.Windows.Forms.Label labelUninstallPassword;
        public System.Windows.Forms.TextBox textBoxUninstallPassword;
        private System.Windows.Forms.ComboBox comboBoxUninstallOption;
        private System.Windows.Forms.Label labelSelectUninstallMethod;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Support_Dlg));
            this.Key__Textbox = new System.Windows.Forms.TextBox();
            this.Key_Label = new System.Windows.Forms.Label();
            this.Client_Textbox = new System.Windows.Forms.TextBox();
            this.Client_Label = new System.Windows.Forms.Label();
            this.Password_Label = new System.Windows.Forms.Label();
            this.Password_Textbox = new System.Windows.Forms.TextBox();
            this.Apply_Button = new System.Windows.Forms.Button();
            this.Expire_Time_Value = new System.Windows.Forms.Label();
            this.Expire_Label = new System.Windows.Forms.Label();
            this.groupBoxSupportKey = new System.Windows.Forms.GroupBox();
            this.groupBoxUninstallPassword = new System.Windows.Forms.GroupBox();
            this.labelUninstallPassword = new System.Windows.Forms.Label();
            this.textBoxUninstallPassword = new System.Windows.Forms.TextBox();
            this.comboBoxUninstallOption = new System.Windows.Forms.ComboBox();
            this.labelSelectUninstallMethod = new System.Windows.Forms.Label();
            this.groupBoxSupportKey.SuspendLayout();
            this.groupBoxUninstallPassword.SuspendLayout();
            this.SuspendLayout();
            // 
            // Key__Textbox
            // 
            resources.ApplyResources(this.Key__Textbox, "Key__Textbox");
            this.Key__Textbox.Name = "Key__Textbox";
            this.Key__Textbox.TextChanged += new System.EventHandler(this.Key_Changed);
            // 
            // Key_Label
            // 
            resources.ApplyResources(this.Key_Label, "Key_Label");
            this.Key_Label.BackColor = System.Drawing.Color.Transparent;
            this.Key_Label.Name = "Key_Label";
            // 
            // Client_Textbox
            // 
            resources.ApplyResources(this.Client_Textbox, "Client_Textbox");
            this.Client_Textbox.Name = "Client_Textbox";
            this.Client_Textbox.UseSystemPasswordChar = true;
            this.Client_Textbox.TextChanged += new System.EventHandler(this.Text_Changed);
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
            // Password_Textbox
            // 
            resources.ApplyResources(this.Password_Textbox, "Password_Textbox");
            this.Password_Textbox.Name = "Password_Textbox";
            this.Password_Textbox.UseSystemPasswordChar = true;
            this.Password_Textbox.TextChanged += new System.EventHandler(this.Text_Changed);
            // 
            // Apply_Button
            // 
            resources.ApplyResources(this.Apply_Button, "Apply_Button");
            this.Apply_Button.Name = "Apply_Button";
            this.Apply_Button.UseVisualStyleBackColor = true;
            this.Apply_Button.Click += new System.EventHandler(this.Apply_Clicked);
            // 
            // Expire_Time_Value
            // 
            resources.ApplyResources(this.Expire_Time_Value, "Expire_Time_Value");
            this.Expire_Time_Value.BackColor = System.Drawing.Color.Transparent;
            this.Expire_Time_Value.Name = "Expire_Time_Value";
            // 
            // Expire_Label
            // 
            resources.ApplyResources(this.Expire_Label, "Expire_Label");
            this.Expire_Label.BackColor = System.Drawing.Color.Transparent;
            this.Expire_Label.Name = "Expire_Label";
            // 
            // groupBoxSupportKey
            // 
            this.groupBoxSupportKey.Controls.Add(this.Expire_Time_Value);
            this.groupBoxSupportKey.Controls.Add(this.Expire_Label);
            this.groupBoxSupportKey.Controls.Add(this.Key__Textbox);
            this.groupBoxSupportKey.Controls.Add(this.Key_Label);
            this.groupBoxSupportKey.Controls.Add(this.Client_Textbox);
            this.groupBoxSupportKey.Controls.Add(this.Client_Label);
            this.groupBoxSupportKey.Controls.Add(this.Password_Label);
            this.groupBoxSupportKey.Controls.Add(this.Password_Textbox);
            resources.ApplyResources(this.groupBoxSupportKey, "groupBoxSupportKey");
            this.groupBoxSupportKey.Name = "groupBoxSupportKey";
            this.groupBoxSupportKey.TabStop = false;
            // 
            // groupBoxUninstallPassword
            // 
            this.groupBoxUninstallPassword.Controls.Add(this.labelUninstallPassword);
            this.groupBoxUninstallPassword.Controls.Add(this.textBoxUninstallPassword);
            resources.ApplyResources(this.groupBoxUninstallPassword, "groupBoxUninstallPassword");
            this.groupBoxUninstallPassword.Name = "groupBoxUninstallPassword";
            this.groupBoxUninstallPassword.TabStop = false;
            // 
            // labelUninstallPassword
            // 
            resources.ApplyResources(this.labelUninstallPassword, "labelUninstallPassword");
            this.labelUninstallPassword.BackColor = System.Drawing.Color.Transparent;
            this.labelUninstallPassword.Name = "labelUninstallPassword";
            // 
            // textBoxUninstallPassword
            // 
            resources.ApplyResources(this.textBoxUninstallPassword, "textBoxUninstallPassword");
            this.textBoxUninstallPassword.Name = "textBoxUninstallPassword";
            this.textBoxUninstallPassword.UseSystemPasswordChar = true;
            this.textBoxUninstallPassword.TextChanged += new System.EventHandler(this.textBoxUninstallPassword_TextChanged);
            // 
            // comboBoxUninstallOption
            // 
            this.comboBoxUninstallOption.FormattingEnabled = true;
            this.comboBoxUninstallOption.Items.AddRange(new object[] {
            resources.GetString("comboBoxUninstallOption.Items"),
            resources.GetString("comboBoxUninstallOption.Items1")});
            resources.ApplyResources(this.comboBoxUninstallOption, "comboBoxUninstallOption");
            this.comboBoxUninstallOption.Name = "comboBoxUninstallOption";
            this.comboBoxUninstallOption.SelectedIndexChanged += new System.EventHandler(this.comboBoxUninstallOption_SelectedIndexChanged);
            // 
            // labelSelectUninstallMethod
            // 
            resources.ApplyResources(this.labelSelectUninstallMethod, "labelSelectUninstallMethod");
            this.labelSelectUninstallMethod.Name = "labelSelectUninstallMethod";
            // 
            // Support_Dlg
            // 
            this.AcceptButton = this.Apply_Button;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelSelectUninstallMethod);
            this.Controls.Add(this.comboBoxUninstallOption);
            this.Controls.Add(this.groupBoxUninstallPassword);
            this.Controls.Add(this.groupBoxSupportKey);
            this.Controls.Add(this.Apply_Button);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Support_Dlg";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Load += new System.EventHandler(this.Support_Dlg_Load);
            this.groupBoxSupportKey.ResumeLayout(false);
            this.groupBoxSupportKey.PerformLayout();
            this.groupBoxUninstallPassword.ResumeLayout(false);
            this.groupBoxUninstallPassword.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
