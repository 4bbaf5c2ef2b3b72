/*
 * Runs the program's entry point against a temporary folder of hex files. The tests check which
 * first screen the registry choice gives, the newest version found for each model, the up-to-date
 * check, the F1 help flag and the logger's output. RunMain lets a timer close every form that
 * appears and returns their titles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ZR6ArchiveUpdate.Tests
{
    public class ProgramTests
    {
        private static List<string> RunMain(string folder)
        {
            List<string> shown = new List<string>();
            string before = Directory.GetCurrentDirectory();
            // Main runs with the temporary folder as its current directory, where the Hex files
            // were made; the old directory is put back afterwards.
            Directory.SetCurrentDirectory(folder);
            using (Gui.CloseEach(f => true, shown))
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Directory.SetCurrentDirectory(before);
            return shown;
        }

        [Fact]
        public void StartFindsTheNewestFirmwareOfEachModelAndShowsTheLessonUntilItIsDeclined()
        {
            string folder = Path.Combine(Path.GetTempPath(), "zr6-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Hex"));
            // Expected: zr6 231 wins over 226 and 2 whatever the case, TsPro 104 wins over 101,
            // and solo6ir, with no file, stays at 0.
            foreach (string name in new[] { "ZR6 v226.hex", "zr6 v231.hex", "TsPro v104.hex", "TsPro v101.hex", "soloMd v102.hex", "readme.hex", "zr6 v2.hex" })
                File.WriteAllText(Path.Combine(folder, "Hex", name), "");

            Program.SetRegistryKey(true);
            List<string> declined = RunMain(folder);
            Program.SetRegistryKey(false);
            List<string> first = RunMain(folder);

            Assert.Equal(new[] { "Form_OpeningScreen: ZR-6 Firmware Update" }, declined);
            Assert.Equal(new[] { "LessonWizardStart: ZR-6 Firmware Update - Lesson" }, first);
            Assert.Equal(new[,] { { "zr6", "231" }, { "TsPro", "104" }, { "soloMd", "102" }, { "solo6ir", "0" } }, Program.firmwareVersions);
            // The zr6 version 231 appears here as 2.31.
            Assert.Equal(2.31, Program.m_current_firmware_version);
            Assert.Equal(9, Program.MAX_LIBRARIES);
            // The tests' configuration has no fileLog setting, so no log file is made.
            Assert.False(Directory.Exists(Path.Combine(folder, "log")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AVersionIsUpToDateWhenItIsAtLeastTheNewestFileFound()
        {
            Program.firmwareVersions = new[,] { { "zr6", "231" }, { "TsPro", "104" }, { "soloMd", "102" }, { "solo6ir", "0" } };

            // 230 is below the newest zr6 file, 231, and the model name matches without regard to
            // case.
            Assert.False(Program.isVersionUpToDate("ZR6", "230"));
            Assert.True(Program.isVersionUpToDate("zr6", "231"));
            Assert.True(Program.isVersionUpToDate("TsPro", "105"));
            // solo6md is looked up at soloMd's row, index 2, which the next assertion reads back.
            Assert.False(Program.isVersionUpToDate("solo6md", "101"));
            Assert.Equal(2, Program.m_keypad_index);
            Assert.True(Program.isVersionUpToDate("solo6md", "102"));
            Assert.False(Program.isVersionUpToDate("zr6", "two"));
            Assert.False(Program.isVersionUpToDate("zr7", "999"));
        }

        [Fact]
        public void F1CanTryAgainWhenNoHelpViewerStarted()
        {
            FieldInfo shown = typeof(Program).GetField("m_helpWasShown", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo process = typeof(Program).GetField("m_helpProcess", BindingFlags.NonPublic | BindingFlags.Static);
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            Program.InvokeHelp();

            // Whether or not a help viewer starts on this machine, the flag must match whether a
            // process was kept, so a failed start lets F1 try again.
            Assert.Equal(process.GetValue(null) != null, shown.GetValue(null));
        }

        [Fact]
        public void TheLogStampsEachLineAndStartsEmpty()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "an earlier run\n");

            // Creating the logger empties the file, dropping the earlier run's line.
            Logger logger = new Logger(file);
            Assert.Equal("", File.ReadAllText(file));
            logger.Write(true, "ZR6 Update program started");
            logger.Write(false, "plain");

            string[] lines = File.ReadAllLines(file);
            // Passing true prefixes a timestamp and a semicolon; false writes the text alone.
            Assert.Matches(new Regex(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\.\d{3}; ZR6 Update program started$"), lines[0]);
            Assert.Equal("plain", lines[1]);
            Assert.Equal(2, lines.Length);
            File.Delete(file);
        }
    }
}
