using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Proof
{
    /// The proof table: which edits and which decisions led to it. Read, never guessed or scanned.
    public static class Gates
    {
        public const string TestResultsVariable = "ZMS_TEST_GATE_RESULTS";

        public static JObject Data { get { Load(); return data; } }
        public static List<GateTest> Tests { get { Load(); return tests; } }
        public static List<GateFamily> Families { get { Load(); return families; } }

        static readonly object Gate = new object();
        static JObject data;
        static List<GateTest> tests;
        static List<GateFamily> families;

        static void Load()
        {
            lock (Gate)
            {
                if (data != null) return;
                var root = Json.ParseObject(Text.Strings.ResourceText("gates.json"));
                var ts = new List<GateTest>();
                foreach (JObject t in (root.Arr("tests") ?? new List<object>()))
                {
                    // A test blames unless it says "blames": false; a missing key means true.
                    var g = new GateTest { Id = t.Str("id"), Source = t.Str("source"), Decides = t.Str("decides"), Blames = !t.Has("blames") || t.Bool("blames", false) };
                    var lb = t.Obj("label"); g.LabelUk = lb?.Str("uk"); g.LabelEn = lb?.Str("en");
                    var vb = t.Obj("void"); g.VoidUk = vb?.Str("uk"); g.VoidEn = vb?.Str("en");
                    foreach (JObject e in (t.Arr("edits") ?? new List<object>()))
                    {
                        var key = new GateEditKey { Pack = e.Str("pack"), Group = e.Str("group"), Kind = e.Str("kind"),
                            SrcTop = e.Str("src") == "top", Placement = e.Str("placement") ?? "top", RootKey = e.Bool("rootkey", false) };
                        // A missing path becomes one empty segment, so Path.Count is 1 and
                        // "nested" is not added.
                        key.Path.AddRange((e.Str("path") ?? "").Split('/'));
                        g.Edits.Add(key);
                    }
                    foreach (string s in (t.Arr("semantic") ?? new List<object>())) g.Semantic.Add(s);
                    // the mechanisms the test proves, read from the edits it ran and the mechanisms it carries
                    foreach (var k in g.Edits) foreach (string mname in MechanismsOf(k, null))
                        if (!g.Mechanisms.Contains(mname)) g.Mechanisms.Add(mname);
                    // Semantic mechanisms are added after edit-derived ones, with duplicates
                    // skipped, so the list order follows the edits first.
                    foreach (string s2 in g.Semantic) if (!g.Mechanisms.Contains(s2)) g.Mechanisms.Add(s2);
                    ts.Add(g);
                }
                var fs = new List<GateFamily>();
                foreach (JObject f in (root.Arr("families") ?? new List<object>()))
                {
                    var cl = f.Obj("label");
                    var fam = new GateFamily { Id = f.Str("id"), LabelUk = cl?.Str("uk"),
                        LabelEn = cl?.Str("en"),
                        Strip = f.Bool("strip", false), Page = f.Bool("page", false) };
                    foreach (object x in (f.Arr("mechanisms") ?? new List<object>())) fam.Mechanisms.Add((string)x);
                    foreach (object x in (f.Arr("checks") ?? new List<object>())) fam.Checks.Add((string)x);
                    fs.Add(fam);
                }
                // Lists are assigned before data, and data is the loaded flag checked under the
                // lock, so a failed parse leaves data null and the next access retries.
                tests = ts; families = fs;
                data = root;
            }
        }

        public static GateFamily Family(string id)
        {
            foreach (var f in Families) if (f.Id == id) return f;
            return null;
        }
        public static GateTest Test(string id)
        {
            foreach (var t in Tests) if (t.Id == id) return t;
            return null;
        }

        /// The shared, feature-independent checks (`core`), placement substituted.
        public static List<string> Core(string placement)
        {
            var r = new List<string>();
            foreach (string c in (Data.Arr("core") ?? new List<object>()))
                r.Add(c == "src:nested" ? "src:nested@" + (placement ?? "top") : c);
            return r;
        }

        /// The shipped mechanisms no game test covers (`noTest`).
        public static List<string> NoTest
        {
            get
            {
                var r = new List<string>();
                foreach (object c in (Data.Arr("noTest") ?? new List<object>())) r.Add((string)c);
                return r;
            }
        }

        /// Group -> version family (`versions.json.groups`).
        public static string GroupFamily(string group)
        {
            var gm = Data.Obj("groups");
            string f = gm == null || group == null ? null : gm.Str(group);
            // Groups absent from the map, and a null group, fall back to the "other" family.
            return f ?? "other";
        }

        /// Is this source the guaranteed top-level group file (proof scope 4.2)?
        public static bool IsTopSrc(string pack, string group, string src)
        {
            if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(group)) return false;
            // A null pack counts as BaseGame; e.g. pack "DLC1", group "body" expects
            // "DLCGameData/DLC1/body.cfg", compared ignoring case.
            string pkgDir = pack == "BaseGame" || pack == null ? "GameData" : "DLCGameData/" + pack;
            return src.Equals(pkgDir + "/" + group + ".cfg", StringComparison.OrdinalIgnoreCase);
        }

        /// Does a mechanism pattern match a mechanism (scope 4.4: means the same mechanism)?
        public static bool Matches(string pattern, string mechanism)
        {
            if (pattern == mechanism) return true;
            // A trailing star is a prefix match; e.g. "folder:*" matches "folder:body".
            if (pattern.EndsWith("*", StringComparison.Ordinal))
                return mechanism.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.Ordinal);
            // Bare "src:nested" matches every placement, e.g. "src:nested@top".
            return pattern == "src:nested" && mechanism.StartsWith("src:nested@", StringComparison.Ordinal);
        }

        /// Every mechanism one change uses (scope 4.1 - a property of the edit, not of a feature).
        public static List<string> MechanismsOf(GateEditKey k, Edit.FieldDef def)
        {
            var m = new List<string>();
            m.Add("route");
            m.Add("folder:" + k.Group);
            m.Add(k.SrcTop ? "src:top" : "src:nested@" + (k.Placement ?? "top"));
            // More than one path segment marks the edit as nested.
            if (k.Path.Count > 1) m.Add("nested");
            // At most one "array" is added, however many index segments the path has.
            foreach (string p in k.Path) if (Index.GameIndex.IsIndexKey(p)) { m.Add("array"); break; }
            if (k.Pack == "DLC1") m.Add("pack:DLC1");
            else if (k.Pack != null && k.Pack != "BaseGame" && Model.Packs.IsEdition(Model.Packs.LayerOf(k.Pack))) m.Add("pack:edition");
            if (k.Kind == "percent") m.Add("value:percent");
            else if (k.Kind == "bool") m.Add("value:bool");
            if (k.RootKey) m.Add("rootkey");
            def = def ?? (k.FieldId == null ? null : Edit.FieldCatalog.Get(k.FieldId, k.Group));
            if (def != null && !string.IsNullOrEmpty(def.Semantic))
                m.Add(def.Semantic.StartsWith("semantic:", StringComparison.Ordinal) ? def.Semantic : "semantic:" + def.Semantic);
            return m;
        }

        /// The shipped families an edit touches (proof scope 7).
        public static List<string> FamiliesOf(GateEditKey k, Edit.FieldDef def)
        {
            def = def ?? (k.FieldId == null ? null : Edit.FieldCatalog.Get(k.FieldId, k.Group));
            // A definition from another group is looked up again under the edit's group, so family
            // comes from the group-specific entry when one exists.
            if (def != null && def.Group != k.Group && def.Id != null)
                def = Edit.FieldCatalog.Get(def.Id, k.Group);
            var names = new List<string>();
            names.Add(def != null && !string.IsNullOrEmpty(def.Family) ? def.Family : GroupFamily(k.Group));
            if (k.Pack == "DLC1") names.Add("dlc1");
            else if (k.Pack != null && k.Pack != "BaseGame" && Model.Packs.IsEdition(Model.Packs.LayerOf(k.Pack))) names.Add("edition");
            // Every percent edit joins value.percent once.
            if (k.Kind == "percent" && !names.Contains("value.percent")) names.Add("value.percent");
            return names;
        }

        /// <summary>Compare two dotted version names, the way versions.json keys are ordered
        /// (numeric components; names do not map reliably to anything the game says about itself).</summary>
        public static int CompareVersions(string a, string b)
        {
            var pa = Parts(a); var pb = Parts(b);
            for (int i = 0; i < Math.Max(pa.Count, pb.Count); i++)
            {
                // Missing components count as zero, so "1.2" equals "1.2.0" and "1.10" is greater
                // than "1.9".
                int qa = i < pa.Count ? pa[i] : 0, qb = i < pb.Count ? pb[i] : 0;
                if (qa != qb) return qa.CompareTo(qb);
            }
            return 0;
        }
        static List<int> Parts(string v)
        {
            var r = new List<int>();
            if (string.IsNullOrEmpty(v)) return r;
            foreach (string m in v.Split('.', '-'))
            {
                int n;
                if (int.TryParse(m, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n)) r.Add(n);
                else break;
            }
            return r;
        }

        /// <summary>The view the game you are working in proves (proof scope 6, 6.5). Local
        /// evidence (scope 10) is taken only while the development licence is present (scope 12).</summary>
        public static GateView For(string projectVersion, string placement = "top", List<object> localEvidence = null)
        {
            return new GateView(projectVersion, placement, ResultsFrom(Data.Obj("results")), localEvidence ?? TestEvidence(projectVersion));
        }

        /// <summary>The local development test record ({ZMS_TEST_GATE_RESULTS}) under the
        /// development licence (proof scope 10). "test=pass;test=fail"; void entries are ignored.</summary>
        public static List<object> TestEvidence(string projectVersion)
        {
            // Local evidence is read only with the development config present; otherwise shipped
            // results alone decide.
            if (!Safety.DevConfig.Present) return null;
            string raw = System.Environment.GetEnvironmentVariable(TestResultsVariable);
            if (string.IsNullOrEmpty(raw)) return null;
            var list = new List<object>();
            foreach (string part in raw.Split(';'))
            {
                var kv = part.Split('=');
                // Entries without exactly one "=" or with a blank test name are dropped; results
                // other than pass or fail are dropped later by GateView.
                if (kv.Length != 2 || kv[0].Trim().Length == 0) continue;
                var e = new JObject();
                e["projectVersion"] = projectVersion; e["test"] = kv[0].Trim(); e["result"] = kv[1].Trim();
                list.Add(e);
            }
            return list;
        }
        public static Dictionary<string, Dictionary<string, string>> ResultsFrom(JObject results)
        {
            var outer = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            if (results == null) return outer;
            foreach (string ver in results.Keys)
            {
                var t = new Dictionary<string, string>(StringComparer.Ordinal);
                var one = results.Obj(ver);
                if (one != null) foreach (string k in one.Keys) t[k] = one.Str(k);
                outer[ver] = t;
            }
            return outer;
        }

        /// What each state needs from what the page may say (scope 2, 8.2, 9).
        public static string Adapter(GateState s)
        {
            switch (s)
            {
                case GateState.Experimental: return "experimental";
                case GateState.Failed:       return "blocked";
                default:                     return "stable";
            }
        }

        /// <summary>One entry of the open project, judged: the entry's recorded facts resolved
        /// against the open game's index. Null when it cannot be resolved.</summary>
        public static EditGate GateOf(Index.GameIndex gi, Edit.Project p, Edit.EditEntry e)
        {
            // Without an index or a matching record the entry cannot be judged and yields null
            // rather than a state.
            var rec = gi == null ? null : gi.Get(e.Layer, e.Group, e.Root);
            if (rec == null) return null;
            string fid = e.Raw.Str("fieldId");
            return gi.GatesFor(p == null ? null : p.Placement).Of(rec, e.Path, e.Kind,
                fid == null ? null : Edit.FieldCatalog.Get(fid, e.Group));
        }

        /// Entries whose mechanisms this game's view marks as failed (9.1); routed units only.
        public static List<Edit.EditEntry> LockedEdits(Edit.Project p, Index.GameIndex gi)
        {
            var list = new List<Edit.EditEntry>();
            if (p == null || gi == null) return list;
            foreach (var e in p.Edits)
            {
                var g = GateOf(gi, p, e);
                if (g != null && g.Locked) list.Add(e);
            }
            return list;
        }

        /// <summary>The build refuses what the game does not accept (9.3): a game-view concern,
        /// above the style pass and above the destination check (Build.Run does the work).</summary>
        public static void EnsureBuildable(Edit.Project p, Index.GameIndex gi)
        {
            var locked = LockedEdits(p, gi);
            if (locked.Count == 0) return;
            // The named check is taken from the first locked entry only.
            var g = GateOf(gi, p, locked[0]);
            var shown = new List<string>();
            // At most eight entries are listed in the message; the count still gives the full
            // number.
            foreach (var e in locked) { if (shown.Count >= 8) break; shown.Add(e.Root + "/" + e.PathText); }
            throw new Diag.ZmsException("E21", locked.Count + " change(s) use what the game does not accept (check " +
                (g == null || g.LockTest == null ? "?" : g.LockTest) + ", game " + (gi.ProjectVersion ?? "?") + "): " + string.Join(", ", shown));
        }
    }

    /// <summary>The view of the installed game: the shipped test results (and local evidence when
    /// the licence is present) interpreted through the shipped relation.</summary>
    public sealed class GateView
    {
        public readonly string Version;
        public readonly string Placement;
        readonly Dictionary<string, Dictionary<string, string>> results;
        readonly List<object> local;
        readonly Dictionary<string, string> current = new Dictionary<string, string>(StringComparer.Ordinal); // test -> pass/fail
        readonly Dictionary<string, GateState> memo = new Dictionary<string, GateState>(StringComparer.Ordinal);
        readonly Dictionary<string, string> failedBy = new Dictionary<string, string>(StringComparer.Ordinal); // mechanism -> test
        public readonly List<string> Contradictions = new List<string>();
        private readonly object sync = new object();
        private readonly Dictionary<string, GateView> placed = new Dictionary<string, GateView>(StringComparer.Ordinal);
        public GateView(string version, string placement, Dictionary<string, Dictionary<string, string>> shipped, List<object> localEvidence)
        {
            Version = version; Placement = placement ?? "top"; local = localEvidence;
            results = shipped ?? new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            Dictionary<string, string> mine;
            // Shipped results count only under the exact version key; void tests are left out so
            // they read as "unknown".
            if (version != null && results.TryGetValue(version, out mine))
                foreach (var kv in mine) if (!IsVoid(kv.Key)) current[kv.Key] = kv.Value; // a void test decides nothing
            if (localEvidence != null)
                foreach (object o in localEvidence)
                {
                    var e = o as Text.JObject;
                    if (e == null || e.Str("projectVersion") != Version) continue;
                    if (e.Str("test") == null || IsVoid(e.Str("test"))) continue;
                    var r = e.Str("result");
                    // Local pass or fail overrides the shipped result for the same test.
                    if (r == "pass" || r == "fail") current[e.Str("test")] = r; // local evidence simply replaces (10)
                }
            ResolveFails();
        }
        /// Is the test off permanently for this game I/O version (game-io-support)?
        public static bool IsVoid(string test)
        {
            var t = test == null ? null : Gates.Test(test);
            return t != null && t.Void;
        }

        /// S1 failed while a test that proved a different source path passed:
        /// the edits likely belong in the opposite group placement (foldergroups.json) - a
        /// suggestion, never a wall; undecided readings do not suggest.
        public bool PlacementHint
        {
            get { return ResultOf("S1") == "fail" && ProvedBy("src:top").Count > 0; }
        }

        public string ResultOf(string test)
        {
            string r; return current.TryGetValue(test, out r) ? r : "unknown";
        }
        /// The same view under another group placement (8.2) - cheap and thread-safe.
        public GateView Placed(string placement)
        {
            placement = placement ?? "top";
            if (placement == Placement) return this;
            lock (sync)
            {
                GateView c;
                // Views per placement are cached and share the same results and local evidence;
                // the copy resolves its own failures.
                if (!placed.TryGetValue(placement, out c)) { c = new GateView(Version, placement, results, local); placed[placement] = c; }
                return c;
            }
        }
        /// The result of a game test that decides a label (5).
        public string Decision(string decides)
        {
            // The first test deciding the label wins; later tests with the same label are ignored.
            foreach (var t in Gates.Tests) if (t.Decides == decides) return ResultOf(t.Id);
            return "unknown";
        }
        /// Following that test to a result is the evidence that proves (6.4).
        private bool ProvenByPass(string mechanism, out string test)
        {
            test = null;
            foreach (var t in Gates.Tests)
                if (ResultOf(t.Id) == "pass" && t.Mechanisms.Contains(mechanism)) { test = t.Id; return true; }
            return false;
        }
        private void ResolveFails()
        {
            var needs = new List<string>();
            foreach (object n in (Gates.Data.Arr("routeNeedsAllFail") ?? new List<object>())) needs.Add((string)n);
            // The route mechanism counts as failed only when every test listed in
            // routeNeedsAllFail failed; an empty list never fails the route, since TrueForAll on
            // nothing would be true and the Count check stops that.
            bool routeFailed = needs.Count > 0 && needs.TrueForAll(t => ResultOf(t) == "fail");
            foreach (var t in Gates.Tests)
            {
                // Only failing tests that blame and decide no label can fail mechanisms; a failed
                // label test leaves every mechanism untouched.
                if (ResultOf(t.Id) != "fail" || t.Decides != null || !t.Blames) continue; // decides and no-blame are labels (5)
                var unexplained = new List<string>();
                foreach (string m in t.Mechanisms)
                {
                    string by;
                    // A mechanism some passing test also carries is explained by that pass, so
                    // this failure cannot pin it.
                    if (ProvenByPass(m, out by)) continue;
                    if (m == "route" && !routeFailed) continue;                          // the global route does not move (6.4)
                    unexplained.Add(m);
                }
                // A failing test whose every mechanism is explained by passes contradicts the
                // passes; it is recorded and fails nothing.
                if (unexplained.Count == 0) { Contradictions.Add(t.Id); continue; }       // 8.1
                // The first test in table order to fail a mechanism keeps it; later failing tests
                // never overwrite the name shown as "failed by".
                foreach (string m in unexplained) if (!failedBy.ContainsKey(m)) failedBy[m] = t.Id;
            }
        }
        /// The failed test that first explained this mechanism (9.2: "failed by ...").
        public string FailedBy(string mechanism)
        {
            string t; return failedBy.TryGetValue(mechanism, out t) ? t : null;
        }
        /// The passing tests that proved this mechanism (for the page's evidence lines).
        public List<string> ProvedBy(string mechanism)
        {
            var list = new List<string>();
            foreach (var t in Gates.Tests)
                if (ResultOf(t.Id) == "pass" && t.Mechanisms.Contains(mechanism)) list.Add(t.Id);
            return list;
        }

        public GateState State(string mechanism)
        {
            // One lock guards the memo; Compute runs inside it, so each mechanism is computed once
            // per view.
            lock (sync)
            {
                GateState memoed;
                if (memo.TryGetValue(mechanism, out memoed)) return memoed;
                var s = Compute(mechanism, 0);
                memo[mechanism] = s;
                return s;
            }
        }
        private GateState Compute(string m, int depth)
        {
            string by;
            // Order matters: one passing test outranks any failure, and a failure outranks
            // analogy, so a mechanism is never both Proven and Failed.
            if (ProvenByPass(m, out by)) return GateState.Proven;
            if (failedBy.ContainsKey(m)) return GateState.Failed;
            // Depth caps the whenProven recursion at four levels, so rules that name each other
            // end as Experimental instead of looping.
            if (depth < 4 && Analogy(m, depth)) return GateState.Inferred;                // 7.2
            return GateState.Experimental;
        }
        private bool Analogy(string m, int depth)
        {
            foreach (Text.JObject rule in (Gates.Data.Arr("analogy") ?? new List<object>()))
            {
                string target = rule.Str("target");
                // A fromEarlierGameVersion rule ignores its target and accepts any mechanism
                // passed by a non-void test under a lower version key.
                if (rule.Bool("fromEarlierGameVersion", false))
                {
                    if (!ProvenEarlier(m)) continue;
                    return true;
                }
                if (!Gates.Matches(target, m)) continue;
                if (rule.Bool("anyTwoFolders", false))
                {
                    var folders = new List<string>();
                    foreach (var t in Gates.Tests) if (ResultOf(t.Id) == "pass")
                        foreach (string fm in t.Mechanisms) if (fm.StartsWith("folder:", StringComparison.Ordinal)
                                && fm != m && !folders.Contains(fm)) folders.Add(fm);
                    // Two distinct passing folder mechanisms other than the one asked about are
                    // required before the target may be inferred.
                    if (folders.Count < 2) continue;
                    // the key really has more than one folder component (7.2)
                    if (!folders.Exists(f => f.Substring(7).Contains("/"))) continue;
                    return true;
                }
                var when = rule.Arr("whenProven");
                if (when != null && when.Count > 0)
                {
                    bool all = true;
                    // A rule naming the mechanism itself never counts, and each named mechanism
                    // must reach at least Proven by the enum's integer order.
                    foreach (string w in when) if (w == m || (int)Compute(w, depth + 1) < (int)GateState.Proven) all = false;
                    if (all) return true;
                }
            }
            return false;
        }
        private bool ProvenEarlier(string m)
        {
            if (Version == null) return false;
            foreach (var kv in results) if (Gates.CompareVersions(kv.Key, Version) < 0)
                {
                    foreach (var t in Gates.Tests)
                    { string r; if (!t.Void && kv.Value.TryGetValue(t.Id, out r) && r == "pass" && t.Mechanisms.Contains(m)) return true; }
                }
            return false;
        }

        /// The shared, feature-independent checks, aggregated (proof scope 3, the header cards).
        /// True when this placement's edits are recommended against (proof scope 5.3).
        public bool CoreStrip { get { return CoreState == GateState.Experimental; } }
        /// The card for the shared core.
        public GateState CoreState
        {
            get
            {
                GateState worst = GateState.Proven;
                // The core card takes the weakest state by enum order over the core checks; with
                // no core checks it stays Proven.
                foreach (string mech in Gates.Core(Placement)) { var s = State(mech); if ((int)s < (int)worst) worst = s; }
                return worst;
            }
        }
        public bool CoreFailed { get { return CoreState == GateState.Failed; } }
        /// <summary>The chip verdict of a shipped version family (scope 9 adapters).</summary>
        public GateState FamilyState(string familyId)
        {
            var fam = Gates.Family(familyId);
            // An unknown family is Experimental, not Proven.
            if (fam == null) return GateState.Experimental;
            GateState worst = GateState.Proven;
            foreach (string raw in fam.Mechanisms)
            {
                var ms = new List<string>();
                if (raw == "src:*") { ms.Add("src:top"); ms.Add("src:nested@" + Placement); }
                else if (raw.EndsWith("*", StringComparison.Ordinal)) ms.Add(raw.Substring(0, raw.Length - 1) + "Other");
                else ms.Add(raw);
                foreach (string m in ms) { var s = State(m); if ((int)s < (int)worst) worst = s; }
            }
            return worst;
        }
        /// <summary>The state of one shipped version family, for its chip and its row on the
        /// proof page: an explicit mechanism (`body.array.other`) has its own fact, any other
        /// covered mechanism is read on its own, and the family is the weakest of them.
        /// Which covered mechanisms failed and which test failed them, and whether some -
        /// but not all - of the family's source mechanisms failed.</summary>
        public FamilyLook Look(string familyId)
        {
            var r = new FamilyLook();
            var fam = Gates.Family(familyId);
            if (fam == null) { r.State = GateState.Experimental; return r; }
            var covered = new List<KeyValuePair<string, GateState>>();
            foreach (string raw in fam.Mechanisms)
            {
                if (raw == "src:*")
                {
                    covered.Add(new KeyValuePair<string, GateState>("src:top", State("src:top")));
                    covered.Add(new KeyValuePair<string, GateState>("src:nested@" + Placement, State("src:nested@" + Placement)));
                }
                else if (raw.EndsWith("*", StringComparison.Ordinal))
                {
                    string m = raw.Substring(0, raw.Length - 1) + "Other";
                    covered.Add(new KeyValuePair<string, GateState>(m, State(m)));
                }
                else covered.Add(new KeyValuePair<string, GateState>(raw, State(raw)));
            }
            var state = GateState.Proven;
            var other = GateState.Proven;
            bool anySrc = false;
            foreach (var c in covered)
            {
                if ((int)c.Value < (int)state) state = c.Value;
                if (c.Value == GateState.Failed)
                {
                    r.Failed.Add(c.Key);
                    string by = FailedBy(c.Key);
                    if (by != null && !r.BlamedBy.Contains(by)) r.BlamedBy.Add(by);
                }
                else
                {
                    if ((int)c.Value < (int)other) other = c.Value;
                    if (c.Key.StartsWith("src:", StringComparison.Ordinal)) anySrc = true;
                }
            }
            // a failed source mechanism is only a family's limit when it is the family's: some
            // other source mechanism passes (scope 5.1) and the family is about source
            // placement - a fact keyed on src:top or src:nested@other is never relabelled
            if (r.Failed.Count > 0 && r.Failed.TrueForAll(m => m.StartsWith("src:", StringComparison.Ordinal)) && anySrc && fam.Mechanisms.Contains("src:*"))
            {
                r.Partial = true;
                // FailedSrc follows only the first failed entry.
                r.FailedSrc = r.Failed[0].StartsWith("src:top", StringComparison.Ordinal) ? "top" : "nested";
                r.State = other;
            }
            else r.State = state;
            return r;
        }
        /// The tests that would decide the core mechanisms still waiting for the game (4, the
        /// header's "waits for a check").
        public List<string> CoreWaiting()
        {
            var l = new List<string>();
            foreach (string m in Gates.Core(Placement))
                if (State(m) == GateState.Experimental && !l.Exists(id => Gates.Test(id).Mechanisms.Contains(m)))
                {
                    foreach (var t in Gates.Tests)
                        if (t.Mechanisms.Contains(m) && t.Blames && t.Decides == null && !t.Void) { l.Add(t.Id); break; }
                }
            return l;
        }

        public string Adapter(string familyId)
        {
            return Gates.Adapter(FamilyState(familyId));
        }
        /// True when a family's edits are marked on this game's page (scope 9): the family is
        /// experimental and is not already recommended against together with the core.
        public bool FamilyTagged(string familyId)
        {
            var fam = Gates.Family(familyId);
            return FamilyState(familyId) == GateState.Experimental && (fam == null || !fam.Strip || !CoreStrip);
        }

        /// The judgement of one edit in this game's view.
        public EditGate Of(GateEditKey k, Edit.FieldDef def = null)
        {
            var g = new EditGate();
            g.Mechanisms.AddRange(Gates.MechanismsOf(k, def));
            g.Families.AddRange(Gates.FamiliesOf(k, def));
            foreach (string m in g.Mechanisms)
            {
                var s = State(m);
                if ((int)s < (int)g.State) g.State = s;
                if (s == GateState.Failed && !g.Locked)
                { g.Locked = true; g.LockTest = FailedBy(m); g.LockMechanism = m; }
                if (s == GateState.Inferred) g.Inferred = true;                           // the "earlier shipped versions" label (9.1)
            }
            foreach (string name in g.Families)
            {
                var fam = Gates.Family(name);
                GateState fs = GateState.Proven; bool seen = false;
                // A family is rated by the edit's own mechanisms it covers; only when it covers
                // none is the whole family's state used.
                foreach (string m in g.Mechanisms) if (fam != null && fam.Covers(m)) { seen = true; var s = State(m); if ((int)s < (int)fs) fs = s; }
                if (!seen) fs = FamilyState(name);
                // Experimental families are tagged unless the family is strip-marked and the core
                // is already recommended against.
                if (fs == GateState.Experimental && (fam == null || !fam.Strip || !CoreStrip)) { g.Tag = true; g.TagFamilies.Add(name); }
            }
            return g;
        }
        /// Convenience: the judgement of one catalog field under one edit shape.
        public EditGate Of(Model.Record r, IList<string> path, string kind, Edit.FieldDef def)
        {
            return Of(GateEditKey.Of(r, path, kind, def == null ? null : def.Id, Placement), def);
        }
    }
}
