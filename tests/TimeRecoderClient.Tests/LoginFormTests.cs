/*
 * Drives the login dialog end to end against a Python stub service that each test starts and
 * kills. The constructor finds the stubs folder, launches the service with a known account, and
 * points BaseUrl at the address the service prints. It also seeds the settings with known values.
 * SignIn fills the dialog from a UI timer, and the tests check the dialog result, the service's
 * log lines and whether the settings changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TimeRecoderClient.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeRecoderClient.Tests
{
    /// <summary>
    /// 設定 → ブラウザ接続設定 on a MainForm, against stubs/timecard_service.py started for each test.
    /// </summary>
    public class LoginFormTests : IDisposable
    {
        const string Group = "group1";
        const string Admin = "admin1";
        const string Password = "secret1";

        readonly Process service;
        readonly List<string> serviceOutput = new List<string>();

        public LoginFormTests()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder until a directory holding "stubs" is found.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            service = new Process();
            // Arguments are the quoted script path, 0 and the account as group:admin:password; the
            // real address is taken from the service's output below.
            service.StartInfo = new ProcessStartInfo("python3", string.Format("\"{0}\" 0 {1}:{2}:{3}", Path.Combine(root, "stubs", "timecard_service.py"), Group, Admin, Password))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Output events arrive on pool threads, so both streams feed one list under a lock.
            DataReceivedEventHandler collect = (s, e) => { lock (serviceOutput) if (e.Data != null) serviceOutput.Add(e.Data); };
            service.OutputDataReceived += collect;
            service.ErrorDataReceived += collect;
            service.Start();
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            string listening = null;
            // Polls up to 100 times at 100 ms, about 10 s; if no line appears, listening stays
            // null and the Substring below throws, failing the test.
            for (int i = 0; i < 100 && listening == null; i++)
            {
                Thread.Sleep(100);
                listening = Output().FirstOrDefault(line => line.StartsWith("listening on "));
            }
            Settings.Default["BaseUrl"] = "http://" + listening.Substring("listening on ".Length) + "/";

            // Known values let AssertSettingsAsBefore detect any write by the dialog.
            Settings.Default.GroupID = "before-group";
            Settings.Default.AdminID = "before-admin";
            Settings.Default.PortNumber = 0;
        }

        public void Dispose()
        {
            service.Kill();
            service.WaitForExit();
        }

        List<string> Output()
        {
            // Returns a copy so callers can enumerate while more lines keep arriving.
            lock (serviceOutput) return serviceOutput.ToList();
        }

        /// <summary>
        /// Opens the dialog from MainForm's menu, types the account and clicks ログイン. A message box
        /// that comes up is closed; if the dialog is still open after it, the dialog is closed too.
        /// Returns the dialog's result and whether a message box was shown with the dialog left open.
        /// </summary>
        static (DialogResult result, bool toldAndLeftOpen) SignIn(string group, string admin, string password)
        {
            using (MainForm main = new MainForm())
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                LoginForm login = null;
                bool told = false, toldAndLeftOpen = false;
                // If no message box ever appears, the dialog is closed after 20 s so the test
                // cannot hang.
                DateTime deadline = DateTime.Now.AddSeconds(20);
                timer.Tick += (s, e) =>
                {
                    List<Form> forms = Application.OpenForms.Cast<Form>().ToList();
                    if (login == null)
                    {
                        login = forms.OfType<LoginForm>().FirstOrDefault();
                        if (login == null) return;
                        login.Controls.Find("textBoxGroupID", true)[0].Text = group;
                        login.Controls.Find("textBoxAdminID", true)[0].Text = admin;
                        login.Controls.Find("textBoxPassword", true)[0].Text = password;
                        // BeginInvoke runs the click after this tick returns. A message box shown
                        // by the click then does not block the tick handler that must close it.
                        login.BeginInvoke(new Action(login.AcceptButton.PerformClick));
                        return;
                    }
                    // The message box is found among the open forms by type name only.
                    Form box = forms.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box != null)
                    {
                        told = true;
                        box.Close();
                    }
                    else if (told || DateTime.Now > deadline)
                    {
                        // A visible dialog after the message means the click handler returned
                        // without setting DialogResult.
                        toldAndLeftOpen = told && login.Visible;
                        // Closing a modal dialog that has no DialogResult leaves it as Cancel,
                        // which the failing cases expect.
                        login.Close();
                    }
                };
                timer.Start();
                ((ToolStripMenuItem)main.MainMenuStrip.Items[0]).DropDownItems[0].PerformClick();
                timer.Stop();
                return (login.DialogResult, toldAndLeftOpen);
            }
        }

        static void AssertSettingsAsBefore()
        {
            Assert.Equal("before-group", Settings.Default.GroupID);
            Assert.Equal("before-admin", Settings.Default.AdminID);
            Assert.Equal(0u, Settings.Default.PortNumber);
        }

        [Fact]
        public void EmptyFieldIsToldAndNothingIsPosted()
        {
            var attempt = SignIn(Group, Admin, "");

            // The empty password is caught before any request, so the service log has no POST
            // line.
            Assert.Equal((DialogResult.Cancel, true), attempt);
            Assert.DoesNotContain(Output(), line => line.Contains("POST"));
            AssertSettingsAsBefore();
        }

        [Fact]
        public void RightAccountSavesSettingsAndRegistersPort()
        {
            var attempt = SignIn(Group, Admin, Password);

            Assert.Equal(DialogResult.OK, attempt.result);
            // Reload rereads the stored settings, so the asserts prove Save wrote them and not
            // just the in-memory values.
            Settings.Default.Reload();
            Assert.Equal(Group, Settings.Default.GroupID);
            Assert.Equal(Admin, Settings.Default.AdminID);
            Assert.NotEqual(0u, Settings.Default.PortNumber);
            // The stub logs this line when it accepts a registration; the port must match the one
            // saved.
            Assert.Contains("registered port " + Settings.Default.PortNumber + " for group " + Group, Output());
        }

        [Fact]
        public void WrongPasswordLeavesSettingsAndDialogOpen()
        {
            var attempt = SignIn(Group, Admin, "wrong");

            Assert.Equal((DialogResult.Cancel, true), attempt);
            // The 401 entry shows the credentials reached the service and were rejected there.
            Assert.Contains(Output(), line => line.Contains("POST /clientauth HTTP/1.1\" 401"));
            AssertSettingsAsBefore();
        }
    }
}
