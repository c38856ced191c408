/*
 * Command-line front end that parses the arguments, resolves the data root, settings and language,
 * opens the log, and hands the first argument to one handler per command. Handlers share three
 * static fields that Main sets before dispatch: roots, settings and lang. Read commands load the
 * latest index through LoadIndex. Editing commands load a project file, change it and save it.
 * Install-style commands go through an Installer built from --game, and samples and proofc write
 * hand-built paks with a SHA256SUMS list. Output folders for dump, build, samples, proofc and text
 * export are first checked by RefuseInsideGame, and Main maps exceptions to exit codes 2, 1 and 3.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using Text = ZoneModStudio.Core.Text;

namespace ZoneModStudio.Cli
{
    /// <summary>
    /// Handlers return the process exit code: 0 on success and 2 when a result is rejected, such as
    /// a failed oodle test, a stuck recovery or text apply errors. Usage errors return 1 and
    /// unexpected exceptions return 3.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Set once in Main from --data-root. It supplies DataRoot for the log, stamps and
        /// installer, and BuildsDir for the default build output.
        /// </summary>
        private static DataRoots roots;
        /// <summary>
        /// Loaded in Main before any handler runs and read by almost all of them. Index and DumpAll
        /// save it back. It holds the game root, the lastCache path and the saved decompressor
        /// path.
        /// </summary>
        private static Settings settings;
        /// <summary>
        /// Taken from --lang or the default language. It is passed to error descriptions, field
        /// labels and ModText so that messages match the chosen language.
        /// </summary>
        private static string lang;

        /// <summary>
        /// Order matters: the host check, then console encoding, then language, data root and
        /// settings, then the output check, and only then the log, so that everything logged has a
        /// folder to go to.
        /// </summary>
        private static int Main(string[] argv)
        {
            // This check comes before any other setup. A process started with this flag gets the
            // raw argv and skips the encoding, settings and log below.
            if (argv.Length > 0 && argv[0] == "--oodle-host") return OodleHost.Run(argv);
            // UTF-8 without a byte-order mark, so Ukrainian names print correctly and no BOM bytes
            // precede piped output.
            Console.OutputEncoding = new UTF8Encoding(false);
            // An empty command line and the help words print usage and return 1, the same code an
            // unknown command gets.
            if (argv.Length == 0 || argv[0] == "help" || argv[0] == "--help") { Usage(); return 1; }
            // Parsing starts at index 1 because argv[0] is the command name, which the switch
            // below dispatches on.
            var a = Args.Parse(argv, 1);
            // --lang wins over the default. The value is stored both in lang, for calls that take
            // a language, and in Strings.Lang for the calls below that pass none.
            lang = a.Get("--lang") ?? Text.Strings.DefaultLang();
            Text.Strings.Lang = lang;
            // Settings must load before the inside-game check, because RefuseInsideGame reads
            // settings.GameRoot as one of the roots to refuse.
            roots = DataRoots.Resolve(a.Get("--data-root"));
            settings = Settings.Load(roots);
            // Only an explicitly given data root is checked. Without the flag, DataRoots.Resolve
            // picks the folder.
            if (a.Get("--data-root") != null)
            {
                try { RefuseInsideGame(roots.DataRoot, "--data-root"); }
                catch (ZmsException re)
                {
                    // This failure happens before the log is opened, so it is only printed. It
                    // still uses exit code 2, like the ZmsExceptions caught below.
                    Console.Error.WriteLine(re.Describe(lang));
                    return 2;
                }
            }
            // The data root must exist before Log.Open writes into it.
            Directory.CreateDirectory(roots.DataRoot);
            Log.Open(roots.DataRoot);
            // The whole command line goes into the log, so each log section shows which command
            // produced it.
            Log.Info("zms " + string.Join(" ", argv));
            try
            {
                // Both update and install share InstallCmd, and both remove and uninstall share
                // Uninstall. Any other word falls to the default case, which prints usage and
                // returns 1.
                switch (argv[0])
                {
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
                    case "update": case "install": return InstallCmd(a);
                    case "remove": case "uninstall": return Uninstall(a);
                    case "rollback": return RollbackCmd(a);
                    case "restore": return Restore(a);
                    case "purge": return Purge(a);
                    case "list": return ListCmd(a);
                    case "recover": return RecoverCmd(a);
                    case "oodle": return OodleCmd(a);
                    case "samples": return Samples(a);
                    case "proofc": return ProofCCmd(a);
                    case "text": return TextCmd(a);
                    case "patchlog": return PatchLogCmd(a);
                    default:
                        Console.Error.WriteLine("unknown command: " + argv[0]);
                        Usage();
                        return 1;
                }
            }
            catch (ZmsException ze)
            {
                // Known errors are logged by message only. The user sees the localized description
                // from Describe.
                Log.Error(ze.Message);
                Console.Error.WriteLine(ze.Describe(lang));
                // E24 gets one extra line of advice specific to the command line, after the
                // general description.
                if (ze.Code == "E24") Console.Error.WriteLine(Text.Strings.Get(lang, "err.E24.cli"));
                return 2;
            }
            catch (UsageException ue)
            {
                // Usage mistakes are not logged. Only the message is printed, and the exit code is
                // 1.
                Console.Error.WriteLine(ue.Message);
                return 1;
            }
            catch (Exception ex)
            {
                // The full exception text goes to the log. The console copy is passed through
                // Redactor.Clean first, and exit code 3 keeps unexpected failures apart from known
                // errors (2).
                Log.Error(ex.ToString());
                Console.Error.WriteLine("internal error: " + Redactor.Clean(ex.ToString()));
                return 3;
            }
        }

        /// <summary>
        /// Prints to standard output. Every caller returns 1 after it.
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine("Zone Mod Studio 0.2.3-beta command line");
            Console.WriteLine("  zms locate");
            Console.WriteLine("  zms index [--game-root DIR] [--oodle DLL] [--force]");
            Console.WriteLine("  zms find TEXT [--kind weapon|armor|item|npc|trader] [--technical]");
            Console.WriteLine("  zms show REF [--text] [--all-fields]");
            Console.WriteLine("  zms dump --out DIR [--group G] [--layer L] [--all]");
            Console.WriteLine("  zms new PROJECT.zmsproj --name ModName [--title-uk T] [--title-en T]");
            Console.WriteLine("  zms set PROJECT REF FIELD VALUE [--element E] [--inheritors]");
            Console.WriteLine("  zms unset PROJECT EDIT_ID");
            Console.WriteLine("  zms edits PROJECT");
            Console.WriteLine("  zms build PROJECT [--out DIR]");
            Console.WriteLine("  zms install --game DIR PAK|build.json [--adopt]");
            Console.WriteLine("  zms uninstall --game DIR ModName");
            Console.WriteLine("  zms rollback|restore --game DIR ModName");
            Console.WriteLine("  zms purge --game DIR ModName --yes");
            Console.WriteLine("  zms list|recover --game DIR");
            Console.WriteLine("  zms recover --game DIR --discard --yes   (gives up an unfinished operation; backups are kept)");
            Console.WriteLine("  zms oodle scan | zms oodle test DLL");
            Console.WriteLine("  zms samples --out DIR");
            Console.WriteLine("  zms proofc --out DIR");
            Console.WriteLine("  zms text export PROJECT FILE | zms text apply PROJECT FILE");
            Console.WriteLine("  zms patchlog [--log FILE] [--game DIR] [--build build.json]");
            Console.WriteLine("Global: --data-root DIR  --lang uk|en");
            Console.WriteLine("REF: SID, GROUP:KEY or LAYER:GROUP:KEY. FIELD: catalog id (weapon.magazine) or a path (Protection/Radiation).");
        }

        // Refuse a folder inside a known game install: the saved game root or any located one.
        private static void RefuseInsideGame(string dir, string what)
        {
            // This local list shadows the static roots field. Here it holds candidate game
            // folders, with the saved root first and then each located install.
            var roots = new List<string>();
            // The null check allows a call before settings exist, in which case only the locator
            // and the folder walk are used.
            if (settings != null && !string.IsNullOrEmpty(settings.GameRoot)) roots.Add(settings.GameRoot);
            // A failing locator only logs a warning. The parent walk below still runs, so the
            // check does not depend on the locator working.
            try { foreach (var g in GameLocator.Locate(new LocatorEnv())) roots.Add(g.Root); }
            catch (Exception e) { Log.Warn("locate for the output check: " + e.Message); }
            foreach (var r in roots)
            {
                bool inside;
                // A comparison that throws, for example on a malformed path, counts as not inside
                // this root rather than aborting the command.
                try { inside = PathRules.SameOrWithin(r, dir); }
                catch (Exception) { inside = false; }
                if (inside) throw new ZmsException("E11", what + " refuses any folder inside the game");
            }
            // ... and any folder inside a game install that was not located.
            string d = dir;
            // Walks from dir up through its parents. Path.GetDirectoryName returns null past the
            // root, which ends the loop, and 64 levels cap the walk. For example, C:\G\Sub\out
            // checks out, Sub, G and C:\ in that order.
            for (int i = 0; i < 64 && !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d), i++)
            {
                string kind;
                // A non-null kind means FolderCheck recognised the folder as a game install. An
                // exception is treated as not a game, the same as null.
                try { kind = GameLocator.FolderCheck(d); } catch (Exception) { kind = null; }
                if (kind != null) throw new ZmsException("E11", what + " refuses any folder inside the game");
            }
        }

        /// <summary>
        /// Returns positional argument i, counted from 0 after the command name. A missing argument
        /// throws UsageException, which Main turns into exit code 1 with the message "missing "
        /// plus what.
        /// </summary>
        private static string Need(Args a, int i, string what)
        {
            if (a.Pos.Count <= i) throw new UsageException("missing " + what);
            return a.Pos[i];
        }

        /// <summary>
        /// Prints one tab-separated line per located install: store id, localized store name,
        /// platform, root, and optionally the build id and the DLC1 depot flag. No candidates gives
        /// E01.
        /// </summary>
        private static int Locate()
        {
            var cands = GameLocator.Locate(new LocatorEnv());
            if (cands.Count == 0) throw new ZmsException("E01");
            foreach (var c in cands)
                Console.WriteLine(c.Store + "\t" + Text.Strings.Get("store." + c.Store) + "\t" + c.Platform + "\t" + c.Root
                    + (c.SteamBuildId != null ? "\tbuildid " + c.SteamBuildId : "")
                    + (c.SteamDlc1Depot ? "\tDLC1 depot" : ""));
            return 0;
        }

        /// <summary>
        /// Picks the game folder in this order: an explicit root, then the saved settings.GameRoot,
        /// then the first located install. A located install whose full path matches
        /// case-insensitively supplies the store and build id; otherwise the store stays "manual"
        /// and the build stays null.
        /// </summary>
        private static GameInstall Inspect(string root)
        {
            // Stamps live in the data root and are saved after GameInstall.Inspect, so values it
            // records there persist for the next run.
            var stamps = new StampCache(Path.Combine(roots.DataRoot, "stamps.json"));
            string store = "manual", build = null;
            if (root == null) root = settings.GameRoot;
            foreach (var c in GameLocator.Locate(new LocatorEnv()))
                if (root == null || string.Equals(PathRules.Full(c.Root), PathRules.Full(root), StringComparison.OrdinalIgnoreCase))
                {
                    // When no root was given or saved, the first located candidate becomes the
                    // root. When a root was given, it is kept and only store and build come from
                    // the match.
                    root = root ?? c.Root;
                    store = c.Store;
                    build = c.SteamBuildId;
                    break;
                }
            // Reached only when no root was given, none was saved and the locator found nothing.
            if (root == null) throw new ZmsException("E01");
            var g = GameInstall.Inspect(root, store, build, stamps);
            stamps.Save();
            return g;
        }

        /// <summary>
        /// Prints the install identity, opens an up-to-date index or builds one, then records the
        /// game root and the cache folder in settings. The cache folder is what LoadIndex later
        /// looks for first.
        /// </summary>
        private static int Index(Args a)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var g = Inspect(a.Get("--game-root"));
            Console.WriteLine("game: " + g.Root + " (" + g.Store + ", " + g.Platform + ")");
            Console.WriteLine("exe sha256: " + g.ExeSha256);
            Console.WriteLine("build key: " + g.BuildKey);
            Console.WriteLine("DLC1: " + (g.Dlc1 ? "yes" : "no") + "; editions: " + string.Join(", ", g.Editions.ToArray()));
            // --oodle names a decompressor DLL for this run, and --force is handed to
            // IndexBuilder, which decides what forcing means.
            var opt = new IndexOptions { OodleDll = a.Get("--oodle"), Force = a.Has("--force") };
            // SyncProgress calls the action directly on the reporting thread. Progress<T> would
            // post to a synchronization context or the thread pool instead, so here lines appear
            // at once and in order.
            opt.Progress = new SyncProgress(s => Console.WriteLine("  " + s));
            bool built;
            // built reports whether a new index was made or an existing one was reused. Timings
            // are printed below only when it was built.
            var gi = IndexBuilder.OpenOrBuild(g, roots, settings, opt, out built);
            // Saved only after the index opened without an exception, so a failed run does not
            // move lastCache.
            settings.GameRoot = g.Root;
            settings.Data["lastCache"] = gi.Dir;
            settings.Save();
            var counts = gi.Meta.Obj("counts");
            Console.WriteLine((built ? "built" : "already up to date") + ": " + gi.Dir);
            Console.WriteLine("projectVersion: " + gi.Meta.Obj("game").Str("projectVersion"));
            Console.WriteLine("records: " + gi.Records.Count + "; nodes: " + counts.Str("nodes")
                + "; items named " + counts.Str("itemsNamed") + "/" + counts.Str("items")
                + "; NPC prototypes named " + counts.Str("npcPrototypesNamed") + "/" + counts.Str("npcPrototypes"));
            Console.WriteLine("loc keys uk/en: " + counts.Str("locUk") + "/" + counts.Str("locEn"));
            var res = counts.Obj("resolve");
            var sb = new StringBuilder();
            // Each resolve counter prints as key=value, space separated, with the trailing space
            // trimmed.
            foreach (var k in res.Keys) sb.Append(k).Append('=').Append(res.Str(k)).Append(' ');
            Console.WriteLine("resolve: " + sb.ToString().Trim());
            var t = gi.Meta.Obj("timings");
            if (built && t != null)
            {
                var tb = new StringBuilder();
                // Timing keys lose the "Seconds" part. For example, a key readSeconds with value
                // 3.1 prints as read=3.1s.
                foreach (var k in t.Keys) tb.Append(k.Replace("Seconds", "")).Append('=').Append(t.Str(k)).Append("s ");
                Console.WriteLine("timings: " + tb.ToString().Trim());
            }
            // Elapsed milliseconds divided by 1000 with two decimals in invariant culture. For
            // example, 1234 ms prints as "1.23 s" on any system locale.
            Console.WriteLine("total: " + (sw.ElapsedMilliseconds / 1000.0).ToString("0.00", NumberFormatInfo.InvariantInfo) + " s");
            return 0;
        }

        /// <summary>
        /// Uses the lastCache folder from settings when CacheStore says it is complete. Otherwise
        /// it falls back to the newest cache under the data root, and a usage error tells the user
        /// to run index when there is none.
        /// </summary>
        private static GameIndex LoadIndex()
        {
            string cache = settings.Data.Str("lastCache");
            if (cache == null || !CacheStore.IsComplete(cache)) cache = CacheStore.Latest(roots);
            if (cache == null) throw new UsageException("no index yet: run 'zms index' first");
            return CacheStore.Load(cache);
        }

        /// <summary>
        /// The label comes from the string catalogue key "kind." plus the record kind, in the
        /// current language.
        /// </summary>
        private static string KindLabel(Record r)
        {
            return Text.Strings.Get("kind." + r.Kind);
        }

        private static int Find(Args a)
        {
            // TEXT is the first positional argument. Search also gets --kind, --technical and the
            // language.
            string text = Need(a, 0, "TEXT");
            bool capped;
            // At most 200 hits are returned. capped is set when there were more, which the count
            // line shows with a plus sign.
            var hits = LoadIndex().Search(text, a.Get("--kind"), a.Has("--technical"), lang, 200, out capped);
            foreach (var hit in hits)
            {
                var r = hit.Record;
                // Fixed-width columns of 16, 9 and 58 characters via Pad, then the Ukrainian /
                // English names.
                Console.WriteLine(Pad(KindLabel(r), 16) + Pad(r.Layer, 9) + Pad(r.Group + ":" + r.Key, 58) + Line(r));
            }
            // For example, a capped search prints "200+ (refine hint) result(s)". An uncapped one
            // prints just the count.
            Console.WriteLine(hits.Count + (capped ? "+ (" + Text.Strings.Get("label.refine") + ")" : "") + " result(s)");
            // goal suggestions follow the records, one per line.
            foreach (var gh in Goals.Match(text, 3, hits.Count > 0))
            {
                // A goal match uses its localized title. A match on fields alone, with no goal, is
                // named after the first field's catalog label.
                string gname = gh.Goal != null
                    ? Text.Strings.Get("goal." + gh.Goal.Id + ".title")
                    : FieldCatalog.Get(gh.Fields[0]).Label(lang);
                // A not-yet goal prints the not-yet text and, when set, its Instead hint.
                // Otherwise the matched fields and card kinds are listed, plus the localized
                // reason for goals marked Partial.
                if (gh.NotYet) Console.WriteLine("goal: " + gname + " - " + Text.Strings.Get("ui.goal.notyet")
                    + (gh.Goal.Instead != null ? " (" + gh.Goal.Instead + ")" : ""));
                else Console.WriteLine("goal: " + gname + " - " + string.Join(", ", gh.Fields.ToArray())
                    + " [" + string.Join(", ", gh.Cards().ToArray()) + "]"
                    + (gh.Goal != null && gh.Goal.Partial ? " (" + Text.Strings.Get("goal." + gh.Goal.Id + ".why") + ")" : ""));
            }
            // Empty searches are logged so that terms finding nothing can be seen later in the
            // log.
            if (hits.Count == 0) Log.Info("search found nothing: '" + text + "'");
            return 0;
        }

        /// <summary>
        /// If both names are null, the no-name label is shown in parentheses. If only one is
        /// missing, a dash stands in for it, as in "Хліб / -".
        /// </summary>
        private static string Line(Record r)
        {
            string nu = r.NameUk, ne = r.NameEn;
            if (nu == null && ne == null) return "(" + Text.Strings.Get("label.noname") + ")";
            return (nu ?? "-") + " / " + (ne ?? "-");
        }

        /// <summary>
        /// Left-aligns s to width n. A string as long as n or longer gets one trailing space so
        /// columns never touch: Pad("abc", 5) is "abc  " and Pad("abcdef", 5) is "abcdef ". Null
        /// counts as empty.
        /// </summary>
        private static string Pad(string s, int n)
        {
            s = s ?? "";
            return s.Length < n ? s + new string(' ', n - s.Length) : s + " ";
        }

        /// <summary>
        /// Resolves SID, GROUP:KEY or LAYER:GROUP:KEY through the index. No hits is a usage error
        /// pointing to zms find.
        /// </summary>
        private static Record Pick(GameIndex gi, string reference)
        {
            var hits = gi.ResolveRecordRef(reference);
            if (hits.Count == 0) throw new UsageException("record not found: " + reference + " (use zms find)");
            // Several copies of one key in different layers are normal; only copies in different groups are ambiguous.
            Record chosen = hits[0];
            // Every hit is compared with the first. Hits differing only by layer are accepted and
            // the first one is returned; a hit in another group makes the reference ambiguous.
            foreach (var h in hits)
                if (h.Group != chosen.Group)
                    throw new UsageException("ambiguous: " + reference + " exists in several groups; use GROUP:KEY");
            return chosen;
        }

        /// <summary>
        /// Prints a record card: identity and name key, copies across packs, the inheritance chain,
        /// the records in the card with their sharing, inheritors, and the main fields. The full
        /// text of each record is printed with --all-fields or --text.
        /// </summary>
        private static int Show(Args a)
        {
            var gi = LoadIndex();
            var r = Pick(gi, Need(a, 0, "REF"));
            var card = RecordCard.Build(gi, r);
            Console.WriteLine("== " + KindLabel(r) + ": " + Line(r));
            // The SID note appears only when the SID differs from the root key. Records outside
            // the base layer are flagged experimental.
            Console.WriteLine("   " + r.Ref + (r.Sid != null && r.Sid != r.Key ? "  (SID = " + r.Sid + ", root key differs)" : "")
                + (r.Layer != "base" ? "  [" + Text.Strings.Get("label.experimental") + "]" : ""));
            if (r.NameKey != null) Console.WriteLine("   name key: " + r.NameKey + (r.NameVia != null ? " via " + r.NameVia : ""));
            var versions = gi.Copies(r.Group, r.Key);
            // Copies whose Hash differs from the shown record are marked. The effective copy is
            // whatever gi.Effective returns, and the line labels it a guess.
            if (versions.Count > 1)
            {
                var vs = new List<string>();
                foreach (var v in versions) vs.Add(v.Layer + (v.Hash == r.Hash ? "" : " (differs)"));
                Console.WriteLine("   copies in packs: " + string.Join(", ", vs.ToArray()) + "; effective: " + gi.Effective(r.Group, r.Key).Layer + " [guess: later pack wins]; edits patch every copy");
            }
            // Prints the chain of parent records as layer:key joined by arrows, followed by how
            // the resolver found them (ResolveHow).
            var chain = ZoneModStudio.Core.Model.Resolver.Chain(r, gi.Records);
            if (chain.Count > 0)
            {
                var cs = new List<string>();
                foreach (var c in chain) cs.Add(c.Layer + ":" + c.Key);
                Console.WriteLine("   inherits: " + string.Join(" -> ", cs.ToArray()) + " (" + r.ResolveHow + ")");
            }
            Console.WriteLine("-- records in this card");
            foreach (var cr in card.Records)
            {
                // Each card record shows its role padded to 15 characters. SharedWith lists other
                // objects that use the same record, so editing it changes them too.
                Console.WriteLine("   " + Pad(cr.Role, 15) + cr.Record.Ref + (cr.Record.Src != null ? "  src " + cr.Record.Src : ""));
                if (cr.SharedWith.Count > 0)
                {
                    var names = new List<string>();
                    // Another object's display name is added in parentheses only when it differs
                    // from its key.
                    foreach (var o in cr.SharedWith) names.Add(o.Key + (o.Display(lang) != o.Key ? " (" + o.Display(lang) + ")" : ""));
                    Console.WriteLine("      " + Text.Strings.Get("label.also_changes") + ": " + string.Join(", ", names.ToArray()));
                }
            }
            if (card.Inheritors.Count > 0)
            {
                var inh = new List<string>();
                foreach (var i in card.Inheritors) inh.Add(i.Layer + ":" + i.Key);
                Console.WriteLine("-- inheritors (" + card.Inheritors.Count + "): " + string.Join(", ", inh.ToArray()));
            }
            Console.WriteLine("-- main fields");
            foreach (var f in card.Fields)
            {
                string shown = f.Vanilla;
                // Fields with the rpm converter also show the converted display value. The raw
                // game value stays first, so both numbers are visible.
                if (f.Def.Converter == "rpm") shown = f.Vanilla + " (" + NumberInput.ToDisplay("rpm", ValueLexer.Scalar(f.Vanilla)).ToString(CultureInfo.InvariantCulture) + " rpm)";
                double gmin, gmax;
                // The census range is printed in round-trip "R" format. When the census mixes
                // percent and plain values, the note says which of the two kinds the range belongs
                // to.
                string gnote = f.Census != null && f.Census.RangeFor(f.Kind, out gmin, out gmax)
                    ? "  [game range " + gmin.ToString("R", NumberFormatInfo.InvariantInfo) + ".." + gmax.ToString("R", NumberFormatInfo.InvariantInfo) + (f.Census.Mixed ? " for " + (f.Kind == "percent" ? "percent" : "plain") + " values" : "") + "]"
                    : "";
                // Editable fields show their value kind. Locked ones show "locked:" and the lock
                // reason, and an element name, when present, is shown in brackets after the label.
                Console.WriteLine("   " + Pad(f.Def.Id, 28) + Pad(f.Def.LabelWithUnit(lang) + (f.Element != null && f.Element.Length > 0 ? " [" + f.Element + "]" : ""), 46) + Pad(shown, 14) + (f.Editable ? f.Kind : "locked:" + f.Lock) + (f.Experimental ? " " + Text.Strings.Get("label.experimental") : "") + gnote);
                // A shadowed field is one the game ignores because the named magazine record sets
                // the capacity instead.
                Console.WriteLine("      " + f.Record.Ref + "  " + f.PathText + (f.Shadowed ? "  (not used by the game: the magazine " + f.ShadowedBy.Key + " sets the capacity)" : ""));
                // The shadowed note is skipped here because the line above already explains it.
                foreach (string note in f.Notes) if (note != "shadowed") Console.WriteLine("      note: " + note);
            }
            if (a.Has("--all-fields") || a.Has("--text"))
            {
                foreach (var cr in card.Records)
                {
                    Console.WriteLine("-- " + cr.Record.Ref);
                    // Each card record is printed as game-style text from its tree in the index.
                    Console.Write(CfgTextPrinter.ToGameText(gi.Tree(cr.Record)));
                }
            }
            return 0;
        }

        private static int Dump(Args a)
        {
            // --out is required. The rest of the filtering uses --group and --layer, or --all.
            string outDir = a.Get("--out");
            if (outDir == null) throw new UsageException("--out DIR is required");
            // The path is made absolute before the inside-game check, so a relative path is
            // compared as the real folder it names.
            outDir = Path.GetFullPath(outDir);
            RefuseInsideGame(outDir, "dump");
            // --all decodes every cfg.bin straight from the game files instead of printing what
            // the index holds.
            if (a.Has("--all")) return DumpAll(outDir, a);
            var gi = LoadIndex();
            string gf = a.Get("--group"), lf = a.Get("--layer");
            int n = 0;
            // The index holds many records per group. done keeps one file per layer:group pair, so
            // each bin is written once.
            var done = new HashSet<string>();
            foreach (var r in gi.Records)
            {
                if (gf != null && r.Group != gf) continue;
                if (lf != null && r.Layer != lf) continue;
                string key = r.Layer + ":" + r.Group;
                if (!done.Add(key)) continue;
                var bin = gi.Bin(r.Layer, r.Group);
                // Slashes in the group become backslashes so nested groups become subfolders. For
                // example, layer base and group WeaponData/X give
                // outDir\base\WeaponData\X.cfg.txt.
                string dest = Path.Combine(outDir, r.Layer, r.Group.Replace('/', '\\') + ".cfg.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Written with LF line endings and no byte-order mark.
                using (var w = new StreamWriter(dest, false, new UTF8Encoding(false))) { w.NewLine = "\n"; CfgTextPrinter.WriteAllGame(w, bin); }
                n++;
            }
            Console.WriteLine(n + " file(s) written to " + outDir + " (game data: keep them on this PC)");
            return 0;
        }

        /// <summary>
        /// Opens the game's packed files with a decompressor and converts every cfg.bin whose pack
        /// path splits into layer and group, optionally only one group, into a .cfg.txt under
        /// outDir/layer.
        /// </summary>
        private static int DumpAll(string outDir, Args a)
        {
            var game = Inspect(a.Get("--game-root"));
            // A second check against the inspected root, which may come from --game-root and be
            // neither saved nor located.
            if (PathRules.SameOrWithin(game.Root, outDir)) throw new ZmsException("E11", "dump refuses any folder inside the game");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int n = 0;
            long chars = 0;
            using (var src = GameSource.Open(game))
            {
                // Uses the decompressor named by --oodle, or whatever OodleProvider.Acquire finds
                // from settings.
                src.UseOodle(OodleProvider.Acquire(src, settings, new IndexOptions { OodleDll = a.Get("--oodle") }));
                // The keys are copied into a new list before the loop, so the loop does not
                // enumerate src.Files directly while reading from it.
                foreach (var rel in new List<string>(src.Files.Keys))
                {
                    if (!rel.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase)) continue;
                    string group;
                    string layer;
                    // Paths that do not split into layer and group are skipped silently and are
                    // not counted.
                    if (!Packs.TrySplit(rel, out layer, out group)) continue;
                    // Strips the extension. For example, a group "ItemPrototypes.cfg.bin" becomes
                    // "ItemPrototypes", which is what --group is compared with.
                    string ingame = group.Substring(0, group.Length - ".cfg.bin".Length);
                    if (a.Get("--group") != null && ingame != a.Get("--group")) continue;
                    var bin = CfgBin.Parse(src.Read(rel), rel);
                    // The destination is built through SafeJoin under the folder named by
                    // Packs.LayerOf(layer).
                    string dest = PathRules.SafeJoin(Path.Combine(outDir, Packs.LayerOf(layer)), ingame + ".cfg.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // A 1 MiB write buffer, LF line endings and no byte-order mark.
                    using (var w = new StreamWriter(dest, false, new UTF8Encoding(false), 1048576)) { w.NewLine = "\n"; CfgTextPrinter.WriteAllGame(w, bin); }
                    // chars adds up file sizes in bytes, not characters. The summary divides it by
                    // 1048576 to print MB with one decimal.
                    chars += new FileInfo(dest).Length;
                    n++;
                }
            }
            settings.Save();
            Console.WriteLine(n + " cfg.bin decoded to text, " + (chars / 1048576.0).ToString("0.0", NumberFormatInfo.InvariantInfo) + " MB, " + sw.ElapsedMilliseconds + " ms -> " + outDir + " (game data: keep it on this PC)");
            return 0;
        }

        private static int New(Args a)
        {
            // The project path is made absolute, and an existing file is never overwritten.
            string path = Path.GetFullPath(Need(a, 0, "PROJECT"));
            if (File.Exists(path)) throw new UsageException("project already exists: " + path);
            string name = a.Get("--name");
            // Without --name, a mod name is suggested from the Ukrainian title, else the English
            // title, else an empty string.
            if (name == null) name = Text.Translit.SuggestModName(a.Get("--title-uk") ?? a.Get("--title-en") ?? "");
            // --author is optional and not shown in the usage text.
            var p = Project.Create(name, a.Get("--title-uk"), a.Get("--title-en"), a.Get("--author"));
            p.Save(path);
            Console.WriteLine("project " + p.ModName + " (modKey " + p.ModKey + ") -> " + path);
            return 0;
        }

        /// <summary>
        /// Two ways to name a field. A catalog id is looked up on the record's card, which may send
        /// the edit to another record of that card. Any other text is taken as a slash path inside
        /// the picked record itself.
        /// </summary>
        private static int Set(Args a)
        {
            string file = Need(a, 0, "PROJECT"), reference = Need(a, 1, "REF"), field = Need(a, 2, "FIELD"), value = Need(a, 3, "VALUE");
            var p = Project.Load(file);
            // The project's Placement is set on the index before the card and the edit are built.
            var gi = LoadIndex(); gi.Placement = p.Placement;
            var r = Pick(gi, reference);
            Record record;
            List<string> path;
            string shift = null;
            if (FieldCatalog.Get(field) != null)
            {
                var card = RecordCard.Build(gi, r);
                // --element narrows matches when a field appears in several elements. Without it,
                // more than one match is a usage error that lists each path and element.
                var fs = card.FindFields(field, a.Get("--element"));
                if (fs.Count == 0) throw new UsageException("field " + field + " is not on this card");
                if (fs.Count > 1)
                {
                    var all = new System.Text.StringBuilder("several elements match; add --element with one of:");
                    foreach (var f in fs) all.Append("\n   ").Append(f.PathText).Append("  ").Append(f.Element);
                    throw new UsageException(all.ToString());
                }
                // The edited record comes from the card field and can differ from the record named
                // on the command line.
                record = fs[0].Record;
                path = fs[0].Path;
                // show which other objects share the changed record
                shift = field;
                // Warns before editing when the target record is shared with other objects.
                foreach (var nearby in card.Records)
                    if (ReferenceEquals(nearby.Record, record) && nearby.SharedWith.Count > 0)
                    {
                        var also = new List<string>();
                        foreach (var o in nearby.SharedWith) also.Add(o.Key);
                        Console.WriteLine(Text.Strings.Get("label.also_changes") + ": " + string.Join(", ", also.ToArray()));
                    }
            }
            else
            {
                record = r;
                // For example, "Protection/Radiation" becomes the path ["Protection", "Radiation"]
                // inside the picked record.
                path = new List<string>(field.Split('/'));
            }
            SetResult set;
            try
            {
                set = EditService.Set(p, gi, record, path, shift, value, a.Has("--inheritors"));
            }
            catch (ZmsException e) when (e.Message.StartsWith("rel:", StringComparison.Ordinal))
            {
                // rel: messages come from the string catalogue, not from fixed English text in the core.
                string[] parts = e.Message.Split(new[] { ':' });
                // "rel:suggest:X" formats rel.suggest with everything after the prefix, so colons
                // inside X survive. "rel:max:A:B" and "rel:min:A:B" pass A and B. Any other form
                // uses the catalogue key "rel." plus its second part. The exception is rethrown
                // afterwards, so Main still prints it and exits with 2.
                string text = parts.Length >= 3 && parts[1] == "suggest" ? string.Format(Text.Strings.Get("rel.suggest"), e.Message.Substring("rel:suggest:".Length))
                    : parts.Length >= 4 && (parts[1] == "max" || parts[1] == "min") ? string.Format(Text.Strings.Get(parts[1] == "max" ? "rel.max" : "rel.min"), parts[2], parts[3])
                    : Text.Strings.Get("rel." + parts[1]);
                Console.Error.WriteLine(text);
                throw;
            }
            // Saved right after EditService returns, before anything is printed, even when no edit
            // was added.
            p.Save();
            foreach (string w in set.Warnings) Console.WriteLine("warning: " + w);
            // No added edit means the value equals the game value. If a previous edit was removed
            // as a result, that is said instead of "nothing to change".
            if (set.Added.Count == 0)
                Console.WriteLine("value equals the game value (" + set.Vanilla + "); " + (set.Removed.Count > 0 ? "edit removed" : "nothing to change"));
            foreach (var e in set.Added)
                Console.WriteLine(e.Id + "  " + e.Pack + " " + e.Bin + " " + e.Root + "/" + e.PathText + "  " + e.Vanilla + " -> " + Written(e));
            // Without --inheritors, counts descendants in the same group whose node at this path
            // is a leaf (no Kids) that still holds the game value, and suggests rerunning with the
            // flag.
            if (!a.Has("--inheritors"))
            {
                int waiting = 0;
                foreach (var d in gi.Descendants(record))
                {
                    if (d.Group != record.Group) continue;
                    var node = gi.Tree(d).Find(path);
                    if (node != null && node.Kids == null && node.Value == set.Vanilla) waiting++;
                }
                if (waiting > 0) Console.WriteLine(Text.Strings.Format("inheritors.question", waiting) + " (--inheritors)");
            }
            return 0;
        }

        /// <summary>
        /// Removes one edit by id and saves. An unknown id is a usage error, and the project is not
        /// saved in that case.
        /// </summary>
        private static int Unset(Args a)
        {
            var p = Project.Load(Need(a, 0, "PROJECT"));
            string id = Need(a, 1, "EDIT_ID");
            if (!p.Remove(id)) throw new UsageException("no edit " + id);
            p.Save();
            Console.WriteLine("removed " + id);
            return 0;
        }

        /// <summary>
        /// Lists each edit with its Rebase state against the current index. For "vanilla-changed"
        /// it adds the value the game now has.
        /// </summary>
        private static int Edits(Args a)
        {
            var p = Project.Load(Need(a, 0, "PROJECT"));
            var gi = LoadIndex();
            var vanilla = new GameIndexVanilla(gi);
            Console.WriteLine(p.ModName + " (" + p.ModKey + "), " + p.Edits.Count + " edit(s)");
            foreach (var e in p.Edits)
            {
                var rb = Rebase.Check(e, vanilla);
                Console.WriteLine(Pad(e.Id, 5) + Pad(rb.State, 16) + e.Pack + " " + e.Root + "/" + e.PathText + "  " + e.Vanilla + " -> " + Written(e)
                    + (rb.State == "vanilla-changed" ? " (game now " + rb.CurrentVanilla + ")" : ""));
            }
            return 0;
        }

        /// <summary>
        /// Renders the numeric value in the edit's kind. If parsing or rendering throws, the stored
        /// Value text is shown as is.
        /// </summary>
        private static string Written(EditEntry e)
        {
            try { return ValueLexer.Render(e.Kind, e.NumericValue()); } catch (Exception) { return e.Value; }
        }

        /// <summary>
        /// Builds the project's pak into --out, or BuildsDir/ModName by default, after checking the
        /// folder is not inside the game. It then prints warnings, the per-edit report and each
        /// generated text file.
        /// </summary>
        private static int BuildCmd(Args a)
        {
            var project = Project.Load(Need(a, 0, "PROJECT"));
            var gi = LoadIndex(); gi.Placement = project.Placement;
            // For example, a project named MyMod with no --out builds into BuildsDir\MyMod.
            string outDir = Path.GetFullPath(a.Get("--out") ?? Path.Combine(roots.BuildsDir, project.ModName));
            RefuseInsideGame(outDir, "build --out");
            var r = ModBuilder.Build(project, gi, outDir);
            foreach (string w in r.Warnings) Console.WriteLine("warning: " + w);
            foreach (var rep in r.Plan.Report)
                Console.WriteLine("  " + Pad(rep.Result, 9) + rep.Edit.Pack + " " + rep.Edit.Root + "/" + rep.Edit.PathText + "  " + rep.Vanilla + " -> " + (rep.Text ?? "-"));
            foreach (var pf in r.Plan.Files.Values)
            {
                Console.WriteLine("-- " + pf.Path);
                Console.Write(pf.Text);
            }
            Console.WriteLine("pak: " + r.PakPath + " (" + r.PakBytes + " bytes, sha256 " + r.PakSha256 + ")");
            Console.WriteLine("manifest: " + r.ManifestPath);
            return 0;
        }

        /// <summary>
        /// Creates an Installer for --game using the data root. The decompressor and the current
        /// build key are taken from saved settings.
        /// </summary>
        private static Installer MakeInstaller(Args a)
        {
            string game = a.Get("--game");
            if (game == null) throw new UsageException("--game DIR is required");
            var env = new InstallEnv();
            // reuse the saved decompressor setting
            string oodle = settings.Oodle.Str("path");
            // the decompressor is loaded only when an install needs it
            env.Decoders = () => LazyOodle.With(oodle);
            string cache = settings.Data.Str("lastCache");
            // The build key is read from the last index's meta.json. If that file is missing,
            // CurrentBuildKey is left unset.
            if (cache != null && File.Exists(Path.Combine(cache, "meta.json")))
                env.CurrentBuildKey = Json.ReadFile(Path.Combine(cache, "meta.json")).Str("buildKey");
            return new Installer(roots.DataRoot, game, env);
        }

        /// <summary>
        /// Prints one padded status line. Null prints nothing, foreign mods are labelled "other
        /// mod", and the "installed" state uses its own wait text.
        /// </summary>
        private static void Print(ModStatus s)
        {
            if (s == null) return;
            string label = s.Foreign ? "other mod" : Text.Strings.Get(s.State == "installed" ? "state.installed.wait" : "state." + s.State);
            Console.WriteLine(Pad(s.PakFile, 34) + Pad(label, 34) + s.Bytes + " bytes" + (s.Backups > 0 ? ", backups " + s.Backups : "") + (s.LooksLikeStudio ? ", looks like a Studio mod" : "") + (s.Note != null ? ", " + s.Note : ""));
        }

        /// <summary>
        /// Accepts a pak or a build.json. For a .json, the pak file named in it is taken from the
        /// same folder. For a pak, a neighbouring build.json is used only when its pak.file equals
        /// the pak's file name; otherwise the pak is installed with no manifest.
        /// </summary>
        private static int InstallCmd(Args a)
        {
            var inst = MakeInstaller(a);
            string src = Path.GetFullPath(Need(a, 0, "PAK|build.json"));
            JObject build = null;
            string pak = src;
            if (src.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                build = Json.ReadFile(src);
                pak = Path.Combine(Path.GetDirectoryName(src), build.Obj("pak").Str("file"));
            }
            else
            {
                string maybe = Path.Combine(Path.GetDirectoryName(src), "build.json");
                if (File.Exists(maybe))
                {
                    var j = Json.ReadFile(maybe);
                    if (j.Obj("pak") != null && j.Obj("pak").Str("file") == Path.GetFileName(src)) build = j;
                }
            }
            // --adopt and --force are both passed to Install. --force is not listed in the usage
            // text.
            Print(inst.Install(pak, build, a.Has("--adopt"), a.Has("--force")));
            Console.WriteLine(Text.Strings.Get("ui.installed.restart"));
            return 0;
        }

        /// <summary>
        /// These three commands each take a mod name, act through the installer and print the
        /// resulting status.
        /// </summary>
        private static int Uninstall(Args a) { Print(MakeInstaller(a).Remove(Need(a, 0, "ModName"))); return 0; }
        private static int RollbackCmd(Args a) { Print(MakeInstaller(a).Rollback(Need(a, 0, "ModName"))); return 0; }
        private static int Restore(Args a) { Print(MakeInstaller(a).RestoreFromBin(Need(a, 0, "ModName"))); return 0; }

        private static int Purge(Args a)
        {
            // Confirmation is checked before the installer is even created.
            if (!a.Has("--yes")) throw new UsageException("purge deletes the Studio bin copy for good; add --yes to confirm");
            MakeInstaller(a).DeletePermanently(Need(a, 0, "ModName"));
            Console.WriteLine("deleted from the Studio bin");
            return 0;
        }

        /// <summary>
        /// Prints every known mod's status, then one line per conflict. Foreign record overlaps,
        /// unreadable compressed files and shared sections of foreign mods each get their own text;
        /// any other conflict prints both mods' values.
        /// </summary>
        private static int ListCmd(Args a)
        {
            var inst = MakeInstaller(a);
            foreach (var s in inst.List()) Print(s);
            foreach (var c in inst.Conflicts())
                if (c.Foreign && c.Kind == "record")
                    Console.WriteLine("overlap: " + c.ModB + " also changes the record " + c.Where + " (" + c.ModA + "); " + Text.Strings.Get("conflict.order"));
                else if (c.Foreign && c.Kind == "unread")
                    Console.WriteLine("note: " + c.ModB + ": " + c.Where + " compressed file(s) could not be checked (no decompressor), so an overlap with a Studio mod is possible");
                else if (c.Foreign)
                    Console.WriteLine("note: " + c.ModB + " changes the same game sections as a Studio mod; usually not a problem");
                else
                    Console.WriteLine("conflict: " + c.Where + ": " + c.ModA + " = " + c.ValueA + ", " + c.ModB + " = " + c.ValueB + "; " + Text.Strings.Get("conflict.order"));
            return 0;
        }

        // export writes the project's edits as text; apply reads them back into the project.
        private static int TextCmd(Args a)
        {
            // The mode is the first positional argument, then the project file and the text file,
            // both made absolute.
            string mode = Need(a, 0, "export|apply");
            string projectFile = Path.GetFullPath(Need(a, 1, "PROJECT"));
            string file = Path.GetFullPath(Need(a, 2, "FILE"));
            var gi = LoadIndex();
            var p = Project.Load(projectFile);
            if (mode == "export")
            {
                // Only export writes the file, so only export checks that it lies outside the
                // game.
                RefuseInsideGame(file, "text export");
                // An existing file is merged with the project's edits instead of being replaced.
                string text = File.Exists(file)
                    ? ModText.Merge(File.ReadAllText(file, Encoding.UTF8), p, gi, lang)
                    : ModText.Write(p, gi, lang);
                File.WriteAllText(file, text, new UTF8Encoding(false));
                Console.WriteLine("written: " + file + " (" + (p.EditCount + p.DisabledCount) + " change(s))");
                return 0;
            }
            if (mode != "apply") throw new UsageException("text: export or apply");
            // Files over 4 MiB are refused with E35 before any reading.
            if (new FileInfo(file).Length > (long)1024 * 1024 * 4) throw new ZmsException("E35", file);
            // The text is parsed and planned against the project. If the plan has errors, each
            // prints as file:line: message, the command returns 2, and the project is left
            // unchanged.
            var plan = ModText.Plan(ModText.Parse(File.ReadAllText(file, Encoding.UTF8), gi, lang), p, gi);
            if (!plan.Ok)
            {
                foreach (var er in plan.Errors) Console.Error.WriteLine(Path.GetFileName(file) + ":" + er.Line + ": " + er.Message(lang));
                return 2;
            }
            // Applied and saved only after the whole plan passed. Counts come from the plan per
            // action kind.
            ModText.Apply(plan, p, gi);
            p.Save();
            Console.WriteLine("applied: added " + plan.Count("added") + ", changed " + plan.Count("changed") + ", removed " + plan.Count("removed")
                + ", switched on " + plan.Count("on") + ", switched off " + plan.Count("off"));
            return 0;
        }

        private static int PatchLogCmd(Args a)
        {
            // --log names the file; otherwise the configured or default game log folder is used.
            string logFile = a.Get("--log");
            // Without --log, the file is looked up in the gameLogDir dev setting or the default
            // log folder. logFile stays null when neither is known.
            if (logFile == null) { string d = DevConfig.Get("gameLogDir") ?? GameLog.DefaultDir(); logFile = d == null ? null : Path.Combine(d, "Stalker2.log"); }
            // Builds can come from an argument (tests, or to check a mod that was never installed through us).
            var manifests = new List<BuildManifest>();
            // --build takes one or more build.json paths separated by ';'. Blank entries are
            // skipped, and the mod name comes from each manifest's modName.
            if (a.Get("--build") != null)
                foreach (var p in a.Get("--build").Split(';'))
                { if (p.Trim().Length == 0) continue; var j = Json.ReadFile(Path.GetFullPath(p.Trim())); manifests.Add(BuildManifest.From(j, j.Str("modName"))); }
            else
            {
                // Without --build, manifests come from the install registry: only games whose
                // modsDir matches this installer's, and only mods in the "installed" state whose
                // build.json sits next to buildPath.
                var installer = MakeInstaller(a);
                var games = installer.LoadRegistry().Obj("games");
                foreach (string key in games == null ? new List<string>() : new List<string>(games.Keys))
                {
                    var game = games.Obj(key);
                    if (game == null || !string.Equals(PathRules.Full(game.Str("modsDir") ?? ""), PathRules.Full(installer.ModsDir), StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (JObject e in game.Arr("mods") ?? new List<object>())
                    {
                        string build = e.Str("buildPath") == null ? null : Path.Combine(Path.GetDirectoryName(e.Str("buildPath")), "build.json");
                        if (e.Str("state") != "installed" || build == null || !File.Exists(build)) continue;
                        DateTime inst;
                        // installedUtc is parsed as UTC in invariant culture. A missing or
                        // unreadable value becomes null instead of failing.
                        DateTime? installedUtc = DateTime.TryParse(e.Str("installedUtc"), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out inst) ? inst : (DateTime?)null;
                        manifests.Add(BuildManifest.From(Json.ReadFile(build), e.Str("modName"), installedUtc));
                    }
                }
            }
            LogCheckResult check;
            // check receives details about the log, such as when the current session started.
            var proof = PatchLog.ReadFile(logFile, out check);
            // Only lines of the running session are matched against the builds.
            DateTime? session = check != null ? check.SessionStartUtc : null;
            // When no session start is known, session is null and is passed to Match as such.
            var edits = PatchLog.Match(proof, manifests, session);
            Console.WriteLine("log: " + (proof.LogFound ? proof.State : "missing") + "; loader lines: " + proof.PatchLines + "; events: " + proof.Events.Count
                + (proof.Enabled && !proof.Verbose ? "; not Verbose" : ""));
            foreach (var ce in edits)
                Console.WriteLine(ce.Mod.ModName + "\t" + ce.Edit.Root + "/" + string.Join("/", ce.Edit.Path.ToArray()) + "\t" + StatusKinds.Id(ce.Status) + "\t" + ce.Reason
                    + (ce.Old != null || ce.New != null ? "\t" + ce.Old + " -> " + ce.New : "")
                    + (ce.OtherValue != null ? "\tlater " + ce.OtherValue + (ce.OtherFile != null ? " (" + ce.OtherFile + ")" : "") : ""));
            int total;
            // Returns how many edits were replaced and sets total to the number counted, printed
            // as "replaced X of Y".
            int replaced = PatchLog.Replaced(edits, out total);
            Console.WriteLine("replaced " + replaced + " of " + total);
            return 0;
        }

        /// <summary>
        /// Without --discard, the installer finishes or undoes an interrupted operation, and a
        /// "stuck" result exits with 2. With --discard and --yes, the pending journal is set aside
        /// and the name it was kept under is printed.
        /// </summary>
        private static int RecoverCmd(Args a)
        {
            var inst = MakeInstaller(a);
            if (a.Has("--discard"))
            {
                var j = inst.PendingJournal();
                // When there is no pending journal, the command succeeds with exit 0 even without
                // --yes.
                if (j == null) { Console.WriteLine("nothing to discard"); return 0; }
                // Giving up still keeps every byte the operation backed up, and needs a confirmation.
                if (!a.Has("--yes")) throw new UsageException("unfinished " + j.Str("op") + " of " + j.Str("modName") + " started " + j.Str("startedUtc") + "; discarding keeps every backup; add --yes to confirm");
                Console.WriteLine("journal kept as " + inst.DiscardJournal());
                return 0;
            }
            string result = inst.Recover();
            Console.WriteLine(result ?? "nothing to recover");
            return result == "stuck" ? 2 : 0;
        }

        private static int OodleCmd(Args a)
        {
            // scan lists decompressor candidates found within a 5-second limit. test loads one DLL
            // and checks it against the game's data.
            string mode = Need(a, 0, "scan|test");
            if (mode == "scan")
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var found = OodleScanner.Scan(OodleScanner.DefaultRoots(new LocatorEnv()), TimeSpan.FromSeconds(5));
                foreach (var c in found)
                {
                    string sign = c.Signer;
                    // Trusted candidates are marked for automatic use, and others need --oodle. An
                    // empty signer prints as "unsigned".
                    Console.WriteLine(Pad(c.Source, 14) + "v" + c.Major + "  " + Pad(c.Trusted ? "auto (Epic)" : "needs --oodle", 14)
                        + Pad(sign.Length > 0 ? sign : "unsigned", 30) + c.Path);
                }
                Console.WriteLine(found.Count + " candidate(s) in " + sw.ElapsedMilliseconds + " ms; files not from Epic are used only when you pass --oodle PATH");
                return 0;
            }
            if (mode != "test") throw new UsageException("oodle scan | oodle test DLL");
            string dll = Need(a, 1, "DLL");
            var game = Inspect(a.Get("--game-root"));
            // Both the game source and the host are disposed when the test ends, whatever the
            // result.
            using (var src = GameSource.Open(game))
            using (var host = OodleHostClient.Start(dll, null, false))
            {
                Console.WriteLine("sha256 " + host.DllSha256 + " export " + host.ExportOk + " " + host.LoadError);
                // Validate returns null on success, otherwise the reason for rejection; the exit
                // code is 0 or 2 to match.
                string why = OodleProvider.Validate(host, src);
                Console.WriteLine(why == null ? "OK: decodes ItemPrototypes.cfg.bin" : "rejected: " + why);
                return why == null ? 0 : 2;
            }
        }

        /// <summary>
        /// Builds one plan edit. The path splits on '/', so "ItemGenerator/[1]/Category" becomes
        /// three parts.
        /// </summary>
        private static PlanEdit E(string pack, string bin, string root, string path, string kind, double value)
        {
            return new PlanEdit { Pack = pack, Bin = bin, Root = root, Path = new List<string>(path.Split('/')), Kind = kind, Value = value };
        }

        // Build the proof paks by hand (not from game data) and verify each one through the Studio core.
        private static int Samples(Args a)
        {
            // Output must be given and lie outside the game. The edits are hand-written; only
            // vanilla values come from the loaded index.
            string outDir = a.Get("--out");
            if (outDir == null) throw new UsageException("--out DIR is required");
            outDir = Path.GetFullPath(outDir);
            RefuseInsideGame(outDir, "samples --out");
            var gi = LoadIndex();
            var vanilla = new GameIndexVanilla(gi);
            // These eight edits make up the first sample. Items 6 and 7, counting from 0, are the
            // two generator edits that get anchors below.
            var sets = new List<PlanEdit>
            {
                E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 0.75),
                E("BaseGame", "ItemPrototypes.cfg.bin", "GunAK74_ST", "Cost", "float", 2500),
                E("BaseGame", "ItemPrototypes.cfg.bin", "Bread", "Weight", "float", 1.4),
                E("BaseGame", "ItemPrototypes.cfg.bin", "SEVA_Neutral_Armor", "Protection/Radiation", "float", 75),
                E("BaseGame", "WeaponData/WeaponGeneralSetupPrototypes.cfg.bin", "GunAK74_ST", "MaxAmmo", "int", 45),
                E("DLC1", "WeaponData/WeaponGeneralSetupPrototypes.cfg.bin", "GunAK9_ST_GS", "MaxAmmo", "int", 50),
                E("BaseGame", "ItemGeneratorPrototypes.cfg.bin", "NewbeeVillageTrader_TradeItemGenerator", "ItemGenerator/[1]/PossibleItems/[0]/MinCount", "int", 10),
                E("BaseGame", "ItemGeneratorPrototypes.cfg.bin", "NewbeeVillageTrader_TradeItemGenerator", "ItemGenerator/[1]/PossibleItems/[0]/MaxCount", "int", 10),
            };
            // anchor the two generator edits on the artifact entry with a specified item
            var spawnSet = new JObject();
            // Both generator edits share this one JObject, which holds the Category and
            // ItemPrototypeSID values of the entry they are anchored on.
            spawnSet["ItemGenerator/[1]/Category"] = "EItemGenerationCategory::Artifact";
            spawnSet["ItemGenerator/[1]/PossibleItems/[0]/ItemPrototypeSID"] = "GrenadeF1";
            sets[6].Anchor = spawnSet;
            sets[7].Anchor = spawnSet;

            // Each entry holds two name strings (s[0] and s[1]), the edit list, the placement, and
            // an optional output folder. s[0] and s[1] go to BuildFromEdits as its first two
            // arguments, and s[1] also forms projectId.
            var samples = new List<object[]>
            {
                new object[] { "ZmsProofA", "ZmsProofA", sets, "top" },
                // ZmsProofB and ZmsProofA both record Medkit Weight: two installed mods working on the same key
                new object[] { "ZmsProofB", "ZmsProofB", new List<PlanEdit> { E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 0.75) }, "mirror-src" },
                // W02: the M860 Cracker magazine holds 11 instead of 10; the weapon has no magazine attachment
                new object[] { "ZmsProofW", "ZmsProofW", new List<PlanEdit> { E("BaseGame", "WeaponData/WeaponGeneralSetupPrototypes.cfg.bin", "GunM860_SG", "MaxAmmo", "int", 11) }, "top" },
                // Run 2 sets: folder names and mod names sort in opposite orders, to see which of them decides the load order.
                new object[] { "AAA_ZmsOrder", "ZzzOrder", new List<PlanEdit> { E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 1.11) }, "top", "run2A" },
                new object[] { "ZZZ_ZmsOrder", "AaaOrder", new List<PlanEdit> { E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 2.22) }, "top", "run2A" },
                new object[] { "AAA_ZmsOrder", "AaaOrder", new List<PlanEdit> { E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 2.22) }, "top", "run2B" },
                new object[] { "ZZZ_ZmsOrder", "ZzzOrder", new List<PlanEdit> { E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 1.11) }, "top", "run2B" },
                new object[] { "ZmsT10A", "T10A", new List<PlanEdit> { E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Cost", "float", 250) }, "top", "t10" },
                new object[] { "ZmsT10B", "T10B", new List<PlanEdit> { E("BaseGame", "ItemPrototypes.cfg.bin", "Medkit", "Weight", "float", 0.5) }, "top", "t10" },
            };
            var sums = new StringBuilder();
            foreach (var s in samples)
            {
                // The folder is s[4] when present, else s[0]. So run2A, run2B and t10 each receive
                // two paks in one folder.
                string folder = s.Length > 4 ? (string)s[4] : (string)s[0];
                string dir = Path.Combine(outDir, folder);
                // ExpandCopies is off, so only the packs named in each edit are built.
                var opts = new PlanOptions { Placement = (string)s[3], ExpandCopies = false };
                var build = new JObject();
                build["projectId"] = "sample-" + s[1];
                build["modVersion"] = "1.0.0";
                var r = ModBuilder.BuildFromEdits((string)s[0], (string)s[1], (List<PlanEdit>)s[2], vanilla, gi, dir, opts, build);
                // Each line is the hash, two spaces, then folder/file, ending in LF.
                sums.Append(r.PakSha256).Append("  ").Append(folder).Append('/').Append(Path.GetFileName(r.PakPath)).Append('\n');
                Console.WriteLine(folder + "/" + Path.GetFileName(r.PakPath) + "  " + r.Plan.Files.Count + " file(s), " + r.PakBytes + " bytes");
                foreach (var pf in r.Plan.Files.Values) Console.WriteLine("   " + pf.Path);
            }
            // Written before WriteProofC, which then adds or replaces its own line in the same
            // file.
            File.WriteAllText(Path.Combine(outDir, "SHA256SUMS"), sums.ToString(), new UTF8Encoding(false));
            WriteProofC(outDir);
            return 0;
        }

        private static int ProofCCmd(Args a)
        {
            // Same output rules as samples, but only the single proof pak, README and checksum
            // line are written.
            string outDir = a.Get("--out");
            if (outDir == null) throw new UsageException("--out DIR is required");
            outDir = Path.GetFullPath(outDir);
            RefuseInsideGame(outDir, "proofc --out");
            WriteProofC(outDir);
            return 0;
        }

        // One pak holds the proposed page checks S8, S9, S10, S13, S14a and S14b.
        private static void WriteProofC(string outDir)
        {
            // Creates outDir/ZmsProofC, then writes the pak, its build.json, an updated SHA256SUMS
            // and README.txt.
            string dir = Path.Combine(outDir, "ZmsProofC");
            Directory.CreateDirectory(dir);
            byte[] pak = ProofC.Pak();
            var files = ProofC.Files();
            // The pak is verified before it is written.
            var problems = PakWriterV8.Verify(pak, files, "../../../");
            if (problems.Count > 0) throw new ZmsException("E14", "ZmsProofC pak self-check: " + string.Join("; ", new List<string>(problems).ToArray()));
            File.WriteAllBytes(Path.Combine(dir, "ZmsProofC_P.pak"), pak);
            string sha = Hex.Sha256(pak);
            var b = new JObject();
            b["format"] = "zms-proofc";
            b["formatVersion"] = 1;
            b["studioVersion"] = "0.2.3-beta";
            b["modName"] = "ZmsProofC";
            // The build.json records the format, the checks list, the pak hash, size, version and
            // mount, and a hash and size for each file inside the pak.
            b["checks"] = new List<object>(ProofC.Checks);
            var pakInfo = new JObject();
            pakInfo["file"] = "ZmsProofC_P.pak";
            pakInfo["sha256"] = sha;
            pakInfo["bytes"] = pak.Length;
            pakInfo["pakVersion"] = 8;
            pakInfo["mount"] = "../../../";
            b["pak"] = pakInfo;
            var fileInfo = new List<object>();
            foreach (var kv in files)
            {
                var f = new JObject();
                f["path"] = kv.Key;
                f["sha256"] = Hex.Sha256(kv.Value);
                f["bytes"] = kv.Value.Length;
                fileInfo.Add(f);
            }
            b["files"] = fileInfo;
            File.WriteAllBytes(Path.Combine(dir, "build.json"), Json.WriteBytes(b));
            string sums = Path.Combine(outDir, "SHA256SUMS");
            var lines = new List<string>();
            // Rebuilds SHA256SUMS: blank lines and an earlier ZmsProofC line are dropped, then the
            // current line is appended. Rerunning replaces that entry instead of adding a second
            // one.
            if (File.Exists(sums))
                foreach (string line in File.ReadAllLines(sums, Encoding.UTF8))
                    if (line.Trim().Length > 0 && !line.EndsWith("  ZmsProofC/ZmsProofC_P.pak", StringComparison.Ordinal)) lines.Add(line);
            lines.Add(sha + "  ZmsProofC/ZmsProofC_P.pak");
            File.WriteAllText(sums, string.Join("\n", lines.ToArray()) + "\n", new UTF8Encoding(false));
            // README.txt is overwritten on every run with fixed text.
            File.WriteAllText(Path.Combine(outDir, "README.txt"),
                "Sample paks for docs/IN_GAME_TESTS.md, built by zms samples. Never installed automatically.\n"
                + "Install by hand only with the game closed. run2A/run2B/t10 are the optional Run 2 sets.\n"
                + "ZmsProofW holds check W02 (M860 Cracker magazine 11, a weapon without a magazine attachment); it replaces S5, which cannot show a result.\n"
                + "ZmsProofC holds the proposed page checks S8, S9, S10, S13, S14a and S14b (built by zms proofc, not run in the game yet).\n",
                new UTF8Encoding(false));
            Console.WriteLine("ZmsProofC/ZmsProofC_P.pak  " + files.Count + " file(s), " + pak.Length + " bytes, sha256 " + sha);
        }

        /// <summary>
        /// Main catches this type, prints only its message and exits with 1, without logging.
        /// </summary>
        private sealed class UsageException : Exception
        {
            public UsageException(string m) : base(m) { }
        }

        /// <summary>
        /// Calls the action directly on the reporting thread, so progress lines print in the order
        /// they are reported.
        /// </summary>
        private sealed class SyncProgress : IProgress<string>
        {
            private readonly Action<string> act;
            public SyncProgress(Action<string> a) { act = a; }
            public void Report(string value) { act(value); }
        }
    }
}
