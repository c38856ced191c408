using System;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.Stats
{
    // One answer a fake transport hands back.
    public sealed class FakeReply
    {
        public string Body;        // JSON the server answers with
        /// <summary>
        /// Status is 200 unless set.
        /// </summary>
        public int Status = 200;
        public string RetryAfter;
        public int DelayMs;        // how long the answer is delayed
        public bool Drop;          // no answer at all, the way an unreachable server looks
    }

    public sealed class FakeRequest
    {
        public string Method;
        public string Path;
        public string Host;        // what the client reached
        public string ContentType;
        public string UserAgent;
        public string Origin;
        /// <summary>
        /// Cookie, Origin and Referer are recorded so a test can check whether the client sent
        /// them.
        /// </summary>
        public string Cookie;
        public string Referer;
        public long ContentLength;
        public string Body;
        public DateTime AtUtc;
    }
}
