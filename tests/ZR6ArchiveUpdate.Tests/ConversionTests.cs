using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZR6ArchiveUpdate.Tests
{
    public class ConversionTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "zr6-archive-" + Guid.NewGuid().ToString("N"));
        private static readonly string[] Trailing = { "[Zones]", "Zone1=Kitchen" };

        /// <summary>
        /// An old-layout archive: 8 records of 128 bytes in field order, the end record and the
        /// lines an archive keeps after it.
        /// </summary>
        private string OldArchive(string name)
        {
            List<byte> data = new List<byte>();
            for (int i = 0; i < 20; i++)
                data.AddRange(new byte[] { (byte)i, 0x10 });                    // presets 0x1000 + i
            data.AddRange(new byte[] { 0x45, 0x23, 0x78, 0x06, 1, 0x81, 5, 7 });  // FM, AM, band, mac id, next preset, preset used
            data.Add(0x50);                                                     // page volume
            data.AddRange(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });            // link, page and party flags
            foreach (int setting in new[] { 0x20, 0x30, 0x40, 0x60, 0x70 })     // base, treble, loudness, volume, gain
                data.AddRange(Enumerable.Range(setting, 7).Select(v => (byte)v));
            data.AddRange(new byte[] { 1, 0, 1 });                              // zone 4 to 6 preouts
            data.AddRange(Enumerable.Range(0, 7).Select(v => (byte)v));         // source names
            data.AddRange(new byte[16]);                                        // filler
            data.AddRange("V1.05\0\0".Select(c => (byte)c));                    // version
            data.AddRange(new byte[] { 0xEF, 0xBE });                           // checksum 0xBEEF

            List<string> lines = new List<string>();
            for (int r = 0; r < 8; r++)
            {
                byte[] record = new byte[] { 0x10, 0, (byte)(r * 16), 0 }.Concat(data.Skip(r * 16).Take(16)).ToArray();
                lines.Add(":" + BitConverter.ToString(record).Replace("-", "") + ((256 - record.Sum(b => b) % 256) % 256).ToString("X2"));
            }
            lines.Add(":00000001FF");
            lines.AddRange(Trailing);
            Directory.CreateDirectory(m_folder);
            string file = Path.Combine(m_folder, name);
            File.WriteAllLines(file, lines);
            return file;
        }

        private static byte[] Bytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        [Fact]
        public void AnOldArchiveBecomesSixteenRecordsOfTheNewLayout()
        {
            string newFile;
            Assert.True(ConfigDataConversion.ConvertConfigData(OldArchive("house.zrcfg"), out newFile, 2.31));

            Assert.EndsWith(Path.Combine("data", "Temp", "house.zrcfg"), newFile.Replace('\\', Path.DirectorySeparatorChar));
            string[] lines = File.ReadAllLines(newFile);
            Assert.Equal(new[] { ":00000001FF" }.Concat(Trailing), lines.Skip(16));
            List<byte> data = new List<byte>();
            for (int r = 0; r < 16; r++)
            {
                byte[] record = Bytes(lines[r].Substring(1));
                Assert.Equal(new byte[] { 0x10, 0, (byte)(r * 16), 0 }, record.Take(4));
                Assert.Equal(0, record.Sum(b => b) % 256);
                data.AddRange(record.Skip(4).Take(16));
            }
            Func<int, int, byte[]> at = (offset, count) => data.Skip(offset).Take(count).ToArray();
            Assert.Equal(new byte[] { 0x81, 0x50, 1, 0, 0, 0, 0, 0, 1, 0, 0, 1, 5, 7 }, at(2, 14));
            Assert.Equal(Bytes("45237806" + "00100110021003100410051006100710081009100A100B100C100D10"), at(16, 32));
            Assert.Equal(Bytes("0E100F101010111012101310" + "010203040506070809" + "FFFFFF"), at(48, 24));
            Assert.Equal(Bytes("20212223242526" + "08"), at(72, 8));
            Assert.Equal(Bytes("3031323334353608"), at(91, 8));
            Assert.Equal(Bytes("4041424344454601"), at(110, 8));
            Assert.Equal(Bytes("60616263646566BC"), at(129, 8));
            Assert.Equal(Bytes("70717273747576" + "00010203040506" + "6464"), at(148, 7).Concat(at(167, 9)));
            Assert.Equal(Bytes("64" + "56322E313000" + "FF" + "EFBE" + "000000000000"), at(192, 16));
            Assert.Equal(new byte[48], at(208, 48));
            File.Delete(newFile);
        }

        [Fact]
        public void OnlyAWholeOldArchiveWithAFolderUnderNewFirmwareIsConverted()
        {
            string old = OldArchive("old.zrcfg"), newFile;
            Assert.True(ConfigDataConversion.ConvertConfigData(old, out newFile, 1.99));
            Assert.Equal(old, newFile);

            string converted;
            ConfigDataConversion.ConvertConfigData(old, out converted, 2.31);
            Assert.True(ConfigDataConversion.ConvertConfigData(converted, out newFile, 2.31));
            Assert.Equal(converted, newFile);
            File.Delete(converted);

            string damaged = Path.Combine(m_folder, "damaged.zrcfg");
            File.WriteAllLines(damaged, Enumerable.Repeat(":0400000001020304F2", 8).Concat(new[] { ":00000001FF" }));
            Assert.False(ConfigDataConversion.ConvertConfigData(damaged, out newFile, 2.31));
            Assert.Equal(damaged, newFile);
            File.Delete(Path.Combine(Application.StartupPath, "data", "Temp", "damaged.zrcfg"));

            string before = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(m_folder);
            Assert.False(ConfigDataConversion.ConvertConfigData("old.zrcfg", out newFile, 2.31));
            Directory.SetCurrentDirectory(before);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }
    }
}
