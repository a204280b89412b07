using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AiSetupWrapper
{
    internal static class Program {
        [STAThread]
        static void Main() {
            bool created;
            using (Mutex m = new Mutex(true, "AiSetupWrapper_SingleInstance", out created)) {
                if (!created) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm());
                GC.KeepAlive(m);
            }
        }
    }

    internal class SetupForm : Form {
        const string PayloadMagic = "AISetupWrp3";
        const string ApiBase = "https://fenriro.lordavel.com/api/client";
        const string AppVersion = "2.0.2";
        const string ProductTitle = "AI智能获客";
        const string AppExeName = "AI获客助手.exe";
        const string UninstExeName = "Uninstall AI获客助手.exe";
        const string ArpGuid = "d94a4235-fe34-5c83-b24b-20d98eb20826";
        const long ExpectedBytes = 549367161L;
        readonly Label _status;
        readonly Label _detail;
        readonly ProgressBar _bar;
        readonly string _log;
        bool _busy = true;
        string _installDir;
        long _lastBytes;

        public SetupForm() {
            _log = Path.Combine(Path.GetTempPath(), "ai_setup_wrap.log");
            Text = "AI智能获客 安装程序";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(430, 170);
            Font = new Font("Microsoft YaHei UI", 9F);
            _status = new Label{Dock=DockStyle.Top,Height=42,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(14,14,0,0),Text="正在准备安装文件…"};
            _bar = new ProgressBar{Dock=DockStyle.Bottom,Style=ProgressBarStyle.Continuous,Height=18};
            _detail = new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(14,6,0,0),ForeColor=Color.DimGray,Text=""};
            Controls.Add(_detail); Controls.Add(_bar); Controls.Add(_status);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            Shown += delegate { var t=new Thread(Run); t.SetApartmentState(ApartmentState.STA); t.Start(); };
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (_busy) e.Cancel = true; };
        }

        void SetStatus(string s) { try { BeginInvoke(new Action(delegate { _status.Text = s; })); } catch {} }
        void SetDetail(string s) { try { BeginInvoke(new Action(delegate { _detail.Text = s; })); } catch {} }
        void SetProgress(int pct) { try { BeginInvoke(new Action(delegate { _bar.Value = Math.Max(0, Math.Min(100, pct)); })); } catch {} }
        void Log(string s) { try { File.AppendAllText(_log, DateTime.Now.ToString("HH:mm:ss") + " " + s + "\r\n"); } catch {} }

        static long DirSize(string dir) {
            long s = 0;
            try { foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) s += new FileInfo(f).Length; } catch {}
            return s;
        }

        void Run() {
            string tmp = null;
            try {
                Log("==== v3 start ====");
                _installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ai-client");
                SetStatus("正在准备安装文件…");

                string selfPath = Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(selfPath)) selfPath = Process.GetCurrentProcess().MainModule.FileName;
                byte[] blob = File.ReadAllBytes(selfPath);
                byte[] magic = Encoding.ASCII.GetBytes(PayloadMagic);
                int idx = FindFromEnd(blob, magic);
                if (idx < 0) throw new Exception("安装数据不完整（1），请重新下载安装包");
                long jsonLen = BitConverter.ToInt64(blob, idx + magic.Length);
                int jsonStart = idx - (int)jsonLen;
                if (jsonStart < 0) throw new Exception("安装数据不完整（2），请重新下载安装包");
                string json = Encoding.UTF8.GetString(blob, jsonStart, (int)jsonLen);
                Log("manifest: " + json);
                var sizes = ParseManifest(json);
                foreach (string req in new[] { "7z.exe", "7z.dll", "app-64.7z", "uninstall.exe", "brand.ico" }) {
                    if (!sizes.ContainsKey(req)) throw new Exception("安装数据不完整（3）：" + req);
                }

                tmp = Path.Combine(Path.GetTempPath(), "ai_setup_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(tmp);
                int off = 0; foreach (string k in new[] { "7z.exe", "7z.dll", "app-64.7z", "uninstall.exe", "brand.ico" }) off += sizes[k];
                int payloadStart = jsonStart - off;
                if (payloadStart < 0) throw new Exception("安装数据不完整（4），请重新下载安装包");
                int cur = payloadStart;
                foreach (string k in new[] { "7z.exe", "7z.dll", "app-64.7z", "uninstall.exe", "brand.ico" }) {
                    int len = sizes[k];
                    string p = Path.Combine(tmp, k);
                    using (FileStream f = new FileStream(p, FileMode.Create, FileAccess.Write)) f.Write(blob, cur, len);
                    cur += len;
                }
                Log("payload extracted to " + tmp);

                KillApp();
                Thread.Sleep(500);
                Directory.CreateDirectory(_installDir);
                SetStatus("正在安装 AI智能获客…");
                SetDetail("正在释放程序文件…");

                _lastBytes = DirSize(_installDir);
                var psi = new ProcessStartInfo {
                    FileName = Path.Combine(tmp, "7z.exe"),
                    Arguments = "x \"" + Path.Combine(tmp, "app-64.7z") + "\" -o\"" + _installDir + "\" -y -bso0 -bsp0",
                    UseShellExecute = false, CreateNoWindow = true
                };
                var sw = Stopwatch.StartNew();
                using (Process p = Process.Start(psi)) {
                    while (!p.WaitForExit(500)) {
                        long now = DirSize(_installDir);
                        SetProgress((int)(now * 95 / ExpectedBytes)); // 7z itself covers 0-95%
                    }
                    if (p.ExitCode != 0) throw new Exception("释放文件失败（代码 " + p.ExitCode + "），请重试或联系客服");
                }
                sw.Stop();
                SetProgress(95);
                Log("7z extract done in " + (int)sw.Elapsed.TotalSeconds + "s");

                string mainExe = Path.Combine(_installDir, AppExeName);
                if (!File.Exists(mainExe)) throw new Exception("安装未完成（未找到主程序），请重试或联系客服");

                File.Copy(Path.Combine(tmp, "uninstall.exe"), Path.Combine(_installDir, UninstExeName), true);
                string cfg = "{\r\n  \"apiBaseUrl\": \"" + ApiBase + "\",\r\n  \"apiExecUrl\": \"" + ApiBase + "\",\r\n  \"configured\": true\r\n}";
                File.WriteAllText(Path.Combine(_installDir, "fx-server.json"), cfg);
                File.WriteAllText(Path.Combine(_installDir, "app-brand.ini"),
                    "[brand]\r\nname=" + ProductTitle + "\r\nicon=\r\napi=" + ApiBase + "\r\n");
                Log("config files written");

                string iconPath = Path.Combine(tmp, "brand.ico");
                File.Copy(iconPath, Path.Combine(_installDir, "app-display.ico"), true);
                try { File.Copy(iconPath, Path.Combine(_installDir, "uninstallerIcon.ico"), true); } catch {}
                try {
                    string rcedit = Path.Combine(_installDir, "resources", "rcedit", "rcedit.exe");
                    var rcPsi = new ProcessStartInfo {
                        FileName = rcedit,
                        Arguments = "\"" + mainExe + "\" --set-icon \"" + iconPath + "\"",
                        UseShellExecute = false, CreateNoWindow = true
                    };
                    Process rc = Process.Start(rcPsi);
                    rc.WaitForExit(30000);
                    Log("rcedit exit=" + rc.ExitCode);
                } catch (Exception ex) { Log("rcedit warn: " + ex.Message); }

                try {
                    string asar = Path.Combine(_installDir, "resources", "app.asar");
                    byte[] data = File.ReadAllBytes(asar);
                    byte[] pat = Encoding.ASCII.GetBytes("}/public/configs`");
                    int found = -1, hits = 0;
                    for (int i = 0; i <= data.Length - pat.Length; i++) {
                        bool ok = true;
                        for (int j = 0; j < pat.Length; j++) if (data[i + j] != pat[j]) { ok = false; break; }
                        if (ok) { hits++; if (found < 0) found = i; }
                    }
                    if (hits == 1) {
                        data[found + pat.Length - 2] = (byte)'S';
                        File.WriteAllBytes(asar, data);
                        Log("asar brand-sync patched");
                    } else Log("asar patch skipped, count=" + hits);
                } catch (Exception ex) { Log("asar patch warn: " + ex.Message); }

                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ArpGuid)) {
                    k.SetValue("DisplayName", "AI获客助手");
                    k.SetValue("DisplayVersion", AppVersion);
                    k.SetValue("DisplayIcon", Path.Combine(_installDir, AppExeName) + ",0");
                    k.SetValue("UninstallString", "\"" + Path.Combine(_installDir, UninstExeName) + "\" /currentuser");
                    k.SetValue("QuietUninstallString", "\"" + Path.Combine(_installDir, UninstExeName) + "\" /currentuser /S");
                    k.SetValue("InstallLocation", _installDir);
                }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\" + ArpGuid)) {
                    k.SetValue("InstallLocation", _installDir);
                }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\com.soldalin.ai-client")) {
                    k.SetValue("ExePath", Path.Combine(_installDir, AppExeName));
                    k.SetValue("InstallDir", _installDir);
                    k.SetValue("Version", AppVersion);
                    k.SetValue("ApiBaseUrl", ApiBase);
                    k.SetValue("Completed", 1, RegistryValueKind.DWord);
                }
                Log("registry written");

                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ai-client");
                Directory.CreateDirectory(userData);
                string stateJson =
                    "{\r\n" +
                    "  \"exePath\": " + JsonStr(Path.Combine(_installDir, AppExeName)) + ",\r\n" +
                    "  \"installDir\": " + JsonStr(_installDir) + ",\r\n" +
                    "  \"version\": \"" + AppVersion + "\",\r\n" +
                    "  \"completed\": true,\r\n" +
                    "  \"apiBaseUrl\": \"" + ApiBase + "\"\r\n" +
                    "}";
                File.WriteAllText(Path.Combine(userData, "install-state.json"), stateJson);
                Log("install-state.json written");

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                string icon = Path.Combine(_installDir, "app-display.ico");
                CreateShortcut(Path.Combine(desktop, "AI智能获客.lnk"), mainExe, icon);
                CreateShortcut(Path.Combine(startMenu, "AI智能获客.lnk"), mainExe, icon);
                Log("shortcuts ok");

                SetProgress(100);
                SetStatus("安装完成，正在启动…");
                Process.Start(new ProcessStartInfo { FileName = mainExe, UseShellExecute = true });
                Log("app launched, done");
                Thread.Sleep(1500);
                _busy = false;
                try { BeginInvoke(new Action(delegate { Close(); })); } catch {}
                try { Directory.Delete(tmp, true); } catch {}
            } catch (Exception ex) {
                Log("ERROR: " + ex);
                _busy = false;
                try {
                    BeginInvoke(new Action(delegate {
                        MessageBox.Show(this, "安装失败：" + ex.Message + "\r\n\r\n请重试；若多次失败请联系客服。",
                            "AI智能获客 安装", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Close();
                    }));
                } catch {}
            }
        }

        static string JsonStr(string s) {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s) {
                if (c == '\\' || c == '"') sb.Append('\\');
                sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static Dictionary<string, int> ParseManifest(string json) {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var re = new Regex("\"([^\"]+)\"\\s*:\\s*(\\d+)");
            foreach (Match m in re.Matches(json)) d[m.Groups[1].Value] = int.Parse(m.Groups[2].Value);
            return d;
        }

        static void KillApp() {
            foreach (Process p in Process.GetProcessesByName("AI获客助手")) { try { p.Kill(); } catch {} }
        }

        static int FindFromEnd(byte[] hay, byte[] needle) {
            int maxStart = hay.Length - needle.Length - 8;
            for (int i = Math.Min(maxStart, hay.Length - needle.Length); i >= 0; i--) {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++) if (hay[i + j] != needle[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        static void CreateShortcut(string lnkPath, string targetExe, string icoPath) {
            for (int attempt = 1; attempt <= 3; attempt++) {
                try {
                    Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                    if (shellType == null) throw new Exception("WScript.Shell 不可用");
                    object shell = Activator.CreateInstance(shellType);
                    object lnk = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                    Type lnkType = lnk.GetType();
                    lnkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { targetExe });
                    lnkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Path.GetDirectoryName(targetExe) });
                    if (!string.IsNullOrEmpty(icoPath) && File.Exists(icoPath)) {
                        lnkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { icoPath + ",0" });
                    }
                    lnkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                    if (File.Exists(lnkPath)) return;
                    throw new Exception("保存后文件不存在");
                } catch (Exception ex) {
                    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ai_setup_wrap.log"), DateTime.Now.ToString("HH:mm:ss") + " shortcut attempt " + attempt + " failed: " + ex.Message + "\r\n"); } catch {}
                    Thread.Sleep(1000);
                }
            }
            // fallback: PowerShell WScript path as last resort
            try {
                string ps = "$s=New-Object -ComObject WScript.Shell;$l=$s.CreateShortcut('" + lnkPath.Replace("'", "''") + "');"+
                    "$l.TargetPath='" + targetExe.Replace("'", "''") + "';$l.WorkingDirectory='" + Path.GetDirectoryName(targetExe).Replace("'", "''") + "';"+
                    "$l.IconLocation='" + icoPath.Replace("'", "''") + ",0';$l.Save()";
                var p = Process.Start(new ProcessStartInfo{FileName="powershell.exe",Arguments="-NoProfile -ExecutionPolicy Bypass -Command \""+ps.Replace("\"","`\"")+"\"",UseShellExecute=false,CreateNoWindow=true});
                p.WaitForExit(20000);
            } catch (Exception ex) { try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ai_setup_wrap.log"), DateTime.Now.ToString("HH:mm:ss") + " shortcut ps-fallback failed: " + ex.Message + "\r\n"); } catch {} }
        }
    }
}
