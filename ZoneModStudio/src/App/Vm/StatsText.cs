using System;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Stats;

namespace ZoneModStudio.App.Vm
{
    /// Stats: one line naming the state the tool is in, and the exact
    /// beat on screen.
    public static class StatsText
    {
        public const string NoId = "xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx";

        public static string Local(DateTime? utc)
            => utc == null ? "" : Fmt.Time(utc.Value.ToLocalTime());

        public static string When(DateTime? utc)
            => utc == null ? "" : Fmt.When(utc.Value.ToLocalTime());

        public static string Date(DateTime? utc)
        {
            if (utc == null) return "";
            var d = utc.Value.ToLocalTime();
            // Under the invariant culture, MMM gives English month abbreviations whatever the
            // interface language. "uk" gets an all-numeric day.month.year instead.
            return d.ToString(Loc.I.Lang == "uk" ? "dd.MM.yyyy, HH:mm" : "d MMM yyyy, HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// The preview names the tool's EXACT next beat. When no id has been
        /// assigned yet, a placeholder is shown: nothing has been generated.
        public static StatsBeat Preview(StatsClient c)
        {
            var p = c.Next();
            // The placeholder is written into the Id of the beat returned by Next. It is only a
            // pattern with an id's shape.
            if (p.Id == null) p.Id = NoId;
            return p;
        }

        public static string Pretty(string json) => StatsBeat.Pretty(json);

        /// The answer word for the last answer — the words the service
        /// sends, not codes a player decodes.
        public static string Result(string kind, int status) => kind switch
        {
            "ok" => Loc.Get("stats.result.ok"),
            "rate" => Loc.Get("stats.result.rate"),
            "paused" => Loc.Get("stats.result.paused"),
            "storage" => Loc.Get("stats.result.storage"),
            "stop" => Loc.F("stats.result.stop", status > 0 ? status.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-"),
            _ => Loc.Get("stats.result.offline"),
        };

        /// The status line of a refused community switch, by what the
        /// answer named.
        public static string FailText(StatsAnswer a)
        {
            if (a == null) return Loc.Get("stats.forget.fail");
            switch (a.Kind)
            {
                // Busy, rate and paused share one message: the switch can be retried later.
                case StatsKind.Busy: case StatsKind.Rate: case StatsKind.Paused:
                    return Loc.Get("stats.forget.fail.busy");
                case StatsKind.Stop:
                    return Loc.F("stats.forget.fail.stop",
                        a.Status > 0 ? a.Status.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-");
                default:
                    return Loc.Get("stats.forget.fail");
            }
        }

        /// The tool's state, in one sentence. No in-flight beat is ever
        /// shown as "waiting": the words distinguish sent, refused
        /// locally, answered.
        public static string Line(StatsClient c)
        {
            var st = c.Store;
            // These states are reported even while a beat is in flight.
            switch (c.State)
            {
                case "killed": return Loc.Get("stats.st.killed");
                case "update": return Loc.Get("stats.st.update");
                case "reask": return Loc.Get("stats.st.reask");
                case "off": return Loc.Get("stats.st.off");
            }
            // In flight is checked before the remaining states, so a send in progress is never
            // shown as offline, rate-limited or paused.
            if (c.InFlight) return Loc.Get("stats.st.sending");
            switch (c.State)
            {
                case "inert": return Loc.Get("stats.st.inert");
                case "stopped": return Loc.F("stats.st.stopped", st.LastStatus > 0 ? st.LastStatus.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-");
                case "rate": return Loc.F("stats.st.rate", Local(c.WaitUntil));
                case "paused": return Loc.F("stats.st.paused", Local(c.WaitUntil));
                case "offline":
                    return c.Due != null ? Loc.F("stats.st.offline.next", Local(c.Due)) : Loc.Get("stats.st.offline");
            }
            if (c.Due != null)
            {
                string head = Loc.Get("stats.st.on"), sep = " · ";
                // "next" once anything has been answered OK or the state is ok. Before a first
                // success the due beat is worded as waiting.
                string next = c.State == "ok" || st.LastOkUtc != null
                    ? Loc.F("stats.st.next", Local(c.Due)) : Loc.F("stats.st.waiting", Local(c.Due));
                return head + sep + next;
            }
            return st.LastOkUtc != null ? Loc.F("stats.st.ok", Local(st.LastOkUtc)) : Loc.Get("stats.st.on");
        }

        /// Tone for the status line — killed or switched off is none.
        public static string Tone(StatsClient c)
        {
            switch (c.State)
            {
                // Tones: none, caution, or good for every other state, including ok and any
                // unnamed one.
                case "killed": case "off": case "inert": return "none";
                case "paused": case "update": case "reask": case "rate":
                case "offline": case "stopped": return "caution";
                default: return "good";
            }
        }

        /// The clipboard — a refusal is an outcome, not a crash.
        public static bool Copy(string text)
        {
            // Clipboard.SetText throws on null, hence the "". It can also throw when another
            // process holds the clipboard, which is returned as false.
            try { System.Windows.Clipboard.SetText(text ?? ""); return true; }
            catch (Exception) { return false; }
        }
    }
}
