/*
 * Wraps the system access the program needs. Cmd runs console programs with redirected output and
 * decodes the bytes as UTF-8 or code page 936. Logger keeps timestamped entries in an observable
 * collection that the UI binds to. Reg reads and writes registry values and turns failures into
 * log entries. Because Cmd and Reg report through Logger, commands and registry writes leave a
 * visible trace, and Logger moves additions onto the WPF dispatcher so background tasks can log.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TalroVia.Core
{
    /// <summary>命令执行封装：Win10/Win11 通用，自动处理 GBK/UTF-8 编码，防止输出乱码</summary>
    public static class Cmd
    {
        /// <summary>
        /// Logging variant of RunQ with a two-minute default timeout; returns null if the process
        /// could not be started.
        /// </summary>
        public static string Run(string fileName, string arguments, int timeoutMs = 120000)
        {
            return RunQ(fileName, arguments, timeoutMs, false);
        }

        /// <summary>带超时的安全执行：增加等待超时，防止系统命令卡死导致界面无响应</summary>
        public static string RunQ(string fileName, string arguments, int timeoutMs, bool quiet)
        {
            if (!quiet)
                Logger.Info("$ " + fileName + " " + arguments);
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }))
                {
                    // Both streams are drained concurrently into memory before waiting, because a
                    // child that fills an unread pipe buffer would block and WaitForExit would
                    // only return at the timeout.
                    MemoryStream os = new MemoryStream();
                    MemoryStream es = new MemoryStream();
                    Task copyOut = p.StandardOutput.BaseStream.CopyToAsync(os);
                    Task copyErr = p.StandardError.BaseStream.CopyToAsync(es);
                    bool exited = p.WaitForExit(timeoutMs);
                    if (!exited)
                    {
                        try { p.Kill(); } catch { }
                        try { p.WaitForExit(2000); } catch { }
                        Logger.Warn("命令执行超时（" + timeoutMs + " ms），已强制结束");
                    }
                    // The copy tasks get up to two seconds each to finish, so trailing output is
                    // not lost; a wait that fails or runs out leaves whatever partial buffer was
                    // captured.
                    try { copyOut.Wait(2000); } catch { }
                    try { copyErr.Wait(2000); } catch { }
                    string output = DecodeConsole(os.ToArray());
                    string err = DecodeConsole(es.ToArray());
                    if (exited && !quiet)
                    {
                        if (p.ExitCode == 0)
                            Logger.Ok("命令执行成功 (exit=0)");
                        else
                            Logger.Warn("命令退出码 " + p.ExitCode + (string.IsNullOrWhiteSpace(err) ? "" : " | " + err.Trim()));
                    }
                    // Stderr text is appended after stdout on a new line, so callers see both; a
                    // non-zero exit code still returns text, not null.
                    return output + (string.IsNullOrWhiteSpace(err) ? "" : "\n" + err);
                }
            }
            catch (Exception ex)
            {
                Logger.Err("命令执行失败：" + ex.Message);
                return null;
            }
        }

        /// <summary>控制台输出优先按 UTF-8 解码，解码失败或含替换字符时回退 GBK</summary>
        public static string DecodeConsole(byte[] raw)
        {
            // Empty or null input yields an empty string rather than null.
            if (raw == null || raw.Length == 0)
                return "";
            // A UTF-8 byte order mark is stripped and the rest is decoded as UTF-8 without
            // validation.
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                return new UTF8Encoding(false).GetString(raw, 3, raw.Length - 3);
            try
            {
                // The strict decoder throws on invalid sequences; a result containing U+FFFD is
                // also rejected, so text that already holds a replacement character falls through
                // to code page 936.
                string s = new UTF8Encoding(false, true).GetString(raw);
                if (s.IndexOf('\uFFFD') < 0)
                    return s;
            }
            catch
            {
                // UTF-8 解码失败（非 UTF-8），回退走 GBK
            }
            try
            {
                // Where code page 936 cannot be obtained, the exception falls back to
                // Encoding.Default.
                return Encoding.GetEncoding(936).GetString(raw);
            }
            catch
            {
                return Encoding.Default.GetString(raw);
            }
        }

        public static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute hands the string to the shell, which opens it with its
                // registered handler; failures are logged, not thrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Err("无法打开链接：" + ex.Message);
            }
        }

        public static bool IsWin10OrLater
        {
            get
            {
                try { return Environment.OSVersion.Version.Major >= 10; }
                catch { return false; }
            }
        }
    }

    /// <summary>日志级别：对应 Logger 的 Info/Ok/Warn/Err 四个方法</summary>
    public enum LogLevel { Info, Ok, Warn, Err }

    /// <summary>日志管理：支持后台线程安全写入</summary>
    public static class Logger
    {
        /// <summary>
        /// Single shared log for the whole process; Add mutates it on the dispatcher thread
        /// whenever an Application exists, since WPF bindings expect collection changes there.
        /// </summary>
        public static ObservableCollection<Entry> Entries { get; } = new ObservableCollection<Entry>();

        public class Entry
        {
            public string Time { get; set; }
            public string Message { get; set; }
            public LogLevel Level { get; set; }
        }

        public static void Add(string msg, LogLevel level)
        {
            Entry e = new Entry { Time = DateTime.Now.ToString("HH:mm:ss"), Message = msg, Level = level };
            System.Windows.Threading.Dispatcher d = System.Windows.Application.Current != null
                ? System.Windows.Application.Current.Dispatcher
                : null;
            // Without an Application the entry is added directly on the calling thread; off-thread
            // calls are queued with BeginInvoke so the caller never waits on the UI.
            if (d == null || d.CheckAccess())
            {
                Entries.Add(e);
            }
            else
            {
                d.BeginInvoke(new Action(() => Entries.Add(e)));
            }
        }

        public static void Info(string msg) { Add(msg, LogLevel.Info); }
        public static void Ok(string msg) { Add(msg, LogLevel.Ok); }
        public static void Warn(string msg) { Add(msg, LogLevel.Warn); }
        public static void Err(string msg) { Add(msg, LogLevel.Err); }

        public static string Dump()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in Entries)
                sb.AppendLine(item.Time + "  " + item.Message);
            return sb.ToString();
        }
    }

    /// <summary>注册表操作安全封装，避免权限不足时崩溃</summary>
    public static class Reg
    {
        public static void Set(RegistryKey root, string path, string name, object value, RegistryValueKind kind)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates missing path components; a
                // denied or invalid path throws and is logged as an error instead of propagating.
                using (RegistryKey k = root.CreateSubKey(path, true))
                {
                    k.SetValue(name, value, kind);
                }
                // Integers are shown as eight-digit hex in the log, e.g. 1 becomes 0x00000001;
                // other values use Convert.ToString.
                string display = (value is int) ? ("0x" + ((int)value).ToString("X8")) : Convert.ToString(value);
                Logger.Ok("注册表写入 " + RootName(root) + "\\" + path + "  [" + name + "] = " + display);
            }
            catch (Exception ex)
            {
                Logger.Err("注册表写入失败 " + RootName(root) + "\\" + path + " [" + name + "]：" + ex.Message);
            }
        }

        public static void DeleteValue(RegistryKey root, string path, string name)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(path, true))
                {
                    // A missing key or value is a silent no-op, so deleting twice is harmless.
                    if (k != null && k.GetValue(name) != null)
                        k.DeleteValue(name, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Err("注册表删除值失败 " + RootName(root) + "\\" + path + " [" + name + "]：" + ex.Message);
            }
        }

        public static object Get(RegistryKey root, string path, string name)
        {
            try
            {
                // Returns null for a missing key, a missing value or any read failure, so callers
                // cannot tell these cases apart.
                using (RegistryKey k = root.OpenSubKey(path, false))
                    return k == null ? null : k.GetValue(name);
            }
            catch
            {
                return null;
            }
        }

        public static bool ServiceExists(string name)
        {
            try
            {
                // A service counts as present when its key under the Services hive can be opened;
                // access errors count as absent.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name, false))
                    return k != null;
            }
            catch
            {
                return false;
            }
        }

        public static string RootName(RegistryKey root)
        {
            if (root == Registry.LocalMachine) return "HKLM";
            if (root == Registry.CurrentUser) return "HKCU";
            if (root == Registry.ClassesRoot) return "HKCR";
            return root.Name;
        }
    }
}
