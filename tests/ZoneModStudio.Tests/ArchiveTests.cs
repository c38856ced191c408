/*
 * Checks how the fake game's pak archives are read and indexed. It covers search in two languages,
 * parent chains with inherited names, a damaged compressed frame, a junk pak next to a damaged
 * stored entry, and a hand-built version 11 pak. The fixture indexes one untouched game once, and
 * every test reads that index without changing it. Tests that damage or add paks first write their
 * own copy with CopyOfGame and index it into a separate data folder, so the shared index and game
 * stay as built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Stubs;

namespace ZoneModStudio.Tests {
    // A fake game made by stubs/FakeGame, indexed once into a data root outside it.
    public sealed class FakeGameFixture : FakeGameDir {
        /// <summary>
        /// Built is what indexing returned. Loaded is the same index read back from its cache
        /// folder, so tests that use Loaded check what survives the cache round trip.
        /// </summary>
        public readonly GameIndex Built, Loaded;

        public FakeGameFixture() {
            // Loading needs Built.Dir, so indexing must come first. The out flag reporting whether
            // a build happened is not checked here.
            Built = Index(Game, Data, out bool built);
            Loaded = CacheStore.Load(Built.Dir);   // what find and show load
        }
    }

    public class ArchiveTests : IClassFixture<FakeGameFixture> {
        /// <summary>
        /// Game path of the base layer's item prototypes bin. It is read from the untouched game
        /// and reused as an entry name in the version 11 pak.
        /// </summary>
        static readonly string ItemsBin = Packs.BinPath("BaseGame", FakeGame.Items);
        readonly FakeGameFixture fx;
        public ArchiveTests(FakeGameFixture f) { fx = f; }

        string CopyOfGame() {
            // Each copy goes in a fresh Guid-named folder under the fixture's Dir. Tests that
            // overwrite bytes therefore never touch each other's files or the fixture's game.
            string g = Path.Combine(fx.Dir, Guid.NewGuid().ToString("N"));
            FakeGame.Write(g);
            return g;
        }

        static string Pak(string game, string name) { return Path.Combine(game, FakeGame.GameDir, "Content", "Paks", name); }

        [Fact]
        public void Find_returns_the_rifle_by_its_Ukrainian_and_English_name() {
            bool more;
            // The second search adds "weapon" and must still find the rifle but not the medkit.
            // The more flag is set by each call but never asserted.
            var uk = fx.Loaded.Search("фейкова гвинт", null, false, "uk", 200, out more);
            Assert.Contains(uk, h => h.Record.Ref == "base:ItemPrototypes:FakeRifle");
            var en = fx.Loaded.Search("fake rifle", "weapon", false, "en", 200, out more);
            Assert.Contains(en, h => h.Record.Ref == "base:ItemPrototypes:FakeRifle");
            Assert.DoesNotContain(en, h => h.Record.Key == "FakeMedkit");
        }

        [Fact]
        public void Show_gives_the_variant_its_parent_chain_and_inherited_names() {
            var gi = fx.Loaded;
            var v = gi.ResolveRecordRef("FakeRifleVariant").Single();
            // The chain starts at the variant's parent and walks upward: FakeRifle, then
            // TemplateWeapon. The variant itself is not part of it.
            Assert.Equal(new[] { "base:ItemPrototypes:FakeRifle", "base:ItemPrototypes:TemplateWeapon" }, Resolver.Chain(v, gi.Records).Select(r => r.Ref));
            Assert.Equal("same_file", v.ResolveHow);
            Assert.Equal("Fake rifle", v.NameEn);
            Assert.Equal("Фейкова гвинтівка", v.NameUk);
            // NameVia names the ancestor whose name the variant inherited, here the rifle in the
            // base layer.
            Assert.Equal("base:FakeRifle", v.NameVia);
            Assert.Equal("Фейковий комбінезон", gi.ResolveRecordRef("ItemPrototypes:FakeSuit").Single().Display("uk"));
        }

        [Fact]
        public void A_compressed_frame_the_stand_in_cannot_decode_fails_the_decoder_test_and_the_index() {
            string game = CopyOfGame();
            long at;
            // The entry's offset plus its first block offset gives the file position of the first
            // compressed frame's first byte. The reader is disposed before the file is reopened
            // for writing.
            using (var pak = PakFile.Open(Pak(game, "pakchunk1-Windows.pak"))) at = pak.Entries[0].Offset + pak.Entries[0].Blocks[0];
            using (var f = File.Open(Pak(game, "pakchunk1-Windows.pak"), FileMode.Open)) { f.Position = at; f.WriteByte(0x8C); }  // stored flag off
            // The decoder self-test reports the failing first block as a sentence instead of
            // throwing. Indexing the same damaged game throws E19.
            using (var src = GameSource.Open(GameInstall.Inspect(game, "manual", null, null)))
                Assert.Equal("first block of ItemPrototypes.cfg.bin: unsupported codec: codec 6 is not decoded by this stand-in", DecoderSelfTest.Run(src));
            bool built;
            // A separate data2 folder keeps this failed build away from the fixture's cache.
            var e = Assert.Throws<ZmsException>(() => FakeGameDir.Index(game, Path.Combine(fx.Dir, "data2"), out built));
            Assert.Equal("E19", e.Code);
        }

        [Fact]
        public void A_junk_pak_is_skipped_and_a_damaged_stored_entry_fails_its_SHA1() {
            string game = CopyOfGame();
            string ini = FakeGame.GamePath("Config/DefaultGame.ini");
            // Three hundred zero bytes under a pak name. Opening the game source must not fail
            // because of this file.
            File.WriteAllBytes(Pak(game, "pakchunk2-Windows.pak"), new byte[300]);
            long at;
            using (var pak = PakFile.Open(Pak(game, "pakchunk0-Windows.pak"))) {
                // The index hash is confirmed before the damage, so the later failure comes from
                // entry data alone.
                Assert.True(pak.IndexSha1Ok);
                // Skipping the fixed-size entry record lands on the first byte of the ini's stored
                // data.
                at = pak.Entries.Single(x => x.GamePath == ini).Offset + PakWriterV8.RecordSize;
            }
            // One data byte becomes '#'. The pak still opens, but reading the ini fails its SHA1
            // check with E04.
            using (var f = File.Open(Pak(game, "pakchunk0-Windows.pak"), FileMode.Open)) { f.Position = at; f.WriteByte((byte)'#'); }
            using (var src = GameSource.Open(GameInstall.Inspect(game, "manual", null, null))) {
                Assert.Equal(4, src.Paks.Count);
                Assert.Equal("E04", Assert.Throws<ZmsException>(() => src.Read(ini)).Code);
            }
        }

        // A pak v11 as games ship them: entries encoded in the primary index, named by the full
        // directory index; compressed files are cut into FakeGame.StoredFrames.
        static byte[] PakV11(IDictionary<string, byte[]> files, ICollection<string> compressed) {
            // body holds per-file records and data, enc the encoded entries, and fdi the full
            // directory index naming each file.
            var body = new MemoryStream(); var enc = new MemoryStream(); var fdi = new MemoryStream();
            var ew = new BinaryWriter(enc); var fw = new BinaryWriter(fdi);
            // The directory index starts with the file count. Each file then gets its own
            // directory name, a count of 1, its file name, and its offset into the encoded
            // entries.
            fw.Write(files.Count);
            foreach (var f in files) {
                bool pack = compressed.Contains(f.Key);
                var blocks = pack ? FakeGame.StoredFrames(f.Value) : new List<byte[]>();
                byte[] stored = pack ? blocks.SelectMany(b => b).ToArray() : f.Value;
                // For "A/B/c.bin", slash is 4, so the directory is "A/B/" and the name is "c.bin".
                // A key without a slash gives an empty directory.
                int slash = f.Key.LastIndexOf('/') + 1;
                LegacyLocresWriter.FString(fw, f.Key.Substring(0, slash)); fw.Write(1);
                LegacyLocresWriter.FString(fw, f.Key.Substring(slash)); fw.Write((int)enc.Length);
                // Every flag word has its three top bits set. A compressed file also sets bit 23,
                // the block count shifted left by 6, and all six low bits. A stored file adds
                // nothing.
                ew.Write(1u << 31 | 1u << 30 | 1u << 29 | (pack ? 1u << 23 | (uint)blocks.Count << 6 | 0x3F : 0));
                if (pack) ew.Write(FakeGame.BlockSize);
                // The offset is taken before the record is written, so it points at the record
                // that precedes the data.
                ew.Write((uint)body.Length); ew.Write(f.Value.Length);
                if (pack) { ew.Write(stored.Length); foreach (var b in blocks) ew.Write(b.Length); }
                body.Write(new byte[pack ? 57 + 16 * blocks.Count : 53], 0, pack ? 57 + 16 * blocks.Count : 53);  // the record, not read
                body.Write(stored, 0, stored.Length);
            }
            var sha = SHA1.Create();
            var index = new MemoryStream(); var iw = new BinaryWriter(index);
            // The primary index begins with the mount point and file count. After them come a zero
            // long and a zero int, a 1, then the directory index's offset, length and SHA1.
            LegacyLocresWriter.FString(iw, "../../../"); iw.Write(files.Count); iw.Write(0L); iw.Write(0);
            // The directory index is written straight after the body, so body.Length is its offset
            // in the file. Its hash is what FdiSha1Ok later confirms.
            iw.Write(1); iw.Write(body.Length); iw.Write(fdi.Length); iw.Write(sha.ComputeHash(fdi.ToArray()));
            iw.Write((int)enc.Length); iw.Write(enc.ToArray()); iw.Write(0);
            var file = new BinaryWriter(new MemoryStream());
            file.Write(body.ToArray()); file.Write(fdi.ToArray()); file.Write(index.ToArray());
            // The footer follows 17 zero bytes. It holds the magic, version 11, the primary index
            // offset (body plus directory index), its length and hash, then "Oodle" and zero
            // padding.
            file.Write(new byte[17]); file.Write(PakFile.Magic); file.Write(11);
            file.Write(body.Length + fdi.Length); file.Write(index.Length); file.Write(sha.ComputeHash(index.ToArray()));
            file.Write(Encoding.ASCII.GetBytes("Oodle")); file.Write(new byte[155]);
            return ((MemoryStream)file.BaseStream).ToArray();
        }

        [Fact]
        public void A_v11_pak_with_encoded_entries_mounts_over_the_base_paks() {
            string game = CopyOfGame(), ini = FakeGame.GamePath("Config/DefaultGame.ini");
            byte[] items;
            // The items bin is read from the untouched fixture game, so the new pak carries the
            // same bytes, cut into frames.
            using (var src = GameSource.Open(GameInstall.Inspect(fx.Game, "manual", null, null))) items = src.Read(ItemsBin);
            var files = new Dictionary<string, byte[]> { { ItemsBin, items }, { ini, Encoding.UTF8.GetBytes("ProjectVersion=2.0.0\n") } };
            // As the asserts below show, the index of this copy takes the game version from the
            // ini in the new pak.
            File.WriteAllBytes(Pak(game, "pakchunk3-Windows.pak"), PakV11(files, new[] { ItemsBin }));
            using (var pak = PakFile.Open(Pak(game, "pakchunk3-Windows.pak"))) {
                Assert.True(pak.Version == 11 && pak.IndexSha1Ok && pak.FdiSha1Ok);
                // Entries come back in the dictionary's insertion order: the bin first, then the
                // ini.
                Assert.Equal(new[] { ItemsBin, ini }, pak.Entries.Select(e => e.GamePath));
            }
            bool built;
            var gi = FakeGameDir.Index(game, Path.Combine(fx.Dir, "data3"), out built);
            Assert.Equal("2.0.0", gi.Meta.Obj("game").Str("projectVersion"));
            // Both files already exist in the base paks, so the index counts two duplicate paths.
            Assert.Equal(2, gi.Meta.Obj("counts").Long("duplicatePaths", 0));
            // An unchanged SHA-256 shows that decoding the frames gives back the original bytes.
            Assert.Equal(Hex.Sha256(items), gi.Meta.Obj("binSha256").Str("base:ItemPrototypes"));
        }
    }
}
