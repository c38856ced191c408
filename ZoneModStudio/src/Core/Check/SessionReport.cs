using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    // The mods AFTER the session: the newest log against the mods marked
    // installed in game.json.
    public sealed class SessionReport
    {
        /// <summary>
        /// Build leaves this as "nolog" only when there is no log at all. Otherwise it holds the
        /// log's own state, "seen" or "ok".
        /// </summary>
        public string State = "nolog";
        public DateTime? StartUtc, EndUtc;
        public bool Crashed, CutShort, Truncated, NoPakLines;

        public readonly List<SessionMod> Mounted = new List<SessionMod>();
        public readonly List<SessionMod> NotMounted = new List<SessionMod>();
        public readonly List<SessionMod> Elsewhere = new List<SessionMod>();
        public readonly List<SessionMod> Unknown = new List<SessionMod>();
        /// <summary>
        /// Trials repeats mods already filed in one of the four lists above, so ModCount and Of
        /// leave it out.
        /// </summary>
        public readonly List<SessionMod> Trials = new List<SessionMod>();

        public int ModCount { get { return Mounted.Count + NotMounted.Count + Elsewhere.Count + Unknown.Count; } }

        // mounted AND either fresh or on trial
        public List<SessionMod> Announced
        {
            get { return Mounted.FindAll(delegate(SessionMod m) { return m.Fresh || m.Trial; }); }
        }

        // which toast to show; null when there is nothing to say
        public string Toast
        {
            get
            {
                // Only a sorted, unseen session with at least one mod gets a toast. A crash then
                // outranks every other message, even without pak lines.
                if (State != "ok" || ModCount == 0) return null;
                if (Crashed) return "crash";
                // With no pak lines every mod is filed under Unknown, so the lists below have
                // nothing to report.
                if (NoPakLines) return null;          // the log has no pak lines: nothing to answer with
                if (NotMounted.Count > 0) return "notmounted";
                if (Elsewhere.Count > 0) return "elsewhere";
                return Announced.Count > 0 ? "mounted" : null;
            }
        }

        public SessionMod Of(string modName)
        {
            // The lists are searched in this order, and the first case-insensitive match wins.
            // Returns null when the mod is in none of them.
            foreach (List<SessionMod> from in new List<SessionMod>[] { Mounted, NotMounted, Elsewhere, Unknown })
            {
                SessionMod found = from.Find(delegate(SessionMod x)
                {
                    return string.Equals(x.ModName, modName, StringComparison.OrdinalIgnoreCase);
                });
                if (found != null) return found;
            }
            return null;
        }

        public string Describe()
        {
            List<string> parts = new List<string> { "after session: " + State };
            if (StartUtc != null) parts.Add("start " + StartUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            if (EndUtc != null) parts.Add("end " + EndUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            // Crashed is checked first. When neither flag is set, the exit reads as normal.
            parts.Add(Crashed ? "no normal exit lines" : CutShort ? "exit started, log not closed" : "normal exit");
            parts.Add("mounted " + Mounted.Count);
            parts.Add("not mounted " + NotMounted.Count);
            parts.Add("outside the mods folder " + Elsewhere.Count);
            parts.Add("unknown " + Unknown.Count + (NoPakLines ? " (the log has no pak lines)" : ""));
            parts.Add("trial " + Trials.Count);
            return string.Join(", ", parts.ToArray());
        }
    }

    /// <summary>One installed mod as the session's log saw it. Status is mounted, notinlog,
    /// elsewhere, unknown or another status of the log's own.</summary>
    public sealed class SessionMod
    {
        public string ModName, ProjectId, PakFile, Status, InstalledUtc;
        public bool Trial, Fresh;
        public long TrialAsked;
    }

    public static class AfterSession
    {
        /// <summary>The game's log against the mods the installer marks installed. Whether the
        /// session was already seen is the caller's to judge.</summary>
        public static SessionReport Analyze(string logFile, Install.Installer ins)
        {
            JObject game = ins.GameRegistry();
            return Build(LogCheck.ReadFile(logFile, Watches(game)), game, null);
        }

        // one log watch for each installed mod
        public static List<LogWatch> Watches(JObject game)
        {
            List<LogWatch> watches = new List<LogWatch>();
            // One watch per mod, in the order game.json lists them.
            foreach (JObject m in Installed(game)) watches.Add(LogCheck.WatchOf(m, m.Str("modName")));
            return watches;
        }

        // mods we mounted: state installed AND a pakFile name kept
        public static List<JObject> Installed(JObject game)
        {
            List<JObject> found = new List<JObject>();
            // A null game, a missing mods array or non-object entries all yield fewer mods, never
            // an error.
            List<object> mods = game == null ? null : game.Arr("mods");
            if (mods == null) return found;
            foreach (object o in mods)
            {
                JObject m = o as JObject;
                if (m != null && m.Str("state") == "installed" && m.Str("pakFile") != null)
                    found.Add(m);
            }
            return found;
        }

        // True when the log seen before is the last crash's own log (within a second)
        // and at most one backup was made after that crash.
        public static bool RepeatCrash(DateTime? lastCrashStartUtc, DateTime? seenBeforeUtc,
            int backupsAfterLastCrash)
        {
            if (lastCrashStartUtc == null || seenBeforeUtc == null) return false;
            // There is one second of tolerance either way: a crash log started at 12:00:00 matches
            // a seen log of 12:00:01 but not one of 12:00:02.
            if (Math.Abs((seenBeforeUtc.Value - lastCrashStartUtc.Value).TotalSeconds) > 1) return false;
            // Zero backups after the crash also counts as a repeat.
            return backupsAfterLastCrash <= 1;
        }

        // Only a log in State "ok"/"nopaklines" gets its mods sorted; otherwise the report
        // just carries the log's state. lastSeenStartUtc is the session last reported; a log
        // no newer than that is "seen".
        public static SessionReport Build(LogCheckResult log, JObject game, DateTime? lastSeenStartUtc)
        {
            SessionReport rep = new SessionReport();
            // Any other state returns at once, with no times, flags or mods filled in.
            if (log == null || (log.State != "ok" && log.State != "nopaklines"))
            {
                rep.State = log == null ? "nolog" : log.State;
                return rep;
            }
            rep.StartUtc = log.SessionStartUtc;
            rep.EndUtc = log.SessionEndUtc;
            rep.Truncated = log.Truncated;
            // A log that did not close normally is either Crashed (no exit lines) or CutShort
            // (exit began). A normal close leaves both false.
            rep.Crashed = !log.ClosedNormally && !log.PreExit;
            rep.CutShort = !log.ClosedNormally && log.PreExit;

            // There is one second of slack: with the last report at 10:00:00, a log starting at
            // 10:00:01 is still "seen". A missing time on either side never counts as seen.
            if (lastSeenStartUtc != null && rep.StartUtc != null &&
                rep.StartUtc.Value <= lastSeenStartUtc.Value.AddSeconds(1))
            {
                // A seen report keeps the times and exit flags set above but lists no mods.
                rep.State = "seen";
                return rep;
            }
            rep.State = "ok";
            rep.NoPakLines = log.State == "nopaklines";

            foreach (JObject m in Installed(game))
            {
                DateTime? stamped = CheckRows.ParseUtc(m.Str("installedUtc"));
                // A mod without a parsable install stamp, or a log without a start time, lands in
                // no list.
                if (stamped == null || rep.StartUtc == null) continue;
                // There are two seconds of slack: a mod stamped 2 s after the session start is
                // judged by this log, one stamped 3 s after is not.
                if (stamped.Value > rep.StartUtc.Value.AddSeconds(2)) continue;  // installed after the session started: the next log's business

                SessionMod sm = new SessionMod();
                sm.ModName = m.Str("modName");
                sm.PakFile = m.Str("pakFile");
                sm.ProjectId = m.Str("projectId");
                sm.Trial = m.Bool("trial", false);
                sm.InstalledUtc = m.Str("installedUtc");
                sm.TrialAsked = m.Long("trialAsked", 0);
                // Fresh means installed more than a second after the last reported session began.
                // With no earlier report, every mod is fresh.
                sm.Fresh = lastSeenStartUtc == null || stamped.Value > lastSeenStartUtc.Value.AddSeconds(1);
                LogModResult row = log.Mod(sm.PakFile);
                // A pak absent from the log gets "notinlog", which is filed under NotMounted
                // below.
                sm.Status = rep.NoPakLines ? "unknown" : (row == null ? "notinlog" : row.Status);

                if (sm.Status == "unknown") rep.Unknown.Add(sm);
                else if (sm.Status == "mounted" || sm.Status == "oddmount")
                {
                    // a pak opened from the mods folder is in the game, whatever its mount point
                    if (sm.Status == "oddmount")
                    {
                        Log.Info("after session: " + sm.PakFile + " was opened from the mods folder with an unusual mount point; counted as in the game");
                        sm.Status = "mounted";
                    }
                    rep.Mounted.Add(sm);
                }
                else if (sm.Status == "elsewhere") rep.Elsewhere.Add(sm);
                else rep.NotMounted.Add(sm);

                // Trials is filled in addition to the status list, never instead of it.
                if (sm.Trial) rep.Trials.Add(sm);
            }
            return rep;
        }
    }

    // ------------------------------------------------------------------ owners

    public static class Owners
    {
        public static string FieldOf(EditEntry e)
        {
            if (e == null) return null;
            // A fieldId stored on the raw entry wins over a catalog lookup by group and path. The
            // result is null when neither gives one.
            string id = e.Raw == null ? null : e.Raw.Str("fieldId");
            if (id != null) return id;
            FieldDef d = FieldCatalog.ByPath(e.Group, e.Path);
            return d == null ? null : d.Id;
        }

        // The weapon a magazine belongs to: the first visible, named weapon using it whose
        // name is its own; else the same-name ancestor of the first named one.
        public static Record MagazineWeapon(GameIndex gi, Record mag, string lang, bool defaultOnly)
        {
            if (gi == null || mag == null) return null;
            // Anything other than a magazine in ItemPrototypes has no weapon.
            if (mag.Group != "ItemPrototypes" || !Magazines.IsMagazine(gi, mag)) return null;
            Record sameHeld = null;
            foreach (Record w in Magazines.WeaponsUsing(gi, mag, defaultOnly))
            {
                if (w.Hidden) continue;
                if (w.NameUk == null && w.NameEn == null) continue;
                if (gi.SameNameAncestor(w, lang) == null) return w;    // a name SHARED with its base is never the subject
                // Only the first weapon that shares its name is kept. It stands in only when no
                // weapon has a name of its own.
                if (sameHeld == null) sameHeld = w;
            }
            if (sameHeld == null) return null;
            // The fallback answer is that weapon's same-name ancestor.
            return gi.SameNameAncestor(sameHeld, lang) ?? sameHeld;
        }

        // The record a change is judged by: the record itself when it is named (or a trader)
        // and not hidden; else the weapon for a magazine; else the nearest named record linking
        // to it, up to three steps away.
        public static Record Of(GameIndex gi, Record r, string lang)
        {
            return Of(gi, r, lang, null);
        }

        // fieldId "weapon.magazine" asks for the weapon the magazine fits first.
        public static Record Of(GameIndex gi, Record r, string lang, string fieldId)
        {
            if (r == null) return null;
            // This check comes before the own-name test, so even a named magazine resolves to its
            // weapon, though only among its default users.
            if (fieldId == "weapon.magazine")
            {
                Record w = MagazineWeapon(gi, r, lang, true);
                if (w != null) return w;
            }
            if ((r.NameUk != null || r.NameEn != null || r.Kind == "trader") && !r.Hidden) return r;

            if (r.Group == "ItemPrototypes" && Magazines.IsMagazine(gi, r))
            {
                // Default users are tried first (1), then any weapon that uses the magazine (0).
                for (int defaultOnly = 1; defaultOnly >= 0; defaultOnly--)
                {
                    Record w = MagazineWeapon(gi, r, lang, defaultOnly == 1);
                    if (w != null) return w;
                }
            }

            // This walks breadth-first over records linking to r, at most three steps out. The
            // seen set keeps cycles and r itself out.
            HashSet<int> seen = new HashSet<int>();
            seen.Add(r.Id);
            List<Record> frontier = new List<Record> { r };
            Record nameless = null;
            for (int depth = 0; depth < 3; depth++)
            {
                List<Record> next = new List<Record>();
                foreach (Record f in frontier)
                {
                    foreach (Record l in gi.LinkedFrom(f))
                    {
                        if (!seen.Add(l.Id)) continue;
                        bool thing = (l.NameUk != null || l.NameEn != null || l.Kind == "trader") && !l.Hidden;
                        // a name of its own wins at once, unless the record is of kind "other";
                        // otherwise the first named one of this step is kept
                        if (thing)
                        {
                            Record same = gi.SameNameAncestor(l, lang);
                            // A record with its own name and a kind other than "other" returns at
                            // once, before the rest of its step is looked at.
                            if (same == null && l.Kind != "other") return l;
                            nameless = nameless ?? l;
                        }
                        next.Add(l);
                    }
                }
                // Only after a full step does a shared-name or "other" record win, mapped to its
                // same-name ancestor when it has one.
                if (nameless != null) return gi.SameNameAncestor(nameless, lang) ?? nameless;
                frontier = next;
            }
            // Nothing named within three steps gives null.
            return null;
        }
    }
}
