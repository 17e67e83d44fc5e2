/*
 * Runs the receiving side of the backup service as an HTTP listener. It registers devices, checks
 * the agent id and token on each later request, and accepts backup files either whole or in
 * numbered chunks; the file also holds a small themed text-prompt dialog. Start binds the listener
 * and starts Loop, which hands every request to its own background thread, where Handle routes by
 * path and method. Uploads are staged as N.part files beside a _total count file, then
 * concatenated, hash-checked, moved into the agent's alias folder and recorded through IndexDb.
 * Sweep removes expired backups and abandoned staging folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BackupBox.Common;
using Newtonsoft.Json;

namespace BackupBox.Server
{
    /// <summary>
    /// Modal prompt with one text box, an OK button and a Cancel button; Enter and Esc map to them
    /// through AcceptButton and CancelButton, so callers check the DialogResult before reading
    /// Value.
    /// </summary>
    public class InputDialog : Form
    {
        private readonly TextBox _txt;
        /// <summary>
        /// Reads the live text box, so it is only meaningful while the form object still exists,
        /// typically right after ShowDialog returns.
        /// </summary>
        public string Value { get { return _txt.Text; } }
        public InputDialog(string prompt, string def)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Text = "BackupBox";
            ClientSize = new System.Drawing.Size(392, 138);
            Widgets.ThemeForm(this);
            var lbl = new Label { Text = prompt, AutoSize = true, Font = Theme.Body(), ForeColor = Theme.Text1, Location = new System.Drawing.Point(20, 18) };
            _txt = new TextBox { Width = 336, Text = def };
            var host = new FieldHost(_txt, 352) { Location = new System.Drawing.Point(20, 46) };
            var ok = new FlatButton(true) { Text = "确定", DialogResult = DialogResult.OK, Size = new System.Drawing.Size(88, 32), Location = new System.Drawing.Point(204, 90) };
            var no = new FlatButton(false) { Text = "取消", DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(88, 32), Location = new System.Drawing.Point(300, 90) };
            Controls.AddRange(new Control[] { lbl, host, ok, no });
            AcceptButton = ok; CancelButton = no;
        }
    }

    /// <summary>HTTP 服务：监听线程池 + 上传 + 断点续传 + 保留清扫。</summary>
    public class ServerCore
    {
        /// <summary>
        /// Shared by all request threads; settings such as root_dir, register_open and the keep-day
        /// limits are re-read from it on each use rather than cached.
        /// </summary>
        private readonly IndexDb _db;
        private HttpListener _listener;
        private Thread _loop;
        private volatile bool _running;
        /// <summary>
        /// Changed only through Interlocked around HandleUpload, so it counts requests currently
        /// inside the upload handler, including chunked ones still writing.
        /// </summary>
        private int _activeUploads;
        /// <summary>Lets one request at a time find an upload complete and merge it.</summary>
        private readonly object _mergeLock = new object();

        public ServerCore(IndexDb db) { _db = db; }

        public bool IsRunning { get { return _running; } }
        public int ActiveUploads { get { return _activeUploads; } }
        /// <summary>
        /// Evaluated on each access, so a changed root_dir setting affects the next upload, status
        /// check or sweep without a restart.
        /// </summary>
        public string RootDir { get { return _db.GetSetting("root_dir", Path.Combine(Program.DataDir, "backups")); } }

        /// <summary>返回 "lan"/"local" 表示实际绑定，全部失败返回 null。</summary>
        public string Start(int port)
        {
            // Releases any previous listener first, so calling Start again on a new port does not
            // leave the old one bound.
            Stop();
            // 先试 + ，失败退回 localhost
            var prefixes = new[] { "http://+:" + port + "/", "http://localhost:" + port + "/" };
            // The wildcard prefix usually needs elevated rights or a URL reservation on Windows;
            // when binding it throws, the loop moves on to the localhost-only prefix.
            foreach (var pre in prefixes)
            {
                try
                {
                    var l = new HttpListener();
                    l.Prefixes.Add(pre);
                    l.Start();
                    _listener = l;
                    _running = true;
                    _loop = new Thread(Loop) { IsBackground = true };
                    _loop.Start();
                    BxLog.Info("监听已启动: " + pre);
                    // The answer is derived from which prefix succeeded: "+:" means all interfaces
                    // ("lan"), otherwise loopback only ("local").
                    return pre.IndexOf("+:", StringComparison.Ordinal) >= 0 ? "lan" : "local";
                }
                catch (System.ComponentModel.Win32Exception ex) // HttpListenerException; SocketException under Mono
                {
                    BxLog.Warn("绑 " + pre + " 失败: " + ex.Message);
                }
            }
            return null;
        }

        public void Stop()
        {
            // Cleared before the listener is stopped so that Loop, whose blocked GetContext throws
            // when the listener closes, leaves its while loop instead of retrying.
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
            try { if (_listener != null) _listener.Close(); } catch { }
            _listener = null;
        }

        private void Loop()
        {
            while (_running)
            {
                HttpListenerContext ctx;
                // Any failure here, including the one caused by Stop, ends the accept loop; a
                // later Start creates a fresh thread.
                try { ctx = _listener.GetContext(); }
                catch { break; }
                // One unpooled background thread per request, so a slow upload never blocks other
                // clients; background threads also do not keep the process alive on exit.
                var t = new Thread(() => HandleSafe(ctx));
                t.IsBackground = true;
                t.Start();
            }
        }

        private void HandleSafe(HttpListenerContext ctx)
        {
            try { Handle(ctx); }
            catch (Exception ex)
            {
                BxLog.Error("请求异常: " + ex.Message);
                // Wrapped in its own try because the handler may already have closed the response
                // stream through Reply, in which case a second reply cannot be sent.
                try { Reply(ctx, 400, new SimpleResponse { ok = false, error = "server_error" }); } catch { }
            }
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the remote endpoint is unavailable, so
        /// logging and registration never fail on it.
        /// </summary>
        private static string PeerIp(HttpListenerContext ctx)
        {
            try
            {
                var ep = ctx.Request.RemoteEndPoint;
                if (ep == null) return "";
                return ep.Address.ToString();
            }
            catch { return ""; }
        }

        private void Handle(HttpListenerContext ctx)
        {
            // Trailing slashes are removed, so "/api/hello/" and "/api/hello" reach the same
            // branch.
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string method = ctx.Request.HttpMethod.ToUpperInvariant();

            if (path == "/api/hello" && method == "GET")
            {
                Reply(ctx, 200, new HelloResponse
                {
                    ok = true, server_version = Program.AppVersion,
                    server_name = _db.GetSetting("server_name", "BackupBox"),
                    unix_time = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds
                });
                return;
            }
            if (path == "/api/register" && method == "POST")
            {
                // Anything other than the exact value "1" closes registration; the setting
                // defaults to open when absent.
                if (_db.GetSetting("register_open", "1") != "1")
                { Reply(ctx, 403, new RegisterResponse { ok = false, register_closed = true, error = "register_closed" }); return; }
                var req = ReadJson<RegisterRequest>(ctx);
                if (req == null) { Reply(ctx, 400, new RegisterResponse { ok = false, error = "bad_json" }); return; }
                // The tuple's Item1 is returned as agent_id and Item2 as token; the client must
                // send both back in the X-Agent-Id and X-Agent-Token headers.
                var cred = _db.Register(req.device_name, req.hostname, PeerIp(ctx));
                BxLog.Info("新数据端注册: " + req.device_name + " (" + cred.Item1 + ") from " + PeerIp(ctx));
                Reply(ctx, 200, new RegisterResponse { ok = true, agent_id = cred.Item1, token = cred.Item2 });
                return;
            }

            // 以下需鉴权
            string agentId = ctx.Request.Headers["X-Agent-Id"];
            string token = ctx.Request.Headers["X-Agent-Token"];
            // Every route below this point requires a valid id and token pair; the same call also
            // records the caller's IP with the agent.
            if (!_db.AuthAndUpdate(agentId, token, PeerIp(ctx)))
            { Reply(ctx, 401, new SimpleResponse { ok = false, error = "auth" }); return; }

            if (path == "/api/ping" && (method == "POST" || method == "XPOST"))
            {
                // The body is read and then ignored; the reply only confirms that authentication
                // passed.
                ReadJson<PingRequest>(ctx);
                Reply(ctx, 200, new SimpleResponse { ok = true });
                return;
            }
            if (path == "/api/upload-status" && method == "GET")
            {
                string uid = ctx.Request.QueryString["upload_id"] ?? "";
                // The alias header is passed along so a finished upload can be matched against
                // content already stored under that alias.
                HandleStatus(ctx, agentId, uid, Clean(ctx.Request.Headers["X-Alias"]));
                return;
            }
            if (path == "/api/upload" && method == "XPOST")
            {
                Interlocked.Increment(ref _activeUploads);
                try { HandleUpload(ctx, agentId, token); }
                finally { Interlocked.Decrement(ref _activeUploads); }
                return;
            }
            Reply(ctx, 404, new SimpleResponse { ok = false, error = "not_found" });
        }

        private void HandleStatus(HttpListenerContext ctx, string agentId, string uploadId, string alias)
        {
            var resp = new UploadStatusResponse { ok = true, have = new List<int>() };
            // 这次上传整个已经到位？upload_id = sha-size（"-"最后出现，sha 无 "-"）
            int dash = uploadId.LastIndexOf('-');
            // The upload id is "sha-size": split at the last dash because a hex hash has none, and
            // dash > 0 guarantees a non-empty hash part. For "abc…f-1048576" the hash is "abc…f"
            // and the size is 1048576; an unparsable size leaves size at 0.
            if (dash > 0)
            {
                // Substring(0, dash) is the hash part, and the size defaults to 0 when unparsable.
                long size; long.TryParse(uploadId.Substring(dash + 1), out size);
                if (_db.HasContent(agentId, alias, uploadId.Substring(0, dash), size))
                { resp.done = 1; Reply(ctx, 200, resp); return; }
            }
            // When no staging folder exists the reply has ok set and an empty have list, meaning
            // the client must send every chunk.
            string dir = UploadDir(agentId, uploadId);
            if (!Directory.Exists(dir)) { Reply(ctx, 200, resp); return; }
            string metaFile = MetaPath(dir);
            // _total holds the chunk count; if it is missing (a direct upload still writing its
            // part) or unparsable, total stays 0 and no chunk index is reported.
            int total; int.TryParse(File.Exists(metaFile) ? File.ReadAllText(metaFile) : "", out total);
            foreach (string f in Directory.GetFiles(dir, "*.part"))
            {
                int i;
                // Only file names that parse to an index within 0..total-1 count; stray or
                // out-of-range parts are not reported as received.
                if (int.TryParse(Path.GetFileNameWithoutExtension(f), out i) && i >= 0 && i < total) resp.have.Add(i);
            }
            // Sorted because GetFiles returns names in no guaranteed order, and string order would
            // put "10" before "2" anyway.
            resp.have.Sort();
            Reply(ctx, 200, resp);
        }

        private void HandleUpload(HttpListenerContext ctx, string agentId, string token)
        {
            // Header values are trimmed and missing ones become empty strings; unparsable numeric
            // headers leave 0, and a missing chunk total becomes 1 and selects the direct path
            // below.
            string alias = Clean(ctx.Request.Headers["X-Alias"]);
            string filename = Clean(ctx.Request.Headers["X-Filename"]);
            string sha = (ctx.Request.Headers["X-Sha256"] ?? "").ToLowerInvariant();
            long size; long.TryParse(ctx.Request.Headers["X-Size"], out size);
            int idx; int.TryParse(ctx.Request.Headers["X-Chunk-Idx"], out idx);
            int total; int.TryParse(ctx.Request.Headers["X-Chunk-Total"], out total);
            string uid = Clean(ctx.Request.Headers["X-Upload-Id"]);
            if (total <= 0) total = 1;

            // Requires a 64-character SHA-256 hex string and a size between 1 byte and 20 GiB
            // (21,474,836,480 bytes).
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(sha) || sha.Length != 64 || size <= 0 || size > 20L * 1024 * 1024 * 1024)
            { Reply(ctx, 400, new SimpleResponse { ok = false, error = "bad_headers" }); return; }

            // 直传路径：整文件一块
            if (total == 1)
            {
                string dir = UploadDir(agentId, uid);
                Directory.CreateDirectory(dir);
                string partPath = Path.Combine(dir, "0.part");
                // The declared size is passed here, so a body whose length differs makes WriteAll
                // throw and the request ends with the server_error reply from HandleSafe.
                WriteAll(partPath, ctx.Request.InputStream, size);
                // Written after the part so a status query during the write sees total 0 and
                // reports no chunks.
                File.WriteAllText(MetaPath(dir), "1");
                if (!MergeAndStore(dir, 1, agentId, alias, filename, sha, size))
                { try { Directory.Delete(dir, true); } catch { } Reply(ctx, 400, new SimpleResponse { ok = false, error = "sha_mismatch" }); return; }
                Reply(ctx, 200, new SimpleResponse { ok = true });
                return;
            }

            // 分块路径：写第 idx 块
            if (idx < 0 || idx >= total || total > size)
            { Reply(ctx, 400, new SimpleResponse { ok = false, error = "bad_chunk" }); return; }
            string d = UploadDir(agentId, uid);
            Directory.CreateDirectory(d);
            File.WriteAllText(MetaPath(d), total.ToString()); // 每次刷新 mtime 防过期
            string chunkPath = Path.Combine(d, idx + ".part");
            // Chunks have no fixed size, so -1 turns off WriteAll's length check; the running
            // total across all parts is checked next instead.
            WriteAll(chunkPath, ctx.Request.InputStream, -1);
            // If all parts on disk now add up to more than the declared size, only the chunk just
            // written is removed, and parts from earlier requests stay in place.
            if (PartBytes(d) > size)
            { try { File.Delete(chunkPath); } catch { } Reply(ctx, 400, new SimpleResponse { ok = false, error = "bad_chunk" }); return; }
            lock (_mergeLock)
            {
                bool complete = true;
                // The merge runs on whichever request supplies the last missing index, whatever
                // order chunks arrive in; a request that comes after the merge finds the parts gone.
                for (int i = 0; i < total; i++) if (!File.Exists(Path.Combine(d, i + ".part"))) { complete = false; break; }
                // A failed hash or size check discards the whole staging folder, so the client
                // must restart from chunk 0.
                if (complete && !MergeAndStore(d, total, agentId, alias, filename, sha, size))
                { try { Directory.Delete(d, true); } catch { } Reply(ctx, 400, new SimpleResponse { ok = false, error = "sha_mismatch" }); return; }
            }
            Reply(ctx, 200, new SimpleResponse { ok = true });
        }

        private bool MergeAndStore(string dir, int total, string agentId, string alias, string filename, string sha, long expectSize)
        {
            // Final layout is RootDir/<agent>/<alias>, with both names passed through
            // Util.SafeName like the staging path.
            string aliasDir = Path.Combine(RootDir, Util.SafeName(agentId), Util.SafeName(alias));
            Directory.CreateDirectory(aliasDir);
            DateTime now = DateTime.Now;
            string stamp = now.ToString("yyyyMMdd-HHmmss");
            // The name is the local time as yyyyMMdd-HHmmss, an underscore, and the first 8 hex
            // characters of the hash, with a .db extension.
            string outPath = Path.Combine(aliasDir, stamp + "_" + sha.Substring(0, 8) + ".db");
            // Parts are joined into this side file first, so a half-written merge never appears
            // under the final name.
            string tmp = outPath + ".merging";
            try
            {
                using (var outFs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[256 * 1024];
                    for (int i = 0; i < total; i++)
                    {
                        string part = Path.Combine(dir, i + ".part");
                        // Returns false when an index has gone missing since the completeness
                        // check; the caller treats this like a hash mismatch.
                        if (!File.Exists(part)) return false;
                        using (FileStream inFs = new FileStream(part, FileMode.Open, FileAccess.Read))
                        { int n; while ((n = inFs.Read(buf, 0, buf.Length)) > 0) outFs.Write(buf, 0, n); }
                    }
                }
                string got = Util.Sha256File(tmp);
                long tmpSize = new FileInfo(tmp).Length;
                // A non-positive expected size skips only the length comparison; the hash must
                // match in every case.
                if (got != sha || (expectSize > 0 && tmpSize != expectSize))
                { BxLog.Warn("SHA/大小校验失败: " + filename + " got=" + got.Substring(0,12) + " want=" + sha.Substring(0,12)); return false; }
                // Two identical files stored in the same second would share a name, so the second
                // gets the current millisecond appended.
                if (File.Exists(outPath)) outPath = Path.Combine(aliasDir, stamp + "_" + sha.Substring(0, 8) + "_" + DateTime.Now.Millisecond + ".db");
                File.Move(tmp, outPath);
                var fr = new FileRow
                {
                    AgentId = agentId, Alias = alias, Filename = Path.GetFileName(outPath),
                    Size = tmpSize, Sha256 = sha, StoredPath = outPath,
                    ReceivedAt = Util.Now(), KeepDays = 0
                };
                _db.AddFile(fr);
                // The staging folder is removed only after the database row exists; a failed
                // delete is left for SweepStaleUploads.
                try { Directory.Delete(dir, true); } catch { }
                BxLog.Info("收到备份: " + agentId + "/" + alias + "/" + Path.GetFileName(outPath) + " " + Util.HumanSize(tmpSize));
                return true;
            }
            finally
            {
                // A refused or failed merge leaves no ".merging" file behind; an exception still
                // reaches HandleSafe for the server_error reply.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        // ===== 暂存目录/保留 =====
        private string UploadDir(string agentId, string uid)
        {
            // Without an upload id the folder name is built from the agent's hash code and the
            // current ticks, so it is new on each request and cannot be resumed or found by
            // upload-status.
            if (string.IsNullOrEmpty(uid)) uid = "d" + Math.Abs(agentId.GetHashCode()) + DateTime.Now.Ticks;
            return Path.Combine(RootDir, "_uploads", Util.SafeName(agentId), Util.SafeName(uid));
        }
        /// <summary>
        /// Holds the expected chunk count as plain text; HandleStatus reads it to limit which
        /// indexes it reports.
        /// </summary>
        private static string MetaPath(string dir) { return Path.Combine(dir, "_total"); }
        private static long PartBytes(string dir)
        {
            long sum = 0;
            foreach (string f in Directory.GetFiles(dir, "*.part")) sum += new FileInfo(f).Length;
            return sum;
        }
        private static string Clean(string s) { return s == null ? "" : s.Trim(); }

        /// <summary>
        /// Caps each part at 25 MiB (26,214,400 bytes) and throws as soon as the running count
        /// passes that, before writing the extra buffer.
        /// </summary>
        private static void WriteAll(string path, Stream input, long expectSize)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[128 * 1024];
                long total = 0;
                int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    if (total > 25L * 1024 * 1024) throw new IOException("chunk too large");
                    fs.Write(buf, 0, n);
                }
            }
            // The exact-length check applies only when a size is given and the file is named
            // 0.part, which is the direct-upload case.
            if (expectSize > 0 && new FileInfo(path).Length != expectSize && Path.GetFileName(path) == "0.part")
                throw new IOException("size mismatch");
        }

        /// <summary>扫过期备份。返回清理数量。</summary>
        public int Sweep()
        {
            // An unparsable setting leaves keep at 0, and that value is still passed to
            // SelectExpired.
            int keep; int.TryParse(_db.GetSetting("global_keep_days", "7"), out keep);
            var expired = _db.SelectExpired(keep, DateTime.Now);
            int removed = 0;
            if (expired.Count > 0)
            {
                var ids = new List<long>();
                foreach (var fr in expired) ids.Add(fr.Id);
                // Uses the count IndexDb reports as deleted, which can be lower than the number
                // selected.
                removed = _db.DeleteFiles(ids);
                if (removed > 0) BxLog.Info("保留清扫: 删除 " + removed + " 份过期备份");
            }
            SweepStaleUploads(); // 断线没续完的残留暂存
            return removed;
        }

        private void SweepStaleUploads()
        {
            int ttl; int.TryParse(_db.GetSetting("upload_ttl_days", "2"), out ttl);
            // Zero, negative or unparsable TTL values fall back to 2 days.
            if (ttl <= 0) ttl = 2;
            string uploads = Path.Combine(RootDir, "_uploads");
            if (!Directory.Exists(uploads)) return;
            // With the default, a staging folder whose newest write is more than 48 hours old is
            // deleted.
            DateTime cutoff = DateTime.Now.AddDays(-ttl);
            int cleaned = 0;
            try
            {
                // Walks two levels, agent folder then upload folder, matching the layout built by
                // UploadDir.
                foreach (string devDir in Directory.GetDirectories(uploads))
                    foreach (string upDir in Directory.GetDirectories(devDir))
                        if (LastActivity(upDir) < cutoff)
                        {
                            // One folder that fails to delete is logged and skipped, so the rest
                            // of the scan continues.
                            try { Directory.Delete(upDir, true); cleaned++; } catch (Exception ex) { BxLog.Warn("回收暂存失败 " + upDir + ": " + ex.Message); }
                        }
                // 设端目录空了就收掉
                foreach (string devDir in Directory.GetDirectories(uploads))
                    if (Directory.GetDirectories(devDir).Length == 0) { try { Directory.Delete(devDir, true); } catch { } }
            }
            catch (Exception ex) { BxLog.Warn("扫描暂存目录失败: " + ex.Message); }
            if (cleaned > 0) BxLog.Info("暂存回收: 清掉 " + cleaned + " 个断线残留上传");
        }

        /// <summary>
        /// Takes the newest of the folder's own write time and its files' write times, so a chunk
        /// or _total rewrite keeps an in-progress upload alive.
        /// </summary>
        private static DateTime LastActivity(string dir)
        {
            DateTime t = Directory.GetLastWriteTime(dir);
            try
            {
                foreach (string f in Directory.GetFiles(dir))
                {
                    DateTime ft = File.GetLastWriteTime(f);
                    if (ft > t) t = ft;
                }
            }
            catch { }
            return t;
        }

        // ===== JSON helpers =====
        private static T ReadJson<T>(HttpListenerContext ctx) where T : class
        {
            try
            {
                using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    return JsonConvert.DeserializeObject<T>(sr.ReadToEnd());
            }
            catch { return null; }
        }
        private static void Reply(HttpListenerContext ctx, int code, object obj)
        {
            string json = JsonConvert.SerializeObject(obj);
            byte[] b = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            // Closing the output stream ends the response, so each request gets exactly one
            // successful Reply; a later call fails and is caught by the caller.
            ctx.Response.OutputStream.Close();
        }
    }
}
