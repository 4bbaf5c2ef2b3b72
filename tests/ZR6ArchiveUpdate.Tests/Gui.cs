using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms and Program's static state are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZR6ArchiveUpdate.Tests
{
    /// <summary>Drives the program's forms as a user would, on the test's own message loop.</summary>
    static class Gui
    {
        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>Shows the form, runs act once it is on the screen, then closes it.</summary>
        public static void Run(Form form, Action act)
        {
            form.Shown += (s, e) => { act(); form.Close(); };
            Application.Run(form);
        }

        /// <summary>
        /// Polls the open forms while the loop runs: each form that <paramref name="pick"/> takes
        /// is closed, and its text (a message box's message) is added to the list.
        /// </summary>
        public static Timer CloseEach(Func<Form, bool> pick, List<string> closed)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.Visible && pick(form))
                    {
                        FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        closed.Add(form.GetType().Name + ": " + (message != null ? message.GetValue(form) : form.Text));
                        form.BeginInvoke(new Action(form.Close));
                    }
                }
            };
            timer.Start();
            return timer;
        }
    }
}
