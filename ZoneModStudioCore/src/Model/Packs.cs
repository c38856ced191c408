using System;

namespace ZoneModStudio.Core.Model {
    // Pack and layer naming, and where a pack's data sits in the game folder. A
    // layer is the lower-case pack name, "base" for BaseGame.
    public static class Packs {
        public const string GameDataRoot = "Stalker2/Content/GameLite/GameData";
        public const string DlcDataRoot = "Stalker2/Content/GameLite/DLCGameData";

        public static string LayerOf(string pack) {
            // Only BaseGame is renamed; "DLC1" becomes "dlc1", and PackOf maps it back.
            return pack == "BaseGame" ? "base" : pack.ToLowerInvariant();
        }

        public static string PackOf(string layer) {
            switch (layer) {
                case "base": return "BaseGame";
                case "dlc1": return "DLC1";
                case "preorder": return "PreOrder";
                case "deluxe": return "Deluxe";
                case "ultimate": return "Ultimate";
                // Unknown layers come back as the lower-case layer name, so LayerOf/PackOf
                // round-trip only for the listed packs.
                default: return layer;
            }
        }

        public static string PackRoot(string pack) {
            return pack == "BaseGame" ? GameDataRoot : DlcDataRoot + "/" + pack;
        }

        // Order of the layers. Unknown DLCs sort after the known ones; other
        // unknown layers sit between the editions and the DLCs.
        public static int Order(string layer) {
            switch (layer) {
                case "base": return 0;
                case "preorder": return 1;
                case "deluxe": return 2;
                case "ultimate": return 3;
                case "dlc1": return 10;
                // "dlc2" gives 11 and "foo" gives 5, so IsEdition is true for any unknown layer
                // that does not start with dlc.
                default: return layer.StartsWith("dlc", StringComparison.Ordinal) ? 11 : 5;
            }
        }

        // An edition layer: neither the base game nor a DLC.
        public static bool IsEdition(string layer) {
            // Only orders 1..9 count as editions: base is 0 and DLCs are 10 or above.
            int o = Order(layer);
            return o > 0 && o < 10;
        }

        // "Stalker2/Content/GameLite/GameData/a.pak" -> pack BaseGame, rel "a.pak"
        public static bool TrySplit(string gamePath, out string pack, out string rel) {
            pack = null; rel = null;
            // The prefix test ignores case but the substring is cut by length, so rel keeps its
            // original casing.
            if (gamePath.StartsWith("Stalker2/Content/GameLite/GameData/", StringComparison.OrdinalIgnoreCase)) {
                pack = "BaseGame"; rel = gamePath.Substring(GameDataRoot.Length + 1); return true;
            }
            if (gamePath.StartsWith("Stalker2/Content/GameLite/DLCGameData/", StringComparison.OrdinalIgnoreCase)) {
                string tail = gamePath.Substring(DlcDataRoot.Length + 1);
                int sep = tail.IndexOf('/');
                // Needs a pack folder name followed by '/'; "DLCGameData/x" with no further slash
                // fails.
                if (sep <= 0) return false;
                pack = tail.Substring(0, sep); rel = tail.Substring(sep + 1); return true;
            }
            return false;
        }

        public static string BinPath(string pack, string group) {
            return PackRoot(pack) + "/" + group + ".cfg.bin";
        }

        // The groups that are in scope for editing.
        public static readonly string[] ScopeGroups = {
            "ItemPrototypes", "WeaponData/WeaponGeneralSetupPrototypes",
            "WeaponData/WeaponAttributesPrototypes", "WeaponData/CharacterWeaponSettingsPrototypes",
            "NPCPrototypes", "TradePrototypes", "ItemGeneratorPrototypes",
            "UpgradePrototypes", "EffectPrototypes", "AbilityPrototypes",
            "ExplosionPrototypes", "ArtifactSpawnerPrototypes", "ObjPrototypes",
        };
    }
}
