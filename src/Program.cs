/*
 * Starts the server once: a named mutex stops a second copy, then the version, data and log
 * folders are set up before MainForm runs its message loop. Errors during startup or escaping that
 * loop are logged and shown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BackupBox.Common;

namespace BackupBox.Server
{
    public static class Program
    {
        public static string AppVersion = "0.0.0";
        public static string DataDir;
        public static string LogDir;
        /// <summary>
        /// Kept in a static field so the mutex stays referenced while the process runs.
        /// </summary>
        private static System.Threading.Mutex _mutex;

        [STAThread]
        private static void Main(string[] args)
        {
            bool created;
            _mutex = new System.Threading.Mutex(true, "BackupBox.Server.SingleInstance", out created);
            // created is false when another process already owns the name; this copy shows a
            // notice and exits.
            if (!created)
            {
                MessageBox.Show("BackupBox 备份端已经在运行（看系统托盘）。", "BackupBox", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // ToString(3) keeps major.minor.build, e.g. 1.2.3 from 1.2.3.0.
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(DataDir);
                BxLog.Init(LogDir);
                BxLog.Info("=== BackupBox 备份端 v" + AppVersion + " 启动 ===");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // Also catches exceptions thrown out of Application.Run, so a crash inside the
                // form is logged before the message box.
                BxLog.Error("致命错误: " + ex);
                MessageBox.Show("启动失败: " + ex.Message, "BackupBox", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
