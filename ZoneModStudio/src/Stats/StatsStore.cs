using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Stats
{
    // The statistics block, and nothing else. It lives in the same settings.json
    // the rest of the app's small per-user choices live in, under "stats".
    //
    // This is a plain-data facade over JObject: no I/O, nothing random, nothing
    // about the network. An absent key simply reads as the default.
    public sealed class StatsStore
    {
        readonly JObject root;

        /// <summary>
        /// A null root gets a detached object, so writes made through this instance are kept
        /// nowhere else.
        /// </summary>
        public StatsStore(JObject settingsRoot) { root = settingsRoot ?? new JObject(); }

        JObject O { get { return root.Ensure("stats"); } }

        // The root-only off switch.
        public bool Killed { get { return Settings.KillIn(root); } }

        // The binding of the statistics block to one machine and account:
        // 16 lowercase hex, or nothing.
        public string Bound
        {
            // An uppercase or wrong-length value reads as unbound.
            get { string s = O.Str("bound"); return s != null && Regex.IsMatch(s, "^[0-9a-f]{16}$") ? s : null; }
            set { Put("bound", value); }
        }

        // The moment the statistics block was deleted.
        public DateTime? DeletedUtc
        {
            get { return Utc(O.Str("deletedAt")); }
            set { Put("deletedAt", value == null ? null : Iso(value.Value)); }
        }

        // Capped at 1000 on read, so no value from a tampered file goes past it.
        const int UpdateSeenCap = 1000;
        public int UpdateSeen
        {
            get { return (int)Math.Max(0, Math.Min(UpdateSeenCap, O.Long("updateSeen", 0))); }
            set { O["updateSeen"] = (long)value; }
        }

        // A deletion that could not be confirmed, and the status it was refused with.
        public string ForgetRefused
        {
            // Read through Valid, so a malformed ID reads as null.
            get { return StatsStore.Valid(O.Str("forgetRefused")); }
            set { Put("forgetRefused", value); }
        }
        public int ForgetRefusedStatus
        {
            get { return (int)Math.Max(0, Math.Min(999, O.Long("forgetRefusedStatus", 0))); }
            set { O["forgetRefusedStatus"] = (long)value; }
        }

        // Wipes the choice, the ID, its binding and everything recorded for it.
        // A pending deletion stays.
        public void Unbind()
        {
            O.Remove("consent");
            O.Remove("pv");
            O.Remove("id");
            O.Remove("bound");
            O.Remove("answered");
            O.Remove("serverPv");
            O.Remove("updateSeen");
            O.Remove("deletedAt");
            O.Remove("forgetRefused");
            O.Remove("forgetRefusedStatus");
            // ClearPending zeroes the counters rather than removing the "pending" block.
            ClearPending();
            ClearLast();
        }

        // Recovers a pending deletion and the statistics ID from the text of a
        // settings file that could not be parsed -- only when its statistics block
        // is bound to the given binding. The ID comes back only when none is held
        // and it is not the one pending deletion.
        public bool Recover(string brokenText, string binding)
        {
            if (string.IsNullOrEmpty(brokenText) || binding == null) return false;
            // Only the statistics block itself is searched.
            int block = brokenText.IndexOf("\"stats\"", StringComparison.Ordinal);
            if (block < 0) return false;
            brokenText = brokenText.Substring(block);
            Match B = Regex.Match(brokenText, "\"bound\"\\s*:\\s*\"([0-9a-f]{16})\"");
            // The binding must match exactly, or nothing at all is recovered.
            if (!B.Success || B.Groups[1].Value != binding) return false;
            bool any = false;
            // The pattern lets mixed case and any dash placement through; Valid then lowercases it
            // and enforces the 8-4-4-4-12 shape.
            Match D = Regex.Match(brokenText, "\"forgetPending\"\\s*:\\s*\"([0-9a-fA-F-]{36})\"");
            // An existing pending deletion is never overwritten.
            if (D.Success && StatsStore.Valid(D.Groups[1].Value) != null && ForgetPending == null)
            {
                ForgetPending = StatsStore.Valid(D.Groups[1].Value);
                any = true;
            }
            // ForgetPending is recovered first, so an ID equal to it is not restored as the live
            // ID.
            Match I = Regex.Match(brokenText, "\"id\"\\s*:\\s*\"([0-9a-fA-F-]{36})\"");
            if (I.Success && StatsStore.Valid(I.Groups[1].Value) != null
                && Id == null && StatsStore.Valid(I.Groups[1].Value) != ForgetPending)
            {
                Id = StatsStore.Valid(I.Groups[1].Value);
                // The binding is written only together with a recovered ID.
                Bound = binding;
                any = true;
            }
            return any;
        }

        // "yes", "no", or nothing.
        public string Consent
        {
            // Any other stored value reads as nothing.
            get { string s = O.Str("consent"); return s == "yes" || s == "no" ? s : null; }
            set { Put("consent", value); }
        }

        public string Id
        {
            get { return Valid(O.Str("id")); }
            set { Put("id", value); }
        }

        // A pending deletion, held onto until it is confirmed. Not cleared by
        // Unbind().
        public string ForgetPending
        {
            get { return Valid(O.Str("forgetPending")); }
            set { Put("forgetPending", value); }
        }

        public int Pv
        {
            // Capped on read.
            get { return (int)Math.Max(0, Math.Min(1000, O.Long("pv", 0))); }
            // Stored as given; the 0 to 1000 range applies on read only.
            set { O["pv"] = (long)value; }
        }

        // What the worker last reported back for that count.
        public int ServerPv
        {
            get { return (int)Math.Max(0, Math.Min(1000, O.Long("serverPv", 0))); }
            set { O["serverPv"] = (long)value; }
        }

        // Builds and installs counted since the last accepted beat, so an offline
        // one is counted once, when there is a connection to count it on.
        public int PendingBuild { get { return Count("build"); } }
        public int PendingInstall { get { return Count("install"); } }

        public DateTime? LastOkUtc
        {
            get { return Utc(O.Str("lastOk")); }
            set { Put("lastOk", value == null ? null : Iso(value.Value)); }
        }

        // When the question was answered.
        public DateTime? AnsweredUtc
        {
            get { return Utc(O.Str("answered")); }
            set { Put("answered", value == null ? null : Iso(value.Value)); }
        }

        // The last attempt and how it ended. The payload is stored exactly as it
        // was sent.
        public JObject Last { get { return O.Obj("last"); } }
        public DateTime? LastAtUtc { get { return Last == null ? null : Utc(Last.Str("at")); } }
        public string LastPayload { get { return Last == null ? null : Last.Str("payload"); } }
        public string LastKind { get { return Last == null ? null : Last.Str("kind"); } }
        /// <summary>
        /// 0 when no attempt is recorded.
        /// </summary>
        public int LastStatus { get { return Last == null ? 0 : (int)Last.Long("status", 0); } }

        // One record, replaced on every attempt.
        public void SetLast(DateTime atUtc, StatsAnswer a, string payload)
        {
            JObject j = new JObject();
            j["at"] = Iso(atUtc);
            j["status"] = (long)a.Status;
            j["kind"] = a.KindName;
            j["payload"] = payload;
            // "next" is written only when the answer carried one.
            if (a.Next != null) j["next"] = (long)a.Next.Value;
            O["last"] = j;
        }

        public void ClearLast() { O.Remove("last"); O.Remove("lastOk"); }

        public void AddPending(int build, int install)
        {
            JObject p = O.Ensure("pending");
            // Negative arguments add nothing, and the sum stops at PendingCap: 99990 plus 25
            // stores 100000.
            p["build"] = (long)Math.Min(StatsInfo.PendingCap, Count("build") + Math.Max(0, build));
            p["install"] = (long)Math.Min(StatsInfo.PendingCap, Count("install") + Math.Max(0, install));
        }

        // What was actually sent is subtracted after an accepted beat; whatever
        // built up since the POST was assembled stays for the next one.
        public void Subtract(int build, int install)
        {
            JObject p = O.Ensure("pending");
            // Never below zero. With 7 builds pending, a beat that sent 5, and 2 built meanwhile,
            // 4 remain.
            p["build"] = (long)Math.Max(0, Count("build") - Math.Max(0, build));
            p["install"] = (long)Math.Max(0, Count("install") - Math.Max(0, install));
        }

        public void ClearPending()
        {
            JObject p = O.Ensure("pending");
            p["build"] = 0L;
            p["install"] = 0L;
        }

        int Count(string kind)
        {
            JObject p = O.Obj("pending");
            // A value from a tampered file is clamped to 0 through PendingCap.
            return p == null ? 0 : (int)Math.Max(0, Math.Min(StatsInfo.PendingCap, p.Long(kind, 0)));
        }

        void Put(string key, string value)
        {
            // Null removes the key rather than storing a JSON null.
            if (value == null) { O.Remove(key); return; }
            O[key] = value;
        }

        // 8-4-4-4-12, lowercase. Anything else is not an ID this code will store.
        public static string Valid(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Trimmed and lowercased first, so an uppercase or padded ID comes back in canonical
            // form.
            string s = id.Trim().ToLowerInvariant();
            return StatsInfo.Guid4.IsMatch(s) ? s : null;
        }

        // ISO 8601, UTC, second precision, invariant.
        public static string Iso(DateTime utc)
        {
            // SpecifyKind only relabels the value: a local time passed in is written as though it
            // were UTC, without conversion.
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc)
                .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static DateTime? Utc(string s)
        {
            DateTime d;
            // A string without a zone is taken as UTC; one with an offset is converted to UTC.
            // Empty or unparsable input gives null.
            return string.IsNullOrEmpty(s) || !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)
                ? (DateTime?)null : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }
    }
}
