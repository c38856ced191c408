// STAND-IN: this program stands in for an install of the game, which cannot be had here. It writes
// a small synthetic install into the folder it is given (see README, "Stand-ins"): the fake-game
// marker, the pak the locator looks for (written with the project's PakWriterV8) holding cfg.bin
// records, uk/en locres and DefaultGame.ini, a second pak whose one entry is block-compressed in
// stored frames (what the BlockDecoder stand-in decodes), a dummy game exe and ~mods;
// FakeFlowData adds what the window app's self-check reads. The game's folder name is taken from
// the project's own constants.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Stubs
{
    public static class FakeGame
    {
        /// <summary>The game's folder, exe stem and first path segment inside the paks.</summary>
        public static readonly string GameDir = Packs.GameDataRoot.Split('/')[0];
        public const string Items = "ItemPrototypes";
        public const string Attributes = "WeaponData/WeaponAttributesPrototypes";
        /// <summary>Compression block size of the compressed entry: small, so it spans several blocks.</summary>
        public const int BlockSize = 512;

        // key, parent key, fields ("Path/To/Leaf=value"), English name, Ukrainian name
        static readonly string[][] ItemRecords =
        {
            new[] { "FakeRifle", "TemplateWeapon", "Type=EItemType::Weapon|Cost=10000.0|Weight=3.3|BaseDurability=1880.0077|GeneralWeaponSetup=FakeRifle_GS|PlayerWeaponAttributes=FakeRifle_Player" + FakeModels.RifleMeshes, "Fake rifle", "Фейкова гвинтівка" },
            new[] { "FakeRifleVariant", "FakeRifle", "Type=EItemType::Weapon|Cost=24000.0|GeneralWeaponSetup=FakeRifle_GS|PlayerWeaponAttributes=FakeRifle_Player", null, null },
            new[] { "FakePistol", null, "Type=EItemType::Weapon|Cost=6000.0|Weight=1.1", "Fake pistol", "Фейковий пістолет" },
            new[] { "FakeAmmo545", null, "Type=EItemType::Ammo|Cost=12.0|Weight=0.01|Caliber=EAmmoCaliber::A545|AmmoType=EAmmoType::Default", "Fake 5.45 rounds", "Фейкові набої 5.45" },
            new[] { "FakeSuit", null, "Type=EItemType::Armor|Cost=40000.0|Weight=8.0|Protection/Burn=20.0", "Fake suit", "Фейковий комбінезон" },
        };

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: FakeGame.exe FOLDER   (writes a fake game into FOLDER and its update into FOLDER-update)");
                return 1;
            }
            string root = Path.GetFullPath(args[0]).TrimEnd('\\', '/');
            // The window app's self-check swaps in the next game version's pakchunk0 from the
            // sibling, so every record sits in that pak; both builds carry one version string.
            Write(root, "0.0.1-fake", true);
            Write(root + "-update", "0.0.1-fake", true, true);
            Console.WriteLine("fake game written to " + root + " and " + root + "-update");
            return 0;
        }

        public static string GamePath(string rest) { return GameDir + "/" + rest; }

        /// <summary>Item rows (key, parent key, fields, English name, Ukrainian name; no name: a
        /// hidden record) into the item list, their names into the texts.</summary>
        internal static void AddItems(IEnumerable<string[]> rows, List<CfgNode> items, Dictionary<string, string> uk, Dictionary<string, string> en)
        {
            foreach (string[] r in rows)
            {
                items.Add(Root(Items, r[0], r[1], "SID=" + r[0] + "|" + r[2]));
                if (r[3] == null) continue;
                en["sid_items_" + r[0] + "_name"] = r[3];
                uk["sid_items_" + r[0] + "_name"] = r[4];
            }
        }

        /// <summary>Writes the fake install into root; projectVersion goes into DefaultGame.ini. flat
        /// puts the item file, stored, into pakchunk0 and compresses the NPC file instead; update
        /// writes the next game version's numbers (FakeFlowData).</summary>
        public static void Write(string root, string projectVersion = "1.0.0", bool flat = false, bool update = false)
        {
            string paks = Path.Combine(root, GameDir, "Content", "Paks");
            Directory.CreateDirectory(paks);
            Directory.CreateDirectory(Path.Combine(paks, "~mods"));
            File.WriteAllText(Path.Combine(root, GameLog.FakeGameMarker), "fake game written by stubs/FakeGame\n");
            string exe = Path.Combine(root, GameDir, "Binaries", "Win64", GameDir + "-Win64-Shipping.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "MZ fake game exe\n");

            var items = new List<CfgNode>();
            var uk = new Dictionary<string, string>();
            var en = new Dictionary<string, string>();
            AddItems(ItemRecords, items, uk, en);
            var files = new Dictionary<string, byte[]>();
            FakeFlowData.Write(root, files, items, uk, en, update);
            FakeModels.Donor(files);
            files[GamePath("Content/Localization/Game/uk/Game.locres")] = LegacyLocresWriter.Write(LocresReader.GameNamespace, uk);
            files[GamePath("Content/Localization/Game/en/Game.locres")] = LegacyLocresWriter.Write(LocresReader.GameNamespace, en);
            files[GamePath("Config/DefaultGame.ini")] = Encoding.UTF8.GetBytes("[/Script/EngineSettings.GeneralProjectSettings]\nProjectVersion=" + projectVersion + "\n");
            // One file is block-compressed in pakchunk1: the item file, or flat, the NPC file, which no
            // update changes.
            string packed = Packs.BinPath("BaseGame", flat ? "ObjPrototypes" : Items);
            if (flat) files[Packs.BinPath("BaseGame", Items)] = CfgBinBytes(items);
            byte[] bytes = flat ? files[packed] : CfgBinBytes(items);
            files.Remove(packed);
            File.WriteAllBytes(Path.Combine(paks, "pakchunk1-Windows.pak"), CompressedPak(packed, bytes));
            File.WriteAllBytes(Path.Combine(paks, "pakchunk0-Windows.pak"), PakWriterV8.Build(files));
            FakeModels.Write(root, exe, paks);
        }

        /// <summary>A record root of a group: key, optional parent (refkey) and leaves; a '/' in a path nests.</summary>
        public static CfgNode Root(string group, string key, string parent, string fields)
        {
            var root = new CfgNode { Name = key, Kids = new List<CfgNode>(), Src = "GameData/" + group + ".cfg" };
            if (parent != null) { root.Flags = 1; root.RefKey = parent; root.RefUrl = ""; }
            foreach (string f in fields.Split('|'))
            {
                int eq = f.IndexOf('=');
                CfgNode at = root;
                string[] path = f.Substring(0, eq).Split('/');
                for (int i = 0; i < path.Length - 1; i++)
                {
                    CfgNode next = at.Child(path[i]);
                    if (next == null) at.Kids.Add(next = new CfgNode { Name = path[i], Kids = new List<CfgNode>() });
                    at = next;
                }
                at.Kids.Add(new CfgNode { Name = path[path.Length - 1], Value = f.Substring(eq + 1) });
            }
            return root;
        }

        /// <summary>
        /// The smallest cfg.bin (v2) writer, laid out as CfgBin reads it: header (version, string
        /// count, a zero word), the string pool, two zero words, no root header, the root count and
        /// the nodes in pre-order (name, unused, value, src, flags, ref key and url, child count).
        /// </summary>
        public static byte[] CfgBinBytes(List<CfgNode> roots)
        {
            var pool = new List<string>();
            var slots = new Dictionary<string, int>(StringComparer.Ordinal);
            Func<string, int> slot = s =>
            {
                int i;
                if (s == null) return 0;
                if (!slots.TryGetValue(s, out i)) { pool.Add(s); slots[s] = i = pool.Count; }
                return i;
            };
            var nodes = new MemoryStream();
            var w = new BinaryWriter(nodes);
            w.Write(0); w.Write(0); w.Write((byte)0); w.Write(roots.Count);
            Action<CfgNode> node = null;
            node = n =>
            {
                w.Write(slot(n.Name)); w.Write(0); w.Write(slot(n.Value)); w.Write(slot(n.Src)); w.Write(n.Flags);
                if ((n.Flags & 1) != 0) { LegacyLocresWriter.FString(w, n.RefKey); LegacyLocresWriter.FString(w, n.RefUrl); }
                w.Write(n.Kids == null ? 0 : n.Kids.Count);
                if (n.Kids != null) foreach (CfgNode k in n.Kids) node(k);
            };
            foreach (CfgNode r in roots) node(r);
            var file = new MemoryStream();
            var f = new BinaryWriter(file);
            f.Write(2); f.Write(pool.Count); f.Write(0);
            foreach (string s in pool) LegacyLocresWriter.FString(f, s);
            f.Write(nodes.ToArray());
            return file.ToArray();
        }

        /// <summary>data cut into frames of BlockSize bytes, each a single stored block (header 0xCC
        /// 0x06, then the bytes): the frame the stand-in decodes.</summary>
        public static List<byte[]> StoredFrames(byte[] data)
        {
            var frames = new List<byte[]>();
            for (int at = 0; at < data.Length; at += BlockSize)
            {
                int n = Math.Min(BlockSize, data.Length - at);
                var frame = new byte[2 + n];
                frame[0] = 0xCC; frame[1] = 0x06;
                Buffer.BlockCopy(data, at, frame, 2, n);
                frames.Add(frame);
            }
            return frames;
        }

        /// <summary>
        /// A pak v8 with one entry compressed under the method "Oodle": each block is one of the
        /// StoredFrames.
        /// </summary>
        public static byte[] CompressedPak(string name, byte[] data)
        {
            var packed = new MemoryStream();
            var ends = new List<long>();
            foreach (byte[] frame in StoredFrames(data))
            {
                packed.Write(frame, 0, frame.Length);
                ends.Add(packed.Length);
            }
            byte[] body = packed.ToArray();
            long head = 8 * 3 + 4 + 20 + 4 + 16 * ends.Count + 1 + 4;
            byte[] sha = SHA1.Create().ComputeHash(body);
            Action<BinaryWriter> record = w =>
            {
                w.Write(0L); w.Write((long)body.Length); w.Write((long)data.Length); w.Write(1); w.Write(sha);
                w.Write(ends.Count);
                long start = head;
                foreach (long end in ends) { w.Write(start); w.Write(head + end); start = head + end; }
                w.Write((byte)0); w.Write(BlockSize);
            };
            var index = new MemoryStream();
            var iw = new BinaryWriter(index);
            LegacyLocresWriter.FString(iw, PakWriterV8.DefaultMount);
            iw.Write(1);
            LegacyLocresWriter.FString(iw, name);
            record(iw);
            var file = new MemoryStream();
            var fw = new BinaryWriter(file);
            record(fw);
            fw.Write(body);
            long indexAt = file.Length;
            fw.Write(index.ToArray());
            fw.Write(new byte[17]); fw.Write(PakFile.Magic); fw.Write(8); fw.Write(indexAt); fw.Write(index.Length);
            fw.Write(SHA1.Create().ComputeHash(index.ToArray()));
            fw.Write(Encoding.ASCII.GetBytes("Oodle")); fw.Write(new byte[160 - 5]);
            return file.ToArray();
        }
    }
}
