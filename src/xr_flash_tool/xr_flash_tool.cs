/*
 * Flashes a firmware image to a device over a serial port from a Windows Forms window. The user
 * picks a port, a baud rate and a file (by dialog or drag-and-drop), and the update button
 * disables the controls and starts a BackgroundWorker. Its DoWork handler opens the port at
 * 115200, synchronizes through Model.MbootHost, optionally switches to the chosen rate, then calls
 * writeImageData. That method erases flash, writes the file behind a 64-byte header, and writes
 * the first sector last, once both checksums are known. Log lines and progress reach the UI thread
 * through appendMessage and ReportProgress, and RunWorkerCompleted reads the shared updateResult
 * field.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

namespace xr_flash_tool
{
    public partial class xr_flash_tool : Form
    {
        private const string VERSION_STRING = "V0.3.0.180326";
        private const string TAG = "[XR_FLASH_TOOL]: ";
        /// <summary>
        /// Byte offset in flash where the header starts. It is divided by 512 to get sector
        /// numbers, so 0x100000 becomes sector 2048.
        /// </summary>
        private uint imageBurnPosition = 0x100000; // Modified 0.3.0
        /// <summary>
        /// Must equal the marshaled size of ImageHeader: two 32-bit words (8 bytes), two 16-bit
        /// sums (4), seven 32-bit words (28) and six 32-bit priv words (24) add up to 64 bytes.
        /// </summary>
        private const int IMAGE_HEADER_SIZE = 0x40;
        // 
        // image header definitions
        // from fw20180312.h
        //
        private const UInt32 IMAGE_MAGIC = 0x48495741;
        private const UInt32 IMAGE_VERSION =           0x00000000;
        private const UInt32 IMAGE_LOAD =              0x00040000;
        private const UInt32 IMAGE_ENTRY =             0x00040001;
        private const UInt32 IMAGE_FINAL_POS =         0xFFFFFFFF;
        private const UInt32 IMAGE_ID =                0xABCDEFA3; // modified 0.3.0
        /* 
         * GENERIC HEADER FORMAT - 64 bytes
         * [ BIT  0... 31 ] : 0x48495741 PARTITION_MAGIC
         * [ BIT 32... 47 ] : 16 bit header checksum
         * [ BIT 48... 63 ] : 16 bit data checksum
         * [ BIT 64... 95 ] : Size of image data
         * [ BIT 96..127 ] : Load Address / Use address
         * [ BIT128...159 ] : Entry_Point Address
         * [ BIT160...191 ] : Image size for check
         * [ BIT192...223 ] : Image attribute
         * [ BIT224...255 ] : Next iamge position
         * [ BIT256...287 ] : Unique image ID
         * [ BIT288...383 ] : priv
         */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ImageHeader
        {
            /// <summary>
            /// The field order here is the byte order written to flash by Marshal.StructureToPtr,
            /// with Pack = 1 so no padding is inserted.
            /// </summary>
            public UInt32 magic;
            public UInt32 version;
            public UInt16 hchsum;
            public UInt16 dchsum;
            public UInt32 payload_length;
            public UInt32 load_addr;
            public UInt32 entry_point;
            public UInt32 image_length;
            public UInt32 image_attr;
            public UInt32 next_image_position;
            public UInt32 image_id;
            /// <summary>
            /// Marshals as exactly six inline words. The array must be assigned with six elements
            /// before StructureToPtr is called, which writeImageData does on each run.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public UInt32[] priv;
        };

        /// <summary>
        /// Reused across updates; writeImageData overwrites every field, including both checksums,
        /// before serializing it.
        /// </summary>
        private  ImageHeader imageHdr = new ImageHeader();

        private String imgName = null;
        /// <summary>
        /// Set when a file is chosen and set again in writeImageData, which also uses it for the
        /// log line in DoWork.
        /// </summary>
        private Int64 imgLength = 0;
        /// <summary>
        /// Stays null until the port combo box raises SelectedIndexChanged; the constructor
        /// triggers this by selecting index 0 when ports exist.
        /// </summary>
        private String comPort = null;
        private UInt32 comBaudrate = 0;
        /// <summary>
        /// Written on the worker thread and read in RunWorkerCompleted. It is reset to false before
        /// each run, so an early return counts as a failure.
        /// </summary>
        private bool updateResult = false;

        /// <summary>
        /// Indexed by comboBox_baudSet.SelectedIndex, so its order must match the combo box items
        /// added in the designer.
        /// </summary>
        private UInt32[] baudrateArray = new UInt32[] {
            9600, 115200, 921600, 1000000, 1500000, 3000000
        };
        /// <summary>
        /// Lets appendMessage re-post itself to the UI thread through BeginInvoke.
        /// </summary>
        delegate void AppendMessageCallback(String str);

        //
        // initialize window 
        //
        public xr_flash_tool()
        {
            InitializeComponent();
            // 设置版本
            Text = "XR_FLASH_TOOL - " + VERSION_STRING;
            // 获取COM端口号，默认选中一个串口
            // 详见 http://msdn.microsoft.com/zh-cn/library/system.io.ports.serialport.aspx
            string[] com = System.IO.Ports.SerialPort.GetPortNames();
            // With no ports present, the list stays empty and comPort stays null;
            // button_update_Click then refuses to start.
            if (com.Length > 0)
            {
                comboBox_comSelect.Items.Clear();
                comboBox_comSelect.Items.AddRange(com);
                comboBox_comSelect.SelectedIndex = 0;
            }
        }

        //
        // Choose upgrade image event
        // Use OpenFileDialog to catch firmware exe file
        // http://docs.microsoft.com/zh-cn/dotnet/framework/winforms/controls/how-to-select-files-using-the-openfiledialog-component
        //
        private void button_imageSelect_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog fileDlg = new OpenFileDialog())
            {
                fileDlg.Title = "选择固件";
                if(fileDlg.ShowDialog() == DialogResult.OK)
                {
                    textBox_imageSelect.Text = fileDlg.FileName;
                    fileDlg.Dispose();
                    imgName = textBox_imageSelect.Text;
                    //
                    // Get File Length
                    // http://docs.microsoft.com/en-us/dotnet/api/system.io.filestream.length?view=netframework-4.7.2
                    //
                    FileStream fs = new FileStream(imgName, FileMode.Open, FileAccess.Read);
                    imgLength = fs.Length;
                    fs.Dispose();
                    // append log
                    appendMessage("Select Image File: " + imgName + ", length " + imgLength);
                }
            }
        }

        //
        // update event
        //
        private void button_update_Click(object sender, EventArgs e)
        {
            richTextBox_message.Clear();
            if (comboBox_comSelect.Items.Count == 0)
            {
                appendMessage("COM port is not set");
                return;
            }
            // Re-read here as well as in the SelectedIndexChanged handler, so the rate matches the
            // combo box even if that event never fired.
            comBaudrate = baudrateArray[comboBox_baudSet.SelectedIndex];
            updateResult = false;
            // The controls stay disabled until backgroundWorker_RunWorkerCompleted turns them back
            // on. This keeps the port, rate and file fixed while the worker reads the shared
            // fields.
            comboBox_baudSet.Enabled = false;
            comboBox_comSelect.Enabled = false;
            button_imageSelect.Enabled = false;
            button_update.Enabled = false;
            textBox_imageSelect.Enabled = false;
            
            // use background worker to backgroundify updata
            backgroundWorker_UpdataFW.RunWorkerAsync();
        }

        //
        // com select
        // get next possible com port
        //
        private void comboBox_comSelect_Click(object sender, EventArgs e)
        {
            // Rebuilds the list on each click so ports plugged in after startup show up. Clearing
            // the items also clears the current selection.
            string[] com = System.IO.Ports.SerialPort.GetPortNames();
            comboBox_comSelect.Items.Clear();
            comboBox_comSelect.Items.AddRange(com);
        }

        private void comboBox_comSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            comPort = comboBox_comSelect.SelectedItem.ToString();
        }
        
        private void comboBox_baudSet_SelectedIndexChanged(object sender, EventArgs e)
        {
            comBaudrate = baudrateArray[comboBox_baudSet.SelectedIndex];
        }
        //
        // writeImage() func
        // read image data, and write into flash
        // @param: sp: serial port pointer
        //         imgName: full name of image file path
        //
        private bool writeImageData(System.IO.Ports.SerialPort sp, String imgName)
        {
            // The erase and write unit. Each 4096-byte sector is passed to FlashWrite as 8 blocks
            // of 512 bytes.
            int SectorSize = 4096;
            Byte[] buffer = new Byte[SectorSize];
            int total_data = 0;
            int progress_step = 0;

            using (FileStream fs = new FileStream(imgName, FileMode.Open, FileAccess.Read))
            {
                imgLength = fs.Length;
                //
                // Fill imageHeader
                //
                imageHdr.magic = IMAGE_MAGIC;
                imageHdr.version = IMAGE_VERSION;
                imageHdr.hchsum = 0;
                imageHdr.dchsum = 0;
                imageHdr.payload_length = (UInt32)imgLength;
                imageHdr.load_addr = IMAGE_LOAD;
                imageHdr.entry_point = IMAGE_ENTRY;
                imageHdr.image_length = (UInt32)imgLength;
                imageHdr.image_attr = 1;
                imageHdr.next_image_position = IMAGE_FINAL_POS;
                imageHdr.image_id = IMAGE_ID;
                imageHdr.priv = new uint[6];
                Array.Clear(imageHdr.priv, 0, imageHdr.priv.Length);
                backgroundWorker_UpdataFW.ReportProgress(5);
                
                // The log shows the erase end as the hex length relative to imageBurnPosition,
                // covering the header plus the data.
                appendMessage("Erase flash " + "[" + 0 + ", " + Convert.ToString(imgLength + IMAGE_HEADER_SIZE,16) + "]");
                //
                // Erase image flash contents
                // imageBurnPosition is START OF IMAGE
                //
                for (UInt32 offsize = 0; offsize < (imgLength + IMAGE_HEADER_SIZE); offsize += (UInt32)SectorSize)
                {
                    appendMessage("Erase flash " + Convert.ToString(offsize, 16));
                    if (Model.MbootHost.FlashErase(sp, Model.MbootHost.FLASHEraseCmd.MBOOT_FLASH_ECMD_E4K, imageBurnPosition + offsize) != 0)
                    {
                        appendMessage("Erase flash " + Convert.ToString(offsize,16) + " failed");
                        fs.Dispose();
                        return false;
                    }
                }
                backgroundWorker_UpdataFW.ReportProgress(10);
                total_data = 10;
                // Turns the sector count into a per-sector progress increment spread over 90
                // points. For example, a 10000-byte file gives 10000/4096 + 1 = 3, so each write
                // adds 90/3 = 30 to the starting 10. Larger counts use 900 or 9000 as the
                // numerator, and the bar clamps values above its maximum in
                // backgroundWorker_ProgressChanged.
                progress_step = (int)imgLength / SectorSize + 1;
                if (progress_step < 90)
                {
                    progress_step = 90 / progress_step;
                }
                else if (progress_step < 900)
                {
                    progress_step = 900 / progress_step;
                }
                else if (progress_step < 9000)
                {
                    progress_step = 9000 / progress_step;
                }
                //
                // Because we store our firmware header at first sector, we 
                // should save head data to write this sector later
                //
                UInt16 dataChksum = 0;
                // The first flash sector holds the 64-byte header followed by the first 4032 bytes
                // of the file. Those bytes are held in memory until the header checksums are
                // known.
                int front_size = SectorSize - IMAGE_HEADER_SIZE;
                Byte[] fromHead = new Byte[front_size];
                //
                // Save head data and Add to Chksum
                //
                fs.Seek(0, SeekOrigin.Begin);
                fs.Read(fromHead, 0, front_size);
                dataChksum += this.CheckSum16(fromHead, front_size);
                
                //
                // Part Write and Add Chksum
                //
                int int_part = ((int)imgLength - (SectorSize - IMAGE_HEADER_SIZE)) / SectorSize;
                int float_part = ((int)imgLength - (SectorSize - IMAGE_HEADER_SIZE)) % SectorSize;
                UInt32 sectorSize = (uint)SectorSize / 512;
                /* sectorStart = imageBurnPosition / 512 */
                UInt32 sectorStart = imageBurnPosition / 512;
                UInt32 sectorNow = sectorStart;
                UInt32 i=0;
                for (i = 0; i < int_part; i++)
                {
                    fs.Read(buffer,0,SectorSize);
                    dataChksum += CheckSum16(buffer, SectorSize);
                    
                    // Advances before writing because block sectorStart is kept for the header
                    // sector. The first data sector therefore goes to block 2056, which is byte
                    // offset 0x1000 from the image start.
                    sectorNow = sectorNow + sectorSize;

                    if (Model.MbootHost.FlashWrite(sp, buffer, sectorNow, sectorSize) != 0)
                    {
                        // The logged address is the byte offset from imageBurnPosition: (i+1) * 8
                        // * 512, so the first data sector logs 1000.
                        appendMessage("Write flash address " + Convert.ToString((i+1) * sectorSize * 512, 16) + " failed");
                        fs.Dispose();
                        return false;
                    }
                    // dispaly burning log
                    appendMessage("Write flash address " + Convert.ToString((i+1) * sectorSize * 512, 16) + ", Len " + SectorSize);
                    total_data = total_data + progress_step;
                    backgroundWorker_UpdataFW.ReportProgress(total_data);
                }
                if (float_part > 0)
                {
                    // The buffer is zeroed so the unused tail of the last sector is written as
                    // zeros. Only float_part bytes are added to the data checksum.
                    Array.Clear(buffer, 0, SectorSize);
                    fs.Read(buffer, 0, float_part);
                    dataChksum += CheckSum16(buffer, float_part);
                    sectorNow = sectorNow + sectorSize;

                    if (Model.MbootHost.FlashWrite(sp, buffer, sectorNow, sectorSize) != 0)
                    {
                        appendMessage("Write flash address " + Convert.ToString((i + 1) * sectorSize * 512, 16) + " failed");
                        fs.Dispose();
                        return false;
                    }
                    // dispaly burning log
                    appendMessage("Write flash address " + Convert.ToString((i + 1) * sectorSize * 512, 16) + ", Len " + float_part);
                    total_data = total_data + progress_step;
                    backgroundWorker_UpdataFW.ReportProgress(total_data);
                }
                //
                // flash first sector
                //
                imageHdr.dchsum = (UInt16)(~dataChksum);
                IntPtr ip = Marshal.AllocHGlobal(IMAGE_HEADER_SIZE);
                Marshal.StructureToPtr(imageHdr, ip, false);
                Marshal.Copy(ip, buffer, 0, IMAGE_HEADER_SIZE);
                // The header sum is taken with hchsum still 0 and dchsum already set. Its
                // complement is then stored, so the 16-bit sum over all header bytes including
                // hchsum comes to 0xFFFF.
                dataChksum = CheckSum16(buffer, IMAGE_HEADER_SIZE);
                imageHdr.hchsum = (UInt16)(~dataChksum);
                // Serialized a second time so the buffer holds the final hchsum. Marshal.Copy
                // fills only the first 64 bytes of buffer.
                Marshal.StructureToPtr(imageHdr, ip, false);
                Marshal.Copy(ip, buffer, 0, IMAGE_HEADER_SIZE);
                Marshal.FreeHGlobal(ip);
                // Puts the held-back file bytes right after the header. The full 4096-byte sector
                // is then written last at sectorStart, so a valid header appears only after all
                // data sectors are written.
                Array.Copy(fromHead, 0, buffer, IMAGE_HEADER_SIZE, front_size);

                if (Model.MbootHost.FlashWrite(sp, buffer, sectorStart, sectorSize) != 0)
                {
                    appendMessage("Write flash address " + Convert.ToString(0, 16) + " failed");
                    fs.Dispose();
                    return false;
                }
                // dispaly burning log
                appendMessage("Write flash address " + Convert.ToString(0, 16) + ", Len " + SectorSize);
                
                // Done burn image
                fs.Dispose();
                backgroundWorker_UpdataFW.ReportProgress(100);
            }
            return true;
        }

        unsafe private UInt16 CheckSum16(byte[] Data, int Len)
        {
            // Adds the data as 16-bit words in the machine's byte order, wrapping modulo 65536.
            // For example, bytes 01 02 03 on a little-endian host give 0x0201 + 0x03 = 0x0204.
            UInt16 Chksum = 0;
            fixed (byte* pin_data = Data)
            {
                UInt16* ptr = (UInt16*)pin_data;
                // Len counts bytes. Each pass consumes two bytes, so an odd length leaves one byte
                // for the check below.
                while (Len > 1)
                {
                    Chksum += *ptr;
                    ptr++;
                    Len = Len - 2;
                }
                if (Len > 0)
                {
                    // The trailing odd byte is added as a plain byte value, not as the low half of
                    // a word.
                    Chksum += *(byte*)ptr;
                }
            }
            return Chksum;
        }
        //
        // appendMessage() func
        // append str to textBox
        //
        private void appendMessage(String str)
        {
            // Safe Call Updated 27/8/14 http://msdn.microsoft.com/en-us/library/ms171728.aspx
            if(this.richTextBox_message.InvokeRequired)
            {
                // When called from the worker thread, the call is posted to the UI thread through
                // BeginInvoke, which returns without waiting. Messages are appended in the order
                // they were posted.
                AppendMessageCallback d = new AppendMessageCallback(appendMessage);
                this.BeginInvoke(d, new Object[] { str });
            }
            else
            {
                this.richTextBox_message.AppendText(str + "\n");
            }
        }

        //
        // WorkerThread Workprocess
        // open serial port, and write Image
        //
        private void backgroundWorker_UpdataFW_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // open serial port
            appendMessage("Open Seiral Port: " + comPort + " baudrate " + comBaudrate);
            // The device is always contacted first at 115200. The chosen rate is applied only
            // after the first sync succeeds.
            System.IO.Ports.SerialPort sp = new System.IO.Ports.SerialPort(comPort, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
            try
            {
                if (sp.IsOpen)
                {
                    appendMessage("Failed to open " + comPort);
                    return;
                }
                sp.Open();
                // try to synchronize with device
                if (!Model.MbootHost.SyncDevice(sp, 5000))
                {
                    appendMessage("Failed to connect " + comPort);
                    sp.Close();
                    sp.Dispose();
                    updateResult = false;
                    return;
                }
                if (comBaudrate != 115200)
                {
                    appendMessage("Set Seiral baudrate to " + comBaudrate);
                    // The command code goes in the top byte and the rate in the low 24 bits. For
                    // example, 921600 is 0xE1000, and the largest choice, 3000000 (0x2DC6C0),
                    // still fits below 0x1000000.
                    Model.MbootHost.SetUart(sp, ((uint)Model.MbootHost.UART_CFG.MBOOT_UART_SETHIGHBAUDRATE << 24) | comBaudrate);
                    // A second sync checks that the device answers after the rate change, and it
                    // is given a longer limit than the first sync.
                    if (!Model.MbootHost.SyncDevice(sp, 8000))
                    {
                        appendMessage("Failed to synchronize " + comPort + " with baudrate " + comBaudrate);
                        sp.Close();
                        sp.Dispose();
                        updateResult = false;
                        return;
                    }
                }
            } catch (UnauthorizedAccessException)
            {
                appendMessage("Failed to open " + comPort);
                sp.Dispose();
                updateResult = false;
                return;
            }
            
            // open file
            // try to write Image
            appendMessage("Begin to write firmware data, length " + (imgLength+IMAGE_HEADER_SIZE));
            // The finally block always sends a command to return the device to 115200 and closes
            // the port, even when writing fails or throws.
            try
            {
                updateResult = writeImageData(sp, imgName);
            }
            finally
            {
                // reset baudrate
                Model.MbootHost.SetUart(sp, ((uint)Model.MbootHost.UART_CFG.MBOOT_UART_SETHIGHBAUDRATE << 24) | 115200);
                // finish sending commands
                sp.Close();
                sp.Dispose();
            }
        }

        //
        // Progress Change Fun
        // Set Progress bar value
        //
        private void backgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Clamped because the per-sector increments computed in writeImageData can add up past
            // 100.
            progressBar_updateStatus.Value = Math.Min(e.ProgressPercentage, progressBar_updateStatus.Maximum);
            Application.DoEvents();
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // updateResult is used rather than e.Result or e.Error, so an exception in DoWork is
            // also reported as "fail".
            if (updateResult)
            {
                appendMessage("Finish update fiwmware, result: success");
            }
            else
            {
                appendMessage("Finish update fiwmware, result: fail");
            }

            comboBox_baudSet.Enabled = true;
            comboBox_comSelect.Enabled = true;
            button_imageSelect.Enabled = true;
            button_update.Enabled = true;
            textBox_imageSelect.Enabled = true;
        }
        //
        // Open file with drag action
        // Handle a file dropped on the form
        //
        private void xr_flash_tool_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped file is used; any other files in the drop are ignored.
                textBox_imageSelect.Text = ((System.Array)e.Data.GetData(DataFormats.FileDrop)).GetValue(0).ToString();
                imgName = textBox_imageSelect.Text;
                //
                // Get File Length
                // http://docs.microsoft.com/en-us/dotnet/api/system.io.filestream.length?view=netframework-4.7.2
                //
                FileStream fs = new FileStream(imgName, FileMode.Open, FileAccess.Read);
                imgLength = fs.Length;
                fs.Dispose();
                // append log
                appendMessage("Select Image File: " + imgName + ", length " + imgLength);
            }
        }
        // 
        // Accept files dragged into the form
        //

        private void xr_flash_tool_DragEnter(object sender, DragEventArgs e)
        {
            // Accepting FileDrop here is what lets the DragDrop handler fire, since the form sets
            // AllowDrop in the designer.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Link;
            else
                e.Effect = DragDropEffects.None;
        }
    }
}
