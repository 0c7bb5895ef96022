using System;
using System.IO.Ports;
using Model;
using Xunit;

namespace xr_flash_tool.Tests
{
    public class MbootHostTests
    {
        private static byte[] Pattern(int len)
        {
            var data = new byte[len];
            // Seeding with the length gives the same bytes for a given length on every run.
            new Random(len).NextBytes(data);
            return data;
        }

        [Fact]
        public void MemoryWriteThenRead()
        {
            using (var link = new BoardLink())
            using (SerialPort sp = link.OpenHost())
            {
                Assert.True(MbootHost.SyncDevice(sp, 5000));
                byte[] word = { 0x78, 0x56, 0x34, 0x12 };
                Assert.Equal(0, MbootHost.WriteBytes(sp, word, 0x20000000, 4));
                var read = new byte[4];
                Assert.Equal(0, MbootHost.ReadBytes(sp, read, 0x20000000, 4));
                Assert.Equal(word, read);

                // one byte: the odd tail of the checksums
                Assert.Equal(0, MbootHost.WriteBytes(sp, new byte[] { 0xA5 }, 0x20000011, 1));
                var one = new byte[1];
                Assert.Equal(0, MbootHost.ReadBytes(sp, one, 0x20000011, 1));
                Assert.Equal(0xA5, one[0]);
            }
        }

        [Fact]
        public void StreamWriteThenRead()
        {
            using (var link = new BoardLink())
            using (SerialPort sp = link.OpenHost())
            {
                byte[] data = Pattern(3001);
                Assert.Equal(0, MbootHost.StreamWrite(sp, data, 0x20001000, (uint)data.Length));
                var read = new byte[data.Length];
                Assert.Equal(0, MbootHost.StreamRead(sp, read, 0x20001000, (uint)read.Length));
                Assert.Equal(data, read);
            }
        }

        [Fact]
        public void FlashWriteReadEraseAndInfo()
        {
            using (var link = new BoardLink())
            using (SerialPort sp = link.OpenHost())
            {
                // 40 sectors: one 16 KB round and a remainder of 8
                byte[] data = Pattern(40 * 512);
                // Sector 0x10000 / 512 = 128, so the 40 sectors span bytes 0x10000 to 0x14FFF.
                Assert.Equal(0, MbootHost.FlashWrite(sp, data, 0x10000 / 512, 40));
                var read = new byte[data.Length];
                Assert.Equal(0, MbootHost.FlashRead(sp, read, 0x10000 / 512, 40));
                Assert.Equal(data, read);

                Assert.Equal(0, MbootHost.FlashErase(sp, MbootHost.FLASHEraseCmd.MBOOT_FLASH_ECMD_E4K, 0x10000));
                Assert.Equal(0, MbootHost.FlashRead(sp, read, 0x10000 / 512, 40));
                for (int i = 0; i < 4096; i++)
                    Assert.Equal(0xFF, read[i]);
                Assert.Equal(data[4096], read[4096]);
                Assert.Equal(data[data.Length - 1], read[read.Length - 1]);

                var info = new byte[16];
                Assert.Equal(0, MbootHost.FlashGetInfo(sp, info));
                Assert.Equal(new byte[] { 0x00, 0x40, 0x00, 0x00 }, new ArraySegment<byte>(info, 0, 4));
            }
        }

        [Fact]
        public void ControlCommands()
        {
            using (var link = new BoardLink())
            using (SerialPort sp = link.OpenHost())
            {
                uint lcr = (uint)MbootHost.UART_CFG.MBOOT_UART_SETHIGHBAUDRATE << 24 | 1500000;
                Assert.Equal(0, MbootHost.SetUart(sp, lcr));
                Assert.Equal(1500000, sp.BaudRate);
                Assert.Equal(1500000, link.Device.BaudRate);
                Assert.True(MbootHost.SyncDevice(sp, 5000));
                var read = new byte[4];
                Assert.Equal(0, MbootHost.ReadBytes(sp, read, 0x20000000, 4));

                Assert.Equal(0, MbootHost.SetCheckCS(sp, 0));
                Assert.Equal(0, MbootHost.WriteBytes(sp, new byte[] { 1, 2 }, 0x20000000, 2));
                Assert.Equal(0, MbootHost.ReadBytes(sp, read, 0x20000000, 2));
                Assert.Equal(new byte[] { 1, 2 }, new ArraySegment<byte>(read, 0, 2));

                Assert.Equal(0, MbootHost.SetJtag(sp, 1));
                Assert.Equal(1, link.Device.Jtag);
                Assert.Equal(0, MbootHost.SetPC(sp, 0x00040001));
                Assert.Equal(0x00040001u, link.Device.PC);
                Assert.Equal(0, MbootHost.SysReboot(sp));
                Assert.True(link.Device.Rebooted);
            }
        }

        [Fact]
        public void ErrorAnswerReachesTheCaller()
        {
            using (var link = new BoardLink())
            using (SerialPort sp = link.OpenHost())
            {
                uint end = 4 * 1024 * 1024 / 512;
                Assert.Equal(-(int)MbootHost.ErrorType.MBOOT_ERR_INVALID, MbootHost.FlashWrite(sp, new byte[512], end, 1));
            }
        }

        [Fact]
        public void SyncFailsWithNobodyAnswering()
        {
            using (var link = new BoardLink(withDevice: false))
            using (SerialPort sp = link.OpenHost())
            {
                // withDevice: false leaves the other pty end unserved, so nothing answers within
                // the 1000 ms given.
                Assert.False(MbootHost.SyncDevice(sp, 1000));
            }
        }
    }
}
