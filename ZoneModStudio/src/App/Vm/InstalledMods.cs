/*
 * Finds the open game's entry in the installer's registry by matching its mods folder, then
 * derives from it the installed mod records, the projects behind them and the log watches that a
 * read of the game's log uses. Game is the root call: Mods, Mod, Watches and ReadLog all go
 * through it. A missing install root or a failed registry read therefore yields null or an empty
 * list rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm {

public static class InstalledMods {
  // the open game's entry, if that game was installed here
  public static JObject Game(MainVm main) {
    try {
      // Without an install root that passes the folder check there is nothing to match against, so
      // the registry is never loaded.
      if (main.S.InstallRoot == null ||
          GameLocator.FolderCheck(main.S.InstallRoot) == null) return null;
      var inst = main.S.MakeInstaller();
      var games = inst.LoadRegistry().Obj("games");
      if (games == null) return null;
      foreach (var id in games.Keys) {
        var g = games.Obj(id);
        if (g == null) continue;
        // Both paths are normalised with PathRules.Full and compared ignoring case, so the same
        // folder written differently still matches; the first matching entry wins.
        if (string.Equals(PathRules.Full(g.Str("modsDir") ?? ""),
            PathRules.Full(inst.ModsDir), StringComparison.OrdinalIgnoreCase)) return g;
      }
    } catch (Exception e) { Log.Warn("install registry: " + e.Message); }
    // Any exception in the lookup is logged as a warning and ends here, so callers get the same
    // null as when no entry matches.
    return null;
  }

  public static List<JObject> Mods(MainVm main) {
    var result = new List<JObject>();
    var game = Game(main);
    // A registry entry with no mods array gives an empty list.
    if (game != null) foreach (JObject m in game.Arr("mods") ?? new List<object>()) result.Add(m);
    return result;
  }

  public static JObject Mod(MainVm main, string modName) {
    return Mods(main).FirstOrDefault(m => string.Equals(m.Str("modName"), modName,
        StringComparison.OrdinalIgnoreCase));
  }

  // the project behind an installed mod -- only ones this app knows about
  public static Project ProjectOf(MainVm main, JObject mod) {
    var id = mod == null ? null : mod.Str("projectId");
    if (id == null) return null;
    // The open project is checked first and returned as that same instance; otherwise each recent
    // project is loaded from disk, and one that fails to load is skipped.
    if (main.S.Project != null && main.S.Project.Id == id) return main.S.Project;
    foreach (var path in main.S.RecentProjects()) {
      try { var p = Project.Load(path); if (p.Id == id) return p; } catch (Exception) {}
    }
    return null;
  }

  public static string TitleOf(MainVm main, JObject mod) {
    var p = ProjectOf(main, mod);
    // Without a matching project the mod's recorded modName is the title, and with no mod at all
    // it is an empty string.
    return p == null ? (mod == null ? "" : mod.Str("modName")) : MainVm.ProjectTitle(p);
  }

  public static List<LogWatch> Watches(MainVm main) {
    var result = new List<LogWatch>();
    foreach (var mod in Mods(main)) {
      var w = LogCheck.WatchOf(mod, TitleOf(main, mod));
      // Mods whose watch carries no pak file are left out.
      if (w.PakFile != null) result.Add(w);
    }
    return result;
  }

  public static string LogFile(MainVm main) {
    var dir = main.S.GameLogDir;
    return dir == null ? null : Path.Combine(dir, "Stalker2.log");
  }

  public static LogCheckResult ReadLog(MainVm main) {
    // LogFile returns null when no game log folder is known, and that null is passed on to
    // LogCheck.ReadFile as it is.
    var r = LogCheck.ReadFile(LogFile(main), Watches(main), null);
    Log.Info(r.Summary());
    return r;
  }
}

}
