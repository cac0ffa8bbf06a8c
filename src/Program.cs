/*
 * Starts the Windows Forms app only once on the machine: a global named mutex makes a second copy
 * warn and exit, then logging is set up and the main form runs.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LanmeDex.SuperbotMini.BiSaiBan {
    static class Program {
        private static Mutex _mutex;
        private const string MutexName = @"Global\LanmeDex";

        [STAThread]
        static void Main() {
            _mutex = new Mutex(true, MutexName, out bool createdNew);
            if (!createdNew) {
                ShowAlert("程序已在运行中！请勿重复启动。");
                return;
            }
            Logger.SetLog4NetConfiguration();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var formMain = new FormMain();
            // loadConfig closes, and so disposes, the form when version.json can't be read.
            if (!formMain.IsDisposed) Application.Run(formMain);
            // Keeps the mutex referenced until Main ends, so garbage collection cannot release it
            // while the form is running.
            GC.KeepAlive(_mutex);
        }

        private static void ShowAlert(string message) {
            MessageBox.Show(message, "信息",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
