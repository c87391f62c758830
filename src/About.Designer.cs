namespace KnockCFG
{
    partial class About
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(About));
            this.lbl_About_ProductName = new System.Windows.Forms.Label();
            this.lbl_About_AuthorName = new System.Windows.Forms.Label();
            this.lbl_About_EmailAddress = new System.Windows.Forms.Label();
            this.lbl_About_SoftwareVersion = new System.Windows.Forms.Label();
            this.lbl_About_FirmwareVersion = new System.Windows.Forms.Label();
            this.lbl_About_FirmwareVersionValue = new System.Windows.Forms.Label();
            this.btn_About_Close = new System.Windows.Forms.Button();
            this.lbl_About_SerialNumber = new System.Windows.Forms.Label();
            this.lbl_About_SerialNumberValue = new System.Windows.Forms.Label();
            this.lbl_About_HardwareVersion = new System.Windows.Forms.Label();
            this.lbl_About_HardwareVersionValue = new System.Windows.Forms.Label();
            this.lbl_About_SoftwareVersionValue = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbl_About_ProductName
            // 
            this.lbl_About_ProductName.AutoSize = true;
            this.lbl_About_ProductName.Font = new System.Drawing.Font("Corbel", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_About_ProductName.Location = new System.Drawing.Point(24, 8);
            this.lbl_About_ProductName.Name = "lbl_About_ProductName";
            this.lbl_About_ProductName.Size = new System.Drawing.Size(239, 39);
            this.lbl_About_ProductName.TabIndex = 0;
            this.lbl_About_ProductName.Text = "Knock Defender";
            // 
            // lbl_About_AuthorName
            // 
            this.lbl_About_AuthorName.AutoSize = true;
            this.lbl_About_AuthorName.Location = new System.Drawing.Point(72, 56);
            this.lbl_About_AuthorName.Name = "lbl_About_AuthorName";
            this.lbl_About_AuthorName.Size = new System.Drawing.Size(136, 13);
            this.lbl_About_AuthorName.TabIndex = 1;
            this.lbl_About_AuthorName.Text = "by Sample Hardware Works";
            // 
            // lbl_About_EmailAddress
            // 
            this.lbl_About_EmailAddress.AutoSize = true;
            this.lbl_About_EmailAddress.Location = new System.Drawing.Point(88, 72);
            this.lbl_About_EmailAddress.Name = "lbl_About_EmailAddress";
            this.lbl_About_EmailAddress.Size = new System.Drawing.Size(103, 13);
            this.lbl_About_EmailAddress.TabIndex = 2;
            this.lbl_About_EmailAddress.Text = "support@vendor.example";
            // 
            // lbl_About_SoftwareVersion
            // 
            this.lbl_About_SoftwareVersion.AutoSize = true;
            this.lbl_About_SoftwareVersion.Location = new System.Drawing.Point(40, 96);
            this.lbl_About_SoftwareVersion.Name = "lbl_About_SoftwareVersion";
            this.lbl_About_SoftwareVersion.Size = new System.Drawing.Size(89, 13);
            this.lbl_About_SoftwareVersion.TabIndex = 3;
            this.lbl_About_SoftwareVersion.Text = "Software version:";
            this.lbl_About_SoftwareVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lbl_About_FirmwareVersion
            // 
            this.lbl_About_FirmwareVersion.AutoSize = true;
            this.lbl_About_FirmwareVersion.Location = new System.Drawing.Point(40, 112);
            this.lbl_About_FirmwareVersion.Name = "lbl_About_FirmwareVersion";
            this.lbl_About_FirmwareVersion.Size = new System.Drawing.Size(92, 13);
            this.lbl_About_FirmwareVersion.TabIndex = 4;
            this.lbl_About_FirmwareVersion.Text = "Firmware version: ";
            this.lbl_About_FirmwareVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lbl_About_FirmwareVersionValue
            // 
            this.lbl_About_FirmwareVersionValue.AutoSize = true;
            this.lbl_About_FirmwareVersionValue.Location = new System.Drawing.Point(136, 112);
            this.lbl_About_FirmwareVersionValue.Name = "lbl_About_FirmwareVersionValue";
            this.lbl_About_FirmwareVersionValue.Size = new System.Drawing.Size(37, 13);
            this.lbl_About_FirmwareVersionValue.TabIndex = 5;
            this.lbl_About_FirmwareVersionValue.Text = "v#.##";
            // 
            // btn_About_Close
            // 
            this.btn_About_Close.Location = new System.Drawing.Point(104, 168);
            this.btn_About_Close.Name = "btn_About_Close";
            this.btn_About_Close.Size = new System.Drawing.Size(75, 23);
            this.btn_About_Close.TabIndex = 6;
            this.btn_About_Close.Text = "Close";
            this.btn_About_Close.UseVisualStyleBackColor = true;
            this.btn_About_Close.Click += new System.EventHandler(this.btn_About_Close_Click);
            // 
            // lbl_About_SerialNumber
            // 
            this.lbl_About_SerialNumber.AutoSize = true;
            this.lbl_About_SerialNumber.Location = new System.Drawing.Point(56, 144);
            this.lbl_About_SerialNumber.Name = "lbl_About_SerialNumber";
            this.lbl_About_SerialNumber.Size = new System.Drawing.Size(79, 13);
            this.lbl_About_SerialNumber.TabIndex = 7;
            this.lbl_About_SerialNumber.Text = "Serial Number: ";
            this.lbl_About_SerialNumber.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lbl_About_SerialNumberValue
            // 
            this.lbl_About_SerialNumberValue.AutoSize = true;
            this.lbl_About_SerialNumberValue.Location = new System.Drawing.Point(136, 144);
            this.lbl_About_SerialNumberValue.Name = "lbl_About_SerialNumberValue";
            this.lbl_About_SerialNumberValue.Size = new System.Drawing.Size(63, 13);
            this.lbl_About_SerialNumberValue.TabIndex = 8;
            this.lbl_About_SerialNumberValue.Text = "########";
            // 
            // lbl_About_HardwareVersion
            // 
            this.lbl_About_HardwareVersion.AutoSize = true;
            this.lbl_About_HardwareVersion.Location = new System.Drawing.Point(40, 128);
            this.lbl_About_HardwareVersion.Name = "lbl_About_HardwareVersion";
            this.lbl_About_HardwareVersion.Size = new System.Drawing.Size(96, 13);
            this.lbl_About_HardwareVersion.TabIndex = 9;
            this.lbl_About_HardwareVersion.Text = "Hardware version: ";
            this.lbl_About_HardwareVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lbl_About_HardwareVersionValue
            // 
            this.lbl_About_HardwareVersionValue.AutoSize = true;
            this.lbl_About_HardwareVersionValue.Location = new System.Drawing.Point(136, 128);
            this.lbl_About_HardwareVersionValue.Name = "lbl_About_HardwareVersionValue";
            this.lbl_About_HardwareVersionValue.Size = new System.Drawing.Size(14, 13);
            this.lbl_About_HardwareVersionValue.TabIndex = 10;
            this.lbl_About_HardwareVersionValue.Text = "#";
            // 
            // lbl_About_SoftwareVersionValue
            // 
            this.lbl_About_SoftwareVersionValue.AutoSize = true;
            this.lbl_About_SoftwareVersionValue.Location = new System.Drawing.Point(136, 96);
            this.lbl_About_SoftwareVersionValue.Name = "lbl_About_SoftwareVersionValue";
            this.lbl_About_SoftwareVersionValue.Size = new System.Drawing.Size(102, 13);
            this.lbl_About_SoftwareVersionValue.TabIndex = 11;
            this.lbl_About_SoftwareVersionValue.Text = "v1.02 (05-Jan-2013)";
            // 
            // About
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 202);
            this.Controls.Add(this.lbl_About_SoftwareVersionValue);
            this.Controls.Add(this.lbl_About_HardwareVersionValue);
            this.Controls.Add(this.lbl_About_HardwareVersion);
            this.Controls.Add(this.lbl_About_SerialNumberValue);
            this.Controls.Add(this.lbl_About_SerialNumber);
            this.Controls.Add(this.btn_About_Close);
            this.Controls.Add(this.lbl_About_FirmwareVersionValue);
            this.Controls.Add(this.lbl_About_FirmwareVersion);
            this.Controls.Add(this.lbl_About_SoftwareVersion);
            this.Controls.Add(this.lbl_About_EmailAddress);
            this.Controls.Add(this.lbl_About_AuthorName);
            this.Controls.Add(this.lbl_About_ProductName);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "About";
            this.Text = "About";
            this.Load += new System.EventHandler(this.About_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label lbl_About_ProductName;
        private System.Windows.Forms.Label lbl_About_AuthorName;
        private System.Windows.Forms.Label lbl_About_EmailAddress;
        private System.Windows.Forms.Label lbl_About_SoftwareVersion;
        private System.Windows.Forms.Label lbl_About_FirmwareVersion;
        private System.Windows.Forms.Label lbl_About_FirmwareVersionValue;
        private System.Windows.Forms.Button btn_About_Close;
        private System.Windows.Forms.Label lbl_About_SerialNumber;
        private System.Windows.Forms.Label lbl_About_SerialNumberValue;
        private System.Windows.Forms.Label lbl_About_HardwareVersion;
        private System.Windows.Forms.Label lbl_About_HardwareVersionValue;
        private System.Windows.Forms.Label lbl_About_SoftwareVersionValue;
    }
}
