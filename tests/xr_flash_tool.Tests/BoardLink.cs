using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Stubs;
using Xunit;

namespace xr_flash_tool.Tests
{
    //
    // A socat pseudo-terminal pair: the host's end, and the other end served
    // by the board's stand-in (stubs/MbootDevice) on a thread, or by nobody.
    //
    sealed class BoardLink : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "xr_flash_tool." + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly Thread deviceThread;
        public readonly string HostPort;
        public readonly string FlashFile;
        public readonly MbootDevice Device;

        public BoardLink(bool withDevice = true)
        {
            Directory.CreateDirectory(dir);
            HostPort = Path.Combine(dir, "host");
            string devicePort = Path.Combine(dir, "device");
            // raw,echo=0 keeps each pty from echoing or translating bytes, so binary frames pass
            // through as sent; link= names the symlink each end gets.
            socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + HostPort + " pty,raw,echo=0,link=" + devicePort) { UseShellExecute = false });
            // socat makes the links asynchronously, so this polls every 50 ms and fails the test
            // after 10 s.
            for (int waited = 0; !File.Exists(HostPort) || !File.Exists(devicePort); waited += 50)
            {
                Assert.True(waited < 10000, "socat made no pty pair");
                Thread.Sleep(50);
            }
            if (withDevice)
            {
                FlashFile = Path.Combine(dir, "flash.bin");
                Device = new MbootDevice(devicePort, FlashFile);
                deviceThread = new Thread(Device.Run);
                deviceThread.Start();
            }
        }

        public SerialPort OpenHost()
        {
            var sp = new SerialPort(HostPort, 115200, Parity.None, 8, StopBits.One);
            sp.ReadTimeout = 5000;
            sp.Open();
            return sp;
        }

        // what the stand-in's flash holds now
        public byte[] Flash()
        {
            using (var fs = new FileStream(FlashFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var copy = new MemoryStream())
            {
                fs.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string LinkTarget(string path)
        {
            var buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            // readlink writes no terminating NUL, so only the returned length is decoded; a
            // negative result, as for a path that is not a link, gives null.
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
        }

        // whether this process still has the host's end of the pair open
        public bool HostPortHeldOpen()
        {
            string pty = LinkTarget(HostPort);
            // Each /proc/self/fd entry links to what that descriptor has open, so a match with the
            // host link's pty target means a descriptor is still open on it.
            return Directory.GetFileSystemEntries("/proc/self/fd").Any(fd => LinkTarget(fd) == pty);
        }

        public void Dispose()
        {
            if (Device != null)
            {
                // Stop only sets a flag; Run sees it at its next 100 ms read timeout, closes the
                // port and flash file and returns. Join therefore ends after both are closed,
                // before socat and the directory holding the flash file go away.
                Device.Stop();
                deviceThread.Join();
            }
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
