/*
 * Shows a dialog whose firmware, hardware and serial labels keep placeholder text until a caller
 * passes strings to the update methods; the software version text is never changed here.
 */
using System;
using System.Windows.Forms;

namespace KnockCFG
{
    public partial class About : Form
    {
        public About()
        {
            // Creates the labels the update methods write to, so those methods work only after
            // construction.
            InitializeComponent();
        }

        private void About_Load(object sender, EventArgs e)
        {

        }

        private void btn_About_Close_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        public void update_About_FirmwareVersion( string s )
        {
            lbl_About_FirmwareVersionValue.Text = s;
        }

        public void update_About_HardwareVersion(string s)
        {
            lbl_About_HardwareVersionValue.Text = s;
        }

        public void update_About_SerialNumber(string s)
        {
            lbl_About_SerialNumberValue.Text = s;
        }

    }
}
