/*
 * Runs the backup receiver's window. It opens the index database and the server core, builds five
 * pages, starts listening on the stored port when the form loads, and keeps a tray icon so the
 * service keeps running after the window is closed. A five-second timer calls RefreshAll, which
 * reads agents and totals from the database and repaints the status badge, metric tiles, address
 * card, agent grid, agent filter and file tree; a six-hour timer runs the retention sweep.
 * Settings live in the database as strings: they are copied into the config controls on load and
 * written back by ApplyConfig, which restarts the listener. Log lines arrive through BxLog.Line,
 * are buffered under a lock and are pushed into the log box only while the log page is visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using BackupBox.Common;

namespace BackupBox.Server
{
    // 备份端界面：「概览 / 数据端 / 备份文件 / 配置 / 日志」五页
    public class MainForm : Form, IPageFlow
    {
        /// <summary>
        /// Shared by the core and by this form, which reads settings, agents and files from it
        /// directly on each refresh.
        /// </summary>
        readonly IndexDb _db;
        readonly ServerCore _core;
        Timer _uiTimer, _sweepTimer;
        NotifyIcon _tray;
        /// <summary>
        /// Set only by the tray "exit" item and by the updater's exit request; while false, a user
        /// close just hides the window to the tray.
        /// </summary>
        bool _reallyExit;
        /// <summary>
        /// True when the last Start returned "local", meaning the listener bound to localhost only;
        /// it drives the warning badge and the alternate address instructions.
        /// </summary>
        bool _localOnly;

        HeaderBand _head;
        PageHost _pages;

        Badge _lblStatus;
        MetricTile _mtAgents, _mtFiles, _mtBytes, _mtFree;
        Label _lblRoot;
        Stack _addrStack;
        /// <summary>
        /// Fingerprint of the last rendered address card, so RenderAddresses can skip rebuilding
        /// controls when nothing changed.
        /// </summary>
        string _addrSig = "";

        DataGridView _gridAgents;
        Card _agentsCard;

        TreeView _treeFiles;
        ComboBox _cboAgentFilter;

        NumericUpDown _numPort, _numKeep, _numTtl;
        TextBox _txtRoot, _txtName;
        CheckBox _chkRegister;

        UpdatePanel _upd;
        TextBox _txtLog;

        /// <summary>
        /// Log lines waiting to be shown; they collect here while the log page is hidden and are
        /// drained by FlushPendingLog.
        /// </summary>
        readonly StringBuilder _pendingLog = new StringBuilder();
        /// <summary>
        /// Guards _pendingLog, which OnLogLine appends to and FlushPendingLog swaps out.
        /// </summary>
        readonly object _logLock = new object();

        public MainForm()
        {
            // The database file sits in the program's data directory and is created before the
            // core, which receives it.
            _db = new IndexDb(Path.Combine(Program.DataDir, "server.db"));
            _core = new ServerCore(_db);
            // The controls must exist before the log subscription below, because OnLogLine and the
            // Load handler both touch them.
            BuildUi();

            BxLog.Line += OnLogLine;

            // Settings are loaded into the controls before AutoStart, and the listener starts only
            // once the form loads rather than in the constructor.
            Load += delegate
            {
                LoadConfigToUi();
                AutoStart();
            };
            Shown += delegate
            {
                // The update check waits until the window is first shown; _upd is null only if
                // BuildUpdate never ran.
                if (_upd != null) _upd.MaybeAutoCheck();
            };
        }

        void AutoStart()
        {
            // Start reports its binding as a string: "local" for a localhost-only bind, null when
            // nothing could be bound; any other value is treated as a full bind.
            int port = Port();
            string binding = _core.Start(port);
            // On failure this is also false, so the badge falls back to the stopped state because
            // IsRunning decides it first.
            _localOnly = (binding == "local");
            if (binding == null)
                MessageBox.Show("无法监听端口 " + port + "。该端口可能已被占用，换个端口再试。", "BackupBox",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);

            // 6 × 3600 × 1000 ms is six hours between retention sweeps.
            _sweepTimer = new Timer { Interval = 6 * 3600 * 1000 };
            _sweepTimer.Tick += delegate
            {
                // Sweep and refresh failures are swallowed so a bad tick never stops the timer or
                // crashes the UI.
                try { _core.Sweep(); RefreshAll(); }
                catch { }
            };
            _sweepTimer.Start();

            // 启动时先扫一次，别等第一个 6 小时
            try { _core.Sweep(); } catch { }

            // This is the first refresh after the listener starts; from here the five-second UI
            // timer keeps the view current.
            RefreshAll();
        }

        int Port()
        {
            int p;
            // An unparsable or non-positive stored port falls back to 9900, for example "abc" or
            // "-5" both give 9900; values above 65535 are not checked here.
            if (!int.TryParse(_db.GetSetting("listen_port", "9900"), out p) || p <= 0) return 9900;
            return p;
        }

        void LoadConfigToUi()
        {
            // Settings are shown as the database holds them, not as the running listener uses
            // them, so unapplied edits are overwritten by this call.
            _numPort.Value = Port();
            _txtRoot.Text = _core.RootDir;
            int keep;
            // A non-numeric stored value leaves keep at 0, which the clamp below keeps at 0.
            int.TryParse(_db.GetSetting("global_keep_days", "7"), out keep);
            // Clamped into the control's range so setting Value cannot throw; a stored "5000"
            // shows as 3650.
            _numKeep.Value = Math.Max(_numKeep.Minimum, Math.Min(_numKeep.Maximum, keep));
            _txtName.Text = _db.GetSetting("server_name", "BackupBox");
            _chkRegister.Checked = _db.GetSetting("register_open", "1") == "1";
            int ttl;
            int.TryParse(_db.GetSetting("upload_ttl_days", "2"), out ttl);
            // Same clamp for the upload time limit: a non-numeric value parses to 0 and is raised
            // to the minimum of 1.
            _numTtl.Value = Math.Max(_numTtl.Minimum, Math.Min(_numTtl.Maximum, ttl));
        }

        // ===== 界面 =====

        void BuildUi()
        {
            Text = "BackupBox 备份端 v" + Program.AppVersion;
            ClientSize = new Size(1120, 720);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Page;
            Font = Theme.Body();
            Icon = Branding.AppIcon(32);

            // Page keys registered here must match the keys used by the builders below and by
            // ShowPage.
            _pages = new PageHost();
            _pages.AddPage("overview", "概览");
            _pages.AddPage("agents", "数据端");
            _pages.AddPage("files", "备份文件");
            _pages.AddPage("config", "配置");
            _pages.AddPage("log", "日志");

            _head = new HeaderBand("备份端 · 接收服务");
            // The pages control is added before the header so that, with docking, the header
            // claims its band first and the pages fill what is left.
            Controls.Add(_pages);
            Controls.Add(_head);
            _pages.Navigate += ShowPage;

            BuildOverview();
            BuildAgents();
            BuildFiles();
            BuildConfig();
            BuildLog();
            ShowPage("overview");

            // The tray icon stays visible even when the window is hidden; OnFormClosing and
            // Dispose are what take it down.
            _tray = new NotifyIcon { Visible = true, Icon = Branding.AppIcon(16), Text = "BackupBox 备份端" };
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开面板", null, delegate { Show(); WindowState = FormWindowState.Normal; });
            ToolStripItem toggle = menu.Items.Add(_core.IsRunning ? "停止监听" : "启动监听", null, delegate
            {
                // Starting from the tray refreshes _localOnly exactly as AutoStart does, so the
                // badge and address card follow the new binding.
                if (_core.IsRunning) _core.Stop(); else _localOnly = (_core.Start(Port()) == "local");
                RefreshAll();
            });
            menu.Items.Add(new ToolStripSeparator());
            // Marking a real exit first stops OnFormClosing from turning this close into a hide.
            menu.Items.Add("退出", null, delegate { _reallyExit = true; Close(); });
            // The label follows the listener, which starts after this menu is built.
            menu.Opening += delegate { toggle.Text = _core.IsRunning ? "停止监听" : "启动监听"; };
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; };

            // Every refresh re-queries the database, so this interval sets how stale the counts,
            // grid and tree can be.
            _uiTimer = new Timer { Interval = 5000 };
            _uiTimer.Tick += delegate { RefreshAll(); };
            _uiTimer.Start();
        }

        /// <summary>
        /// Exposed through IPageFlow so other code can list the pages and move between them.
        /// </summary>
        public IEnumerable<string> PageKeys
        {
            get { return _pages.PageKeys; }
        }

        public void NavigateTo(string key)
        {
            // Goes through ShowPage rather than the host directly so that opening the log page
            // still drains the pending buffer.
            ShowPage(key);
        }

        void ShowPage(string key)
        {
            _pages.ShowPage(key);
            // Lines are only written to the box while the log page is shown, so switching to it
            // first pushes whatever piled up meanwhile.
            if (key == "log") FlushPendingLog();
        }

        /// <summary>
        /// Adds a top-docked, auto-sizing stack to a card's body so the controls inside flow
        /// vertically and the card grows with them.
        /// </summary>
        static Stack CardStack(Card c)
        {
            var s = new Stack { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Card };
            c.Body.Controls.Add(s);
            return s;
        }

        void BuildOverview()
        {
            var page = _pages.AddStack("overview", "概览");

            var status = new Card("运行状态", 46) { Height = 232 };
            var sls = CardStack(status);
            // Holds placeholder text until the first RefreshAll replaces it with the listener
            // state.
            _lblStatus = new Badge { Text = "正在初始化", Margin = new Padding(0, 0, 0, 12) };
            sls.Add(_lblStatus, false);
            _mtAgents = new MetricTile { Caption = "数据端" };
            _mtFiles = new MetricTile { Caption = "备份" };
            _mtBytes = new MetricTile { Caption = "占用" };
            _mtFree = new MetricTile { Caption = "该盘剩余" };
            sls.Add(Widgets.MetricRow(_mtAgents, _mtFiles, _mtBytes, _mtFree), false);
            _lblRoot = new Label
            {
                AutoSize = true, Font = Theme.Mono(9f), ForeColor = Theme.Text2, BackColor = Theme.Card,
                Margin = new Padding(0, 2, 0, 14), MaximumSize = new Size(820, 0)
            };
            sls.Add(_lblRoot, false);
            FlatButton sweep = Widgets.Button("立即执行保留清扫", delegate
            {
                // The sweep runs on the UI thread and reports how many expired backups it deleted
                // before the view is refreshed.
                int n = _core.Sweep();
                MessageBox.Show("删除 " + n + " 份过期备份");
                RefreshAll();
            }, true);
            sls.Add(Widgets.ButtonRow(sweep), false);
            page.Add(status, false);

            var addrs = new Card("访问地址", 46) { Height = 340 };
            addrs.Subtitle = "这些地址填到数据端的「备份端地址」里";
            // Left empty here; RenderAddresses fills it on each refresh when the fingerprint
            // changes.
            _addrStack = CardStack(addrs);
            page.Add(addrs, false);
        }

        void BuildAgents()
        {
            _agentsCard = _pages.AddFillCard("agents", "数据端");

            _gridAgents = Widgets.Grid();
            // The ID column must stay first: AgentAct and AgentKeepDlg read the agent ID from cell
            // 0 of the current row.
            _gridAgents.Columns.Add(Widgets.Col("agent_id", "ID", 96));
            _gridAgents.Columns.Add(Widgets.Col("device", "设备名", 160, 120));
            _gridAgents.Columns.Add(Widgets.ColFit("last", "最后心跳", 76));
            _gridAgents.Columns.Add(Widgets.Col("ip", "最近来源 IP", 130));
            _gridAgents.Columns.Add(Widgets.Col("files", "份数", 64));
            _gridAgents.Columns.Add(Widgets.Col("bytes", "占用", 100));
            _gridAgents.Columns.Add(Widgets.Col("state", "状态", 84));

            FlowLayoutPanel ops = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 46, BackColor = Theme.Card,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Padding = new Padding(0, 7, 0, 0)
            };
            // Revoke and restore share one helper that resolves the selected agent and refreshes
            // afterwards.
            ops.Controls.Add(Widgets.Button("吊销所选", delegate { AgentAct(delegate(string id) { _db.Revoke(id, true); }); }));
            ops.Controls.Add(Widgets.Button("恢复", delegate { AgentAct(delegate(string id) { _db.Revoke(id, false); }); }));
            ops.Controls.Add(Widgets.Button("重置令牌", delegate { AgentAct(ResetToken); }));
            ops.Controls.Add(Widgets.Button("改保留天数", delegate { AgentKeepDlg(); }));

            // Grid and button bar go into the same body; the bar docks to the bottom and the grid
            // fills the rest.
            _agentsCard.Body.Controls.Add(_gridAgents);
            _agentsCard.Body.Controls.Add(ops);
        }

        void BuildFiles()
        {
            Card card = _pages.AddFillCard("files", "备份文件");
            card.Subtitle = "右键某一份可导出或删除";

            _treeFiles = new TreeView { Dock = DockStyle.Fill };
            Widgets.StyleTree(_treeFiles);
            // The menu items act only when a leaf backup node is selected, because only leaves
            // carry a FileRow in Tag.
            _treeFiles.ContextMenuStrip = FileMenu();

            FlowLayoutPanel bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 40, BackColor = Theme.Card,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };
            bar.Controls.Add(new Label
            {
                Text = "数据端:", AutoSize = true, Font = Theme.Body(), ForeColor = Theme.Text2,
                BackColor = Theme.Card, Margin = new Padding(0, 8, 8, 0)
            });

            _cboAgentFilter = new ComboBox { Width = 240 };
            Widgets.StyleCombo(_cboAgentFilter);
            // Changing the filter rebuilds the file tree; RefreshAll also triggers this when it
            // rebuilds the item list.
            _cboAgentFilter.SelectedIndexChanged += delegate { RefreshFiles(); };
            bar.Controls.Add(_cboAgentFilter);
            bar.Controls.Add(Widgets.Button("刷新", delegate { RefreshFiles(); }));

            card.Body.Controls.Add(_treeFiles);
            card.Body.Controls.Add(bar);
        }

        void BuildConfig()
        {
            var page = _pages.AddStack("config", "配置");

            var net = new Card("监听与存储", 46) { Height = 250 };
            var fgNet = new FormGrid(190) { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Card };
            // The range 1–65535 covers every valid TCP port; LoadConfigToUi overwrites the default
            // with the stored value.
            _numPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 9900, Width = 96, Height = 22 };
            fgNet.Add("监听端口", Widgets.Field(_numPort, 120));
            _txtRoot = new TextBox { Width = 420 };
            FlatButton browse = Widgets.Button("浏览…", delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                    if (d.ShowDialog() == DialogResult.OK) _txtRoot.Text = d.SelectedPath;
            });
            FlowLayoutPanel rootRow = new FlowLayoutPanel
            {
                AutoSize = true, BackColor = Theme.Card, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, Margin = new Padding(0, 0, 0, 10)
            };
            rootRow.Controls.Add(Widgets.Field(_txtRoot, 420));
            rootRow.Controls.Add(browse);
            fgNet.Add("备份存放目录", rootRow);
            _txtName = new TextBox { Width = 260 };
            fgNet.Add("本备份端名称", Widgets.Field(_txtName, 260));
            net.Body.Controls.Add(fgNet);
            page.Add(net, false);

            var keep = new Card("保留与注册", 46) { Height = 300 };
            var fgK = new FormGrid(190) { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Card };
            // 0 is allowed and, per its label, means backups are kept forever.
            _numKeep = new NumericUpDown { Minimum = 0, Maximum = 3650, Value = 7, Width = 96, Height = 22 };
            fgK.Add("全局保留天数(0=永久)", Widgets.Field(_numKeep, 120));
            _numTtl = new NumericUpDown { Minimum = 1, Maximum = 365, Value = 2, Width = 96, Height = 22 };
            fgK.Add("半截上传回收天数", Widgets.Field(_numTtl, 120));
            _chkRegister = new CheckBox
            {
                Text = "允许新数据端注册（关掉后需手动重开）", AutoSize = true, Font = Theme.Body(),
                ForeColor = Theme.Text1, BackColor = Theme.Card, Margin = new Padding(0, 4, 0, 12)
            };
            fgK.AddSpan(_chkRegister);
            // Only this button writes the settings; edits made on this page stay in the controls
            // until it is pressed.
            FlatButton apply = Widgets.Button("应用并重启监听", delegate { ApplyConfig(); }, true);
            FlatButton fw = Widgets.Button("添加防火墙入站规则", delegate { AddFirewall(); });
            fgK.AddRight(Widgets.ButtonRow(apply, fw));
            keep.Body.Controls.Add(fgK);
            page.Add(keep, false);

            BuildUpdate(page);
        }

        void BuildUpdate(Stack st)
        {
            var card = new Card("升级与关于", 46) { Height = 386 };
            card.Subtitle = "升级只换程序文件，data 目录与已收到的备份一律不动";

            _upd = new UpdatePanel(new UpdateOptions
            {
                App = "backupbox-server", CurrentVersion = Program.AppVersion,
                MainExe = "backupbox-server.exe",
                GetSetting = _db.GetSetting, SetSetting = _db.SetSetting,
                Log = delegate(string s) { BxLog.Info(s); },
                RequestExit = delegate { _reallyExit = true; BeginInvoke((Action)Close); },
                IsBusy = delegate { return _core.ActiveUploads > 0; },
                DownloadDir = Path.Combine(Program.DataDir, "update")
            });
            _upd.Dock = DockStyle.Top;

            FlatButton site = Widgets.Button("打开官网与说明", delegate { OpenSite(); });
            FlowLayoutPanel siteRow = Widgets.ButtonRow(site);
            siteRow.Dock = DockStyle.Bottom;

            card.Body.Controls.Add(_upd);
            card.Body.Controls.Add(siteRow);
            st.Add(card, false);
        }

        void OpenSite()
        {
            // UseShellExecute lets the shell open the address in the default browser; any failure
            // is reported in a message box.
            try { Process.Start(new ProcessStartInfo("https://product-home.example") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("打不开浏览器: " + ex.Message); }
        }

        // ----- 日志 -----

        const int LogMax = 400 * 1024;
        /// <summary>
        /// Two caps in characters: the pending buffer is halved once it passes 512K, and the log
        /// box is wiped once it passes 400K.
        /// </summary>
        const int PendingMax = 512 * 1024;

        void BuildLog()
        {
            Card card = _pages.AddFillCard("log", "运行日志");
            card.Subtitle = "启动、心跳、上传、清扫的逐行记录";
            card.BodyColor = Theme.LogBg;
            card.Body.Padding = new Padding(1);

            _txtLog = Widgets.LogBox();
            card.Body.Controls.Add(_txtLog);

            // Lines logged before this form existed are replayed straight into the box, since the
            // live subscription only starts after BuildUi.
            foreach (string line in BxLog.Recent()) AppendLog(line);
        }

        // ----- 右键菜单 -----

        ContextMenuStrip FileMenu()
        {
            return new ContextMenuStrip
            {
                Items =
                {
                    { "导出此份到...", null, delegate
                        {
                            FileRow f = SelectedFile();
                            if (f == null) return;
                            using (SaveFileDialog d = new SaveFileDialog { FileName = f.Filename })
                            {
                                if (d.ShowDialog(this) != DialogResult.OK) return;
                                // Copies the stored file to the chosen path, overwriting an
                                // existing file there, and shows the recorded hash so the copy can
                                // be checked.
                                File.Copy(f.StoredPath, d.FileName, true);
                                MessageBox.Show("已导出到 " + d.FileName + "\nSHA256: " + f.Sha256);
                            }
                        } },
                    { "删除此份", null, delegate
                        {
                            FileRow f = SelectedFile();
                            if (f == null) return;
                            if (MessageBox.Show("删除这份备份？", "确认", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                            // Only the database delete is called here; whether the stored file is
                            // removed depends on DeleteFiles.
                            _db.DeleteFiles(new List<long> { f.Id });
                            RefreshFiles();
                        } }
                }
            };
        }

        FileRow SelectedFile()
        {
            TreeNode n = _treeFiles.SelectedNode;
            if (n == null) return null;
            // Agent and alias nodes have no Tag, so selecting one of them yields null and the menu
            // actions do nothing.
            return n.Tag as FileRow;
        }

        // ===== 配置 =====

        void ApplyConfig()
        {
            // All settings are saved before the restart, so they persist even if binding the new
            // port fails below.
            _db.SetSetting("listen_port", ((int)_numPort.Value).ToString());
            _db.SetSetting("root_dir", _txtRoot.Text.Trim());
            _db.SetSetting("global_keep_days", ((int)_numKeep.Value).ToString());
            _db.SetSetting("upload_ttl_days", ((int)_numTtl.Value).ToString());
            _db.SetSetting("server_name", _txtName.Text.Trim());
            _db.SetSetting("register_open", _chkRegister.Checked ? "1" : "0");
            try
            {
                // Makes sure the storage directory exists before listening, so a failed create
                // lands in the catch and the listener is left as it was.
                Directory.CreateDirectory(_core.RootDir);
                // Stop before Start so the old port is released before the new one is bound.
                _core.Stop();
                string binding = _core.Start((int)_numPort.Value);
                _localOnly = (binding == "local");
                RefreshAll();
                // A null binding means the new port could not be bound; the listener then stays
                // stopped and the badge shows it.
                if (binding == null)
                    MessageBox.Show("无法监听端口 " + (int)_numPort.Value + "。该端口可能已被占用，换个端口再试。", "BackupBox",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                else MessageBox.Show("已应用。");
            }
            catch (Exception ex)
            {
                MessageBox.Show("应用失败: " + ex.Message);
            }
        }

        void AddFirewall()
        {
            try
            {
                // Asks netsh to allow inbound TCP on the port currently in the spin box, which may
                // differ from the port in use if it has not been applied.
                ProcessStartInfo psi = new ProcessStartInfo("netsh",
                    "advfirewall firewall add rule name=\"BackupBox-In\" dir=in action=allow protocol=TCP localport=" + (int)_numPort.Value);
                // The runas verb needs UseShellExecute to show the elevation prompt; declining it
                // makes Process.Start throw, which lands in the catch.
                psi.Verb = "runas"; psi.UseShellExecute = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Waits up to 15 seconds; the confirmation then appears whether netsh has finished
                // or not.
                Process.Start(psi).WaitForExit(15000);
                MessageBox.Show("防火墙规则已提交（TCP 入站 " + (int)_numPort.Value + "）。");
            }
            catch (Exception ex)
            {
                MessageBox.Show("添加失败: " + ex.Message);
            }
        }

        // =============== 刷新 ===============

        // 刷新界面。每 5 秒一次 tick 驱动，也可手动调。
        void RefreshAll()
        {
            // One agent query feeds the counts, the grid, the subtitle, the filter list and the
            // header, so they all agree within a refresh.
            List<AgentRow> agents = _db.ListAgents();

            // Stopped is checked first, so a failed start shows the error state even though
            // _localOnly is false then.
            if (!_core.IsRunning)
                _lblStatus.SetErr("已停止");
            else if (_localOnly)
                _lblStatus.SetWarn("仅本机监听 :" + Port());
            else
                _lblStatus.SetOk("正在监听 :" + Port());

            long total = _db.TotalBytes();
            int totalFiles = 0;
            // The backup count is summed from the per-agent counts, while total bytes come from a
            // separate query.
            foreach (AgentRow a in agents) totalFiles += a.FileCount;

            _mtAgents.Value = agents.Count.ToString(); _mtAgents.Unit = "个";
            _mtFiles.Value = totalFiles.ToString(); _mtFiles.Unit = "份";
            // The free-space colour is reset here so it is already neutral if the drive lookup
            // below fails.
            _mtBytes.Value = Util.HumanSize(total); _mtFree.ValueColor = Theme.Text1;

            _lblRoot.Text = "存放目录: " + _core.RootDir;
            try
            {
                DriveInfo di = new DriveInfo(Path.GetPathRoot(_core.RootDir));
                _mtFree.Value = Util.HumanSize(di.AvailableFreeSpace);
                // Turns the value to the warning colour when less than 2 GiB (2,147,483,648 bytes)
                // is free on the storage drive.
                _mtFree.ValueColor = di.AvailableFreeSpace < 2147483648L ? Theme.Warn : Theme.Text1;
            }
            catch { _mtFree.Value = "未知"; }

            RenderAddresses();

            var arows = new List<object[]>();
            foreach (AgentRow a in agents)
                arows.Add(new object[]
                {
                    a.AgentId, a.DeviceName, a.LastSeen, a.IpHint, a.FileCount,
                    Util.HumanSize(a.TotalBytes), a.Revoked ? "已吊销" : "在线"
                });
            // Rows are built in the same order as the grid columns, so cell 0 holds the agent ID.
            Widgets.SyncRows(_gridAgents, arows);
            _agentsCard.Subtitle = agents.Count + " 台 · 共 " + totalFiles + " 份";

            // The filter is restored by position, not by agent; if the list shrinks below that
            // index it falls back to 0, the "all" entry.
            int fsel = _cboAgentFilter.SelectedIndex;
            _cboAgentFilter.Items.Clear();
            _cboAgentFilter.Items.Add("（全部）");
            foreach (AgentRow a in agents)
                _cboAgentFilter.Items.Add(a.AgentId + " " + a.DeviceName);
            // Setting the index can raise SelectedIndexChanged, which also rebuilds the file tree
            // before the explicit call below.
            _cboAgentFilter.SelectedIndex = (fsel >= 0 && fsel < _cboAgentFilter.Items.Count) ? fsel : 0;
            RefreshFiles();

            _head.SetStatus(!_core.IsRunning ? "已停止" : (_localOnly ? "仅本机" : "运行中"),
                "v" + Program.AppVersion + " · " + agents.Count + " 台数据端 · " + totalFiles + " 份备份",
                !_core.IsRunning ? Theme.Err : (_localOnly ? Theme.Warn : Theme.Ok));
            // The tray tooltip repeats the listener state and port so it can be read without
            // opening the window.
            _tray.Text = "BackupBox 备份端" + (_core.IsRunning ? " · 监听 :" + Port() : " · 已停止");
        }

        // ===== 地址区 =====

        List<string> LanIPv4()
        {
            List<string> list = new List<string>();
            try
            {
                // Resolves this host's own name and keeps only addresses other machines could
                // reach over IPv4.
                foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) continue;
                    byte[] b = ip.GetAddressBytes();
                    // 169.254.x.x is the IPv4 link-local range, given to an interface that got no
                    // configured address, so it is skipped.
                    if (b[0] == 169 && b[1] == 254) continue;
                    list.Add(ip.ToString());
                }
            }
            catch { }
            return list;
        }

        void RenderAddresses()
        {
            List<string> ips = LanIPv4();
            int port = Port();
            string sig = (_localOnly ? "L" : "A") + port + "|" + string.Join(",", ips.ToArray());
            // Unchanged state leaves the existing rows alone, so the five-second refresh does not
            // recreate these controls each time.
            if (sig == _addrSig) return;
            _addrSig = sig;
            // Clears the old rows before rebuilding the whole card from scratch.
            _addrStack.Reset();

            _addrStack.Add(Widgets.Caption("内网地址（数据端就填这个）"), false);
            // With no LAN address only the loopback URL is offered, which works only for an agent
            // on this same machine.
            if (ips.Count == 0)
                _addrStack.Add(Widgets.Hint("没探到内网 IPv4：这台机器可能只有一块回环网卡，数据端只能填 http://127.0.0.1:" + port + "/"), false);
            foreach (string ip in ips)
                _addrStack.Add(Widgets.CopyRow("http://" + ip + ":" + port, 360, true), false);

            if (_localOnly)
            {
                Label note;
                _addrStack.Add(Widgets.Note("监听只绑到了 localhost，上面这些地址别的机器还连不进来。两种解法任选一种，都只需做一次：",
                    Theme.Warn, Theme.WarnSoft, out note), false);
                _addrStack.Add(Widgets.CopyRow("netsh http add urlacl url=http://+:" + port + "/ user=Everyone", 520, true), false);
                _addrStack.Add(Widgets.Hint("上条命令在管理员命令行里执行一次；或者右键本程序→以管理员身份运行一次，效果相同。"), false);
            }
            else
            {
                Label note;
                _addrStack.Add(Widgets.Note("已绑定所有网卡（http://+:" + port + "/），同一局域网内的数据端可以直接连上面的地址。",
                    Theme.Ok, Theme.OkSoft, out note), false);
            }
            _addrStack.Add(Widgets.Hint("公网 / 穿透：由你的 frp、tailscale 或域名自行映射到本机 " + port + "，本程序不代管这部分。"), false);
        }

        void RefreshFiles()
        {
            string filterAgent = "";
            // Index 0 is the "all" entry, which leaves the filter as an empty string.
            if (_cboAgentFilter.SelectedIndex > 0)
                filterAgent = _cboAgentFilter.SelectedItem.ToString().Split(new[] { ' ' })[0];
            List<FileRow> files = _db.ListFiles(filterAgent);

            Dictionary<string, string> names = new Dictionary<string, string>();
            // Maps agent IDs to device names so group nodes can show a readable name; a missing or
            // empty name falls back to the bare ID.
            foreach (AgentRow a in _db.ListAgents()) names[a.AgentId] = a.DeviceName;

            // BeginUpdate holds repainting while the whole tree is cleared and rebuilt, and
            // EndUpdate below repaints once.
            _treeFiles.BeginUpdate();
            _treeFiles.Nodes.Clear();
            Dictionary<string, TreeNode> agentNodes = new Dictionary<string, TreeNode>();
            foreach (FileRow f in files)
            {
                TreeNode aNode;
                // One top-level node per agent, created the first time a file of that agent
                // appears, in the order ListFiles returns them.
                if (!agentNodes.TryGetValue(f.AgentId, out aNode))
                {
                    string txt = f.AgentId;
                    string devName;
                    if (names.TryGetValue(f.AgentId, out devName) && !string.IsNullOrEmpty(devName))
                        txt = devName + " · " + f.AgentId;
                    aNode = new TreeNode(txt);
                    agentNodes[f.AgentId] = aNode;
                    _treeFiles.Nodes.Add(aNode);
                }
                // Find matches on the node's Name, which is set to the alias below, so each alias
                // appears once under its agent.
                TreeNode[] found = aNode.Nodes.Find(f.Alias, false);
                TreeNode aliasNode;
                if (found.Length == 0)
                {
                    aliasNode = new TreeNode(f.Alias) { Name = f.Alias };
                    aNode.Nodes.Add(aliasNode);
                }
                else aliasNode = found[0];
                // Only leaf nodes carry the FileRow in Tag; SelectedFile relies on that to tell
                // backups from group nodes.
                aliasNode.Nodes.Add(new TreeNode(f.ReceivedAt + "  " + f.Filename + "  " + Util.HumanSize(f.Size)) { Tag = f });
            }
            // Expanding every node means each rebuild shows every backup, and collapsed groups do
            // not survive a refresh.
            _treeFiles.ExpandAll();
            _treeFiles.EndUpdate();
        }

        // ===== 小动作 =====

        void AgentAct(Action<string> act)
        {
            // With no current row or a non-string ID cell, nothing happens and no refresh is done.
            if (_gridAgents.CurrentRow == null) return;
            string id = _gridAgents.CurrentRow.Cells[0].Value as string;
            if (id == null) return;
            // The action runs first, then RefreshAll, so the grid shows the new revoked state or
            // token change straight away.
            act(id);
            RefreshAll();
        }

        void ResetToken(string aid)
        {
            string token = _db.ResetToken(aid);
            // The new token is shown only in this dialog, paired with the agent ID needed for
            // manual binding.
            MessageBox.Show("新令牌（到数据端点「手动绑定」填这两个值）:\n" + aid + " / " + token, "BackupBox");
        }

        void AgentKeepDlg()
        {
            if (_gridAgents.CurrentRow == null) return;
            string id = _gridAgents.CurrentRow.Cells[0].Value as string;
            if (id == null) return;
            int cur = _db.GetAgentKeepDays(id);
            using (InputDialog d = new InputDialog("该数据端保留天数（0=用全局）", cur.ToString()))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                int v;
                // A non-numeric entry parses to 0, which per the prompt hands the agent back to
                // the global setting.
                int.TryParse(d.Value, out v);
                // Unlike AgentAct, no refresh follows; the grid has no column for this value.
                _db.SetAgentKeepDays(id, v);
                MessageBox.Show("已设为 " + v);
            }
        }

        // ================= 日志 =================

        void OnLogLine(string line)
        {
            // Lines raised before the log box exists or after it is disposed are dropped.
            if (_txtLog == null || _txtLog.IsDisposed) return;
            lock (_logLock)
            {
                _pendingLog.AppendLine(line);
                // Past the cap the oldest half is cut: at 524,300 characters the first 262,150 go,
                // which may cut a line mid-way.
                if (_pendingLog.Length > PendingMax) _pendingLog.Remove(0, _pendingLog.Length / 2);
            }
            // Lines are only pushed while the log page is visible; otherwise they wait in the
            // buffer until ShowPage("log") drains it.
            if (_pages != null && _pages.Current == "log")
            {
                // BeginInvoke runs the flush on the text box's thread; an exception from a handle
                // being torn down is ignored.
                try { _txtLog.BeginInvoke((Action)FlushPendingLog); } catch { }
            }
        }

        void FlushPendingLog()
        {
            string chunk;
            lock (_logLock)
            {
                if (_pendingLog.Length == 0) return;
                // The buffer is copied and cleared under the lock, and the text box is written
                // outside it, so appenders are not held up by UI work.
                chunk = _pendingLog.ToString();
                _pendingLog.Clear();
            }
            // Splits on '\n' and trims '\r', undoing AppendLine's line endings; empty pieces, such
            // as the one after the final newline, are skipped.
            string[] lines = chunk.Split(new[] { '\n' });
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd('\r');
                if (line.Length > 0) AppendLog(line);
            }
        }

        void AppendLog(string line)
        {
            // The box is wiped outright once it passes the cap, so older lines remain only in the
            // pending buffer's history, not in the box.
            if (_txtLog.TextLength > LogMax) { _txtLog.Clear(); }
            _txtLog.AppendText(line + Environment.NewLine);
        }

        // ================= 生命周期 =================

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the user's own close (the window's close box or Alt+F4) is turned into a hide;
            // shutdown and other reasons fall through and stop the server.
            if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _tray.ShowBalloonTip(1500, "BackupBox", "已缩到托盘继续服务；托盘右键退出。", ToolTipIcon.Info);
                return;
            }
            // The core is stopped before the tray icon is hidden, so the listener is not left
            // running behind a vanished icon.
            _core.Stop();
            _tray.Visible = false;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Timers are stopped first so no tick can refresh or sweep while the core and tray
                // are torn down.
                try { if (_uiTimer != null) _uiTimer.Stop(); if (_sweepTimer != null) _sweepTimer.Stop(); } catch { }
                // Stopping again here covers disposal paths that skipped OnFormClosing; any error
                // is swallowed.
                try { _core.Stop(); } catch { }
                // Hiding the icon before disposing removes it from the notification area at once
                // instead of leaving a stale icon behind.
                if (_tray != null) { try { _tray.Visible = false; } catch { } _tray.Dispose(); _tray = null; }
            }
            base.Dispose(disposing);
        }
    }
}
