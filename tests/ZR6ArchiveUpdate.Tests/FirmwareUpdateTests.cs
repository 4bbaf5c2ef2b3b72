using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZR6ArchiveUpdate.Tests
{
    /// <summary>
    /// The update and the recovery through the opening screen, against the ZR-6 stand-in
    /// (stubs/zr6_device.py), each test with its own stand-in process and port.
    /// </summary>
    public class FirmwareUpdateTests : IDisposable
    {
        private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string m_port = Path.Combine(Path.GetTempPath(), "zr6-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> m_messages = new List<string>();
        private Process m_device;

        private string Flash { get { return m_port + ".bin"; } }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>The paths of the files that the test host holds open.</summary>
        private static List<string> OpenFiles()
        {
            List<string> paths = new List<string>();
            byte[] buffer = new byte[4096];
            foreach (string fd in Directory.GetFiles("/proc/self/fd"))
            {
                int n = readlink(fd, buffer, buffer.Length);
                if (n > 0)
                    paths.Add(Encoding.UTF8.GetString(buffer, 0, n));
            }
            return paths;
        }

        private void StartDevice(string options)
        {
            string top = Output;
            while (!Directory.Exists(Path.Combine(top, "stubs")))
                top = Path.GetDirectoryName(top.TrimEnd('/'));
            string args = "\"" + Path.Combine(top, "stubs", "zr6_device.py") + "\" \"" + m_port + "\" \"" + Flash + "\"";
            m_device = Process.Start(new ProcessStartInfo("python3", args + " " + options) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(m_port); i++)
                Thread.Sleep(50);
        }

        /// <summary>Types the port into the opening screen, clicks Update and reads the result.</summary>
        private string Update(bool bootLoader, string port)
        {
            Directory.SetCurrentDirectory(Output);
            Form_OpeningScreen screen = new Form_OpeningScreen(bootLoader);
            string result = null;
            using (Gui.CloseEach(f => !(f is Form_OpeningScreen || f is Form_ZR6FWUpdate), m_messages))
            {
                Gui.Run(screen, () =>
                {
                    Gui.Find<ComboBox>(screen, "comboBox_Port").Text = port;
                    Gui.Find<Button>(screen, "button_Update").PerformClick();
                    result = Gui.Find<Label>(screen, "label_Result").Text;
                });
            }
            return result;
        }

        private void AssertFlashHoldsTheImage()
        {
            for (int i = 0; i < 100 && !File.Exists(Flash); i++)
                Thread.Sleep(50);
            byte[] flash = File.ReadAllBytes(Flash);
            int end = 0;
            foreach (string line in File.ReadAllLines(Path.Combine(Output, "Hex", "zr6 v231.hex")).Where(l => l.Substring(7, 2) == "00"))
            {
                int count = Convert.ToInt32(line.Substring(1, 2), 16), address = Convert.ToInt32(line.Substring(3, 4), 16);
                for (int i = 0; i < count; i++)
                    Assert.Equal(Convert.ToByte(line.Substring(9 + 2 * i, 2), 16), flash[address + i]);
                end = Math.Max(end, address + count);
            }
            Assert.Equal(10000, end);
        }

        [Fact]
        public void UpdateWakesTheReceiverAndWritesTheImage()
        {
            StartDevice("");
            Assert.Equal("FIRMWARE UPDATE COMPLETE!", Update(false, m_port));
            AssertFlashHoldsTheImage();
            Assert.Empty(m_messages);
        }

        [Fact]
        public void RecoveryWritesTheImageToAReceiverInItsBootLoader()
        {
            StartDevice("--boot-loader");
            Assert.Equal("FIRMWARE UPDATE COMPLETE!", Update(true, m_port));
            AssertFlashHoldsTheImage();
            Assert.Empty(m_messages);
        }

        [Fact]
        public void LinesWhoseChecksumTheReceiverRejectsAreSentAgain()
        {
            StartDevice("--boot-loader --line-error");
            Assert.Equal("FIRMWARE UPDATE COMPLETE!", Update(true, m_port));
            AssertFlashHoldsTheImage();
            Assert.Empty(m_messages);
        }

        [Fact]
        public void UpdateFailsWithoutAFirmwareFile()
        {
            string hex = Path.Combine(Output, "Hex");
            File.WriteAllText(m_port, "");
            Directory.Move(hex, m_port + ".hex");
            try
            {
                Assert.Equal("FIRMWARE UPDATE FAILED!", Update(false, m_port));
            }
            finally
            {
                Directory.Move(m_port + ".hex", hex);
            }
            Assert.Equal(new[] { "MessageBoxForm: No valid file to download found in current directory", "MessageBoxForm: Invalid Hex File Size" }, m_messages);
            Assert.DoesNotContain(m_port, OpenFiles());
        }

        [Fact]
        public void BytesAboveSevenBitsAreWrittenUnchanged()
        {
            File.WriteAllText(m_port, "");
            SerialClass port = new SerialClass { PortName = m_port };
            port.Open();
            port.Write(new byte[] { 0x4D, 0x80, 0xFF, 0x0D }, 1, 2);
            port.Close();
            Assert.Equal(new byte[] { 0x80, 0xFF }, File.ReadAllBytes(m_port));
        }

        [Fact]
        public void UpdateFailsWhenNothingAnswers()
        {
            File.WriteAllText(m_port, "");
            Assert.Equal("FIRMWARE UPDATE FAILED!", Update(false, m_port));
            Assert.Equal(new[] { "MessageBoxForm: Firmware Update Failed" }, m_messages);
        }

        [Fact]
        public void APortThatDoesNotExistClosesTheProgressFormAndTheProgramGoesOn()
        {
            Assert.Equal("", Update(false, m_port));
            Assert.Equal(new[] { "MessageBoxForm: Invalid Port " + m_port + "!", "MessageBoxForm: No Response from ZR-6" }, m_messages);
        }

        public void Dispose()
        {
            if (m_device != null)
            {
                m_device.Kill();
                m_device.WaitForExit();
            }
            File.Delete(m_port);
            File.Delete(Flash);
        }
    }
}
