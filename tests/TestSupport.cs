/*
 * Shared helpers for the server tests: temp directories and free ports, a raw HTTP call that
 * behaves like an agent, seeding of index rows with backdated times, and lookup of WinForms
 * controls in a tree. Ui keeps one background STA thread that consumes queued actions. Window
 * tests run on it and block until their action finishes, and exceptions are rethrown on the
 * caller's thread. Answering uses a WinForms timer on that thread to reply to modal dialogs opened
 * during an action.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupBox.Server.Tests
{
    internal static class TestSupport
    {
        public static string TempDir()
        {
            // The name is "bbx-" plus 8 hex chars of a new GUID, unique enough per test; nothing
            // here deletes it afterwards.
            string d = Path.Combine(Path.GetTempPath(), "bbx-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port, which is read back and released
            // for the caller to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>Sends one request the way an agent does; returns the JSON body and the status.</summary>
        public static JObject Call(string method, string url, byte[] body, out int status, params string[] headers)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method; req.KeepAlive = false;
            // Headers are flat name/value pairs; a trailing name without a value is skipped by the
            // i + 1 < Length test.
            for (int i = 0; i + 1 < headers.Length; i += 2) req.Headers[headers[i]] = headers[i + 1];
            // A null body sends no body; otherwise ContentLength is set before writing, so the
            // body goes out unchunked.
            if (body != null)
            {
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (var sr = new StreamReader(resp.GetResponseStream()))
            {
                status = (int)resp.StatusCode;
                // Every reply, success or error, is parsed as a JSON object.
                return JObject.Parse(sr.ReadToEnd());
            }
        }

        /// <summary>Indexes a small stored file received daysAgo days ago, as MergeAndStore would.</summary>
        public static FileRow AddFile(IndexDb db, string agent, string dir, int daysAgo, string alias = "main", int fileKeep = 0, string receivedAt = null)
        {
            // The file is written in dir with a GUID name and holds 2048 zero bytes, matching
            // Size.
            string p = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".db");
            File.WriteAllBytes(p, new byte[2048]);
            var f = new FileRow
            {
                AgentId = agent, Alias = alias, Filename = Path.GetFileName(p), Size = 2048, Sha256 = new string('a', 64),
                StoredPath = p, ReceivedAt = receivedAt ?? DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss"), KeepDays = fileKeep
            };
            db.AddFile(f);
            return f;
        }

        public static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            // First throws when no control matches, which fails the test at the lookup.
            return All<T>(root).First(c => match == null || match(c));
        }

        /// <summary>
        /// Depth-first and lazy: each control is yielded before its descendants, at every nesting
        /// level.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T x in All<T>(c)) yield return x;
            }
        }
    }

    /// <summary>Runs every window test on one long-lived UI thread, as the program has one.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Unbounded queue drained in order by the one UI thread, so queued actions never overlap.
        /// </summary>
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        static Ui()
        {
            // Background, so the endless consume loop does not keep the test process alive.
            var t = new Thread(() => { foreach (Action a in _queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // WinForms needs a single-threaded apartment for forms and dialogs.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action a)
        {
            Exception err = null;
            var done = new ManualResetEventSlim();
            // The wrapper always sets done, even on failure, so Run never waits forever on a
            // throwing action.
            _queue.Add(() => { try { a(); } catch (Exception e) { err = e; } finally { done.Set(); } });
            done.Wait();
            // Rethrows on the calling thread with the original stack trace, so xUnit reports the
            // real failure point.
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        /// <summary>
        /// Must run on the UI thread: it pumps that thread's messages for ms milliseconds, sleeping
        /// 10 ms between passes.
        /// </summary>
        public static void Pump(int ms = 300)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// Runs act; each modal window it opens (message box, prompt) is handed to answer, which by
        /// default answers Yes/OK. Returns how many were answered.
        /// </summary>
        public static int Answering(Action act, Action<Form> answer = null)
        {
            int n = 0;
            // A WinForms timer ticks on the thread that runs the message loop, so act must run on
            // the Ui thread; a modal dialog's own loop keeps the ticks coming while the dialog is
            // open.
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    n++;
                    // Setting DialogResult on a modal form closes it and hands that result back to
                    // the code that showed it.
                    if (answer != null) answer(f); else f.DialogResult = DialogResult.Yes;
                }
            };
            timer.Start();
            try { act(); } finally { timer.Stop(); timer.Dispose(); }
            return n;
        }
    }
}
