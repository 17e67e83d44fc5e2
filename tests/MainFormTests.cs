/*
 * Drives the server's main window end to end. Each test seeds an IndexDb in a folder, opens the
 * window through Open, and acts on controls found by type or text. It then checks the database,
 * the stored files, HTTP answers on the configured port and what the window shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using BackupBox.Common;
using Xunit;
using static BackupBox.Server.Tests.TestSupport;

namespace BackupBox.Server.Tests
{
    /// <summary>The window, built and shown as Program.Main builds it, on one UI thread under Xvfb.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// Program.DataDir and the settings are written before MainForm is constructed. update_auto
        /// 0 keeps the update panel's automatic check unticked, and port 0 leaves whatever
        /// listen_port is already stored.
        /// </summary>
        private static MainForm Open(string dir, int port)
        {
            Program.DataDir = dir;
            var db = new IndexDb(Path.Combine(dir, "server.db"));
            if (port > 0) db.SetSetting("listen_port", port.ToString());
            db.SetSetting("update_auto", "0");
            var f = new MainForm();
            f.Show();
            Ui.Pump();
            return f;
        }

        private static void Click(Control root, string text) { Find<Button>(root, b => b.Text == text).PerformClick(); }

        /// <summary>
        /// The tray icon is private, so reflection reads _tray. The tests use items by index: 0
        /// shows the window, 1 toggles listening and 3 exits.
        /// </summary>
        private static ToolStripItem Tray(MainForm f, int index)
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            return tray.ContextMenuStrip.Items[index];
        }

        /// <summary>
        /// Any status other than 200, or a WebException, counts as not answering, so a stopped
        /// listener reads as false instead of failing the test.
        /// </summary>
        private static bool Answers(int port)
        {
            int st;
            try { Call("GET", "http://127.0.0.1:" + port + "/api/hello", null, out st); return st == 200; }
            catch (WebException) { return false; }
        }

        [Fact]
        public void Start_OneInstance_LogsBesideExe_ListensOnPortSetting()
        {
            // The logs folder beside the test binaries is cleared first so the last assertion can
            // expect exactly one log file.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string logs = Path.Combine(baseDir, "logs");
            if (Directory.Exists(logs)) Directory.Delete(logs, true);
            Directory.CreateDirectory(Path.Combine(baseDir, "data"));
            int port = FreePort();
            var db = new IndexDb(Path.Combine(baseDir, "data", "server.db"));
            db.SetSetting("listen_port", port.ToString());
            db.SetSetting("update_auto", "0");
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Exception err = null;
            bool listening = false, stillListening = true;
            string badge = null;
            int boxes = 0, forms = 0;
            Ui.Run(() =>
            {
                // The timer starts before Main is invoked, so its tick runs while Main is still
                // running. It stops itself at once so it runs only once.
                var t = new Timer { Interval = 500 };
                t.Tick += delegate
                {
                    t.Stop();
                    MainForm f = Application.OpenForms.OfType<MainForm>().First();
                    try
                    {
                        listening = Answers(port);
                        badge = Find<Badge>(f).Text;
                        // A second start only says that the program is running already.
                        boxes = Ui.Answering(() => main.Invoke(null, new object[] { new string[0] }));
                        forms = Application.OpenForms.OfType<MainForm>().Count();
                    }
                    catch (Exception ex) { err = ex; }
                    // The exit click comes after the catch, so the program exits even when a check
                    // threw. Main can then return and the stored error is rethrown.
                    Tray(f, 3).PerformClick();
                    stillListening = Answers(port);
                };
                t.Start();
                main.Invoke(null, new object[] { new string[0] });
            });
            if (err != null) throw err;
            Assert.True(listening);
            Assert.Equal("● 正在监听 :" + port, badge);
            Assert.Equal(1, boxes);
            Assert.Equal(1, forms);
            Assert.False(stillListening);
            Assert.Contains("启动", File.ReadAllText(Directory.GetFiles(logs).Single()));
        }

        [Fact]
        public void Overview_ShowsCountsRootAndAddresses_SweepButtonDeletesExpired()
        {
            Ui.Run(() =>
            {
                string dir = TempDir();
                int port = FreePort();
                var db = new IndexDb(Path.Combine(dir, "server.db"));
                string id = db.Register("pc1", "h1", "").Item1;
                AddFile(db, id, dir, 0);
                MainForm f = Open(dir, port);
                try
                {
                    // This file is added after the window opened, with 30 as its last argument.
                    // Only this file is expected gone after the sweep, while the first one still
                    // shows in the tiles.
                    FileRow old = AddFile(db, id, dir, 30);
                    Assert.Equal(1, Ui.Answering(() => Click(f, "立即执行保留清扫")));
                    Assert.False(File.Exists(old.StoredPath));
                    Assert.Equal("1", Find<MetricTile>(f, m => m.Caption == "数据端").Value);
                    Assert.Equal("1", Find<MetricTile>(f, m => m.Caption == "备份").Value);
                    Assert.Equal("2 KB", Find<MetricTile>(f, m => m.Caption == "占用").Value);
                    Assert.Contains(Path.Combine(dir, "backups"), Find<Label>(f, l => l.Text.StartsWith("存放目录")).Text);
                    Assert.Contains(All<Control>(f), c => c.Text.StartsWith("http://") && c.Text.Contains(":" + port));
                }
                finally { f.Dispose(); }
            });
        }

        [Fact]
        public void Agents_RevokeRestoreResetTokenAndKeepDays()
        {
            Ui.Run(() =>
            {
                string dir = TempDir();
                var db = new IndexDb(Path.Combine(dir, "server.db"));
                Tuple<string, string> cred = db.Register("pc1", "h1", "");
                MainForm f = Open(dir, FreePort());
                try
                {
                    f.NavigateTo("agents");
                    Ui.Pump();
                    DataGridView grid = Find<DataGridView>(f);
                    Assert.Equal(cred.Item1, grid.Rows[0].Cells[0].Value);
                    // Making row 0 current selects the only agent, which revoke, restore and reset
                    // act on.
                    grid.CurrentCell = grid.Rows[0].Cells[0];

                    Click(f, "吊销所选");
                    Assert.Equal("已吊销", grid.Rows[0].Cells["state"].Value);
                    // AuthAndUpdate with the original credentials tracks each change: false after
                    // revoke, true after restore, and false again once the token is reset.
                    Assert.False(db.AuthAndUpdate(cred.Item1, cred.Item2, ""));
                    Click(f, "恢复");
                    Assert.True(db.AuthAndUpdate(cred.Item1, cred.Item2, ""));

                    Assert.Equal(1, Ui.Answering(() => Click(f, "重置令牌")));
                    Assert.False(db.AuthAndUpdate(cred.Item1, cred.Item2, ""));

                    string shown = null;
                    // keep answers the keep-days dialog: it records the text shown, types the
                    // given text and confirms with OK. The text shown is therefore the previous
                    // value.
                    Action<string> keep = text => Ui.Answering(() => Click(f, "改保留天数"), d =>
                    {
                        if (d is InputDialog) { TextBox box = Find<TextBox>(d); shown = box.Text; box.Text = text; }
                        d.DialogResult = DialogResult.OK;
                    });
                    keep("30");
                    Assert.Equal("0", shown);
                    Assert.Equal(30, db.GetAgentKeepDays(cred.Item1));
                    // Non-numeric input leaves keep days at 0, while the dialog had shown the 30
                    // saved before.
                    keep("abc");
                    Assert.Equal("30", shown);
                    Assert.Equal(0, db.GetAgentKeepDays(cred.Item1));
                }
                finally { f.Dispose(); }
            });
        }

        [Fact]
        public void Files_TreeByAgentAndAlias_FilterAndDelete()
        {
            Ui.Run(() =>
            {
                string dir = TempDir();
                var db = new IndexDb(Path.Combine(dir, "server.db"));
                string a = db.Register("pc1", "h1", "").Item1, b = db.Register("pc2", "h2", "").Item1;
                FileRow gone = AddFile(db, a, dir, 0);
                AddFile(db, a, dir, 0, "alt");
                AddFile(db, b, dir, 0);
                MainForm f = Open(dir, FreePort());
                try
                {
                    f.NavigateTo("files");
                    TreeView tree = Find<TreeView>(f);
                    Assert.Equal(2, tree.Nodes.Count);
                    TreeNode na = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "pc1 · " + a);
                    Assert.Equal(new[] { "alt", "main" }, na.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(x => x));

                    ComboBox filter = Find<ComboBox>(f);
                    // Picking the entry that starts with b's id and refreshing leaves only pc2's
                    // node.
                    filter.SelectedIndex = filter.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith(b));
                    Click(f, "刷新");
                    Assert.Equal("pc2 · " + b, tree.Nodes.Cast<TreeNode>().Single().Text);

                    // Index 0 must bring pc1's node back without pressing refresh, because the
                    // next line looks for it.
                    filter.SelectedIndex = 0;
                    TreeNode pc1 = tree.Nodes.Cast<TreeNode>().Single(n => n.Text.EndsWith(a));
                    TreeNode leaf = pc1.Nodes.Find("main", false)[0].Nodes[0];
                    FileRow row = (FileRow)leaf.Tag;
                    Assert.Equal(gone.StoredPath, row.StoredPath);
                    // Another node is selected first, so the right click on leaf must move the
                    // selection for the menu to delete leaf rather than the alt file.
                    tree.SelectedNode = pc1.Nodes.Find("alt", false)[0].Nodes[0];
                    // A right-click picks the node under the mouse for the menu.
                    typeof(TreeView).GetMethod("OnNodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(leaf, MouseButtons.Right, 1, 0, 0) });
                    // Menu item 1 deletes the selected file. The checks cover the stored file, its
                    // index row and the now empty main alias node.
                    Assert.Equal(1, Ui.Answering(() => tree.ContextMenuStrip.Items[1].PerformClick()));
                    Assert.False(File.Exists(gone.StoredPath));
                    Assert.Null(db.GetFile(row.Id));
                    Assert.Empty(tree.Nodes.Cast<TreeNode>().Single(n => n.Text.EndsWith(a)).Nodes.Find("main", false));
                }
                finally { f.Dispose(); }
            });
        }

        [Fact]
        public void Config_ApplySavesRestartsOnNewPort_AndLoadsBack()
        {
            Ui.Run(() =>
            {
                string dir = TempDir();
                int port = FreePort();
                MainForm f = Open(dir, FreePort());
                try
                {
                    f.NavigateTo("config");
                    // The numeric fields are told apart by Maximum: 65535 for the port, and 3650
                    // and 365 for the two day counts.
                    Find<NumericUpDown>(f, n => n.Maximum == 65535).Value = port;
                    Find<NumericUpDown>(f, n => n.Maximum == 3650).Value = 14;
                    Find<NumericUpDown>(f, n => n.Maximum == 365).Value = 5;
                    Find<TextBox>(f, t => t.Text == "BackupBox").Text = "机房一";
                    Find<TextBox>(f, t => t.Text == Path.Combine(dir, "backups")).Text = Path.Combine(dir, "store");
                    Find<CheckBox>(f, c => c.Text.StartsWith("允许新数据端注册")).Checked = false;
                    Assert.Equal(1, Ui.Answering(() => Click(f, "应用并重启监听")));
                }
                finally { f.Dispose(); }

                int st;
                // Reopening with port 0 keeps the saved settings. The listener must come back on
                // the new port, with the new name, and refuse registration with 403.
                f = Open(dir, 0);
                try
                {
                    Assert.Equal("机房一", (string)Call("GET", "http://127.0.0.1:" + port + "/api/hello", null, out st)["server_name"]);
                    Call("POST", "http://127.0.0.1:" + port + "/api/register", Utf8("{}"), out st);
                    Assert.Equal(403, st);
                    Assert.Equal(port, Find<NumericUpDown>(f, n => n.Maximum == 65535).Value);
                    Assert.Equal(14, Find<NumericUpDown>(f, n => n.Maximum == 3650).Value);
                    Assert.Equal(5, Find<NumericUpDown>(f, n => n.Maximum == 365).Value);
                    Assert.Contains(All<TextBox>(f), t => t.Text == Path.Combine(dir, "store"));
                    Assert.False(Find<CheckBox>(f, c => c.Text.StartsWith("允许新数据端注册")).Checked);
                }
                finally { f.Dispose(); }
            });
        }

        [Fact]
        public void Log_ReplaysRecentLines_ThenShowsNewOnes()
        {
            Ui.Run(() =>
            {
                BxLog.Info("before-open");
                MainForm f = Open(TempDir(), FreePort());
                try
                {
                    // The log box is found as the first multiline read-only TextBox.
                    TextBox log = Find<TextBox>(f, t => t.Multiline && t.ReadOnly);
                    Assert.Contains("before-open", log.Text);
                    BxLog.Info("while-hidden");
                    Ui.Pump(100);
                    // Lines written while the log page is hidden appear only after navigating to
                    // it.
                    Assert.DoesNotContain("while-hidden", log.Text);
                    f.NavigateTo("log");
                    Assert.Contains("while-hidden", log.Text);
                    // A line written on another thread must reach the box, with its level tag,
                    // after pumping.
                    new System.Threading.Thread(() => BxLog.Warn("from-worker")).Start();
                    Ui.Pump(500);
                    Assert.Contains("[WARN] from-worker", log.Text);
                }
                finally { f.Dispose(); }
            });
        }

        [Fact]
        public void Tray_CloseHides_ToggleListening_OpenAndExit()
        {
            Ui.Run(() =>
            {
                int port = FreePort();
                MainForm f = Open(TempDir(), port);
                var menu = (ContextMenuStrip)Tray(f, 1).Owner;
                // Showing the menu lets item 1 take its current label; while listening it offers
                // to stop.
                menu.Show(System.Drawing.Point.Empty);
                Assert.Equal("停止监听", Tray(f, 1).Text);
                menu.Close();
                // Closing only hides the window: the port keeps answering.
                f.Close();
                Ui.Pump(100);
                Assert.False(f.Visible);
                Assert.True(Answers(port));

                Tray(f, 1).PerformClick();
                Assert.False(Answers(port));
                Tray(f, 1).PerformClick();
                Assert.True(Answers(port));

                Tray(f, 0).PerformClick();
                Assert.True(f.Visible);
                Tray(f, 3).PerformClick();
                Ui.Pump(100);
                // Either outcome passes, disposed or hidden, as long as the listener has stopped.
                Assert.True(f.IsDisposed || !f.Visible);
                Assert.False(Answers(port));
                f.Dispose();
            });
        }
    }
}
