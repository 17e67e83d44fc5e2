/*
 * Keeps a SQLite index of registered agents, received backup files and key/value settings. Every
 * public method takes _lock, opens its own connection, runs its statements and disposes
 * everything, so calls through one instance run one at a time. The constructor runs Init before
 * anything else, so the tables exist before the first query. Agents are created by Register and
 * checked by AuthAndUpdate. File rows are added by AddFile and read back for listing,
 * deduplication, retention and deletion.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using BackupBox.Common;

namespace BackupBox.Server
{
    /// <summary>
    /// Agent summary built by ListAgents; TotalBytes and FileCount are aggregated from the files
    /// table, not stored on the agent row.
    /// </summary>
    public class AgentRow
    {
        public string AgentId; public string Token; public string DeviceName; public string Hostname;
        public string FirstSeen; public string LastSeen; public string IpHint; public bool Revoked;
        public long TotalBytes; public int FileCount;
    }

    /// <summary>
    /// One row of the files table; ListFiles, GetFile and SelectExpired all read columns in this
    /// field order.
    /// </summary>
    public class FileRow
    {
        public long Id; public string AgentId; public string Alias; public string Filename;
        public long Size; public string Sha256; public string StoredPath; public string ReceivedAt;
        public int KeepDays; // 0=沿用
    }

    public class IndexDb
    {
        private readonly string _connStr;
        /// <summary>
        /// Shared by all methods so that at most one connection from this instance is in use at a
        /// time.
        /// </summary>
        private readonly object _lock = new object();

        public IndexDb(string dbPath)
        {
            // dbPath is appended to the connection string unchanged.
            _connStr = "Data Source=" + dbPath + ";Version=3;Pooling=True;";
            Init();
        }

        private SQLiteConnection Open()
        {
            var c = new SQLiteConnection(_connStr);
            c.Open();
            return c;
        }

        private void Init()
        {
            // Every statement uses IF NOT EXISTS, so running this against an existing database
            // leaves its tables and data as they are. keep_days defaults to 0 in both agents and
            // files, the value SelectExpired treats as "fall back".
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
@"CREATE TABLE IF NOT EXISTS agents(
  agent_id TEXT PRIMARY KEY, token TEXT NOT NULL, device_name TEXT, hostname TEXT,
  first_seen TEXT, last_seen TEXT, ip_hint TEXT, revoked INTEGER NOT NULL DEFAULT 0, keep_days INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS files(
  id INTEGER PRIMARY KEY AUTOINCREMENT, agent_id TEXT NOT NULL, alias TEXT NOT NULL, filename TEXT NOT NULL,
  size INTEGER NOT NULL, sha256 TEXT NOT NULL, stored_path TEXT NOT NULL, received_at TEXT NOT NULL,
  keep_days INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS ix_files_agent ON files(agent_id, alias, received_at);
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);";
                // The command text holds several statements, executed together in this one call.
                cmd.ExecuteNonQuery();
            }
        }

        // ---------- 设置 ----------
        public string GetSetting(string key, string def)
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM settings WHERE key=@k";
                cmd.Parameters.AddWithValue("@k", key);
                object o = cmd.ExecuteScalar();
                // A missing key and a NULL value both yield def; any other value is converted to a
                // string.
                return o == null || o == DBNull.Value ? def : Convert.ToString(o);
            }
        }

        public void SetSetting(string key, string value)
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "INSERT OR REPLACE INTO settings(key,value) VALUES(@k,@v)";
                cmd.Parameters.AddWithValue("@k", key);
                // A null value is stored as "", so a later GetSetting returns "" rather than its
                // default.
                cmd.Parameters.AddWithValue("@v", value ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        // ---------- agents ----------
        public Tuple<string, string> Register(string deviceName, string hostname, string ip)
        {
            // The id is the first 8 hex characters of a new GUID; an id already in the table makes
            // the INSERT fail on the primary key and throw.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string token = Util.Token(16);
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO agents(agent_id,token,device_name,hostname,first_seen,last_seen,ip_hint) VALUES(@id,@tk,@dn,@hn,@t,@t,@ip)";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@tk", token);
                cmd.Parameters.AddWithValue("@dn", deviceName ?? "");
                cmd.Parameters.AddWithValue("@hn", hostname ?? "");
                // The same @t value fills both first_seen and last_seen.
                cmd.Parameters.AddWithValue("@t", Util.Now());
                cmd.Parameters.AddWithValue("@ip", ip ?? "");
                cmd.ExecuteNonQuery();
            }
            // Caller gets (agentId, token), the pair AuthAndUpdate later checks.
            return Tuple.Create(id, token);
        }

        public bool AuthAndUpdate(string agentId, string token, string ip)
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // Authentication and the last_seen/ip_hint update happen in one statement: the row
                // changes only when id and token both match and revoked is 0, and a changed row
                // count above 0 becomes true. A null id or token is sent as "".
                cmd.CommandText = "UPDATE agents SET last_seen=@t, ip_hint=@ip WHERE agent_id=@id AND token=@tk AND revoked=0";
                cmd.Parameters.AddWithValue("@t", Util.Now());
                cmd.Parameters.AddWithValue("@ip", ip ?? "");
                cmd.Parameters.AddWithValue("@id", agentId ?? "");
                cmd.Parameters.AddWithValue("@tk", token ?? "");
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        public void Revoke(string agentId, bool revoked)
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE agents SET revoked=@r WHERE agent_id=@id";
                // Stored as 1 or 0; AuthAndUpdate accepts only revoked=0, so passing false
                // re-enables the agent with its existing token.
                cmd.Parameters.AddWithValue("@r", revoked ? 1 : 0);
                cmd.Parameters.AddWithValue("@id", agentId);
                cmd.ExecuteNonQuery();
            }
        }

        public string ResetToken(string agentId)
        {
            string t = Util.Token(16);
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE agents SET token=@tk WHERE agent_id=@id";
                cmd.Parameters.AddWithValue("@tk", t);
                cmd.Parameters.AddWithValue("@id", agentId);
                // After this update the old token no longer matches in AuthAndUpdate. An unknown
                // agentId updates nothing, yet a new token is still returned.
                cmd.ExecuteNonQuery();
            }
            return t;
        }

        public void SetAgentKeepDays(string agentId, int keepDays)
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // 0 means the agent has no period of its own, so SelectExpired falls through to
                // the global value for files without their own.
                cmd.CommandText = "UPDATE agents SET keep_days=@k WHERE agent_id=@id";
                cmd.Parameters.AddWithValue("@k", keepDays);
                cmd.Parameters.AddWithValue("@id", agentId);
                cmd.ExecuteNonQuery();
            }
        }

        public List<AgentRow> ListAgents()
        {
            var list = new List<AgentRow>();
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // The subquery counts and sums files per agent; the LEFT JOIN keeps agents with no
                // files, whose NULL count and sum become 0 through IFNULL. Most recently
                // registered agents come first.
                cmd.CommandText = @"SELECT a.agent_id,a.token,a.device_name,a.hostname,a.first_seen,a.last_seen,a.ip_hint,a.revoked,a.keep_days,
 IFNULL(f.n,0), IFNULL(f.b,0) FROM agents a LEFT JOIN (SELECT agent_id,COUNT(*) n,SUM(size) b FROM files GROUP BY agent_id) f ON f.agent_id=a.agent_id ORDER BY a.first_seen DESC";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new AgentRow {
                            AgentId = r.GetString(0), Token = r.GetString(1), DeviceName = r.IsDBNull(2) ? "" : r.GetString(2),
                            Hostname = r.IsDBNull(3) ? "" : r.GetString(3), FirstSeen = r.IsDBNull(4) ? "" : r.GetString(4),
                            LastSeen = r.IsDBNull(5) ? "" : r.GetString(5), IpHint = r.IsDBNull(6) ? "" : r.GetString(6),
                            Revoked = !r.IsDBNull(7) && r.GetInt32(7) != 0, FileCount = Convert.ToInt32(r.GetInt64(9)),
                            TotalBytes = r.IsDBNull(10) ? 0 : r.GetInt64(10) });
            }
            return list;
        }

        public int GetAgentKeepDays(string agentId)
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT keep_days FROM agents WHERE agent_id=@id";
                cmd.Parameters.AddWithValue("@id", agentId);
                object o = cmd.ExecuteScalar();
                // An unknown agent, like an agent with no period of its own, yields 0.
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        // ---------- files ----------
        public void AddFile(FileRow f)
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // KeepDays is stored as given; 0 leaves the row to fall back to the agent and
                // global periods in SelectExpired.
                cmd.CommandText = "INSERT INTO files(agent_id,alias,filename,size,sha256,stored_path,received_at,keep_days) VALUES(@a,@al,@fn,@s,@h,@p,@t,@k)";
                cmd.Parameters.AddWithValue("@a", f.AgentId); cmd.Parameters.AddWithValue("@al", f.Alias);
                cmd.Parameters.AddWithValue("@fn", f.Filename); cmd.Parameters.AddWithValue("@s", f.Size);
                cmd.Parameters.AddWithValue("@h", f.Sha256); cmd.Parameters.AddWithValue("@p", f.StoredPath);
                cmd.Parameters.AddWithValue("@t", f.ReceivedAt); cmd.Parameters.AddWithValue("@k", f.KeepDays);
                cmd.ExecuteNonQuery();
            }
        }

        public List<FileRow> ListFiles(string agentId)
        {
            var list = new List<FileRow>();
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // An empty or null agentId makes @a='' true and lists files of all agents;
                // otherwise only that agent's. At most 2000 rows, newest received first.
                cmd.CommandText = "SELECT id,agent_id,alias,filename,size,sha256,stored_path,received_at,keep_days FROM files WHERE (@a='' OR agent_id=@a) ORDER BY received_at DESC LIMIT 2000";
                cmd.Parameters.AddWithValue("@a", agentId ?? "");
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new FileRow { Id = r.GetInt64(0), AgentId = r.GetString(1), Alias = r.GetString(2),
                            Filename = r.GetString(3), Size = r.GetInt64(4), Sha256 = r.GetString(5),
                            StoredPath = r.GetString(6), ReceivedAt = r.GetString(7), KeepDays = r.GetInt32(8) });
            }
            return list;
        }

        public FileRow GetFile(long id)
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id,agent_id,alias,filename,size,sha256,stored_path,received_at,keep_days FROM files WHERE id=@i";
                cmd.Parameters.AddWithValue("@i", id);
                using (var r = cmd.ExecuteReader())
                {
                    // An unknown id returns null rather than throwing.
                    if (!r.Read()) return null;
                    return new FileRow { Id = r.GetInt64(0), AgentId = r.GetString(1), Alias = r.GetString(2),
                        Filename = r.GetString(3), Size = r.GetInt64(4), Sha256 = r.GetString(5),
                        StoredPath = r.GetString(6), ReceivedAt = r.GetString(7), KeepDays = r.GetInt32(8) };
                }
            }
        }

        public int DeleteFiles(List<long> ids)
        {
            int n = 0;
            lock (_lock)
            using (var c = Open())
            {
                // No transaction wraps the loop, so each DELETE stands on its own and an exception
                // partway leaves earlier ids already removed.
                foreach (long id in ids)
                {
                    // 先取文件路径删磁盘
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT stored_path FROM files WHERE id=@i";
                        cmd.Parameters.AddWithValue("@i", id);
                        var p = cmd.ExecuteScalar() as string;
                        // The disk file goes first, and any error deleting it is swallowed, so the
                        // row below is removed even if the file stays on disk. An id with no row
                        // gives null and skips this step.
                        if (p != null) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
                    }
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM files WHERE id=@i";
                        cmd.Parameters.AddWithValue("@i", id);
                        // ExecuteNonQuery gives 1 for an existing row and 0 for an unknown or
                        // repeated id, so n counts rows actually removed.
                        n += cmd.ExecuteNonQuery();
                    }
                }
            }
            return n;
        }

        // 去重：是否已有同名+同size+sha256前缀 的相同内容（size 必须一起校验，避免极端碰撞）
        public bool HasContent(string agentId, string alias, string shaPrefix, long size)
        {
            // Prefixes shorter than 24 characters never count as a match. The query compares
            // exactly the first 24 characters of the stored hash, so only a 24-character prefix
            // can match.
            if (string.IsNullOrEmpty(shaPrefix) || shaPrefix.Length < 24) return false;
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // A match needs the same agent, alias and size plus the first 24 hash characters;
                // any count above 0 means the content is already stored.
                cmd.CommandText = "SELECT COUNT(*) FROM files WHERE agent_id=@a AND alias=@al AND size=@s AND substr(sha256,1,24)=@p";
                cmd.Parameters.AddWithValue("@a", agentId ?? "");
                cmd.Parameters.AddWithValue("@al", alias ?? "");
                cmd.Parameters.AddWithValue("@s", size);
                cmd.Parameters.AddWithValue("@p", shaPrefix);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        // 保留期清理：返回要删除的 file 行（保留期优先取文件自身，其次设备，最后全局）
        public List<FileRow> SelectExpired(int globalKeepDays, DateTime nowLocal)
        {
            var result = new List<FileRow>();
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // 每行独立计算实际保留期
                cmd.CommandText = @"SELECT f.id,f.agent_id,f.alias,f.filename,f.size,f.sha256,f.stored_path,f.received_at,f.keep_days, COALESCE(a.keep_days,0)
                     FROM files f LEFT JOIN agents a ON a.agent_id=f.agent_id";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var f = new FileRow { Id = r.GetInt64(0), AgentId = r.GetString(1), Alias = r.GetString(2),
                            Filename = r.GetString(3), Size = r.GetInt64(4), Sha256 = r.GetString(5),
                            StoredPath = r.GetString(6), ReceivedAt = r.GetString(7), KeepDays = r.GetInt32(8) };
                        int agentKeep = r.GetInt32(9);
                        // Example: file KeepDays 0, agent 30, global 90 gives kd 30; a file with 7
                        // gets 7 whatever the others are. If all three are 0 or below, the file
                        // never expires.
                        int kd = f.KeepDays > 0 ? f.KeepDays : (agentKeep > 0 ? agentKeep : globalKeepDays);
                        if (kd <= 0) continue;
                        DateTime rt = Util.Parse(f.ReceivedAt);
                        // ReceivedAt values that Util.Parse turns into DateTime.MinValue are
                        // skipped rather than treated as very old.
                        if (rt == DateTime.MinValue) continue;
                        // A file received 31 days before nowLocal with kd 30 has rt plus 30 days
                        // before now and is returned; at 29 days it stays. Nothing is deleted
                        // here; DeleteFiles takes ids and removes both file and row.
                        if (rt.AddDays(kd) < nowLocal) result.Add(f);
                    }
            }
            return result;
        }

        public long TotalBytes()
        {
            lock (_lock)
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // IFNULL turns the NULL sum of an empty table into 0.
                cmd.CommandText = "SELECT IFNULL(SUM(size),0) FROM files";
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
    }
}
