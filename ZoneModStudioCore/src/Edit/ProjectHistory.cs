using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    // Every change kept in a mod's own folder, so undo and redo work after a restart too.
    //
    // One folder per mod, written beside the project file. Its name is the file's name with
    // ".history" on the end.
    //
    // The record of what happened is a log file, one line for each change, undo, redo, jump or
    // checkpoint, written as soon as it happens. It starts from a base file, which a later base
    // replaces once the log has grown too long.
    public sealed class ProjectHistory
    {
        public const string Suffix = ".history";
        public const string FirstBase = "base.json.gz";

        // The name of the current base is one of these, and no other name. A later base keeps the
        // number of the last act it folds in, so each step of the history has a base of its own to
        // come back to.
        private static readonly Regex BaseRx = new Regex(
            @"^base(-[0-9]{1,19})?\.json\.gz$", RegexOptions.CultureInvariant);

        // Any name Studio itself could have left, so that a folder holding only these may be
        // moved aside: one holding anything else is never ours to touch.
        private static readonly Regex OursRx = new Regex(
            @"^(log\.jsonl(\.tmp)?|base(-[0-9]{1,19})?\.json\.gz(\.tmp)?|blobs|checkpoints)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly List<HistoryAct> acts = new List<HistoryAct>();
        private readonly List<HistoryPoint> points = new List<HistoryPoint>();
        public readonly Project P;
        public readonly string Dir;
        public readonly DateTime OpenedUtc = DateTime.UtcNow;

        private Dictionary<string, List<object>> baseLists; // the state the base file holds
        private string baseName = FirstBase;                 // the file that holds it
        private int pos;
        private long seq;
        private bool started;

        private HistoryAct pending;      // last change, waiting to be merged with the next
        private Snapshot pendingBefore;

        // What opening the mod did with its history, for the log.
        public bool Restarted;
        public bool Repaired;       // the record was not quite right and has been mended
        public bool MigratedPoint;  // the starting point left by earlier work is in place
        public bool Off;            // history is off for this session
        public string Problem;      // why, said in the log

        // The folder beside the project file, with ".history" on the end.
        public static string DirFor(string projectFile)
        {
            return Path.GetFullPath(projectFile) + Suffix;
        }

        // The place mods kept their history in while this folder did not exist yet. A mod that
        // still has one is brought over on first open.
        public static string LegacyDirFor(string projectFile)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projectFile)), "history");
        }

        private string LogFile { get { return Path.Combine(Dir, "log.jsonl"); } }
        private string BaseFile { get { return Path.Combine(Dir, baseName); } }
        public string BaseName { get { return baseName; } }
        private string BlobDir { get { return Path.Combine(Dir, "blobs"); } }
        private string PointDir { get { return Path.Combine(Dir, "checkpoints"); } }
        private string PointIndex { get { return Path.Combine(PointDir, "index.json"); } }

        public bool Started { get { return started && !Off; } }
        public int Position { get { return pos; } }
        public int Count { get { return acts.Count; } }
        public bool CanUndo { get { return Started && pos > 0 && !P.ReadOnly; } }
        public bool CanRedo { get { return Started && pos < acts.Count && !P.ReadOnly; } }
        public IList<HistoryAct> Acts { get { return acts.AsReadOnly(); } }
        /// <summary>
        /// Null at the base (position 0), and for a position past the end.
        /// </summary>
        public HistoryAct Current { get { return pos <= 0 || pos > acts.Count ? null : acts[pos - 1]; } }
        public IList<HistoryPoint> Points { get { return points.AsReadOnly(); } }

        // ---- opening ----------------------------------------------------

        // A read-only mod gets a history that is never loaded; one whose folder cannot be read
        // or written turns history off for the session.
        public static ProjectHistory Open(Project p)
        {
            if (p == null || p.FilePath == null) return null;   // not one of ours
            ProjectHistory h = new ProjectHistory(p);
            // A read-only mod gets an object that never loads. Started stays false, so undo and
            // redo stay off.
            if (p.ReadOnly) return h;
            if (File.Exists(p.FilePath))
            {
                try
                {
                    h.AdoptLegacy();
                    h.Load();
                }
                catch (IOException e) { h.TurnOff(e.Message); }
                catch (UnauthorizedAccessException e) { h.TurnOff(e.Message); }
            }
            return h;
        }

        private ProjectHistory(Project p)
        {
            P = p;
            Dir = DirFor(p.FilePath);
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private Func<string, List<object>> ProjectLists()
        {
            return l => P.ListRaw(l, true);
        }

        private static Dictionary<string, List<object>> Copy(Snapshot s)
        {
            Dictionary<string, List<object>> lists = new Dictionary<string, List<object>>(StringComparer.Ordinal);
            foreach (string l in Snapshot.Lists) lists[l] = s.Rebuild(l);
            return lists;
        }

        // The state after the first upTo acts, built from the base without touching the project.
        private Snapshot Replay(int upTo)
        {
            Dictionary<string, List<object>> lists = new Dictionary<string, List<object>>(StringComparer.Ordinal);
            foreach (string l in Snapshot.Lists) lists[l] = new List<object>(baseLists[l]);
            for (int i = 0; i < upTo; i++) Apply(l => lists[l], acts[i].Deltas, forward: true);
            return Snapshot.Of(l => lists[l]);
        }

        public static void Apply(Func<string, List<object>> lists, List<HistoryDelta> deltas, bool forward)
        {
            if (forward)
            {
                foreach (HistoryDelta d in deltas) Step(lists(d.List), d, d.Before, d.After);
            }
            else
            {
                // Backward steps run in reverse order, with before and after swapped, so each
                // delta undoes onto the state its forward step left.
                for (int i = deltas.Count - 1; i >= 0; i--)
                {
                    HistoryDelta d = deltas[i];
                    Step(lists(d.List), d, d.After, d.Before);
                }
            }
        }

        // Takes out the item the delta names, found by its key where it has moved, and puts a
        // copy of the new one in: over an item with the same key, or else at the delta's index.
        private static void Step(List<object> arr, HistoryDelta d, JObject remove, JObject insert)
        {
            if (remove != null)
            {
                int i = d.I;
                // The stored index is tried first. If it is out of range or holds another key, the
                // item is searched for by key, because earlier steps may have moved it. If it is
                // not found at all, nothing is removed.
                if (i < 0 || i >= arr.Count || Snapshot.ItemKey(d.List, arr[i] as JObject) != d.Key)
                    i = arr.FindIndex(o => Snapshot.ItemKey(d.List, o as JObject) == d.Key);
                if (i >= 0) arr.RemoveAt(i);
            }
            if (insert != null)
            {
                // A deep copy by round-tripping through JSON. The delta's own object never enters
                // the list, so later edits to the list cannot change the record.
                JObject item = (JObject)Json.Parse(Json.Compact(insert));
                string key = Snapshot.ItemKey(d.List, item);
                int at = arr.FindIndex(o => Snapshot.ItemKey(d.List, o as JObject) == key);
                // An item with the same key is replaced in place rather than duplicated. This
                // keeps a replay from adding the same item twice.
                if (at >= 0) { arr[at] = item; return; }
                // The index is clamped to 0..Count. With 3 items and I = 7, the item goes in at 3.
                arr.Insert(Math.Max(0, Math.Min(d.I, arr.Count)), item);
            }
        }

        private JObject Head(string bn, string baseHash)
        {
            JObject o = new JObject();
            o["t"] = "head"; o["format"] = "zms-history"; o["formatVersion"] = 1;
            o["project"] = P.Id; o["base"] = bn; o["baseHash"] = baseHash;
            return o;
        }

        // A new record: the first base and a log holding only its head.
        private void Start(Snapshot initial)
        {
            Directory.CreateDirectory(Dir);
            baseName = FirstBase;
            WriteBase(initial, baseName);
            string tmp = LogFile + ".tmp";
            File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(Json.Compact(Head(baseName, initial.Hash)) + "\n"));
            // File.Replace needs an existing target, so the first write moves the temp file into
            // place instead. Either way the log appears whole or not at all.
            if (File.Exists(LogFile)) File.Replace(tmp, LogFile, null);
            else File.Move(tmp, LogFile);
            baseLists = Copy(initial);
            acts.Clear();
            pos = 0;
            started = true;
            LoadPoints();
        }

        private void WriteBase(Snapshot s, string name)
        {
            JObject o = new JObject();
            o["format"] = "zms-history-base";
            o["formatVersion"] = 1;
            JObject lists = new JObject();
            foreach (string l in Snapshot.Lists) lists[l] = s.Rebuild(l);
            o["lists"] = lists;
            WriteGz(Path.Combine(Dir, name), o);
        }

        private static void WriteGz(string file, JObject o)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            // The gzip stream is closed before the replace, which flushes its trailer. Replacing
            // earlier would install a truncated file.
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            using (GZipStream gz = new GZipStream(fs, CompressionLevel.Optimal))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Compact(o));
                gz.Write(bytes, 0, bytes.Length);
            }
            // The same temp-then-replace pattern as the log. A reader never sees a half-written
            // gzip under the real name.
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        private static JObject ReadGz(string file)
        {
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            using (StreamReader r = new StreamReader(gz, new UTF8Encoding(false, true)))
                return Json.ParseObject(r.ReadToEnd());
        }

        private static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // First use after moving from the shared folder to one beside the file. The old folder
        // is moved only when its head names this project.
        private void AdoptLegacy()
        {
            string legacy = LegacyDirFor(P.FilePath);
            // An existing folder beside the file always wins over the shared one.
            if (Directory.Exists(Dir)) return;         // this mod already has one
            if (!Directory.Exists(legacy)) return;     // nothing of theirs there
            JObject head = HeadOf(Path.Combine(legacy, "log.jsonl"));
            // The shared folder moves only if its head names this project's id, so another mod's
            // history stays where it is.
            if (head == null || head.Str("project") != P.Id) return;
            Directory.Move(legacy, Dir);
            Log.Info("history of " + P.ModName + " moved from the shared folder to "
                + Path.GetFileName(Dir));
        }

        // Studio is up, but it will not use or write any of the history. The file on disk is
        // left alone, so the next run can still make use of it, and the studio still saves the
        // project whenever a change is made.
        private void TurnOff(string why)
        {
            Off = true;
            started = false;
            acts.Clear();
            points.Clear();
            pos = 0;
            pending = null;
            pendingBefore = null;
            Problem = "history is off for this session: " + why;
            Log.Warn("history of " + P.ModName + " is off until the mod is opened again: " + why);
        }

        // The head line of a log, if it is the head of a Studio history; null otherwise.
        public static JObject HeadOf(string log)
        {
            try
            {
                if (!File.Exists(log)) return null;
                string first;
                using (StreamReader r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false)))
                    first = r.ReadLine();
                JObject h = string.IsNullOrEmpty(first) ? null : Json.ParseObject(first);
                return h != null && h.Str("t") == "head" && h.Str("format") == "zms-history" ? h : null;
            }
            catch (Exception) { return null; }
        }

        // True when every entry in the folder has a name Studio itself writes.
        public static bool OnlyOurs(string dir)
        {
            foreach (string e in Directory.GetFileSystemEntries(dir))
                if (!OursRx.IsMatch(Path.GetFileName(e))) return false;
            return true;
        }

        private void MoveAside()
        {
            // For example: "Mod.zms.history.old-20240102-030405", then "-2", "-3" and so on while
            // that name is taken.
            string dest = Dir + ".old-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",
                CultureInfo.InvariantCulture);
            string stem = dest;
            int n = 2;
            while (Directory.Exists(dest))
                dest = stem + "-" + n++.ToString(CultureInfo.InvariantCulture);
            Directory.Move(Dir, dest);
            Log.Info("history folder moved aside to " + Path.GetFileName(dest));
        }

        private void Load()
        {
            started = false;
            acts.Clear();
            pos = 0;
            seq = 0;
            baseName = FirstBase;

            if (!File.Exists(LogFile))
            {
                // A folder without a log that holds only names Studio writes is moved aside and
                // started again; one holding anything else is kept whole and history is off.
                if (Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length > 0)
                {
                    // A folder with files Studio did not write is never moved, and history stays
                    // off for the session.
                    if (!OnlyOurs(Dir)) { TurnOff("the folder " + Path.GetFileName(Dir)
                        + " holds files Studio did not write"); return; }
                    MoveAside();
                }
                StartFresh();
                return;
            }

            string[] lines = File.ReadAllText(LogFile, new UTF8Encoding(false)).Split('\n');
            int n = lines.Length;
            // A log that ends in a newline splits into one empty last piece. It is dropped here so
            // it is not read as a torn line.
            if (n > 0 && lines[n - 1].Length == 0) n--;

            // The head names the format, the project and the base. A history of another project
            // is moved aside; a bad base name restarts the record.
            JObject head = null;
            try { head = n > 0 ? Json.ParseObject(lines[0]) : null; }
            catch (FormatException) { head = null; }
            if (head == null || head.Str("t") != "head" || head.Str("format") != "zms-history")
            {
                if (!OnlyOurs(Dir))
                { TurnOff("the folder " + Path.GetFileName(Dir) + " is not a Studio history"); return; }
                Problem = "no head line";
                Restart();
                return;
            }
            // A log of another project is kept aside, not deleted, and a new record begins.
            if (head.Str("project") != P.Id)
            {
                MoveAside();
                StartFresh();
                return;
            }
            // A head without a base name means the first base.
            string bn = head.Str("base") ?? FirstBase;
            if (!BaseRx.IsMatch(bn))
            {
                Problem = "ZMS-E37 bad base name";
                Restart();
                return;
            }
            baseName = bn;

            // The base, read whole: the actions are replayed over it in order.
            string expectBase;
            try
            {
                JObject snap = ReadGz(BaseFile).Obj("lists");
                baseLists = new Dictionary<string, List<object>>(StringComparer.Ordinal);
                foreach (string l in Snapshot.Lists) baseLists[l] = snap == null
                    ? new List<object>() : snap.Arr(l) ?? new List<object>();
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException
                || (!(e is IOException) && !(e is UnauthorizedAccessException)))
            {
                Problem = "ZMS-E37 base unreadable: " + e.Message;
                Restart();
                return;
            }
            expectBase = Snapshot.Of(l => baseLists[l]).Hash;

            // Replay the log. Each line appends one action, moves back or forward a step, moves to
            // a point, or notes that a checkpoint was made. A line that cannot be read or replayed
            // stops the replay there.
            started = true;
            bool cut = false;
            for (int i = 1; i < n; i++)
            {
                try { ReplayLine(Json.ParseObject(lines[i])); }
                catch (Exception e) when (!(e is IOException) && !(e is UnauthorizedAccessException))
                {
                    cut = true;
                    // Only a bad final line counts as torn, since it can be half-written when a
                    // run stops mid-append. A bad line anywhere else is damage and is reported.
                    // Either way cut is set, so the log is rewritten without the bad line.
                    if (i == n - 1) Log.Info("history: the last line of the log was torn and is ignored");
                    else
                    {
                        Problem = "ZMS-E37 line " + (i + 1) + ": " + e.Message;
                        Log.Warn("history damaged (E37): replay stops at line " + (i + 1) + ": " + e.Message);
                    }
                    break;
                }
            }

            // The head says which state the base should hold. Where the base file holds another,
            // the base may already hold the first acts of the log: those are skipped if found
            // before the position, and otherwise the record restarts.
            string baseHash = head.Str("baseHash");
            // A missing baseHash skips this check, so a head without one is taken as it stands.
            if (baseHash != null && baseHash != expectBase)
            {
                // The newest act whose result equals the base file's state marks how far the base
                // already reaches. Search runs from the end so the furthest such act wins.
                int cut0 = -1;
                for (int i = acts.Count - 1; i >= 0; i--)
                    if (acts[i].H1 == expectBase) { cut0 = i; break; }
                // If no act reaches that state, or the match is at or past the position, the
                // position would fall before the base, which cannot be undone to. So the record
                // restarts.
                if (cut0 < 0 || cut0 >= pos)
                {
                    Problem = "ZMS-E37 the base does not match the log";
                    started = false;
                    Restart();
                    return;
                }
                // For example, a match at index 2 means the base already holds acts 0 to 2. Three
                // acts are removed, and a position of 5 becomes 2.
                acts.RemoveRange(0, cut0 + 1);
                pos -= cut0 + 1;
                cut = true;
                Repaired = true;
                Log.Warn("history (E37): the base already held the first "
                    + (cut0 + 1) + " act(s) of the log; they are skipped");
            }

            // Writes the log again over the current base once anything was cut or skipped. Without
            // this the next open would meet the same bad line or the same skipped acts.
            if (cut) RewriteLog(0, baseName, expectBase);
            CleanBases();
            LoadPoints();

            // The state at the position replayed, set against the project: where they differ,
            // the difference is recorded as a change made outside Studio.
            Snapshot rep = Replay(pos);
            Snapshot disk = Snapshot.Of(P);
            // Edits made to the project file while Studio was closed show up as a hash mismatch
            // here. They become one "external" act, so undo can take them back.
            if (rep.Hash != disk.Hash)
            {
                HistoryAct back = new HistoryAct { Seq = ++seq, Utc = Now(), Type = "external",
                    Deltas = Snapshot.Diff(rep, disk), H0 = rep.Hash, H1 = disk.Hash,
                    LastAt = DateTime.UtcNow };
                back.Args["n"] = back.Changed;
                // Anything later in the log cannot be applied on top of what is now there.
                if (pos < acts.Count) { acts.RemoveRange(pos, acts.Count - pos); }
                acts.Add(back);
                pos = acts.Count;
                Write(back);
                Repaired = true;
                Log.Info("history: the project file differs from the history; "
                    + back.Changed + " change(s) recorded as made outside Studio");
            }
            MaybeCompact();
        }

        // Remove any other base the folder still has. Compaction does this itself, but one
        // left by an interrupted compaction is removed here. The current base is never touched.
        private void CleanBases()
        {
            try
            {
                foreach (string f in Directory.GetFiles(Dir, "base*.json.gz"))
                {
                    string b = Path.GetFileName(f);
                    // Compared without case, because names on a case-insensitive file system may
                    // differ only in case from the one the head holds.
                    if (BaseRx.IsMatch(b) && !string.Equals(b, baseName, StringComparison.OrdinalIgnoreCase))
                        TryDelete(f);
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // What one line in the log is to the replay. Throws a FormatException if the line does
        // not fit the record replayed so far.
        private void ReplayLine(JObject o)
        {
            string t = o.Str("t");
            long s = o.Long("seq", 0);
            if (s > seq) seq = s;
            switch (t)
            {
                case "act":
                    HistoryAct a = new HistoryAct { Seq = s, Utc = o.Str("utc"), Type = o.Str("a"),
                        Args = o.Obj("args") ?? new JObject(), H0 = o.Str("h0"),
                        H1 = o.Str("h1"), FromLog = true };
                    List<object> deltas = o.Arr("d");
                    if (o.Str("blob") != null)
                    {
                        // The name is checked, so a crafted line cannot lead the read out of the
                        // history folder.
                        string name = o.Str("blob");
                        // Only digits are accepted, 1 to 19 of them, the length of a long, so the
                        // name cannot hold a path separator or "..".
                        if (!Regex.IsMatch(name, @"^[0-9]{1,19}$")) throw new FormatException("bad blob name");
                        string bf = Path.Combine(BlobDir, name + ".json.gz");
                        if (!File.Exists(bf)) throw new FormatException("blob " + name + " is missing");
                        deltas = ReadGz(bf).Arr("d");
                    }
                    if (deltas == null) throw new FormatException("act without deltas");
                    // Acts past the position are dropped, as a new change drops them.
                    foreach (object d in deltas) a.Deltas.Add(HistoryDelta.From((JObject)d));
                    // A logged act after an undo discards the redo tail, exactly as Commit did
                    // when the act was made. The replay then ends with the same list.
                    if (pos < acts.Count) acts.RemoveRange(pos, acts.Count - pos);
                    acts.Add(a);
                    pos = acts.Count;
                    break;
                case "undo":
                    // The "of" number has to match the act at the position. A mismatch means the
                    // log and the replay disagree, and the replay stops.
                    if (pos == 0 || acts[pos - 1].Seq != o.Long("of", 0))
                        throw new FormatException("undo of an act that is not current");
                    pos--;
                    break;
                case "redo":
                    if (pos >= acts.Count || acts[pos].Seq != o.Long("of", 0))
                        throw new FormatException("redo of an act that is not next");
                    pos++;
                    break;
                case "jump":
                    long to = o.Long("to", 0);
                    // A jump to 0 means the base itself, before any act.
                    if (to == 0) { pos = 0; break; }
                    int k = acts.FindIndex(x => x.Seq == to);
                    if (k < 0) throw new FormatException("jump to an unknown act");
                    pos = k + 1;
                    break;
                case "cp":
                    break;              // nothing in the replay is about a point that was made
                default:
                    throw new FormatException("unknown line type " + t);
            }
        }

        private void StartFresh()
        {
            Start(Snapshot.Of(P));
            // A mod last saved by a 0.1 studio with changes in it gets a starting point once.
            if (P.Format < 2 && (P.Data.Str("studioVersion") ?? "").StartsWith("0.1", StringComparison.Ordinal)
                && P.EditCount > 0)
            {
                Make("migrate", null, null, null);
                MigratedPoint = true;
            }
        }

        private void Restart()
        {
            Log.Warn("history restarts (E37): " + Problem);
            if (Directory.Exists(Dir)) MoveAside();
            Start(Snapshot.Of(P));
            Restarted = true;
        }

        // Appends one line, and waits until it is written to disk.
        private void AppendLine(JObject o)
        {
            Directory.CreateDirectory(Dir);
            byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Compact(o) + "\n");
            using (FileStream fs = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) asks the OS to push the bytes to disk, not just out of the stream. A
                // line that has returned survives a crash.
                fs.Flush(true);
            }
        }

        private JObject ActLine(HistoryAct a, bool writeBlob)
        {
            JObject o = new JObject();
            o["t"] = "act";
            o["seq"] = a.Seq;
            o["utc"] = a.Utc;
            o["a"] = a.Type;
            o["args"] = a.Args;
            List<object> arr = new List<object>();
            foreach (HistoryDelta d in a.Deltas) arr.Add(d.ToJson());
            // For example, with BlobOver at 2000, an act of 2001 deltas goes to
            // blobs/<seq>.json.gz, and the log line carries only the name and the count "n".
            if (a.Deltas.Count > BlobOver)
            {
                // Too many deltas to hold inline: they go to a blob named by the act's number.
                string name = a.Seq.ToString(CultureInfo.InvariantCulture);
                string bf = Path.Combine(BlobDir, name + ".json.gz");
                // When the log is rewritten, writeBlob is false and an existing blob is reused
                // rather than written again. A blob is written only if it is missing.
                if (writeBlob || !File.Exists(bf))
                {
                    JObject b = new JObject(); b["seq"] = a.Seq; b["d"] = arr;
                    WriteGz(bf, b);
                }
                o["blob"] = name; o["n"] = a.Deltas.Count;
            }
            else o["d"] = arr;
            o["h0"] = a.H0;
            o["h1"] = a.H1;
            return o;
        }

        private void Write(HistoryAct a)
        {
            AppendLine(ActLine(a, true));
            a.FromLog = true;
        }

        // ---- recording a change ------------------------------------------

        // Taken before a change is made. Commit sets this state against the one taken when the
        // change is made, so any number of edits between the two are one entry.
        public Snapshot Begin() { return Snapshot.Of(P); }

        private void SaveBack(Snapshot state)
        {
            state.RestoreInto(P);
            try { P.Save(null); } catch (Exception e)
            { Log.Warn("the project was not saved back after a failed history step: " + e.Message); }
        }

        // mergeKey decides what belongs to the same step: changes with the same key made within
        // MergeSeconds of each other are one entry.
        public HistoryAct Commit(Snapshot before, string type, JObject args, string mergeKey = null)
        {
            Snapshot after = Snapshot.Of(P);
            // An edit that changed nothing records nothing and returns null.
            if (after.Hash == before.Hash) return null;
            Discarded = 0;
            BranchMade = null;
            // With history off the project is still saved. The act returned has no Seq and is
            // never placed in the list.
            if (Off)
            {
                // The project is still saved; the record is not touched.
                P.Save(null);
                return new HistoryAct { Type = type, Args = args ?? new JObject(),
                    Utc = Now(), H0 = before.Hash, H1 = after.Hash, LastAt = DateTime.UtcNow };
            }
            P.Save(null);
            DateTime now = DateTime.UtcNow;
            try
            {
                // A record begun here starts from the state before this edit, so the edit itself
                // is undoable.
                if (!started) Start(before);
                // Merging needs all of these: the same key, within MergeSeconds of the last merge,
                // nothing undone since, and the pending act still last. Otherwise the pending act
                // is written and a new act begins.
                if (mergeKey != null && pending != null && pending.MergeKey == mergeKey &&
                    (now - pending.LastAt).TotalSeconds < MergeSeconds &&
                    pos == acts.Count && pos > 0 && acts[pos - 1] == pending)
                {
                    // The deltas are rebuilt from the state before the first edit of the run, so
                    // the merged act spans the whole run.
                    pending.Deltas = Snapshot.Diff(pendingBefore, after);
                    pending.H1 = after.Hash; pending.LastAt = now;
                    JObject keptOld = pending.Args;
                    pending.Args = args ?? new JObject();
                    // The "old" argument of the first edit is kept across the merge. The run's act
                    // then names the value before the run began, not the one before its last edit.
                    if (keptOld != null && keptOld.Has("old")) pending.Args["old"] = keptOld["old"];
                    return pending;
                }
                Flush();
            }
            catch (Exception)
            {
                // The project was already saved with the edit in it, so a failure here writes the
                // before state back.
                SaveBack(before);     // the edit is to go: do not leave it in
                throw;
            }
            // If a change cannot be recorded, it is taken back out of the project and the record
            // is left as it was.
            int keepPos = pos; long keepSeq = seq;
            List<HistoryAct> undone = null;
            HistoryAct act = null;
            try
            {
                if (pos < acts.Count)
                {
                    int dropping = acts.Count - pos;
                    // Undone steps are dropped by a new change; when there are many, their state
                    // is kept as a point first.
                    if (dropping >= BranchPoint) BranchMade = MakeBranchPoint();
                    undone = acts.GetRange(pos, dropping);
                    acts.RemoveRange(pos, dropping);
                    Discarded = dropping;
                }
                act = new HistoryAct { Seq = ++seq, Utc = Now(), Type = type,
                    Args = args ?? new JObject(), Deltas = Snapshot.Diff(before, after),
                    H0 = before.Hash, H1 = after.Hash, MergeKey = mergeKey, LastAt = now };
                acts.Add(act); pos = acts.Count;
                // A mergeable act stays in memory until Flush, so a run of typing is one line in
                // the log.
                if (mergeKey != null) { pending = act; pendingBefore = before; }
                else Write(act);
            }
            catch (Exception)
            {
                if (act != null) acts.Remove(act);
                if (undone != null) acts.AddRange(undone);
                if (act != null && pending == act) { pending = null; pendingBefore = null; }
                pos = keepPos; seq = keepSeq; Discarded = 0;
                SaveBack(before);     // the edit is to go, failed or not: do not leave it in
                throw;
            }
            // A pending act is not compacted yet: compaction would write a log without it. It is
            // compacted once it is flushed.
            if (mergeKey == null) MaybeCompact();
            return act;
        }

        // Writes the change that was waiting to be merged with the next one.
        public void Flush()
        {
            if (pending == null) return;
            HistoryAct p = pending; Snapshot b = pendingBefore;
            pending = null; pendingBefore = null;
            // A pending act that a later step has already dropped from the list is not written.
            if (!acts.Contains(p)) return;
            // On a failed write the act is put back as pending, so a later Flush can try again.
            try { Write(p); } catch (Exception) { pending = p; pendingBefore = b; throw; }
            MaybeCompact();
        }

        public bool HasPending { get { return pending != null; } }

        private JObject StepLine(string t)
        {
            JObject o = new JObject(); o["t"] = t; o["seq"] = ++seq; o["utc"] = Now(); return o;
        }

        public HistoryAct Undo()
        {
            Flush();
            if (!CanUndo) return null;
            HistoryAct a = acts[pos - 1];
            Snapshot state = Snapshot.Of(P);
            int pos0 = pos; long seq0 = seq;
            try
            {
                // The reversed deltas go straight into the project's raw lists. Invalidate then
                // clears whatever the project derived from them.
                Apply(ProjectLists(), a.Deltas, forward: false);
                P.Invalidate();
                P.Save(null);
                // The position moves only after the project is saved, and the log line is written
                // after that. A crash between them leaves a log one step behind the file, which
                // Load then records as an external change.
                pos--;
                JObject o = StepLine("undo");
                o["of"] = a.Seq;            // the step a replay must find where it is
                o["h1"] = a.H0;             // the state this leaves
                AppendLine(o);
            }
            catch (Exception)
            {
                // A step stands whole or not at all: the project is put back the way it was.
                pos = pos0; seq = seq0;
                SaveBack(state);
                throw;
            }
            return a;
        }

        public HistoryAct Redo()
        {
            Flush();
            if (!CanRedo) return null;
            HistoryAct a = acts[pos];
            Snapshot state = Snapshot.Of(P);
            int pos0 = pos; long seq0 = seq;
            try
            {
                Apply(ProjectLists(), a.Deltas, forward: true);
                P.Invalidate();
                P.Save(null);
                pos++;
                JObject o = StepLine("redo");
                o["of"] = a.Seq;
                o["h1"] = a.H1;
                AppendLine(o);
            }
            catch (Exception)
            {
                pos = pos0; seq = seq0;
                SaveBack(state);
                throw;
            }
            return a;
        }

        public bool JumpTo(int target)
        {
            Flush();
            if (!Started || target < 0 || target > acts.Count || target == pos || P.ReadOnly) return false;
            Snapshot state = Snapshot.Of(P);
            int pos0 = pos; long seq0 = seq;
            try
            {
                int p = pos;
                // Only one of these two loops runs. It walks back by undoing, or forward by
                // redoing, one act at a time.
                for (; p > target; p--) Apply(ProjectLists(), acts[p - 1].Deltas, forward: false);
                for (; p < target; p++) Apply(ProjectLists(), acts[p].Deltas, forward: true);
                P.Invalidate();
                P.Save(null);
                // Acts past the new position stay in the list for redo.
                pos = p;
                JObject o = StepLine("jump");
                // The target is logged by act number, not index, because compaction shifts indexes
                // but keeps numbers.
                o["to"] = pos == 0 ? 0 : acts[pos - 1].Seq;
                o["h1"] = Snapshot.Of(P).Hash;
                AppendLine(o);
            }
            catch (Exception)
            {
                pos = pos0; seq = seq0;
                SaveBack(state);
                throw;
            }
            return true;
        }

        public int IndexOfSeq(long s) { return acts.FindIndex(a => a.Seq == s); }

        public static int MaxActs = 1000;
        /// <summary>
        /// 64 MiB, written as 64 shifted left by 20 bits.
        /// </summary>
        public static long MaxBytes = 64L << 20;
        public static int BlobOver = 2000;
        public static double MergeSeconds = 1.0;
        public static int KeepAuto = 20;
        public static int KeepInstall = 10;
        public static int BranchPoint = 10;     // this many undone acts get a point before they are dropped

        // The log starts at the first base; a later base replaces it once the log has grown past
        // the cap.

        private void MaybeCompact()
        {
            // This does nothing while a change is pending, or before a record exists.
            if (!started || Off || pending != null) return;
            long size = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            // Down to three quarters of the cap, not to it: otherwise every single act from the
            // cap onwards compacts again.
            int keep = Math.Max(1, MaxActs * 3 / 4);
            int n = acts.Count > MaxActs ? acts.Count - keep : 0;
            // A log over MaxBytes (64 MiB) folds at least half of the acts, whatever the count.
            if (size > MaxBytes) n = Math.Max(n, acts.Count / 2);
            // Only acts at or before the position can go into a base: acts waiting for redo must
            // stay in the list.
            n = Math.Min(n, pos);
            if (n <= 0) return;

            // A new base never takes the current base's name.
            string first = "base-" + acts[n - 1].Seq.ToString(CultureInfo.InvariantCulture) + ".json.gz";
            // The name comes from the last folded act's number, so it matches the current base
            // only if nothing new has been folded. Writing over the base in use is avoided that
            // way.
            if (string.Equals(first, baseName, StringComparison.OrdinalIgnoreCase)) return;

            // The state at the new base is the one at the old base with the first n acts
            // replayed over it, never the current project.
            Snapshot at = Replay(n);

            // The new base and the rewritten log go in first; the old base is removed only once
            // the log names the new one.
            bool logged = false;
            try { WriteBase(at, first); RewriteLog(n, first, at.Hash); logged = true; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // If the log already names the new base, the compaction stands; otherwise the
                // new base is removed and the old one stays.
                JObject head = HeadOf(LogFile);
                // File.Replace can throw after the log is already in place. So the head on disk
                // decides whether the compaction happened.
                logged = head != null && head.Str("base") == first;
                if (!logged) { TryDelete(Path.Combine(Dir, first));
                    Log.Warn("history compaction skipped: " + e.Message); return; }
            }
            if (!logged) return;

            List<HistoryAct> moved = acts.GetRange(0, n);
            string oldBase = baseName;
            acts.RemoveRange(0, n);
            pos -= n;
            baseLists = Copy(at);
            baseName = first;
            // The old base is removed only now that both memory and the log name the new one. A
            // crash before this leaves a stray base, which CleanBases removes.
            TryDelete(Path.Combine(Dir, oldBase));   // now both files agree on its name
            // Blobs of folded acts are no longer named by any line, so they go too.
            foreach (HistoryAct a in moved)
                TryDelete(Path.Combine(BlobDir, a.Seq.ToString(CultureInfo.InvariantCulture) + ".json.gz"));
            Log.Info("history compacted: " + n + " old act(s) folded into " + first);
        }

        // The log with everything from act `from` onward transcribed again, over `bn`, and
        // with the current position named again where it falls within the rewritten part.
        // Acts before `from` fall away, folded into the base.
        private void RewriteLog(int from, string bn, string baseHash)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Json.Compact(Head(bn, baseHash))).Append('\n');
            int kept = 0;
            for (int i = from; i < acts.Count; i++)
            {
                // Acts from the pending one on are not written: the pending act is appended on its
                // own when flushed.
                if (acts[i] == pending) break;   // not one filed away on the log yet
                sb.Append(Json.Compact(ActLine(acts[i], false))).Append('\n');
                kept++;
            }
            // If the position falls before the end of the written acts, a jump line is added.
            // Otherwise the replay would end at the last act. For example, from = 0, 5 acts kept
            // and pos 3 gives a jump to the third act's number.
            if (pos < from + kept)
            {
                JObject o = StepLine("jump");
                // A position at or before the fold point means the base itself, which the jump
                // line writes as 0.
                o["to"] = pos <= from ? 0 : acts[pos - 1].Seq;
                sb.Append(Json.Compact(o)).Append('\n');
            }
            string tmp = LogFile + ".tmp";
            File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(sb.ToString()));
            File.Replace(tmp, LogFile, null);
        }

        // ---- checkpoints -------------------------------------------------

        private void LoadPoints()
        {
            points.Clear();
            if (!File.Exists(PointIndex)) return;
            try
            {
                JObject o = Json.ReadFile(PointIndex);
                foreach (object e in o.Arr("points") ?? new List<object>())
                    points.Add(HistoryPoint.From((JObject)e));
            }
            catch (Exception e) { Log.Warn("checkpoint index unreadable: " + e.Message); }
        }

        private void SavePoints()
        {
            Directory.CreateDirectory(PointDir);
            JObject o = new JObject(); o["format"] = "zms-checkpoints"; o["formatVersion"] = 1;
            List<object> arr = new List<object>();
            foreach (HistoryPoint p in points) arr.Add(p.ToJson());
            o["points"] = arr;
            string file = PointIndex + ".tmp";
            File.WriteAllBytes(file, Json.WriteBytes(o));
            if (File.Exists(PointIndex)) File.Replace(file, PointIndex, null);
            else File.Move(file, PointIndex);
        }

        private string NextPointId()
        {
            // A point is called c0001 and so on. Its number is found from the points on the
            // record and from the files in the folder, because one can exist without the other.
            int hi = 0;
            foreach (HistoryPoint p in points)
                if (p.Id != null && p.Id.Length > 1 && int.TryParse(p.Id.Substring(1),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i > hi) hi = i;
            if (Directory.Exists(PointDir))
                foreach (string f in Directory.GetFiles(PointDir, "c*.json.gz"))
                {
                    // For "c0003.json.gz" this leaves "0003". A file whose name has no dot would
                    // throw here.
                    string name = Path.GetFileName(f).Substring(1);
                    name = name.Substring(0, name.IndexOf('.'));
                    if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i > hi) hi = i;
                }
            // With hi at 12 this gives "c0013". Past 9999 the number simply grows longer, as in
            // "c10000".
            return "c" + (++hi).ToString("0000", CultureInfo.InvariantCulture);
        }

        // The edits hash a project would have with a given state in it, without touching the
        // project: only the edits list is swapped, in a shallow copy.
        private string EditsHashOf(Snapshot s)
        {
            JObject root = new JObject();
            foreach (string k in P.Data.Keys) root[k] = P.Data[k];
            root["edits"] = s.Rebuild("edits");
            // A throwaway Project holds the same top-level values, but with the snapshot's edits.
            // P is never changed.
            return new Project { Data = root }.EditsHash();
        }

        // Keeps the state at the end of the undone steps as a point before a new change drops
        // them.
        private HistoryPoint MakeBranchPoint()
        {
            // The state at the end of every act, the one the undone steps led to.
            Snapshot at = Replay(acts.Count);
            HistoryPoint p = Store("branch", null, at, EditsHashOf(at),
                acts[acts.Count - 1].Seq, null, null);
            Log.Info("checkpoint " + p.Id + " (branch) keeps " + (acts.Count - pos)
                + " undone step(s) before a new change replaces them");
            return p;
        }

        // Writes a point's content, adds it to the index and notes it in the log.
        private HistoryPoint Store(string reason, string label, Snapshot s, string editsHash,
            long atSeq, JObject install, JObject game)
        {
            HistoryPoint p = new HistoryPoint
            {
                Id = NextPointId(), Label = label, Reason = reason, Utc = Now(),
                StateHash = s.Hash, EditsHash = editsHash,
                AtSeq = atSeq, Install = install, Game = game,
                StudioVersion = "0.2.3-beta",
                Edits = s.CountOf("edits"), Disabled = s.CountOf("disabledEdits")
            };
            JObject body = p.ToJson();
            body["format"] = "zms-checkpoint"; body["formatVersion"] = 1;
            foreach (string l in Snapshot.Lists) body[l] = s.Rebuild(l);
            WriteGz(Path.Combine(PointDir, p.Id + ".json.gz"), body);
            points.Add(p);
            Prune();
            SavePoints();
            JObject cp = StepLine("cp"); cp["utc"] = p.Utc; cp["cp"] = p.Id;
            AppendLine(cp);
            return p;
        }

        public HistoryPoint Make(string reason, string label, JObject install, JObject game)
        {
            if (Off || P.ReadOnly || P.FilePath == null || !File.Exists(P.FilePath)) return null;
            Flush();                         // the state a point is made of is what is actually in the project
            Snapshot s = Snapshot.Of(P);
            if (!started) Start(s);
            // A point made over a state that is already where the record is, with the same
            // reason, is not made twice running: the install facts are refreshed instead.
            HistoryPoint last = points.Count > 0 ? points[points.Count - 1] : null;
            // Manual points are always made, even twice in a row over the same state.
            if (last != null && last.StateHash == s.Hash && last.Reason == reason && reason != "manual")
            {
                if (install != null) { last.Install = install; last.Utc = Now(); SavePoints(); }
                return last;
            }
            HistoryPoint p = Store(reason, label, s, P.EditsHash(),
                pos > 0 ? acts[pos - 1].Seq : 0, install, game);
            Log.Info("checkpoint " + p.Id + " (" + reason + ") with " + p.Edits + " change(s)");
            return p;
        }

        // Automatic and install points past their caps go, oldest first; manual points are
        // kept, and so is an install point whose edits hash is ProtectEditsHash.
        public string ProtectEditsHash;
        public int Discarded;
        public HistoryPoint BranchMade;

        public void Prune()
        {
            List<HistoryPoint> auto = new List<HistoryPoint>(), install = new List<HistoryPoint>();
            foreach (HistoryPoint p in points) if (!p.Manual)
                { if (p.Reason == "install") install.Add(p); else auto.Add(p); }
            List<HistoryPoint> drop = new List<HistoryPoint>();
            // Points are appended in time order, so the first ones beyond the cap are the oldest.
            // For example, 23 automatic points with KeepAuto at 20 drops the first 3.
            for (int i = 0; i < auto.Count - KeepAuto; i++) drop.Add(auto[i]);
            for (int i = 0; i < install.Count - KeepInstall; i++) drop.Add(install[i]);
            foreach (HistoryPoint p in drop)
            {
                // A protected install point stays even though it is over the cap, so the count may
                // stay above KeepInstall.
                if (ProtectEditsHash != null && p.Reason == "install"
                    && p.EditsHash == ProtectEditsHash) continue;
                points.Remove(p);
                TryDelete(Path.Combine(PointDir, p.Id + ".json.gz"));
            }
        }

        public HistoryPoint Point(string id) { return points.Find(p => p.Id == id); }

        public JObject Content(string id)
        {
            // The id has to be "c" and digits before it becomes part of a path, so it cannot reach
            // outside the checkpoints folder.
            if (id == null || !Regex.IsMatch(id, "^c[0-9]{1,9}$")) return null;
            string f = Path.Combine(PointDir, id + ".json.gz");
            return File.Exists(f) ? ReadGz(f) : null;
        }

        public bool Delete(string id)
        {
            HistoryPoint p = Point(id);
            // Only manual points can be deleted here; the others go only by pruning.
            if (p == null || !p.Manual) return false;
            points.Remove(p); SavePoints();
            TryDelete(Path.Combine(PointDir, id + ".json.gz"));
            return true;
        }

        public bool Rename(string id, string label)
        {
            HistoryPoint p = Point(id);
            if (p == null || string.IsNullOrWhiteSpace(label)) return false;
            p.Label = label.Trim(); SavePoints(); return true;
        }

        // The latest install point made with these edits.
        public HistoryPoint InGame(string editsHash)
        {
            if (editsHash == null) return null;
            for (int i = points.Count - 1; i >= 0; i--)
                if (points[i].Reason == "install" && points[i].EditsHash == editsHash) return points[i];
            return null;
        }

        // ---- compare and restore ------------------------------------------

        // A point's content, set against the project as it is now: which items are new, which
        // are gone, and which have changed.
        public Snapshot PointState(string id)
        {
            JObject o = Content(id);
            if (o == null) return null;
            return Snapshot.Of(l => o.Arr(l) ?? new List<object>());
        }

        public List<PointDiff> Compare(string id)
        {
            List<PointDiff> outp = new List<PointDiff>();
            JObject o = Content(id);
            if (o == null) return outp;
            // Only these two lists are compared, and an item counts as changed only by its "value"
            // or "anchor".
            foreach (string l in new[] { "edits", "disabledEdits" })
            {
                Dictionary<string, JObject> then = new Dictionary<string, JObject>(StringComparer.Ordinal);
                List<string> keys = new List<string>();
                foreach (object e in o.Arr(l) ?? new List<object>())
                {
                    string k = Snapshot.ItemKey(l, (JObject)e);
                    then[k] = (JObject)e; keys.Add(k);
                }
                Dictionary<string, JObject> now = new Dictionary<string, JObject>(StringComparer.Ordinal);
                foreach (object e in P.Data.Arr(l) ?? new List<object>())
                {
                    string k = Snapshot.ItemKey(l, (JObject)e);
                    now[k] = (JObject)e;
                    if (!then.ContainsKey(k)) outp.Add(new PointDiff { Group = "added", List = l, Key = k, Now = (JObject)e });
                }
                foreach (string k in keys)
                {
                    if (!now.TryGetValue(k, out JObject n)) { outp.Add(new PointDiff
                        { Group = "removed", List = l, Key = k, Then = then[k] }); continue; }
                    if (n.Str("value") != then[k].Str("value")
                        || Json.Compact(n.Obj("anchor") ?? new JObject())
                            != Json.Compact(then[k].Obj("anchor") ?? new JObject()))
                        outp.Add(new PointDiff { Group = "changed", List = l, Key = k, Then = then[k], Now = n });
                }
            }
            return outp;
        }

        // Puts a point's content back as a change of its own, so undo takes it back and redo
        // puts it in again. A point of the state before is made first.
        public HistoryAct Restore(string id)
        {
            HistoryPoint p = Point(id);
            JObject o = Content(id);
            if (p == null || o == null || P.ReadOnly || Off) return null;
            // The point of the current state is made before anything is overwritten, so the
            // restore can be undone twice over: by undo, or from that point.
            Make("restore", null, null, null);
            Snapshot before = Begin();
            foreach (string l in Snapshot.Lists)
            {
                List<object> src = o.Arr(l) ?? new List<object>();
                List<object> fresh = new List<object>();
                foreach (object e in src) fresh.Add(Json.Parse(Json.Compact(e)));
                // A list missing from the project stays missing when the point has no items for
                // it. No empty key is added.
                if (fresh.Count > 0 || P.Data.Has(l)) P.Data[l] = fresh;
            }
            P.Invalidate();
            JObject args = new JObject();
            args["cp"] = p.Id; args["label"] = p.Label; args["reason"] = p.Reason; args["utc"] = p.Utc;
            // No merge key is passed, so the restore is written at once as a step of its own.
            try { return Commit(before, "restore", args); }
            // A change that could not be recorded is put back the way it was.
            catch (Exception) { before.RestoreInto(P); throw; }
        }
    }
}
