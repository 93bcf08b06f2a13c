/*
 * Tests UpdateCtrl.Snapshot against real HKEY_LOCAL_MACHINE values. Write sets each value and
 * records both the value and the topmost key it had to create, then Snapshot reads the values back
 * and Cleanup deletes exactly what was recorded. The path constants repeat those in UpdateCtrl so
 * that the writes land where Snapshot reads.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using TalroVia.Core;
using Xunit;

namespace TalroVia.Tests
{
    // Mono 把 HKLM 存在文件里：测试写入后读回，结束时删掉自己写的值和新建的键
    public class UpdateCtrlTests
    {
        private const string UxSettings = "SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings";
        private const string WuPolicy = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate";
        private const string AuPolicy = WuPolicy + "\\AU";
        private const string NtVersion = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
        private const string Services = "SYSTEM\\CurrentControlSet\\Services\\";

        /// <summary>
        /// Each entry is {key path, value name}, and duplicates are allowed because Cleanup
        /// tolerates values that are already gone.
        /// </summary>
        private readonly List<string[]> _written = new List<string[]>();
        /// <summary>
        /// This holds the topmost keys that did not exist before a Write, and deleting each tree
        /// removes everything beneath it.
        /// </summary>
        private readonly List<string> _created = new List<string>();

        [Fact]
        public void Snapshot_ReadsClosedAndUntouchedMachine()
        {
            // The finally block runs Cleanup even when an assertion fails partway through.
            try
            {
                Write(UxSettings, "PauseUpdatesExpiryTime", "2080-12-31T23:59:59Z", RegistryValueKind.String);
                Write(UxSettings, "IsContinuousInnovationOptedIn", 0, RegistryValueKind.DWord);
                Write(Services + "wuauserv", "Start", 4, RegistryValueKind.DWord);
                Write(Services + "WaaSMedicSvc", "Start", 4, RegistryValueKind.DWord);
                Write(Services + "DoSvc", "Start", 4, RegistryValueKind.DWord);
                Write(Services + "UsoSvc", "Start", 2, RegistryValueKind.DWord);
                Write(AuPolicy, "NoAutoUpdate", 1, RegistryValueKind.DWord);
                // Both version values are set so the assertion that CurrentVersion is "24H2"
                // proves DisplayVersion wins over ReleaseId.
                Write(NtVersion, "DisplayVersion", "24H2", RegistryValueKind.String);
                Write(NtVersion, "ReleaseId", "2009", RegistryValueKind.String);
                Write(WuPolicy, "TargetReleaseVersionInfo", "24H2", RegistryValueKind.String);

                UpdateStatus st = UpdateCtrl.Snapshot();
                Assert.Equal("2080-12-31T23:59:59Z", st.PauseExpiry);
                Assert.Equal(4, st.Wuauserv);
                Assert.Equal("已禁用", st.WuauservText);
                Assert.Equal("已禁用", st.WaaSMedicText);
                Assert.Equal("已禁用", st.DoSvcText);
                // UsoSvc has no text property, so ServiceText is called directly.
                Assert.Equal("自动", UpdateStatus.ServiceText(st.UsoSvc));
                Assert.Equal("已禁用自动更新", st.PolicyText);
                Assert.Equal("24H2", st.CurrentVersion);
                Assert.Equal(0, st.ContinuousInnovation);
                Assert.Equal("已关闭", st.ContinuousInnovationText);
                Assert.Equal("24H2", st.TargetVersionText);
                Assert.True(st.IsDisabled);

                // 组策略已设但「获取最新更新」开关又被打开：26H2 会装上，不算已关闭
                Write(UxSettings, "IsContinuousInnovationOptedIn", 1, RegistryValueKind.DWord);
                st = UpdateCtrl.Snapshot();
                Assert.Equal("已开启（26H2 一推送就会安装）", st.ContinuousInnovationText);
                Assert.False(st.IsDisabled);
            }
            finally
            {
                Cleanup();
            }

            // These checks assume the registry held none of these values before the test, and they
            // confirm that Cleanup removed everything written above.
            UpdateStatus none = UpdateCtrl.Snapshot();
            Assert.Equal("(未设置)", none.PauseExpiry);
            Assert.Equal(-1, none.Wuauserv);
            Assert.Equal("不存在", none.WuauservText);
            Assert.Equal(-1, none.NoAutoUpdate);
            Assert.Equal("(未设置)", none.PolicyText);
            Assert.Equal("", none.CurrentVersion);
            Assert.Equal(-1, none.ContinuousInnovation);
            Assert.Equal("(未设置)", none.ContinuousInnovationText);
            Assert.Equal("(未设置)", none.TargetVersionText);
            Assert.False(none.IsDisabled);
        }

        private void Write(string path, string name, object value, RegistryValueKind kind)
        {
            // 记下路径上第一个原本不存在的键，清理时整棵删掉
            string p = "";
            // For example, with path "A\B\C" where A exists but B does not, "A\B" is recorded and
            // the loop stops.
            foreach (string part in path.Split('\\'))
            {
                p = (p.Length == 0) ? part : p + "\\" + part;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(p))
                {
                    if (k != null) continue;
                }
                // Contains avoids duplicate entries when several writes share the same missing
                // key.
                if (!_created.Contains(p)) _created.Add(p);
                // Any deeper segments lie under the recorded key, so they are deleted with it.
                break;
            }
            // CreateSubKey creates every missing segment of the path in one call.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(path))
                k.SetValue(name, value, kind);
            _written.Add(new string[] { path, name });
        }

        private void Cleanup()
        {
            foreach (string[] v in _written)
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(v[0], true))
                {
                    // Passing false makes a repeated or already-deleted entry a no-op instead of
                    // an exception.
                    if (k != null) k.DeleteValue(v[1], false);
                }
            }
            // Entries can be nested. If "A\B" is created and a later write to "A\B\D" records
            // "A\B\D", deleting "A\B" first removes it, and false stops the second delete from
            // throwing.
            foreach (string p in _created)
                Registry.LocalMachine.DeleteSubKeyTree(p, false);
        }
    }
}
