namespace ZoneModStudio.Core.Index;

using System;
using System.Collections.Generic;
using Safety;
using Text;

/// <summary>
/// zms-settings.json: the game-root pointer the portable build reads and
/// writes (one small file, an absent pointer is a state, an
/// unreadable file means "ask the user"). Also remembers first-use warning
/// acknowledgements — those only suppress a screen, never a choice.
/// </summary>
public sealed class Settings
{
    private readonly string file;
    public readonly JObject Data;

    private Settings(string path, JObject data) { file = path; Data = data; }

    public static Settings Load(DataRoots roots)
    {
        string path = roots.SettingsFile;
        JObject data = null;
        if (System.IO.File.Exists(path))
        {
            // An unreadable file is logged and replaced by fresh defaults; the old file is only
            // overwritten on the next Save.
            try { data = Json.ReadFile(path); }
            catch (Exception ex) { Diag.Log.Warn("settings unreadable, starting fresh: " + ex.Message); }
        }
        if (data == null)
        {
            data = new JObject();
            data["format"] = "zms-settings";
            data["formatVersion"] = 1;
        }
        return new Settings(path, data);
    }

    public string GameRoot { get { return Data.Str("gameRoot"); } set { Data["gameRoot"] = value; } }

    /// <summary>Remembered oodle-loader.dll choices. `bad`:
    /// SHA256 + loader build the user switched away from — declined
    /// silently only when the pinned dll is present again.</summary>
    public JObject Oodle { get { return Data.Ensure("oodle"); } }

    public bool IsBadDll(string sha, string buildKey)
    {
        List<object> bad = Oodle.Arr("bad");
        if (bad == null) return false;
        // Entries are stored as "sha|buildKey", so a dll with the same hash but another loader
        // build is not flagged.
        string entry = sha + "|" + buildKey;
        foreach (object o in bad) if (o as string == entry) return true;
        return false;
    }

    public void MarkBadDll(string sha, string buildKey)
    {
        // Without a hash nothing is recorded.
        if (string.IsNullOrEmpty(sha)) return;
        List<object> bad = Oodle.Arr("bad");
        if (bad == null) { bad = new List<object>(); Oodle["bad"] = bad; }
        string entry = sha + "|" + buildKey;
        // The same pair is never stored twice.
        if (!bad.Contains(entry)) bad.Add(entry);
    }

    public void Save()
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        // The data is written to a temp file first and then swapped in, so a failed write leaves
        // the old settings intact.
        string tmp = file + ".tmp";
        System.IO.File.WriteAllBytes(tmp, Json.WriteBytes(Data));
        if (System.IO.File.Exists(file)) System.IO.File.Replace(tmp, file, null); else System.IO.File.Move(tmp, file);
    }
}
