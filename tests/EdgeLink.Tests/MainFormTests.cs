using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EdgeLink.Tests
{
    public class MainFormTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "edgelink-ui-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// settings.ini is written to the temp folder this test reads back.
        /// </summary>
        public MainFormTests() { Config.DirOverride = dir; }

        public void Dispose() { Config.DirOverride = null; }

        private static IEnumerable<Control> All(Control c)
        {
            // Depth-first, including nested controls.
            foreach (Control k in c.Controls) { yield return k; foreach (Control d in All(k)) yield return d; }
        }

        private static void Invoke(Control c, string method)
        {
            // Calls the protected On* method to raise the event without real input.
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void SettingsAreSavedAndStartWithoutALicenceAsksToSignIn()
        {
            using (var f = new MainForm(false))
            {
                f.Show();
                Application.DoEvents();
                // The Settings page sits behind the licence gate; the debugging hook shows it.
                f.ShotPage(4);
                Control settings = All(f).First(c => c is Panel && c.Visible && All(c).Any(k => k.Text == "Largest file to send"));
                // Flips each toggle, so the expected lines below are the flipped defaults.
                foreach (Toggle t in All(settings).OfType<Toggle>()) t.Checked = !t.Checked;
                Field[] fields = All(settings).OfType<Field>().ToArray();
                fields[0].Box.Text = "DESK-2";
                fields[1].Box.Text = "25100";
                // The port is committed when focus leaves the field. The file is read right after
                // this.
                Invoke(fields[1].Box, "OnLeave");
                string ini = File.ReadAllText(Path.Combine(dir, "settings.ini"));
                foreach (string line in new[] { "SyncClipboard=0", "AllowScreenView=0", "ScrollLockHotkey=0", "StartWithWindows=1", "StartMinimized=1", "AutoConnect=1", "DeviceName=DESK-2", "Port=25100" })
                    Assert.Contains(line, ini);

                f.ShotPage(0);
                Btn start = All(f).OfType<Btn>().First(b => b.Text == "Start sharing");
                // Without a licence, Start leads to the account page and the button keeps its
                // label.
                Invoke(start, "OnClick");
                Control account = All(f).First(c => c is Panel && c.Visible && All(c).Any(k => k.Text == "Sign in to start your free trial."));
                Assert.Contains(All(account), c => c.Text == "Account");
                Assert.Equal("Start sharing", start.Text);
            }
        }
    }
}
