namespace ZENworksCleanupTool
{
    public partial class StatusDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public System.Windows.Forms.Label labelStatusDialog;
        public System.Windows.Forms.Label labelStatusDialogZAAState;
        public System.Windows.Forms.Label labelZESMStatus;
        public System.Windows.Forms.Label labelStatusDialogZESMState;
        public System.Windows.Forms.Button buttonStatusDialogClose;
        public System.Windows.Forms.Label labelZFDEStatus;
        public System.Windows.Forms.Label labelStatusDialogZFDEState;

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
        public void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StatusDialog));
            this.labelStatusDialog = new System.Windows.Forms.Label();
            this.labelStatusDialogZAAState = new System.Windows.Forms.Label();
            this.labelZESMStatus = new System.Windows.Forms.Label();
            this.labelStatusDialogZESMState = new System.Windows.Forms.Label();
            this.buttonStatusDialogClose = new System.Windows.Forms.Button();
            this.labelZFDEStatus = new System.Windows.Forms.Label();
            this.labelStatusDialogZFDEState = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelStatusDialog
            // 
            this.labelStatusDialog.AutoSize = true;
            this.labelStatusDialog.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatusDialog.Location = new System.Drawing.Point(11, 13);
            this.labelStatusDialog.Name = "labelStatusDialog";
            this.labelStatusDialog.Size = new System.Drawing.Size(208, 16);
            this.labelStatusDialog.TabIndex = 0;
            this.labelStatusDialog.Text = "ZENworks Adaptive Agent Status:";
            // 
            // labelStatusDialogZAAState
            // 
            this.labelStatusDialogZAAState.AutoSize = true;
            this.labelStatusDialogZAAState.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatusDialogZAAState.Location = new System.Drawing.Point(264, 13);
            this.labelStatusDialogZAAState.Name = "labelStatusDialogZAAState";
            this.labelStatusDialogZAAState.Size = new System.Drawing.Size(30, 16);
            this.labelStatusDialogZAAState.TabIndex = 1;
            this.labelStatusDialogZAAState.Text = "Idle";
            // 
            // labelZESMStatus
            // 
            this.labelZESMStatus.AutoSize = true;
            this.labelZESMStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelZESMStatus.Location = new System.Drawing.Point(11, 39);
            this.labelZESMStatus.Name = "labelZESMStatus";
            this.labelZESMStatus.Size = new System.Drawing.Size(247, 16);
            this.labelZESMStatus.TabIndex = 2;
            this.labelZESMStatus.Text = "Location Aware and ZESM Agent Status:";
            // 
            // labelStatusDialogZESMState
            // 
            this.labelStatusDialogZESMState.AutoSize = true;
            this.labelStatusDialogZESMState.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatusDialogZESMState.Location = new System.Drawing.Point(264, 39);
            this.labelStatusDialogZESMState.Name = "labelStatusDialogZESMState";
            this.labelStatusDialogZESMState.Size = new System.Drawing.Size(30, 16);
            this.labelStatusDialogZESMState.TabIndex = 3;
            this.labelStatusDialogZESMState.Text = "Idle";
            // 
            // buttonStatusDialogClose
            // 
            this.buttonStatusDialogClose.Location = new System.Drawing.Point(597, 92);
            this.buttonStatusDialogClose.Name = "buttonStatusDialogClose";
            this.buttonStatusDialogClose.Size = new System.Drawing.Size(75, 23);
            this.buttonStatusDialogClose.TabIndex = 4;
            this.buttonStatusDialogClose.Text = "&Close";
            this.buttonStatusDialogClose.UseVisualStyleBackColor = true;
            this.buttonStatusDialogClose.Click += new System.EventHandler(this.buttonStatusDialogClose_Click);
            // 
            // labelZFDEStatus
            // 
            this.labelZFDEStatus.AutoSize = true;
            this.labelZFDEStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelZFDEStatus.Location = new System.Drawing.Point(12, 65);
            this.labelZFDEStatus.Name = "labelZFDEStatus";
            this.labelZFDEStatus.Size = new System.Drawing.Size(233, 16);
            this.labelZFDEStatus.TabIndex = 5;
            this.labelZFDEStatus.Text = "ZENworks Full Disk Encryption Status:";
            // 
            // labelStatusDialogZFDEState
            // 
            this.labelStatusDialogZFDEState.AutoSize = true;
            this.labelStatusDialogZFDEState.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatusDialogZFDEState.Location = new System.Drawing.Point(264, 65);
            this.labelStatusDialogZFDEState.Name = "labelStatusDialogZFDEState";
            this.labelStatusDialogZFDEState.Size = new System.Drawing.Size(30, 16);
            this.labelStatusDialogZFDEState.TabIndex = 6;
            this.labelStatusDialogZFDEState.Text = "Idle";
            // 
            // StatusDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 128);
            this.Controls.Add(this.labelStatusDialogZFDEState);
            this.Controls.Add(this.labelZFDEStatus);
            this.Controls.Add(this.buttonStatusDialogClose);
            this.Controls.Add(this.labelStatusDialogZESMState);
            this.Controls.Add(this.labelZESMStatus);
            this.Controls.Add(this.labelStatusDialogZAAState);
            this.Controls.Add(this.labelStatusDialog);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(700, 166);
            this.MinimumSize = new System.Drawing.Size(700, 166);
            this.Name = "StatusDialog";
            this.Text = "ZENworks Clean-up Tool - Status";
            this.Load += new System.EventHandler(this.StatusDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
