/*
 * Runs studio commands from the command line without the window. IsCli decides whether the process
 * arguments go here or to the UI, and CommandArgs strips the optional "cli" word. Run then resets
 * and fills the shared static roots, settings and lang, opens the log and dispatches the verb to
 * one handler. Every handler reads that shared state, so Run must set it first. LoadIndex picks
 * the cached index through settings, Inspect locates and fingerprints a game install, and
 * RefuseInsideGame guards each output folder. Run maps outcomes to exit codes: 0 for success, 1
 * for help or a UsageException, 2 for a ZmsException and 3 for any other exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Shell;
using ZoneModStudio.Core.Proof;
using Text = ZoneModStudio.Core.Text;
using Cfg = ZoneModStudio.Core.Cfg;
using Build = ZoneModStudio.Core.Build;
using World = ZoneModStudio.Core.World;
using Import3d = ZoneModStudio.Core.Import3d;
using Rights = ZoneModStudio.Core.Rights;
using Check = ZoneModStudio.Core.Check;
using Present = ZoneModStudio.Core.Present;
using Records = ZoneModStudio.Core.Records;
using Archive = ZoneModStudio.Core.Archive;

namespace ZoneModStudio.Cli
{
    /// <summary>The command line interface: runs studio commands without a UI.</summary>
    public static class CliEntry
    {
        /// <summary>
        /// Run takes argv[0] as the verb and never compares it with this word. An argv that still
        /// starts with "cli" must first go through CommandArgs, or Run reports "cli" as an unknown
        /// command.
        /// </summary>
        public const string Prefix = "cli";
        public const string Invocation = "ZoneModStudio.exe cli";
        /// <summary>
        /// Shared state for one command: Run sets roots, settings and lang before dispatching, and
        /// the handlers, including the delegates passed to TableCmd and ModelCmd, read them. They
        /// are null until Run sets them.
        /// </summary>
        private static DataRoots roots;
        private static Settings settings;
        private static string lang;

        /// <summary>The verbs the command line knows.</summary>
        public static readonly string[] Verbs = { "locate", "index", "find", "show", "dump", "new",
            "set", "unset", "edits", "build", "install", "update", "uninstall", "remove",
            "rollback", "restore", "purge", "list", "recover", "decoder", "samples", "proofc",
            "text", "patchlog", "table", "model", "asset", "help", "oodle" };

        /// <summary>
        /// Routes the process arguments. "cli index" and "--help" go here, "-x" and anything
        /// ShellOpen.LooksLikeTarget accepts go to the UI, and any other single word that passes
        /// the Word pattern goes here.
        /// </summary>
        public static bool IsCli(string[] argv)
        {
            // With no arguments, or with a null first argument, the window opens.
            if (argv == null || argv.Length == 0 || argv[0] == null) return false;
            var first = argv[0];
            // An explicit prefix wins over every later test, whatever follows it.
            if (string.Equals(first, Prefix, StringComparison.OrdinalIgnoreCase)) return true;
            // The help spellings are tested before the dash rule, because "--help" and "-h" start
            // with a dash and would otherwise go to the UI.
            if (first == "--help" || first == "-h" || first == "/?") return true;
            // dashes, paths and package names go to the UI
            if (first.StartsWith("-", StringComparison.Ordinal) || ShellOpen.LooksLikeTarget(first)) return false;
            // Word accepts a letter followed by at most 39 letters, digits, underscores or
            // hyphens. "install" or even "foo" passes and reaches Run, which reports an unknown
            // verb. "my mod" fails on the space.
            return Word.IsMatch(first);
        }

        /// <summary>The arguments a command parses: everything after an explicit cli prefix.</summary>
        public static string[] CommandArgs(string[] argv)
        {
            // Only an exact case-insensitive "cli" is removed. "cli" on its own gives an empty
            // array, which Run treats as a help request.
            if (argv.Length > 0 && string.Equals(argv[0], Prefix, StringComparison.OrdinalIgnoreCase))
            {
                // The copy skips index 0, so ["cli", "find", "ak"] becomes ["find", "ak"].
                var rest = new string[argv.Length - 1];
                Array.Copy(argv, 1, rest, 0, rest.Length);
                return rest;
            }
            // Without the prefix, the same array instance is returned unchanged.
            return argv;
        }

        public static int Run(string[] argv)
        {
            // The statics are cleared first, so a second Run in the same process cannot act on the
            // previous command's folders, settings or language.
            roots = null; settings = null; lang = null;
            // The verb is lowercased with the invariant culture, so "INDEX" and "index" dispatch
            // alike. A null or missing first argument becomes "" and lands in the help branch.
            var verb = argv.Length == 0 || argv[0] == null ? "" : argv[0].ToLowerInvariant();
            // A help request prints the usage text and exits with 1, the same code as a usage
            // error, not 0.
            if (verb.Length == 0 || verb == "help" || verb == "--help" || verb == "-h" || verb == "/?")
            {
                Usage();
                return 1;
            }
            // Options are parsed from index 1, so the verb is never a positional argument. Need(a,
            // 0, ...) therefore reads the first word after the verb. The third argument is true
            // only for the table verb.
            var a = Args.Parse(argv, 1, verb == "table");
            // The language is kept in the lang field for calls that pass it and is also set on
            // Text.Strings.Lang.
            lang = a.Get("--lang") ?? Text.Strings.DefaultLang();
            Text.Strings.Lang = lang;
            // Settings are loaded from the resolved roots before the folder check, because
            // RefuseInsideGame reads settings.GameRoot.
            roots = DataRoots.Resolve(a.Get("--data-root"));
            settings = Settings.Load(roots);
            // Only an explicit --data-root is checked. A refusal is printed in the chosen language
            // and exits with 2 before the log or any folder is created.
            if (a.Get("--data-root") != null)
            {
                // explicit output folders must stay out of the game even when no index exists yet
                try { RefuseInsideGame(roots.DataRoot, "--data-root"); }
                catch (ZmsException x) { Console.Error.WriteLine(x.Describe(lang)); return 2; }
            }
            // The data folder is created only after the check above, so a refused path is never
            // created. Log.Open writes into it.
            System.IO.Directory.CreateDirectory(roots.DataRoot);
            Log.Open(roots.DataRoot);
            // The full command line is logged, so the log records which verb and options produced
            // the entries that follow.
            Log.Info("cli " + string.Join(" ", argv));
            try
            {
                switch (verb)
                {
                    // The oodle verb prints a notice, then runs the same check as "decoder test"
                    // and returns that check's exit code.
                    case "oodle":
                        // the retired native decompressor: name the right verb instead of failing generically
                        Console.Error.WriteLine(Text.Strings.Get(lang, "cli.verb.gone"));
                        return DecoderTest(a.Get("--game-root"));
                    case "locate": return Locate();
                    case "index": return Index(a);
                    case "find": return Find(a);
                    case "show": return Show(a);
                    case "dump": return Dump(a);
                    case "new": return New(a);
                    case "set": return Set(a);
                    case "unset": return Unset(a);
                    case "edits": return Edits(a);
                    case "build": return BuildCmd(a);
                    // "update" and "install" are one handler, and so are "remove" and "uninstall"
                    // below.
                    case "update": case "install": return InstallCmd(a);
                    case "remove": case "uninstall": return Uninstall(a);
                    case "rollback": return RollbackCmd(a);
                    case "restore": return Restore(a);
                    case "purge": return Purge(a);
                    case "list": return ListCmd(a);
                    case "recover": return RecoverCmd(a);
                    case "decoder": return DecoderCmd(a);
                    case "samples": return Samples(a);
                    case "proofc": return ProofCCmd(a);
                    case "text": return TextCmd(a);
                    case "patchlog": return PatchLogCmd(a);
                    // The table and model verbs get LoadIndex, Inspect and RefuseInsideGame as
                    // delegates. They use the same static state, and the index is loaded only when
                    // one of them calls the delegate.
                    case "table": return TableCmd.Run(a, roots, lang, () => LoadIndex(), RefuseInsideGame);
                    case "model": return ModelCmd.Model(a, lang, () => LoadIndex(), Inspect, RefuseInsideGame);
                    case "asset": return ModelCmd.Asset(a, lang);
                    // An unknown verb prints the usage text and exits with 1.
                    default:
                        Console.Error.WriteLine("unknown command: " + argv[0]);
                        Usage();
                        return 1;
                }
            }
            catch (ZmsException x)
            {
                // A ZmsException is logged by message and printed through Describe in the run's
                // language. The E24 code gets one extra command line hint. The exit code is 2.
                Log.Error(x.Message);
                Console.Error.WriteLine(x.Describe(lang));
                if (x.Code == "E24") Console.Error.WriteLine(Text.Strings.Get(lang, "err.E24.cli"));
                return 2;
            }
            catch (UsageException x)
            {
                // Usage errors are printed as plain text and are not written to the log.
                Console.Error.WriteLine(x.Message);
                return 1;
            }
            catch (Exception x)
            {
                // Any other exception is written to the log in full, while the console copy goes
                // through Redactor.Clean first. The exit code is 3.
                Log.Error(x.ToString());
                Console.Error.WriteLine("internal error: " + Redactor.Clean(x.ToString()));
                return 3;
            }
        }

        /// <summary>
        /// The usage text goes to standard output, also when it follows an unknown-command error on
        /// standard error. It lists the exit codes that table import uses.
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine("Zone Mod Studio 0.3.1-beta command line (ZoneModStudio.exe cli COMMAND ...)");
            Console.WriteLine("  ZoneModStudio.exe cli locate");
            Console.WriteLine("  ZoneModStudio.exe cli index [--game-root DIR] [--force]");
            Console.WriteLine("  ZoneModStudio.exe cli find TEXT [--kind weapon|armor|item|npc|trader] [--technical]");
            Console.WriteLine("  ZoneModStudio.exe cli show REF [--text] [--all-fields]");
            Console.WriteLine("  ZoneModStudio.exe cli dump --out DIR [--group G] [--layer L] [--all]");
            Console.WriteLine("  ZoneModStudio.exe cli new PROJECT.zmsproj --name ModName [--title-uk T] [--title-en T]");
            Console.WriteLine("  ZoneModStudio.exe cli set PROJECT REF FIELD VALUE [--element E] [--inheritors]");
            Console.WriteLine("  ZoneModStudio.exe cli unset PROJECT EDIT_ID");
            Console.WriteLine("  ZoneModStudio.exe cli edits PROJECT");
            Console.WriteLine("  ZoneModStudio.exe cli build PROJECT [--out DIR] [--nexus]");
            Console.WriteLine("  ZoneModStudio.exe cli install --game DIR PAK|build.json [--adopt]");
            Console.WriteLine("  ZoneModStudio.exe cli uninstall --game DIR ModName");
            Console.WriteLine("  ZoneModStudio.exe cli rollback|restore --game DIR ModName");
            Console.WriteLine("  ZoneModStudio.exe cli purge --game DIR ModName --yes");
            Console.WriteLine("  ZoneModStudio.exe cli list|recover --game DIR");
            Console.WriteLine("  ZoneModStudio.exe cli recover --game DIR --discard --yes   (gives up an unfinished operation; backups are kept)");
            Console.WriteLine("  ZoneModStudio.exe cli decoder test [--game-root DIR]");
            Console.WriteLine("  ZoneModStudio.exe cli samples --out DIR");
            Console.WriteLine("  ZoneModStudio.exe cli proofc --out DIR");
            Console.WriteLine("  ZoneModStudio.exe cli text export PROJECT FILE | text apply PROJECT FILE");
            Console.WriteLine("  ZoneModStudio.exe cli patchlog [--log FILE] [--game DIR] [--build build.json]");
            Console.WriteLine("  ZoneModStudio.exe cli table export PROJECT|- FILE --rows KIND[/CLASS] [--columns main|all|ROLE|PRESET.zmscols] [--format xlsx|csv-uk|csv-en|tsv]");
            Console.WriteLine("                   [--decimal ,|.] [--no-game-columns] [--changed-only] [--all-records]");
            Console.WriteLine("  ZoneModStudio.exe cli table import PROJECT FILE [--dry-run] [--inheritors only|also] [--patch apply|skip] [--conflicts file|studio]");
            Console.WriteLine("                   [--unsure apply|skip] [--allow-errors] [--json]");
            Console.WriteLine("  ZoneModStudio.exe cli table columns check PRESET.zmscols | table columns code PRESET.zmscols");
            Console.WriteLine("  table import exit codes: 0 applied or nothing to change, 1 usage, 2 refused or errors, 3 internal, 4 a decision is needed, 5 applied with --allow-errors");
            Console.WriteLine("  ZoneModStudio.exe cli model inspect FILE | model build --project P [--asset aN] [--out DIR] [--game-root DIR] [--nexus] | model check --project P [--game-root DIR] | model likeness FILE [--game-root DIR]");
            Console.WriteLine("  ZoneModStudio.exe cli asset check UTOC");
            Console.WriteLine("Global: --data-root DIR  --lang uk|en");
            Console.WriteLine("Waiting: ZoneModStudio.exe is a window program. .cmd and .bat files wait for it on their own.");
            Console.WriteLine("  PowerShell: capture the output ($o = & .\\ZoneModStudio.exe cli ...) or use Start-Process -Wait -NoNewWindow -PassThru.");
            Console.WriteLine("  Interactive cmd window: start \"\" /wait \"ZoneModStudio.exe\" cli ...");
            Console.WriteLine("REF: SID, GROUP:KEY or LAYER:GROUP:KEY. FIELD: catalog id (weapon.magazine) or a path (Protection/Radiation).");
        }

        /// <summary>The --data-root override is checked against every known game too, not
        /// only the remembered one: a fresh machine has no settings yet.</summary>
        private static void RefuseInsideGame(string dir, string what)
        {
            // The folders to refuse are the remembered game root plus every install the locator
            // finds now. The summary explains why both are needed.
            var known = new List<string>();
            if (settings != null && !string.IsNullOrEmpty(settings.GameRoot)) known.Add(settings.GameRoot);
            // A failing locator only adds a warning. The check still runs against whatever roots
            // are already known.
            try
            {
                foreach (var c in GameLocator.Locate(new LocatorEnv())) known.Add(c.Root);
            }
            catch (Exception x) { Log.Warn("locate for the output check: " + x.Message); }
            // A root whose comparison throws is skipped rather than failing the command. A match
            // on any root throws E11, which Run turns into exit 2.
            foreach (var root in known)
            {
                bool inside; try { inside = PathRules.SameOrWithin(root, dir); } catch (Exception) { continue; }
                if (inside) throw new ZmsException("E11", what + " refuses any folder inside the game", null);
            }
            // an unknown game root with the signature anywhere above it is just as off limits
            var p = dir; for (int i = 0; i < 64 && !string.IsNullOrEmpty(p); i++, p = System.IO.Path.GetDirectoryName(p))
            {
                // The walk goes up through GetDirectoryName, which returns null above a drive root
                // and ends the loop, for at most 64 levels. For D:\G\Mods\out it tests out, Mods,
                // G and D:\, and if FolderCheck reports a game signature at any level, the output
                // folder is refused.
                string det; try { det = GameLocator.FolderCheck(p); } catch (Exception) { continue; }
                if (det != null) throw new ZmsException("E11", what + " refuses any folder inside the game", null);
            }
        }

        /// <summary>
        /// i counts positionals after the verb. For "set PROJECT REF FIELD VALUE", index 3 is
        /// VALUE. A missing word becomes a UsageException, so the exit code is 1.
        /// </summary>
        private static string Need(Args a, int i, string what)
        {
            if (a.Pos.Count <= i) throw new UsageException("missing " + what);
            return a.Pos[i];
        }

        private static int Locate()
        {
            // Every install the locator finds is printed as a tab-separated line: the store, its
            // localized name, the platform and the root.
            var cands = GameLocator.Locate(new LocatorEnv());
            // No install found is E01, so the exit code is 2.
            if (cands.Count == 0) throw new ZmsException("E01", "", null);
            foreach (var c in cands)
                Console.WriteLine(c.Store + "\t" + Text.Strings.Get("store." + c.Store) + "\t" + c.Platform + "\t" + c.Root
                    + (c.SteamBuildId != null ? "\tbuildid " + c.SteamBuildId : "") + (c.SteamDlc1Depot ? "\tDLC1 depot" : ""));
            return 0;
        }

        /// <summary>
        /// Turns a game root, or null, into an inspected install with its store and build id filled
        /// from the locator when possible.
        /// </summary>
        private static GameInstall Inspect(string root)
        {
            // File stamps are cached in stamps.json under the data folder and saved after
            // inspection, so later runs can reuse them.
            var cache = new StampCache(System.IO.Path.Combine(roots.DataRoot, "stamps.json"));
            string store = "manual", steamBuild = null;
            // With no --game-root, the root remembered by the last index run is used.
            if (root == null) root = settings.GameRoot;
            // When root is still null, the first located install is taken whole. When root is
            // known, only a matching located install supplies the store and build id. Otherwise
            // the store stays "manual" and the build id stays null.
            foreach (var c in GameLocator.Locate(new LocatorEnv()))
                if (root == null || string.Equals(PathRules.Full(c.Root), PathRules.Full(root), StringComparison.OrdinalIgnoreCase))
                { root = root ?? c.Root; store = c.Store; steamBuild = c.SteamBuildId; break; }
            // Neither a given, remembered nor located root means E01.
            if (root == null) throw new ZmsException("E01", "", null);
            var g = GameInstall.Inspect(root, store, steamBuild, cache);
            cache.Save();
            return g;
        }

        // ------------ index ------------

        private static int Index(Args a)
        {
            // The stopwatch covers the inspection as well as the index build, so the total printed
            // at the end includes both.
            var w = System.Diagnostics.Stopwatch.StartNew();
            var g = Inspect(a.Get("--game-root"));
            Console.WriteLine("game: " + g.Root + " (" + g.Store + ", " + g.Platform + ")");
            Console.WriteLine("exe sha256: " + g.ExeSha256);
            Console.WriteLine("build key: " + g.BuildKey);
            Console.WriteLine("DLC1: " + (g.Dlc1 ? "yes" : "no") + "; editions: " + string.Join(", ", g.Editions.ToArray()));
            // The retired --oodle flag only produces a notice here. It has no effect on the build.
            WarnGoneFlags(a);
            // SyncProgress prints each progress line on the calling thread as soon as it is
            // reported, so the lines keep their order with the summary printed afterwards.
            var opts = new IndexOptions { Force = a.Has("--force"), Progress = new SyncProgress(s => Console.WriteLine("  " + s)) };
            bool built;
            // built reports whether a new index was made or an up-to-date cache was reused, which
            // decides the first summary word and whether timings are shown.
            var idx = IndexBuilder.OpenOrBuild(g, roots, settings, opts, out built);
            // The game root and cache folder are remembered here. LoadIndex and MakeInstaller read
            // lastCache in later commands, so "index" must have run once before most other verbs.
            settings.GameRoot = g.Root;
            settings.Data["lastCache"] = idx.Dir;
            settings.Save();
            var c = idx.Meta.Obj("counts");
            Console.WriteLine((built ? "built" : "already up to date") + ": " + idx.Dir);
            Console.WriteLine("projectVersion: " + idx.Meta.Obj("game").Str("projectVersion"));
            // The named counts are shown as named/total, such as "items named 812/900". The values
            // are strings from the meta counts object.
            Console.WriteLine("records: " + idx.Records.Count + "; nodes: " + c.Str("nodes")
                + "; items named " + c.Str("itemsNamed") + "/" + c.Str("items")
                + "; NPC prototypes named " + c.Str("npcPrototypesNamed") + "/" + c.Str("npcPrototypes"));
            Console.WriteLine("loc keys uk/en: " + c.Str("locUk") + "/" + c.Str("locEn"));
            var res = c.Obj("resolve");
            var sb = new System.Text.StringBuilder();
            // Each resolve key is printed as key=value separated by spaces, and the trailing space
            // is trimmed before printing.
            foreach (var k in res.Keys) sb.Append(k).Append('=').Append(res.Str(k)).Append(' ');
            Console.WriteLine("resolve: " + sb.ToString().Trim());
            var t = idx.Meta.Obj("timings");
            // Timings exist only for a fresh build. A reused cache skips this line.
            if (built && t != null)
            {
                var sb2 = new System.Text.StringBuilder();
                // A timing key ending in "Seconds" is printed without that suffix and with an "s"
                // unit after the value.
                foreach (var k in t.Keys) sb2.Append(k.Replace("Seconds", "")).Append('=').Append(t.Str(k)).Append("s ");
                Console.WriteLine("timings: " + sb2.ToString().Trim());
            }
            // Milliseconds are divided by 1000 and printed with two decimals in the invariant
            // culture, so 1234 ms shows as "1.23 s".
            Console.WriteLine("total: " + (w.ElapsedMilliseconds / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " s");
            return 0;
        }

        /// <summary>
        /// Loads the index that the last "index" run recorded, or a fallback cache.
        /// </summary>
        private static GameIndex LoadIndex()
        {
            var dir = settings.Data.Str("lastCache");
            // If the recorded folder is missing or not marked complete, CacheStore.Latest chooses
            // a cache under the data roots instead.
            if (dir == null || !CacheStore.IsComplete(dir)) dir = CacheStore.Latest(roots);
            // With no cache at all, a usage error tells the user to run index first. The exit code
            // is 1.
            if (dir == null) throw new UsageException("no index yet: run 'ZoneModStudio.exe cli index' first");
            return CacheStore.Load(dir);
        }

        private static string KindLabel(Record r)
        {
            // The label is looked up by the record's kind under the "kind." key prefix.
            return Text.Strings.Get("kind." + r.Kind);
        }

        private static int Find(Args a)
        {
            var text = Need(a, 0, "TEXT");
            bool trunc;
            // At most 200 hits are returned. trunc is set when more exist, and the count line then
            // shows "200+" with a hint to refine the search.
            var hits = LoadIndex().Search(text, a.Get("--kind"), a.Has("--technical"), lang, 200, out trunc);
            foreach (var h in hits)
            {
                var r = h.Record;
                Console.WriteLine(Pad(KindLabel(r), 16) + Pad(r.Layer, 9) + Pad(r.Group + ":" + r.Key, 58) + Line(r));
            }
            Console.WriteLine(hits.Count + (trunc ? "+ (" + Text.Strings.Get("label.refine") + ")" : "") + " result(s)");
            // Goals.Match gets the search text and is told whether any records matched, so goal
            // suggestions are printed even when no record matched.
            var goals = Goals.Match(text, 3, hits.Count > 0);
            foreach (var gh in goals)
            {
                // A goal hit without a Goal object is labelled by the catalog label of its first
                // field in the current language.
                var t = gh.Goal != null ? Text.Strings.Get("goal." + gh.Goal.Id + ".title") : FieldCatalog.Get(gh.Fields[0]).Label(lang);
                if (gh.NotYet)
                    Console.WriteLine("goal: " + t + " - " + Text.Strings.Get("ui.goal.notyet")
                        + (gh.Goal.Instead != null ? " (" + gh.Goal.Instead + ")" : ""));
                else
                    Console.WriteLine("goal: " + t + " - " + string.Join(", ", gh.Fields.ToArray())
                        + " [" + string.Join(", ", gh.Cards().ToArray()) + "]" + (gh.Goal != null && gh.Goal.Partial ? " (" + Text.Strings.Get("goal." + gh.Goal.Id + ".why") + ")" : ""));
            }
            // Searches that find nothing are logged with their text.
            if (hits.Count == 0) Log.Info("search found nothing: '" + text + "'");
            return 0;
        }

        /// <summary>
        /// Gives both display names. Uk null with en "Bread" prints "- / Bread", and both null
        /// prints the localized no-name label.
        /// </summary>
        private static string Line(Record r)
        {
            var uk = r.NameUk;
            var en = r.NameEn;
            if (uk == null && en == null) return "(" + Text.Strings.Get("label.noname") + ")";
            return (uk ?? "-") + " / " + (en ?? "-");
        }

        /// <summary>
        /// Left-aligns a column. Pad("abc", 5) is "abc  ". A longer string is not cut, and
        /// Pad("abcdef", 5) is "abcdef " with one space, so later columns shift but stay separated.
        /// </summary>
        private static string Pad(string s, int n)
        {
            s = s ?? "";
            return s.Length < n ? s + new string(' ', n - s.Length) : s + " ";
        }

        /// <summary>
        /// Several hits are accepted only when all share one group, and the first is returned. A
        /// reference found in two groups must be written as GROUP:KEY.
        /// </summary>
        private static Record Pick(GameIndex gi, string reference)
        {
            var hits = gi.ResolveRecordRef(reference);
            if (hits.Count == 0) throw new UsageException("record not found: " + reference + " (use ZoneModStudio.exe cli find)");
            var first = hits[0];
            foreach (var r in hits) if (r.Group != first.Group)
                    throw new UsageException("ambiguous: " + reference + " exists in several groups; use GROUP:KEY");
            return first;
        }

        private static int Show(Args a)
        {
            var gi = LoadIndex();
            var r = Pick(gi, Need(a, 0, "REF"));
            // The card gathers the records, fields and inheritors that Show prints. Set uses the
            // same card to find catalog fields.
            var card = RecordCard.Build(gi, r);
            Console.WriteLine("== " + KindLabel(r) + ": " + Line(r));
            // The SID is shown only when it differs from the key. Records outside the "base" layer
            // are marked experimental.
            Console.WriteLine("   " + r.Ref + (r.Sid != null && r.Sid != r.Key ? "  (SID = " + r.Sid + ", root key differs)" : "")
                + (r.Layer != "base" ? "  [" + Text.Strings.Get("label.experimental") + "]" : ""));
            if (r.NameKey != null) Console.WriteLine("   name key: " + r.NameKey + (r.NameVia != null ? " via " + r.NameVia : ""));
            var copies = gi.Copies(r.Group, r.Key);
            // With several copies of one group and key across packs, each layer is listed, with
            // "(differs)" where its hash differs from this record's. The effective copy comes from
            // gi.Effective.
            if (copies.Count > 1)
            {
                var where = new List<string>();
                foreach (var c in copies) where.Add(c.Layer + (c.Hash == r.Hash ? "" : " (differs)"));
                Console.WriteLine("   copies in packs: " + string.Join(", ", where.ToArray()) + "; effective: " + gi.Effective(r.Group, r.Key).Layer
                    + " [guess: later pack wins]; edits patch every copy");
            }
            // The inheritance chain is printed parent by parent as LAYER:KEY joined by arrows,
            // followed by how it was resolved.
            var chain = Resolver.Chain(r, gi.Records);
            if (chain.Count > 0)
            {
                var parts = new List<string>();
                foreach (var p in chain) parts.Add(p.Layer + ":" + p.Key);
                Console.WriteLine("   inherits: " + string.Join(" -> ", parts.ToArray()) + " (" + r.ResolveHow + ")");
            }
            Console.WriteLine("-- records in this card");
            foreach (var c in card.Records)
            {
                Console.WriteLine("   " + Pad(c.Role, 15) + c.Record.Ref + (c.Record.Src != null ? "  src " + c.Record.Src : ""));
                // SharedWith lists other entries that change along with this record, so an edit
                // here is not local to one item.
                if (c.SharedWith.Count > 0)
                {
                    var also = new List<string>();
                    foreach (var x in c.SharedWith) also.Add(x.Key + (x.Display(lang) != x.Key ? " (" + x.Display(lang) + ")" : ""));
                    Console.WriteLine("      " + Text.Strings.Get("label.also_changes") + ": " + string.Join(", ", also.ToArray()));
                }
            }
            if (card.Inheritors.Count > 0)
            {
                var inh = new List<string>();
                foreach (var x in card.Inheritors) inh.Add(x.Layer + ":" + x.Key);
                Console.WriteLine("-- inheritors (" + card.Inheritors.Count + "): " + string.Join(", ", inh.ToArray()));
            }
            Console.WriteLine("-- main fields");
            foreach (var f in card.Fields)
            {
                var shown = f.Vanilla;
                // A field with the rpm converter shows its stored value followed by the converted
                // rate in parentheses.
                if (f.Def.Converter == "rpm") shown = f.Vanilla + " (" + NumberInput.ToDisplay("rpm", Cfg.ValueLexer.Scalar(f.Vanilla)).ToString(CultureInfo.InvariantCulture) + " rpm)";
                double lo, hi;
                // The game-wide range comes from the field's census when one exists. R formatting
                // prints the shortest round-trip text for each bound. A mixed census names whether
                // the range is for percent or plain values.
                var census = f.Census != null && f.Census.RangeFor(f.Kind, out lo, out hi)
                    ? "  [game range " + lo.ToString("R", CultureInfo.InvariantCulture) + ".." + hi.ToString("R", CultureInfo.InvariantCulture)
                      + (f.Census.Mixed ? " for " + (f.Kind == "percent" ? "percent" : "plain") + " values" : "") + "]"
                    : "";
                // An editable field shows its value kind. A locked one shows "locked:" with its
                // lock reason instead.
                Console.WriteLine("   " + Pad(f.Def.Id, 28) + Pad(f.Def.LabelWithUnit(lang) + (f.Element != null && f.Element.Length > 0 ? " [" + f.Element + "]" : ""), 46) + Pad(shown, 14)
                    + (f.Editable ? f.Kind : "locked:" + f.Lock) + (f.Experimental ? " " + Text.Strings.Get("label.experimental") : "") + census);
                Console.WriteLine("      " + f.Record.Ref + "  " + f.PathText
                    + (f.Shadowed ? "  (not used by the game: the magazine " + f.ShadowedBy.Key + " sets the capacity)" : ""));
                // The "shadowed" note is skipped because the line above already explains it; an
                // inherited value names the parent it comes from.
                foreach (var n in f.Notes) if (n != "shadowed") Console.WriteLine("      note: " + (n.StartsWith("inherited:", StringComparison.Ordinal)
                    ? Text.Strings.Format("ui.field.inherited", n.Substring("inherited:".Length)) : n));
            }
            // Either flag prints the full text of every record on the card after the field table.
            if (a.Has("--all-fields") || a.Has("--text"))
                foreach (var c in card.Records)
                {
                    Console.WriteLine("-- " + c.Record.Ref);
                    Console.Write(Cfg.CfgTextPrinter.ToGameText(gi.Tree(c.Record)));
                }
            return 0;
        }

        private static int Dump(Args a)
        {
            var outDir = a.Get("--out");
            // --out is checked first, before the path is resolved and refused inside the game.
            if (outDir == null) throw new UsageException("--out DIR is required");
            // The folder is made absolute before the check, so a relative path is compared against
            // the game roots correctly.
            outDir = System.IO.Path.GetFullPath(outDir);
            RefuseInsideGame(outDir, "dump");
            // --all reads the game files directly instead of the index. The --group filter still
            // applies there, but --layer is ignored.
            if (a.Has("--all")) return DumpAll(outDir, a);
            var gi = LoadIndex();
            var group = a.Get("--group");
            var layer = a.Get("--layer");
            int n = 0;
            // Many records share one bin, so each layer and group pair is written once. The first
            // record seen for the pair triggers the write.
            var done = new HashSet<string>();
            foreach (var r in gi.Records)
            {
                if (group != null && r.Group != group) continue;
                if (layer != null && r.Layer != layer) continue;
                if (!done.Add(r.Layer + ":" + r.Group)) continue;
                var bin = gi.Bin(r.Layer, r.Group);
                // Slashes in a group become backslashes, so "WeaponData/X" is written as
                // LAYER\WeaponData\X.cfg.txt under the output folder.
                var path = System.IO.Path.Combine(outDir, r.Layer, r.Group.Replace('/', '\\') + ".cfg.txt");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // UTF-8 without a byte order mark, with "\n" line endings set just below.
                using (var w = new System.IO.StreamWriter(path, false, new UTF8Encoding(false)))
                {
                    w.NewLine = "\n";
                    Cfg.CfgTextPrinter.WriteAllGame(w, bin);
                }
                n++;
            }
            Console.WriteLine(n + " file(s) written to " + outDir + " (game data: keep them on this PC)");
            return 0;
        }

        // ------------ full-game dump ------------

        private static int DumpAll(string outDir, Args a)
        {
            // Inspect takes --game-root here, so the root can be one that RefuseInsideGame did not
            // know.
            var g = Inspect(a.Get("--game-root"));
            // A second check against the inspected root covers that case.
            if (PathRules.SameOrWithin(g.Root, outDir)) throw new ZmsException("E11", "dump refuses any folder inside the game", null);
            var w = System.Diagnostics.Stopwatch.StartNew();
            int n = 0;
            long bytes = 0;
            using (var reader = GameSource.Open(g))
            {
                WarnGoneFlags(a);
                // The decoder self-test runs before any file is read from the game.
                DecoderSelfTest.Require(reader);
                foreach (var f in new List<string>(reader.Files.Keys))
                {
                    // Only .cfg.bin files are decoded. Other files in the reader are skipped.
                    if (!f.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase)) continue;
                    string paks, key;
                    // Names that Packs.TrySplit cannot split into a pack part and a key are
                    // skipped.
                    if (!Packs.TrySplit(f, out paks, out key)) continue;
                    // The group is the key without its suffix: "WeaponData/X.cfg.bin" gives
                    // "WeaponData/X".
                    var group = key.Substring(0, key.Length - ".cfg.bin".Length);
                    if (a.Get("--group") != null && group != a.Get("--group")) continue;
                    var bin = Cfg.CfgBin.Parse(reader.Read(f), f);
                    // SafeJoin combines the group with the layer folder derived from the pack
                    // part.
                    var path = PathRules.SafeJoin(System.IO.Path.Combine(outDir, Packs.LayerOf(paks)), group + ".cfg.txt");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    // A 1 MiB write buffer, UTF-8 without a byte order mark and "\n" line endings.
                    using (var sw = new System.IO.StreamWriter(path, false, new UTF8Encoding(false), 1 << 20))
                    {
                        sw.NewLine = "\n";
                        Cfg.CfgTextPrinter.WriteAllGame(sw, bin);
                    }
                    // The total is measured from the written files, so it reflects the text size,
                    // not the binary size.
                    bytes += new System.IO.FileInfo(path).Length;
                    n++;
                }
            }
            settings.Save();
            // Dividing by 1048576 gives MiB with one decimal: 5,767,168 bytes prints as "5.5 MB".
            Console.WriteLine(n + " cfg.bin decoded to text, " + (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)
                + " MB, " + w.ElapsedMilliseconds + " ms -> " + outDir + " (game data: keep it on this PC)");
            return 0;
        }

        // ------------ projects ------------

        private static int New(Args a)
        {
            // An existing project file is never overwritten.
            var path = System.IO.Path.GetFullPath(Need(a, 0, "PROJECT"));
            if (System.IO.File.Exists(path)) throw new UsageException("project already exists: " + path);
            var name = a.Get("--name");
            // Without --name, the mod name is suggested from the Ukrainian title, else the English
            // title, else an empty string.
            if (name == null) name = Text.Translit.SuggestModName(a.Get("--title-uk") ?? a.Get("--title-en") ?? "");
            var p = Project.Create(name, a.Get("--title-uk"), a.Get("--title-en"), a.Get("--author"));
            p.Save(path);
            // The printed modKey comes from Project.Create, not from any argument.
            Console.WriteLine("project " + p.ModName + " (modKey " + p.ModKey + ") -> " + path);
            return 0;
        }

        private static int Set(Args a)
        {
            var projectArg = Need(a, 0, "PROJECT");
            var refText = Need(a, 1, "REF");
            var fieldArg = Need(a, 2, "FIELD");
            var valueArg = Need(a, 3, "VALUE");
            var p = Project.Load(System.IO.Path.GetFullPath(projectArg));
            var gi = LoadIndex();
            // The index is given the project's placement before the record is picked and the edit
            // is planned.
            gi.Placement = p.Placement;
            var target = Pick(gi, refText);
            Record record;
            List<string> path;
            string catalogId = null;
            // A FIELD that is a catalog id goes through the card. Any other FIELD is a slash path
            // on the picked record.
            if (FieldCatalog.Get(fieldArg) != null)
            {
                var card = RecordCard.Build(gi, target);
                // --element narrows fields that occur more than once. No match is a usage error,
                // and more than one match lists each path and element to choose from.
                var fs = card.FindFields(fieldArg, a.Get("--element"));
                if (fs.Count == 0) throw new UsageException("field " + fieldArg + " is not on this card");
                if (fs.Count > 1)
                {
                    var list = new StringBuilder("several elements match; add --element with one of:");
                    foreach (var f in fs) list.Append("\n   ").Append(f.PathText).Append("  ").Append(f.Element);
                    throw new UsageException(list.ToString());
                }
                // The field can live on another record of the card, so the edit targets
                // fs[0].Record, which may not be the record that was picked.
                record = fs[0].Record;
                path = fs[0].Path;
                catalogId = fieldArg;
                // If the record being edited is shared with other entries, they are named before
                // the edit is made.
                foreach (var sec in card.Records) if (ReferenceEquals(sec.Record, record) && sec.SharedWith.Count > 0)
                    {
                        var names = new List<string>();
                        foreach (var x in sec.SharedWith) names.Add(x.Key);
                        Console.WriteLine(Text.Strings.Get("label.also_changes") + ": " + string.Join(", ", names.ToArray()));
                    }
            }
            else
            {
                record = target;
                // "Protection/Radiation" becomes ["Protection", "Radiation"] and is applied to the
                // picked record itself.
                path = new List<string>(fieldArg.Split('/'));
            }
            SetResult res;
            // Only relation codes and NotANumber codes are caught and translated here. Any other
            // ZmsException reaches Run and exits with 2 there.
            try { res = EditService.Set(p, gi, record, path, catalogId, valueArg, a.Has("--inheritors")); }
            catch (ZmsException x) when (x.Code.StartsWith("rel:", StringComparison.Ordinal) || x.Code.StartsWith(Codes.NotANumber + ".", StringComparison.Ordinal))
            {
                // The window's words for the same input. Relation errors arrive as
                // "rel:KIND[:LIMIT:VALUE]": "rel:max:30:45" formats rel.max with the value 45 and the
                // limit 30. For suggest, everything after "rel:suggest:" is passed on, colons
                // included. NumberInput's E06.int and E06.ambiguous read as the table import words
                // them. The localized line is printed and the verb exits with 2.
                var sp = x.Code.Split(':');
                string msg;
                // A one-part code such as E06.int uses the table report's wording.
                if (sp.Length == 1) msg = Core.Table.TableReport.ErrorText(new Core.Table.PlanError { Code = x.Code }, lang);
                else if (sp.Length >= 3 && sp[1] == "suggest") msg = string.Format(Text.Strings.Get("rel.suggest"), x.Code.Substring("rel:suggest:".Length));
                else if (sp.Length >= 4 && (sp[1] == "max" || sp[1] == "min"))
                    msg = string.Format(Text.Strings.Get(sp[1] == "max" ? "rel.max" : "rel.min"), sp[3], sp[2]);
                else msg = Text.Strings.Get("rel." + sp[1]);
                Console.Error.WriteLine(msg);
                return 2;
            }
            // The project is saved before the results are printed, so the edit is kept even if
            // printing fails.
            p.Save();
            foreach (var wn in res.Warnings) Console.WriteLine("warning: " + wn);
            // No added edit means the new value equals the game value. If an earlier edit for the
            // same spot existed, it was removed, and otherwise nothing changed.
            if (res.Added.Count == 0)
                Console.WriteLine("value equals the game value (" + res.Vanilla + "); " + (res.Removed.Count > 0 ? "edit removed" : "nothing to change"));
            foreach (var e in res.Added)
                Console.WriteLine(e.Id + "  " + e.Pack + " " + e.Bin + " " + e.Root + "/" + e.PathText + "  " + e.Vanilla + " -> " + Written(e));
            // Without --inheritors, the descendants in the same group are counted when the same
            // path on them is a leaf holding the same game value. Two such children print the
            // localized question with 2 and a hint to pass --inheritors.
            if (!a.Has("--inheritors"))
            {
                int cand = 0;
                foreach (var d in gi.Descendants(record))
                {
                    if (d.Group != record.Group) continue;
                    var node = gi.Tree(d).Find(path);
                    if (node != null && node.Kids == null && node.Value == res.Vanilla) cand++;
                }
                if (cand > 0) Console.WriteLine(Text.Strings.Format("inheritors.question", cand) + " (--inheritors)");
            }
            return 0;
        }

        private static int Unset(Args a)
        {
            // The project path is made absolute before loading, and the project is saved back in
            // place after the removal.
            var p = Project.Load(System.IO.Path.GetFullPath(Need(a, 0, "PROJECT")));
            var id = Need(a, 1, "EDIT_ID");
            // An unknown edit id is a usage error and leaves the project unchanged.
            if (!p.Remove(id)) throw new UsageException("no edit " + id);
            p.Save();
            Console.WriteLine("removed " + id);
            return 0;
        }

        private static int Edits(Args a)
        {
            var p = Project.Load(Need(a, 0, "PROJECT"));
            var gi = LoadIndex();
            // Edits are compared with the current index through GameIndexVanilla.
            var v = new GameIndexVanilla(gi);
            Console.WriteLine(p.ModName + " (" + p.ModKey + "), " + p.Edits.Count + " edit(s)");
            foreach (var e in p.Edits)
            {
                // Rebase.Check tells whether the game value each edit recorded still matches. For
                // "vanilla-changed", the current game value is shown after the edit.
                var reb = Rebase.Check(e, v);
                Console.WriteLine(Pad(e.Id, 5) + Pad(reb.State, 16) + e.Pack + " " + e.Root + "/" + e.PathText + "  " + e.Vanilla + " -> " + Written(e)
                    + (reb.State == "vanilla-changed" ? " (game now " + reb.CurrentVanilla + ")" : ""));
            }
            return 0;
        }

        /// <summary>
        /// Renders the numeric value of an edit in the lexer form for its kind. If parsing or
        /// rendering throws, the stored text is shown as it is.
        /// </summary>
        private static string Written(EditEntry e)
        {
            try { return Cfg.ValueLexer.Render(e.Kind, e.NumericValue()); }
            catch (Exception) { return e.Value; }
        }

        private static int BuildCmd(Args a)
        {
            var p = Project.Load(Need(a, 0, "PROJECT"));
            var gi = LoadIndex();
            gi.Placement = p.Placement;
            // Without --out, the build goes to BuildsDir\ModName. Either folder is refused if it
            // lies in the game.
            var outDir = System.IO.Path.GetFullPath(a.Get("--out") ?? System.IO.Path.Combine(roots.BuildsDir, p.ModName));
            RefuseInsideGame(outDir, "build --out");
            // World data is loaded from the game only when the project has world edits, the index
            // lacks the data and --game-root was given.
            if (World.WorldKinds.Any(p) && World.WorldData.Of(gi) == null && a.Get("--game-root") != null)
                World.WorldData.Ensure(Inspect(a.Get("--game-root")), gi);
            Build.BuildResult res;
            string modsDir = null;
            JObject gameReg = null;
            // With --game, the installed mods folder and the game registry are also read for the
            // SID code check.
            if (a.Get("--game") != null)
            {
                var installer = MakeInstaller(a);
                modsDir = installer.ModsDir;
                gameReg = installer.GameRegistry();
            }
            // The decoder set is shared by the SID gathering and the model environment and is
            // disposed after the build.
            using (var decoders = new Archive.DecoderSet())
            {
                var sids = Records.SidUniverse.Gather(gi, p, modsDir, roots.ProjectsDir, gameReg, decoders);
                // Files that could not be read are warned about, not treated as errors, so the
                // build still goes on.
                foreach (var u in sids.Unread) Console.WriteLine("warning: not read for the code check: " + u);
                // Projects with model builds need an opened game environment, which is inspected
                // from --game-root or the remembered root.
                if (Import3d.ModelBuilds.Needed(p))
                {
                    using (var env = Import3d.ModelEnv.Open(Inspect(a.Get("--game-root")), gi, decoders))
                    {
                        // With --nexus, a failed rights check stops before building and exits with
                        // 3, the code Run otherwise uses for internal errors.
                        if (a.Has("--nexus") && !NexusRightsOk(p, gi, env)) return 3;
                        // Progress messages are keys and are translated to the run's language as
                        // they arrive.
                        res = Build.ModBuilder.Build(p, gi, outDir, sids, env, new Progress<string>(k => Console.WriteLine(Text.Strings.Get(lang, k))), System.Threading.CancellationToken.None);
                    }
                    // Credits are written into the folder of the built pak.
                    Rights.RightsChecks.WriteCredits(p, System.IO.Path.GetDirectoryName(res.PakPath));
                    Console.WriteLine("container: " + res.UtocPath + " (" + res.Models.Order.Count + " packages)");
                }
                else
                    res = Build.ModBuilder.Build(p, gi, outDir, sids);
            }
            foreach (var wn in res.Warnings) Console.WriteLine("warning: " + wn);
            // Each planned edit is printed with its result, its place, and the game value and the
            // new text, or "-" when there is none.
            foreach (var rep in res.Plan.Report)
                Console.WriteLine("  " + Pad(rep.Result, 9) + rep.Edit.Pack + " " + rep.Edit.Root + "/" + rep.Edit.PathText + "  " + rep.Vanilla + " -> " + (rep.Text ?? "-"));
            // The text of each generated file is printed in full after its path.
            foreach (var f in res.Plan.Files.Values)
            {
                Console.WriteLine("-- " + f.Path);
                Console.Write(f.Text);
            }
            Console.WriteLine("pak: " + res.PakPath + " (" + res.PakBytes + " bytes, sha256 " + res.PakSha256 + ")");
            Console.WriteLine("manifest: " + res.ManifestPath);
            return 0;
        }

        /// <summary>The data folder of the current run, or null before a run has started.</summary>
        public static string DataRootDir { get { return roots == null ? null : roots.DataRoot; } }

        /// <summary>Prints why a Nexus build is refused for each blocked asset and returns whether
        /// the rights check passed.</summary>
        public static bool NexusRightsOk(Project p, GameIndex gi, Import3d.ModelEnv env)
        {
            // The full rights check runs without cancellation and reads the data folder, so Run
            // must already have set roots.
            var rep = Rights.RightsChecks.Full(p, gi, env, roots.DataRoot, System.Threading.CancellationToken.None);
            foreach (var b in rep.Blocks)
                Console.Error.WriteLine("refused for Nexus: " + b.AssetId + " (" + b.File + "): " + Rights.RightsText.Reason(b, lang)
                    + (b.CanConfirm ? " (" + Text.Strings.Get(lang, "rights.block.confirm").TrimEnd('…') + ": Zone Mod Studio)" : ""));
            if (rep.Check == "v2") Console.Error.WriteLine("note: " + Text.Strings.Get(lang, "rights.check.v2"));
            return rep.Ok;
        }

        // ------------ install ------------

        private static Installer MakeInstaller(Args a)
        {
            // Every install verb needs --game, and its absence is a usage error.
            var game = a.Get("--game");
            if (game == null) throw new UsageException("--game DIR is required");
            // Each call of Decoders builds a new decoder set.
            var env = new InstallEnv { Decoders = () => new ZoneModStudio.Core.Archive.DecoderSet() };
            var cacheDir = settings.Data.Str("lastCache");
            // The current build key and world data come from the cache remembered by the last
            // index run. Without its meta.json, both stay unset.
            if (cacheDir != null && System.IO.File.Exists(System.IO.Path.Combine(cacheDir, "meta.json")))
            {
                env.CurrentBuildKey = Json.ReadFile(System.IO.Path.Combine(cacheDir, "meta.json")).Str("buildKey");
                var dir = cacheDir;
                // The cache is loaded only when the installer asks for world data, not when the
                // installer is made.
                env.World = () => World.WorldData.Of(CacheStore.Load(dir));
            }
            return new Installer(roots.DataRoot, game, env);
        }

        private static void Print(ModStatus s)
        {
            if (s == null) return;
            string label;
            // Foreign mods get a fixed label. The "installed" state uses its own "wait" string,
            // and every other state is looked up by its name.
            if (s.Foreign) label = "other mod";
            else if (s.State == "installed") label = Text.Strings.Get("state.installed.wait");
            else label = Text.Strings.Get("state." + s.State);
            Console.WriteLine(Pad(s.PakFile, 34) + Pad(label, 34) + s.Bytes + " bytes"
                + (s.Backups > 0 ? ", backups " + s.Backups : "") + (s.LooksLikeStudio ? ", looks like a Studio mod" : "")
                + (s.Note != null ? ", " + s.Note : ""));
        }

        private static int InstallCmd(Args a)
        {
            var inst = MakeInstaller(a);
            var src = System.IO.Path.GetFullPath(Need(a, 0, "PAK|build.json"));
            JObject man = null;
            var pak = src;
            // A manifest path gives the pak named in its pak.file, resolved next to the manifest.
            if (src.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                man = Json.ReadFile(src);
                pak = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(src), man.Obj("pak").Str("file"));
            }
            else
            {
                // For a pak path, a build.json in the same folder is used only when its pak.file
                // equals the pak's file name exactly.
                var beside = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(src), "build.json");
                if (System.IO.File.Exists(beside))
                {
                    var cand = Json.ReadFile(beside);
                    if (cand.Obj("pak") != null && cand.Obj("pak").Str("file") == System.IO.Path.GetFileName(src)) man = cand;
                }
            }
            // --adopt and --force are passed to the installer unchanged, and the resulting mod
            // status is printed.
            Print(inst.Install(pak, man, a.Has("--adopt"), a.Has("--force")));
            Console.WriteLine(Text.Strings.Get("ui.installed.restart"));
            return 0;
        }

        private static int Uninstall(Args a)
        {
            Print(MakeInstaller(a).Remove(Need(a, 0, "ModName")));
            return 0;
        }

        private static int RollbackCmd(Args a)
        {
            Print(MakeInstaller(a).Rollback(Need(a, 0, "ModName")));
            return 0;
        }

        private static int Restore(Args a)
        {
            Print(MakeInstaller(a).RestoreFromBin(Need(a, 0, "ModName")));
            return 0;
        }

        private static int Purge(Args a)
        {
            // Purge refuses without --yes, before any installer is made.
            if (!a.Has("--yes")) throw new UsageException("purge deletes the Studio bin copy for good; add --yes to confirm");
            MakeInstaller(a).DeletePermanently(Need(a, 0, "ModName"));
            Console.WriteLine("deleted from the Studio bin");
            return 0;
        }

        private static int ListCmd(Args a)
        {
            var inst = MakeInstaller(a);
            // Each mod in the mods folder is printed with its status, followed by the conflicts
            // found.
            foreach (var s in inst.List()) Print(s);
            // The branches run from the most serious to the least: a foreign record overlap,
            // foreign files that could not be read, other foreign overlaps, and then a conflict
            // between two Studio mods showing both values.
            foreach (var c in inst.Conflicts())
                // A record overlap is a real problem: winner depends on load order.
                if (c.Foreign && c.Kind == "record") Console.WriteLine("overlap: " + c.ModB + " also changes the record " + c.Where + " (" + c.ModA + "); " + Text.Strings.Get("conflict.order"));
                // Compressed files we could not read are a caveat, not a verdict.
                else if (c.Foreign && c.Kind == "unread") Console.WriteLine("note: " + c.ModB + ": " + c.Where + " compressed file(s) could not be checked (no decompressor), so an overlap with a Studio mod is possible");
                else if (c.Foreign) Console.WriteLine("note: " + c.ModB + " changes the same game sections as a Studio mod; usually not a problem");
                else Console.WriteLine("conflict: " + c.Where + ": " + c.ModA + " = " + c.ValueA + ", " + c.ModB + " = " + c.ValueB + "; " + Text.Strings.Get("conflict.order"));
            return 0;
        }

        // ------------ ModText ------------

        private static int TextCmd(Args a)
        {
            var sub = Need(a, 0, "export|apply");
            var projPath = System.IO.Path.GetFullPath(Need(a, 1, "PROJECT"));
            // Both paths are made absolute, and the index and project are loaded before the
            // sub-command is checked. An unknown sub-command therefore still needs an index.
            var file = System.IO.Path.GetFullPath(Need(a, 2, "FILE"));
            var gi = LoadIndex();
            var p = Project.Load(projPath);
            if (sub == "export")
            {
                // Only export writes the file, so only export checks it against the game folders.
                RefuseInsideGame(file, "text export");
                // An existing file is merged with the project, and a missing one is written from
                // scratch.
                var txt = System.IO.File.Exists(file)
                    ? ModText.Merge(System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8), p, gi, lang, gi.LabelOf)
                    : ModText.Write(p, gi, lang, gi.LabelOf);
                System.IO.File.WriteAllText(file, txt, new UTF8Encoding(false));
                // The printed count includes disabled changes as well as active edits.
                Console.WriteLine("written: " + file + " (" + (p.EditCount + p.DisabledCount) + " change(s))");
                return 0;
            }
            if (sub != "apply") throw new UsageException("text: export or apply");
            // Files over 4 MiB are refused with E35 before they are read.
            if (new System.IO.FileInfo(file).Length > 4 * 1024 * 1024) throw new ZmsException("E35", file);
            var doc = ModText.Parse(System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8), gi, lang, gi.LabelOf);
            var plan = ModText.Plan(doc, p, gi);
            // With any planning error, each one is printed as "file:line: message" and nothing is
            // applied. The exit code is 2.
            if (plan.Ok == false)
            {
                foreach (var err in plan.Errors) Console.Error.WriteLine(System.IO.Path.GetFileName(file) + ":" + err.Line + ": " + err.Message(lang));
                return 2;
            }
            // The plan is applied and then saved. Each printed count comes from the plan by
            // category.
            ModText.Apply(plan, p, gi);
            p.Save();
            Console.WriteLine("applied: added " + plan.Count("added") + ", changed " + plan.Count("changed")
                + ", removed " + plan.Count("removed") + ", switched on " + plan.Count("on")
                + ", switched off " + plan.Count("off"));
            return 0;
        }

        // ------------ patchlog ------------

        private static int PatchLogCmd(Args a)
        {
            var logPath = a.Get("--log");
            if (logPath == null)
            {
                // The gameLogDir developer setting overrides the default log folder. With neither,
                // logPath stays null.
                var o = DevConfig.Get("gameLogDir");
                var dir = o ?? ZoneModStudio.Core.Game.GameLog.DefaultDir();
                logPath = dir == null ? null : System.IO.Path.Combine(dir, "Stalker2.log");
            }
            var builds = new List<Check.BuildManifest>();
            // --build takes manifests separated by ';', skipping blank entries. Their mod name
            // comes from the manifest, with no install time.
            if (a.Get("--build") != null)
            {
                foreach (var f in a.Get("--build").Split(';'))
                    if (f.Trim().Length > 0)
                    {
                        var m = Json.ReadFile(System.IO.Path.GetFullPath(f.Trim()));
                        builds.Add(Check.BuildManifest.From(m, m.Str("modName"), null));
                    }
            }
            else
            {
                // Without --build, the registry supplies the mods of every game entry whose
                // modsDir equals this installer's folder, compared as full paths ignoring case.
                var installer = MakeInstaller(a);
                var reg = installer.LoadRegistry().Obj("games");
                foreach (var gid in reg == null ? new System.Collections.Generic.List<string>() : new System.Collections.Generic.List<string>(reg.Keys))
                {
                    var gobj = reg.Obj(gid);
                    if (gobj == null || !string.Equals(PathRules.Full(gobj.Str("modsDir") ?? ""), PathRules.Full(installer.ModsDir), StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var m in gobj.Arr("mods") ?? new System.Collections.Generic.List<object>())
                    {
                        var mod = (JObject)m;
                        var man = mod.Str("buildPath") == null ? null : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(mod.Str("buildPath")), "build.json");
                        // Only mods in the "installed" state with a build.json beside their build
                        // path are checked.
                        if (mod.Str("state") != "installed" || man == null || !System.IO.File.Exists(man)) continue;
                        DateTime when;
                        // installedUtc is read as UTC. An unparsable time leaves the install time
                        // null.
                        var at = DateTime.TryParse(mod.Str("installedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out when) ? (DateTime?)when : null;
                        builds.Add(Check.BuildManifest.From(Json.ReadFile(man), mod.Str("modName"), at));
                    }
                }
            }
            Check.LogCheckResult what;
            var log = Check.PatchLog.ReadFile(logPath, out what);
            // The session start from the log check, when present, limits matching to that session.
            var since = what == null ? (DateTime?)null : what.SessionStartUtc;
            var matches = Check.PatchLog.Match(log, builds, since);
            Console.WriteLine("log: " + (log.LogFound ? log.State : "missing") + "; loader lines: " + log.PatchLines + "; events: " + log.Events.Count
                + (log.Enabled && !log.Verbose ? "; not Verbose" : ""));
            foreach (var m in matches)
                Console.WriteLine(m.Mod.ModName + "\t" + m.Edit.Root + "/" + string.Join("/", m.Edit.Path.ToArray()) + "\t" + Present.StatusKinds.Id(m.Status) + "\t" + m.Reason
                    + (m.Old != null || m.New != null ? "\t" + m.Old + " -> " + m.New : "")
                    + (m.OtherValue != null ? "\tlater " + m.OtherValue + (m.OtherFile != null ? " (" + m.OtherFile + ")" : "") : ""));
            int total;
            // Prints how many edits the log shows as replaced out of the total that were matched.
            var repl = Check.PatchLog.Replaced(matches, out total);
            Console.WriteLine("replaced " + repl + " of " + total);
            return 0;
        }

        private static int RecoverCmd(Args a)
        {
            var inst = MakeInstaller(a);
            // --discard gives up a pending journal and prints where the journal was kept. With
            // none pending, it reports that and exits with 0.
            if (a.Has("--discard"))
            {
                var j = inst.PendingJournal();
                if (j == null) { Console.WriteLine("nothing to discard"); return 0; }
                // The confirmation message names the operation, the mod and the start time
                // recorded in the journal.
                if (!a.Has("--yes"))
                    throw new UsageException("unfinished " + j.Str("op") + " of " + j.Str("modName") + " started " + j.Str("startedUtc") + "; discarding keeps every backup; add --yes to confirm");
                Console.WriteLine("journal kept as " + inst.DiscardJournal());
                return 0;
            }
            // Recover returns a status text or null. The "stuck" status exits with 2.
            var rec = inst.Recover();
            Console.WriteLine(rec ?? "nothing to recover");
            return rec == "stuck" ? 2 : 0;
        }

        private static void WarnGoneFlags(Args a)
        {
            // The retired --oodle flag only prints a notice. The command still runs.
            if (a.Has("--oodle")) Console.Error.WriteLine(Text.Strings.Get(lang, "cli.flag.gone"));
        }

        // ------------ decoder ------------

        private static int DecoderCmd(Args a)
        {
            var sub = Need(a, 0, "test");
            // "test" is the only sub-command.
            if (sub != "test") throw new UsageException("decoder test [--game-root DIR]");
            return DecoderTest(a.Get("--game-root"));
        }

        /// <summary>Decodes one real game pak with the built-in decoder and reports the speed.</summary>
        private static int DecoderTest(string gameRoot)
        {
            // The stopwatch starts before the reader opens, so the reported time covers opening
            // the reader, probing and decoding.
            var g = Inspect(gameRoot);
            var w = System.Diagnostics.Stopwatch.StartNew();
            using (var reader = GameSource.Open(g))
            {
                // With no block-compressed file to probe, the check reports success with 0.
                var probe = DecoderSelfTest.ProbeFor(reader);
                var err = DecoderSelfTest.Run(reader);
                Console.WriteLine("decoder: zms-block-decoder 1.0 (built in)");
                if (probe == null)
                {
                    Console.WriteLine("OK: no block-compressed game files, nothing to check");
                    return 0;
                }
                Console.WriteLine(err == null ? "OK: decodes " + System.IO.Path.GetFileName(probe) + " in " + w.ElapsedMilliseconds + " ms" : "failed: " + err);
                // A decode failure prints its error and exits with 2.
                return err == null ? 0 : 2;
            }
        }

        // ------------ samples ------------

        private static PlanEdit E(string pack, string bin, string root, string path, string kind, double value)
        {
            // The path is split on '/', so "Protection/Radiation" becomes two parts and
            // "ItemGenerator/[1]/..." keeps its index parts as separate entries.
            return new PlanEdit { Pack = pack, Bin = bin, Root = root, Path = new List<string>(path.Split('/')), Kind = kind, Value = value };
        }

        private static int Samples(Args a)
        {
            // A throw expression inside ?? makes a missing --out a usage error before the path is
            // resolved.
            var outDir = System.IO.Path.GetFullPath(a.Get("--out") ?? throw new UsageException("--out DIR is required"));
            RefuseInsideGame(outDir, "samples --out");
            var gi = LoadIndex();
            var vanilla = new GameIndexVanilla(gi);
            // The proof set edits game prototypes directly, using the values given here, without a
            // project file.
            var proofA = new List<PlanEdit> {
                E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 0.75),
                E("BaseGame", "ItemPrototypes.cfg.bin", "GunAK74_ST", "Cost", "float", 2500),
                E("BaseGame", "ItemPrototypes.cfg.bin", "Bread", "Weight", "float", 1.4),
                E("BaseGame", "ItemPrototypes.cfg.bin", "SEVA_Neutral_Armor", "Protection/Radiation", "float", 75),
                E("BaseGame", "WeaponData/WeaponGeneralSetupPrototypes.cfg.bin", "GunAK74_ST", "MaxAmmo", "int", 45),
                E("DLC1", "WeaponData/WeaponGeneralSetupPrototypes.cfg.bin", "GunAK9_ST_GS", "MaxAmmo", "int", 50),
                E("BaseGame", "ItemGeneratorPrototypes.cfg.bin", "NewbeeVillageTrader_TradeItemGenerator",
                    "ItemGenerator/[1]/PossibleItems/[0]/MinCount", "int", 10),
                E("BaseGame", "ItemGeneratorPrototypes.cfg.bin", "NewbeeVillageTrader_TradeItemGenerator",
                    "ItemGenerator/[1]/PossibleItems/[0]/MaxCount", "int", 10)
            };
            // the two generator edits carry an anchor that picks the entry they change
            JObject genAnchor = new JObject();
            // Both generator edits share this one JObject, keyed by path, which pins the category
            // and item of the entry they change.
            genAnchor["ItemGenerator/[1]/Category"] = "EItemGenerationCategory::Artifact";
            genAnchor["ItemGenerator/[1]/PossibleItems/[0]/ItemPrototypeSID"] = "GrenadeF1";
            proofA[6].Anchor = genAnchor;
            proofA[7].Anchor = genAnchor;
            // Each set is { first name, second name, edits, placement, optional folder }. The
            // run2A and run2B pairs reuse the same first names with the second names and values
            // swapped.
            var sets = new List<object[]>
            {
                new object[] { "ZmsProofA", "ZmsProofA", proofA, "top" },
                new object[] { "ZmsProofB", "ZmsProofB", new List<PlanEdit> {
                    E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 0.75)
                }, "mirror-src" },
                new object[] { "ZmsProofW", "ZmsProofW", new List<PlanEdit> {
                    E("BaseGame", "WeaponData/WeaponGeneralSetupPrototypes.cfg.bin", "GunM860_SG", "MaxAmmo", "int", 11)
                }, "top" },
                new object[] { "AAA_ZmsOrder", "ZzzOrder", new List<PlanEdit> {
                    E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 1.11)
                }, "top", "run2A" },
                new object[] { "ZZZ_ZmsOrder", "AaaOrder", new List<PlanEdit> {
                    E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 2.22)
                }, "top", "run2A" },
                new object[] { "AAA_ZmsOrder", "AaaOrder", new List<PlanEdit> {
                    E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 2.22)
                }, "top", "run2B" },
                new object[] { "ZZZ_ZmsOrder", "ZzzOrder", new List<PlanEdit> {
                    E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 1.11)
                }, "top", "run2B" },
                new object[] { "ZmsT10A", "T10A", new List<PlanEdit> {
                    E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Cost", "float", 250)
                }, "top", "t10" },
                new object[] { "ZmsT10B", "T10B", new List<PlanEdit> {
                    E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 0.5)
                }, "top", "t10" }
            };
            var sums = new StringBuilder();
            foreach (var set in sets)
            {
                // Sets with a fifth element share that folder. run2A, run2B and t10 each hold two
                // paks.
                var folder = set.Length > 4 ? (string)set[4] : (string)set[0];
                var dir = System.IO.Path.Combine(outDir, folder);
                // ExpandCopies is off, so each sample edit targets only the pack it names.
                var opts = new PlanOptions { Placement = (string)set[3], ExpandCopies = false };
                var proj = new JObject();
                // The project id is "sample-" followed by the set's second name.
                proj["projectId"] = "sample-" + set[1];
                proj["modVersion"] = "1.0.0";
                var res = Build.ModBuilder.BuildFromEdits((string)set[0], (string)set[1], (List<PlanEdit>)set[2], vanilla, gi, dir, opts, proj);
                // Each line is the hash, two spaces and the relative path, the layout the
                // sha256sum tool reads.
                sums.Append(res.PakSha256).Append("  ").Append(folder).Append('/').Append(System.IO.Path.GetFileName(res.PakPath)).Append('\n');
                Console.WriteLine(folder + "/" + System.IO.Path.GetFileName(res.PakPath) + "  " + res.Plan.Files.Count + " file(s), " + res.PakBytes + " bytes");
                foreach (var f in res.Plan.Files.Values) Console.WriteLine("   " + f.Path);
            }
            // SHA256SUMS is rewritten here, and WriteProofC then adds its own line, so this order
            // must stay.
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "SHA256SUMS"), sums.ToString(), new UTF8Encoding(false));
            WriteProofC(outDir);
            return 0;
        }

        private static int ProofCCmd(Args a)
        {
            // Running proofc alone replaces only the ZmsProofC line of an existing SHA256SUMS and
            // keeps the other lines.
            var outDir = System.IO.Path.GetFullPath(a.Get("--out") ?? throw new UsageException("--out DIR is required"));
            RefuseInsideGame(outDir, "proofc --out");
            WriteProofC(outDir);
            return 0;
        }

        /// <summary>Writes the ZmsProofC pak with its build.json into outDir, adds its line to
        /// SHA256SUMS and writes README.txt.</summary>
        private static void WriteProofC(string outDir)
        {
            var dir = System.IO.Path.Combine(outDir, "ZmsProofC");
            System.IO.Directory.CreateDirectory(dir);
            var pak = ProofC.Pak();
            var files = ProofC.Files();
            // The pak is checked against its file list with the same "../../../" mount recorded in
            // the manifest. A failure throws E14 before anything is written into the folder.
            var bad = ZoneModStudio.Core.Archive.PakWriterV8.Verify(pak, files, "../../../");
            if (bad.Count > 0) throw new ZmsException("E14", "ZmsProofC pak self-check: " + string.Join("; ", new List<string>(bad).ToArray()));
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "ZmsProofC_P.pak"), pak);
            var sha = ZoneModStudio.Core.Archive.Hex.Sha256(pak);
            var man = new JObject();
            man["format"] = "zms-proofc";
            man["formatVersion"] = 1;
            man["studioVersion"] = "0.3.1-beta";
            man["modName"] = "ZmsProofC";
            man["checks"] = new List<object>(ProofC.Checks);
            // The manifest records the pak's name, hash, size, pak version 8 and mount point.
            var pm = new JObject(); pm["file"] = "ZmsProofC_P.pak"; pm["sha256"] = sha; pm["bytes"] = pak.Length; pm["pakVersion"] = 8; pm["mount"] = "../../../";
            man["pak"] = pm;
            var fl = new List<object>();
            // Each packed file gets its own path, hash and size entry.
            foreach (var kv in files)
            {
                var o = new JObject(); o["path"] = kv.Key; o["sha256"] = ZoneModStudio.Core.Archive.Hex.Sha256(kv.Value); o["bytes"] = kv.Value.Length;
                fl.Add(o);
            }
            man["files"] = fl;
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "build.json"), ZoneModStudio.Core.Text.Json.WriteBytes(man));
            // SHA256SUMS is shared with the older proof paks, so this entry is written into it rather
            // than overwriting the file on its own.
            var sums = System.IO.Path.Combine(outDir, "SHA256SUMS");
            var keep = new List<string>();
            // Blank lines and any earlier ZmsProofC line are dropped, so repeated runs keep one
            // line for it.
            if (System.IO.File.Exists(sums)) foreach (var l in System.IO.File.ReadAllLines(sums, System.Text.Encoding.UTF8))
                    if (l.Trim().Length > 0 && !l.EndsWith("  ZmsProofC/ZmsProofC_P.pak", StringComparison.Ordinal)) keep.Add(l);
            keep.Add(sha + "  ZmsProofC/ZmsProofC_P.pak");
            // Lines are joined with "\n" and end with a newline, in UTF-8 without a byte order
            // mark.
            System.IO.File.WriteAllText(sums, string.Join("\n", keep.ToArray()) + "\n", new UTF8Encoding(false));
            // README.txt is overwritten on every run with the same fixed text.
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "README.txt"),
                "Sample paks for docs/IN_GAME_TESTS.md, built by ZoneModStudio.exe cli samples. Never installed automatically.\n"
                + "Install by hand only with the game closed. run2A/run2B/t10 are the optional Run 2 sets.\n"
                + "ZmsProofW holds check W02 (M860 Cracker magazine 11, a weapon without a magazine attachment); it replaces S5, which cannot show a result.\n"
                + "ZmsProofC holds the proposed page checks S8, S9, S10, S13, S14a and S14b (built by ZoneModStudio.exe cli proofc, not run in the game yet).\n",
                new UTF8Encoding(false));
            Console.WriteLine("ZmsProofC/ZmsProofC_P.pak  " + files.Count + " file(s), " + pak.Length + " bytes, sha256 " + sha);
        }
        /// <summary>
        /// Run catches this exception, prints only its message without logging it, and exits with
        /// 1.
        /// </summary>
        private sealed class UsageException : Exception
        {
            public UsageException(string m) : base(m) { }
        }

        /// <summary>
        /// Calls the action directly on the reporting thread. Progress&lt;T&gt; may instead run it
        /// on a captured context or the thread pool, so printed lines could fall out of order.
        /// </summary>
        private sealed class SyncProgress : IProgress<string>
        {
            private readonly Action<string> act;
            public SyncProgress(Action<string> a) { act = a; }
            public void Report(string value) { act(value); }
        }

        // Conservative: anything else (paths, drives, ;switches, .exe names) is treated as a pak name.
        private static readonly System.Text.RegularExpressions.Regex Word =
            new System.Text.RegularExpressions.Regex("^[A-Za-z][A-Za-z0-9_-]{0,39}$");
    }
}
