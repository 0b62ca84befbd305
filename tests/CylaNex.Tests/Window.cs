using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CylaNex.Tests
{
    /// <summary>Drives the Control Panel window as a person would: it needs a display (xvfb-run).</summary>
    internal static class Window
    {
        public static MainForm Open(int tab)
        {
            MainForm form = new MainForm();
            form.Show();
            Controls(form).OfType<TabControl>().Single().SelectedIndex = tab;
            Application.DoEvents();
            return form;
        }

        public static IEnumerable<Control> Controls(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in Controls(child)) yield return d;
            }
        }

        public static bool Shows(Control form, string text) { return Controls(form).Any(c => c.Visible && c.Text == text); }

        public static void Click(Control form, string text) { Controls(form).OfType<Button>().Single(b => b.Visible && b.Text == text).PerformClick(); }

        /// <summary>The text box laid out under the label with this text.</summary>
        public static TextBox Input(Control form, string label)
        {
            Label l = Controls(form).OfType<Label>().Single(c => c.Visible && c.Text == label);
            return l.Parent.Controls.OfType<TextBox>().Single(t => t.Left == l.Left && t.Top > l.Top && t.Top - l.Top < 40);
        }

        /// <summary>Runs the window's messages until the condition holds, for up to 15 seconds.</summary>
        public static void Pump(Func<bool> done)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(w.Elapsed.TotalSeconds < 15, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
