/*
 * Stands in for the statistics endpoint inside the test process. Start picks a random loopback
 * port, and Open starts an HttpListener plus one background thread running Serve, which passes
 * each connection to Handle in turn. Handle logs the request under the gate lock, then answers
 * with the test's Script reply if it gives one, otherwise with Default. Default checks the beat or
 * forget contract and keeps last-seen times and date sets per ID. Requests, Count, LastTo and
 * Knows read that state under the same lock, and Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ZoneModStudio.Stats
{
    // A stand-in endpoint that speaks the worker's wire contract. It runs inside
    // the process on a loopback port, so a test exercises the real
    // HttpWebRequest path rather than a seam.
    public sealed class FakeWorker : IDisposable
    {
        /// <summary>
        /// Guards the request log and both per-ID maps, because Handle writes them on the listener
        /// thread while a test reads them from its own.
        /// </summary>
        readonly object gate = new object();
        readonly List<FakeRequest> requests = new List<FakeRequest>();
        /// <summary>
        /// ID to the time of its last accepted beat; an entry here makes the ID known, and its age
        /// drives the 120-second rate window.
        /// </summary>
        readonly Dictionary<string, DateTime> lastSeen =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// ID to the distinct "yyyy-MM-dd" dates it beat on; a forget reports this set's size as
        /// the deleted days.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> days =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // Clock is injectable so the rate window can be crossed without sleeping.
        public Func<DateTime> Now = () => DateTime.UtcNow;

        // The "pv" and "next" every accepted beat is answered with; "next" is also
        // the floor of the value a rate-limited beat is told to wait.
        public int Pv = 1;
        public int Heartbeat = 300;

        // A test's own answer for a request; null falls through to the contract.
        public Func<FakeRequest, FakeReply> Script;

        string prefix;
        HttpListener listener;
        Thread loop;

        public string Url { get { return prefix.TrimEnd('/'); } }

        // Start on whichever loopback address the OS will let this process use.
        // HttpListener needs a URL reservation for anything that is not
        // localhost, and a test must not need one: 127.0.0.1, then localhost.
        public static FakeWorker Start()
        {
            FakeWorker w = new FakeWorker();
            Exception last = null;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Next(0, 20000) gives ports 41000 to 60999, and each attempt uses a new Random
                // seeded from a fresh Guid. A busy port makes Start throw, so the next host or
                // attempt is tried, and only the last error is reported.
                int port = 41000 + new Random(Guid.NewGuid().GetHashCode()).Next(0, 20000);
                foreach (string host in new string[] { "127.0.0.1", "localhost" })
                {
                    try { w.Open("http://" + host + ":" + port + "/"); return w; }
                    catch (Exception e) { last = e; }
                }
            }
            throw new InvalidOperationException("no loopback port for the fake statistics endpoint: " +
                                                (last == null ? "" : last.Message));
        }

        void Open(string p)
        {
            HttpListener l = new HttpListener();
            l.Prefixes.Add(p);
            l.Start();
            listener = l;
            prefix = p;
            // Serve takes the listener as its argument rather than reading the field, which
            // Dispose sets to null.
            loop = new Thread(Serve) { IsBackground = true, Name = "fake statistics endpoint" };
            loop.Start(l);
        }

        // While down, every request is dropped without an answer -- which the
        // real caller sees the same way as a refused connection: a network error.
        public bool Down { get; private set; }
        public void Pause() { Down = true; }
        public void Resume() { Down = false; }

        public void Dispose()
        {
            // The field is swapped to null before Close, so a second Dispose does nothing. Close
            // makes GetContext in Serve throw, which ends the loop.
            HttpListener l = listener;
            listener = null;
            if (l != null) { try { l.Close(); } catch (Exception) { } }
        }

        public List<FakeRequest> Requests
        {
            // Returns a copy, so a test can enumerate it while Handle keeps adding.
            get { lock (gate) return new List<FakeRequest>(requests); }
        }

        public int Count(string path)
        {
            // Compares AbsolutePath exactly and case-sensitively.
            lock (gate) return requests.FindAll(delegate (FakeRequest r) { return r.Path == path; }).Count;
        }

        public FakeRequest LastTo(string path)
        {
            // Null when no request went to that path.
            lock (gate) return requests.FindLast(delegate (FakeRequest r) { return r.Path == path; });
        }

        // Whether the endpoint holds a record for this ID right now.
        public bool Knows(string id)
        {
            lock (gate) return id != null && lastSeen.ContainsKey(id);
        }

        // The build and install totals counted from beats of already known IDs.
        public int Builds;
        public int Installs;

        void Serve(object o)
        {
            HttpListener l = (HttpListener)o;
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { break; }   // Close()

                // Any throw from Handle or Script aborts the response, so the client sees a
                // network error instead of hanging, and the loop goes on.
                try { Handle(ctx); }
                catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            // Checked before the body is read or logged, so requests dropped while paused never
            // appear in Requests.
            if (Down) { ctx.Response.Abort(); return; }

            HttpListenerRequest q = ctx.Request;
            string body;
            using (MemoryStream ms = new MemoryStream())
            {
                q.InputStream.CopyTo(ms);
                // A non-throwing decoder, so invalid bytes become replacement characters instead
                // of failing the request.
                body = new UTF8Encoding(false, false).GetString(ms.ToArray());
            }

            FakeRequest rec = new FakeRequest
            {
                Method = q.HttpMethod,
                Path = q.Url.AbsolutePath,
                Host = q.Url.Host,
                ContentType = q.ContentType,
                UserAgent = q.UserAgent,
                Origin = q.Headers["Origin"],
                Cookie = q.Headers["Cookie"],
                Referer = q.Headers["Referer"],
                ContentLength = q.ContentLength64,
                Body = body,
                AtUtc = Now()
            };
            lock (gate) requests.Add(rec);

            FakeReply r = Script == null ? null : Script(rec);
            if (r == null) r = Default(rec);
            // The single serving thread sleeps here, so a delay also holds back every request
            // queued behind it.
            if (r.DelayMs > 0) Thread.Sleep(r.DelayMs);
            if (r.Drop) { ctx.Response.Abort(); return; }

            byte[] b = new UTF8Encoding(false).GetBytes(r.Body ?? "");
            ctx.Response.StatusCode = r.Status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            if (r.RetryAfter != null)
                ctx.Response.Headers["Retry-After"] = r.RetryAfter;
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        // The envelope the client parses.
        public static FakeReply Json(int status, string body, string retryAfter = null)
        {
            return new FakeReply { Status = status, Body = body, RetryAfter = retryAfter };
        }

        static FakeReply Fail(int status, string error, string field = null)
        {
            // Builds, for example, {"ok":false,"error":"bad_field","field":"v"} from Fail(400,
            // "bad_field", "v").
            string b = "{\"ok\":false,\"error\":\"" + error + "\"" +
                       (field == null ? "" : ",\"field\":\"" + field + "\"") + "}";
            return Json(status, b, null);
        }

        // The contract, for the cases a test does not script, so an unscripted
        // call still behaves.
        FakeReply Default(FakeRequest r)
        {
            // The order decides which error wins: path, then method, then any Origin header, then
            // content type, then UTF-8 byte size, then JSON.
            if (r.Path != StatsInfo.BeatPath && r.Path != StatsInfo.ForgetPath)
                return Fail(404, "not_found", null);
            if (r.Method != "POST") return Fail(405, "method", null);
            if (r.Origin != null) return Fail(403, "origin", null);
            if (r.ContentType == null ||
                !r.ContentType.ToLowerInvariant().StartsWith("application/json", StringComparison.Ordinal))
                return Fail(415, "content_type", null);
            if (Encoding.UTF8.GetByteCount(r.Body ?? "") > StatsInfo.MaxBody)
                return Fail(413, "too_large", null);

            ZoneModStudio.Core.Text.JObject o;
            try { o = ZoneModStudio.Core.Text.Json.ParseObject(r.Body ?? ""); }
            catch (Exception) { return Fail(400, "bad_json", null); }

            // A missing "v" reads as -1 and is rejected.
            if (o.Long("v", -1) != 1) return Fail(400, "bad_field", "v");
            // Valid trims and lowercases, so an uppercase ID is accepted and keyed in lowercase.
            string id = StatsStore.Valid(o.Str("id"));
            if (id == null) return Fail(400, "bad_field", "id");

            // A forget needs only v and id. An unknown ID still gets 200 with zero counts, while
            // an ID seen on three dates reports installs 1 and days 3.
            if (r.Path == StatsInfo.ForgetPath)
            {
                int had, gone;
                lock (gate)
                {
                    had = lastSeen.Remove(id) ? 1 : 0;
                    HashSet<string> set;
                    gone = days.TryGetValue(id, out set) ? set.Count : 0;
                    days.Remove(id);
                }
                return Json(200, "{\"ok\":true,\"deleted\":{\"installs\":" + had + ",\"days\":" + gone + "}}", null);
            }

            string app = o.Str("app");
            if (app == null || !StatsInfo.AppVersion.IsMatch(app)) return Fail(400, "bad_field", "app");
            // Unlike app, game is lowercased before it is matched.
            string game = (o.Str("game") ?? "").ToLowerInvariant();
            if (!StatsInfo.GameKey.IsMatch(game)) return Fail(400, "bad_field", "game");
            string lang = o.Str("lang");
            if (lang != "uk" && lang != "en") return Fail(400, "bad_field", "lang");
            string win = o.Str("win");
            // Accepts any "1" followed by a digit, so "10" through "19" pass.
            if (win == null || win.Length != 2 || win[0] != '1' || !char.IsDigit(win[1]))
                return Fail(400, "bad_field", "win");

            long build = 0, install = 0;
            ZoneModStudio.Core.Text.JObject ev = o.Obj("ev");
            // An "ev" that is present but not an object is refused; an absent one means zero
            // counts.
            if (o.Has("ev") && ev == null) return Fail(400, "bad_field", "ev");
            if (ev != null)
            {
                // A negative count, or a value Long falls back to -1 on, is refused. A count above
                // EventCap is clipped, not refused.
                build = ev.Has("build") ? ev.Long("build", -1) : 0;
                install = ev.Has("install") ? ev.Long("install", -1) : 0;
                if (build < 0) return Fail(400, "bad_field", "ev.build");
                if (install < 0) return Fail(400, "bad_field", "ev.install");
                build = Math.Min(build, StatsInfo.EventCap);
                install = Math.Min(install, StatsInfo.EventCap);
            }

            DateTime now = Now();
            bool seen;
            lock (gate)
            {
                DateTime prev;
                seen = lastSeen.TryGetValue(id, out prev);
                // Example: with the last accepted beat at 0 s and now at 30 s, waitFor is 90,
                // Retry-After is "90" and next is Max(90, 300) = 300. A refused beat leaves
                // lastSeen alone, so the window runs from the last accepted one.
                if (seen && (now - prev).TotalSeconds < 120)
                {
                    // At 119.5 s the remainder is 0.5, which Max lifts to 1.
                    int waitFor = (int)Math.Max(1, 120 - (now - prev).TotalSeconds);
                    return Json(429, "{\"ok\":false,\"error\":\"rate\",\"next\":" + Math.Max(waitFor, Heartbeat) + "}",
                                waitFor.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                lastSeen[id] = now;
                HashSet<string> d;
                if (!days.TryGetValue(id, out d)) { d = new HashSet<string>(StringComparer.Ordinal); days[id] = d; }
                d.Add(now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

                // The cast cannot overflow, since both counts are clipped to EventCap above.
                if (seen) { Builds += (int)build; Installs += (int)install; }
            }

            bool noted = build > 0 || install > 0;
            // ev is false only for a first beat that carries counts. For example, a new ID sending
            // build 2 gets ev false and Builds stays the same.
            bool counted = seen || !noted;
            return Json(200, "{\"ok\":true,\"next\":" + Heartbeat + ",\"pv\":" + Pv + ",\"ev\":" +
                             (counted ? "true" : "false") + "}", null);
        }
    }
}
