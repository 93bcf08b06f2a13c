/*
 * Reads and switches the machine-wide Windows Update settings, all of them under
 * HKEY_LOCAL_MACHINE. Snapshot gathers the pause end, service start types, the auto-update policy,
 * the opt-in switch and the version lock into an UpdateStatus, whose text properties turn raw
 * numbers into labels and whose IsDisabled decides the closed state. Disable writes five groups of
 * settings and Restore undoes them in the same order. The version lock the user had before closing
 * is parked under OwnKey by Disable and consumed by Restore. Throughout, -1 stands for a value
 * that is missing or not a DWORD.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace TalroVia.Core
{
    /// <summary>系统更新当前状态（注册表快照），供状态面板、--selftest、--cycletest 使用</summary>
    public class UpdateStatus
    {
        public string PauseExpiry { get; set; }
        /// <summary>
        /// Each service field holds the registry Start value, or -1 when the service key is absent
        /// or Start is missing or not a DWORD, so -1 cannot tell these cases apart.
        /// </summary>
        public int Wuauserv { get; set; }
        public int WaaSMedic { get; set; }
        public int DoSvc { get; set; }
        public int UsoSvc { get; set; }
        /// <summary>
        /// 1 means automatic updates are blocked by policy, and -1 means the value is not set as a
        /// DWORD.
        /// </summary>
        public int NoAutoUpdate { get; set; }
        public string CurrentVersion { get; set; }
        public int ContinuousInnovation { get; set; }
        public string TargetVersion { get; set; }

        public string WuauservText { get { return ServiceText(Wuauserv); } }
        public string WaaSMedicText { get { return ServiceText(WaaSMedic); } }
        public string DoSvcText { get { return ServiceText(DoSvc); } }

        public string PolicyText
        {
            get
            {
                if (NoAutoUpdate == 1) return "已禁用自动更新";
                if (NoAutoUpdate == -1) return "(未设置)";
                // Any other number is shown raw, e.g. 0 gives "NoAutoUpdate=0".
                return "NoAutoUpdate=" + NoAutoUpdate;
            }
        }

        /// <summary>「获取最新更新」开关：开启时 26H2 启用包一推送就会安装</summary>
        public string ContinuousInnovationText
        {
            get
            {
                if (ContinuousInnovation == 1) return "已开启（26H2 一推送就会安装）";
                if (ContinuousInnovation == 0) return "已关闭";
                // -1 and any value other than 0 or 1 land here, so a stray 2 is also shown as
                // unset.
                return "(未设置)";
            }
        }

        public string TargetVersionText
        {
            get { return string.IsNullOrEmpty(TargetVersion) ? "(未设置)" : TargetVersion; }
        }

        /// <summary>已关闭 = 组策略禁止自动更新 且「获取最新更新」开关已关</summary>
        public bool IsDisabled
        {
            // An unset opt-in (-1) does not count, so a machine with only the policy set reads as
            // not closed.
            get { return NoAutoUpdate == 1 && ContinuousInnovation == 0; }
        }

        /// <summary>服务启动类型（注册表 Start 值）转文字</summary>
        public static string ServiceText(int start)
        {
            switch (start)
            {
                case 2: return "自动";
                case 3: return "手动";
                case 4: return "已禁用";
                case -1: return "不存在";
                // Values outside the three known start types are shown raw, e.g. 0 gives
                // "Start=0".
                default: return "Start=" + start;
            }
        }
    }

    /// <summary>一键关闭 / 恢复系统更新：暂停、组策略、服务、计划任务、Win11 26H2 拦截五重处理</summary>
    public static class UpdateCtrl
    {
        private const string UxSettings = "SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings";
        private const string WuPolicy = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate";
        private const string AuPolicy = WuPolicy + "\\AU";
        private const string NtVersion = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
        private const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services\\";
        // 本程序自己的键：关闭前保存用户原来的目标版本锁定，恢复时写回
        private const string OwnKey = "SOFTWARE\\selvira";
        /// <summary>
        /// This is a fixed far-future UTC end for all three pause values, in the same ISO form
        /// Disable uses for the start times.
        /// </summary>
        private const string PauseUntil = "2080-12-31T23:59:59Z";

        private static readonly string[] PauseEndValues = { "PauseUpdatesExpiryTime", "PauseFeatureUpdatesEndTime", "PauseQualityUpdatesEndTime" };
        private static readonly string[] PauseStartValues = { "PauseUpdatesStartTime", "PauseFeatureUpdatesStartTime", "PauseQualityUpdatesStartTime" };
        // UsoSvc 只检测不改动
        private static readonly string[] Services = { "wuauserv", "WaaSMedicSvc", "DoSvc" };
        private static readonly string[] Tasks =
        {
            "\\Microsoft\\Windows\\WindowsUpdate\\Scheduled Start",
            "\\Microsoft\\Windows\\UpdateOrchestrator\\Schedule Scan",
            "\\Microsoft\\Windows\\UpdateOrchestrator\\Schedule Scan Static Task",
            "\\Microsoft\\Windows\\UpdateOrchestrator\\USO_UxBroker"
        };

        /// <summary>读取当前状态（不写日志，由调用方决定是否记录）</summary>
        public static UpdateStatus Snapshot()
        {
            UpdateStatus st = new UpdateStatus();
            // A missing value, or one stored as a non-string type, yields the unset label.
            st.PauseExpiry = (Reg.Get(Registry.LocalMachine, UxSettings, "PauseUpdatesExpiryTime") as string) ?? "(未设置)";
            st.Wuauserv = ServiceStart("wuauserv");
            st.WaaSMedic = ServiceStart("WaaSMedicSvc");
            st.DoSvc = ServiceStart("DoSvc");
            st.UsoSvc = ServiceStart("UsoSvc");
            st.NoAutoUpdate = Dword(AuPolicy, "NoAutoUpdate");
            // DisplayVersion wins when present and ReleaseId is the fallback. An empty string
            // means neither is a string value, and Disable then locks the target to that empty
            // text.
            st.CurrentVersion = (Reg.Get(Registry.LocalMachine, NtVersion, "DisplayVersion") as string)
                ?? (Reg.Get(Registry.LocalMachine, NtVersion, "ReleaseId") as string) ?? "";
            st.ContinuousInnovation = Dword(UxSettings, "IsContinuousInnovationOptedIn");
            st.TargetVersion = (Reg.Get(Registry.LocalMachine, WuPolicy, "TargetReleaseVersionInfo") as string) ?? "";
            return st;
        }

        /// <summary>一键关闭：五重处理（在后台线程执行）</summary>
        public static void Disable()
        {
            Logger.Info("① 更新暂停时间设置为 2080-12-31");
            // UtcNow matches the literal Z suffix, and the invariant culture keeps Gregorian
            // digits whatever the user's locale is.
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            foreach (string name in PauseEndValues)
                Reg.Set(Registry.LocalMachine, UxSettings, name, PauseUntil, RegistryValueKind.String);
            // The start times record the moment of closing, so the pause window runs from now
            // until PauseUntil.
            foreach (string name in PauseStartValues)
                Reg.Set(Registry.LocalMachine, UxSettings, name, now, RegistryValueKind.String);

            Logger.Info("② 组策略禁止自动更新");
            Reg.Set(Registry.LocalMachine, AuPolicy, "NoAutoUpdate", 1, RegistryValueKind.DWord);

            Logger.Info("③ 禁用 Windows Update / 更新医生 / 传递优化 服务");
            foreach (string svc in Services)
            {
                // Skipping keeps Disable from writing a Start value for a service this machine
                // does not have.
                if (!Reg.ServiceExists(svc))
                {
                    Logger.Warn("服务 " + svc + " 不存在，跳过");
                    continue;
                }
                // Stopping halts the running instance now, and Start=4 keeps it from starting
                // again on the next boot.
                Cmd.Run("sc.exe", "stop " + svc);
                Reg.Set(Registry.LocalMachine, ServicesKey + svc, "Start", 4, RegistryValueKind.DWord);
            }

            Logger.Info("④ 禁用更新计划任务");
            foreach (string task in Tasks)
                Cmd.Run("schtasks.exe", "/Change /TN \"" + task + "\" /Disable");

            Logger.Info("⑤ 拦截 Win11 26H2 启用包（关「获取最新更新」开关 + 锁定目标版本）");
            Reg.Set(Registry.LocalMachine, UxSettings, "IsContinuousInnovationOptedIn", 0, RegistryValueKind.DWord);
            // Snapshot must run before TargetReleaseVersionInfo is overwritten below, so that
            // st.TargetVersion still holds the user's own lock. An unset lock reads as "", which
            // is saved as-is and later tells Restore to delete the lock.
            UpdateStatus st = Snapshot();
            // 已保存过（再次关闭、尚未恢复）时不覆盖：此时的锁定是本程序自己写的，不是用户原值
            if (Reg.Get(Registry.LocalMachine, OwnKey, "TargetReleaseVersionInfo") == null)
                Reg.Set(Registry.LocalMachine, OwnKey, "TargetReleaseVersionInfo", st.TargetVersion, RegistryValueKind.String);
            int build;
            // If CurrentBuild is missing or not numeric, TryParse leaves build at 0, which selects
            // "Windows 10".
            int.TryParse(Reg.Get(Registry.LocalMachine, NtVersion, "CurrentBuild") as string, out build);
            Reg.Set(Registry.LocalMachine, WuPolicy, "TargetReleaseVersion", 1, RegistryValueKind.DWord);
            Reg.Set(Registry.LocalMachine, WuPolicy, "TargetReleaseVersionInfo", st.CurrentVersion, RegistryValueKind.String);
            // For example, CurrentBuild "26100" parses to 26100, which is at least 22000, so
            // "Windows 11" is written.
            Reg.Set(Registry.LocalMachine, WuPolicy, "ProductVersion", build >= 22000 ? "Windows 11" : "Windows 10", RegistryValueKind.String);

            Logger.Ok("一键关闭完成 ✅");
        }

        /// <summary>恢复系统更新：五步还原（在后台线程执行）</summary>
        public static void Restore()
        {
            Logger.Info("① 清除更新暂停时间");
            // The values are deleted rather than reset, so Snapshot then reports the pause as
            // unset.
            foreach (string name in PauseEndValues)
                Reg.DeleteValue(Registry.LocalMachine, UxSettings, name);
            foreach (string name in PauseStartValues)
                Reg.DeleteValue(Registry.LocalMachine, UxSettings, name);

            Logger.Info("② 恢复组策略");
            // Only the version lock is saved before closing, so a NoAutoUpdate the user had set
            // earlier is removed as well.
            Reg.DeleteValue(Registry.LocalMachine, AuPolicy, "NoAutoUpdate");

            Logger.Info("③ 恢复更新服务（手动启动）");
            // Every existing service gets Start=3 whatever its type was before, and none of them
            // is started here.
            foreach (string svc in Services)
            {
                if (Reg.ServiceExists(svc))
                    Reg.Set(Registry.LocalMachine, ServicesKey + svc, "Start", 3, RegistryValueKind.DWord);
            }

            Logger.Info("④ 恢复更新计划任务");
            foreach (string task in Tasks)
                Cmd.Run("schtasks.exe", "/Change /TN \"" + task + "\" /Enable");

            Logger.Info("⑤ 解除 Win11 26H2 拦截（恢复「获取最新更新」开关与目标版本锁定）");
            // The switch is deleted rather than restored to an earlier value, so Snapshot reads it
            // as -1 afterwards.
            Reg.DeleteValue(Registry.LocalMachine, UxSettings, "IsContinuousInnovationOptedIn");
            string saved = Reg.Get(Registry.LocalMachine, OwnKey, "TargetReleaseVersionInfo") as string;
            // Null means Disable never saved a lock, so the policy lock values are left untouched.
            if (saved != null)
            {
                // An empty saved value means there was no lock before closing, so all three lock
                // values are removed.
                if (saved.Length == 0)
                {
                    Reg.DeleteValue(Registry.LocalMachine, WuPolicy, "TargetReleaseVersion");
                    Reg.DeleteValue(Registry.LocalMachine, WuPolicy, "TargetReleaseVersionInfo");
                    Reg.DeleteValue(Registry.LocalMachine, WuPolicy, "ProductVersion");
                }
                else
                {
                    // Only TargetReleaseVersionInfo is written back, and TargetReleaseVersion and
                    // ProductVersion keep the values Disable wrote.
                    Reg.Set(Registry.LocalMachine, WuPolicy, "TargetReleaseVersionInfo", saved, RegistryValueKind.String);
                }
                // Removing the saved copy lets the next Disable record the lock afresh.
                Reg.DeleteValue(Registry.LocalMachine, OwnKey, "TargetReleaseVersionInfo");
            }

            Logger.Ok("恢复完成 ✅");
        }

        private static int ServiceStart(string name)
        {
            // -1 here matches what ServiceText shows as "不存在".
            return Reg.ServiceExists(name) ? Dword(ServicesKey + name, "Start") : -1;
        }

        private static int Dword(string path, string name)
        {
            object v = Reg.Get(Registry.LocalMachine, path, name);
            // Only a DWORD comes back as a boxed int, so a string, a QWORD or a missing value all
            // yield -1.
            return (v is int) ? (int)v : -1;
        }
    }
}
