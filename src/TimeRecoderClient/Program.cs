/*
 * Keeps to a single running instance by holding a named mutex for the whole message loop, then
 * runs MainForm; log4net is configured first so the form's logger has its settings.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace TimeRecoderClient {
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            const string MUTEX_NAME = "ZENNOLIOTimeRecoderClient";
            Mutex mutex = new Mutex(false, MUTEX_NAME);
            bool hasHandle = false;

            try {
                try {
                    // A zero timeout tests ownership without blocking; if another instance holds
                    // the mutex, this one exits at once.
                    hasHandle = mutex.WaitOne(0, false);
                } catch (AbandonedMutexException) {
                    // An abandoned mutex still grants ownership, so a crashed earlier instance
                    // does not block startup.
                    hasHandle = true;
                }
                if (!hasHandle) {
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            } finally {
                // Released only when owned, since releasing an unowned mutex throws.
                if (hasHandle) {
                    mutex.ReleaseMutex();
                }
                mutex.Close();
            }
        }
    }
}
