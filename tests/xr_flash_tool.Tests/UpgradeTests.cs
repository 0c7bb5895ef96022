using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Stubs;
using Xunit;

namespace xr_flash_tool.Tests
{
    //
    // The upgrade as a user runs it: the window as Program.Main makes it, the
    // board's stand-in on the far end of a socat pair.
    //
    public class UpgradeTests
    {
        /// <summary>
        /// The flash byte offset at which the tests expect the image header.
        /// </summary>
        private const int Base = 0x100000;

        // drop the image (if any), pick the link's end and the baud rate, press 升级固件
        private static string Upgrade(FormDriver form, BoardLink link, string image)
        {
            if (image != null)
                form.Drop(image);
            form.Do(() =>
            {
                var port = form.Find<ComboBox>("comboBox_comSelect");
                // The pty path is not among the listed ports, so it is added and selected. 1500000
                // must already be one of the baud choices, because IndexOf gives -1 otherwise and
                // nothing is selected.
                port.SelectedIndex = port.Items.Add(link.HostPort);
                var baud = form.Find<ComboBox>("comboBox_baudSet");
                baud.SelectedIndex = baud.Items.IndexOf("1500000");
                form.Find<Button>("button_update").PerformClick();
                return 0;
            });
            // Waits up to 60 s for the line that ends every upgrade run; the caller checks the
            // result it reports.
            return form.WaitForLog("Finish update fiwmware", 60000);
        }

        [Fact]
        public void UpgradeWritesHeaderAndImageToFlash()
        {
            var image = new byte[10000];
            // Seed 1 gives the same 10000 bytes on every run.
            new Random(1).NextBytes(image);
            string imageFile = Path.GetTempFileName();
            File.WriteAllBytes(imageFile, image);
            try
            {
                using (var link = new BoardLink())
                using (var form = new FormDriver())
                {
                    string log = Upgrade(form, link, imageFile);
                    Assert.EndsWith("Finish update fiwmware, result: success\n", log);
                    Assert.Equal(100, form.Do(() => form.Find<ProgressBar>("progressBar_updateStatus").Value));
                    string[] controls = { "comboBox_baudSet", "comboBox_comSelect", "button_imageSelect", "button_update", "textBox_imageSelect" };
                    Assert.True(form.Do(() => controls.All(name => form.Find<Control>(name).Enabled)));

                    byte[] flash = link.Flash();
                    Assert.Equal(0x48495741u, BitConverter.ToUInt32(flash, Base));               // IMAGE_MAGIC
                    Assert.Equal(10000u, BitConverter.ToUInt32(flash, Base + 12));               // payload_length
                    Assert.Equal(0x00040000u, BitConverter.ToUInt32(flash, Base + 16));          // IMAGE_LOAD
                    Assert.Equal(0x00040001u, BitConverter.ToUInt32(flash, Base + 20));          // IMAGE_ENTRY
                    Assert.Equal(10000u, BitConverter.ToUInt32(flash, Base + 24));               // image_length
                    Assert.Equal(0xABCDEFA3u, BitConverter.ToUInt32(flash, Base + 36));          // IMAGE_ID
                    Assert.Equal(0xFFFF, MbootDevice.CheckSum16(flash.Skip(Base).Take(64).ToArray(), 64));
                    // The 16-bit word at offset 10 holds the complement of the image's checksum,
                    // so the two add up to 0xFFFF.
                    Assert.Equal(0xFFFF, (ushort)(BitConverter.ToUInt16(flash, Base + 10) + MbootDevice.CheckSum16(image, image.Length)));

                    Assert.Equal(image, flash.Skip(Base + 64).Take(image.Length));
                    // The image ends at Base + 10064, but the flash is written on to Base + 12288,
                    // three 4 KB blocks, with the 2224 bytes in between as zeros. The next 4 KB
                    // block keeps the 0xFF of a fresh flash file.
                    int end = Base + 64 + image.Length, sectorEnd = Base + 3 * 4096;
                    Assert.All(flash.Skip(end).Take(sectorEnd - end), b => Assert.Equal(0, b));
                    Assert.All(flash.Skip(sectorEnd).Take(4096), b => Assert.Equal(0xFF, b));
                }
            }
            finally
            {
                File.Delete(imageFile);
            }
        }

        [Fact]
        public void UpgradeWithoutImageFailsAndReleasesThePort()
        {
            using (var link = new BoardLink())
            using (var form = new FormDriver())
            {
                string log = Upgrade(form, link, null);
                Assert.EndsWith("Finish update fiwmware, result: fail\n", log);
                // The board side is still at 115200 and no descriptor of this process remains on
                // the host pty. The failed run therefore neither switched the rate nor kept the
                // port open.
                Assert.Equal(115200, link.Device.BaudRate);
                Assert.False(link.HostPortHeldOpen());
                Assert.True(form.Do(() => form.Find<Button>("button_update").Enabled));
            }
        }

        [Fact]
        public void UpgradeWithNobodyAnsweringFails()
        {
            string imageFile = Path.GetTempFileName();
            File.WriteAllBytes(imageFile, new byte[100]);
            try
            {
                using (var link = new BoardLink(withDevice: false))
                using (var form = new FormDriver())
                {
                    string log = Upgrade(form, link, imageFile);
                    Assert.Contains("Failed to connect " + link.HostPort + "\n", log);
                    Assert.EndsWith("Finish update fiwmware, result: fail\n", log);
                }
            }
            finally
            {
                File.Delete(imageFile);
            }
        }
    }
}
