/*
 * Runs one WPF instance per data directory. It hashes the lowercased path into a named mutex, and
 * a second launch only shows a notice. Otherwise it builds Store and Shell and runs until shutdown
 * is called explicitly.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace StudyTime
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            // The default folder next to the executable is replaced only when there are exactly
            // two arguments and the first is "--data-dir".
            if (args.Length == 2 && args[0] == "--data-dir") dir = Path.GetFullPath(args[1]);
            string hash;
            // Lowercasing first means paths that differ only in case share one mutex.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(dir.ToLowerInvariant()))).Replace("-", "");
            bool first;
            using (var mutex = new Mutex(true, "Local\\StudyTime-" + hash, out first))
            {
                if (!first) { MessageBox.Show("学习时光已经运行，请从任务栏或右下角托盘打开。", "学习时光"); return; }
                try
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    // Setting Handled keeps the app alive after the warning.
                    app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e) { e.Handled = true; MessageBox.Show("操作未能完成：" + e.Exception.Message + "\n请保留当前窗口并导出备份。", "学习时光", MessageBoxButton.OK, MessageBoxImage.Warning); };
                    var shell = new Shell(new Store(dir));
                    app.Run(shell.Main);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("无法启动学习时光：\n" + ex.Message, "学习时光", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
