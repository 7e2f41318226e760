/*
 * Starts MainForm on a free loopback port with the reader stub pointed at a folder that does not
 * exist, so no reader is present. It checks that the listener answers two plain HTTP requests in a
 * row, then exits through the menu.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TimeRecoderClient.Properties;
using Xunit;

namespace TimeRecoderClient.Tests
{
    /// <summary>
    /// MainForm's listener on 127.0.0.1, with no reader. Under Mono no request is a WebSocket
    /// upgrade, so each one is answered 400.
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void EveryPlainRequestIsAnswered()
        {
            // Same free-port trick as LoginForm: bind to 0, read the port, release it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Settings.Default.PortNumber = (uint)((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Settings.Default.GroupID = "group1";
            // A random folder name that is never created, so the stub finds no readers.
            Environment.SetEnvironmentVariable("WINSCARD_STUB_DIR", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            string url = "http://127.0.0.1:" + Settings.Default.PortNumber + "/";

            using (MainForm main = new MainForm())
            {
                main.Show();
                // Gives the form time to start listening before the requests are sent.
                Thread.Sleep(1000);
                Assert.Equal(new[] { 400, 400 }, new[] { StatusOf(url), StatusOf(url) });

                ((ToolStripMenuItem)typeof(MainForm).GetField("終了ToolStripMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main)).PerformClick();
                main.CloseSocket();
            }
        }

        static int StatusOf(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 5000;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return (int)response.StatusCode;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (int)((HttpWebResponse)ex.Response).StatusCode;
            }
        }
    }
}
