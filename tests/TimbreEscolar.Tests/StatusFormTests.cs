/*
 * Builds StatusForm against the test server's port and www folder and inspects its controls to
 * check the status text, hide-on-close behaviour and the autostart checkbox. Label checks search
 * every nested control rather than only the form's direct children, and each test starts from a
 * fresh database through TestServer.Reset.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using TimbreEscolar;
using Xunit;

namespace TimbreEscolar.Tests
{
    public class StatusFormTests
    {
        private static Control[] AllControls(Control parent)
        {
            // Works depth-first, listing each control before its own descendants; for example, a
            // panel holding two labels yields panel, label, label.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c))).ToArray();
        }

        private static bool ShowsLabel(Form form, string text)
        {
            // Uses a substring match, so the label may carry extra text around the wanted phrase.
            return AllControls(form).OfType<Label>().Any(l => l.Text.Contains(text));
        }

        [Fact]
        public void StatusLineShowsPausedThenHoliday()
        {
            int port = TestServer.Reset();
            // Pausing the system makes the status read SISTEMA PAUSADO, and the fresh database
            // reports no pending active bells.
            Database.UpdateSystemSettings(null, false);
            using (var form = new StatusForm(port, TestServer.WwwDir))
            {
                Assert.True(ShowsLabel(form, "SISTEMA PAUSADO"));
                Assert.True(ShowsLabel(form, "Sin timbres activos pendientes"));
            }

            // Re-enabling the system and adding a holiday that starts and ends on today's local
            // date switches the status to the holiday message with its name.
            Database.UpdateSystemSettings(null, true);
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Database.CreateHoliday("Fiesta local", today, today);
            using (var form = new StatusForm(port, TestServer.WwwDir))
            {
                Assert.True(ShowsLabel(form, "DÍA FESTIVO (Fiesta local)"));
            }
        }

        [Fact]
        public void ClosingTheWindowOnlyHidesIt()
        {
            int port = TestServer.Reset();
            using (var form = new StatusForm(port, TestServer.WwwDir))
            {
                form.Show();
                // DoEvents lets the form process its show and close messages before the asserts
                // run.
                Application.DoEvents();
                form.Close();
                Application.DoEvents();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
            }
        }

        [Fact]
        public void AutostartCheckboxWritesAndRemovesTheRunValue()
        {
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Creates the Run key if it is absent, so OpenSubKey below does not return null; this
            // test writes to the real current-user registry.
            Registry.CurrentUser.CreateSubKey(runKey).Dispose();
            int port = TestServer.Reset();
            using (var form = new StatusForm(port, TestServer.WwwDir))
            {
                // Single fails the test unless the form holds exactly one checkbox.
                var check = AllControls(form).OfType<CheckBox>().Single();

                check.Checked = true;
                using (var key = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    // Checking the box must write the ColeTimbre value containing a double quote,
                    // and unchecking it must delete that value.
                    Assert.Contains("\"", (string)key.GetValue("ColeTimbre"));
                }

                check.Checked = false;
                using (var key = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    Assert.Null(key.GetValue("ColeTimbre"));
                }
            }
        }
    }
}
