using System;
using System.Globalization;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index {
/// Studio's own settings file. A file that cannot be read is copied aside before a
/// setting is saved over it.
public sealed class Settings {
    /// Telemetry's kill switch. The checks on it read the disk again before anything is
    /// sent, so that switching it off takes effect at once and needs no restart.
    public const string KillKey = "statsOff";

    /// <summary>
    /// Either a top-level statsOff or stats.off turns statistics off.
    /// </summary>
    public static bool KillIn(JObject o) {
        if (o == null) return false;
        if (Present(o, KillKey)) return true;
        var s = o.Obj("stats");
        return s != null && Present(s, "off");
    }

    /// Anything written under the key counts, except an explicit `false`.
    static bool Present(JObject o, string key) {
        if (!o.Has(key)) return false;
        object v = o[key];
        // Only a JSON false is off. For example, null, 0 or "no" under the key all count as on.
        return !(v is bool) || (bool)v;
    }

    /// What a damaged file is scanned for, because the whole text is all there is to
    /// find in it: a case-insensitive scan of the text for the key.
    public static bool KillInText(string text) {
        // Any occurrence counts, even inside a value or as "statsOff": false, so a damaged file
        // errs towards off.
        return text != null && text.IndexOf(KillKey, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public readonly JObject Data;
    readonly string file;

    Settings(string path, JObject data) { file = path; Data = data; }

    /// What was on disk when it could not be read, and where that text was copied to; both
    /// null for a file that read cleanly.
    public string BrokenText { get; private set; }
    public string BrokenCopy { get; private set; }

    public static Settings Load(DataRoots roots) {
        string f = roots.SettingsFile;
        JObject o = null;
        string broken = null, copy = null;
        // The text is read before it is copied aside, so BrokenText holds it even if the copy
        // fails.
        if (File.Exists(f))
            try { o = Json.ReadFile(f); }
            catch (Exception e) { Log.Warn("settings unreadable, starting fresh: " + e.Message); broken = ReadText(f); copy = KeepBroken(f); }
        // Reached both when no file exists and when it could not be parsed.
        if (o == null) {
            o = new JObject();
            o["format"] = "zms-settings";
            o["formatVersion"] = 1;
            // A damaged file satisfies the switch too, and this copy is what Save would
            // write over that file: refusing here keeps a refusal from being dropped.
            if (KillInText(broken)) o[KillKey] = true;
        }
        return new Settings(f, o) { BrokenText = broken, BrokenCopy = copy };
    }

    /// The file's text; null when it is not there or cannot be read.
    static string ReadText(string f) {
        try { return File.ReadAllText(f, Encoding.UTF8); } catch (Exception) { return null; }
    }

    /// The file aside, under a name of its own, before it is replaced. Never overwritten
    /// once kept.
    static string KeepBroken(string f) {
        try {
            string bad = f + ".bad";
            // If ".bad" is taken, the copy gets a millisecond UTC stamp. With overwrite off, a
            // clash throws and the method returns null.
            if (File.Exists(bad)) bad = f + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            File.Copy(f, bad, false);
            Log.Warn("the unreadable settings file is kept as " + Path.GetFileName(bad));
            return bad;
        } catch (Exception e) {
            Log.Warn("the unreadable settings file could not be kept: " + e.Message);
            return null;
        }
    }

    /// The refusal as it stands now rather than as it stood when this copy was read.
    /// A refusal found on disk is added to this object, so another save keeps it.
    public bool PullKill() {
        if (KillIn(Data)) return true;
        string t = File.Exists(file) ? ReadText(file) : null;
        if (t == null) return false;
        bool on;
        // The BOM is stripped before parsing, and text that does not parse is scanned instead.
        try { on = KillIn(Json.ParseObject(t.TrimStart('\uFEFF'))); }
        catch (Exception) { on = KillInText(t); }
        // Once set on Data, every later save writes the switch.
        if (on) { Data[KillKey] = true; Log.Info("stats: statsOff was added to settings.json while Studio ran; nothing more is sent"); }
        return on;
    }

    /// The game the technician last picked.
    public string GameRoot {
        get { return Data.Str("gameRoot"); }
        set { Data["gameRoot"] = value; }
    }

    public void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Runs before writing, so disk changes made since Load are seen first.
        KeepDiskState();
        // Replaced through a sibling copy: a crash while writing the file itself would
        // leave a technician's hand-edits truncated.
        string tmp = file + ".tmp";
        File.WriteAllBytes(tmp, Json.WriteBytes(Data));
        // File.Replace needs an existing target, so a first save moves the temp file instead.
        if (File.Exists(file))
            File.Replace(tmp, file, null);
        else
            File.Move(tmp, file);
    }

    /// What the disk holds now rather than what was read when this object was loaded: an
    /// unreadable file on disk is kept aside before it is replaced, and a refusal on
    /// either side survives the rewrite.
    void KeepDiskState() {
        if (!File.Exists(file)) return;
        string t = ReadText(file);
        if (t == null) return;
        JObject current = null;
        try { current = Json.ParseObject(t.TrimStart('\uFEFF')); }
        catch (Exception) { current = null; }
        // What is on disk now and is unreadable is kept too, under its own name: this save
        // otherwise replaces it, and the BrokenText watermark still describes an older file.
        if (current == null && t != BrokenText) {
            string bad = KeepBroken(file);
            // Only the first damaged text is recorded, and later ones only get a copy.
            if (BrokenText == null) { BrokenText = t; BrokenCopy = bad; }
        }
        // Already off here means there is nothing to merge from the disk.
        if (KillIn(Data)) return;
        if (current != null ? KillIn(current) : KillInText(t)) { Data[KillKey] = true; Log.Info("stats: statsOff found in settings.json on disk is kept"); }
    }
}
}
