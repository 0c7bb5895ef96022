namespace xr_flash_tool
{
    partial class xr_flash_tool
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(xr_flash_tool));
            this.comboBox_comSelect = new System.Windows.Forms.ComboBox();
            this.comboBox_baudSet = new System.Windows.Forms.ComboBox();
            this.textBox_imageSelect = new System.Windows.Forms.TextBox();
            this.button_imageSelect = new System.Windows.Forms.Button();
            this.button_update = new System.Windows.Forms.Button();
            this.progressBar_updateStatus = new System.Windows.Forms.ProgressBar();
            this.groupBox_setting = new System.Windows.Forms.GroupBox();
            this.label_baudrate = new System.Windows.Forms.Label();
            this.label_comSelect = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.richTextBox_message = new System.Windows.Forms.RichTextBox();
            this.backgroundWorker_UpdataFW = new System.ComponentModel.BackgroundWorker();
            this.groupBox_setting.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // comboBox_comSelect
            // 
            this.comboBox_comSelect.Font = new System.Drawing.Font("Arial Unicode MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBox_comSelect.FormattingEnabled = true;
            this.comboBox_comSelect.Location = new System.Drawing.Point(62, 17);
            this.comboBox_comSelect.Name = "comboBox_comSelect";
            this.comboBox_comSelect.Size = new System.Drawing.Size(102, 28);
            this.comboBox_comSelect.TabIndex = 0;
            this.comboBox_comSelect.SelectedIndexChanged += new System.EventHandler(this.comboBox_comSelect_SelectedIndexChanged);
            this.comboBox_comSelect.Click += new System.EventHandler(this.comboBox_comSelect_Click);
            // 
            // comboBox_baudSet
            // 
            this.comboBox_baudSet.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_baudSet.Font = new System.Drawing.Font("Arial Unicode MS", 9F);
            this.comboBox_baudSet.FormattingEnabled = true;
            this.comboBox_baudSet.Items.AddRange(new object[] {
            "9600",
            "115200",
            "921600",
            "1000000",
            "1500000",
            "3000000"});
            this.comboBox_baudSet.Location = new System.Drawing.Point(62, 56);
            this.comboBox_baudSet.Name = "comboBox_baudSet";
            this.comboBox_baudSet.Size = new System.Drawing.Size(102, 28);
            this.comboBox_baudSet.TabIndex = 1;
            this.comboBox_baudSet.Text = "921600";
            this.comboBox_baudSet.SelectedIndexChanged += new System.EventHandler(this.comboBox_baudSet_SelectedIndexChanged);
            // 
            // textBox_imageSelect
            // 
            this.textBox_imageSelect.Font = new System.Drawing.Font("Arial Unicode MS", 9F);
            this.textBox_imageSelect.Location = new System.Drawing.Point(6, 17);
            this.textBox_imageSelect.Name = "textBox_imageSelect";
            this.textBox_imageSelect.Size = new System.Drawing.Size(524, 28);
            this.textBox_imageSelect.TabIndex = 2;
            // 
            // button_imageSelect
            // 
            this.button_imageSelect.Location = new System.Drawing.Point(536, 19);
            this.button_imageSelect.Name = "button_imageSelect";
            this.button_imageSelect.Size = new System.Drawing.Size(90, 23);
            this.button_imageSelect.TabIndex = 3;
            this.button_imageSelect.Text = "选择固件";
            this.button_imageSelect.UseVisualStyleBackColor = true;
            this.button_imageSelect.Click += new System.EventHandler(this.button_imageSelect_Click);
            // 
            // button_update
            // 
            this.button_update.Location = new System.Drawing.Point(629, 19);
            this.button_update.Name = "button_update";
            this.button_update.Size = new System.Drawing.Size(90, 23);
            this.button_update.TabIndex = 4;
            this.button_update.Text = "升级固件";
            this.button_update.UseVisualStyleBackColor = true;
            this.button_update.Click += new System.EventHandler(this.button_update_Click);
            // 
            // progressBar_updateStatus
            // 
            this.progressBar_updateStatus.Location = new System.Drawing.Point(6, 56);
            this.progressBar_updateStatus.Name = "progressBar_updateStatus";
            this.progressBar_updateStatus.Size = new System.Drawing.Size(713, 23);
            this.progressBar_updateStatus.TabIndex = 5;
            // 
            // groupBox_setting
            // 
            this.groupBox_setting.Controls.Add(this.label_baudrate);
            this.groupBox_setting.Controls.Add(this.label_comSelect);
            this.groupBox_setting.Controls.Add(this.comboBox_comSelect);
            this.groupBox_setting.Controls.Add(this.comboBox_baudSet);
            this.groupBox_setting.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.groupBox_setting.Location = new System.Drawing.Point(13, 13);
            this.groupBox_setting.Name = "groupBox_setting";
            this.groupBox_setting.Size = new System.Drawing.Size(172, 93);
            this.groupBox_setting.TabIndex = 7;
            this.groupBox_setting.TabStop = false;
            this.groupBox_setting.Text = "设置";
            // 
            // label_baudrate
            // 
            this.label_baudrate.AutoSize = true;
            this.label_baudrate.Location = new System.Drawing.Point(6, 59);
            this.label_baudrate.Name = "label_baudrate";
            this.label_baudrate.Size = new System.Drawing.Size(52, 15);
            this.label_baudrate.TabIndex = 9;
            this.label_baudrate.Text = "波特率";
            // 
            // label_comSelect
            // 
            this.label_comSelect.AutoSize = true;
            this.label_comSelect.Location = new System.Drawing.Point(6, 20);
            this.label_comSelect.Name = "label_comSelect";
            this.label_comSelect.Size = new System.Drawing.Size(37, 15);
            this.label_comSelect.TabIndex = 8;
            this.label_comSelect.Text = "串口";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.textBox_imageSelect);
            this.groupBox1.Controls.Add(this.button_update);
            this.groupBox1.Controls.Add(this.progressBar_updateStatus);
            this.groupBox1.Controls.Add(this.button_imageSelect);
            this.groupBox1.Location = new System.Drawing.Point(191, 13);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(725, 93);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "升级";
            // 
            // richTextBox_message
            // 
            this.richTextBox_message.BackColor = System.Drawing.SystemColors.Window;
            this.richTextBox_message.Font = new System.Drawing.Font("Arial Unicode MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextBox_message.HideSelection = false;
            this.richTextBox_message.Location = new System.Drawing.Point(13, 112);
            this.richTextBox_message.Name = "richTextBox_message";
            this.richTextBox_message.ReadOnly = true;
            this.richTextBox_message.Size = new System.Drawing.Size(903, 236);
            this.richTextBox_message.TabIndex = 11;
            this.richTextBox_message.Text = "";
            // 
            // backgroundWorker_UpdataFW
            // 
            this.backgroundWorker_UpdataFW.WorkerReportsProgress = true;
            this.backgroundWorker_UpdataFW.WorkerSupportsCancellation = true;
            this.backgroundWorker_UpdataFW.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_UpdataFW_DoWork);
            this.backgroundWorker_UpdataFW.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
            this.backgroundWorker_UpdataFW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
            // 
            // xr_flash_tool
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(928, 360);
            this.Controls.Add(this.richTextBox_message);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox_setting);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "xr_flash_tool";
            this.Text = "XR_FLASH_TOOL";
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.xr_flash_tool_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.xr_flash_tool_DragEnter);
            this.groupBox_setting.ResumeLayout(false);
            this.groupBox_setting.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ComboBox comboBox_comSelect;
        private System.Windows.Forms.ComboBox comboBox_baudSet;
        private System.Windows.Forms.TextBox textBox_imageSelect;
        private System.Windows.Forms.Button button_imageSelect;
        private System.Windows.Forms.Button button_update;
        private System.Windows.Forms.ProgressBar progressBar_updateStatus;
        private System.Windows.Forms.GroupBox groupBox_setting;
        private System.Windows.Forms.Label label_comSelect;
        private System.Windows.Forms.Label label_baudrate;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.RichTextBox richTextBox_message;
        private System.ComponentModel.BackgroundWorker backgroundWorker_UpdataFW;
    }
}
