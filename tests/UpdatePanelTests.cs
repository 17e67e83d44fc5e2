/*
 * Tests the update panel against a local HttpListener that serves byte arrays from _served by URL
 * path and answers 404 for anything else. The update_url setting points at a version manifest that
 * Describe writes. WithPanel builds the panel on the shared Ui thread inside a shown form and
 * hands the test a finder that locates buttons by their text. The _busy and _exited fields are
 * wired into the panel's IsBusy and RequestExit callbacks, so tests can both steer and observe
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using BackupBox.Common;
using Xunit;
using static BackupBox.Server.Tests.TestSupport;

namespace BackupBox.Server.Tests
{
    /// <summary>UpdatePanel built as MainForm.BuildUpdate builds it, against a local update address.</summary>
    public class UpdatePanelTests : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        private readonly Dictionary<string, byte[]> _served = new Dictionary<string, byte[]>();
        /// <summary>
        /// The listener prefix takes a free port chosen at construction.
        /// </summary>
        private readonly string _base = "http://127.0.0.1:" + FreePort() + "/";
        private readonly string _dir = TempDir();
        private readonly IndexDb _db;
        private bool _busy, _exited;

        public UpdatePanelTests()
        {
            _http.Prefixes.Add(_base);
            _http.Start();
            new Thread(() =>
            {
                HttpListenerContext c;
                while (true)
                {
                    // GetContext throws once Dispose closes the listener, which ends this serving
                    // thread.
                    try { c = _http.GetContext(); } catch { return; }
                    byte[] b;
                    if (_served.TryGetValue(c.Request.Url.AbsolutePath, out b)) c.Response.OutputStream.Write(b, 0, b.Length);
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            _db = new IndexDb(Path.Combine(_dir, "server.db"));
            // The manifest is read from the local server's /backupbox-server.json.
            _db.SetSetting("update_url", _base + "backupbox-server.json");
        }

        public void Dispose() { _http.Close(); }

        private void Describe(string version, string sha)
        {
            // The manifest names version, package url "pkg.zip" and sha256; each call replaces the
            // previous manifest.
            _served["/backupbox-server.json"] = Utf8("{\"version\":\"" + version + "\",\"url\":\"pkg.zip\",\"sha256\":\"" + sha + "\"}");
        }

        private void WithPanel(string current, Action<UpdatePanel, Func<string, Button>> act)
        {
            Ui.Run(() =>
            {
                var panel = new UpdatePanel(new UpdateOptions
                {
                    App = "backupbox-server", CurrentVersion = current, MainExe = "backupbox-server.exe",
                    GetSetting = _db.GetSetting, SetSetting = _db.SetSetting, Log = delegate(string s) { BxLog.Info(s); },
                    RequestExit = delegate { _exited = true; }, IsBusy = delegate { return _busy; },
                    DownloadDir = Path.Combine(_dir, "update")
                }) { Dock = DockStyle.Top };
                var form = new Form();
                form.Controls.Add(panel);
                // Shown so the panel and its controls exist as live windows while the test runs.
                form.Show();
                // The finder matches a button's exact text and throws if none matches.
                try { act(panel, text => Find<Button>(panel, b => b.Text == text)); }
                finally { form.Dispose(); }
            });
        }


        [Fact]
        public void Check_FindsNewerVersionComparedAsNumbers_OrSaysNewest()
        {
            // 1.10.0 versus 1.9.0: as numbers 10 > 9, so newer; as plain text "1.1" sorts before
            // "1.9", which would wrongly read as older.
            Describe("1.10.0", "x");
            WithPanel("1.9.0", (panel, button) =>
            {
                panel.MaybeAutoCheck();
                Assert.Contains(All<Label>(panel).Select(l => l.Text), t => t == "发现新版本 v1.10.0");
                Assert.True(button("下载并安装").Enabled);

                // Now the manifest equals the current version, so a manual check reports nothing
                // newer and disables install.
                Describe("1.9.0", "x");
                button("检查更新").PerformClick();
                Assert.Contains(All<Label>(panel).Select(l => l.Text), t => t == "已是最新版本 v1.9.0");
                Assert.False(button("下载并安装").Enabled);
            });
        }

        [Fact]
        public void Install_RefusedWhileUploading_AndOnHashMismatch()
        {
            // The served package is 3 bytes, while the manifest's hash is a 64-char value that
            // those bytes do not match.
            _served["/pkg.zip"] = new byte[] { 1, 2, 3 };
            Describe("9.0.0", new string('0', 64));
            WithPanel("1.0.0", (panel, button) =>
            {
                panel.MaybeAutoCheck();
                // With IsBusy true, install is refused before any download; the update folder is
                // never created.
                _busy = true;
                button("下载并安装").PerformClick();
                Assert.Contains(All<Label>(panel).Select(l => l.Text), t => t.Contains("正在上传"));
                Assert.False(Directory.Exists(Path.Combine(_dir, "update")));

                _busy = false;
                button("下载并安装").PerformClick();
                Assert.Contains(All<Label>(panel).Select(l => l.Text), t => t.Contains("校验失败"));
                // After the hash check fails, the update folder exists but no downloaded file is
                // left in it, and RequestExit was never called.
                Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "update")));
                Assert.False(_exited);
            });
        }
    }
}
