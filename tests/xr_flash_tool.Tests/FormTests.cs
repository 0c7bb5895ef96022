/*
 * Checks the window without any serial link: the title and default baud rate after start, a
 * dropped file becoming the image, and an upgrade refused when no port is listed.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace xr_flash_tool.Tests
{
    public class FormTests
    {
        [Fact]
        public void StartShowsVersionAndDefaultBaudrate()
        {
            using (var form = new FormDriver())
            {
                Assert.Equal("XR_FLASH_TOOL - V0.3.0.180326", form.Do(() => form.Form.Text));
                var baud = form.Find<ComboBox>("comboBox_baudSet");
                Assert.Equal("921600", form.Do(() => baud.Text));
                Assert.Equal(2, form.Do(() => baud.SelectedIndex));
                // a rate typed into the box has no index in baudrateArray: the box takes only its own
                Assert.Equal(ComboBoxStyle.DropDownList, form.Do(() => baud.DropDownStyle));
            }
        }

        [Fact]
        public void DroppedFileBecomesTheImage()
        {
            string image = Path.GetTempFileName();
            // 1234 zero bytes, so the length shown in the log line can be checked.
            File.WriteAllBytes(image, new byte[1234]);
            try
            {
                using (var form = new FormDriver())
                {
                    form.Drop(image);
                    Assert.Equal(image, form.Do(() => form.Find<TextBox>("textBox_imageSelect").Text));
                    Assert.Contains("Select Image File: " + image + ", length 1234\n", form.Log);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the temporary file does not stay behind.
                File.Delete(image);
            }
        }

        [Fact]
        public void UpgradeWithoutPortStartsNothing()
        {
            using (var form = new FormDriver())
            {
                var update = form.Find<Button>("button_update");
                form.Do(() =>
                {
                    // Emptying the port list on the UI thread leaves no port to pick. The click
                    // must then log only this message and leave the button enabled.
                    form.Find<ComboBox>("comboBox_comSelect").Items.Clear();
                    update.PerformClick();
                    return 0;
                });
                Assert.Equal("COM port is not set\n", form.Log);
                Assert.True(form.Do(() => update.Enabled));
            }
        }
    }
}
