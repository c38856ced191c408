/*
 * Posts one small JSON statistics message per call and turns whatever comes back into a
 * StatsAnswer. HttpTransport accepts only an https or loopback base, sets the process-wide TLS
 * protocols once, and resolves each path against the base. StatsEndpoint.Choose decides per run
 * whether a transport exists at all, and null means nothing is sent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ZoneModStudio.Stats
{
    public sealed class HttpTransport : IStatsTransport
    {
        public readonly Uri Base;
        public int TimeoutMs = 10000;
        public HttpTransport(Uri baseUri)
        {
            // A null address fails both checks and throws. Plain http passes only on loopback, so
            // a remote http address is rejected while a local test server is accepted.
            bool local = baseUri != null && baseUri.IsLoopback &&
                (baseUri.Scheme == Uri.UriSchemeHttp || baseUri.Scheme == Uri.UriSchemeHttps);
            bool real = baseUri != null && baseUri.Scheme == Uri.UriSchemeHttps;
            if (!real && !local)
                throw new ArgumentException("statistics go only to an https address or to a loopback test address");
            Base = baseUri;
        }
        public bool Local { get { return Base.IsLoopback; } }
        public string Where { get { return Base.GetLeftPart(UriPartial.Authority); } }

        static readonly object TlsGate = new object();
        static bool tlsSet;
        /// <summary>
        /// Sets ServicePointManager.SecurityProtocol once per process under a lock. It adds TLS 1.3
        /// from build 22000 on and falls back to TLS 1.2 alone when the runtime rejects that
        /// combination.
        /// </summary>
        public static void EnsureTls()
        {
            lock (TlsGate)
            {
                if (tlsSet) return;
                SecurityProtocolType p = SecurityProtocolType.Tls12;
                if (WinVersion.Build() >= 22000) p |= SecurityProtocolType.Tls13; // TLS 1.3 on Windows 11 builds
                try { ServicePointManager.SecurityProtocol = p; }
                catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                tlsSet = true;
            }
        }

        public StatsAnswer Post(string path, string json)
        {
            byte[] buf = new UTF8Encoding(false).GetBytes(json ?? "");
            // The limit counts UTF-8 bytes, not characters, and a refused message never opens a
            // connection.
            if (buf.Length > 1024) return StatsAnswer.Refused("the message is larger than 1024 bytes");
            EnsureTls();
            HttpWebRequest req;
            try { req = (HttpWebRequest)WebRequest.Create(new Uri(Base, path)); }
            catch (Exception e) { return StatsAnswer.Refused(e.GetType().Name); }
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.UserAgent = StatsInfo.UserAgent;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            // Redirects are not followed, so a 3xx status comes back as an answer of its own.
            req.AllowAutoRedirect = false;
            req.CookieContainer = null;
            req.KeepAlive = false;
            req.ServicePoint.Expect100Continue = false;
            req.AutomaticDecompression = DecompressionMethods.None;
            req.ContentLength = buf.Length;
            if (Local) req.Proxy = null; // a test address is local, no system proxy is added, and the real one gets the real route
            HttpWebResponse resp = null;
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(buf, 0, buf.Length);
                // GetResponse throws a WebException for error statuses such as 4xx and 5xx. The
                // filter below still reads those as answers, while one without a response, such as
                // a timeout, becomes an offline answer named by its status.
                using (HttpWebResponse r = (HttpWebResponse)req.GetResponse()) return Read(r);
            }
            catch (WebException we) when ((resp = we.Response as HttpWebResponse) != null)
            {
                using (resp) return Read(resp);
            }
            catch (WebException we) { return StatsAnswer.Offline(we.Status.ToString()); }
            catch (Exception e) { return StatsAnswer.Offline(e.GetType().Name); }
        }

        /// <summary>
        /// Reads until the 4096-byte buffer is full or the stream ends, so a longer body is cut
        /// off. Invalid UTF-8 is replaced rather than thrown, and a failed read leaves the body
        /// empty.
        /// </summary>
        static StatsAnswer Read(HttpWebResponse resp)
        {
            string body = "";
            try
            {
                using (Stream s = resp.GetResponseStream())
                {
                    byte[] b = new byte[4096];
                    int got = 0, n;
                    while (got < b.Length && (n = s.Read(b, got, b.Length - got)) > 0) got += n;
                    body = new UTF8Encoding(false, false).GetString(b, 0, got);
                }
            }
            catch (Exception) { body = ""; }
            return StatsAnswer.From((int)resp.StatusCode, body, resp.Headers["Retry-After"]);
        }
    }

    public static class StatsEndpoint
    {
        public static IStatsTransport Choose(string argUrl, bool smoke, bool dev, string devUrl, Action<string> note)
        {
            // An argument address wins, and the dev address counts only in dev mode. Either must
            // be loopback http or https, or the run gets no transport. Without one, smoke and dev
            // runs send nothing and other runs use the built-in https endpoint.
            string raw = !string.IsNullOrEmpty(argUrl) ? argUrl : (dev ? devUrl : null);
            if (!string.IsNullOrEmpty(raw))
            {
                Uri u;
                bool ok = Uri.TryCreate(raw, UriKind.Absolute, out u) && u.IsLoopback &&
                          (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
                if (ok) return new HttpTransport(u);
                if (note != null) note("stats: the test endpoint was refused, only a loopback address may stand in for the real one; nothing is sent in this run");
                return null;
            }
            if (smoke || dev) return null;
            return new HttpTransport(new Uri("https://portal.example"));
        }
    }
}
