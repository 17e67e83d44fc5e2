/*
 * These are request and response shapes exchanged as JSON. Requests carry what the caller sends.
 * Responses carry an ok flag with their result fields, and some add an error text. PingRequest has
 * no fields, so it serializes as an empty object.
 */
using System.Collections.Generic;

namespace BackupBox.Common
{
    // 备份端与数据端之间的 JSON 报文；字段名即线上名字。
    public class SimpleResponse
    {
        public bool ok;
        public string error;
    }

    public class HelloResponse
    {
        public bool ok;
        public string server_version;
        public string server_name;
        public long unix_time;
    }

    public class RegisterRequest
    {
        public string device_name;
        public string hostname;
    }

    public class RegisterResponse
    {
        public bool ok;
        public string agent_id;
        public string token;
        public bool register_closed;
        public string error;
    }

    public class PingRequest
    {
    }

    public class UploadStatusResponse
    {
        public bool ok;
        public List<int> have;
        public int done;
    }
}
