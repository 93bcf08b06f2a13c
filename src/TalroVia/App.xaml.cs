/*
 * Starts the application by installing crash handlers that append to crash_log.txt beside the
 * executable and writing a startup line there. It then reads the command-line switches into static
 * flags and shows either the main window or, for --showabout, the About window with a 20-second
 * shutdown timer. MainWindow reads SelfTest and CycleTest in its Loaded handler, so the flags are
 * set before any window is created.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace TalroVia
{
    /// <summary>
    /// App入口：捕获UI线程异常，避免点击按钮时进程闪退
    /// </summary>
    public partial class App : Application
    {
        public static bool SelfTest { get; private set; }
        public static bool CycleTest { get; private set; }

        /// <summary>
        /// Recomputed on every read from the application base directory, so it never depends on the
        /// current working directory.
        /// </summary>
        public static string CrashLogPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt"); }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // 未处理的UI线程异常：记录到文件 + 弹窗，不让进程直接闪退
            DispatcherUnhandledException += (s, args) =>
            {
                WriteCrashLog(args.Exception);
                MessageBox.Show(
                    "程序遇到错误：\n\n" + args.Exception.Message + "\n\n详细日志已保存到程序目录 crash_log.txt",
                    "selvira", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the dispatcher running, so the app continues
                // after the message box instead of terminating.
                args.Handled = true;
            };
            // 非UI线程异常兜底
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject need not be an Exception; the cast then yields null and
                // WriteCrashLog records a placeholder text instead.
                WriteCrashLog(args.ExceptionObject as Exception);
            };

            // 每次启动写一行，方便判断"是否真的启动了新版"
            try
            {
                File.AppendAllText(CrashLogPath,
                    "==== 启动 " + DateTime.Now + " | .NET " + Environment.Version +
                    " | " + Environment.OSVersion + " ====\r\n");
            }
            catch { }

            base.OnStartup(e);

            // Each switch matches only as an exact, case-sensitive argument.
            SelfTest = e.Args != null && Array.Exists(e.Args, (string a) => { return a == "--selftest"; });
            CycleTest = e.Args != null && Array.Exists(e.Args, (string a) => { return a == "--cycletest"; });

            // 关于窗口批处理（跟随本版调试）：--showabout 启动后直接弹出“关于”窗口，20 秒后自动退出
            if (e.Args != null && Array.Exists(e.Args, (string a) => { return a == "--showabout"; }))
            {
                AboutWindow aw = new AboutWindow();
                this.MainWindow = aw;
                DispatcherTimer aboutTimer = new DispatcherTimer();
                aboutTimer.Interval = TimeSpan.FromSeconds(20);
                aboutTimer.Tick += (s2, e2) =>
                {
                    aboutTimer.Stop();
                    this.Shutdown(0);
                };
                aboutTimer.Start();
                aw.Show();
            }
            else
            {
                MainWindow w = new MainWindow();
                this.MainWindow = w;
                w.Show();
            }
        }

        private static void WriteCrashLog(Exception ex)
        {
            try
            {
                File.AppendAllText(CrashLogPath,
                    "[" + DateTime.Now + "] " + (ex == null ? "(未知异常)" : ex.ToString()) + "\r\n\r\n");
            }
            catch { }
        }
    }
}
