/*
 * Checks a JSON description for a newer version, downloads its zip, verifies the SHA-256 and
 * unpacks it. It then starts a script that copies the new files over the program folder once this
 * process ends. Check must succeed first: it fills _found and enables the install button, and
 * Install reads only _found. Settings, logging, the busy test and shutdown all go through
 * UpdateOptions callbacks, so every one must be set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace BackupBox.Common
{
    public class UpdateOptions
    {
        /// <summary>
        /// App names the description file, the downloaded zip and the unpack folder. MainExe is the
        /// file the helper script starts after copying.
        /// </summary>
        public string App;
        public string CurrentVersion;
        public string MainExe;
        /// <summary>
        /// Called with a key and a fallback value. The panel reads update_auto and update_url
        /// through it.
        /// </summary>
        public Func<string, string, string> GetSetting;
        public Action<string, string> SetSetting;
        public Action<string> Log;
        public Action RequestExit;
        public Func<bool> IsBusy;
        public string DownloadDir;
    }

    /// <summary>The JSON description of the newest version that the update address serves.</summary>
    public class UpdateInfo
    {
        public string version;
        public string url;
        public string sha256;
    }

    /// <summary>
    /// 检查、下载、校验并安装新版本。Only the program files are replaced: the helper script never
    /// copies data/ or logs/.
    /// </summary>
    public class UpdatePanel : Stack
    {
        private readonly UpdateOptions _o;
        private readonly Label _lblMsg;
        private readonly CheckBox _chkAuto;
        private readonly FlatButton _btnInstall;
        private UpdateInfo _found;

        /// <summary>
        /// The checkbox is ticked only when update_auto reads "1", which is also the fallback.
        /// Every change writes "1" or "0" back. The install button stays disabled until Check finds
        /// a newer version.
        /// </summary>
        public UpdatePanel(UpdateOptions o)
        {
            _o = o;
            AutoSize = true; BackColor = Theme.Card;
            Add(Widgets.Caption("当前版本 v" + o.CurrentVersion), false);
            _lblMsg = Widgets.Hint("尚未检查更新");
            Add(_lblMsg, false);
            _chkAuto = new CheckBox
            {
                Text = "启动时自动检查更新", AutoSize = true, Font = Theme.Body(), ForeColor = Theme.Text1,
                Checked = o.GetSetting("update_auto", "1") == "1", Margin = new Padding(0, 4, 0, 10)
            };
            _chkAuto.CheckedChanged += delegate { _o.SetSetting("update_auto", _chkAuto.Checked ? "1" : "0"); };
            Add(_chkAuto, false);
            _btnInstall = Widgets.Button("下载并安装", delegate { Install(); }, true);
            _btnInstall.Enabled = false;
            Add(Widgets.ButtonRow(Widgets.Button("检查更新", delegate { Check(); }), _btnInstall), false);
        }

        public void MaybeAutoCheck()
        {
            if (_chkAuto.Checked) Check();
        }

        private string UpdateUrl()
        {
            return _o.GetSetting("update_url", "https://product-home.example/update/" + _o.App + ".json");
        }

        private void Say(string s) { _lblMsg.Text = s; }

        private void Check()
        {
            // Clearing first means a failed or up-to-date check leaves nothing installable from an
            // earlier result.
            _found = null; _btnInstall.Enabled = false;
            string url = UpdateUrl();
            try
            {
                string json;
                // The download runs on the calling thread, so the panel waits for the answer. Any
                // failure, including an unparsable version string, ends in the catch below.
                using (var wc = new WebClient { Encoding = Encoding.UTF8 }) json = wc.DownloadString(url);
                UpdateInfo info = JsonConvert.DeserializeObject<UpdateInfo>(json);
                // Versions compare as numbers, so 1.10.0 is newer than 1.9.0.
                if (new Version(info.version) <= new Version(_o.CurrentVersion)) { Say("已是最新版本 v" + _o.CurrentVersion); return; }
                // A relative package address is taken from the description's own address.
                info.url = new Uri(new Uri(url), info.url).ToString();
                // By here info.url is absolute. A bare name such as pkg.zip, next to a description
                // at update/app.json, resolves to update/pkg.zip on the same host. An absolute url
                // is kept as given.
                _found = info; _btnInstall.Enabled = true;
                Say("发现新版本 v" + info.version);
                _o.Log("发现新版本 v" + info.version + ": " + info.url);
            }
            catch (Exception ex) { Say("检查更新失败: " + ex.Message); }
        }

        private void Install()
        {
            if (_found == null) return;
            // Refusing while IsBusy returns true keeps the exit that follows a successful install
            // from cutting off an upload.
            if (_o.IsBusy()) { _o.Log("有上传在进行，暂不升级"); Say("有数据端正在上传，传完再升级"); return; }
            try
            {
                Directory.CreateDirectory(_o.DownloadDir);
                string zip = Path.Combine(_o.DownloadDir, _o.App + "-" + _found.version + ".zip");
                _o.Log("下载升级包: " + _found.url);
                using (var wc = new WebClient()) wc.DownloadFile(_found.url, zip);
                // The hash is compared ignoring case. On a mismatch the zip is deleted and nothing
                // is unpacked.
                string got = Util.Sha256File(zip);
                if (!string.Equals(got, _found.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(zip);
                    _o.Log("升级包校验失败: got=" + got + " want=" + _found.sha256);
                    Say("升级包校验失败，已丢弃");
                    return;
                }
                string dir = Path.Combine(_o.DownloadDir, _o.App + "-" + _found.version);
                // ExtractToDirectory will not overwrite existing files, so a folder left by an
                // earlier attempt at the same version is removed first.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                ZipFile.ExtractToDirectory(zip, dir);
                _o.Log("升级包已解开: " + dir);
                // The helper must start before RequestExit. It waits for this process id to
                // disappear before copying.
                StartHelper(dir);
                Say("正在安装 v" + _found.version + "，程序将自动重启");
                _o.RequestExit();
            }
            catch (Exception ex)
            {
                _o.Log("升级失败: " + ex.Message);
                Say("升级失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes and starts the script that waits for this process to end, copies the new files
        /// over the program folder (skipping data and logs) and starts MainExe again.
        /// </summary>
        private void StartHelper(string src)
        {
            // Trailing separators are trimmed because a trailing backslash inside quotes would
            // escape the closing quote in the robocopy line.
            string app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            int pid = Process.GetCurrentProcess().Id;
            string exe = Path.Combine(app, _o.MainExe);
            ProcessStartInfo psi;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // On Unix the script polls kill -0 once a second until the pid is gone. It then
                // copies every top-level entry except data and logs with cp -R, and replaces
                // itself with mono running the executable.
                string sh = Path.Combine(_o.DownloadDir, "update.sh");
                File.WriteAllText(sh, "#!/bin/sh\n"
                    + "while kill -0 " + pid + " 2>/dev/null; do sleep 1; done\n"
                    + "for f in \"" + src + "\"/*; do case \"${f##*/}\" in data|logs) ;; *) cp -R \"$f\" \"" + app + "/\" ;; esac; done\n"
                    + "exec mono \"" + exe + "\"\n");
                psi = new ProcessStartInfo("/bin/sh", "\"" + sh + "\"");
            }
            else
            {
                // On Windows the batch file loops while tasklist still lists the pid. It then
                // copies the tree with robocopy /E, excluding directories named data and logs, and
                // starts the executable.
                string cmd = Path.Combine(_o.DownloadDir, "update.cmd");
                File.WriteAllText(cmd, "@echo off\r\n:wait\r\n"
                    + "tasklist /FI \"PID eq " + pid + "\" | find \"" + pid + "\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n"
                    + "robocopy \"" + src + "\" \"" + app + "\" /E /XD data logs >nul\r\n"
                    + "start \"\" \"" + exe + "\"\r\n");
                psi = new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") { CreateNoWindow = true };
            }
            psi.UseShellExecute = false;
            Process.Start(psi);
            _o.Log("升级脚本已启动，等本进程退出后替换程序文件");
        }
    }
}
