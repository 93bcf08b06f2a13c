/*
 * Drives the main window: it binds the log list to Logger.Entries, fills the status panel from an
 * UpdateStatus snapshot, and runs UpdateCtrl.Disable or Restore on a worker thread after the user
 * confirms. The _busy flag keeps the two actions from overlapping, and each ends by rereading the
 * status. When App.SelfTest or App.CycleTest is set, the Loaded handler instead runs an unattended
 * check that writes a report file beside the executable and shuts the application down with an
 * exit code.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TalroVia.Core;

namespace TalroVia
{
    public partial class MainWindow : Window
    {
        private const string DouyinUrl = "https://www.douyin.com/user/example-author";
        private const string BlogUrl = "https://www.prirafen.example";

        /// <summary>
        /// Shared guard between the disable and restore handlers; it is only read and written on
        /// the UI thread, before the await and in the finally after it.
        /// </summary>
        private bool _busy = false;

        public MainWindow()
        {
            InitializeComponent();
            // The list shows the live shared collection, so entries logged from any thread appear
            // once Logger adds them on the dispatcher.
            LogList.ItemsSource = Logger.Entries;

            Loaded += (s, e) =>
            {
                Logger.Info("selvira v1.1.0 已启动（zalrovel · prirafen.example）");
                // Only this first refresh writes a status line to the log; later refreshes pass
                // false.
                RefreshStatus(true);
                if (App.SelfTest) RunSelfTest();
                else if (App.CycleTest) RunCycleTest();
            };
        }

        /// <summary>刷新顶部状态面板</summary>
        private void RefreshStatus(bool log)
        {
            UpdateStatus st = UpdateCtrl.Snapshot();

            // The unset placeholder is shown without its parentheses; any other expiry text has T
            // and Z removed, so a value shaped like yyyy-MM-ddTHH:mm:ssZ displays as yyyy-MM-dd
            // HH:mm:ss.
            TxtPause.Text = (st.PauseExpiry == "(未设置)") ? "未设置" : st.PauseExpiry.Replace("T", " ").Replace("Z", "");
            TxtWuauserv.Text = st.WuauservText;
            TxtWaaSMedic.Text = st.WaaSMedicText;
            TxtDoSvc.Text = st.DoSvcText;
            TxtPolicy.Text = st.PolicyText;
            TxtH2Ver.Text = "当前系统版本：" + (string.IsNullOrEmpty(st.CurrentVersion) ? "未知" : st.CurrentVersion);
            TxtH2Switch.Text = "「获取最新更新」开关：" + st.ContinuousInnovationText;
            TxtH2Target.Text = "目标版本锁定：" + st.TargetVersionText;
            // “获取最新更新”开关开启 = 允许 Win11 26H2 偷偷自动安装 → 用醒目红色；已拦住 → 绿色
            TxtH2Switch.Foreground = (st.ContinuousInnovation == 1) ? (Brush)FindResource("ErrRed") : (Brush)FindResource("OkGreen");

            Brush okB = (Brush)FindResource("OkGreen");
            Brush subB = (Brush)FindResource("TextSub");
            Brush errB = (Brush)FindResource("ErrRed");
            // Colour rules differ by row: a service value of 4 is green, but any other wuauserv
            // value is red while the other two services fall back to the TextSub brush; the policy
            // row is green only when NoAutoUpdate is 1.
            TxtWuauserv.Foreground = (st.Wuauserv == 4) ? okB : errB;
            TxtWaaSMedic.Foreground = (st.WaaSMedic == 4) ? okB : subB;
            TxtDoSvc.Foreground = (st.DoSvc == 4) ? okB : subB;
            TxtPolicy.Foreground = (st.NoAutoUpdate == 1) ? okB : errB;

            if (st.IsDisabled)
            {
                TxtSummary.Text = "✅ 系统更新已关闭 —— 已暂停到 2080 年，不会再自动更新、不弹窗、不偷跑流量；Win11 26H2 启用包也已拦住";
                TxtSummary.Foreground = okB;
            }
            else
            {
                TxtSummary.Text = "⚠ 系统更新处于开启状态 —— 点下方红色按钮一键关闭（含 Win11 26H2 拦截）";
                TxtSummary.Foreground = errB;
            }

            if (log) Logger.Info("状态检测：暂停截止=" + st.PauseExpiry + " | wuauserv=" + st.WuauservText +
                                 " | 组策略=" + st.PolicyText + " | " + st.ContinuousInnovationText + " | 目标版本锁定=" + st.TargetVersionText);
        }

        private async void BtnDisable_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry is refused while either action runs; only this button is disabled, so _busy
            // is what blocks the restore button meanwhile.
            if (_busy) return;
            MessageBoxResult r = MessageBox.Show(
                "将执行五重关闭（随时可还原）：\n\n" +
                "① 更新暂停时间设置为 2080-12-31\n" +
                "② 组策略禁止自动更新\n" +
                "③ 禁用 Windows Update / 更新医生 / 传递优化 服务\n" +
                "④ 禁用更新计划任务\n" +
                "⑤ 拦截 Win11 26H2 启用包（关「获取最新更新」开关 + 锁定目标版本）\n\n" +
                "确定关闭系统更新吗？",
                "关闭系统更新", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (r != MessageBoxResult.OK) return;

            _busy = true; BtnDisable.IsEnabled = false;
            try
            {
                // Disable runs on a thread-pool thread so the window stays responsive; its log
                // calls reach the list through the dispatcher.
                await Task.Run(() => UpdateCtrl.Disable());
            }
            finally
            {
                // The finally block re-enables the button even if Disable throws; the exception
                // then propagates out of this async void handler to App's dispatcher exception
                // handler.
                _busy = false; BtnDisable.IsEnabled = true;
            }
            // Reached only on success, since an exception skips this refresh.
            RefreshStatus(false);
        }

        private async void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            MessageBoxResult r = MessageBox.Show(
                "将把系统更新恢复成默认状态：\n\n" +
                "① 清除暂停时间  ② 恢复组策略  ③ 恢复更新服务  ④ 恢复更新计划任务\n" +
                "⑤ 解除 Win11 26H2 拦截（恢复「获取最新更新」开关与目标版本锁定）\n\n" +
                "确定恢复系统更新吗？（恢复后电脑会重新接收 Windows 补丁）",
                "恢复系统更新", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (r != MessageBoxResult.OK) return;

            _busy = true; BtnRestore.IsEnabled = false;
            try
            {
                await Task.Run(() => UpdateCtrl.Restore());
            }
            finally
            {
                _busy = false; BtnRestore.IsEnabled = true;
            }
            RefreshStatus(false);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Logger.Info("—— 重新检测当前状态 ——");
            RefreshStatus(false);
            // A second snapshot is taken for the logged verdict, separate from the one
            // RefreshStatus just used.
            UpdateStatus st = UpdateCtrl.Snapshot();
            Logger.Ok(st.IsDisabled ? "检测结果：系统更新【已关闭】✅" : "检测结果：系统更新【开启中】⚠");
        }

        private void BtnOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            // 跳转到 Windows 更新页面，方便直观看到"更新已暂停"状态（Win10/Win11）
            try
            {
                // Windows 10 and later use the settings URI; older systems open the Control Panel
                // applet instead.
                if (Cmd.IsWin10OrLater)
                {
                    Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
                }
                else
                {
                    Process.Start(new ProcessStartInfo("control.exe", "/name Microsoft.WindowsUpdate") { UseShellExecute = true });
                }
                Logger.Info("已打开系统更新设置页面（可看到「更新已暂停」状态）");
            }
            catch (Exception ex)
            {
                Logger.Err("打开更新设置失败：" + ex.Message);
            }
        }

        private void BtnCopyLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when another program holds the clipboard, so
                // failures are logged rather than crashing.
                Clipboard.SetText(Logger.Dump());
                Logger.Ok("日志已复制到剪贴板");
            }
            catch (Exception ex)
            {
                Logger.Err("复制日志失败：" + ex.Message);
            }
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner ties the dialog to this window; ShowDialog blocks until it closes.
            AboutWindow w = new AboutWindow { Owner = this };
            w.ShowDialog();
        }

        private void BtnDouyin_Click(object sender, RoutedEventArgs e)
        {
            Cmd.OpenUrl(DouyinUrl);
            Logger.Info("已打开作者抖音主页");
        }

        private void BtnBlog_Click(object sender, RoutedEventArgs e)
        {
            Cmd.OpenUrl(BlogUrl);
            Logger.Info("已打开赵师傅博客：www.prirafen.example");
        }

        // ================= --selftest：启动后自动检测状态并落盘，便于自动化验证 =================
        private void RunSelfTest()
        {
            // The snapshot and file write happen on a worker thread; only the shutdown is
            // marshalled back, because Application.Shutdown must run on the UI thread.
            Task.Run(delegate
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("selvira · 状态自检报告");
                sb.AppendLine("时间：" + DateTime.Now);
                sb.AppendLine("系统：" + Environment.OSVersion + "  |  .NET " + Environment.Version);
                UpdateStatus st = UpdateCtrl.Snapshot();
                sb.AppendLine("暂停截止：" + st.PauseExpiry);
                sb.AppendLine("wuauserv：" + st.WuauservText + "  WaaSMedic：" + st.WaaSMedicText + "  DoSvc：" + st.DoSvcText + "  UsoSvc：" + UpdateStatus.ServiceText(st.UsoSvc));
                sb.AppendLine("组策略 NoAutoUpdate：" + st.PolicyText);
                sb.AppendLine("Win11 26H2 拦截：" + st.ContinuousInnovationText + " | 目标版本锁定=" + st.TargetVersionText);
                sb.AppendLine("结论：" + (st.IsDisabled ? "当前已关闭更新" : "当前更新开启中"));
                WriteReport("自检报告.txt", sb.ToString());
                // Self-test always exits with code 0; the report, not the exit code, carries its
                // result.
                Dispatcher.Invoke(() => Application.Current.Shutdown(0));
            });
        }

        // ================= --cycletest：全流程自检（关闭+26H2拦截→恢复→对比）=================
        // 用途：本机验证"一键关闭/恢复"是否同时覆盖 Win10 系统更新与 Win11 26H2 拦截。
        // 流程：记录初始→一键关闭→断言"已关闭"(1 & 2)→一键恢复→断言"已恢复"(2 & 3)→还原本机初始状态。
        // 所有结果写入程序目录 自检报告.txt，便于人工/脚本读取判定；退出码 0=PASS, 1=FAIL。
        private void RunCycleTest()
        {
            Task.Run(delegate
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("selvira · 全流程自检报告");
                sb.AppendLine("时间：" + DateTime.Now);
                sb.AppendLine("系统：" + Environment.OSVersion + "  |  .NET " + Environment.Version);
                sb.AppendLine();

                UpdateStatus s1 = UpdateCtrl.Snapshot();
                sb.AppendLine("① 初始状态：暂停=" + s1.PauseExpiry + " | wuauserv=" + s1.WuauservText + " | medic=" + s1.WaaSMedicText + " | DoSvc=" + s1.DoSvcText + " | 组策略=" + s1.PolicyText);
                sb.AppendLine("   26H2：" + s1.ContinuousInnovationText + " | 目标版本锁定=" + s1.TargetVersionText);
                sb.AppendLine();

                UpdateCtrl.Disable();
                UpdateStatus s2 = UpdateCtrl.Snapshot();
                sb.AppendLine("② 关闭后：暂停=" + s2.PauseExpiry + " | wuauserv=" + s2.WuauservText + " | medic=" + s2.WaaSMedicText + " | DoSvc=" + s2.DoSvcText + " | 组策略=" + s2.PolicyText);
                sb.AppendLine("   26H2：" + s2.ContinuousInnovationText + " | 目标版本锁定=" + s2.TargetVersionText);
                // The disable check requires both the combined IsDisabled verdict and wuauserv at
                // value 4; either one alone fails the step.
                bool off = s2.IsDisabled && (s2.Wuauserv == 4);
                sb.AppendLine("   关闭判定：" + (off ? "PASS ✅" : "FAIL ❌") + "（要求 wuauserv=已禁用 且 组策略已禁用自动更新 且「获取最新更新」开关已关）");
                // The block check passes only when the switch reads 0 and some target version text
                // is present, whatever its value.
                bool off26h2 = s2.ContinuousInnovation == 0 && !string.IsNullOrEmpty(s2.TargetVersion);
                sb.AppendLine("   26H2 拦截判定：" + (off26h2 ? "PASS ✅" : "FAIL ❌") + "（要求「获取最新更新」开关=0 且 已写目标版本锁定）");
                sb.AppendLine();

                UpdateCtrl.Restore();
                UpdateStatus s3 = UpdateCtrl.Snapshot();
                sb.AppendLine("③ 恢复后：暂停=" + s3.PauseExpiry + " | wuauserv=" + s3.WuauservText + " | medic=" + s3.WaaSMedicText + " | DoSvc=" + s3.DoSvcText + " | 组策略=" + s3.PolicyText);
                sb.AppendLine("   26H2：" + s3.ContinuousInnovationText + " | 目标版本锁定=" + s3.TargetVersionText);
                // 恢复只能把"已禁用/已暂停"改成默认 3（Manual）——本就不存在"已启用"服务；组策略 NoAutoUpdate 可被清除为"(未设置)"
                bool on = (s3.Wuauserv != 4) && !(s3.NoAutoUpdate == 1);
                sb.AppendLine("   恢复判定：" + (on ? "PASS ✅" : "FAIL ❌") + "（要求 wuauserv 不再是已禁用 且 组策略已清除）");
                bool on26h2 = (s3.ContinuousInnovation != 0);
                // 目标版本锁定：还原后若 s1 原先没有旧值(TargetVersion 为空) → 判定应保持空；否则应与初始值一致
                bool tv_ok = string.IsNullOrEmpty(s1.TargetVersion) ? string.IsNullOrEmpty(s3.TargetVersion) : (s1.TargetVersion == s3.TargetVersion);
                sb.AppendLine("   26H2 解除判定：" + (on26h2 && tv_ok ? "PASS ✅" : "FAIL ❌") + "（要求「获取最新更新」开关已清除；目标版本锁定已还原为用户原值）");
                sb.AppendLine();

                // Every check must pass for exit code 0; the re-disable step below does not affect
                // the verdict.
                bool allPass = (off && on && off26h2 && on26h2 && tv_ok);
                sb.AppendLine("综合结论：" + (allPass ? "PASS ✅ 关闭与恢复链路均正常（含 26H2 拦截）" : "FAIL ❌ 见上方明细"));
                sb.AppendLine();

                // 把本机恢复到测试开始时的状态（若原来是关闭态则再关回去，保持本机原状）
                if (s1.IsDisabled)
                {
                    UpdateCtrl.Disable();
                    UpdateStatus s4 = UpdateCtrl.Snapshot();
                    sb.AppendLine("④ 本机测试前为已关闭状态，已自动关回：" + (s4.IsDisabled ? "PASS ✅" : "FAIL ❌") + "（暂停=" + s4.PauseExpiry + " | wuauserv=" + s4.WuauservText + "）");
                }
                else
                {
                    sb.AppendLine("④ 本机测试前为开启状态，保持恢复后的默认状态（无需再处理）");
                }

                WriteReport("自检报告.txt", sb.ToString());
                int code = allPass ? 0 : 1;
                Dispatcher.Invoke(() => Application.Current.Shutdown(code));
            });
        }

        private static void WriteReport(string fileName, string text)
        {
            try
            {
                // The report is overwritten each run in UTF-8 next to the executable; a write
                // failure is ignored, so the test still exits with its code.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), text, Encoding.UTF8);
            }
            catch { }
        }
    }
}
