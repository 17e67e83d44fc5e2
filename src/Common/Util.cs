using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BackupBox.Common
{
    public static class Util
    {
        // Sorts as text in time order, which IndexDb relies on for received_at and first_seen.
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>A random token of 2*bytes lowercase hex characters.</summary>
        public static string Token(int bytes)
        {
            byte[] b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Hex(b);
        }

        public static string Now() { return DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture); }

        /// <summary>Reads Now()'s form back; anything else gives DateTime.MinValue.</summary>
        public static DateTime Parse(string s)
        {
            DateTime t;
            return DateTime.TryParseExact(s, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : DateTime.MinValue;
        }

        /// <summary>One path component: separators and characters Windows forbids become "_".</summary>
        public static string SafeName(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s ?? "")
                sb.Append(ch < 32 || "\\/:*?\"<>|".IndexOf(ch) >= 0 ? '_' : ch);
            string r = sb.ToString().Trim();
            // "", "." and ".." would point at the parent folders.
            return r.Trim('.').Length == 0 ? "_" : r;
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return Hex(sha.ComputeHash(fs));
        }

        public static string HumanSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[i];
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
