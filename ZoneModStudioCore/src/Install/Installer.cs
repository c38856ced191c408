/*
 * Installs Studio-built `_P.pak` mods into a game's `~mods` folder, moves them into a bin under
 * the data root on removal, restores or rolls them back from kept copies, and reports their status
 * and conflicts. Install and Remove take a named mutex, check that the game is stopped, finish any
 * leftover journal, then open a per-game journal and do their copy, verify and replace steps,
 * saving a record after each one. They write `installed.json` last and then delete the journal.
 * After a crash, RecoverCore compares the target file's sha256 with the journal's new and old
 * hashes; it then either commits the planned registry entry or copies the verified backup back.
 * List, Status and Conflicts read the registry together with the actual files in `~mods`, and they
 * only inspect foreign paks.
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
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Install
{
    /// <summary>
    /// Installs _P.pak mods built by the Studio into the game's Paks/~mods and
    /// keeps a registry of them. There is no enable flag: Remove() moves the
    /// pak into the Studio bin, from which it can be restored.
    ///
    /// Every change of the folder is: journal, write to .tmp, replace. Each
    /// step has its journal record, so an interrupted operation can be
    /// finished or rolled back.
    /// </summary>
    public sealed class Installer
    {
        /// <summary>
        /// Matches the member paths a Studio pak may hold: a `ZMS_&lt;key&gt;.cfg` file at least
        /// one folder below GameData or below `DLCGameData/&lt;name&gt;`. Group 2 is the key of 1
        /// to 40 characters. For example,
        /// `Stalker2/Content/GameLite/GameData/ItemPrototypes/ZMS_MyMod.cfg` matches with key
        /// `MyMod`. `.../GameData/ZMS_MyMod.cfg` does not match, because `.+/` needs a subfolder.
        /// </summary>
        public static readonly Regex StudioMember = new Regex(
            "^Stalker2/Content/GameLite/(GameData|DLCGameData/[A-Za-z0-9_]+)/.+/ZMS_([A-Za-z0-9_]{1,40})\\.cfg$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// gameKey is the lower-cased full game root, so roots that differ only in letter case
        /// share one registry entry and one journal file.
        /// </summary>
        private readonly string dataRoot, gameRoot, gameKey;
        /// <summary>
        /// Supplies the process guard, the free-space probe, the number of backups to keep, the
        /// decoder factory, the current build key and the per-step callback.
        /// </summary>
        private readonly InstallEnv env;

        public Installer(string dataRoot, string gameRoot, InstallEnv env = null)
        {
            // Both roots are made absolute before anything else, so that the keys, journal names
            // and gate checks below always compare full paths.
            this.dataRoot = Path.GetFullPath(dataRoot);
            this.gameRoot = PathRules.Full(gameRoot);
            gameKey = this.gameRoot.ToLowerInvariant();
            this.env = env ?? new InstallEnv();
            // A folder the locator does not recognise ends construction with E01 before any file
            // under the data root is read or moved.
            if (GameLocator.FolderCheck(this.gameRoot) == null)
                throw new ZmsException("E01", "missing " + GameLocator.MissingFileHint(this.gameRoot));
            // Runs on every construction, so a journal from the old shared name can be picked up
            // before any operation looks for the per-game file.
            AdoptLegacyJournal();
        }

        /// <summary>
        /// The gate owns where `~mods` is, and every target path below is obtained through the same
        /// gate.
        /// </summary>
        public string ModsDir { get { return GameWriteGate.ModsDir(gameRoot); } }
        string RegistryFile { get { return Path.Combine(dataRoot, "installed.json"); } }
        // One journal per game.
        string JournalFile { get { return Path.Combine(dataRoot, "journal-" + Hex.Sha256(Encoding.UTF8.GetBytes(gameKey)).Substring(0, 16) + ".json"); } }
        string LegacyJournalFile { get { return Path.Combine(dataRoot, "journal.json"); } }

        // A journal from before the per-game name is taken over when it
        // belongs to this game.
        void AdoptLegacyJournal()
        {
            try
            {
                // Nothing is adopted when a per-game journal already exists, so an unfinished
                // operation under the new name is never overwritten. A legacy journal whose game
                // field names another game stays where it is.
                if (!File.Exists(LegacyJournalFile) || File.Exists(JournalFile)) return;
                // Any read or move failure is only logged as a warning; callers go on as if there
                // were no legacy journal.
                var j = Json.ReadFile(LegacyJournalFile);
                if (j.Str("game") == gameKey)
                    File.Move(LegacyJournalFile, JournalFile);
            }
            catch (Exception e) { Log.Warn("legacy journal: " + e.Message); }
        }

        // ===== registry and journal ==========================================

        public JObject LoadRegistry()
        {
            // A missing registry yields a fresh object in memory only. It reaches disk the first
            // time a caller saves a change.
            if (!File.Exists(RegistryFile)) return NewRegistry();
            // A registry that exists but cannot be read throws E22 instead of being replaced by an
            // empty one, so its entries are never silently dropped.
            try { return Json.ReadFile(RegistryFile); }
            catch (Exception e) { throw new ZmsException("E22", "installed.json: " + e.Message, e); }
        }

        static JObject NewRegistry()
        {
            var r = new JObject();
            r["format"] = "zms-installed";
            r["formatVersion"] = 1;
            r["games"] = new JObject();
            return r;
        }

        /// <summary>
        /// Writes the whole document to a `.tmp` sibling first, then swaps it in with File.Replace,
        /// or moves it when there is no file yet. A reader therefore sees either the previous
        /// content or the new one, never a half-written file.
        /// </summary>
        void SaveJson(string file, JObject o)
        {
            // Creates the data root on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var tmp = file + ".tmp";
            File.WriteAllBytes(tmp, Json.WriteBytes(o));
            if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
        }

        /// <summary>
        /// Returns this game's entry from the given registry object, adding an empty one if needed.
        /// The addition is kept only if the caller later saves that same object.
        /// </summary>
        JObject GameEntry(JObject reg)
        {
            var games = reg.Ensure("games");
            var g = games.Obj(gameKey);
            if (g == null)
            {
                g = new JObject();
                g["modsDir"] = ModsDir;
                g["mods"] = new List<object>();
                games[gameKey] = g;
            }
            return g;
        }

        /// <summary>
        /// Compares names without regard to case, like Windows file names, and returns the first
        /// match or null.
        /// </summary>
        static JObject FindMod(JObject game, string modName)
        {
            foreach (JObject m in game.Arr("mods"))
                if (string.Equals(m.Str("modName"), modName, StringComparison.OrdinalIgnoreCase))
                    return m;
            return null;
        }

        /// <summary>
        /// The record is on disk before the callback runs. RecoverCore itself decides from file
        /// hashes and does not read these step records.
        /// </summary>
        void Step(JObject journal, string name)
        {
            // Each step is appended and the whole journal is saved again, so the file on disk
            // always lists the steps completed so far.
            journal.Arr("steps").Add(new JObject { ["name"] = name, ["done"] = true });
            SaveJson(JournalFile, journal);
            if (env.AfterStep != null) env.AfterStep(name);
        }

        JObject OpenJournal(string op, string modName, string target, string tmp,
            string newSha, string oldSha, string backup, JObject planned)
        {
            // Late discovery of the old file: fine when its game is ours,
            // refused when it is anyone else's -- never deleted.
            AdoptLegacyJournal();
            // Callers run RecoverCore before this, so an existing journal here means recovery
            // ended "stuck". E23 then blocks new work until the journal is recovered or discarded.
            if (File.Exists(JournalFile))
                throw new ZmsException("E23", "an unfinished operation must be recovered first");
            // The journal carries every path and hash plus the full planned registry entry, so
            // recovery can commit the operation without reopening the pak.
            var j = new JObject();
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
            // Saved before any file in `~mods` is touched; that order is what makes each later
            // state recoverable.
            SaveJson(JournalFile, j);
            return j;
        }

        /// <summary>
        /// Deleting the journal is the commit point: after it, Recover and HasJournal find nothing
        /// to do.
        /// </summary>
        void CloseJournal()
        {
            if (File.Exists(JournalFile)) File.Delete(JournalFile);
        }

        /// <summary>
        /// ISO 8601 UTC text with milliseconds, used for registry and journal timestamps.
        /// </summary>
        static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Folder-name form of the time. Millisecond resolution keeps backup folders from two
        /// operations in the same second apart.
        /// </summary>
        static string Stamp() { return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture); }

        // ===== the gate ========================================================

        void Preflight(string target)
        {
            // The game must not be running, and the target must be openable exclusively, before
            // anything in `~mods` is changed.
            env.Guard.EnsureStopped();
            ProcessGuard.ProbeExclusive(target);
        }

        void EnsureModsDir()
        {
            // A null jail means no restriction. When one is set, a game root outside it is refused
            // with E11 before the mods folder is created.
            var jail = GameWriteGate.Jail();
            if (jail != null && !PathRules.Within(jail, gameRoot))
                throw new ZmsException("E11", "development jail: writes are allowed only under " + jail);
            try { Directory.CreateDirectory(ModsDir); }
            catch (UnauthorizedAccessException e) { throw new ZmsException("E11", ModsDir, e); }
        }

        // ===== pak in ~mods, pak in the bin ===================================

        static void CopyVerified(string src, string dst, string sha)
        {
            // CreateNew makes the copy fail instead of overwriting an existing destination.
            // Write-through and Flush(true) push the bytes to disk before they are hashed again.
            using (var from = File.Open(src, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var to = new FileStream(dst, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            {
                from.CopyTo(to);
                to.Flush(true);
            }
            // The destination is hashed from disk and compared with the expected hash. A mismatch
            // throws E14 and leaves the bad copy in place for the caller's recovery.
            if (Hex.Sha256File(dst) != sha)
                throw new ZmsException("E14", Path.GetFileName(dst));
        }

        string BackupDir(string modName, string projectId)
        {
            // Backups are grouped by project id when one is known, otherwise by mod name, so a
            // renamed project keeps its history in one folder.
            return Path.Combine(dataRoot, "backups", string.IsNullOrEmpty(projectId) ? modName : projectId);
        }

        // ===== install / update ===============================================

        public ModStatus Install(string pakPath, JObject manifest, bool adopt = false, bool force = false)
        {
            // Backups made by a plain install are tagged "update", which is the only tag Rollback
            // will choose.
            return InstallCore(pakPath, manifest, adopt, force, "update");
        }

        ModStatus InstallCore(string pakPath, JObject manifest, bool adopt, bool force, string backupReason)
        {
            // Mod names come only from the file name. For example, `MyMod_P.pak` gives `MyMod`,
            // and the suffix check is case-sensitive.
            var fileName = Path.GetFileName(pakPath);
            if (!fileName.EndsWith("_P.pak", StringComparison.Ordinal))
                throw new ZmsException("E08", fileName);
            var modName = fileName.Substring(0, fileName.Length - "_P.pak".Length);
            if (!GameWriteGate.IsValidModName(modName))
                throw new ZmsException("E08", modName);
            // Hashed once here; every later check compares against this value.
            var sha = Hex.Sha256File(pakPath);
            if (manifest != null)
            {
                // When a manifest is given, its pak hash and mod name must both match the file. A
                // null manifest skips this check.
                var pak = manifest.Obj("pak");
                if (pak == null || pak.Str("sha256") != sha || manifest.Str("modName") != modName)
                    throw new ZmsException("E14", "build.json does not match " + fileName);
            }
            // Only Studio members may be in the pak.
            using (var pk = PakFile.Open(pakPath))
                foreach (var e in pk.Entries)
                    if (!StudioMember.IsMatch(e.GamePath))
                        throw new ZmsException("E21", "not a Studio pak (member " + e.GamePath + ")");
            // Companions of another mod already in ~mods: never install over them.
            foreach (var ext in new[] { ".utoc", ".ucas", ".sig" })
            {
                // A `.utoc`, `.ucas` or `.sig` with the same stem would pair with this pak in the
                // game, so finding one refuses the install with E12.
                var comp = modName + "_P" + ext;
                if (File.Exists(Path.Combine(ModsDir, comp)))
                    throw new ZmsException("E12", fileName + ": " + comp + " of another mod is in ~mods");
            }

            using (new Lock())
            {
                // Both paths come from the gate. The tmp name ends in `.zms-tmp`, the same name
                // that RecoverCore and DiscardJournal rebuild.
                var target = GameWriteGate.Authorize(gameRoot, fileName);
                var tmp = GameWriteGate.Authorize(gameRoot, fileName + ".zms-tmp");
                Preflight(target);
                // Finishes or rolls back any earlier interrupted operation first. If that ends
                // "stuck", the journal stays and OpenJournal below refuses with E23.
                RecoverCore();

                var size = new FileInfo(pakPath).Length;
                // Requires twice the pak size plus 1 MiB. For a 10 MiB pak that is 21 MiB, and the
                // message reports 20 + 1 = 21 MB.
                if (env.FreeSpace(ModsDir) < size * 2 + (1 << 20))
                    throw new ZmsException("E13", ((size * 2 / (1 << 20)) + 1).ToString() + " MB");

                var reg = LoadRegistry();
                var game = GameEntry(reg);
                var existing = FindMod(game, modName);
                var curSha = File.Exists(target) ? Hex.Sha256File(target) : null;

                // A pak already there must be the registered one, or adopted.
                if (curSha != null)
                {
                    // A file already at the target counts as known when its hash is the registered
                    // one. Otherwise it counts only when adopt is set and the file is
                    // Studio-shaped, with the manifest's key if one is given.
                    var known = existing != null && existing.Str("sha256") == curSha;
                    if (!known && adopt && LooksLikeStudio(target, manifest == null ? null : manifest.Str("modKey")))
                        known = true;
                    // force replaces an unknown file only when the mod already has a registry
                    // entry. An unregistered file that is not adopted always ends in E12.
                    if (!known && (!force || existing == null))
                        throw new ZmsException("E12", fileName);
                }

                // The same bytes are already installed, so nothing is copied and no journal is
                // opened.
                if (curSha == sha)
                {
                    // Same bytes: a registry that went stale must not survive.
                    if (existing == null || existing.Str("sha256") != sha
                        || existing.Str("state") != "installed")
                    {
                        // Rebuilt only when the registry lacks the entry, holds another hash or
                        // another state, so a stale entry is corrected without touching the file.
                        var mod = Planned(existing, modName, fileName, sha, size, manifest, pakPath, "installed");
                        Upsert(game, mod);
                        SaveJson(RegistryFile, reg);
                    }
                    Log.Info("install: " + fileName + " is already in " + ModsDir
                        + " with the same sha256 " + sha + "; nothing copied");
                    return Status(modName);
                }

                // The jail check and folder creation run only once a copy is certain to happen.
                EnsureModsDir();

                string backup = null, projectId = manifest == null ? null : manifest.Str("projectId");
                if (curSha != null)
                {
                    // The project id comes from the manifest, or else from the existing entry.
                    // Each backup gets its own stamped subfolder below that.
                    var dir = Path.Combine(BackupDir(modName, projectId ?? (existing == null ? null : existing.Str("projectId"))), Stamp());
                    Directory.CreateDirectory(dir);
                    backup = Path.Combine(dir, fileName);
                }

                // Built before the journal is opened so it can be stored in it. Recovery then
                // upserts exactly this object.
                var planned = Planned(existing, modName, fileName, sha, size, manifest, pakPath, "installed");
                // The backup entry records the hash and version values of the file being replaced.
                if (backup != null) AddBackup(planned, backup, curSha, backupReason, existing);
                var journal = OpenJournal(curSha == null ? "install" : "update",
                    modName, target, tmp, sha, curSha, backup, planned);

                try
                {
                    // The old bytes are copied out and verified before the target is replaced. A
                    // journal without a "backup" step therefore still has an untouched target.
                    if (backup != null)
                    {
                        CopyVerified(target, backup, curSha);
                        Step(journal, "backup");
                    }
                    // A `.tmp` left by an earlier attempt is removed, because CopyVerified refuses
                    // to create over an existing file.
                    if (File.Exists(tmp)) File.Delete(tmp);
                    CopyVerified(pakPath, tmp, sha);
                    Step(journal, "copy-tmp");
                    // Move puts the new file in place when there was no target. Replace swaps it
                    // in when there was one, so the target name always holds a complete pak.
                    if (curSha == null) File.Move(tmp, target);
                    else File.Replace(tmp, target, null);
                    Step(journal, "rename");
                    // Hashed again after the rename, so a file changed between copy and rename is
                    // caught as E14.
                    var newSha = Hex.Sha256File(target);
                    if (newSha != sha)
                        throw new ZmsException("E14", fileName);
                    Step(journal, "verify");
                    // The registry changes only after the file is verified. Prune runs before the
                    // save, so the saved list already reflects the trimmed backups.
                    Upsert(game, planned);
                    Prune(planned);
                    SaveJson(RegistryFile, reg);
                    Step(journal, "registry");
                    // Success: from here the operation no longer needs recovery.
                    CloseJournal();
                    Log.Info((curSha == null ? "installed " : "updated ") + fileName
                        + " into " + ModsDir + " sha256 " + sha
                        + (curSha == null ? "" : " (was " + curSha + ", backup kept)"));
                }
                catch (UnauthorizedAccessException e)
                {
                    // Recovery runs straight away so a failed step is undone before the error is
                    // reported. UnauthorizedAccessException becomes E11.
                    RollbackNow();
                    throw new ZmsException("E11", fileName + ": " + e.Message, e);
                }
                catch (IOException e)
                {
                    RollbackNow();
                    // Sharing and lock conflicts become E10; other I/O errors become E11.
                    if (IsSharing(e)) throw new ZmsException("E10", fileName + ": " + e.Message, e);
                    throw new ZmsException("E11", fileName + ": " + e.Message, e);
                }
                catch (ZmsException) { RollbackNow(); throw; }
            }
            return Status(modName);
        }

        static bool IsSharing(IOException e)
        {
            // Keeps the low 16 bits of the HRESULT, which hold the Win32 error. 32 is
            // ERROR_SHARING_VIOLATION and 33 is ERROR_LOCK_VIOLATION.
            var hr = Marshal.GetHRForException(e) & 0xFFFF;
            return hr == 32 || hr == 33;
        }

        /// <summary>
        /// Errors from recovery are only logged, so the caller still sees the original failure. A
        /// journal that recovery could not close stays for a later Recover.
        /// </summary>
        void RollbackNow()
        {
            try { RecoverCore(); }
            catch (Exception e) { Log.Error("rollback failed: " + e.Message); }
        }

        /// <summary>
        /// Starts from a shallow copy of every key of the old entry, then overwrites the known
        /// fields. Manifest values win, then the old entry's values; modVersion falls back to
        /// "1.0.0" only when both are absent.
        /// </summary>
        JObject Planned(JObject mod, string modName, string fileName, string sha, long size,
            JObject manifest, string pakPath, string state)
        {
            var p = new JObject();
            if (mod != null) foreach (var kv in mod.Keys) p[kv] = mod[kv];
            p["projectId"] = manifest != null ? manifest.Str("projectId") : (mod == null ? null : mod.Str("projectId"));
            p["modName"] = modName;
            p["pakFile"] = fileName;
            p["sha256"] = sha;
            p["bytes"] = size;
            var g = manifest == null ? null : manifest.Obj("game");
            p["buildKey"] = g != null ? g.Str("buildKey") : (mod == null ? null : mod.Str("buildKey"));
            p["modKey"] = manifest != null ? manifest.Str("modKey") : (mod == null ? null : mod.Str("modKey"));
            p["modVersion"] = manifest != null ? manifest.Str("modVersion") : (mod == null ? "1.0.0" : mod.Str("modVersion"));
            p["editsHash"] = manifest != null ? manifest.Str("editsHash") : (mod == null ? null : mod.Str("editsHash"));
            p["buildPath"] = pakPath;
            p["state"] = state;
            List<object> t, f;
            // touches and folders are always read again from the pak at pakPath, never carried
            // over from the old entry.
            Touches(pakPath, out t, out f);
            p["touches"] = t;
            p["folders"] = f;
            p["installedUtc"] = Now();
            // A new list is made so that AddBackup on the planned entry leaves the old entry's
            // list unchanged until commit.
            p["backups"] = mod == null || mod.Arr("backups") == null ? new List<object>() : new List<object>(mod.Arr("backups"));
            return p;
        }

        // The backup remembers the version it holds, so a restore can put it
        // back under its own key.
        static void AddBackup(JObject mod, string path, string sha, string reason, JObject from)
        {
            // When there is no previous entry, the version keys are left out, and RestoreFrom then
            // treats the backup as unversioned.
            var b = new JObject();
            b["path"] = path;
            b["sha256"] = sha;
            b["utc"] = Now();
            b["reason"] = reason;
            if (from != null)
            {
                b["modVersion"] = from.Str("modVersion");
                b["buildKey"] = from.Str("buildKey");
                b["modKey"] = from.Str("modKey");
                b["editsHash"] = from.Str("editsHash");
            }
            mod.Arr("backups").Add(b);
        }

        /// <summary>
        /// Drops the oldest backups first, since AddBackup appends, until at most BackupsKeep
        /// remain. Bin copies tagged "removed" are skipped. For example, with keep 3 and `[update,
        /// removed, update, update, update]`, the first update goes, then the second, leaving
        /// `[removed, update, update]`.
        /// </summary>
        void Prune(JObject mod)
        {
            var backups = mod.Arr("backups");
            var keep = env.BackupsKeep;
            int i = 0;
            // The loop also stops when the index passes the end, which happens when every
            // remaining entry is a bin copy.
            while (backups != null && backups.Count > keep && i < backups.Count)
            {
                var b = (JObject)backups[i];
                if (b.Str("reason") == "removed") { i++; continue; }
                var p = b.Str("path");
                // Only files under the data root's backups folder are deleted, and a stamp folder
                // left empty is removed as well. The list entry goes in either case.
                if (p != null && File.Exists(p) && PathRules.Within(Path.Combine(dataRoot, "backups"), p))
                {
                    File.Delete(p);
                    var dir = Path.GetDirectoryName(p);
                    if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                }
                backups.RemoveAt(i);
            }
        }

        /// <summary>
        /// Replaces the entry with the same name, matched without regard to case, or appends a new
        /// one.
        /// </summary>
        static void Upsert(JObject game, JObject mod)
        {
            var list = game.Arr("mods");
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(((JObject)list[i]).Str("modName"), mod.Str("modName"), StringComparison.OrdinalIgnoreCase))
                {
                    list[i] = mod;
                    return;
                }
            list.Add(mod);
        }

        /// <summary>
        /// Changes only the registry: the entry's project id is set, and no file is touched.
        /// </summary>
        public bool Adopt(string modName, string projectId, string modKey)
        {
            using (new Lock())
            {
                var reg = LoadRegistry();
                var m = FindMod(GameEntry(reg), modName);
                // Refused when there is no entry, or when both mod keys are set and differ. A
                // missing key on either side is accepted.
                if (m == null || (m.Str("modKey") != null && modKey != null && !string.Equals(m.Str("modKey"), modKey, StringComparison.Ordinal)))
                    return false;
                m["projectId"] = projectId;
                SaveJson(RegistryFile, reg);
                Log.Info("registry entry " + modName + " adopted by project " + projectId);
                return true;
            }
        }

        /// <summary>
        /// Reads without the lock and may return null.
        /// </summary>
        public JObject RegistryEntry(string modName) { return FindMod(GameEntry(LoadRegistry()), modName); }

        // ===== remove ===========================================================

        /// <summary>
        /// Moves the pak out of ~mods into the Studio bin (a folder under
        /// backups\). Companions are left alone. There is no enable flag: the
        /// mod no longer sits in ~mods, and that is the whole off switch.
        /// </summary>
        public ModStatus Remove(string modName)
        {
            // Remove follows the same order as install: lock, preflight, recovery, checks,
            // journal, copy, delete, registry.
            using (new Lock())
            {
                var fileName = modName + "_P.pak";
                var target = GameWriteGate.Authorize(gameRoot, fileName);
                Preflight(target);
                RecoverCore();

                var reg = LoadRegistry();
                var game = GameEntry(reg);
                var mod = FindMod(game, modName);
                if (mod == null)
                    throw new ZmsException("E12", fileName + " is not a Studio mod");
                // A mod already in the bin is returned unchanged.
                if (mod.Str("state") == "binned")
                    return Status(modName);

                // With no file in `~mods` there is nothing to move, so the entry is only marked
                // "missing" and no journal is written.
                if (!File.Exists(target))
                {
                    mod["state"] = "missing";
                    SaveJson(RegistryFile, reg);
                    return Status(modName);
                }
                var sha = Hex.Sha256File(target);
                // Refuses, with E12, to bin a file whose bytes differ from the registered ones.
                if (sha != mod.Str("sha256"))
                    throw new ZmsException("E12", fileName + " was changed outside Studio");

                var dir = Path.Combine(BackupDir(modName, mod.Str("projectId")), "removed-" + Stamp());
                Directory.CreateDirectory(dir);
                var dest = Path.Combine(dir, fileName);

                // The binned entry is a copy with its own backups list, so the live entry stays as
                // it was until the registry save.
                var planned = new JObject();
                foreach (var kv in mod.Keys) planned[kv] = mod[kv];
                planned["backups"] = new List<object>(mod.Arr("backups"));
                planned["state"] = "binned";
                planned["removedUtc"] = Now();
                AddBackup(planned, dest, sha, "removed", mod);

                // The journal has no tmp and no new hash. If the process stops after the delete,
                // RecoverCore finds no target, matches the null new hash and commits the binned
                // entry. If it stops before the delete, the target still equals the old hash and
                // nothing is undone.
                var journal = OpenJournal("remove", modName, target, null, null, sha, dest, planned);
                try
                {
                    // The pak is copied into the bin and verified before the original is deleted,
                    // so some copy always exists.
                    CopyVerified(target, dest, sha);
                    Step(journal, "backup");
                    File.Delete(target);
                    Step(journal, "delete");
                    Upsert(game, planned);
                    SaveJson(RegistryFile, reg);
                    Step(journal, "registry");
                    CloseJournal();
                    Log.Info("removed " + fileName + " from " + ModsDir + " sha256 " + sha
                        + "; a copy is kept in the Studio bin");
                }
                catch (UnauthorizedAccessException e)
                {
                    RollbackNow();
                    throw new ZmsException("E11", fileName + ": " + e.Message, e);
                }
                catch (IOException e)
                {
                    RollbackNow();
                    // E10 for sharing or lock conflicts, E11 for other I/O errors, after the same
                    // immediate recovery.
                    throw new ZmsException(IsSharing(e) ? "E10" : "E11", fileName + ": " + e.Message, e);
                }
                catch (ZmsException) { RollbackNow(); throw; }
            }
            return Status(modName);
        }

        /// <summary>
        /// Reads the registry without the lock; the lock is taken inside InstallCore when the file
        /// is replaced.
        /// </summary>
        public ModStatus Rollback(string modName)
        {
            var mod = FindMod(GameEntry(LoadRegistry()), modName);
            if (mod == null) throw new ZmsException("E15", modName);
            var backups = mod.Arr("backups");
            // Only an update's backup is a rollback target.
            for (int i = backups.Count - 1; i >= 0; i--)
            {
                var b = (JObject)backups[i];
                if (b.Str("reason") != "update") continue;
                var p = b.Str("path");
                if (p != null && File.Exists(p) && Hex.Sha256File(p) == b.Str("sha256"))
                    return RestoreFrom(modName, b, mod, "rolled-back", "rollback-from");
            }
            throw new ZmsException("E15", modName);
        }

        public ModStatus RestoreFromBin(string modName)
        {
            // Only an entry in the "binned" state can come back from the bin.
            var mod = FindMod(GameEntry(LoadRegistry()), modName);
            if (mod == null || mod.Str("state") != "binned")
                throw new ZmsException("E15", modName + " is not in the Studio bin");
            var backups = mod.Arr("backups");
            // The newest "removed" copy that still exists is used; its hash is checked in
            // RestoreFrom.
            for (int i = backups.Count - 1; i >= 0; i--)
            {
                var b = (JObject)backups[i];
                if (b.Str("reason") != "removed") continue;
                var p = b.Str("path");
                if (p != null && File.Exists(p))
                    return RestoreFrom(modName, b, mod, "restored", "update");
            }
            throw new ZmsException("E15", modName);
        }

        ModStatus RestoreFrom(string modName, JObject backup, JObject mod, string markAs, string backupReason)
        {
            var src = backup.Str("path");
            // The kept copy must still hash to its recorded value before it is installed.
            if (Hex.Sha256File(src) != backup.Str("sha256"))
                throw new ZmsException("E14", "backup " + src);
            var fileName = modName + "_P.pak";
            var target = GameWriteGate.Authorize(gameRoot, fileName);
            // Never overwrite a pak that is not the registered, installed one.
            if (File.Exists(target) && mod.Str("state") != "installed")
                throw new ZmsException("E12", fileName);
            // An installed file is replaced only when it still matches the registered hash.
            if (File.Exists(target) && Hex.Sha256File(target) != mod.Str("sha256"))
                throw new ZmsException("E12", fileName + " was changed outside Studio");

            // Older backups carry no version: then the mod's own values are used.
            var versioned = backup.Has("modVersion") || backup.Has("buildKey") || backup.Has("modKey");
            // This manifest carries the backup's hash and values, so InstallCore's manifest check
            // passes and the registry receives the backup's version details.
            var man = new JObject();
            man["projectId"] = mod.Str("projectId");
            man["modName"] = modName;
            man["modKey"] = versioned ? backup.Str("modKey") : mod.Str("modKey");
            man["modVersion"] = versioned ? backup.Str("modVersion") : mod.Str("modVersion");
            // Unknown for an unversioned backup.
            man["editsHash"] = versioned ? backup.Str("editsHash") : null;
            var g = new JObject();
            g["buildKey"] = versioned ? backup.Str("buildKey") : mod.Str("buildKey");
            man["game"] = g;
            var pak = new JObject();
            pak["sha256"] = backup.Str("sha256");
            man["pak"] = pak;

            // InstallCore takes the mod name from the file name, so the copy is staged as
            // `<modName>_P.pak` in a `restore-<stamp>` folder beside the backup's own folder.
            var staged = Path.Combine(Path.GetDirectoryName(src), "..", "restore-" + Stamp());
            Directory.CreateDirectory(staged);
            var tmp = Path.Combine(staged, fileName);
            File.Copy(src, tmp);
            try
            {
                // force is set so the registered file can be replaced. The current file is backed
                // up under backupReason before the swap.
                InstallCore(tmp, man, false, true, backupReason);
                // InstallCore saved its own registry object, so it is loaded again before the
                // backup's tag is changed.
                var reg = LoadRegistry();
                var m = FindMod(GameEntry(reg), modName);
                foreach (JObject b in m.Arr("backups"))
                    if (b.Str("path") == src) b["reason"] = markAs;
                // Where the user expects the mod again; install just pointed it at the staged copy.
                m["buildPath"] = mod.Str("buildPath");
                SaveJson(RegistryFile, reg);
                Log.Info(markAs + " " + fileName + " in " + ModsDir + " sha256 " + backup.Str("sha256"));
                return Status(modName);
            }
            finally
            {
                // The staged file is removed whatever happened. The non-recursive delete then
                // succeeds only on the now-empty folder.
                if (File.Exists(tmp)) File.Delete(tmp);
                if (Directory.Exists(staged)) Directory.Delete(staged);
            }
        }

        /// <summary>
        /// Deletes every kept file of a binned mod, update backups included, then drops its
        /// registry entry. Nothing in `~mods` is touched.
        /// </summary>
        public void DeletePermanently(string modName)
        {
            using (new Lock())
            {
                var reg = LoadRegistry();
                var game = GameEntry(reg);
                var mod = FindMod(game, modName);
                if (mod == null || mod.Str("state") != "binned")
                    throw new ZmsException("E15", modName + " is not in the Studio bin");
                var root = Path.Combine(dataRoot, "backups");
                foreach (JObject b in mod.Arr("backups"))
                {
                    var p = b.Str("path");
                    // Only files under the backups folder are deleted, and a stamp folder left
                    // empty goes as well.
                    if (p != null && File.Exists(p) && PathRules.Within(root, p))
                    {
                        File.Delete(p);
                        var dir = Path.GetDirectoryName(p);
                        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                            Directory.Delete(dir);
                    }
                }
                game.Arr("mods").Remove(mod);
                SaveJson(RegistryFile, reg);
                Log.Info("deleted " + modName + "_P.pak from the Studio bin for good");
            }
        }

        // ===== crash recovery =================================================

        /// <summary>
        /// Finishes or rolls back an interrupted operation from its journal.
        /// Returns the outcome, or null when nothing was in progress.
        /// </summary>
        public string Recover()
        {
            // Checks for a journal without the lock, so a plain "nothing to do" never competes for
            // the mutex. RecoverCore checks again under the lock.
            AdoptLegacyJournal();
            if (!File.Exists(JournalFile)) return null;
            using (new Lock())
                return RecoverCore();
        }

        // A path from the journal is trusted only when it is the path the gate
        // gives for its file name.
        string AuthorizedJournalPath(string journalPath)
        {
            // A journal path is used only if it equals the gate's own path for that file name in
            // this game's `~mods`; anything else throws E23.
            if (string.IsNullOrEmpty(journalPath))
                throw new ZmsException("E23", "journal does not match this game: no target");
            var exp = GameWriteGate.Authorize(gameRoot, Path.GetFileName(journalPath));
            string full;
            // A path that cannot be made absolute counts as a mismatch.
            try { full = Path.GetFullPath(journalPath); } catch (Exception) { full = null; }
            if (full == null || !string.Equals(exp, full, System.StringComparison.OrdinalIgnoreCase))
                throw new ZmsException("E23", "journal does not match this game: " + Path.GetFileName(journalPath));
            return exp;
        }

        string RecoverCore()
        {
            AdoptLegacyJournal();
            if (!File.Exists(JournalFile)) return null;
            JObject j;
            // An unreadable journal throws E23 and is left in place for DiscardJournal.
            try { j = Json.ReadFile(JournalFile); }
            catch (Exception e) { throw new ZmsException("E23", "journal unreadable: " + e.Message, e); }
            // A journal written for another game root is refused, not acted on.
            if (j.Str("game") != gameKey)
                throw new ZmsException("E23", "journal does not match this game");
            var target = AuthorizedJournalPath(j.Str("target"));
            // A remove journal has no tmp.
            var tmp = j.Str("tmp") == null ? null : AuthorizedJournalPath(j.Str("tmp"));
            var newSha = j.Str("newSha256");
            var oldSha = j.Str("oldSha256");
            var backup = j.Str("backup");
            var modName = j.Str("modName");
            var planned = j.Obj("planned");

            // The same checks as Preflight, since recovery may also replace the target.
            env.Guard.EnsureStopped();
            ProcessGuard.ProbeExclusive(target);

            // The outcome depends on what the target holds now, compared with the journal's two
            // hashes.
            var cur = File.Exists(target) ? Hex.Sha256File(target) : null;
            var reg = LoadRegistry();
            var game = GameEntry(reg);
            string outcome;
            // The target already holds the new bytes, or is gone for a remove, so the work is
            // complete and only the planned registry entry is committed.
            if (cur == newSha)
            {
                Upsert(game, j.Obj("planned"));
                SaveJson(RegistryFile, reg);
                outcome = "forward";
            }
            else if (oldSha != null && cur != oldSha)
            {
                // The target is neither old nor new, for example missing after an interrupted
                // update. The old version is put back only from a backup that still hashes to the
                // old value.
                if (backup != null && File.Exists(backup) && Hex.Sha256File(backup) == oldSha)
                {
                    string kept = null;
                    // A target file whose hash is neither old nor new is copied aside first, so it
                    // is not lost when the backup replaces it.
                    if (cur != null) kept = KeepUnknown(target, cur, modName,
                        planned == null ? null : planned.Str("projectId"));
                    // Copy to tmp, verify, rename -- no straight overwrite.
                    var t = GameWriteGate.Authorize(gameRoot, Path.GetFileName(target) + ".zms-tmp");
                    if (File.Exists(t)) File.Delete(t);
                    CopyVerified(backup, t, oldSha);
                    if (File.Exists(target)) File.Replace(t, target, null);
                    else File.Move(t, target);
                    outcome = kept == null ? "restored" : "restored-kept";
                }
                else
                {
                    // Without a usable backup nothing is changed and the journal stays, so new
                    // operations keep refusing until it is discarded.
                    outcome = "stuck";
                    Log.Error("recover: " + modName + " cannot be restored; backup missing");
                }
            }
            else
            {
                // The target is still the old file: nothing to undo.
                outcome = "rolled-back";
            }
            // A leftover tmp is removed for every outcome, "stuck" included.
            if (tmp != null && File.Exists(tmp)) File.Delete(tmp);
            Log.Info("recover " + j.Str("op") + " " + modName + ": " + outcome);
            // The registry is written only on the forward path. In the other cases the registry
            // still holds what it held before the operation began.
            if (outcome != "stuck") CloseJournal();
            return outcome;
        }

        // For when recover could not finish: the journal is kept aside, and a
        // leftover .tmp is deleted while no game is running.
        public string DiscardJournal()
        {
            // The journal is never deleted here: it is renamed to a `journal-stuck-<stamp>.json`
            // file in the data root, which lets new operations start again.
            using (new Lock())
            {
                AdoptLegacyJournal();
                if (!File.Exists(JournalFile)) return null;
                string leftover = null;
                try
                {
                    // The leftover tmp name is rebuilt from the journal's mod name through the
                    // gate. An unreadable journal or an invalid name means no leftover is touched.
                    var modName = Json.ReadFile(JournalFile).Str("modName");
                    if (GameWriteGate.IsValidModName(modName))
                        leftover = GameWriteGate.Authorize(gameRoot, modName + "_P.pak.zms-tmp");
                }
                catch (Exception) { leftover = null; }
                var stuck = Path.Combine(dataRoot, "journal-stuck-" + Stamp() + ".json");
                File.Move(JournalFile, stuck);
                Log.Warn("unfinished mod operation discarded, journal kept as " + stuck);
                // The leftover is deleted only when the guard reports no running game processes. A
                // failed delete is logged and the discard still counts.
                if (leftover != null && File.Exists(leftover) && env.Guard.Running().Count == 0)
                {
                    try { File.Delete(leftover); }
                    catch (IOException e) { Log.Warn("leftover " + Path.GetFileName(leftover) + " not deleted: " + e.Message); }
                }
                return stuck;
            }
        }

        // A target that is neither the old nor the new file is kept aside
        // before the backup goes back.
        string KeepUnknown(string target, string sha, string modName, string projectId)
        {
            // The unknown file goes into a `recover-<stamp>` folder under the mod's backups. It is
            // only logged, not added to the registry's backups list.
            var dir = Path.Combine(BackupDir(modName, projectId), "recover-" + Stamp());
            Directory.CreateDirectory(dir);
            var kept = Path.Combine(dir, Path.GetFileName(target));
            CopyVerified(target, kept, sha);
            Log.Warn("recover: an unknown " + Path.GetFileName(target) + " was kept as " + kept);
            return kept;
        }

        public bool HasJournal
        {
            // Adopts a legacy journal first, so a pending operation under the old name is reported
            // too.
            get { AdoptLegacyJournal(); return File.Exists(JournalFile); }
        }

        // For the dialog: which mod is stuck.
        public JObject PendingJournal()
        {
            // An unreadable journal is still reported, with "?" for the operation and mod name, so
            // the dialog can offer to discard it.
            AdoptLegacyJournal();
            if (!File.Exists(JournalFile)) return null;
            try { return Json.ReadFile(JournalFile); }
            catch (Exception) { return new JObject { ["op"] = "?", ["modName"] = "?" }; }
        }

        // Studio-shaped: every member is ZMS_<Key>.cfg under GameData or a
        // DLC's folder; with a modKey given, every key must be that one.
        public static bool LooksLikeStudio(string pakPath, string modKey)
        {
            // Any ZmsException while opening or reading the pak gives false; other exceptions
            // reach the caller.
            try
            {
                using (var pak = PakFile.Open(pakPath))
                {
                    // An empty pak is not Studio-shaped.
                    if (pak.Entries.Count == 0) return false;
                    foreach (var e in pak.Entries)
                    {
                        var m = StudioMember.Match(e.GamePath);
                        // Group 2 is the key part of `ZMS_<key>.cfg`; with a modKey given, it must
                        // match exactly, case included.
                        if (!m.Success || (modKey != null && m.Groups[2].Value != modKey))
                            return false;
                    }
                    return true;
                }
            }
            catch (ZmsException) { return false; }
        }

        // ===== status ===========================================================

        public ModStatus Status(string modName)
        {
            // Builds the full list, which hashes every registered file, and returns the first
            // non-foreign entry with that name, or null.
            foreach (var s in List())
                if (!s.Foreign && string.Equals(s.ModName, modName, StringComparison.OrdinalIgnoreCase))
                    return s;
            return null;
        }

        /// <summary>
        /// What the pak touches: record values (folder|record/property=value)
        /// for the conflict list, and the folders of its members. A member
        /// whose text cannot be parsed is skipped.
        /// </summary>
        public static void Touches(string pakPath, out List<object> touches, out List<object> folders)
        {
            // Folders keep their first-seen order with no duplicates. Each leaf value becomes
            // `folder|Record/Property=value`, for example
            // `.../GameData/ItemPrototypes|Medkit/Cost=100`.
            touches = new List<object>();
            folders = new List<object>();
            using (var pak = PakFile.Open(pakPath))
                foreach (var e in pak.Entries)
                {
                    // The folder is the member's game path up to its last slash.
                    var folder = e.GamePath.Substring(0, e.GamePath.LastIndexOf('/'));
                    if (!folders.Contains(folder)) folders.Add(folder);
                    List<PatchNode> nodes;
                    // Members are read with no decoder set. Text that PatchText rejects with
                    // FormatException adds its folder but no touches.
                    try { nodes = PatchText.Parse(Encoding.UTF8.GetString(pak.Read(e, null, true))); }
                    catch (FormatException) { continue; }
                    foreach (var n in nodes)
                        Walk(folder + "|" + n.Name, n, touches);
                }
        }

        static void Walk(string prefix, PatchNode node, List<object> into)
        {
            // A node with no kids at the top level contributes nothing.
            if (node.Kids == null) return;
            foreach (var kid in node.Kids)
            {
                var path = prefix + "/" + kid.Name;
                // Leaves with a value become entries. A remove marker with no kids is passed to
                // Walk, which returns at once, so removals are never listed as touches.
                if (kid.Kids == null && !kid.RemoveNode) into.Add(path + "=" + kid.Value);
                else Walk(path, kid, into);
            }
        }

        // ===== conflicts ========================================================

        public List<Conflict> Conflicts()
        {
            // Only entries in the "installed" state whose pak file is present in `~mods` take
            // part.
            var result = new List<Conflict>();
            var game = GameEntry(LoadRegistry());
            var mods = new List<JObject>();
            foreach (JObject m in game.Arr("mods"))
                if (m.Str("state") == "installed" && File.Exists(Path.Combine(ModsDir, m.Str("pakFile") ?? "")))
                    mods.Add(m);
            // Each unordered pair is compared once, with the earlier registry entry as ModA.
            for (int i = 0; i < mods.Count; i++)
                for (int k = i + 1; k < mods.Count; k++)
                {
                    var values = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (string t in mods[i].Arr("touches") ?? new List<object>())
                    {
                        // Keys are split at the last '='. A later duplicate key in the same mod
                        // overwrites an earlier one.
                        var eq = t.LastIndexOf('=');
                        values[t.Substring(0, eq)] = t.Substring(eq + 1);
                    }
                    foreach (string t in mods[k].Arr("touches") ?? new List<object>())
                    {
                        var eq = t.LastIndexOf('=');
                        string other;
                        // Any shared key is reported, even when both mods set the same value. For
                        // example, `...|Medkit/Cost=100` in A and `=150` in B gives one conflict
                        // with values 100 and 150.
                        if (values.TryGetValue(t.Substring(0, eq), out other))
                            result.Add(new Conflict
                            {
                                ModA = mods[i].Str("modName"),
                                ModB = mods[k].Str("modName"),
                                Where = t.Substring(0, eq),
                                ValueA = other,
                                ValueB = t.Substring(eq + 1)
                            });
                    }
                }
            // Foreign paks are checked only when `~mods` exists. The decoder set comes from the
            // environment's factory when one is set and is disposed in every case.
            if (Directory.Exists(ModsDir))
            {
                DecoderSet decoders = null;
                try
                {
                    decoders = env.Decoders == null ? new DecoderSet() : env.Decoders();
                    ForeignConflicts(mods, decoders, result);
                }
                finally
                {
                    if (decoders != null) decoders.Dispose();
                }
            }
            return result;
        }

        static bool CannotDecode(ZmsException e)
        {
            // These codes, and E02 with a "compression method" detail, count as members that could
            // not be decoded. Other errors for a member are ignored.
            return e.Code == "E03" || e.Code == "E19"
                || (e.Code == "E02" && e.Detail.StartsWith("compression method", StringComparison.Ordinal));
        }

        // Paks in ~mods that are not the Studio's: records they share with a
        // Studio mod, or at least a shared folder.
        void ForeignConflicts(List<JObject> mods, DecoderSet decoders, List<Conflict> result)
        {
            // Looks only at `*.pak` files that do not belong to an installed Studio entry.
            foreach (var file in Directory.GetFiles(ModsDir, "*.pak"))
            {
                var name = Path.GetFileName(file);
                var ours = false;
                foreach (var m in mods)
                    ours |= string.Equals(m.Str("pakFile"), name, StringComparison.OrdinalIgnoreCase);
                if (ours) continue;

                var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var records = new HashSet<string>(StringComparer.Ordinal);
                var unread = 0;
                try
                {
                    // A pak that cannot be opened at all is skipped without any report.
                    using (var pak = PakFile.Open(file))
                        foreach (var e in pak.Entries)
                        {
                            var slash = e.GamePath.LastIndexOf('/');
                            // A member with no folder part is ignored.
                            if (slash <= 0) continue;
                            var folder = e.GamePath.Substring(0, slash);
                            folders.Add(folder);
                            // Only `.cfg` members are parsed, and only their top-level record
                            // names are kept, as `folder|Record`.
                            if (!e.GamePath.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) continue;
                            try
                            {
                                foreach (var n in PatchText.Parse(Encoding.UTF8.GetString(pak.Read(e, decoders, true))))
                                    records.Add(folder + "|" + n.Name);
                            }
                            catch (FormatException) { }
                            catch (ZmsException x)
                            {
                                if (CannotDecode(x)) unread++;
                            }
                        }
                }
                catch (ZmsException) { continue; }

                bool folderHit = false, recordHit = false;
                foreach (var m in mods)
                {
                    // The Studio side is reduced to the same form: a touch such as
                    // `folder|Medkit/Cost=100` is cut at the first '/' after the bar, giving
                    // `folder|Medkit`.
                    var mine = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string t in m.Arr("touches") ?? new List<object>())
                    {
                        var bar = t.IndexOf('|');
                        var cut = bar < 0 ? -1 : t.IndexOf('/', bar);
                        if (cut > 0) mine.Add(t.Substring(0, cut));
                    }
                    foreach (var r in mine)
                        if (records.Contains(r))
                        {
                            recordHit = true;
                            // The shown location uses " / " in place of the bar.
                            result.Add(new Conflict { ModA = m.Str("modName"), ModB = name, Where = r.Replace("|", " / "), Foreign = true, Kind = "record" });
                        }
                    foreach (string f in m.Arr("folders") ?? new List<object>())
                        folderHit |= folders.Contains(f);
                }
                // A shared folder without any shared record gives a single folder-level conflict
                // for that pak, with no Studio mod named.
                if (folderHit && !recordHit)
                    result.Add(new Conflict { ModB = name, Foreign = true, Kind = "folder" });
                // Undecodable members are reported only when the pak also shares a folder with a
                // Studio mod.
                if (folderHit && unread > 0)
                {
                    Log.Info("conflict check: " + unread.ToString() + " compressed file(s) in " + name + " could not be read");
                    result.Add(new Conflict { ModB = name, Foreign = true, Kind = "unread", Where = unread.ToString(CultureInfo.InvariantCulture) });
                }
            }
        }

        // ===== list =============================================================

        public List<ModStatus> List()
        {
            // Registry entries come first, then every other file in `~mods`, whatever its
            // extension.
            var result = new List<ModStatus>();
            var game = GameEntry(LoadRegistry());
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject m in game.Arr("mods"))
            {
                var s = new ModStatus
                {
                    ModName = m.Str("modName"),
                    PakFile = m.Str("pakFile"),
                    Sha256 = m.Str("sha256"),
                    Bytes = m.Long("bytes", 0),
                    BuildKey = m.Str("buildKey"),
                    ModVersion = m.Str("modVersion")
                };
                s.Backups = m.Arr("backups") == null ? 0 : m.Arr("backups").Count;
                // Binned names are added too, so a file that reappears in `~mods` is shown once,
                // on its registry entry.
                known.Add(s.PakFile);
                var path = Path.Combine(ModsDir, s.PakFile);
                // States are checked in this order: binned, missing, changed, then installed.
                // Installed is refined to "newer" when the recorded build output now hashes
                // differently, or to "otherbuild" when the build key differs from the
                // environment's current key.
                if (m.Str("state") == "binned")
                    s.State = File.Exists(path) ? "changed" : "binned";
                else if (!File.Exists(path))
                    s.State = "missing";
                else if (Hex.Sha256File(path) != s.Sha256)
                    s.State = "changed";
                else
                {
                    s.State = "installed";
                    var build = m.Str("buildPath");
                    if (build != null && File.Exists(build) && Hex.Sha256File(build) != s.Sha256)
                        s.State = "newer";
                    else if (env.CurrentBuildKey != null && s.BuildKey != null && s.BuildKey != env.CurrentBuildKey)
                        s.State = "otherbuild";
                }
                result.Add(s);
            }
            if (Directory.Exists(ModsDir))
                foreach (var file in Directory.GetFiles(ModsDir))
                {
                    var name = Path.GetFileName(file);
                    if (known.Contains(name)) continue;
                    // Any file not in the registry is listed as foreign, companions included, with
                    // its size and the name without its extension.
                    var s = new ModStatus
                    {
                        ModName = Path.GetFileNameWithoutExtension(name),
                        PakFile = name,
                        Foreign = true,
                        Bytes = new FileInfo(file).Length,
                        State = "foreign"
                    };
                    // Only `.pak` files are opened to show version, member count and Studio shape.
                    // An unreadable one gets a note instead.
                    if (name.EndsWith(".pak", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (var pak = PakFile.Open(file))
                                s.Note = "pak v" + pak.Version.ToString() + ", " + pak.Entries.Count.ToString() + " files";
                            s.LooksLikeStudio = LooksLikeStudio(file, null);
                        }
                        catch (ZmsException e) { s.Note = "unreadable: " + e.Detail; }
                    }
                    result.Add(s);
                }
            return result;
        }

        // One Studio at a time changes mods.
        sealed class Lock : IDisposable
        {
            private readonly Mutex mutex;
            private readonly bool owned;

            public Lock()
            {
                // The `Local\` prefix scopes the mutex to the current Windows session, so the lock
                // is per user session.
                mutex = new Mutex(false, "Local\\ZoneModStudio.Mods");
                // WaitOne(0) does not wait: a second caller fails with E23 straight away. A mutex
                // abandoned by a holder that ended is taken over, and any journal it left is
                // handled by recovery.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                {
                    mutex.Dispose();
                    throw new ZmsException("E23", "another Studio is changing mods");
                }
            }

            /// <summary>
            /// The constructor throws unless it owns the mutex, so every instance that reaches
            /// Dispose releases it.
            /// </summary>
            public void Dispose()
            {
                if (owned) mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }
    }
}
