/*
 * Reads the game's two conflict logs, a CSV of files changed by more than one mod and a plain-text
 * overview, and turns them into a GameConflictReport whose rows hold a file, its scope and the
 * mods that touched it. Later checks work from that report. LastAppliedFor picks the mod applied
 * last for one pair of mods in one folder. MissingKind and Stale weigh the report against the
 * latest LogCheck session. Explain compares each mod's leaf values for a row, taking them from a
 * side callback such as SideOf, and picks one verdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check {
    public static class GameConflicts {
        /// <summary>
        /// Matches the overview's count line in either number, e.g. "There are 3 conflicting mods"
        /// or "There is 1 conflicting mod", and captures the digits.
        /// </summary>
        private static readonly Regex OverviewHead = new Regex(@"There (?:are|is) (\d+) conflicting mods?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a numbered line such as "  2. Foo_P.pak " and captures the name without the
        /// number or the surrounding spaces.
        /// </summary>
        private static readonly Regex OverviewItem = new Regex(@"^\s*\d+\.\s*(.+?)\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Caps how many directories Locate dequeues and lists, so a huge tree ends the search with
        /// null.
        /// </summary>
        public const int LocateMaxDirs = 2000;

        // The log says which loaded files conflict, and which mod it thinks
        // won each one
        public static GameConflictReport Read(string logDir) {
            // Each log is read on its own, and a null array means that file was not read; its out
            // state string then becomes the report's state. The CSV's write time is used before
            // the overview's, so Stale judges by the CSV whenever both exist.
            DateTime? whenCsv, whenTxt;
            string csvState, txtState;
            byte[] csv = GameLog.ReadSmall(logDir, "Mod conflicts.csv", out whenCsv, out csvState);
            byte[] txt = GameLog.ReadSmall(logDir, "Conflicting mods overview.txt", out whenTxt, out txtState);
            GameConflictReport rep = Parse(csv, txt);
            if (csv == null)
                rep.State = csvState;
            if (txt == null)
                rep.OverviewState = txtState;
            rep.WrittenUtc = whenCsv ?? whenTxt;
            return rep;
        }

        /// <summary>
        /// The overview and the CSV are handled independently. The overview fills only
        /// OverviewState, OverviewCount and OverviewMods. State reflects the CSV alone: "empty",
        /// "unreadable", "none" or "ok", and it is not set here when csv is null.
        /// </summary>
        public static GameConflictReport Parse(byte[] csv, byte[] overview) {
            GameConflictReport rep = new GameConflictReport();
            if (overview != null) {
                rep.OverviewState = "ok";
                string[] ln = LogCheck.Decode(overview).Replace("\r\n", "\n").Split('\n');
                for (int i = 0; i < ln.Length; i++) {
                    Match hd = OverviewHead.Match(ln[i]);
                    if (hd.Success) {
                        // A count line is not also tried as an item.
                        rep.OverviewCount = int.Parse(hd.Groups[1].Value, CultureInfo.InvariantCulture);
                        continue;
                    }
                    Match it = OverviewItem.Match(ln[i]);
                    // Only names ending in .pak or .utoc are kept, so other numbered lines in the
                    // overview are ignored.
                    if (it.Success && LooksLikePak(it.Groups[1].Value))
                        rep.OverviewMods.Add(it.Groups[1].Value);
                }
            }
            if (csv == null)
                return rep;
            // An empty file and a file of only blank lines both count as "empty", while bytes that
            // look binary count as "unreadable".
            if (csv.Length == 0) {
                rep.State = "empty";
                return rep;
            }
            if (LogCheck.LooksBinary(csv)) {
                rep.State = "unreadable";
                return rep;
            }
            List<List<string>> rows = Csv(LogCheck.Decode(csv));
            if (rows.Count == 0) {
                rep.State = "empty";
                return rep;
            }
            int cFile = -1, cApplied = -1, cMods = -1;
            List<string> head = rows[0];
            // Columns are found by header name, trimmed and ignoring case, so they may come in any
            // order. If any of the three is absent, the whole CSV is "unreadable" rather than
            // guessed.
            for (int i = 0; i < head.Count; i++) {
                string h = head[i].Trim().ToLowerInvariant();
                if (h == "modified file") cFile = i;
                else if (h == "last applied mod") cApplied = i;
                else if (h == "conflicting mods") cMods = i;
            }
            if (cFile < 0 || cApplied < 0 || cMods < 0) {
                rep.State = "unreadable";
                return rep;
            }
            for (int r = 1; r < rows.Count; r++) {
                List<string> row = rows[r];
                // A row too short to reach all three columns, or with a blank file cell, is
                // dropped without failing the report.
                if (row.Count <= Math.Max(cFile, Math.Max(cApplied, cMods))) continue;
                if (row[cFile].Trim().Length == 0) continue;
                GameConflictRow c = new GameConflictRow {
                    File = row[cFile].Trim(), LastApplied = row[cApplied].Trim()
                };
                // LastAppliedFor later tests folders against this Scope with InScope.
                c.Scope = ModLeaves.ScopeOf(c.File);
                c.Group = ModLeaves.GroupOf(c.Scope);
                c.ShortFile = ModLeaves.ShortFile(c.File);
                // One cell lists several mods, one per line. Turning CR into LF splits CRLF, LF
                // and lone CR alike, then empty pieces are dropped and duplicates are removed
                // ignoring case, e.g. "A_P.pak\r\na_p.pak\r\nB_P.pak" gives two mods.
                foreach (string m in row[cMods].Replace("\r", "\n").Split('\n')) {
                    string mm = m.Trim();
                    if (mm.Length > 0 && !c.Mods.Exists(x => string.Equals(x, mm, StringComparison.OrdinalIgnoreCase)))
                        c.Mods.Add(mm);
                }
                // The last applied mod is added when the cell did not list it, so for rows built
                // here the winner is always among Mods.
                if (c.LastApplied.Length > 0 && !c.Mods.Exists(x => string.Equals(x, c.LastApplied, StringComparison.OrdinalIgnoreCase)))
                    c.Mods.Add(c.LastApplied);
                rep.Rows.Add(c);
            }
            // "none" means a readable CSV with the right headers but no usable rows.
            rep.State = rep.Rows.Count > 0 ? "ok" : "none";
            return rep;
        }

        /// <summary>
        /// Used only for overview items; the test looks at the name's suffix alone, ignoring case.
        /// </summary>
        private static bool LooksLikePak(string s) {
            return s.EndsWith(".pak", StringComparison.OrdinalIgnoreCase)
                   || s.EndsWith(".utoc", StringComparison.OrdinalIgnoreCase);
        }

        // Csv with quoted fields and a quote doubled up inside; a paths
        // column can run long, so nothing here limits the field size
        public static List<List<string>> Csv(string text) {
            // Worked example: a,"b ""x""",c gives the fields a, b "x" and c. A quote outside
            // quotes starts quoted mode even in mid-field. Inside quotes, commas, LF and CR are
            // kept, so a quoted multi-line cell stays one field.
            List<List<string>> rows = new List<List<string>>();
            List<string> cur = new List<string>();
            StringBuilder sb = new StringBuilder();
            // any marks that the current row has content even when the pending field is empty, so
            // a line of "," or "" still yields a row, while a blank line yields none.
            bool quoted = false, any = false;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (quoted) {
                    if (c == '"') {
                        if (i + 1 < text.Length && text[i + 1] == '"') {
                            sb.Append('"');
                            i++;
                        } else {
                            quoted = false;
                        }
                    } else {
                        sb.Append(c);
                    }
                    continue;
                }
                if (c == '"') {
                    quoted = true;
                    any = true;
                } else if (c == ',') {
                    cur.Add(sb.ToString());
                    sb.Clear();
                    any = true;
                } else if (c == '\r') {
                    // Outside quotes a CR is dropped, so CRLF line ends act like LF.
                    continue;
                } else if (c == '\n') {
                    if (any || sb.Length > 0) {
                        cur.Add(sb.ToString());
                        rows.Add(cur);
                    }
                    cur = new List<string>();
                    sb.Clear();
                    any = false;
                } else {
                    sb.Append(c);
                    any = true;
                }
                // The count changes only when a newline completes a row, so the result holds at
                // most 10001 rows and the block after the loop adds nothing more.
                if (rows.Count > 10000) break;
            }
            // A last row without a closing newline is still kept.
            if (any || sb.Length > 0) {
                cur.Add(sb.ToString());
                rows.Add(cur);
            }
            return rows;
        }

        // with no session start the gate stays off
        public static bool Stale(GameConflictReport r, DateTime? sessionStartUtc) {
            // Any null input gives false. Example: for a report written at time t, a session start
            // of t+61s gives true and t+60s gives false, so a report written up to a minute before
            // the session started still counts as current.
            if (r == null || r.WrittenUtc == null || sessionStartUtc == null) return false;
            return sessionStartUtc.Value > r.WrittenUtc.Value.AddSeconds(60);
        }

        // the report names a mod the way the game lists it: with or without
        // the _P.pak part
        public static bool NamesMod(string pak, string mod) {
            // Matching ignores case. With mod "Foo", report names "Foo" and "foo_p.pak" both
            // match, but with mod "Foo_P.pak" only an equal name does; only the report side may
            // carry the extra suffix.
            if (pak == null || mod == null) return false;
            return string.Equals(pak, mod, StringComparison.OrdinalIgnoreCase)
                || string.Equals(pak, mod + "_P.pak", StringComparison.OrdinalIgnoreCase);
        }

        // the folder is the part before a '|' or a " / ", whichever comes first
        public static string FolderOf(string where) {
            // Examples: "Data\Weapons\ | rifle" gives "Data/Weapons", and "Data/Armor / helm|x"
            // cuts at the " / " because it comes first. A cut at index 0 or a blank folder gives
            // null, which LastAppliedFor treats as no folder limit.
            if (string.IsNullOrEmpty(where)) return null;
            int bar = where.IndexOf('|');
            int slash = where.IndexOf(" / ", StringComparison.Ordinal);
            int cut = bar >= 0 && (slash < 0 || bar < slash) ? bar : slash;
            string f = (cut >= 0 ? where.Substring(0, cut) : where).Trim().Replace('\\', '/').TrimEnd('/');
            return f.Length == 0 ? null : f;
        }

        /// <summary>
        /// Both sides switch to forward slashes and lose any trailing ones. The appended "/" keeps
        /// "Data/WeaponsX" out of scope "Data/Weapons", while "Data/Weapons/Rifles" is in it.
        /// </summary>
        public static bool InScope(string folder, string scope) {
            if (folder == null || scope == null) return false;
            string f = folder.Replace('\\', '/').TrimEnd('/');
            string s = scope.Replace('\\', '/').TrimEnd('/');
            return string.Equals(f, s, StringComparison.OrdinalIgnoreCase)
                || f.StartsWith(s + "/", StringComparison.OrdinalIgnoreCase);
        }

        // one report row where both mods take part, in the place the two
        // races were found. Only that place: the same two mods can be listed
        // again for a different asset, and judging one race from it would
        // name a winner for files that never raced
        public static string LastAppliedFor(GameConflictReport r, string modA, string modB, string where) {
            // Only a report whose State is "ok" is consulted.
            if (r == null || r.State != "ok") return null;
            string folder = FolderOf(where);
            foreach (GameConflictRow row in r.Rows) {
                // The first row in report order that passes every test wins. It must name both
                // mods, its LastApplied must be one of the two, and its scope must contain the
                // folder.
                if (row.LastApplied.Length == 0) continue;
                if (!row.Mods.Exists(x => NamesMod(x, modA))) continue;
                if (!row.Mods.Exists(x => NamesMod(x, modB))) continue;
                if (!NamesMod(row.LastApplied, modA) && !NamesMod(row.LastApplied, modB)) continue;
                // With no folder from where, the place test is skipped and any row naming both
                // mods counts.
                if (folder != null && !InScope(folder, row.Scope)) continue;
                return row.LastApplied;
            }
            return null;
        }

        // Finds a pak in Mods or in a folder below it, up to a few levels
        // deep and skipping links, before saying it is gone.
        public static string Locate(string modsDir, string name) {
            // Only a bare file name is accepted. An empty name, "." or "..", or any invalid
            // file-name character throws ArgumentException instead of returning null.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(modsDir)
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name == "." || name == "..")
                throw new ArgumentException("not a pak file name");
            // A missing Mods folder gives null, the same as not found.
            if (!Directory.Exists(modsDir)) return null;
            string top = Path.Combine(modsDir, name);
            if (File.Exists(top)) return top;
            // The search is breadth-first, so a shallower copy is found before a deeper one; each
            // entry pairs a folder with its depth below Mods, which starts at 0.
            Queue<KeyValuePair<string, int>> q = new Queue<KeyValuePair<string, int>>();
            q.Enqueue(new KeyValuePair<string, int>(modsDir, 0));
            int seen = 0;
            // Mods at depth 0 lists its subfolders at depth 1 and checks each for the file. A
            // folder is enqueued only while its parent's depth is under 8, so files are checked
            // down to depth 9 and no deeper. Folders that cannot be listed are skipped.
            while (q.Count > 0 && seen < LocateMaxDirs) {
                KeyValuePair<string, int> cur = q.Dequeue();
                seen++;
                string[] kids;
                try { kids = Directory.GetDirectories(cur.Key); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (string d in kids) {
                    // Reparse points are neither checked for the file nor searched, so link loops
                    // are not walked.
                    try { if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue; }
                    catch (IOException) { continue; }
                    string p = Path.Combine(d, name);
                    if (File.Exists(p)) return p;
                    if (cur.Value < 8) q.Enqueue(new KeyValuePair<string, int>(d, cur.Value + 1));
                }
            }
            return null;
        }

        // what we already know about a pak, from our own installs
        public static JObject StudioEntry(JObject game, string pak) {
            // Returns the first entry in the game's "mods" list whose pakFile equals pak ignoring
            // case. A null game or no list gives null, and items that are not JObjects are passed
            // over.
            List<object> mods = game == null ? null : game.Arr("mods");
            if (mods == null) return null;
            foreach (object o in mods) {
                JObject m = o as JObject;
                if (m != null && string.Equals(m.Str("pakFile"), pak, StringComparison.OrdinalIgnoreCase))
                    return m;
            }
            return null;
        }

        public static ConflictModSide SideOf(string modsDir, string mod, JObject game, string scope, Func<DecoderSet> decoders) {
            // The reported name is reduced to its file name, with '/' turned into '\' first; a
            // null mod gives an empty name, on which Locate throws ArgumentException.
            string fn = Path.GetFileName((mod ?? "").Replace('/', '\\'));
            string path = Locate(modsDir, fn);
            // A pak not found under Mods gives a side with Present false, which Explain turns into
            // the "missing" verdict.
            if (path == null)
                return new ConflictModSide { Pak = mod };
            JObject e = StudioEntry(game, fn);
            // A pak in the studio's records with state "installed" is described from its recorded
            // touches for this scope, without opening the file; any other state reads the pak
            // itself.
            if (e != null && e.Str("state") == "installed") {
                PakLeaves l = new PakLeaves { Pak = mod };
                foreach (KeyValuePair<string, string> v in ModLeaves.FromTouches(e.Arr("touches"), scope))
                    l.Leaves[v.Key] = v.Value;
                return new ConflictModSide { Pak = mod, Present = true, Studio = true, Leaves = l };
            }
            // decoders is invoked only on this path, so the decoder set is built only when a pak
            // must be read; a null factory passes null to ModLeaves.Read.
            return new ConflictModSide { Pak = mod, Present = true, Leaves = ModLeaves.Read(path, scope, decoders == null ? null : decoders())};
        }

        // a LogCheck that did not work must not raise a verdict either way
        public static string MissingKind(GameConflictReport r, LogCheckResult latest, string pak) {
            // A LogCheck whose State is not "ok" is treated like no LogCheck at all.
            if (latest != null && latest.State != "ok") latest = null;
            string name = pak == null ? null : Path.GetFileName(pak.Replace('/', '\\'));
            bool logged = latest != null && name != null
                          && (latest.MountedAt.ContainsKey(name) || latest.FoundAt.ContainsKey(name));
            bool staleReport = latest != null && Stale(r, latest.SessionStartUtc);
            // "gone" comes back only when latest is usable, the pak's file name is in neither
            // MountedAt nor FoundAt, and the report was written more than 60 seconds before that
            // session started. With no usable LogCheck the answer is always "notfound".
            if (logged || !staleReport) return "notfound";
            return "gone";
        }

        public static ConflictExplanation Explain(GameConflictRow row, Func<string, ConflictModSide> side) {
            ConflictExplanation x = new ConflictExplanation { Row = row };
            foreach (string m in row.Mods) {
                ConflictModSide s;
                // A null side counts as not present. A side that throws is logged and counted as
                // present with no leaves, so it ends as unread rather than missing.
                try { s = side(m) ?? new ConflictModSide { Pak = m }; }
                catch (Exception ex) {
                    Log.Warn("game conflict report: " + m + " not read: " + ex.Message);
                    s = new ConflictModSide { Pak = m, Present = true };
                }
                x.Sides.Add(s);
                // Missing, Whole and Unread each keep only the first mod that fits. A whole-file
                // side skips the unread test, but a second whole-file side falls through to it.
                if (!s.Present) { if (x.Missing == null) x.Missing = m; continue; }
                if (s.Leaves != null && s.Leaves.WholeFile && x.Whole == null) { x.Whole = m; continue; }
                if (s.Leaves == null || !s.Leaves.Readable || s.Leaves.Unread > 0) { if (x.Unread == null) x.Unread = m; }
            }
            // hits counts, for each leaf key, how many present sides have it. Values maps each key
            // to its value under each side's Pak name.
            Dictionary<string, int> hits = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ConflictModSide s in x.Sides) {
                if (!s.Present || s.Leaves == null) continue;
                foreach (KeyValuePair<string, string> kv in s.Leaves.Leaves) {
                    int t; hits[kv.Key] = hits.TryGetValue(kv.Key, out t) ? t + 1 : 1;
                    Dictionary<string, string> byMod;
                    if (!x.Values.TryGetValue(kv.Key, out byMod)) { byMod = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); x.Values[kv.Key] = byMod; }
                    byMod[s.Pak] = kv.Value;
                }
            }
            // A key is Shared when at least two mods have it, and Differing when their normalized
            // values are not all equal. Ordinal sorting keeps the output order steady between
            // runs.
            foreach (KeyValuePair<string, int> kv in hits) {
                if (kv.Value < 2) continue;
                x.Shared.Add(kv.Key);
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string v in x.Values[kv.Key].Values) seen.Add(Norm(v));
                if (seen.Count > 1) x.Differing.Add(kv.Key);
            }
            x.Shared.Sort(StringComparer.Ordinal);
            x.Differing.Sort(StringComparer.Ordinal);
            // The last applied side is matched by file name only, so "Mods/Sub/Foo_P.pak" and
            // "Foo_P.pak" are the same mod here.
            string lastName = FileNameOf(row.LastApplied);
            ConflictModSide last = lastName == null ? null : x.Sides.Find(delegate(ConflictModSide s) { return string.Equals(FileNameOf(s.Pak), lastName, StringComparison.OrdinalIgnoreCase); });
            // Example: A has Damage=10, B has Damage=12 and B was applied last. Damage differs and
            // B has it, so it goes to WinnerKeys and the verdict is "winner". If the last applied
            // side lacks the key, is absent, or has no leaves, the key is open.
            foreach (string k in x.Differing) {
                if (last != null && last.Present && last.Leaves != null && last.Leaves.Leaves.ContainsKey(k)) x.WinnerKeys.Add(k);
                else x.OpenKeys.Add(k);
            }
            // Verdicts are tried in this order, so one missing mod outranks everything else.
            // "samevalues" means shared keys that all agree, and "different" means the mods share
            // no key at all.
            if (x.Missing != null) x.Verdict = "missing";
            else if (x.Whole != null) x.Verdict = "whole";
            else if (x.WinnerKeys.Count > 0) x.Verdict = "winner";
            else if (x.OpenKeys.Count > 0) x.Verdict = "open";
            else if (x.Unread != null) x.Verdict = "unread";
            else if (x.Shared.Count > 0) x.Verdict = "samevalues";
            else x.Verdict = "different";
            return x;
        }

        /// <summary>
        /// Takes the part after the last slash of either kind: "Mods/Sub\Foo_P.pak" gives
        /// "Foo_P.pak", and null or empty gives null.
        /// </summary>
        private static string FileNameOf(string pak) {
            if (string.IsNullOrEmpty(pak)) return null;
            string p = pak.Replace('/', '\\');
            int c = p.LastIndexOf('\\');
            return c < 0 ? p : p.Substring(c + 1);
        }

        private static string Norm(string v) {
            return Num.Norm(v);
        }
    }
}
