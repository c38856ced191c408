/*
 * Resolves weapon item records into the chain of records a weapon build depends on, and catalogues
 * the ammo and weapon records of a game index. WeaponInfo.Of reads an item's general setup, player
 * attributes, character settings and preinstalled magazine, and sets a Refusal key when the item
 * is not a weapon to build on. The result is cached per index and item Ref. WeaponCatalog.Build
 * scans every record of an index once. It collects ammo by caliber and type, groups weapon items
 * by mesh and by setup, and tallies projectile and type-combination votes across setups. After the
 * scan it drops every setup that has no usable item, and that check goes through WeaponInfo.Of, so
 * building a catalog also fills the WeaponInfo cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records {
    // One weapon model = the item record plus the records it leans on: the general setup, the player
    // weapon attributes, the character weapon settings and the preinstalled magazine.
    public sealed class WeaponInfo {
        /// <summary>
        /// Read fills Item, then Setup, Attr, Dmg and Mag in that order; any of the later four
        /// stays null when its lookup fails or Read returns early with a Refusal.
        /// </summary>
        public Record Item, Setup, Attr, Dmg, Mag;
        /// <summary>
        /// Parsed bodies of the records above, one per record, read through WeaponKinds.Tree; null
        /// when the record or its body could not be resolved.
        /// </summary>
        public CfgNode ItemTree, SetupTree, AttrTree, DmgTree, MagTree;
        /// <summary>
        /// Refusal holds a message key; null means the model is usable (see WeaponCatalog.Usable).
        /// A caliber refusal does not stop Read, so Types, Tree and the magazine are still filled
        /// in that case.
        /// </summary>
        public string Caliber, Mesh, SlotType, Refusal;
        /// <summary>
        /// Position of the magazine within the setup's preinstalled attachment list, or -1 when
        /// none of them is a magazine.
        /// </summary>
        public int MagIndex = -1;
        /// <summary>
        /// Each entry is { short AmmoType, projectile SID or "" }, in setup order; repeated
        /// AmmoTypes are kept as separate entries.
        /// </summary>
        public readonly List<string[]> Types = new List<string[]>(); // AmmoType → projectile, the 1:1 mapping
        public readonly List<string> Tree = new List<string>();      // upgrades that fit → the build's tree option points
        public bool HasMag { get { return Mag != null; } }
        /// <summary>
        /// Reads MaxAmmo under the Magazine node of the magazine's tree; 0 when there is no
        /// magazine, the node is missing, or the value is not an invariant-culture integer.
        /// </summary>
        public int MagCount {
            get {
                CfgNode mags = MagTree == null ? null : MagTree.Find("Magazine", "MaxAmmo");
                int n;
                return mags != null && int.TryParse(mags.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
            }
        }
        public int SetupMaxAmmo {
            // When there is no magazine the setup carries the clip size itself.
            get {
                int n;
                // A missing MaxAmmo leaf becomes "", which fails to parse and yields 0.
                return SetupTree != null && int.TryParse(SetupTree.Leaf("MaxAmmo") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
            }
        }
        /// <summary>
        /// Example: a magazine declaring MaxAmmo 30 gives 30 whatever the setup says; without a
        /// magazine the setup's own MaxAmmo is used.
        /// </summary>
        public int RoundsIn { get { return HasMag ? MagCount : SetupMaxAmmo; } }

        // The DLC on the item AND everything it leans on.
        public bool DlcOnly(GameIndex gi) { return WeaponKinds.DlcOnly(gi, Item) || WeaponKinds.DlcOnly(gi, Setup) || WeaponKinds.DlcOnly(gi, Attr) || WeaponKinds.DlcOnly(gi, Dmg); }

        /// <summary>
        /// The table holds the GameIndex weakly, so each per-index dictionary lives only as long as
        /// its index. Refused results are stored too, so a failing item is read once.
        /// </summary>
        static readonly ConditionalWeakTable<GameIndex, Dictionary<string, WeaponInfo>> Cache = new ConditionalWeakTable<GameIndex, Dictionary<string, WeaponInfo>>();
        /// <summary>
        /// Returns null for a null index or item. Read runs inside the lock on the per-index
        /// dictionary, so concurrent callers for one index wait and every Ref is read at most once.
        /// </summary>
        public static WeaponInfo Of(GameIndex gi, Record item) {
            if (gi == null || item == null) return null;
            Dictionary<string, WeaponInfo> d = Cache.GetOrCreateValue(gi);
            lock (d) {
                WeaponInfo i;
                if (d.TryGetValue(item.Ref, out i)) return i;
                WeaponInfo n = Read(gi, item);
                d[item.Ref] = n;
                return n;
            }
        }

        /// <summary>
        /// Resolves the chain step by step and returns at the first failing step with a Refusal,
        /// leaving the later fields at their defaults.
        /// </summary>
        static WeaponInfo Read(GameIndex gi, Record item) {
            var i = new WeaponInfo { Item = item, ItemTree = WeaponKinds.Tree(gi, item) };
            CfgNode it = i.ItemTree;
            // A missing item tree is refused the same way as a tree whose Type is anything other
            // than exactly "EItemType::Weapon".
            if (it == null || it.Leaf("Type") != "EItemType::Weapon") { i.Refusal = "own.refuse.kind"; return i; }
            i.Mesh = it.Leaf("MeshPrototypeSID"); i.SlotType = WeaponKinds.Short(it.Leaf("ItemSlotType"));

            // Templates and launcher stubs are not weapons to build on.
            string key = item.Key ?? "";
            if (i.Mesh == null || i.Mesh == "Placeholder" || key == "MeleeStub"
                || key.StartsWith("UA_GLaunch", System.StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("EN_BuckLaunch", System.StringComparison.OrdinalIgnoreCase)) {
                i.Refusal = "own.refuse.template"; return i;
            }

            // The setup and attributes are looked up starting from the item's layer; the character
            // settings start from the attribute record's layer.
            i.Setup = WeaponKinds.Find(gi, item.Layer, "WeaponData/WeaponGeneralSetupPrototypes", it.Leaf("GeneralWeaponSetup"));
            i.SetupTree = WeaponKinds.Tree(gi, i.Setup);
            i.Attr = WeaponKinds.Find(gi, item.Layer, "WeaponData/WeaponAttributesPrototypes", it.Leaf("PlayerWeaponAttributes"));
            i.AttrTree = WeaponKinds.Tree(gi, i.Attr);
            // The character settings SID comes from the attributes tree, so Dmg is only looked up
            // once that tree exists.
            i.Dmg = i.AttrTree == null ? null : WeaponKinds.Find(gi, i.Attr.Layer, "WeaponData/CharacterWeaponSettingsPrototypes", i.AttrTree.Leaf("DefaultWeaponSettingsSID"));
            i.DmgTree = WeaponKinds.Tree(gi, i.Dmg);
            // Missing trees and setup or attribute keys containing "Template" in any letter case
            // all refuse with the template key.
            if (i.SetupTree == null || i.AttrTree == null || i.DmgTree == null
                || i.Setup.Key.IndexOf("Template", System.StringComparison.OrdinalIgnoreCase) >= 0
                || i.Attr.Key.IndexOf("Template", System.StringComparison.OrdinalIgnoreCase) >= 0
                || i.Setup.Key == "MeleeStub") { i.Refusal = "own.refuse.template"; return i; }
            i.Caliber = WeaponKinds.Short(i.SetupTree.Leaf("AmmoCaliber"));
            // The refusal is set without returning, so the ammo pool, upgrade list and magazine
            // below are still read for an unrecognised caliber.
            if (!WeaponKinds.IsCaliber(i.Caliber)) i.Refusal = "wpn.refuse.caliber";

            // AmmoType is the pool.
            foreach (CfgNode t in WeaponKinds.Kids(i.SetupTree, "AmmoTypeProjectiles")) {
                string at = WeaponKinds.Short(t.Leaf("AmmoType")), p = t.Leaf("ProjectilePrototypeSID");
                if (at != null) i.Types.Add(new[] { at, p ?? "" });            // a node without an AmmoType is nothing to swap to
            }
            // What the build's tree options point at.
            foreach (CfgNode t in WeaponKinds.Kids(i.SetupTree, "UpgradePrototypeSIDs"))
                if (!string.IsNullOrEmpty(t.Value) && t.Value != "empty" && !i.Tree.Contains(t.Value)) i.Tree.Add(t.Value);

            // The first preinstalled attachment whose item tree has the short Slot "Magazine" is
            // taken. Example: preinstalled [scope, magazine, grip] gives MagIndex 1, and the grip
            // is never examined.
            List<CfgNode> pre = WeaponKinds.Kids(i.SetupTree, "PreinstalledAttachmentsItemPrototypeSIDs");
            for (int k = 0; k < pre.Count; k++) {
                Record a = WeaponKinds.Find(gi, i.Setup.Layer, "ItemPrototypes", pre[k].Leaf("AttachSID"));
                CfgNode at = WeaponKinds.Tree(gi, a);
                if (at != null && WeaponKinds.Short(at.Leaf("Slot")) == "Magazine") { i.Mag = a; i.MagTree = at; i.MagIndex = k; break; }
            }
            return i;
        }

        /// <summary>
        /// These three lists are rebuilt from SetupTree on every access rather than stored.
        /// </summary>
        public List<CfgNode> Compat   { get { return WeaponKinds.Kids(SetupTree, "CompatibleAttachments"); } }
        public List<CfgNode> Preinstalled { get { return WeaponKinds.Kids(SetupTree, "PreinstalledAttachmentsItemPrototypeSIDs"); } }
        public List<CfgNode> Reload   { get { return WeaponKinds.Kids(SetupTree, "WeaponReloadTimePerAttachment"); } }
        /// <summary>
        /// Returns the first match, so with repeated AmmoType entries the earliest node wins.
        /// Returns null when the type is absent, and "" when its node named no projectile.
        /// </summary>
        public string Projectile(string type) { foreach (string[] t in Types) if (t[0] == type) return t[1]; return null; }
    }

    // One round in the inventory.
    public sealed class AmmoRec {
        /// <summary>
        /// Fraction comes from the ammo item's FractionCount and defaults to 1.
        /// </summary>
        public Record R; public string Caliber, Type; public int Fraction = 1;
    }

    /// <summary>
    /// Per-index lookup tables over ammo items, weapon items and general setups, built once by
    /// Build and then queried by caliber.
    /// </summary>
    public sealed class WeaponCatalog {
        // Built per index because it reads record bodies.
        static readonly ConditionalWeakTable<GameIndex, WeaponCatalog> Cache = new ConditionalWeakTable<GameIndex, WeaponCatalog>();
        /// <summary>
        /// A null index gets a fresh, empty catalog that is not cached. Otherwise the lock on the
        /// table makes the check, Build and Add happen together, so each index is built once and
        /// Add never meets an existing key.
        /// </summary>
        public static WeaponCatalog Of(GameIndex gi) {
            if (gi == null) return new WeaponCatalog();
            lock (Cache) { WeaponCatalog c; if (Cache.TryGetValue(gi, out c)) return c; c = Build(gi); Cache.Add(gi, c); return c; }
        }

        /// <summary>
        /// Example: ("A545", "Default") gives "A545|Default".
        /// </summary>
        public static string PairKey(string cal, string type) { return cal + "|" + type; }
        /// <summary>
        /// The first non-template ammo item seen for each caliber and type pair, in the order the
        /// index enumerates its records.
        /// </summary>
        public readonly Dictionary<string, AmmoRec> Pairs = new Dictionary<string, AmmoRec>(StringComparer.Ordinal);
        /// <summary>
        /// Every ammo item with both a caliber and an ammo type, template keys included.
        /// </summary>
        public readonly List<AmmoRec> Ammo = new List<AmmoRec>();
        /// <summary>
        /// General setups grouped by short caliber; pruned at the end of Build to setups that carry
        /// a usable item.
        /// </summary>
        public readonly Dictionary<string, List<Record>> SetupsByCaliber = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
        // Which projectiles a setup ships, per caliber and type — counted, not unioned.
        public readonly Dictionary<string, Dictionary<string, Dictionary<string, int>>> Proj = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>(StringComparer.Ordinal);
        // The type combinations the setups of a caliber declare, counted.
        public readonly Dictionary<string, Dictionary<string, int>> TypeSets = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        /// <summary>
        /// Weapon items without "Template" in their key, with a resolved setup and a real mesh,
        /// grouped by mesh SID.
        /// </summary>
        public readonly Dictionary<string, List<Record>> ByMesh = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
        public readonly Dictionary<string, List<Record>> ItemsBySetup = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
        /// <summary>
        /// Fallback projectile per caliber, used only when no setup casts a vote for that caliber.
        /// </summary>
        static readonly Dictionary<string, string> KnownProjectiles = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "A918",  "P918" }, { "A919", "P919" }, { "A045", "P045" }, { "A545","P545" }, { "A556","P556" },
            { "A762",  "P762" }, { "A762NATO","P762NATO" }, { "A762Sniper","P762Sniper" }, { "A939","P939" }, { "A012","P012" } };

        /// <summary>
        /// Record bodies are read only for ammo and weapon items and for non-template general
        /// setups; edition layers and index keys are skipped entirely.
        /// </summary>
        static WeaponCatalog Build(GameIndex gi) {
            var c = new WeaponCatalog();
            foreach (Record r in gi.Records) {
                // What the game can touch and nothing else (see GameIndex.IsIndexKey).
                if (Packs.IsEdition(r.Layer) || GameIndex.IsIndexKey(r.Key)) continue;
                if (r.Group == "ItemPrototypes") {
                    CfgNode t = WeaponKinds.Tree(gi, r); string ty = t == null ? null : t.Leaf("Type");
                    if (ty == "EItemType::Ammo") {
                        string cal = WeaponKinds.Short(t.Leaf("Caliber")), at = WeaponKinds.Short(t.Leaf("AmmoType"));
                        if (cal != null && at != null) {
                            var ar = new AmmoRec { R = r, Caliber = cal, Type = at, Fraction = Fraction(t) };
                            c.Ammo.Add(ar);
                            // Templates go into Ammo but never into Pairs, and an existing pair is
                            // never overwritten.
                            if (r.Key.IndexOf("Template", StringComparison.OrdinalIgnoreCase) < 0 && !c.Pairs.ContainsKey(PairKey(cal, at))) c.Pairs[PairKey(cal, at)] = ar;
                        }
                    } else if (ty == "EItemType::Weapon" && r.Key.IndexOf("Template", StringComparison.OrdinalIgnoreCase) < 0) {
                        string mesh = t.Leaf("MeshPrototypeSID");
                        Record s = WeaponKinds.Find(gi, r.Layer, "WeaponData/WeaponGeneralSetupPrototypes", t.Leaf("GeneralWeaponSetup"));
                        if (s != null && !string.IsNullOrEmpty(mesh) && mesh != "Placeholder") {
                            // ByMesh and ItemsBySetup receive the same item, so every item in one
                            // list is in the other.
                            List<Record> l; if (!c.ByMesh.TryGetValue(mesh, out l)) c.ByMesh[mesh] = l = new List<Record>(); l.Add(r);
                            if (!c.ItemsBySetup.TryGetValue(s.Ref, out l)) c.ItemsBySetup[s.Ref] = l = new List<Record>(); l.Add(r);
                        }
                    }
                } else if (r.Group == "WeaponData/WeaponGeneralSetupPrototypes" && r.Key.IndexOf("Template", StringComparison.OrdinalIgnoreCase) < 0) {
                    CfgNode t = WeaponKinds.Tree(gi, r);
                    string cal = t == null ? null : WeaponKinds.Short(t.Leaf("AmmoCaliber"));
                    if (WeaponKinds.IsCaliber(cal)) {
                        // Vanilla first; a pack only ADDS setups.
                        if (r.Layer == "base" || gi.Get("base", r.Group, r.Key) == null) {
                            // A pack setup joins the caliber list only when base has no record
                            // with the same group and key, so an override never duplicates the
                            // vanilla entry. Votes below are still cast for both.
                            List<Record> l; if (!c.SetupsByCaliber.TryGetValue(cal, out l)) c.SetupsByCaliber[cal] = l = new List<Record>(); l.Add(r);
                        }
                        // Keeps every AmmoType in node order, duplicates included, to form the
                        // combination key.
                        List<string> order = new List<string>();
                        foreach (CfgNode ap in WeaponKinds.Kids(t, "AmmoTypeProjectiles")) {
                            string at = WeaponKinds.Short(ap.Leaf("AmmoType")), pr = ap.Leaf("ProjectilePrototypeSID");
                            // One vote per node, NOT one per distinct kind.
                            if (at != null) {
                                order.Add(at);
                                if (!string.IsNullOrEmpty(pr)) {
                                    Dictionary<string, Dictionary<string, int>> cp;
                                    if (!c.Proj.TryGetValue(cal, out cp)) c.Proj[cal] =
                                        cp = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
                                    Dictionary<string, int> kp;
                                    if (!cp.TryGetValue(at, out kp)) kp = cp[at] = new Dictionary<string, int>(StringComparer.Ordinal);
                                    // Example: two A545 setups that both map Default to P545 leave
                                    // Proj["A545"]["Default"]["P545"] at 2.
                                    int n; kp.TryGetValue(pr, out n); kp[pr] = n + 1;
                                }
                            }
                        }
                        // The key keeps node order, so "Default,ArmorPiercing" and
                        // "ArmorPiercing,Default" are counted as different combinations.
                        if (order.Count > 0) { Dictionary<string, int> tm; if (!c.TypeSets.TryGetValue(cal, out tm)) c.TypeSets[cal] = tm = new Dictionary<string, int>(StringComparer.Ordinal); string key = string.Join(",", order.ToArray()); int n; tm.TryGetValue(key, out n); tm[key] = n + 1; }
                    }
                }
            }
            // A setup counts for its caliber only while some model on it is still usable.
            foreach (KeyValuePair<string, List<Record>> kv in c.SetupsByCaliber)
                kv.Value.RemoveAll(s => !c.ItemsOf(s).Exists(i => Usable(gi, i)));
            return c;
        }

        /// <summary>
        /// Goes through the WeaponInfo cache, so repeated checks on one item read it once.
        /// </summary>
        public static bool Usable(GameIndex gi, Record item) { WeaponInfo w = WeaponInfo.Of(gi, item); return w != null && w.Refusal == null; }

        // The FractionCount of an ammo item, 1 when it declares none.
        public static int Fraction(CfgNode ammo) { int f; string v = ammo == null ? null : ammo.Leaf("FractionCount"); return v != null && int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out f) ? f : 1; }
        /// <summary>
        /// Example: fraction 1 or 0 gives "P012F"; fraction 8 gives "P012".
        /// </summary>
        public static string ShotProjectile(int fraction) { return fraction <= 1 ? "P012F" : "P012"; }
        public static bool IsShot(string projectile) { return projectile == "P012"; }
        /// <summary>
        /// Picks a base-layer, non-template A012 ammo item whose multi-fraction state matches the
        /// projectile. It returns the preferred key as soon as it is met; otherwise it returns the
        /// ordinally smallest key found, or null when none matches.
        /// </summary>
        public AmmoRec ShotBase(GameIndex gi, string projectile) {
            bool wantD = IsShot(projectile);
            AmmoRec a = null;
            foreach (AmmoRec x in Ammo) {
                if (x.Caliber != "A012" || x.R.Layer != "base" || x.R.Key.IndexOf("Template", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // For "P012" only items with Fraction above 1 pass; for any other projectile only
                // items with Fraction 1 or less pass.
                if (!(x.Fraction > 1 == wantD)) continue;
                if (x.R.Key == (wantD ? "A012D" : "A012A")) return x;
                if (a == null || string.CompareOrdinal(x.R.Key, a.R.Key) < 0) a = x;
            }
            return a;
        }

        /// <summary>
        /// Usable items over the caliber's remaining setups, in setup order then item order; an
        /// item reached through two setups is listed once.
        /// </summary>
        public List<Record> WeaponsFor(GameIndex gi, string cal) {
            var l = new List<Record>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Record s in SetupsOf(cal))
                foreach (Record r in ItemsOf(s))
                    if (Usable(gi, r) && seen.Add(r.Ref)) l.Add(r);
            return l;
        }

        /// <summary>
        /// True when any ammo item of the caliber, templates included, has at least one loot
        /// category count for its key; uses the cached catalog.
        /// </summary>
        public static bool Sold(GameIndex gi, string cal) {
            foreach (AmmoRec p in Of(gi).Ammo) if (p.Caliber == cal && LootCategory.Counts(gi, p.R.Key).Count > 0) return true;
            return false;
        }
        // Most common wins, ties break toward the ordinally smaller key so the answer does not depend on
        // enumeration order.
        static string Best(Dictionary<string, int> counts) {
            // An empty map gives null. The first entry always beats n = -1, so b is set before any
            // tie comparison. Example: {P9:2, P1:2, P5:1} gives P1.
            string b = null; int n = -1;
            foreach (var kv in counts) if (kv.Value > n || (kv.Value == n && string.CompareOrdinal(kv.Key, b) < 0)) { b = kv.Key; n = kv.Value; }
            return b;
        }
        /// <summary>
        /// Distinct projectiles voted for the caliber across all types, plus the known fallback
        /// and, for A012, "P012F", sorted ordinally; empty for a null or unseen caliber.
        /// </summary>
        public List<string> Projectiles(string cal) {
            var l = new List<string>();
            Dictionary<string, Dictionary<string, int>> pr;
            if (cal != null && Proj.TryGetValue(cal, out pr)) foreach (Dictionary<string, int> kp in pr.Values) foreach (string p in kp.Keys) if (!l.Contains(p)) l.Add(p);
            string fall; if (cal != null && KnownProjectiles.TryGetValue(cal, out fall) && !l.Contains(fall)) l.Add(fall);
            if (cal == "A012" && !l.Contains("P012F")) l.Add("P012F");
            l.Sort(StringComparer.Ordinal);
            return l;
        }
        // What the caliber FIRES as, for a type: the consensus over its setups.
        public string Projectile(string cal, string type) {
            // Tries in order: the type's own votes, then for A012 with a non-Default type the
            // ArmorPiercing and then the Expanding votes, then Default, then all votes summed.
            // When no votes exist it returns the known fallback, or null.
            Dictionary<string, Dictionary<string, int>> pr;
            if (cal != null && Proj.TryGetValue(cal, out pr)) {
                Dictionary<string, int> kp;
                if (type != null && pr.TryGetValue(type, out kp) && kp.Count > 0) return Best(kp);
                if (cal == "A012" && type != "Default")
                    foreach (string k in new[] { "ArmorPiercing", "Expanding" })
                        if (pr.TryGetValue(k, out kp) && kp.Count > 0) return Best(kp);
                if (pr.TryGetValue("Default", out kp) && kp.Count > 0) return Best(kp);
                var all = new Dictionary<string, int>(StringComparer.Ordinal);
                // Example: Default {P1:1} and Expanding {P1:2, P2:2} sum to {P1:3, P2:2}, giving
                // P1.
                foreach (Dictionary<string, int> q in pr.Values) foreach (var kv in q) { int n; all.TryGetValue(kv.Key, out n); all[kv.Key] = n + kv.Value; }
                if (all.Count > 0) return Best(all);
            }
            string fall; return cal != null && KnownProjectiles.TryGetValue(cal, out fall) ? fall : null;
        }
        /// <summary>
        /// Takes the single most common combination for the caliber and keeps its types, in order
        /// and without duplicates, when an ammo pair exists for them.
        /// </summary>
        public List<string> CommonTypes(string cal) {
            Dictionary<string, int> tm;
            var l = new List<string>();
            // COMBINATIONS are counted, not types.
            if (cal != null && TypeSets.TryGetValue(cal, out tm) && tm.Count > 0)
                foreach (string t in Best(tm).Split(',')) if (t.Length > 0 && !l.Contains(t) && Pairs.ContainsKey(PairKey(cal, t))) l.Add(t);
            // With no combination, or none of its types having ammo, falls back to
            // WeaponKinds.Types order filtered by existing pairs.
            if (l.Count == 0 && cal != null) foreach (string t in WeaponKinds.Types) if (Pairs.ContainsKey(PairKey(cal, t))) l.Add(t);
            return l;
        }
        public List<string> VanillaTypes(string cal) { var l = new List<string>(); foreach (string t in WeaponKinds.Types) if (Pairs.ContainsKey(PairKey(cal, t))) l.Add(t); return l; }

        /// <summary>
        /// Reflects the pruned list, so a caliber whose setups have no usable item reports false.
        /// </summary>
        public bool HasWeaponFor(string cal) { List<Record> l; return cal != null && SetupsByCaliber.TryGetValue(cal, out l) && l.Count > 0; }
        /// <summary>
        /// Returns the stored list itself when present, otherwise a new empty list.
        /// </summary>
        public List<Record> SetupsOf(string cal) { List<Record> l; return cal != null && SetupsByCaliber.TryGetValue(cal, out l) ? l : new List<Record>(); }
        public List<Record> ItemsOf(Record setup) { List<Record> l; return setup != null && ItemsBySetup.TryGetValue(setup.Ref, out l) ? l : new List<Record>(); }
        /// <summary>
        /// Other items sharing the mesh, compared by Ref; a null mesh gives an empty list.
        /// </summary>
        public List<Record> SameModel(Record item, string mesh) {
            var l = new List<Record>();
            List<Record> all; if (mesh != null && ByMesh.TryGetValue(mesh, out all)) foreach (Record r in all) if (r.Ref != item.Ref) l.Add(r);
            return l;
        }
    }

    // One swappable weapon part on a build.
    public sealed class WBuiltin {
        /// <summary>
        /// Wraps one JSON object describing a built-in part; each property reads its field from Raw
        /// on every access.
        /// </summary>
        public readonly JObject Raw;
        public WBuiltin(JObject raw) { Raw = raw; }
        public string Slot { get { return Raw.Str("slot"); } }
        public string Attach { get { return Raw.Str("attach"); } }
        public string Socket { get { return Raw.Str("socket"); } }   // the mount
        public string From { get { return Raw.Str("from"); } }
        /// <summary>
        /// An absent fromLayer reads as "base".
        /// </summary>
        public string FromLayer { get { return Raw.Str("fromLayer") ?? "base"; } }
        /// <summary>
        /// Example: attach "X" and socket "Y" give "X@Y".
        /// </summary>
        public string Key { get { return Attach + "@" + Socket; } }
    }

    public sealed class WType {
        public string Type, Projectile, OwnId;
        public Record Vanilla;
    }
}
