using System;
using System.Net;
using System.Windows.Forms;
using P2PQRelayClient_Net.Properties;

namespace P2PQRelayClient_Net
{
    /// <summary>
    /// Edits how the plugin finds the relay server: by discovery, or at a fixed address and port.
    /// </summary>
    public partial class SettingForm : Form
    {
        /// <summary>
        /// Called after the settings are saved, so that the plugin restarts its link with them.
        /// </summary>
        public Action SettingSaved { get; set; }

        public SettingForm()
        {
            InitializeComponent();
            autoDetectCheckBox.Checked = Settings.Default.EnableAutoDetect;
            addressTextBox.Text = Settings.Default.CommIpAddr;
            portUpDown.Value = Settings.Default.CommPort;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            IPAddress address;

            // The client parses the address when auto-detect is off, so a bad one is not saved.
            if (!autoDetectCheckBox.Checked && !IPAddress.TryParse(addressTextBox.Text, out address))
            {
                errorLabel.Text = "IPアドレスが正しくありません。";
                return;
            }

            Settings.Default.EnableAutoDetect = autoDetectCheckBox.Checked;
            Settings.Default.CommIpAddr = addressTextBox.Text;
            Settings.Default.CommPort = (int)portUpDown.Value;
            Settings.Default.Save();

            if (SettingSaved != null)
            {
                SettingSaved();
            }

            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
