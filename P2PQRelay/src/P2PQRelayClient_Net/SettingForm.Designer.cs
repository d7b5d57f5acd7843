namespace P2PQRelayClient_Net
{
    partial class SettingForm
    {
        private void InitializeComponent()
        {
            this.autoDetectCheckBox = new System.Windows.Forms.CheckBox();
            this.addressLabel = new System.Windows.Forms.Label();
            this.addressTextBox = new System.Windows.Forms.TextBox();
            this.portLabel = new System.Windows.Forms.Label();
            this.portUpDown = new System.Windows.Forms.NumericUpDown();
            this.errorLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.portUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // autoDetectCheckBox
            // 
            this.autoDetectCheckBox.AutoSize = true;
            this.autoDetectCheckBox.Location = new System.Drawing.Point(12, 12);
            this.autoDetectCheckBox.Name = "autoDetectCheckBox";
            this.autoDetectCheckBox.Text = "サーバを自動検出する";
            // 
            // addressLabel
            // 
            this.addressLabel.AutoSize = true;
            this.addressLabel.Location = new System.Drawing.Point(12, 45);
            this.addressLabel.Name = "addressLabel";
            this.addressLabel.Text = "サーバのIPアドレス";
            // 
            // addressTextBox
            // 
            this.addressTextBox.Location = new System.Drawing.Point(150, 42);
            this.addressTextBox.Name = "addressTextBox";
            this.addressTextBox.Size = new System.Drawing.Size(150, 20);
            // 
            // portLabel
            // 
            this.portLabel.AutoSize = true;
            this.portLabel.Location = new System.Drawing.Point(12, 75);
            this.portLabel.Name = "portLabel";
            this.portLabel.Text = "ポート番号";
            // 
            // portUpDown
            // 
            this.portUpDown.Location = new System.Drawing.Point(150, 72);
            this.portUpDown.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.portUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.portUpDown.Name = "portUpDown";
            this.portUpDown.Size = new System.Drawing.Size(100, 20);
            this.portUpDown.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // errorLabel
            // 
            this.errorLabel.AutoSize = true;
            this.errorLabel.ForeColor = System.Drawing.Color.Red;
            this.errorLabel.Location = new System.Drawing.Point(12, 105);
            this.errorLabel.Name = "errorLabel";
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(144, 130);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 25);
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(225, 130);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 25);
            this.cancelButton.Text = "キャンセル";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // SettingForm
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(312, 167);
            this.Controls.Add(this.autoDetectCheckBox);
            this.Controls.Add(this.addressLabel);
            this.Controls.Add(this.addressTextBox);
            this.Controls.Add(this.portLabel);
            this.Controls.Add(this.portUpDown);
            this.Controls.Add(this.errorLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "P2P地震情報連携プラグインの設定";
            ((System.ComponentModel.ISupportInitialize)(this.portUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal System.Windows.Forms.CheckBox autoDetectCheckBox;
        private System.Windows.Forms.Label addressLabel;
        internal System.Windows.Forms.TextBox addressTextBox;
        private System.Windows.Forms.Label portLabel;
        internal System.Windows.Forms.NumericUpDown portUpDown;
        internal System.Windows.Forms.Label errorLabel;
        internal System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
