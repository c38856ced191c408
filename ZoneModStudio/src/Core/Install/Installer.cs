/*
 * Installs, updates, removes, rolls back and restores mod pak files in the game's mods folder. It
 * keeps a JSON registry of what it placed there and a per-game journal, so an interrupted change
 * can be finished or undone. Each changing operation takes a named mutex and settles any leftover
 * journal through RecoverCore. It then checks its preconditions before the first write, opens a
 * journal and records a step after each change on disk; a failure rolls back through RecoverCore
 * again. New files in the mods folder are written to a temporary name with write-through, verified
 * by SHA-256, then swapped in by File.Replace or File.Move. After an install, remove or recovery,
 * the shared texts pak and the mods' guide points are rebuilt from the registry, and the
 * .utoc/.ucas companions move together with their pak.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Install
{
    /// <summary>
    /// Put one _P.pak into the game's ~mods folder, write it out again,
    /// or back it up and remove it. Every change on disk is backed by its
    /// own small journal, so an interrupted operation can be finished or undone.
    /// </summary>
    public sealed class Installer
    {
        /// <summary>
        /// Together with SharingWaitMs this bounds the retry on a file someone else holds open: up
        /// to 20 waits of 50 ms, about one second, in LoadRegistry and SaveJson.
        /// </summary>
        public const int SharingRetries = 20;
        public const int SharingWaitMs = 50;
        /// <summary>
        /// The "Local\" prefix puts the named mutex in the session's own namespace; LockName
        /// appends a hash to it in development setups so that separate mods folders do not share
        /// one lock.
        /// </summary>
        public const string LockBase = "Local\\ZoneModStudio.Mods";
        /// <summary>
        /// The note TrioStatus puts on a ModStatus when the companion files beside a pak no longer
        /// match the registry.
        /// </summary>
        public const string HalfNote = "wmodel.install.half";

        /// <summary>The pre-install report of the last Install.</summary>
        public PreInstallReport LastPre;
        /// <summary>The ZmsTexts result of the last install, remove or rollback.</summary>
        public TextsResult LastTexts;
        /// <summary>The recount result of the last install, remove or rollback.</summary>
        public GuideCheck LastGuides;
        /// <summary>Why the last recount could not finish, for OperationResult.Note.</summary>
        public string LastGuidesError;

        /// <summary>
        /// Full path of the folder that holds installed.json, the journals, the pending recount
        /// note and the backups tree.
        /// </summary>
        private readonly string dataRoot;
        private readonly string gameRoot;
        /// <summary>
        /// The lower-cased full game root: the key of this game's record in the registry, the
        /// "game" field of every journal, and the seed of the journal's file name.
        /// </summary>
        private readonly string gameKey;
        /// <summary>
        /// Injected services such as the process guard, decoders, index, free-space probe, world
        /// reader and the AfterStep hook; a default InstallEnv is made when none is given.
        /// </summary>
        private readonly InstallEnv env;

        /// <summary>The path of a member of a Studio pak; its key names the mod.</summary>
        public static readonly Regex StudioMember = new Regex(
            @"^Stalker2/Content/GameLite/(GameData|DLCGameData/[A-Za-z0-9_]+)/.+/ZMS_(?<key>[A-Za-z0-9_]{1,40}?)(?:_(?<part>new|add))?\.cfg$",
            RegexOptions.CultureInvariant);

        /// <summary>The mod key of a pak member path, or null when the path is not a safe Studio member.</summary>
        public static string MemberKey(string gamePath)
        {
            // A null result means "not a member of a mod": InstallCore then refuses the pak and
            // LooksLikeStudio answers false.
            if (gamePath == null) return null;
            // A .locres entry never yields a key here, so a pak that carries one fails the
            // one-owner test in InstallCore and LooksLikeStudio.
            if (gamePath.EndsWith(".locres", StringComparison.OrdinalIgnoreCase)) return null;
            // Paths that climb with "..", hold a "." segment or an empty segment are refused
            // before the regex runs, because the regex's ".+" would accept such segments in the
            // middle of a path.
            if (gamePath.StartsWith("../", StringComparison.Ordinal)
                || gamePath.Contains("/../") || gamePath.Contains("/./")
                || gamePath.Contains("//")) return null;
            // Example: a path under the GameData tree ending in "ZMS_Foo_new.cfg" gives key "Foo"
            // with part "new", since the lazy key lets the optional suffix take "_new";
            // "ZMS_Foo_bar.cfg" gives key "Foo_bar".
            var m = StudioMember.Match(gamePath);
            if (m.Success) return m.Groups["key"].Value;
            // A path that is not a patch member may still be the texts sidecar, and that pattern
            // then supplies the key.
            var t = TextsPak.SidecarRx.Match(gamePath);
            return t.Success ? t.Groups["key"].Value : null;
        }

        public Installer(string dataRoot, string gameRoot, InstallEnv env = null)
        {
            // The data root is made a plain full path and the game root goes through
            // PathRules.Full; both stay fixed for the object's life.
            this.dataRoot = Path.GetFullPath(dataRoot);
            this.gameRoot = PathRules.Full(gameRoot);
            gameKey = this.gameRoot.ToLowerInvariant();
            this.env = env ?? new InstallEnv();
            // Refuses to create an installer for a folder that does not pass the game folder
            // check, and names the missing file.
            if (GameLocator.FolderCheck(this.gameRoot) == null)
                throw new ZmsException("E01", "missing " + GameLocator.MissingFileHint(this.gameRoot), null);
            // Run at construction so that every later journal lookup already finds a journal that
            // was left under the old shared name.
            AdoptLegacyJournal();
        }

        public string ModsDir
        {
            get { return GameWriteGate.ModsDir(gameRoot); }
        }

        public string RegistryFile
        {
            // One registry file serves every game folder; each game has its own record inside it
            // under gameKey.
            get { return Path.Combine(dataRoot, "installed.json"); }
        }

        private string JournalFile
        {
            get
            {
                // The first 16 hex characters of the SHA-256 of gameKey give each game folder its
                // own journal, so an unfinished operation in one install does not block another.
                return Path.Combine(dataRoot, "journal-"
                    + Hex.Sha256(Encoding.UTF8.GetBytes(gameKey)).Substring(0, 16) + ".json");
            }
        }

        private string LegacyJournalFile
        {
            get { return Path.Combine(dataRoot, "journal.json"); }
        }

        /// <summary>Moves a journal of this game kept under the old shared name to its own name.</summary>
        private void AdoptLegacyJournal()
        {
            try
            {
                // Nothing moves when there is no legacy file or when this game already has its own
                // journal, so an existing per-game journal is not overwritten.
                if (!File.Exists(LegacyJournalFile) || File.Exists(JournalFile)) return;
                // Only a legacy journal written for this same game is taken; a journal of another
                // game folder stays under the shared name.
                if (Json.ReadFile(LegacyJournalFile).Str("game") == gameKey)
                    File.Move(LegacyJournalFile, JournalFile);
            }
            catch (Exception e)
            {
                // A failure is logged and swallowed, and the caller goes on as though there were
                // no legacy journal.
                Log.Warn("legacy journal: " + e.Message);
            }
        }

        public JObject LoadRegistry()
        {
            // A missing registry yields an empty skeleton in memory; nothing is written until some
            // operation saves it.
            if (!File.Exists(RegistryFile))
                return new JObject { ["format"] = "zms-installed", ["formatVersion"] = 1, ["games"] = new JObject() };
            // Reads up to 21 times: the first 20 IOExceptions other than file-not-found wait 50 ms
            // and retry, and the 21st failure, like any other exception, is wrapped as E22 with
            // the file name.
            for (int attempt = 0; ; attempt++)
            {
                try { return Json.ReadFile(RegistryFile); }
                catch (IOException e) when (attempt < SharingRetries && !(e is FileNotFoundException))
                {
                    Thread.Sleep(SharingWaitMs);   // another reader holds it for a moment
                }
                catch (Exception e)
                {
                    throw new ZmsException("E22", "installed.json: " + e.Message, e);
                }
            }
        }

        private void SaveJson(string file, JObject o)
        {
            // The new JSON goes to a sibling ".tmp" that is then swapped in, so a reader or a
            // crash sees the whole old file or the whole new one, never half of either.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            File.WriteAllBytes(tmp, Json.WriteBytes(o));
            // The swap is retried while the temp file is still there, up to 20 sharing or access
            // failures 50 ms apart; after that, or once the temp is gone, the exception reaches
            // the caller.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(file)) File.Replace(tmp, file, null);
                    else File.Move(tmp, file);
                    return;
                }
                catch (IOException) when (attempt < SharingRetries && File.Exists(tmp))
                {
                    Thread.Sleep(SharingWaitMs);
                }
                catch (UnauthorizedAccessException) when (attempt < SharingRetries && File.Exists(tmp))
                {
                    Thread.Sleep(SharingWaitMs);
                }
            }
        }

        /// <summary>
        /// Creates the game's record, with its mods folder and an empty mod list, only in the
        /// in-memory registry; it is persisted when a caller later saves that registry object.
        /// </summary>
        private JObject GameEntry(JObject reg)
        {
            JObject games = reg.Ensure("games");
            JObject game = games.Obj(gameKey);
            if (game == null)
            {
                game = new JObject();
                game["modsDir"] = ModsDir;
                game["mods"] = new List<object>();
                games[gameKey] = game;
            }
            return game;
        }

        /// <summary>
        /// Names are compared without regard to case, the same rule Upsert uses, so "Foo" and "foo"
        /// are one registry row.
        /// </summary>
        private static JObject FindMod(JObject game, string modName)
        {
            foreach (JObject m in game.Arr("mods"))
                if (string.Equals(m.Str("modName"), modName, StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        public string LockName
        {
            get
            {
                // A normal setup uses the plain shared name; a development configuration or a jail
                // override gets a name of its own.
                if (!DevConfig.Present && GameWriteGate.JailOverride == null) return LockBase;
                string f = (ModsDir ?? "").ToLowerInvariant();
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(f));
                    // Appends the first 8 bytes of the SHA-256 of the lower-cased mods folder as
                    // 16 hex digits: two setups on different mods folders lock independently, two
                    // processes on one folder still exclude each other.
                    return LockBase + ".dev." + BitConverter.ToString(h, 0, 8).Replace("-", "");
                }
            }
        }

        /// <summary>
        /// An exclusive section across processes over the named mutex: the constructor either owns
        /// the mutex or throws, and Dispose releases it.
        /// </summary>
        private sealed class Lock : IDisposable
        {
            private readonly Mutex m;
            private readonly bool owned;
            public Lock(string name)
            {
                m = new Mutex(false, name);
                // WaitOne(0) does not wait, so when another process holds the mutex the operation
                // fails at once with E23 instead of queuing behind it.
                try { owned = m.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) { m.Dispose(); throw new ZmsException("E23", "another Studio is changing mods", null); }
            }
            /// <summary>
            /// Release is called only when owned, since releasing a mutex that this thread does not
            /// own throws.
            /// </summary>
            public void Dispose() { if (owned) m.ReleaseMutex(); m.Dispose(); }
        }

        /// <summary>
        /// One built companion file beside a pak: its extension, source path, pinned hash and size,
        /// filled in by Companions after it checked them against the manifest.
        /// </summary>
        private sealed class Companion
        {
            public string Ext;
            public string Src;
            public string Sha;
            public long Size;
        }

        /// <summary>
        /// Appends a finished step and saves the whole journal before returning, so the journal on
        /// disk never lags behind the change it names; the AfterStep hook runs after that save.
        /// </summary>
        private void Step(JObject journal, string name)
        {
            var steps = journal.Arr("steps");
            var s = new JObject();
            s["name"] = name;
            s["done"] = true;
            steps.Add(s);
            SaveJson(JournalFile, journal);
            if (env.AfterStep != null) env.AfterStep(name);
        }

        private JObject OpenJournal(string op, string modName, string target, string tmp,
            string newSha, string oldSha, string backup, JObject planned)
        {
            // Adopting first means a journal still under the legacy name also blocks a new
            // operation.
            AdoptLegacyJournal();
            // A journal that is still present means the last operation was neither finished nor
            // undone; starting another would overwrite the only record of how to settle it.
            if (File.Exists(JournalFile))
                throw new ZmsException("E23", "an unfinished operation must be recovered first", null);
            var j = new JObject();
            // Besides the paths and hashes RecoverCore needs, the journal carries the registry row
            // the operation means to write, so a recovery can go forward and save that row without
            // the original caller.
            j["opId"] = Guid.NewGuid().ToString("N");
            j["op"] = op;
            j["game"] = gameKey;
            j["modName"] = modName;
            j["target"] = target;
            j["tmp"] = tmp;
            j["newSha256"] = newSha;
            j["oldSha256"] = oldSha;
            j["backup"] = backup;
            j["planned"] = planned;
            j["steps"] = new List<object>();
            j["startedUtc"] = Now();
            SaveJson(JournalFile, j);   // before the first change on disk
            return j;
        }

        private void CloseJournal()
        {
            // Deleting the journal is the commit point: afterwards nothing tries to finish or undo
            // the operation.
            if (File.Exists(JournalFile)) File.Delete(JournalFile);
        }

        private static string Now()
        {
            // ISO-8601 UTC time with milliseconds, used for the time fields of the registry and
            // the journal.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        private static string Stamp()
        {
            // A compact UTC stamp with milliseconds for backup and staging folder names; sorting
            // the names by text sorts them by time.
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
        }

        private void Preflight(string target)
        {
            // Both checks must pass before any write: the game must not be running, and the target
            // must open exclusively.
            env.Guard.EnsureStopped();
            ProcessGuard.ProbeExclusive(target);
        }

        private void EnsureModsDir()
        {
            // Under a development jail the whole game root must lie inside the jail folder;
            // otherwise writes are refused with E11 before the mods folder is created.
            string jail = GameWriteGate.Jail();
            if (jail != null && !PathRules.Within(jail, gameRoot))
                throw new ZmsException("E11", "development jail: writes are allowed only under " + jail, null);
            // Creating an existing folder changes nothing; a permission failure is reported as E11
            // naming the mods folder.
            try { Directory.CreateDirectory(ModsDir); }
            catch (UnauthorizedAccessException e) { throw new ZmsException("E11", ModsDir, e); }
        }

        private static void CopyVerified(string src, string dst, string sha)
        {
            // The destination is opened with CreateNew, so an existing file makes the copy fail;
            // callers delete a leftover temp file first.
            using (var fi = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var fo = new FileStream(dst, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536,
                       FileOptions.WriteThrough))
            {
                fi.CopyTo(fo);
                // Flush(true) pushes the bytes through the OS cache to the disk before the hash is
                // read back, so a verified copy is one that has reached the disk.
                fo.Flush(true);
            }
            // The copy is hashed from disk and compared with the expected hash; a mismatch throws
            // E14 and leaves the bad copy for the caller's rollback to clear.
            if (Hex.Sha256File(dst) != sha)
                throw new ZmsException("E14", Path.GetFileName(dst), null);
        }


        // ------------------------------------------------------------------
        // backups
        // ------------------------------------------------------------------

        private string BackupDir(string modName, string projectId)
        {
            // Backups are grouped under the project id when one is known, otherwise under the mod
            // name.
            return Path.Combine(dataRoot, "backups", (string.IsNullOrEmpty(projectId)) ? modName : projectId);
        }

        /// <summary>Install (or update) a _P.pak from outside, e.g. from a build.</summary>
        public ModStatus Install(string pakPath, JObject manifest, bool adopt = false, bool force = false)
        {
            // Only names ending in "_P.pak" are checked for a fresh name here; InstallCore refuses
            // other names with E08.
            string f = Path.GetFileName(pakPath);
            if (f.EndsWith("_P.pak", StringComparison.Ordinal))
            {
                // Strips the 6 characters of "_P.pak": "Foo_P.pak" gives "Foo".
                ModBuilder.EnsureNewName(f.Substring(0, f.Length - 6));
            }
            // The refusing checks run before InstallCore takes the lock, so a refused install
            // writes nothing; the report is kept in LastPre.
            LastPre = PreChecks(f, manifest, pakPath);
            // A replaced copy is recorded with the backup reason "update", which is the reason
            // Rollback looks for.
            return InstallCore(pakPath, manifest, adopt, force, "update");
        }

        /// <summary>What the mods doctor would say about such an install, before anything is written.</summary>
        public PreInstallReport PreChecks(string fileName, JObject manifest)
        {
            // Without a pak path the prop-ID check is skipped.
            return PreChecks(fileName, manifest, null);
        }

        /// <summary>Whether a new mod's prop ID is already used by an installed mod or a file in ~mods.</summary>
        private void PropIdsFree(string fileName, string pakPath, JObject manifest)
        {
            // A world view of the new pak alone, to learn which prop IDs it uses.
            var env = new WorldEnv();
            HashSet<int> taken;
            using (DecoderSet set = this.env.Decoders())
            {
                env.AddPak(pakPath, set);
                taken = env.PropIds();
                // A pak that uses no prop IDs cannot clash, so the installed files are not read at
                // all.
                if (taken.Count == 0) return;
            // The name list handed to WorldEnv.Gather holds this file name and every registered
            // pak of the same project id.
            var names = new List<string> { fileName };
            string projectId = manifest == null ? null : manifest.Str("projectId");
            foreach (object o in GameEntry(LoadRegistry()).Arr("mods") ?? new List<object>())
            {
                JObject h = o as JObject;
                if (h != null && projectId != null
                    && h.Str("projectId") == projectId && h.Str("pakFile") != null)
                    names.Add(h.Str("pakFile"));
            }
            foreach (PatchFile pf in WorldEnv.Gather(ModsDir, names, set).Of("DestructibleObjectPrototypes"))
                foreach (PatchNode n in pf.Roots)
                {
                    int given;
                    // A root whose ID leaf is missing or not an integer is skipped; example: a
                    // destructible prototype with ID 1234 in another pak refuses the install with
                    // E50 when the new pak also uses 1234, naming that pak.
                    if (!int.TryParse(N.Leaf(n, "ID") ?? "", NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out given) || !taken.Contains(given)) continue;
                    Log.Info("install refused: the prop ID " + given.ToString()
                        + " is already used by " + pf.Pak);
                    throw new ZmsException("E50", "scene.ids.taken: "
                        + given.ToString(CultureInfo.InvariantCulture) + " (" + OwnDoctor.Stem(pf.Pak) + ")", null);
                }
            }
        }

        /// <summary>
        /// What the mods doctor would say about <paramref name="fileName"/> before an install:
        /// another mod that already adds <paramref name="fileName"/>'s sid to the same group, or has no sid this build is editing.
        /// <paramref name="pakPath"/> is the file to be installed (the same as <paramref name="fileName"/> when it has just been put in ~mods); when given, its prop IDs are checked against the files already installed.
        /// </summary>
        public PreInstallReport PreChecks(string fileName, JObject manifest, string pakPath)
        {
            // The prop-ID check runs only when the file exists and the manifest describes world
            // content or records.
            if (pakPath != null && File.Exists(pakPath) && manifest != null
                && (manifest.Obj("world") != null || manifest.Arr("records") != null))
                PropIdsFree(fileName, pakPath, manifest);   // before anything is written
            // The doctor compares the manifest with the mods folder and this game's registry
            // record; the report fields it fills decide the refusals below.
            PreInstallReport r = OwnDoctor.PreInstall(ModsDir, GameEntry(LoadRegistry()), manifest,
                env.IsGameBin, fileName, env.Decoders, env.Index);
            // Only the first weapon base or ammo setup unknown to the game's index is noted, and
            // only when the doctor found no missing part itself.
            if (env.Index != null && manifest != null && r.MissingPart == null)
                foreach (string key in new[] { "weaponBases", "ammoSetups" })
                    foreach (object o in manifest.Arr(key) ?? new List<object>())
                    {
                        string part = o as string;
                        if (part != null && r.MissingPart == null && env.Index.Get(part) == null)
                            r.MissingPart = part;     // a part the game's index does not know
                    }
            // Refusals come in a fixed order, sid clash (E40), ammo pair clash (E52), missing part
            // (E53), and only the first one found applies.
            if (r.ClashSid != null)
            {
                Log.Info("install refused: the mod " + r.ClashMod + " already adds " + r.ClashSid);
                throw new ZmsException("E40", r.ClashSid + ": " + Strings.Format("own.sid.where.mod", r.ClashMod), null);
            }
            if (r.AmmoPair != null)
            {
                Log.Info("install refused: the mod " + r.AmmoMod + " already adds the ammo kind " + r.AmmoPair);
                throw new ZmsException("E52", r.AmmoPair + ": " + Strings.Format("own.sid.where.mod", r.AmmoMod),
                    null) { Args = AmmoClash.Args(r.AmmoPair, null, r.AmmoMod) };
            }
            if (r.MissingPart != null)
            {
                Log.Info("install refused: the game has no " + r.MissingPart);
                throw new ZmsException("E53", r.MissingPart, null);
            }
            // Sibling findings do not refuse; each one is only logged as a warning.
            foreach (string[] w in r.Siblings)
                Log.Warn("mods folder: " + w[0] + " puts " + w[1] + " next to the game's file");

            // two mods adding the same group would both write it
            JObject wd = manifest == null ? null : manifest.Obj("world");
            // Only group labels given as strings are compared, ignoring case, so "a" in this
            // manifest clashes with "A" already added.
            List<object> groups = wd == null ? null : wd.Arr("factions");
            if (groups != null && groups.Count > 0)
            {
                var names = new List<string> { fileName };
                string projectId = manifest.Str("projectId");
                foreach (object o in GameEntry(LoadRegistry()).Arr("mods") ?? new List<object>())
                {
                    JObject h = o as JObject;
                    if (h != null && projectId != null && h.Str("projectId") == projectId && h.Str("pakFile") != null)
                        names.Add(h.Str("pakFile"));
                }
                WorldEnv e;
                using (DecoderSet set = env.Decoders())
                    e = WorldEnv.Gather(ModsDir, names, set);
                // Each faction row holds a label and the pak that adds it; the first label this
                // manifest also adds refuses the install with E47.
                foreach (string[] have in e.FactionRows())
                    foreach (object g in groups)
                    {
                        string label = g as string;
                        if (label != null && string.Equals(label, have[0], StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Info("install refused: the mod " + have[1] + " already adds the group " + label);
                            throw new ZmsException("E47", label + ": " + Strings.Format("own.sid.where.mod",
                                OwnDoctor.Stem(have[1])), null);
                        }
                    }
            }
            // a mod with guide points needs them to match the game's lists
            JObject worldG = manifest == null ? null : manifest.Obj("world");
            // Guide points are checked only when the manifest lists at least one.
            if (worldG != null && worldG.Arr("guides") != null && worldG.Arr("guides").Count > 0)
            {
                GuideCheck g = CheckGuides();
                // The mod's own name without "_P.pak", so its own entries can be told apart in the
                // check's lists.
                string self = fileName.EndsWith("_P.pak", StringComparison.Ordinal)
                    ? fileName.Substring(0, fileName.Length - "_P.pak".Length) : fileName;
                // Replaced or unreadable guide lists make positions unverifiable, so either one
                // refuses the install before stale points are looked at.
                if (g.Replaced.Count > 0)
                {
                    Log.Info("install refused: guide lists are replaced by " + string.Join(", ", g.Replaced.ToArray()));
                    throw new ZmsException("E45", "guide.replaced: " + string.Join(", ", g.Replaced.ToArray()), null);
                }
                if (g.UnreadGuide.Count > 0)
                {
                    Log.Info("install refused: guide lists of " + string.Join(", ", g.UnreadGuide.ToArray())
                        + " could not be read");
                    throw new ZmsException("E45", "guide.unread: " + string.Join(", ", g.UnreadGuide.ToArray()), null);
                }
                // prefer the mod that is being installed: its point may be the stale one
                GuideStale stale = g.Stale.Find(delegate(GuideStale x)
                    { return !string.Equals(x.ModName, self, StringComparison.OrdinalIgnoreCase); });
                // Both searches skip entries of the mod being installed; a stale point of another
                // mod takes precedence over an outdated count, and either one refuses with E45
                // naming that mod.
                string outdated = g.Outdated.Find(delegate(string x)
                    { return !string.Equals(x, self, StringComparison.OrdinalIgnoreCase); });
                if (stale == null && outdated != null)
                {
                    Log.Info("install refused: guide points of " + outdated + " were counted on another game version");
                    throw new ZmsException("E45", "guide.reindex: " + outdated, null);
                }
                if (stale != null)
                {
                    Log.Info("install refused: guide point " + stale.Element + " of " + stale.ModName
                        + " is at " + stale.Had + ", the lists say " + stale.Now);
                    throw new ZmsException("E45", "guide.reindex: " + stale.ModName, null);
                }
            }
            return r;
        }

        private ModStatus InstallCore(string pakPath, JObject manifest, bool adopt, bool force, string backupReason)
        {
            string fileName = Path.GetFileName(pakPath);
            // The file name must end in "_P.pak" and its stem must be a valid, unreserved mod
            // name; otherwise E08 before anything is read.
            if (!fileName.EndsWith("_P.pak", StringComparison.Ordinal))
                throw new ZmsException("E08", fileName, null);
            string modName = fileName.Substring(0, fileName.Length - "_P.pak".Length);
            if (!GameWriteGate.IsValidModName(modName) || GameWriteGate.IsReservedModName(modName))
                throw new ZmsException("E08", modName, null);

            // Cleared so a caller cannot read the texts result of an earlier operation after this
            // one.
            LastTexts = null;
            string newSha = Hex.Sha256File(pakPath);
            // build.json only speaks elsewhere when its sha256 is this file
            if (manifest != null)
            {
                JObject pak = manifest.Obj("pak");
                // With a manifest, its pinned pak hash and its mod name must both match the file,
                // so facts copied from the manifest describe exactly these bytes.
                if (pak == null || pak.Str("sha256") != newSha || manifest.Str("modName") != modName)
                    throw new ZmsException("E14", "build.json does not match " + fileName, null);
            }

            // the pak must name exactly one containable mod and nothing else, before anything is written
            using (PakFile pak = PakFile.Open(pakPath))
            {
                string owner = null;
                // Every member must map to a mod key and all keys must be the same; a pak with no
                // members passes this loop.
                foreach (PakEntry en in pak.Entries)
                {
                    string w = MemberKey(en.GamePath);
                    if (w == null)
                        throw new ZmsException("E21", "not a Studio pak (member " + en.GamePath + ")", null);
                    if (owner != null && w != owner)
                        throw new ZmsException("E21", "not a Studio pak (members of two mods: "
                            + owner + ", " + w + ")", null);
                    owner = w;
                }
            }

            // Companions are found and hash-checked before the lock is taken, so a mismatch fails
            // without touching the mods folder.
            List<Companion> comps = Companions(pakPath, manifest, modName);

            // Everything up to the return runs under the cross-process lock.
            using (new Lock(LockName))
            {
            // Both paths come from the write gate; the temp name sits beside the target, so the
            // final step is a rename inside one folder.
            string target = GameWriteGate.Authorize(gameRoot, fileName);   // main; companions under the same check
            string tmp = GameWriteGate.Authorize(gameRoot, fileName + ".zms-tmp");
            Preflight(target);
            // Settles a leftover journal first; if one remains stuck, OpenJournal refuses below.
            RecoverCore();

            // space: the copy plus a backup of the file it may replace, with margin
            long need = new FileInfo(pakPath).Length;
            // The space needed counts the pak plus each companion.
            if (comps != null) foreach (Companion c in comps) need += c.Size;
            // Room is needed for the copy, a backup of the same size and 1 MiB more; example: 10
            // MiB of files needs 21 MiB free, and the error text reads "21 MB".
            if (env.FreeSpace(ModsDir) < need * 2L + (1L << 20))
                throw new ZmsException("E13", ((need * 2L / (1L << 20)) + 1L).ToString() + " MB", null);

            JObject reg = LoadRegistry();
            JObject game = GameEntry(reg);
            // The existing row decides whether the file already on disk is known, and supplies the
            // companion hashes TrioPlan checks.
            JObject existing = FindMod(game, modName);
            // the three files go as one: any mismatch surfaces BEFORE the first one moves
            List<JObject> trio = TrioPlan(modName, fileName, comps, existing, force);

            // Null when no file is at the target yet.
            string curSha = File.Exists(target) ? Hex.Sha256File(target) : null;
            string projectId = manifest == null ? null : manifest.Str("projectId");

            if (curSha != null)
            {
                // A present file counts as known when its hash is the registered one, or, with
                // adopt, when every member belongs to the manifest's mod key.
                bool known = existing != null && existing.Str("sha256") == curSha;
                if (!known && adopt && LooksLikeStudio(target, manifest == null ? null : manifest.Str("modKey")))
                    known = true;   // the registry was lost but the file is ours
                if (!known)
                {
                    // force overrides an unknown hash only for a mod that has a registry row; a
                    // file with no row at all is refused with E12.
                    if (!force || existing == null)
                        throw new ZmsException("E12", fileName, null);
                }
                // same bytes and the same trio: nothing on disk to change; only a lost registry entry
                if (curSha == newSha
                    && trio.TrueForAll(delegate(JObject r) { return r.Str("oldSha256") == r.Str("newSha256"); }))
                {
                    // The registry is rewritten only when its row would differ: no row, another
                    // hash, another state, or companions to record.
                    if (existing == null || existing.Str("sha256") != newSha
                        || existing.Str("state") != "installed" || comps != null)
                    {
                        JObject np = Planned(existing, modName, fileName, newSha, need, manifest, pakPath, "installed");
                        Upsert(game, np);
                        SaveJson(RegistryFile, reg);
                    }
                    Log.Info("install: " + fileName + " is already in " + ModsDir
                        + " with the same sha256 " + newSha + "; nothing copied");
                    // Even with nothing copied, the shared texts pak and the guide points are
                    // brought up to date.
                    TextsAfter(null);
                    return Status(modName);
                }
            }

            // from here on things change: make sure the directory exists
            EnsureModsDir();

            string backup = null;
            // A backup folder is made when the pak or any companion already exists, named by time
            // under the project's or mod's backup folder.
            if (curSha != null || trio.Exists(delegate(JObject r) { return r.Str("oldSha256") != null; }))
            {
                string bdir = Path.Combine(BackupDir(modName,
                    projectId ?? (existing == null ? null : existing.Str("projectId"))), Stamp());
                Directory.CreateDirectory(bdir);
                // The pak's own backup path is set only when an old pak exists; each companion row
                // with old bytes gets a path in the same folder.
                backup = (curSha == null) ? null : Path.Combine(bdir, fileName);
                foreach (JObject r in trio)
                    if (r.Str("oldSha256") != null)
                        r["backup"] = Path.Combine(bdir, Path.GetFileName(r.Str("target")));
            }

            // The intended registry row is built before the journal opens, so the journal can
            // carry it for recovery.
            JObject planned = Planned(existing, modName, fileName, newSha, need, manifest, pakPath, "installed");
            if (backup != null)
            {
                // The old pak goes into the new row's backup list, and the companion backups are
                // attached to that same record, so pruning and restoring treat them together.
                AddBackup(planned, backup, curSha, backupReason, existing);
                TrioBackup(planned, trio, existing);
            }
            // The journal reaches the disk before the first file is touched; its op is "update"
            // when a pak is being replaced.
            JObject jnl = OpenJournal(curSha == null ? "install" : "update", modName,
                target, tmp, newSha, curSha, backup, planned);
            try
            {
                // The step order is what RecoverCore relies on: backup, "trio", "copy-tmp",
                // "rename", "verify", "registry", then "texts" and "guides"; it reads "rename" to
                // judge whether companions finished.
                if (backup != null) { CopyVerified(target, backup, curSha); Step(jnl, "backup"); }
                TrioWrite(jnl, trio);   // the companions before the pak
                // CopyVerified refuses an existing destination, so this clears the way for it.
                if (File.Exists(tmp)) File.Delete(tmp);   // left over by our own earlier failed attempt
                CopyVerified(pakPath, tmp, newSha);
                Step(jnl, "copy-tmp");
                if (curSha == null) File.Move(tmp, target);      // the same filesystem: a move is a rename
                else File.Replace(tmp, target, null);            // old one is in the backup already
                // From here the new bytes are in place; a failure below makes RecoverCore restore
                // the old pak from its verified backup, or go forward when the new pak and its
                // companions are complete.
                Step(jnl, "rename");
                // The placed file is read back; a mismatch throws E14 and the catch below rolls
                // back.
                if (Hex.Sha256File(target) != newSha)
                    throw new ZmsException("E14", fileName, null);
                Step(jnl, "verify");
                Upsert(game, planned);
                // Pruning runs on the new row before it is saved, so the saved registry does not
                // list a backup whose files were just deleted.
                Prune(planned);
                SaveJson(RegistryFile, reg);
                Step(jnl, "registry");

                // the file is in ~mods; the names of its own items are not
                TextsAfter(jnl);
                // The journal is deleted only after the texts and guide steps; those record their
                // own steps and report failures without throwing out of TextsAfter.
                CloseJournal();
                Log.Info((curSha == null ? "installed " : "updated ") + fileName + " into " + ModsDir
                    + " sha256 " + newSha + (curSha == null ? "" : " (was " + curSha + ", backup kept)"));
            }
            catch (UnauthorizedAccessException e)
            {
                // Each failure first lets RecoverCore undo what the journal shows was done, then
                // surfaces: access problems as E11, sharing or lock violations as E10, other I/O
                // as E11, and this class's own errors unchanged.
                RollbackNow();
                throw new ZmsException("E11", fileName + ": " + e.Message, e);
            }
            catch (IOException e)
            {
                RollbackNow();
                if (IsSharing(e)) throw new ZmsException("E10", fileName + ": " + e.Message, e);
                throw new ZmsException("E11", fileName + ": " + e.Message, e);
            }
            catch (ZmsException)
            {
                RollbackNow();
                throw;
            }
            return Status(modName);
            }
        }

        private static bool IsSharing(IOException e)
        {
            // The low 16 bits of the exception's HRESULT carry the Win32 error code.
            int code = Marshal.GetHRForException(e) & 0xFFFF;
            return (code == 32 || code == 33);   // ERROR_SHARING / ERROR_LOCK_VIOLATION
        }

        private void RollbackNow()
        {
            // A rollback failure is logged rather than thrown, so the caller sees the original
            // error; the journal then stays on disk for a later Recover.
            try { RecoverCore(); }
            catch (Exception e) { Log.Error("rollback failed: " + e.Message); }
        }

        /// <summary>The registry entry a successful install will produce.</summary>
        private JObject Planned(JObject mod, string modName, string fileName, string sha, long size,
            JObject manifest, string pakPath, string state)
        {
            // Starts as a shallow copy of the existing row, so keys this method does not set, such
            // as trial marks, carry over.
            JObject p = new JObject();
            if (mod != null) foreach (string k in mod.Keys) p[k] = mod[k];
            // With a manifest its value wins even when null; the existing row's value is used only
            // when no manifest was given.
            p["projectId"] = (manifest != null) ? manifest.Str("projectId") : (mod == null ? null : mod.Str("projectId"));
            p["modName"] = modName;
            if (manifest != null && manifest.Str("displayName") != null)
                p["displayName"] = manifest.Str("displayName");
            p["pakFile"] = fileName;
            p["sha256"] = sha;
            p["bytes"] = size;
            JObject game = (manifest == null) ? null : manifest.Obj("game");
            p["buildKey"] = (game != null) ? game.Str("buildKey") : (mod == null ? null : mod.Str("buildKey"));
            p["modKey"] = (manifest != null) ? manifest.Str("modKey") : (mod == null ? null : mod.Str("modKey"));
            // A mod with neither a manifest nor an earlier row gets version "1.0.0".
            p["modVersion"] = (manifest != null) ? manifest.Str("modVersion") : (mod == null ? "1.0.0" : mod.Str("modVersion"));
            p["editsHash"] = (manifest != null) ? manifest.Str("editsHash") : (mod == null ? null : mod.Str("editsHash"));
            // Three cases: a manifest with the key gives its value, a manifest without it clears
            // the field, and no manifest keeps the old value; a null result removes the key.
            string rh = (manifest != null && manifest.Has("recordsHash")) ? manifest.Str("recordsHash")
                : (manifest != null ? null : (mod == null ? null : mod.Str("recordsHash")));
            if (rh != null) p["recordsHash"] = rh; else p.Remove("recordsHash");
            // what the new file adds: a doctor question about a later install
            JObject oSids; string oText;
            // sids and textsSha256 are what the doctor compares on a later install; both are
            // dropped when the pak adds neither.
            OwnContentOf(pakPath, out oSids, out oText);
            if (oSids.Count > 0 || oText != null)
            {
                p["sids"] = oSids;
                p["textsSha256"] = oText;
            }
            else
            {
                p.Remove("sids");
                p.Remove("textsSha256");
            }
            if (manifest != null)
            {
                // With a manifest, world data, the stub mark and the dependency lists follow the
                // manifest exactly, and keys it no longer has are removed.
                if (manifest.Obj("world") != null) p["world"] = manifest.Obj("world"); else p.Remove("world");
                // a stub is marked as such
                if (manifest.Bool("stub", false)) p["stub"] = true; else p.Remove("stub");
                // the game files the pak depends on; the mods doctor and the game checks read it
                foreach (string key in new[] { "ammoPairs", "ammoSetups", "weaponBases" })
                    if (manifest.Arr(key) != null)
                        p[key] = new List<object>(manifest.Arr(key));
                    else
                        p.Remove(key);
                // The manifest's assets listing becomes the row's assets and companion hashes;
                // without one, both are removed.
                TrioPlanned(p, manifest.Obj("assets"));
            }
            else TrioPlanned(p, null);   // without a manifest no companions are installed
            // List reports "newer" when the file at this path later holds other bytes than the
            // installed pak.
            p["buildPath"] = pakPath;
            p["state"] = state;
            List<object> touches, folders;
            // Opens the pak again to list every value it sets and every folder it writes into, for
            // Conflicts.
            Touches(pakPath, out touches, out folders);
            p["touches"] = touches;
            p["folders"] = folders;
            p["installedUtc"] = Now();
            // a trial mod that just came back in
            p.Remove("trialAsked");
            // The backup list is always a fresh list, so later additions do not change the old row
            // before the new one replaces it.
            if (p.Arr("backups") == null) p["backups"] = new List<object>();
            else p["backups"] = new List<object>(p.Arr("backups"));
            return p;
        }

        private static void AddBackup(JObject mod, string path, string sha, string reason, JObject from)
        {
            JObject b = new JObject();
            b["path"] = path;
            b["sha256"] = sha;
            b["utc"] = Now();
            b["reason"] = reason;
            // When the replaced row is known, the backup records its version, build, key and edits
            // hash, so a later restore can write those facts back.
            if (from != null)
            {
                // say which mod and build the kept copy is
                b["modVersion"] = from.Str("modVersion");
                b["buildKey"] = from.Str("buildKey");
                b["modKey"] = from.Str("modKey");
                b["editsHash"] = from.Str("editsHash");
            }
            // Expects the row to have a backups list; Planned and Remove create one first.
            mod.Arr("backups").Add(b);
        }

        private void Prune(JObject mod)
        {
            List<object> backups = mod.Arr("backups");
            int index = 0;
            // Oldest entries go first while the list is longer than env.BackupsKeep; "removed"
            // entries are stepped over. Example: keep 3 with five entries, the first "removed": it
            // is skipped, the next two are deleted, three stay.
            while (backups != null && backups.Count > env.BackupsKeep && index < backups.Count)
            {
                JObject b = (JObject)backups[index];
                if (b.Str("reason") == "removed") { index++; continue; }
                // a pak and its other two files go together
                foreach (string p in BackupPaths(b))
                {
                    // Only files inside the backups tree are deleted, and a folder left empty is
                    // deleted too.
                    if (p != null && File.Exists(p) && PathRules.Within(Path.Combine(dataRoot, "backups"), p))
                    {
                        File.Delete(p);
                        string d = Path.GetDirectoryName(p);
                        if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d);
                    }
                }
                // The entry is dropped even when its files were already gone.
                backups.RemoveAt(index);
            }
        }

        private static void Upsert(JObject game, JObject mod)
        {
            List<object> mods = game.Arr("mods");
            // A row with the same name, ignoring case, is replaced in place and keeps its
            // position; otherwise the row is appended.
            for (int i = 0; i < mods.Count; i++)
            {
                if (string.Equals(((JObject)mods[i]).Str("modName"), mod.Str("modName"), StringComparison.OrdinalIgnoreCase))
                { mods[i] = mod; return; }
            }
            mods.Add(mod);
        }

        /// <summary>Hands a registry entry to a project; false when there is none or it has another mod key.</summary>
        public bool Adopt(string modName, string projectId, string modKey)
        {
            using (new Lock(LockName))
            {
                JObject reg = LoadRegistry();
                JObject mod = FindMod(GameEntry(reg), modName);
                // A null mod key on either side passes; only two known keys that differ refuse.
                if (mod == null || (mod.Str("modKey") != null && modKey != null && mod.Str("modKey") != modKey))
                    return false;
                mod["projectId"] = projectId;
                SaveJson(RegistryFile, reg);
                Log.Info("registry entry " + modName + " adopted by project " + projectId);
                return true;
            }
        }

        /// <summary>A copy of the registry entry of <paramref name="modName"/>, or null when there is none.</summary>
        public JObject RegistryEntry(string modName)
        {
            // The registry is read from disk on each call, so changing the returned object writes
            // nothing.
            return FindMod(GameEntry(LoadRegistry()), modName);
        }

        /// <summary>A copy of the game's whole registry record, without the write lock the status readings do not need.</summary>
        public JObject GameRegistry()
        {
            // A game with no record on disk gets an empty record in memory; nothing is saved.
            return GameEntry(LoadRegistry());
        }

        /// <summary>Mark a mod as a trial install, or take the mark off; true when the mod is in the registry.</summary>
        public bool SetTrial(string modName, bool trial)
        {
            using (new Lock(LockName))
            {
                JObject reg = LoadRegistry();
                JObject mod = FindMod(GameEntry(reg), modName);
                // A binned mod cannot be marked, and is answered like an unknown one.
                if (mod == null || mod.Str("state") == "binned") return false;
                // Nothing is written when the mark already has the wanted value.
                if (mod.Bool("trial", false) == trial) return true;
                if (trial)
                { mod["trial"] = true; mod["trialUtc"] = Now(); }
                else { mod.Remove("trial"); mod.Remove("trialUtc"); }
                mod.Remove("trialAsked");   // the game's notice may come again after the mark changes
                SaveJson(RegistryFile, reg);
                Log.Info("trial install " + (trial ? "on" : "off") + " for " + modName);
                return true;
            }
        }

        /// <summary>Counts a trial question closed without an answer; the new count, or 0 when the mod is no trial.</summary>
        public long TrialAsked(string modName)
        {
            using (new Lock(LockName))
            {
                JObject reg = LoadRegistry();
                JObject mod = FindMod(GameEntry(reg), modName);
                // Only a trial mod that is not binned is counted; anything else returns 0 without
                // a write.
                if (mod == null || !mod.Bool("trial", false) || mod.Str("state") == "binned") return 0;
                // A missing count starts at 0, so the first closed question stores 1.
                long asked = mod.Long("trialAsked", 0) + 1;
                mod["trialAsked"] = asked;
                SaveJson(RegistryFile, reg);
                Log.Info("trial question for " + modName + " closed without an answer (" + asked + ")");
                return asked;
            }
        }

        /// <summary>Send an installed mod to the Studio bin (backup + delete).</summary>
        public ModStatus Remove(string modName)
        {
            using (new Lock(LockName))
            {
            // The pak name is built from the mod name, and the write gate decides its full path.
            string fileName = modName + "_P.pak";
            string target = GameWriteGate.Authorize(gameRoot, fileName);
            Preflight(target);
            RecoverCore();

            JObject reg = LoadRegistry();
            JObject game = GameEntry(reg);
            JObject mod = FindMod(game, modName);
            if (mod == null) throw new ZmsException("E12", fileName + " is not a Studio mod", null);
            // Removing a binned mod changes nothing and reports its status.
            if (mod.Str("state") == "binned") return Status(modName);
            // A pak that is already gone is not an error: the row becomes "missing" and no backup
            // is made.
            if (!File.Exists(target))
            {
                mod["state"] = "missing";
                SaveJson(RegistryFile, reg);
                return Status(modName);
            }
            string curSha = Hex.Sha256File(target);
            // Bytes changed since the install are refused with E12, so a file someone else put
            // there is not moved into the bin.
            if (curSha != mod.Str("sha256"))
                throw new ZmsException("E12", fileName + " was changed outside Studio", null);
            // the companions go with the pak or not at all
            List<JObject> trio = TrioPlan(modName, fileName, null, mod, false, true);

            // The bin copy goes into a "removed-<stamp>" folder; Prune skips backups with reason
            // "removed", and RestoreFromBin looks for that reason.
            string bdir = Path.Combine(BackupDir(modName, mod.Str("projectId")), "removed-" + Stamp());
            Directory.CreateDirectory(bdir);
            string backup = Path.Combine(bdir, fileName);
            foreach (JObject r in trio) r["backup"] = Path.Combine(bdir, Path.GetFileName(r.Str("target")));
            // The planned row copies the current one, drops the trial marks and becomes "binned",
            // with the bin copy as its newest backup.
            JObject planned = new JObject();
            foreach (string k in mod.Keys) planned[k] = mod[k];
            planned["backups"] = new List<object>(mod.Arr("backups"));
            planned.Remove("trial");
            planned.Remove("trialUtc");
            planned.Remove("trialAsked");
            planned["state"] = "binned";
            planned["removedUtc"] = Now();
            AddBackup(planned, backup, curSha, "removed", mod);
            TrioBackup(planned, trio, mod);

            // No temp file and no new hash: RecoverCore reads a remove whose delete happened as
            // finished, since the missing target's null hash equals the null new hash.
            JObject jnl = OpenJournal("remove", modName, target, null, null, curSha, backup, planned);
            try
            {
                // Every old file is copied to the bin and verified before the first delete.
                CopyVerified(target, backup, curSha);
                TrioBackupCopy(jnl, trio);
                Step(jnl, "backup");
                File.Delete(target);
                Step(jnl, "delete");
                // Companion rows carry no new hash here, so TrioWrite deletes them; their copies
                // were made above, so it copies nothing again.
                TrioWrite(jnl, trio);   // after the pak
                Upsert(game, planned);
                SaveJson(RegistryFile, reg);
                Step(jnl, "registry");

                // the file is not in ~mods any more; the names are not either
                TextsAfter(jnl);
                CloseJournal();
                Log.Info("removed " + fileName + " from " + ModsDir + " sha256 " + curSha
                    + "; a copy is kept in the Studio bin");
            }
            catch (UnauthorizedAccessException e) { RollbackNow(); throw new ZmsException("E11", fileName + ": " + e.Message, e); }
            catch (IOException e) { RollbackNow(); throw new ZmsException(IsSharing(e) ? "E10" : "E11", fileName + ": " + e.Message, e); }
            catch (ZmsException) { RollbackNow(); throw; }
            return Status(modName);
            }
        }

        /// <summary>Bring back the copy that was set aside when the mod was updated.</summary>
        public ModStatus Rollback(string modName)
        {
            // Reads without the lock; InstallCore inside RestoreFrom takes it.
            JObject mod = FindMod(GameEntry(LoadRegistry()), modName);
            if (mod == null) throw new ZmsException("E15", modName, null);
            List<object> backups = mod.Arr("backups");
            // Walks the backups newest first and takes the first "update" copy whose file still
            // exists with its recorded hash.
            for (int i = backups.Count - 1; i >= 0; i--)
            {
                JObject b = (JObject)backups[i];
                if (b.Str("reason") != "update") continue;
                string p = b.Str("path");
                if (!File.Exists(p) || Hex.Sha256File(p) != b.Str("sha256")) continue;
                // The restored record is marked "rolled-back" and the replaced copy gets reason
                // "rollback-from", neither of which this loop picks, so a second Rollback moves to
                // the next older "update" copy, if any.
                return RestoreFrom(modName, b, mod, "rolled-back", "rollback-from");
            }
            throw new ZmsException("E15", modName, null);
        }

        /// <summary>Bring back the mod kept by the last Remove.</summary>
        public ModStatus RestoreFromBin(string modName)
        {
            JObject mod = FindMod(GameEntry(LoadRegistry()), modName);
            // Only a binned mod can be brought back from the bin.
            if (mod == null || mod.Str("state") != "binned")
                throw new ZmsException("E15", modName + " is not in the Studio bin", null);
            List<object> backups = mod.Arr("backups");
            for (int i = backups.Count - 1; i >= 0; i--)
            {
                JObject b = (JObject)backups[i];
                // The newest "removed" copy whose file still exists; its hash is checked in
                // RestoreFrom.
                if (b.Str("reason") != "removed") continue;
                string p = b.Str("path");
                if (!File.Exists(p)) continue;
                // A binned mod's pak must be absent (RestoreFrom refuses otherwise), so
                // InstallCore finds no old pak to back up here.
                return RestoreFrom(modName, b, mod, "restored", "update");
            }
            throw new ZmsException("E15", modName, null);
        }

        private ModStatus RestoreFrom(string modName, JObject backup, JObject mod, string markAs, string backupReason)
        {
            string path = backup.Str("path");
            // The kept copy is verified before anything else happens.
            if (Hex.Sha256File(path) != backup.Str("sha256"))
                throw new ZmsException("E14", "backup " + path, null);
            string target = GameWriteGate.Authorize(gameRoot, modName + "_P.pak");
            // An existing target is accepted only for an installed mod whose file still has its
            // registered hash; any other file there is refused with E12.
            if (File.Exists(target) && mod.Str("state") != "installed")
                throw new ZmsException("E12", modName + "_P.pak", null);
            if (File.Exists(target) && Hex.Sha256File(target) != mod.Str("sha256"))
                throw new ZmsException("E12", modName + "_P.pak" + " was changed outside Studio", null);

            // keep the Studio file's facts so a later Remove/Update knows which mod this was
            bool knows = backup.Has("modVersion") || backup.Has("buildKey") || backup.Has("modKey");
            // A minimal manifest, so InstallCore records the kept copy's facts; its pak pin is the
            // backup's hash, which InstallCore compares with the staged file.
            JObject fake = new JObject();
            fake["projectId"] = mod.Str("projectId"); fake["modName"] = modName;
            fake["modKey"] = knows ? backup.Str("modKey") : mod.Str("modKey");
            fake["modVersion"] = knows ? backup.Str("modVersion") : mod.Str("modVersion");
            fake["editsHash"] = knows ? backup.Str("editsHash") : null;
            JObject ff = new JObject(); ff["buildKey"] = knows ? backup.Str("buildKey") : mod.Str("buildKey");
            fake["game"] = ff;
            JObject fp = new JObject(); fp["sha256"] = backup.Str("sha256"); fake["pak"] = fp;

            // Install verifies the manifest's pin against the file, so they must be the same copy
            string staged = Path.Combine(Path.GetDirectoryName(path), "..", "restore-" + Stamp());
            Directory.CreateDirectory(staged);
            string stagedPak = Path.Combine(staged, modName + "_P.pak");
            File.Copy(path, stagedPak);
            try
            {
                // With companions, the staged trio and the kept assets listing go through
                // Companions, which also requires the current game executable to match the one
                // recorded with the copy.
                StageTrio(backup, staged, modName, fake);
                // force lets companions that differ from their registered hashes be replaced;
                // adopt is off.
                InstallCore(stagedPak, fake, false, true, backupReason);
                // The registry on disk now holds the row InstallCore built, so that row is
                // reloaded and edited instead of the one passed in.
                JObject regAfter = LoadRegistry();   // InstallCore saved what it built from the manifest
                JObject entry = FindMod(GameEntry(regAfter), modName);
                List<object> bs = entry.Arr("backups");
                // The restored backup record gets markAs, so Rollback does not pick the same
                // "update" copy again.
                for (int i = bs.Count - 1; i >= 0; i--)
                    if (((JObject)bs[i]).Str("path") == path) ((JObject)bs[i])["reason"] = markAs;
                // Planned set buildPath to the staged copy, which is deleted below; the old row's
                // build path is put back.
                entry["buildPath"] = mod.Str("buildPath");
                SaveJson(RegistryFile, regAfter);
                Log.Info(markAs + " " + modName + "_P.pak" + " in " + ModsDir
                    + " sha256 " + backup.Str("sha256"));
                return Status(modName);
            }
            finally
            {
                // The staged files are removed whether or not the install succeeded; the folder is
                // deleted last.
                if (File.Exists(stagedPak)) File.Delete(stagedPak);
                foreach (string e in TrioExts)
                {
                    string p = Path.Combine(staged, modName + "_P" + e);
                    if (File.Exists(p)) File.Delete(p);
                }
                if (Directory.Exists(staged)) Directory.Delete(staged);
            }
        }

        /// <summary>Remove a binned mod's backup file from the Studio bin for good; only caller-confirmed.</summary>
        public void DeletePermanently(string modName)
        {
            using (new Lock(LockName))
            {
            JObject reg = LoadRegistry();
            JObject game = GameEntry(reg);
            JObject mod = FindMod(game, modName);
            // Only a binned mod can be deleted for good.
            if (mod == null || mod.Str("state") != "binned")
                throw new ZmsException("E15", modName + " is not in the Studio bin", null);
            string root = Path.Combine(dataRoot, "backups");
            // Each backup file of the mod, pak and companions, is deleted when it lies inside the
            // backups tree, and emptied folders go with it.
            foreach (object o in mod.Arr("backups"))
                foreach (string p in BackupPaths((JObject)o))
                    if (p != null && File.Exists(p) && PathRules.Within(root, p))
                    {
                        File.Delete(p);
                        string d = Path.GetDirectoryName(p);
                        if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d);
                    }
            // The registry row is removed after its files.
            game.Arr("mods").Remove(mod);
            SaveJson(RegistryFile, reg);
            Log.Info("deleted " + modName + "_P.pak" + " from the Studio bin for good");
            }
        }

        /// <summary>Finishes or undoes an unfinished operation; null when there is none.</summary>
        public string Recover()
        {
            // readers find the journal under its own name: move a legacy one BEFORE
            // asking whether there is anything worth bringing back
            AdoptLegacyJournal();
            // Returns null without taking the lock when there is nothing to recover.
            if (!File.Exists(JournalFile)) return null;
            using (new Lock(LockName))
            {
            return RecoverCore();
            }
        }

        /// <summary>
        /// The journal's paths mean exactly what they mean for this pak; anything else
        /// is somebody else's file, and the journal must not be able to ask for it.
        /// </summary>
        private string AuthorizedJournalPath(string journalPath, bool container = false)
        {
            if (string.IsNullOrEmpty(journalPath))
                throw new ZmsException("E23", "journal does not match this game: no target", null);
            // Only the file name is taken from the journal: the write gate rebuilds the full path
            // from it, and the journal's path must equal that path, ignoring case, or E23 is
            // thrown.
            string meant = container
                ? GameWriteGate.AuthorizeContainer(gameRoot, Path.GetFileName(journalPath))
                : GameWriteGate.Authorize(gameRoot, Path.GetFileName(journalPath));
            string asked;
            // A path that cannot be made full counts as a mismatch.
            try { asked = Path.GetFullPath(journalPath); } catch (Exception) { asked = null; }
            if (asked == null || !string.Equals(meant, asked, StringComparison.OrdinalIgnoreCase))
                throw new ZmsException("E23", "journal does not match this game: " + Path.GetFileName(journalPath), null);
            return meant;
        }

        private string RecoverCore()
        {
            AdoptLegacyJournal();   // a legacy file is adopted at lookup time, not only when it stands alone
            if (!File.Exists(JournalFile)) return null;
            JObject j;
            try { j = Json.ReadFile(JournalFile); }
            catch (Exception e) { throw new ZmsException("E23", "journal unreadable: " + e.Message, e); }
            // A journal written for another game folder is refused rather than applied here.
            if (j.Str("game") != gameKey) throw new ZmsException("E23", "journal does not match this game", null);

            // The target is required; the temp path may be null, as in a remove.
            string target = AuthorizedJournalPath(j.Str("target"));
            string tmp = (j.Str("tmp") == null) ? null : AuthorizedJournalPath(j.Str("tmp"));
            string newSha = j.Str("newSha256");
            string oldSha = j.Str("oldSha256");
            string backup = j.Str("backup");
            string modName = j.Str("modName");
            JObject planned = j.Obj("planned");
            // Recovery writes to the mods folder too, so the same running-game and
            // exclusive-access checks apply.
            env.Guard.EnsureStopped();
            ProcessGuard.ProbeExclusive(target);

            string curSha = File.Exists(target) ? Hex.Sha256File(target) : null;
            JObject reg = LoadRegistry();
            JObject game = GameEntry(reg);
            // an update that was still renaming its companions when it stopped does not
            // look finished on the main file alone: only a whole trio is a finished install
            bool trioDone = j.Arr("companions") == null || oldSha != newSha || TrioRenamed(j);

            // trioDone is true when the journal lists no companions, when old and new pak hashes
            // differ (the pak's bytes then show how far the operation got), or when the "rename"
            // step, which follows the companion step, was recorded.
            string result;
            // Forward: the target holds the new bytes, or is gone for a remove, and companions are
            // done, so the planned row is saved. Example: an install that stopped after "verify"
            // but before "registry" ends here.
            if (curSha == newSha && trioDone)
            {
                Upsert(game, j.Obj("planned"));
                SaveJson(RegistryFile, reg);
                result = "forward";
            }
            else if (oldSha != null && curSha != oldSha)
            {
                // Undo: the target no longer holds the old bytes, so they are brought back, but
                // only from a backup that exists and still matches its recorded hash.
                if (backup != null && File.Exists(backup)
                    && Hex.Sha256File(backup) == oldSha)
                {
                    string kept = null;
                    // Bytes that are neither old nor new are copied aside first, so nothing
                    // unknown is lost; a missing target has nothing to keep.
                    if (curSha != null)
                        kept = KeepUnknown(target, curSha, modName,
                            planned == null ? null : planned.Str("projectId"));
                    // The restore uses its own temp beside the target and is verified before it
                    // replaces or recreates the target.
                    string rtmp = GameWriteGate.Authorize(gameRoot, Path.GetFileName(target) + ".zms-tmp");
                    if (File.Exists(rtmp)) File.Delete(rtmp);
                    CopyVerified(backup, rtmp, oldSha);
                    if (File.Exists(target)) File.Replace(rtmp, target, null); else File.Move(rtmp, target);
                    result = (kept != null) ? "restored-kept" : "restored";
                }
                else
                {
                    // Without a good backup nothing changes; the journal stays on disk, so new
                    // operations stay blocked until it is recovered or discarded.
                    result = "stuck";
                    Log.Error("recover: " + modName + " cannot be restored; backup missing");
                }
            }
            else
            {
                // The target still holds the old bytes, or there were none and the new ones never
                // arrived; the registry was not saved yet. Example: an update stopped during its
                // companion step ends here and TrioRecover puts the old companions back.
                result = "rolled-back";
            }

            // the temporary copy of this operation goes
            if (tmp != null && File.Exists(tmp)) File.Delete(tmp);
            // the companions follow the main file
            if (j.Arr("companions") != null && result != "stuck")
                if (!TrioRecover(j, result == "forward", modName, planned))
                    result = "stuck";
            Log.Info("recover " + j.Str("op") + " " + modName + ": " + result);
            // A stuck result keeps the journal and skips the texts and guide rebuild.
            if (result != "stuck")
            {
                CloseJournal();
                TextsAfter(null);   // a recovered ~mods needs its names, whatever happened to the file
            }
            return result;
        }

        /// <summary>An unknown file kept aside before it is overwritten.</summary>
        private string KeepUnknown(string target, string sha, string modName, string projectId)
        {
            // Kept in a "recover-<stamp>" folder of the mod's backup folder; the copy is verified
            // against the hash just read.
            string dir = Path.Combine(BackupDir(modName, projectId), "recover-" + Stamp());
            Directory.CreateDirectory(dir);
            string kept = Path.Combine(dir, Path.GetFileName(target));
            CopyVerified(target, kept, sha);
            Log.Warn("recover: an unknown " + Path.GetFileName(target) + " was kept as " + kept);
            return kept;
        }

        public bool HasJournal
        {
            // Adopting first means a journal still under the legacy name is reported too.
            get { AdoptLegacyJournal(); return File.Exists(JournalFile); }
        }

        /// <summary>The journal of an unfinished operation, or null; read without changing anything.</summary>
        public JObject PendingJournal()
        {
            AdoptLegacyJournal();
            if (!File.Exists(JournalFile)) return null;
            // An unreadable journal comes back as a placeholder with "?" fields rather than null,
            // so the caller still sees that something is pending.
            try { return Json.ReadFile(JournalFile); }
            catch (Exception) { return new JObject { ["op"] = "?", ["modName"] = "?" }; }
        }

        /// <summary>Mark the unfinished operation as dead so nothing tries to finish it; keeps it on disk once.</summary>
        public string DiscardJournal()
        {
            using (new Lock(LockName))
            {
                AdoptLegacyJournal();   // the legacy name must not survive a discard
                if (!File.Exists(JournalFile)) return null;
                string tmp = null;
                try
                {
                    // The mod name is read only to locate the temp copy; an unreadable journal or
                    // an invalid name leaves tmp null and the file alone.
                    string modName = Json.ReadFile(JournalFile).Str("modName");
                    if (GameWriteGate.IsValidModName(modName))
                        tmp = GameWriteGate.Authorize(gameRoot, modName + "_P.pak" + ".zms-tmp");
                }
                catch (Exception) { tmp = null; }
                string stuck = Path.Combine(dataRoot, "journal-stuck-" + Stamp() + ".json");
                // The journal is renamed, not deleted, so its content stays for inspection while
                // new operations may start again.
                File.Move(JournalFile, stuck);
                Log.Warn("unfinished mod operation discarded, journal kept as " + stuck);
                // The temp copy is dropped only when no game process is running; a failed delete
                // is logged, not thrown.
                if (tmp != null && File.Exists(tmp) && env.Guard.Running().Count == 0)
                {
                    // the leftover temporary copy is ours; it is safe to drop while the game is not running
                    try { File.Delete(tmp); }
                    catch (IOException e) { Log.Warn("leftover " + Path.GetFileName(tmp) + " not deleted: " + e.Message); }
                }
                return stuck;
            }
        }

        /// <summary>True when every member of the pak belongs to <paramref name="modKey"/>.</summary>
        public static bool LooksLikeStudio(string pakPath, string modKey)
        {
            try
            {
                using (PakFile pak = PakFile.Open(pakPath))
                {
                    // A pak with no members is not taken as a mod.
                    if (pak.Entries.Count == 0) return false;
                    string owner = null;
                    foreach (PakEntry en in pak.Entries)
                    {
                        string k = MemberKey(en.GamePath);
                        // Every member must map to the same key, and to modKey when one is given;
                        // a null modKey accepts any single key.
                        if (k == null || (modKey != null && k != modKey) || (owner != null && k != owner))
                            return false;
                        owner = k;
                    }
                    return true;
                }
            }
            catch (ZmsException) { return false; }
        }

        /// <summary>
        /// The sids a _P.pak adds, by group, and the sha256 of its ZmsTexts sidecar entry:
        /// the two things the doctor compares next time something is installed.
        /// A pak it cannot read asks nothing of any of them.
        /// </summary>
        public static void OwnContentOf(string pakPath, out JObject sids, out string textsSha)
        {
            sids = new JObject();
            textsSha = null;
            try
            {
                using (PakFile pak = PakFile.Open(pakPath))
                    foreach (PakEntry e in pak.Entries)
                    {
                        // A member without a game path is treated as an empty path and matches
                        // nothing.
                        string p = e.GamePath ?? "";
                        if (TextsPak.SidecarRx.IsMatch(p))
                        {
                            // The sidecar's hash is taken over its decoded bytes; when several
                            // match, the last one seen wins.
                            textsSha = Hex.Sha256(pak.Read(e, null, true));
                            continue;
                        }
                        Match m = StudioMember.Match(p);
                        // Only "_new" members add sids; "_add" members and members without a part
                        // are skipped.
                        if (!m.Success || m.Groups["part"].Value != "new") continue;
                        string group;
                        bool replace;
                        // The group comes from the member's path and is mapped to a sid type,
                        // which keys the result object.
                        string type = SidUniverse.TypeOf(ModLeaves.EntryGroup(p, out group, out replace));
                        List<PatchNode> roots;
                        // A member that does not parse as patch text is skipped without a report.
                        try { roots = PatchText.Parse(Encoding.UTF8.GetString(pak.Read(e, null, true))); }
                        catch (FormatException) { continue; }
                        List<object> ids = sids.Arr(type);
                        if (ids == null) { ids = new List<object>(); sids[type] = ids; }
                        // Only roots with children that are not patches of existing entries count,
                        // each name once per type; two roots named "A" give one "A".
                        foreach (PatchNode r in roots)
                            if (r.Kids != null && !r.Bpatch && !ids.Contains(r.Name)) ids.Add(r.Name);
                    }
            }
            catch (ZmsException) { /* the install's own reading reports what is wrong */ }
        }

        // ------------------------------------------------------------------
        // the shared resource pak
        // ------------------------------------------------------------------

        private bool TextsInvolved()
        {
            // Texts work is needed while the shared pak exists, the registry records it, or an
            // installed mod carries texts; when none holds, the rebuild is skipped entirely.
            if (File.Exists(GameWriteGate.AuthorizeTexts(gameRoot, false))) return true;
            JObject game = GameEntry(LoadRegistry());
            if (game.Obj("texts") != null) return true;
            foreach (JObject o in game.Arr("mods"))
                if (o.Str("textsSha256") != null && o.Str("state") == "installed") return true;
            return false;
        }

        /// <summary>Rebuilds ZmsTexts_P.pak and the guide list after a change; outcome is recorded, failure never fails the mod operation.</summary>
        private void TextsAfter(JObject journal)
        {
            // Texts first, then guide points; each records its own outcome and neither throws the
            // errors it handles.
            TextsOnly(journal);
            GuidesAfter(journal);
        }

        private void TextsOnly(JObject journal)
        {
            try
            {
                if (!TextsInvolved()) return;
                LastTexts = RebuildTextsCore();
                // The "texts" step is recorded only after a successful rebuild.
                if (journal != null) Step(journal, "texts");
            }
            catch (Exception e) when (e is ZmsException || e is IOException || e is UnauthorizedAccessException)
            {
                // Known failures become an error result and a log line; other exception types
                // still propagate.
                LastTexts = new TextsResult { Error = e.Message };
                Log.Error("names of own items not updated: " + e.Message);
            }
        }

        /// <summary>Rebuild the shared resource pak from the installed record; for the Build screen, recorded as LastTexts.</summary>
        public TextsResult RebuildTexts()
        {
            using (new Lock(LockName))
            {
                // Like the changing operations, the rebuild requires the game stopped and a
                // settled journal first.
                env.Guard.EnsureStopped();
                RecoverCore();
                LastTexts = RebuildTextsCore();
                return LastTexts;
            }
        }

        /// <summary>
        /// True when a pak has exactly the members our own ZmsTexts_P.pak has:
        /// one .locres per culture and nothing else.
        /// </summary>
        private static bool LooksLikeTextsPak(string path)
        {
            try
            {
                using (PakFile pak = PakFile.Open(path))
                {
                    // The member count must equal the number of cultures and every member must
                    // match the texts member pattern.
                    if (pak.Entries.Count != OwnText.Cultures.Length) return false;
                    foreach (PakEntry e in pak.Entries)
                        if (!TextsPak.MemberRx.IsMatch(e.GamePath ?? "")) return false;
                    return true;
                }
            }
            catch (ZmsException) { return false; }
        }

        private TextsResult RebuildTextsCore()
        {
            TextsResult r = new TextsResult();
            // Both the shared pak and its temp name come from the write gate.
            string target = GameWriteGate.AuthorizeTexts(gameRoot, false);
            string tmp = GameWriteGate.AuthorizeTexts(gameRoot, true);
            JObject reg = LoadRegistry();
            JObject game = GameEntry(reg);

            JObject known = game.Obj("texts");
            if (File.Exists(target))
            {
                // An existing shared pak must open exclusively and be either the one last recorded
                // or shaped like one; anything else under that name is refused with E12.
                ProcessGuard.ProbeExclusive(target);
                string curSha = Hex.Sha256File(target);
                bool ours = (known != null && known.Str("sha256") == curSha);
                if (!ours && !LooksLikeTextsPak(target))
                    throw new ZmsException("E12", "ZmsTexts_P.pak", null);
            }

            List<SidecarTexts> sources = new List<SidecarTexts>();
            foreach (JObject o in game.Arr("mods"))
            {
                // Only installed mods whose pak is present with its registered hash contribute; a
                // changed or missing pak adds no texts.
                if (o.Str("state") != "installed") continue;
                string path = Path.Combine(ModsDir, o.Str("pakFile") ?? "");
                if (!File.Exists(path) || Hex.Sha256File(path) != o.Str("sha256")) continue;
                SidecarTexts s = TextsPak.FromPak(path);
                if (s != null) sources.Add(s);
            }

            // The merge yields the keys, the contributing mods, and clash and stale findings,
            // which are copied into the result.
            TextsMerge m = TextsPak.Merge(sources);
            r.Mods = m.Mods.Count;
            r.Keys = m.Keys.Count;
            r.Clashes.AddRange(m.Clashes);
            r.Stale.AddRange(m.Stale);

            // No keys left means the shared pak must go.
            if (m.Keys.Count == 0)
            {
                // nothing left that needs ZmsTexts: the resource must not survive this
                if (File.Exists(target))
                {
                    // Earlier "removed-*" folders are deleted first, so one removed copy of the
                    // shared pak is kept at a time.
                    string dir = Path.Combine(dataRoot, "backups", "ZmsTexts");
                    if (Directory.Exists(dir))
                        foreach (string d in Directory.GetDirectories(dir, "removed-*"))
                            Directory.Delete(d, true);   // only the latest removed copy is kept
                    string kept = Path.Combine(dir, "removed-" + Stamp());
                    Directory.CreateDirectory(kept);
                    string sha = Hex.Sha256File(target);
                    CopyVerified(target, Path.Combine(kept, "ZmsTexts_P.pak"), sha);
                    File.Delete(target);
                    r.Removed = true;
                    Log.Info("removed ZmsTexts_P.pak: no installed Studio mod has own names; "
                        + "a copy is kept in the Studio bin");
                }
                // The registry's texts record is dropped and saved only when it is present.
                if (game.Has("texts")) { game.Remove("texts"); SaveJson(RegistryFile, reg); }
                return r;
            }

            // The new pak is built in memory and hashed before anything touches the disk.
            byte[] pakBytes = TextsPak.Build(m.Keys);
            string newSha = Hex.Sha256(pakBytes);

            // When the file already holds these exact bytes nothing is written, and the earlier
            // build time is kept below.
            bool unchanged = File.Exists(target) && Hex.Sha256File(target) == newSha;
            if (unchanged)
            {
                r.Unchanged = true;
            }
            else
            {
                EnsureModsDir();
                if (File.Exists(tmp)) File.Delete(tmp);
                // Temp file with write-through, verified, swapped in, then verified again in
                // place.
                using (FileStream fo = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                           65536, FileOptions.WriteThrough))
                {
                    fo.Write(pakBytes, 0, pakBytes.Length);
                    fo.Flush(true);
                }
                if (Hex.Sha256File(tmp) != newSha)
                {
                    File.Delete(tmp);
                    throw new ZmsException("E14", "ZmsTexts_P.pak", null);
                }
                if (File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target);
                if (Hex.Sha256File(target) != newSha)
                    throw new ZmsException("E14", "ZmsTexts_P.pak", null);
                r.Changed = true;
                Log.Info("names of own items written: ZmsTexts_P.pak " + m.Keys.Count
                    + " key(s) from " + m.Mods.Count + " mod(s), sha256 " + newSha);
            }

            JObject e2 = new JObject();
            e2["pakFile"] = "ZmsTexts_P.pak";
            e2["sha256"] = newSha;
            e2["bytes"] = (long)pakBytes.Length;
            e2["mods"] = new List<object>(m.Mods);
            e2["keys"] = m.Keys.Count;
            // The build time is kept only when the bytes were unchanged and the record already had
            // this hash; otherwise it is now.
            e2["builtUtc"] = (known != null && r.Unchanged && known.Str("sha256") == newSha)
                ? known.Str("builtUtc") : Now();
            game["texts"] = e2;
            SaveJson(RegistryFile, reg);
            return r;
        }

        /// <summary>Pak files in ~mods carrying a .locres Studio does not manage; only these raise the limit warning.</summary>
        public List<string> ForeignTextPaks()
        {
            List<string> r = new List<string>();
            if (!Directory.Exists(ModsDir)) return r;
            HashSet<string> ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names managed here: the shared texts pak and every registered pak, whatever its
            // state.
            ours.Add("ZmsTexts_P.pak");
            foreach (object o in GameEntry(LoadRegistry()).Arr("mods"))
                ours.Add(((JObject)o).Str("pakFile") ?? "");
            foreach (string f in Directory.GetFiles(ModsDir, "*.pak"))
            {
                string name = Path.GetFileName(f);
                // A file counts only when it is not ours and carries a .locres of its own; the
                // result is sorted, ignoring case.
                if (!ours.Contains(name) && TextsPak.HasForeignLocres(f)) r.Add(name);
            }
            r.Sort(StringComparer.OrdinalIgnoreCase);
            return r;
        }

        /// <summary>The recorded state of ZmsTexts_P.pak, or null when Studio has not written one for this game.</summary>
        public JObject TextsEntry()
        {
            return GameEntry(LoadRegistry()).Obj("texts");
        }

        public ModStatus Status(string modName)
        {
            // Builds the whole listing, which hashes files in the mods folder, and returns the
            // first non-foreign row with that name, ignoring case.
            foreach (ModStatus s in List())
                if (!s.Foreign && string.Equals(s.ModName, modName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        public static void Touches(string pakPath, out List<object> touches, out List<object> folders)
        {
            touches = new List<object>();
            folders = new List<object>();
            using (PakFile pak = PakFile.Open(pakPath))
            {
                foreach (PakEntry e in pak.Entries)
                {
                    string gp = e.GamePath;
                    // The folder is the game path up to its last '/'; each folder is listed once.
                    string dir = gp.Substring(0, gp.LastIndexOf('/'));
                    if (!folders.Contains(dir)) folders.Add(dir);

                    List<PatchNode> roots;
                    try { roots = PatchText.Parse(Encoding.UTF8.GetString(pak.Read(e, null, true))); }
                    catch (FormatException) { continue; }   // not a patch text: nothing to record
                    // Each leaf becomes "folder|Root/Child/…/Leaf=value"; example: folder "A/B",
                    // root "X" with leaf "Cost" set to 5 gives "A/B|X/Cost=5".
                    foreach (PatchNode n in roots) Walk(dir + "|" + n.Name, n, touches);
                }
            }
        }

        private static void Walk(string prefix, PatchNode n, List<object> into)
        {
            if (n.Kids == null) return;
            foreach (PatchNode k in n.Kids)
            {
                string path = prefix + "/" + k.Name;
                // A leaf marked for removal records nothing, because recursing into a node without
                // children returns at once.
                if (k.Kids == null && !k.RemoveNode)
                    into.Add(path + "=" + k.Value);
                else
                    Walk(path, k, into);
            }
        }

        // ------------------------------------------------------------------
        // conflicts
        // ------------------------------------------------------------------

        public List<Conflict> Conflicts()
        {
            List<Conflict> res = new List<Conflict>();
            JObject game = GameEntry(LoadRegistry());
            List<JObject> mods = new List<JObject>();
            // Only installed mods whose pak is present take part.
            foreach (JObject m in game.Arr("mods"))
                if (m.Str("state") == "installed" && File.Exists(Path.Combine(ModsDir, m.Str("pakFile") ?? ""))) mods.Add(m);
            // Each unordered pair of mods is compared once.
            for (int x = 0; x < mods.Count; x++)
                for (int y = x + 1; y < mods.Count; y++)
                {
                    Dictionary<string, string> tx = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Each touch splits at its last '='; the same place in both mods is a conflict
                    // even when the two values agree.
                    foreach (string line in mods[x].Arr("touches") ?? new List<object>())
                    { int eq = line.LastIndexOf('='); tx[line.Substring(0, eq)] = line.Substring(eq + 1); }
                    foreach (string line in mods[y].Arr("touches") ?? new List<object>())
                    {
                        int eq = line.LastIndexOf('=');
                        string where = line.Substring(0, eq);
                        string val;
                        if (tx.TryGetValue(where, out val))
                            res.Add(new Conflict
                            {
                                ModA = mods[x].Str("modName"), ModB = mods[y].Str("modName"),
                                Where = where, ValueA = val, ValueB = line.Substring(eq + 1)
                            });
                    }
                }
            // Other paks are read with the env's decoders, or a default decoder set when there are
            // none.
            if (Directory.Exists(ModsDir))
                using (DecoderSet decoders = env.Decoders == null ? new DecoderSet() : env.Decoders())
                    ForeignConflicts(mods, decoders, res);
            return res;
        }

        /// <summary>A .cfg with a method the bundled decoder cannot run, or an encrypted one.</summary>
        private static bool CannotDecode(ZmsException e)
        {
            return e.Code == "E03" || e.Code == "E19"
                || (e.Code == "E02" && e.Detail.StartsWith("compression method", StringComparison.Ordinal));
        }

        private void ForeignConflicts(List<JObject> mods, DecoderSet decoders, List<Conflict> res)
        {
            foreach (string f in Directory.GetFiles(ModsDir, "*.pak"))
            {
                string name = Path.GetFileName(f);
                bool known = false;
                // Paks registered as installed were compared pairwise above and are skipped here.
                foreach (JObject m in mods) known |= string.Equals(m.Str("pakFile"), name, StringComparison.OrdinalIgnoreCase);
                if (known) continue;   // installed Studio mods were compared directly above
                HashSet<string> theirDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> theirTags = new HashSet<string>(StringComparer.Ordinal);
                int unread = 0;
                try
                {
                    using (PakFile pak = PakFile.Open(f))
                        foreach (PakEntry e in pak.Entries)
                        {
                            int slash = e.GamePath.LastIndexOf('/');
                            // A member with no folder part is skipped.
                            if (slash <= 0) continue;
                            string dir = e.GamePath.Substring(0, slash);
                            theirDirs.Add(dir);
                            if (!e.GamePath.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) continue;
                            try
                            {
                                // Each root of a .cfg becomes a tag "folder|Root".
                                foreach (PatchNode n in PatchText.Parse(Encoding.UTF8.GetString(pak.Read(e, decoders, true))))
                                    theirTags.Add(dir + "|" + n.Name);
                            }
                            catch (FormatException) { }
                            catch (ZmsException ex)
                            {
                                // Decode failures, and E04 on a member with a non-zero method
                                // index, count as unread; other errors are ignored.
                                if (CannotDecode(ex) || (ex.Code == "E04" && e.MethodIndex != 0))
                                    unread++;
                            }
                        }
                }
                catch (ZmsException) { continue; }   // unreadable pak: nothing to say
                bool ourFolders = false, overlap = false;
                foreach (JObject m in mods)
                {
                    HashSet<string> ourTags = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string line in m.Arr("touches") ?? new List<object>())
                    {
                        // Our tags are cut from the touches up to the first '/' after the '|';
                        // example: "A/B|X/Cost=5" gives "A/B|X".
                        int bar = line.IndexOf('|');
                        int slash = (bar < 0) ? -1 : line.IndexOf('/', bar);
                        if (slash > 0) ourTags.Add(line.Substring(0, slash));
                    }
                    foreach (string tag in ourTags)
                        if (theirTags.Contains(tag))
                        {
                            overlap = true;
                            // One record conflict per shared tag and mod, shown with " / " in
                            // place of '|'.
                            res.Add(new Conflict
                            {
                                ModA = m.Str("modName"), ModB = name,
                                Where = tag.Replace("|", " / "), Foreign = true, Kind = "record"
                            });
                        }
                    // Set when any folder this mod writes into is also written by the other pak.
                    foreach (object d in m.Arr("folders") ?? new List<object>()) ourFolders |= theirDirs.Contains((string)d);
                }
                // A folder conflict is added only when folders are shared but no record matched.
                if (ourFolders && !overlap)
                    res.Add(new Conflict { ModB = name, Foreign = true, Kind = "folder" });
                // Unread members are reported only when the pak writes into one of our folders,
                // since only then could they hide a record clash.
                if (ourFolders && unread > 0)
                {
                    Log.Info("conflict check: " + unread.ToString(CultureInfo.InvariantCulture) + " compressed file(s) in "
                        + name + " could not be read");
                    res.Add(new Conflict { ModB = name, Foreign = true, Kind = "unread",
                        Where = unread.ToString(CultureInfo.InvariantCulture) });
                }
            }
        }

        // ------------------------------------------------------------------
        // listing and repair
        // ------------------------------------------------------------------

        public List<ModStatus> List()
        {
            List<ModStatus> res = new List<ModStatus>();
            JObject game = GameEntry(LoadRegistry());
            HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject m in game.Arr("mods"))
            {
                ModStatus s = new ModStatus();
                s.ModName = m.Str("modName"); s.PakFile = m.Str("pakFile"); s.Sha256 = m.Str("sha256");
                s.Bytes = m.Long("bytes", 0);
                s.BuildKey = m.Str("buildKey"); s.ModVersion = m.Str("modVersion");
                s.Trial = m.Bool("trial", false);
                s.TrialAsked = m.Long("trialAsked", 0);
                s.InstalledUtc = m.Str("installedUtc");
                s.Stub = m.Bool("stub", false);
                s.Backups = m.Arr("backups") == null ? 0 : m.Arr("backups").Count;
                known.Add(s.PakFile);
                string path = Path.Combine(ModsDir, s.PakFile);
                // A binned mod whose pak name is back in the folder shows as "changed", since the
                // file may not be ours.
                if (m.Str("state") == "binned")
                {
                    s.State = File.Exists(path) ? "changed" : "binned";   // back there, but is it still our file?
                }
                else if (!File.Exists(path))
                    s.State = "missing";
                else if (Hex.Sha256File(path) != s.Sha256)
                    s.State = "changed";
                else
                {
                    // A present, matching file is checked further: "newer" when its build path now
                    // holds other bytes, else "otherbuild" when its build key differs from the
                    // current one.
                    s.State = "installed";
                    string bp = m.Str("buildPath");
                    if (bp != null && File.Exists(bp) && Hex.Sha256File(bp) != s.Sha256)
                        s.State = "newer";
                    else if (env.CurrentBuildKey != null && s.BuildKey != null && s.BuildKey != env.CurrentBuildKey)
                        s.State = "otherbuild";
                }
                // Companions can turn the state to "changed" and add their names to the known set.
                TrioStatus(m, s, known);
                res.Add(s);
            }
            // Every file in the mods folder not claimed by a registry row, including non-pak
            // files, is listed as foreign; the shared texts pak and its temp are skipped.
            if (Directory.Exists(ModsDir))
                foreach (string f in Directory.GetFiles(ModsDir))
                {
                    string name = Path.GetFileName(f);
                    if (known.Contains(name)) continue;
                    // the shared resource is Studio's, not somebody's mod
                    if (string.Equals(name, "ZmsTexts_P.pak", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(name, "ZmsTexts_P.pak.zms-tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    ModStatus s = new ModStatus();
                    s.ModName = Path.GetFileNameWithoutExtension(name);
                    s.PakFile = name;
                    s.Foreign = true;
                    s.Bytes = new FileInfo(f).Length;
                    s.State = "foreign";
                    // Only .pak files are opened, to report version, member count and whether they
                    // look like a mod of this kind; an unreadable pak gets a note instead.
                    if (name.EndsWith(".pak", StringComparison.OrdinalIgnoreCase))
                        try
                        {
                            using (PakFile pak = PakFile.Open(f))
                            {
                                s.Note = "pak v" + pak.Version + ", " + pak.Entries.Count + " files";
                                s.PakVersion = pak.Version;
                                s.PakFiles = pak.Entries.Count;
                            }
                            s.LooksLikeStudio = LooksLikeStudio(f, null);
                        }
                        catch (ZmsException e) { s.Note = "unreadable: " + e.Detail; }
                    res.Add(s);
                }
            return res;
        }

        // ------------------------------------------------------------------
        // the companion files
        // ------------------------------------------------------------------

        public static string GameExeSha256(string gameRoot)
        {
            // Looks for the shipping executable under two platform folders, Win64 first, and
            // returns the text "missing" when neither exists.
            foreach (string w in new[] { "Win64", "WinGDK" })
            {
                string exe = Path.Combine(gameRoot, "Stalker2", "Binaries", w,
                    "Stalker2-" + w + "-Shipping.exe");
                if (File.Exists(exe)) return Hex.Sha256File(exe);
            }
            return "missing";
        }

        private string CurrentExeSha()
        {
            // A test or caller hook can supply the executable hash instead of reading the file.
            if (env.ExeSha256 == null) return GameExeSha256(gameRoot);
            return env.ExeSha256(gameRoot);
        }

        private static string Short(string sha)
        {
            if (string.IsNullOrEmpty(sha)) return "?";
            // The first 8 characters in lower case, or "?" when there is no hash.
            return sha.Substring(0, Math.Min(8, sha.Length)).ToLowerInvariant();
        }

        private List<Companion> Companions(string pakPath, JObject manifest, string modName)
        {
            string stem = modName + "_P";
            string dir = Path.GetDirectoryName(Path.GetFullPath(pakPath));
            JObject assets = (manifest == null) ? null : manifest.Obj("assets");
            // Without an assets listing no companions are installed, and a companion file lying
            // beside the pak refuses the install, since nothing pins its bytes.
            if (assets == null)
            {
                foreach (string e in TrioExts)
                    if (File.Exists(Path.Combine(dir, stem + e)))
                        throw new ZmsException("E21", "wmodel.install.nopins: " + stem + e, null);
                return null;
            }
            // The listing must name this pak's stem, "Foo_P" for "Foo_P.pak".
            if (assets.Str("stem") != stem)
                throw new ZmsException("E14", "build.json names the container "
                    + (assets.Str("stem") ?? "?") + ", not " + stem, null);
            string exe = CurrentExeSha();
            // The companions must have been built against this exact game executable; otherwise
            // E63 with both short hashes.
            if (!string.Equals(exe, assets.Str("exeSha256"), StringComparison.OrdinalIgnoreCase))
                throw new ZmsException("E63", stem + ": built for the game exe "
                    + Short(assets.Str("exeSha256")) + ", this game has " + Short(exe), null);
            List<Companion> r = new List<Companion>();
            foreach (string ext in TrioExts)
            {
                string sha = null;
                // The last file row with the matching name supplies the pinned hash.
                foreach (JObject fi in assets.Arr("files") ?? new List<object>())
                    if (fi.Str("name") == stem + ext) sha = fi.Str("sha256");
                string src = Path.Combine(dir, stem + ext);
                if (sha == null || !File.Exists(src))
                    throw new ZmsException("E14", "the built files are incomplete: " + stem + ext, null);
                string h = Hex.Sha256File(src);
                // Every extension must be listed, present beside the pak and equal to its pin, or
                // E14.
                if (h != sha) throw new ZmsException("E14", "build.json does not match " + stem + ext, null);
                r.Add(new Companion { Ext = ext, Src = src, Sha = h, Size = new FileInfo(src).Length });
            }
            return r;
        }

        private static string CompanionSha(JObject mod, string ext)
        {
            // The hash registered for that companion, or null when the row has none.
            JObject c = (mod == null) ? null : mod.Obj("companions");
            JObject f = (c == null) ? null : c.Obj(ext);
            return (f == null) ? null : f.Str("sha256");
        }

        /// <summary>The three rows an operation plans; fails before anything is written when the trio cannot stay one.</summary>
        private List<JObject> TrioPlan(string modName, string fileName, List<Companion> comps,
            JObject mod, bool force, bool removing = false)
        {
            // A .sig of the same stem refuses the install, but not a remove.
            string stem = modName + "_P";
            string dir = ModsDir;
            // a .sig of the same name belongs to another mod
            if (!removing && File.Exists(Path.Combine(dir, stem + ".sig")))
                throw new ZmsException("E12", fileName + ": " + stem + ".sig of another mod is in ~mods", null);
            List<JObject> rows = new List<JObject>();
            foreach (string ext in TrioExts)
            {
                string t = modName + "_P" + ext;
                // Companion paths come from the write gate's container check.
                string target = GameWriteGate.AuthorizeContainer(gameRoot, t);
                string old = CompanionSha(mod, ext);
                // When removing, a companion the row does not register is left alone.
                if (removing && old == null) continue;   // nothing of ours in this folder
                string cur = File.Exists(target) ? Hex.Sha256File(target) : null;
                // A present companion needs a registered hash, and, without force, must still have
                // it; either failure is E12 before anything moves.
                if (cur != null && old == null)   // nobody else may be there
                    throw new ZmsException("E12", fileName + ": " + t + " of another mod is in ~mods", null);
                if (cur != null && cur != old && !force) // ours, but changed since
                    throw new ZmsException("E12", t + " was changed outside Studio", null);
                Companion src = (comps == null) ? null : comps.Find(delegate(Companion c) { return c.Ext == ext; });
                if (cur == null && src == null) continue;
                // A registered companion with no new source gets a row without a new hash, which
                // TrioWrite deletes, so a build without companions removes the old ones.
                JObject r = new JObject();
                r["ext"] = ext;
                r["target"] = target;
                r["tmp"] = GameWriteGate.AuthorizeContainer(gameRoot, t + ".zms-tmp");
                if (src != null) { r["src"] = src.Src; r["newSha256"] = src.Sha; }
                if (cur != null) r["oldSha256"] = cur;
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>Names the kept companions under the backup the pak itself uses, so one prune rule covers both.</summary>
        private static void TrioBackup(JObject planned, List<JObject> trio, JObject from)
        {
            List<object> backups = planned.Arr("backups");
            // Companion backups attach to the newest backup record, the one AddBackup just added;
            // with no record they are not listed.
            if (backups == null || backups.Count == 0) return;
            JObject last = (JObject)backups[backups.Count - 1];
            List<object> rows = new List<object>();
            foreach (JObject r in trio)
            {
                if (r.Str("oldSha256") == null || r.Str("backup") == null) continue;
                JObject row = new JObject();
                row["ext"] = r.Str("ext");
                row["path"] = r.Str("backup");
                row["sha256"] = r.Str("oldSha256");
                rows.Add(row);
            }
            if (rows.Count == 0) return;
            // Example: an update replacing both companions gives the pak's backup record two
            // companion rows, each with its path and old hash.
            last["companions"] = rows;
            // reinstalling the kept copy brings its companions back byte for byte
            if (from != null && from.Obj("assets") != null)
                last["assets"] = from.Obj("assets");
        }

        private static IEnumerable<string> BackupPaths(JObject b)
        {
            // The pak's path first, then each companion path; any of them may be null.
            yield return b.Str("path");
            List<object> rows = b.Arr("companions");
            if (rows != null) foreach (object o in rows) yield return ((JObject)o).Str("path");
        }

        private void TrioJournal(JObject j, List<JObject> trio)
        {
            // The companion rows are added to the journal once; a second call keeps the rows
            // already there.
            if (trio.Count == 0 || j.Arr("companions") != null) return;
            List<object> rows = new List<object>();
            foreach (JObject r in trio) rows.Add(r);   // same references, so later additions show
            j["companions"] = rows;
            // Saved at once, so a crash after the first companion change still leaves the rows for
            // TrioRecover.
            SaveJson(JournalFile, j);
        }

        private void TrioBackupCopy(JObject j, List<JObject> trio)
        {
            TrioJournal(j, trio);
            foreach (JObject r in trio)
            {
                // The backedUp flag lets a second call, as Remove makes, skip copies already made;
                // the rows are shared with the journal, so the flag is saved with the next journal
                // save.
                if (r.Str("oldSha256") == null || r.Str("backup") == null || r.Bool("backedUp", false)) continue;
                CopyVerified(r.Str("target"), r.Str("backup"), r.Str("oldSha256"));
                r["backedUp"] = true;
            }
        }

        /// <summary>Writes or deletes the companions as one step, after copying the old ones aside.</summary>
        private void TrioWrite(JObject j, List<JObject> trio)
        {
            // Nothing is recorded when no companion is involved.
            if (trio.Count == 0) return;
            // copies first, before anything of ours touches a companion
            TrioBackupCopy(j, trio);
            foreach (JObject r in trio)
            {
                string target = r.Str("target");
                string tmp = r.Str("tmp");
                string newSha = r.Str("newSha256");
                if (newSha == null)   // Remove: the companion goes with the pak
                {
                    if (File.Exists(target)) File.Delete(target);
                    continue;
                }
                if (File.Exists(tmp)) File.Delete(tmp);   // our own leftover of a failed attempt
                CopyVerified(r.Str("src"), tmp, newSha);
                // Each companion is swapped in, then read back; a mismatch throws E14 and the
                // caller's rollback takes over.
                if (File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target);
                if (Hex.Sha256File(target) != newSha) throw new ZmsException("E14", Path.GetFileName(target), null);
            }
            // One "trio" step covers all companions; RecoverCore uses it together with "rename".
            Step(j, "trio");
        }

        private static bool TrioRenamed(JObject j)
        {
            // True once the pak's "rename" step is in the journal.
            foreach (object o in j.Arr("steps") ?? new List<object>())
                if (((JObject)o).Str("name") == "rename") return true;
            return false;
        }

        /// <summary>Bring every companion to the state the direction wants; false when no copy is left.</summary>
        private bool TrioRecover(JObject j, bool forward, string modName, JObject planned)
        {
            bool ok = true;
            foreach (JObject r in j.Arr("companions"))
            {
                // Each path is rebuilt by the write gate and must match the journal's, as for the
                // pak.
                string target = AuthorizedJournalPath(r.Str("target"), true);
                string tmp = (r.Str("tmp") == null) ? null : AuthorizedJournalPath(r.Str("tmp"), true);
                // Forward wants the new bytes, undo the old; a null wanted hash means the file
                // must not exist.
                string want = forward ? r.Str("newSha256") : r.Str("oldSha256");
                string cur = File.Exists(target) ? Hex.Sha256File(target) : null;
                if (cur != want)
                {
                    // Bytes that are neither old nor new are copied aside before they are replaced
                    // or deleted.
                    if (cur != null && cur != r.Str("newSha256") && cur != r.Str("oldSha256"))
                        KeepUnknown(target, cur, modName,
                            planned == null ? null : planned.Str("projectId"));
                    if (want == null) File.Delete(target);
                    else
                    {
                        string from = null;
                        // The backup is tried first, then the build source; a source counts only
                        // when its hash is the wanted one.
                        foreach (string p in new[] { r.Str("backup"), r.Str("src") })
                            if (from == null && p != null && File.Exists(p) && Hex.Sha256File(p) == want) from = p;
                        // With no matching copy, or no temp path, the result turns "stuck" and the
                        // journal is kept.
                        if (from == null || tmp == null)
                        {
                            ok = false;
                            Log.Error("recover: " + Path.GetFileName(target) + " of " + modName
                                + " cannot be restored; no copy with sha256 " + want);
                        }
                        else
                        {
                            if (File.Exists(tmp)) File.Delete(tmp);
                            CopyVerified(from, tmp, want);
                            if (File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target);
                        }
                    }
                }
                // The companion's temp file is removed in every case.
                if (tmp != null && File.Exists(tmp)) File.Delete(tmp);
            }
            return ok;
        }

        /// <summary>The manifest's listing of the companions, or nothing.</summary>
        private static void TrioPlanned(JObject m, JObject a)
        {
            // No listing means no companions: both keys are removed from the row.
            if (a == null)
            {
                m.Remove("assets");
                m.Remove("companions");
                return;
            }
            JObject kept = new JObject();
            // Only these listing keys, and only when set, are kept in the row.
            foreach (string key in new[] { "stem", "exeSha256", "schema", "containerId", "assetsHash" })
                if (a.Str(key) != null) kept[key] = a.Str(key);
            List<object> files = new List<object>();
            JObject rows = new JObject();
            // Every file is kept with hash and size; files named stem plus a companion extension
            // also become the per-extension rows that TrioPlan and TrioStatus read.
            foreach (JObject f in a.Arr("files") ?? new List<object>())
            {
                JObject kf = new JObject();
                kf["name"] = f.Str("name"); kf["sha256"] = f.Str("sha256"); kf["bytes"] = f.Long("bytes", 0);
                files.Add(kf);
                foreach (string ext in TrioExts)
                    if (f.Str("name") == a.Str("stem") + ext)
                    {
                        JObject r = new JObject();
                        r["sha256"] = f.Str("sha256"); r["bytes"] = f.Long("bytes", 0);
                        rows[ext] = r;
                    }
            }
            kept["files"] = files;
            List<object> kept_templates = new List<object>();
            // Template pins are kept only when they name a package, with container and hash when
            // given.
            foreach (object o in a.Arr("templates") ?? new List<object>())
            {
                JObject t = o as JObject;
                if (t == null || t.Str("package") == null) continue;
                JObject row = new JObject();
                row["package"] = t.Str("package");
                if (t.Str("container") != null) row["container"] = t.Str("container");
                if (t.Str("sha256") != null) row["sha256"] = t.Str("sha256");
                kept_templates.Add(row);
            }
            if (kept_templates.Count > 0) kept["templates"] = kept_templates;
            m["assets"] = kept;
            m["companions"] = rows;
        }

        /// <summary>The backup of a kept pak, again with its companion files beside it.</summary>
        private static void StageTrio(JObject backup, string staged, string modName, JObject fake)
        {
            List<object> pins = backup.Arr("companions");
            if (pins == null) return;   // nothing of this kind was set aside with it
            foreach (JObject r in pins)
            {
                string path = r.Str("path");
                // Each kept companion must exist with its recorded hash, or E14 before anything is
                // installed.
                if (path == null || !File.Exists(path) || Hex.Sha256File(path) != r.Str("sha256"))
                    throw new ZmsException("E14", "backup " + path, null);
                File.Copy(path, Path.Combine(staged, modName + "_P" + r.Str("ext")));
            }
            // The kept assets listing lets Companions accept the staged files.
            if (backup.Obj("assets") != null) fake["assets"] = backup.Obj("assets");
        }

        private void TrioStatus(JObject m, ModStatus s, HashSet<string> known)
        {
            JObject rows = m.Obj("companions");
            // A binned mod has no companions in the folder, so none are checked.
            if (rows == null || m.Str("state") == "binned") return;   // nothing of ours beside a binned copy
            string stem = m.Str("modName") + "_P";
            bool mismatch = false;
            foreach (string e in TrioExts)
            {
                JObject r = rows.Obj(e);
                if (r == null) continue;
                known.Add(stem + e);   // never counted as somebody else's file
                string path = Path.Combine(ModsDir, stem + e);
                // A companion that is missing, has another size or another hash counts as a
                // mismatch.
                if (!File.Exists(path) || new FileInfo(path).Length != r.Long("bytes", 0)
                    || Hex.Sha256File(path) != r.Str("sha256")) mismatch = true;
            }
            // A mismatch turns the state into "changed" with HalfNote, unless the pak itself is
            // already missing.
            if (mismatch && s.State != "missing")
            {   // one of them left or changed: the file group no longer speaks as one
                s.State = "changed";
                s.Note = HalfNote;
            }
        }

        /// <summary>Installed mods whose companions do not match this game's files as they are now.</summary>
        public List<string> NeedRebuild()
        {
            return NeedRebuild(null);
        }

        /// <summary>A named pin: the template path and the sha256 of the template pack it was built against.</summary>
        public static List<string[]> TemplatePins(JObject assets)
        {
            List<string[]> r = new List<string[]>();
            // no key at all and an empty array mean the same thing: nothing was given
            List<object> all = assets == null ? new List<object>()
                : (assets.Arr("templates") ?? new List<object>());
            foreach (object o in all)
            {
                JObject pin = o as JObject;
                // A pin without a package or a hash is skipped; each result row is package,
                // container, hash.
                if (pin == null || pin.Str("package") == null || pin.Str("sha256") == null) continue;
                r.Add(new[] { pin.Str("package"), pin.Str("container"), pin.Str("sha256") });
            }
            return r;
        }

        /// <summary>The path of a pin, whether it is kept as a name or as an object.</summary>
        public static string TemplatePackage(object pin)
        {
            // A pin may be a plain package name or an object with a "package" field.
            string name = pin as string;
            if (name != null) return name;
            JObject obj = pin as JObject;
            return obj == null ? null : obj.Str("package");
        }

        public List<string> NeedRebuild(Func<string, string> templateSha)
        {
            List<string> r = new List<string>();
            string exe = null;
            foreach (JObject m in GameEntry(LoadRegistry()).Arr("mods"))
            {
                JObject assets = m.Obj("assets");
                // Mods without an assets listing have nothing to rebuild.
                if (assets == null) continue;
                if (m.Str("state") == "binned")   // kept, not in ~mods: nobody to cook it for
                    continue;
                // The executable hash is computed once, on the first mod that needs it.
                if (exe == null) exe = CurrentExeSha();
                // Another executable always means a rebuild.
                if (!string.Equals(assets.Str("exeSha256"), exe, StringComparison.OrdinalIgnoreCase))
                {
                    r.Add(m.Str("modName"));
                    continue;
                }
                // on another build the pinned template packs decide
                if (templateSha != null && !(env.CurrentBuildKey != null
                    && m.Str("buildKey") != null && m.Str("buildKey") == env.CurrentBuildKey))
                {
                    var pins = new BuildPins { ExeSha256 = assets.Str("exeSha256") };
                    pins.Templates.AddRange(TemplatePins(assets));
                    // With the same executable, a mod built on another or unknown build is checked
                    // against its template pins; a mod without pins is not listed.
                    if (pins.Templates.Count > 0
                        && AssetBuild.Check(pins, exe, templateSha).Needed)
                        r.Add(m.Str("modName"));
                }
            }
            return r;
        }

        /// <summary>Remember the set of mods with groups, so a change of the set reads as one.</summary>
        public void NoteFactionSet(string set)
        {
            // A null set is ignored; an empty one is stored and logged as "none".
            if (set == null) return;
            using (new Lock(LockName))
            {
                JObject reg = LoadRegistry();
                JObject game = GameEntry(reg);
                if (game.Str("factionSet") == set) return;   // no write for nothing
                game["factionSet"] = set;
                SaveJson(RegistryFile, reg);
                Log.Info("mods doctor: the set of mods with groups noted (" + (set.Length == 0 ? "none" : set) + ")");
            }
        }

        // ------------------------------------------------------------------
        // guide points
        // ------------------------------------------------------------------

        /// <summary>The lists the game ships, or nothing when this game has none.</summary>
        private WorldData CurrentWorld()
        {
            // Null when no world reader is given or the read failed; the caller then checks the
            // mods without the game's lists.
            try { return env.World == null ? null : env.World.Invoke(); }
            catch (Exception e) when (e is ZmsException || e is IOException)
            {
                Log.Warn("guide check: the game's guide lists were not read: " + e.Message);
                return null;   // the check still reads every mod; the lists failed first
            }
        }

        /// <summary>The state of every guide point, from the installed mods and the game's lists; writes nothing.</summary>
        public GuideCheck CheckGuides()
        {
            // Reads only; the registry record is loaded fresh.
            return GuideReindex.Check(ModsDir, GameEntry(LoadRegistry()), env.Decoders, CurrentWorld());
        }

        /// <summary>The re-index recorded before its write began, so a start can finish what a close left.</summary>
        private string PendingRecountFile { get { return Path.Combine(dataRoot, "guides-recount.json"); } }

        private void ApplyPendingRecount(JObject reg, JObject game)
        {
            string f = PendingRecountFile;
            // No note means no recount was interrupted.
            if (!File.Exists(f)) return;
            JObject p;
            try { p = Json.ReadFile(f); }
            catch (Exception e) when (e is IOException || e is FormatException || e is ZmsException)
            {
                // An unreadable note is dropped, since nothing in it can be trusted.
                Log.Warn("guide re-index: the pending note was not read: " + e.Message);
                File.Delete(f);
                return;
            }
            // The note's row is found by mod name; without it the note is only deleted.
            JObject m = p.Str("modName") == null ? null : FindMod(game, p.Str("modName"));
            string path = m == null ? null : Path.Combine(ModsDir, m.Str("pakFile") ?? "");
            // the finished write is to join only when the pak is BOTH the new one and still the
            // row's old one: the row is the only thing that says from which pak the new bytes came
            if (m != null && File.Exists(path) && Hex.Sha256File(path) == p.Str("newSha")
                && m.Str("sha256") == p.Str("oldSha"))
            {
                // The pak's new hash and size join the registry, then each noted position is
                // copied to the guide with the same key and element.
                m["sha256"] = p.Str("newSha");
                m["bytes"] = p.Long("bytes", m.Long("bytes", 0));
                foreach (object o in p.Arr("positions") ?? new List<object>())
                {
                    JObject v = o as JObject;
                    foreach (object w in m.Obj("world").Arr("guides") ?? new List<object>())
                    {
                        JObject g = w as JObject;
                        if (v != null && g != null && g.Str("guideKey") == v.Str("guideKey")
                            && g.Str("element") == v.Str("element"))
                            g["position"] = v.Long("position", -1);
                    }
                }
                JObject counts = p.Obj("guideCounts");
                // Noted counts replace the row's guide counts when the note has any.
                if (counts != null) m.Obj("world")["guideCounts"] = counts;
                SaveJson(RegistryFile, reg);
                Log.Info("guide re-index: finished the interrupted recount of " + p.Str("modName"));
            }
            // The note is deleted in every case once read.
            File.Delete(f);
        }

        private void GuidesAfter(JObject journal)
        {
            // Cleared first, so a caller does not read an earlier operation's error.
            LastGuidesError = null;
            try
            {
                // Nothing is done when no registered mod has guide points.
                if (GuideReindex.GuideMods(GameEntry(LoadRegistry())).Count == 0) return;
                LastGuides = ReindexGuidesCore();
                if (journal != null) Step(journal, "guides");
                // A check that did not end Ok is summarised: unreadable lists first, then replaced
                // lists, otherwise "stale".
                if (LastGuides != null && !LastGuides.Ok)
                    LastGuidesError = LastGuides.UnreadGuide.Count > 0
                        ? "unread: " + string.Join(", ", LastGuides.UnreadGuide.ToArray())
                        : LastGuides.Replaced.Count > 0 ? "replaced: " + string.Join(", ", LastGuides.Replaced.ToArray())
                        : "stale";
            }
            catch (Exception e) when (e is ZmsException || e is IOException || e is UnauthorizedAccessException)
            {
                // a failed recount must not fail the install's own result
                Log.Error("guide points not recounted: " + e.Message);
                LastGuidesError = e.Message;
            }
        }

        /// <summary>What the game's lists answer beside a mod's own points.</summary>
        public GuideCheck ReindexGuides()
        {
            using (new Lock(LockName))
            {
                // Requires the game stopped and a settled journal before the recount.
                env.Guard.EnsureStopped();
                RecoverCore();
                return ReindexGuidesCore();
            }
        }

        private GuideCheck ReindexGuidesCore()
        {
            JObject reg = LoadRegistry();
            JObject game = GameEntry(reg);
            // write-then-note ends at the note; a start that finds this file finishes the job
            ApplyPendingRecount(reg, game);
            WorldData world = CurrentWorld();
            GuideCheck check = GuideReindex.Check(ModsDir, game, env.Decoders, world);
            // Replaced or unreadable lists leave every pak untouched; the check is returned as it
            // is.
            if (check.Replaced.Count > 0)
            {
                Log.Warn("guide lists replaced by " + string.Join(", ", check.Replaced.ToArray())
                    + "; Studio guide points are not recounted");
                return check;
            }
            if (check.UnreadGuide.Count > 0)
            {
                Log.Warn("guide lists of " + string.Join(", ", check.UnreadGuide.ToArray())
                    + " could not be read; Studio guide points are not recounted");
                return check;
            }
            // Nothing stale or outdated means nothing to write.
            if (check.Stale.Count == 0 && check.Outdated.Count == 0) return check;

            JObject currentCounts = null;   // what the game's lists say about each group, now
            // The current counts per guide group come from the game's lists, when there are any.
            if (world != null && world.Guides.Count > 0)
            {
                currentCounts = new JObject();
                foreach (GuideInfo info in world.Guides) currentCounts[info.Key] = (long)info.Count;
            }

            // a mod whose points all still match only takes the current counts
            foreach (string name in check.Outdated)
            {
                // A mod that is only outdated, with no stale point, takes the current counts and
                // is saved at once; without current counts it is left.
                JObject m = FindMod(game, name);
                if (m == null || currentCounts == null) continue;
                if (check.Stale.Exists(delegate(GuideStale x)
                    { return string.Equals(x.ModName, name, StringComparison.OrdinalIgnoreCase); })) continue;
                JObject ex = m.Obj("world");
                // Narrow keeps the row's own groups at their new counts.
                ex["guideCounts"] = Narrow(currentCounts, ex.Obj("guideCounts"));
                SaveJson(RegistryFile, reg);
                Log.Info("guide counts of " + name + " follow the current game");
            }

            // Stale points are grouped per mod, ignoring case, so each pak is rewritten once.
            Dictionary<string, List<GuideStale>> byMod = new Dictionary<string, List<GuideStale>>(StringComparer.OrdinalIgnoreCase);
            foreach (GuideStale s in check.Stale)
            {
                List<GuideStale> l;
                if (!byMod.TryGetValue(s.ModName, out l)) { l = new List<GuideStale>(); byMod[s.ModName] = l; }
                l.Add(s);
            }
            foreach (KeyValuePair<string, List<GuideStale>> kv in byMod)
            {
                JObject m = FindMod(game, kv.Key);
                // A placement the game's list no longer holds leaves the whole mod unchanged.
                if (kv.Value.Exists(delegate(GuideStale x) { return x.Now < 0; }))
                {   // the game's list does not hold this placement any more
                    Log.Warn("guide point of " + kv.Key + " is not in the simulated list; left as it is");
                    continue;
                }
                string rel = m.Str("pakFile");
                string target = GameWriteGate.Authorize(gameRoot, rel);
                string tmp = GameWriteGate.Authorize(gameRoot, rel + ".zms-tmp");
                // A pak changed outside the registry is left unchanged and logged.
                string curSha = Hex.Sha256File(target);
                if (curSha != m.Str("sha256"))
                {
                    Log.Warn("guide re-index: " + rel + " changed outside Studio; left as it is");
                    continue;
                }
                // The new pak bytes are built in memory with the new positions.
                byte[] newBytes = GuideReindex.Rewrite(target, m.Str("modKey"), kv.Value);
                string newSha = Hex.Sha256(newBytes);
                // Temp file with write-through, verified before the note is written.
                if (File.Exists(tmp)) File.Delete(tmp);
                using (FileStream fo = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    65536, FileOptions.WriteThrough))
                {
                    fo.Write(newBytes, 0, newBytes.Length);
                    fo.Flush(true);
                }
                if (Hex.Sha256File(tmp) != newSha) { File.Delete(tmp); throw new ZmsException("E14", rel, null); }
                // the note is written before the pak, so a crash in this gap is finished at the next
                // start instead of being counted against the wrong file
                JObject note = new JObject();
                note["modName"] = kv.Key;
                note["oldSha"] = curSha;
                note["newSha"] = newSha;
                note["bytes"] = (long)newBytes.Length;
                List<object> positions = new List<object>();
                foreach (GuideStale s in kv.Value)
                {
                    JObject row = new JObject();
                    row["guideKey"] = s.GuideKey; row["element"] = s.Element; row["position"] = (long)s.Now;
                    positions.Add(row);
                }
                note["positions"] = positions;
                // The counts to store are narrowed to the row's own groups.
                JObject newCounts = (currentCounts == null) ? null
                    : Narrow(currentCounts, m.Obj("world").Obj("guideCounts"));
                if (newCounts != null) note["guideCounts"] = newCounts;
                // The note is saved before the pak is replaced: a crash after the replace is then
                // finished by ApplyPendingRecount at the next recount.
                SaveJson(PendingRecountFile, note);
                File.Replace(tmp, target, null);
                // Only after the replace does the registry row take the new hash, size, positions
                // and counts.
                m["sha256"] = newSha; m["bytes"] = (long)newBytes.Length;
                foreach (object o in m.Obj("world").Arr("guides"))
                {
                    JObject g = o as JObject; if (g == null) continue;
                    GuideStale s = kv.Value.Find(delegate(GuideStale x)
                        { return x.GuideKey == g.Str("guideKey") && x.Element == g.Str("element"); });
                    if (s != null) g["position"] = (long)s.Now;
                }
                if (newCounts != null) m.Obj("world")["guideCounts"] = newCounts;
                m["guidesRecountedUtc"] = Now();
                // The registry is saved before the note is deleted; a crash between the two leaves
                // a note whose old hash no longer matches, which ApplyPendingRecount then
                // discards.
                SaveJson(RegistryFile, reg);
                File.Delete(PendingRecountFile);
                foreach (GuideStale s in kv.Value)
                    Log.Info("guide point " + s.Element + " of " + kv.Key + " on " + s.GuideSid
                        + ": position " + s.Had + " → " + s.Now + "; " + rel + " sha256 " + newSha);
            }
            // The final check is run on a freshly loaded registry, so it reports what was written.
            return GuideReindex.Check(ModsDir, GameEntry(LoadRegistry()), env.Decoders, world);
        }

        /// <summary>Only the groups that saw a change, at their new counts; a group the mod resets keeps nothing.</summary>
        private static JObject Narrow(JObject current, JObject had)
        {
            JObject r = new JObject();
            // The groups come from the row's own counts when it has any, else from the current
            // lists; example: had {a:3,b:4}, current {a:5,c:1} gives {a:5,b:4}.
            foreach (string k in had == null ? current.Keys : had.Keys)
                if (current.Has(k)) r[k] = current[k];
                else if (had != null) r[k] = had[k];   // the record that emptied changes nothing
            return r;
        }

        // ------------------------------------------------------------------

        public static readonly string[] TrioExts = { ".utoc", ".ucas" };
    }
}
