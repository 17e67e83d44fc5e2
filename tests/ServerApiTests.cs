/*
 * Exercises the agent HTTP API end to end: each test gets its own temp data directory, a fresh
 * IndexDb in it and a ServerCore listening on a free localhost port, and drives it with real HTTP
 * requests through TestSupport.Call. Tests then check both the JSON reply and the status code, and
 * what the server left behind in the database and on disk. Register supplies the agent id and
 * token headers that every authenticated call reuses. Upload layers the alias, filename, hash and
 * size headers on top, with optional chunk headers appended.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BackupBox.Common;
using Newtonsoft.Json.Linq;
using Xunit;
using static BackupBox.Server.Tests.TestSupport;

namespace BackupBox.Server.Tests
{
    /// <summary>The agent HTTP API: ServerCore on a free localhost port over a fresh IndexDb.</summary>
    public class ServerApiTests : IDisposable
    {
        /// <summary>
        /// Fresh per test, because xUnit builds a new instance for every test method; holds
        /// server.db and the server's stored files.
        /// </summary>
        private readonly string _dir = TempDir();
        private readonly IndexDb _db;
        private readonly ServerCore _core;
        private readonly string _url;

        public ServerApiTests()
        {
            // Set before the IndexDb and ServerCore are built so the server works under this
            // test's directory; this static is one reason the suite turns off parallel runs.
            Program.DataDir = _dir;
            _db = new IndexDb(Path.Combine(_dir, "server.db"));
            _core = new ServerCore(_db);
            int port = FreePort();
            // Start returns null when it cannot listen (see Start_PortTaken_ReturnsNull), so a
            // failed start stops the test here rather than at the first request.
            Assert.NotNull(_core.Start(port));
            _url = "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Stop releases the port; the temp directory itself is left in place.
        /// </summary>
        public void Dispose() { _core.Stop(); }

        private JObject Send(string method, string path, byte[] body, out int status, params string[] headers)
        {
            return Call(method, _url + path, body, out status, headers);
        }

        /// <summary>
        /// Returns the credentials as flat header name/value pairs: [0]/[1] are the agent id header
        /// and value, [2]/[3] the token header and value. Tests read auth[1] as the agent id and
        /// auth[3] as the token.
        /// </summary>
        private string[] Register()
        {
            int st;
            JObject r = Send("POST", "/api/register", Utf8("{\"device_name\":\"pc1\",\"hostname\":\"h1\"}"), out st);
            Assert.Equal(200, st);
            return new[] { "X-Agent-Id", (string)r["agent_id"], "X-Agent-Token", (string)r["token"] };
        }

        /// <summary>
        /// Lower-case hex SHA-256, 64 characters, the form the server compares X-Sha256 against.
        /// </summary>
        private static string Sha(byte[] b)
        {
            using (var s = SHA256.Create()) return string.Concat(s.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        private JObject Upload(string[] auth, byte[] body, string sha, long size, out int status, params string[] extra)
        {
            // Extra headers go last, so chunk headers like X-Upload-Id ride along with the same
            // alias "main" and filename "f.db".
            var h = auth.Concat(new[] { "X-Alias", "main", "X-Filename", "f.db", "X-Sha256", sha, "X-Size", size.ToString() }).Concat(extra);
            return Send("XPOST", "/api/upload", body, out status, h.ToArray());
        }

        [Fact]
        public void Hello_ReportsVersionNameAndTime()
        {
            _db.SetSetting("server_name", "机房一");
            int st;
            JObject r = Send("GET", "/api/hello", null, out st);
            Assert.Equal(200, st);
            Assert.Equal(Program.AppVersion, (string)r["server_version"]);
            Assert.Equal("机房一", (string)r["server_name"]);
            // Allows ±60 seconds around the test's own clock, enough for request latency without
            // pinning an exact second.
            Assert.InRange((long)r["unix_time"], DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
        }

        [Fact]
        public void Start_PortTaken_ReturnsNull()
        {
            // Binding IPAddress.Any on port 0 holds an OS-chosen port, so a second ServerCore
            // asked for that port cannot listen.
            var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
            taken.Start();
            try { Assert.Null(new ServerCore(_db).Start(((System.Net.IPEndPoint)taken.LocalEndpoint).Port)); }
            finally { taken.Stop(); }
        }

        [Fact]
        public void Register_GivesCredentials_RefusesBadJsonAndClosedRegistration()
        {
            string[] auth = Register();
            // The agent id is 8 characters long.
            Assert.Equal(8, auth[1].Length);
            Assert.Single(_db.ListAgents(), a => a.AgentId == auth[1] && a.Token == auth[3] && a.DeviceName == "pc1");

            int st;
            Assert.Equal("bad_json", (string)Send("POST", "/api/register", Utf8("{not json"), out st)["error"]);
            Assert.Equal(400, st);

            // With registration closed, the server answers 403 with register_closed set, and the
            // agent count stays at one.
            _db.SetSetting("register_open", "0");
            JObject r = Send("POST", "/api/register", Utf8("{\"device_name\":\"pc2\"}"), out st);
            Assert.Equal(403, st);
            Assert.True((bool)r["register_closed"]);
            Assert.Single(_db.ListAgents());
        }

        [Fact]
        public void Ping_RecordsHeartbeat_RefusesWrongTokenRevokedAgentAndOldToken()
        {
            string[] auth = Register();
            int st;
            Send("POST", "/api/ping", Utf8("{}"), out st, auth);
            Assert.Equal(200, st);
            // The heartbeat records the caller's address; every request here comes from loopback.
            Assert.Equal("127.0.0.1", _db.ListAgents()[0].IpHint);

            Assert.Equal("auth", (string)Send("POST", "/api/ping", Utf8("{}"), out st, auth[0], auth[1], auth[2], "wrong")["error"]);
            Assert.Equal(401, st);

            // Revoking makes a token that was correct fail with 401; un-revoking restores access
            // with the same token.
            _db.Revoke(auth[1], true);
            Send("POST", "/api/ping", Utf8("{}"), out st, auth);
            Assert.Equal(401, st);
            _db.Revoke(auth[1], false);
            Send("POST", "/api/ping", Utf8("{}"), out st, auth);
            Assert.Equal(200, st);

            // ResetToken issues a new token and invalidates the one from Register, so only the
            // fresh value passes.
            string fresh = _db.ResetToken(auth[1]);
            Send("POST", "/api/ping", Utf8("{}"), out st, auth);
            Assert.Equal(401, st);
            Send("POST", "/api/ping", Utf8("{}"), out st, auth[0], auth[1], auth[2], fresh);
            Assert.Equal(200, st);
        }

        [Fact]
        public void Upload_WholeFile_StoredAndIndexed_RefusesWrongHashAndMissingHeaders()
        {
            string[] auth = Register();
            // 70000 seeded random bytes give the same content on every run, and the upload goes as
            // one body with no chunk headers.
            byte[] data = new byte[70000];
            new Random(1).NextBytes(data);
            string sha = Sha(data);
            int st;
            Upload(auth, data, sha, data.Length, out st);
            Assert.Equal(200, st);
            FileRow f = Assert.Single(_db.ListFiles(auth[1]));
            // The stored copy lives under RootDir/<agent id>/<alias>.
            Assert.Equal(Path.Combine(_core.RootDir, auth[1], "main"), Path.GetDirectoryName(f.StoredPath));
            // The stored name is a date-time stamp, an underscore, the first 8 hex chars of the
            // hash, and the .db extension taken from X-Filename.
            Assert.Matches("^\\d{8}-\\d{6}_" + sha.Substring(0, 8) + "\\.db$", f.Filename);
            Assert.Equal(data, File.ReadAllBytes(f.StoredPath));

            Assert.Equal("sha_mismatch", (string)Upload(auth, data, new string('0', 64), data.Length, out st)["error"]);
            Assert.Equal(400, st);
            Assert.Single(_db.ListFiles(auth[1]));
            // A rejected upload leaves no stray file beside the stored one.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(f.StoredPath)));

            // "abc" is not a 64-char hex hash, so the headers are refused before any hash is
            // compared.
            Assert.Equal("bad_headers", (string)Upload(auth, data, "abc", data.Length, out st)["error"]);
            Assert.Equal(400, st);
        }

        [Fact]
        public void Upload_Chunked_ResumesInAnyOrder_StatusListsChunksThenDone()
        {
            string[] auth = Register();
            byte[] data = new byte[30000];
            new Random(2).NextBytes(data);
            string sha = Sha(data);
            // Upload id is the first 24 hex chars of the hash, a dash, then the total size; for
            // 30000 bytes it ends in "-30000".
            string uid = sha.Substring(0, 24) + "-" + data.Length;
            // Chunk i is bytes [i*10000, i*10000+10000); with 30000 bytes that gives exactly 3
            // chunks, indexes 0..2.
            Func<int, byte[]> chunk = i => data.Skip(i * 10000).Take(10000).ToArray();
            int st;
            // Chunks are sent out of order (2 then 0) to show that the server assembles them by
            // X-Chunk-Idx rather than by arrival order.
            foreach (int i in new[] { 2, 0 })
            {
                Upload(auth, chunk(i), sha, data.Length, out st, "X-Upload-Id", uid, "X-Chunk-Idx", i.ToString(), "X-Chunk-Total", "3");
                Assert.Equal(200, st);
            }
            // Status is looked up per alias, so the same upload id can be queried under "main" and
            // under "other".
            Func<string, JObject> status = alias => Send("GET", "/api/upload-status?upload_id=" + uid, null, out st, auth.Concat(new[] { "X-Alias", alias }).ToArray());
            JObject s = status("main");
            // "have" lists received chunk indexes in ascending order, [0, 2], even though chunk 2
            // arrived first.
            Assert.Equal(new[] { 0, 2 }, s["have"].Select(x => (int)x));
            Assert.Equal(0, (int)s["done"]);
            Assert.Empty(_db.ListFiles(auth[1]));

            // The last missing chunk completes the set, and the file is merged and indexed within
            // this request.
            Upload(auth, chunk(1), sha, data.Length, out st, "X-Upload-Id", uid, "X-Chunk-Idx", "1", "X-Chunk-Total", "3");
            Assert.Equal(200, st);
            Assert.Equal(data, File.ReadAllBytes(Assert.Single(_db.ListFiles(auth[1])).StoredPath));
            Assert.Equal(1, (int)status("main")["done"]);
            // Dedup needs the same alias as well as the same hash prefix and size.
            Assert.Equal(0, (int)status("other")["done"]);
        }

        [Fact]
        public void Sweep_DeletesExpiredBackupsAndStaleUploads()
        {
            // Agent a has no keep days of its own and falls back to the server-wide value; b keeps
            // files for 30 days.
            string a = Register()[1], b = Register()[1];
            _db.SetAgentKeepDays(b, 30);
            FileRow expired = AddFile(_db, a, _dir, 10), kept = AddFile(_db, b, _dir, 10);
            string stale = Path.Combine(_core.RootDir, "_uploads", a, "old"), fresh = Path.Combine(_core.RootDir, "_uploads", a, "new");
            foreach (string d in new[] { stale, fresh }) { Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, "_total"), "3"); }
            // Both the _total file and its folder are backdated 3 days, so the stale upload looks
            // idle by either timestamp.
            File.SetLastWriteTime(Path.Combine(stale, "_total"), DateTime.Now.AddDays(-3));
            Directory.SetLastWriteTime(stale, DateTime.Now.AddDays(-3));

            // Sweep returns 1, the one expired backup: a's 10-day-old file. b's file of the same
            // age survives under its 30-day rule.
            Assert.Equal(1, _core.Sweep());
            Assert.False(File.Exists(expired.StoredPath));
            Assert.True(File.Exists(kept.StoredPath));
            // The empty agent id lists files for all agents, showing that the index row was
            // removed along with the file.
            Assert.Equal(new[] { kept.StoredPath }, _db.ListFiles("").Select(f => f.StoredPath));
            Assert.False(Directory.Exists(stale));
            Assert.True(Directory.Exists(fresh));
        }

        [Fact]
        public void KeepDays_FileOverAgentOverGlobal_ZeroKeepsForever()
        {
            string a = Register()[1], b = Register()[1];
            _db.SetAgentKeepDays(b, 30);
            // A per-file keep of 3 days outranks b's 30, so this 5-day-old file is expired.
            FileRow fileKeep = AddFile(_db, b, _dir, 5, fileKeep: 3);
            AddFile(_db, b, _dir, 10);                        // agent's 30 days
            FileRow global = AddFile(_db, a, _dir, 10);       // global 7 days
            AddFile(_db, a, _dir, 1);
            AddFile(_db, a, _dir, 999, receivedAt: "garbage"); // unreadable time never expires

            // With a global keep of 7, expired are the file-kept one (5 > 3) and a's 10-day file;
            // a's 1-day file and b's 10-day file under 30 days stay.
            Assert.Equal(new[] { fileKeep.StoredPath, global.StoredPath }.OrderBy(x => x),
                _db.SelectExpired(7, DateTime.Now).Select(f => f.StoredPath).OrderBy(x => x));
            // A global keep of 0 keeps a's files forever, but the per-file 3-day rule still
            // expires fileKeep.
            Assert.Equal(new[] { fileKeep.StoredPath }, _db.SelectExpired(0, DateTime.Now).Select(f => f.StoredPath));
        }
    }
}
