/*
 * Checks the lesson wizard and the keypad comparer from the outside. The wizard is driven through
 * its own buttons on a real message loop, while a timer closes the opening screen that the wizard
 * leads to and records its title.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZR6ArchiveUpdate.Tests
{
    public class LessonTests
    {
        [Fact]
        public void FinishOnTheLastPageRemembersTheChoiceAndOpensTheOpeningScreen()
        {
            // Starts from the state in which the lesson is still shown, so the registry value
            // checked at the end can only come from this run's checkbox.
            Program.SetRegistryKey(false);
            LessonWizardStart lesson = new LessonWizardStart();
            List<string> closed = new List<string>();
            string lastButton = null;
            Timer closer = Gui.CloseEach(f => f is Form_OpeningScreen, closed);
            lesson.Shown += (s, e) =>
            {
                Button next = Gui.Find<Button>(lesson, "button_Next");
                // Three clicks reach the last page, where the button reads Finish; the fourth
                // click, made with the box checked, finishes the wizard.
                for (int i = 0; i < 3; i++)
                    next.PerformClick();
                lastButton = next.Text;
                Gui.Find<CheckBox>(lesson, "checkBox_DoNotShow").Checked = true;
                next.PerformClick();
            };
            Application.Run(lesson);
            closer.Dispose();

            Assert.Equal("Finish", lastButton);
            Assert.Equal(new[] { "Form_OpeningScreen: ZR-6 Firmware Update" }, closed);
            Assert.Equal("1", Registry.GetValue(@"HKEY_CURRENT_USER\Software\TalroVo\ZR6", "Lesson", null));
        }
    }

    public class KeypadTests
    {
        [Fact]
        public void KeypadsAreOrderedByTheirSortString()
        {
            List<SplashScreen.Keypads2> keypads = new List<SplashScreen.Keypads2>();
            foreach (string name in new[] { "Zone 3", "Zone 1", "Zone 2" })
                keypads.Add(new SplashScreen.Keypads2 { m_sort_string = name });

            keypads.Sort(new Keypad2Comparer());

            Assert.Equal(new[] { "Zone 1", "Zone 2", "Zone 3" }, keypads.ConvertAll(k => k.m_sort_string));
        }
    }
}
