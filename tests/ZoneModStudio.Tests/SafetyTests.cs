/*
 * Checks the path and name rules around writing. DataRoots decides where settings, cache, builds
 * and projects go. PathRules decides containment and joins relative paths. GameWriteGate decides
 * which mod names are accepted, and it hands out write paths only for mod files in the game's mods
 * folder. Tmp is a unique temp path that is never created here.
 */
using System;
using System.IO;
using Xunit;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Tests {
    public class SafetyTests {
        static readonly string Tmp = Path.Combine(Path.GetTempPath(), "zms-safety-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void DataRoots_take_a_given_root_as_is_and_the_user_folder_otherwise() {
            // A trailing separator is accepted and dropped: the data root comes back as Tmp
            // without it.
            DataRoots r = DataRoots.Resolve(Tmp + Path.DirectorySeparatorChar);
            Assert.Equal("portable", r.Mode);
            Assert.Equal(Tmp, r.DataRoot);
            Assert.True(PathRules.Within(Tmp, r.SettingsFile) && PathRules.Within(Tmp, r.CacheDir) && PathRules.Within(Tmp, r.BuildsDir));
            // The projects folder follows the workspace once one is set.
            r.Workspace = Path.Combine(Tmp, "ws");
            Assert.True(PathRules.Within(r.Workspace, r.ProjectsDir));
            Assert.False(Directory.Exists(Tmp));   // resolving creates nothing
            // With no root given, the mode is "user" and the data goes under the local application
            // data folder.
            DataRoots u = DataRoots.Resolve(null);
            Assert.Equal("user", u.Mode);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZoneModStudio"), u.DataRoot);
        }

        [Fact]
        public void PathRules_refuse_paths_outside_the_root() {
            Assert.True(PathRules.Within(Tmp, Path.Combine(Tmp, "a", "b")));
            // Within is strict, so a root is not within itself; SameOrWithin accepts the root,
            // even with a trailing separator.
            Assert.False(PathRules.Within(Tmp, Tmp));
            Assert.True(PathRules.SameOrWithin(Tmp, Tmp + Path.DirectorySeparatorChar));
            Assert.False(PathRules.SameOrWithin(Tmp, Tmp + "2"));   // a sibling sharing the prefix
            // The ".." is resolved before the check, so this path lands beside Tmp, not inside it.
            Assert.False(PathRules.Within(Tmp, Path.Combine(Tmp, "..", "x")));
            Assert.Equal(Path.Combine(Tmp, "L", "Items.cfg.txt"), PathRules.SafeJoin(Tmp, "L/./Items.cfg.txt"));
            // A parent escape, an absolute path, a drive-relative path and an empty path each
            // throw E21 instead of returning a joined path.
            foreach (string bad in new[] { "../Items.cfg.txt", "L/../../x", "/etc/x", "C:x", "" })
                Assert.Equal("E21", Assert.Throws<ZmsException>(() => PathRules.SafeJoin(Tmp, bad)).Code);
        }

        [Fact]
        public void Mod_names_follow_the_game_rules() {
            Assert.True(GameWriteGate.IsValidModName("Better_Ammo2"));
            // Refused: empty, a space, a _P ending in either case, a 34-letter name and a
            // non-Latin name, among others.
            foreach (string bad in new[] { "", "My Mod", "Mod_P", "mod_p", "pakchunk9x", "GlobalFix", new string('a', 34), "Мод" })
                Assert.False(GameWriteGate.IsValidModName(bad), bad);
            Assert.True(GameWriteGate.IsReservedModName("zmstexts"));
            Assert.True(GameWriteGate.EndsWithDigitSegment("Ammo_2"));
            Assert.False(GameWriteGate.EndsWithDigitSegment("Ammo2"));
            // Both trailing number segments are dropped, so "Ammo_1_2" becomes "Ammo".
            Assert.Equal("Ammo", GameWriteGate.SuggestNewModName("Ammo_1_2"));
        }

        [Fact]
        public void Game_writes_go_only_to_mod_files_in_mods() {
            string mods = GameWriteGate.ModsDir(Tmp);
            Assert.Equal(Path.Combine(GameWriteGate.ModsDir(Tmp), "Ammo_P.pak"), GameWriteGate.Authorize(Tmp, "Ammo_P.pak"));
            Assert.Equal(Path.Combine(mods, "Ammo_P.ucas.zms-tmp"), GameWriteGate.AuthorizeContainer(Tmp, "Ammo_P.ucas.zms-tmp"));
            Assert.Equal(Path.Combine(mods, "ZmsTexts_P.pak"), GameWriteGate.AuthorizeTexts(Tmp, false));
            // The reserved texts file is refused by the general Authorize and is given out only
            // through AuthorizeTexts. A parent escape with either separator, a .utoc name, the
            // game's own pak and a .bak ending all throw E08.
            foreach (string bad in new[] { "../Ammo_P.pak", "..\\Ammo_P.pak", "Ammo_P.utoc", "pakchunk0-Windows.pak", "ZmsTexts_P.pak", "Ammo_P.pak.bak" })
                Assert.Equal("E08", Assert.Throws<ZmsException>(() => GameWriteGate.Authorize(Tmp, bad)).Code);
        }
    }
}
