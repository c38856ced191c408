/*
 * Reads, resolves and checks weapon and ammo records of a project, whose settings sit in the
 * "weapon" or "ammo" object of each record's raw JSON. Caliber, ammo types, attachments and
 * upgrades are resolved against the donor weapon's game data, taken through GameIndex, WeaponInfo
 * and WeaponCatalog. Offered and Elem build the attachment list that Find, Magazines, PreSlotClash
 * and Problem all search. Problem runs the checks in a fixed order and returns the first failing
 * key, or null when the record passes. SyncForks is the one method here that writes to a record:
 * it updates the record's "forks" object in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records {
    public static class WeaponSpec {
        public static bool IsWeapon(OwnRecord r) { return r != null && r.Class == "weapon"; }
        public static bool IsAmmo(OwnRecord r) { return r != null && r.Class == "ammo"; }
        /// <summary>
        /// When the record has no "weapon" object, a fresh empty JObject is returned, so every read
        /// falls back to its default; that object is not stored on the record, so writes into it
        /// are lost.
        /// </summary>
        public static JObject W(OwnRecord r) { return r.Raw.Obj("weapon") ?? new JObject(); }
        public static JObject A(OwnRecord r) { return r.Raw.Obj("ammo") ?? new JObject(); }
        /// <summary>
        /// An empty caliber string is treated the same as an absent one, so callers only need to
        /// check for null.
        /// </summary>
        public static string Caliber(OwnRecord r) { var s = W(r).Str("caliber"); return string.IsNullOrEmpty(s) ? null : s; }
        public static List<string> AmmoTypes(OwnRecord r) {
            // A null result means "no explicit list" and is different from an empty list:
            // EffectiveTypes falls back to default types only on null, and NeedsSetup counts even
            // an empty list as a setup change.
            var a = W(r).Arr("ammoTypes"); if (a == null) return null;
            var l = new List<string>();
            // Non-string entries are dropped and duplicates are removed, keeping the order in
            // which each value first appears.
            foreach (var x in a) { var s = x as string; if (s != null && !l.Contains(s)) l.Add(s); }
            return l;
        }
        public static string MagMode(OwnRecord r) {
            var m = W(r).Obj("magazine");
            // With no magazine object the weapon keeps the base magazine; if "game" is present it
            // wins over "own", and an object with neither key also counts as "base".
            if (m == null) return "base";
            if (m.Str("game") != null) return "game";
            return m.Has("own") ? "own" : "base";
        }
        public static string MagGame(OwnRecord r) { var m = W(r).Obj("magazine"); return m == null ? null : m.Str("game"); }
        public static string MagGameLayer(OwnRecord r) { var m = W(r).Obj("magazine"); return m == null ? null : m.Str("gameFrom"); }
        public static List<WBuiltin> Builtins(OwnRecord r) {
            var l = new List<WBuiltin>();
            // Non-object entries in "builtin" are skipped.
            foreach (var x in W(r).Arr("builtin") ?? new List<object>()) { var o = x as JObject; if (o != null) l.Add(new WBuiltin(o)); }
            return l;
        }
        public static List<string> PreUpgrades(OwnRecord r) {
            var l = new List<string>();
            foreach (var x in W(r).Arr("preUpgrades") ?? new List<object>()) { var s = x as string; if (s != null && !l.Contains(s)) l.Add(s); }
            return l;
        }
        public static bool UiBars(OwnRecord r) { return W(r).Bool("uiBars", true); }
        public static string AmmoType(OwnRecord r) { return A(r).Str("type"); }
        public static string AmmoProjectile(OwnRecord r) { return A(r).Str("projectile"); }
        public static bool FitsVanilla(OwnRecord r) { return A(r).Bool("fitsVanilla", false); }
        public static string AmmoElem(OwnRecord r) { return A(r).Str("elem"); }
        public static string OwnRef(string id) { return "own:" + id; }
        /// <summary>
        /// OwnId reverses OwnRef, for example OwnRef("x7") gives "own:x7" and OwnId("own:x7") gives
        /// "x7"; a plain vanilla type name without the prefix gives null, which is how
        /// EffectiveTypes tells project ammo from vanilla ammo.
        /// </summary>
        public static string OwnId(string entry) { return entry != null && entry.StartsWith("own:", StringComparison.Ordinal) ? entry.Substring(4) : null; }

        /// <summary>
        /// Info is built from the donor record, so every game-data lookup in this class sees the
        /// donor's setup and not the project's own copy.
        /// </summary>
        public static WeaponInfo Info(GameIndex gi, OwnRecord r) { return IsWeapon(r) ? WeaponInfo.Of(gi, OwnEdit.DonorRecord(gi, r)) : null; }
        // Caliber: for ammo — from the donor's tree; for a weapon — the one the owner recorded, otherwise the donor's caliber.
        public static string EffectiveCaliber(GameIndex gi, OwnRecord r) {
            // For ammo, the caliber comes from the donor tree's Caliber leaf; the weapon-side
            // caliber override is never consulted.
            if (IsAmmo(r)) { var t = OwnEdit.DonorTree(gi, r); return t == null ? null : WeaponKinds.Short(t.Leaf("Caliber")); }
            var w = Info(gi, r);
            var c = Caliber(r);
            return c != null ? c : (w == null ? null : w.Caliber);
        }

        // The effective set of ammo types: the owner's explicit ammoTypes; otherwise — the types of the host setup block,
        // and on a caliber change — the shared types of the new caliber.
        public static List<WType> EffectiveTypes(GameIndex gi, Project p, OwnRecord r) {
            var list = new List<WType>();
            var w = Info(gi, r); if (w == null) return list;
            var cat = WeaponCatalog.Of(gi);
            var cal = EffectiveCaliber(gi, r);
            // same is true when there is no override, or when the override equals the donor's
            // caliber; only then are the host's types and projectiles reused.
            var same = Caliber(r) == null || Caliber(r) == w.Caliber;
            var ids = AmmoTypes(r);
            if (ids == null) {
                ids = new List<string>();
                // The first element of each host type entry is used as its type id; on a caliber
                // change the catalog's shared types for the new caliber are used instead.
                if (same) foreach (var t in w.Types) ids.Add(t[0]); else ids.AddRange(cat.CommonTypes(cal));
            }
            foreach (var id in ids) {
                var own = OwnId(id);
                if (own != null) {
                    var src = p == null ? null : p.FindRecord(own);   // to the project, not to the posts
                    var a = src == null ? null : new OwnRecord(src);
                    // A missing project or missing ammo record still adds an entry, with Type and
                    // Projectile left null; Problem then rejects that entry.
                    list.Add(new WType { Type = a == null ? null : AmmoType(a), Projectile = a == null ? null : AmmoProjectile(a), OwnId = own });
                } else {
                    // TryGetValue leaves ar null when the catalog has no vanilla pair for this
                    // caliber and type, so Vanilla stays null.
                    AmmoRec ar; cat.Pairs.TryGetValue(WeaponCatalog.PairKey(cal, id), out ar);
                    var proj = same ? w.Projectile(id) : null;
                    // When the caliber changed, proj is null and the catalog's projectile for the
                    // new caliber and type pair is used.
                    list.Add(new WType { Type = id, Projectile = proj ?? cat.Projectile(cal, id), Vanilla = ar == null ? null : ar.R });
                }
            }
            return list;
        }
        // Calibers for creation: only those that have vanilla ammo types.
        public static List<string> CalibersOffered(GameIndex gi) {
            var list = new List<string>(); var cat = WeaponCatalog.Of(gi);
            // A caliber is left out when it has no vanilla ammo types.
            foreach (var c in WeaponKinds.Calibers) if (cat.VanillaTypes(c).Count > 0) list.Add(c);
            return list;
        }

        // ---------- offers: compatibility of the host setup + setups of the same model ----------
        public static List<WElem> Offered(GameIndex gi, WeaponInfo w) {
            // seen deduplicates by key across both sources, and host entries are added first, so
            // on a collision the host's entry (Donor true) is kept.
            var outp = new List<WElem>(); if (w == null || w.SetupTree == null) return outp;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in w.Compat) { var e = Elem(gi, n, w.Setup, w.Item, true); if (e != null && seen.Add(e.Key)) outp.Add(e); }
            var cat = WeaponCatalog.Of(gi);
            var setups = new List<Record>();                  // sameModel: only specimens of the same equipment
            var byRef = new Dictionary<string, Record>(StringComparer.Ordinal);
            foreach (var s in cat.SameModel(w.Item, w.Mesh)) {
                // The setup of each same-model item is resolved from that item's own
                // GeneralWeaponSetup leaf, in that item's layer.
                var t = WeaponKinds.Tree(gi, s); var r = t == null ? null : WeaponKinds.Find(gi, s.Layer, "WeaponData/WeaponGeneralSetupPrototypes", t.Leaf("GeneralWeaponSetup"));
                // The host's own setup is skipped, and byRef keeps the first item found for each
                // setup; Elem later reports it as FromItem.
                if (r != null && r.Ref != w.Setup.Ref && !byRef.ContainsKey(r.Ref)) { byRef[r.Ref] = s; setups.Add(r); }
            }
            // Sorting by Ref makes the order of the offers depend only on the setups, not on the
            // order in which SameModel yields items.
            setups.Sort((a, b) => string.CompareOrdinal(a.Ref, b.Ref));
            foreach (var s in setups) foreach (var n in WeaponKinds.Kids(WeaponKinds.Tree(gi, s), "CompatibleAttachments")) { var e = Elem(gi, n, s, byRef[s.Ref], false); if (e != null && seen.Add(e.Key)) outp.Add(e); }
            return outp;
        }
        public static WElem Elem(GameIndex gi, CfgNode n, Record setup, Record item, bool donor) {
            var att = n.Leaf("AttachPrototypeSID");
            // A blank or "empty" AttachPrototypeSID means no attachment, so null is returned and
            // callers skip it.
            if (string.IsNullOrEmpty(att) || att == "empty") return null;
            var p = WeaponKinds.Find(gi, setup.Layer, "ItemPrototypes", att);
            var t = WeaponKinds.Tree(gi, p);
            var e = new WElem {
                Attach = att, Socket = n.Leaf("Socket"),
                Slot = t == null ? null : WeaponKinds.Short(t.Leaf("Slot")),
                FromSetup = setup.Key, FromLayer = setup.Layer, FromItem = item == null ? null : item.Key,
                Donor = donor, Node = n, DlcOnly = WeaponKinds.DlcOnly(gi, p) };
            if (t != null) {
                // Twin is set only when IsTwinMagazine equals "true", ignoring case.
                var tw = t.Find("Magazine", "IsTwinMagazine"); e.Twin = tw != null && string.Equals(tw.Value, "true", StringComparison.OrdinalIgnoreCase);
                // MaxAmmo stays 0 when the leaf is missing or is not an integer; parsing uses the
                // invariant culture, so the result does not depend on the system locale.
                var ma = t.Find("Magazine", "MaxAmmo"); int mv; e.MaxAmmo = ma != null && int.TryParse(ma.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out mv) ? mv : 0;
            }
            // Required collects the upgrade ids that unlock this attachment, ignoring blank and
            // "empty" values; RailPartner matches on this list.
            foreach (var u in WeaponKinds.Kids(n, "RequiredUpgradeIDs")) if (!string.IsNullOrEmpty(u.Value) && u.Value != "empty") e.Required.Add(u.Value);
            return e;
        }
        // For a kind closed by a gate — the rail (PlankScope) of the same setup, opened by the same upgrade.
        public static WElem RailPartner(GameIndex gi, WElem chosen) {
            // A partner is looked for only when the chosen element is gated and is not itself a
            // PlankScope rail.
            if (chosen == null || !chosen.Gated || chosen.Slot == "PlankScope") return null;
            var sp = gi.Get(chosen.FromLayer, "WeaponData/WeaponGeneralSetupPrototypes", chosen.FromSetup);
            foreach (var n in WeaponKinds.Kids(WeaponKinds.Tree(gi, sp), "CompatibleAttachments")) {
                var e = Elem(gi, n, sp, null, false);
                // The first PlankScope element of the same setup that shares at least one required
                // upgrade with the chosen element is returned.
                if (e != null && e.Slot == "PlankScope") foreach (var r in e.Required) if (chosen.Required.Contains(r)) return e;
            }
            return null;
        }
        public static string SlotOfPreinstalled(GameIndex gi, Record setup, CfgNode entry) {
            // The entry's AttachSID is resolved to an item prototype in the setup's layer, and its
            // Slot leaf is shortened.
            var p = WeaponKinds.Find(gi, setup.Layer, "ItemPrototypes", entry.Leaf("AttachSID")); var t = WeaponKinds.Tree(gi, p);
            return t == null ? null : WeaponKinds.Short(t.Leaf("Slot"));
        }
        // The built-in attachment of the vanilla setup by slot; null — the slot is empty.
        public static string BaseBuiltin(GameIndex gi, WeaponInfo w, string slot) {
            // The first preinstalled entry whose item sits on this slot is returned.
            foreach (var e in w.Preinstalled) if (SlotOfPreinstalled(gi, w.Setup, e) == slot) return e.Leaf("AttachSID");
            return null;
        }
        public static WElem Find(List<WElem> offered, string attach, string socket) {
            // A null socket matches any socket; otherwise both attachment and socket must match,
            // and the first match in list order wins.
            foreach (var e in offered) if (e.Attach == attach && (socket == null || e.Socket == socket)) return e;
            return null;
        }
        public static List<WElem> Magazines(GameIndex gi, WeaponInfo w) {
            var l = new List<WElem>();
            // Twin magazines and the weapon's current magazine are left out, so only alternatives
            // remain.
            foreach (var e in Offered(gi, w)) if (e.Slot == "Magazine" && !e.Twin && (w.Mag == null || e.Attach != w.Mag.Key)) l.Add(e);
            return l;
        }

        // ---------- upgrades that change the caliber or the ammo types ----------
        public static List<string> CaliberUpgrades(GameIndex gi, WeaponInfo w) {
            var l = new List<string>(); if (w == null) return l;
            foreach (var sid in w.Tree) {
                // Each upgrade is looked up in the setup's layer first, then in base.
                var up = gi.Get(w.Setup.Layer, "UpgradePrototypes", sid) ?? gi.Get("base", "UpgradePrototypes", sid);
                foreach (var e in WeaponKinds.Kids(WeaponKinds.Tree(gi, up), "EffectPrototypeSIDs")) {
                    var er = OwnDonors.EffectRecord(gi, up.Layer, e.Value); var t = WeaponKinds.Tree(gi, er);
                    var type = t == null ? null : WeaponKinds.Short(t.Leaf("Type"));
                    // An upgrade is listed once, even when several of its effects change the
                    // caliber or the ammo types.
                    if ((type == "ChangeCaliber" || type == "ChangeAmmoTypes") && !l.Contains(sid)) l.Add(sid);
                }
            }
            return l;
        }

        // ---------- closure of the preliminary upgrades ----------
        public static List<string> PreClosure(GameIndex gi, WeaponInfo w, IList<string> picked, out string blocked) {
            // Breadth-first walk over required upgrades: picked comes first, then each requirement
            // in turn; the Contains check stops cycles and repeats.
            blocked = null; var closure = new List<string>(); var q = new Queue<string>(picked);
            while (q.Count > 0) {
                var s = q.Dequeue(); if (closure.Contains(s)) continue; closure.Add(s);
                var up = gi.Get(w.Setup.Layer, "UpgradePrototypes", s) ?? gi.Get("base", "UpgradePrototypes", s);
                foreach (var r in WeaponKinds.Kids(WeaponKinds.Tree(gi, up), "RequiredUpgradePrototypeSIDs")) if (!string.IsNullOrEmpty(r.Value) && r.Value != "empty") q.Enqueue(r.Value);
            }
            foreach (var s in closure) {
                var up = gi.Get(w.Setup.Layer, "UpgradePrototypes", s) ?? gi.Get("base", "UpgradePrototypes", s);
                // When several blocking pairs exist, blocked keeps the last one found, as "upgrade
                // / blocker".
                foreach (var b in WeaponKinds.Kids(WeaponKinds.Tree(gi, up), "BlockingUpgradePrototypeSIDs")) if (closure.Contains(b.Value)) blocked = s + " / " + b.Value;
            }
            return closure;
        }
        // The project's own upgrades on this record's setup (base layer only): shared ones and those that belong to exactly this record.
        public static List<string> OwnUpgrades(Project p, WeaponInfo w, string recordId, out bool forced) {
            forced = false; var outSids = new List<string>();
            // An empty list is returned for anything but a setup on the base layer.
            if (p == null || w == null || w.Setup == null || w.Setup.Layer != "base") return outSids;
            foreach (var raw in p.RecordsOf("upgrade")) {
                if (SafeRemoval.IsOff(raw)) continue;
                if (UpgradeOps.TargetKind(raw) != "weapon") continue;
                if (UpgradeOps.TargetId(raw) != w.Setup.Key) continue;
                var sid = raw.Str("sid"); if (string.IsNullOrEmpty(sid)) continue;
                var src = UpgradeOps.TargetOwn(raw);
                if (src != null && src != recordId) continue;     // an upgrade of another record
                // forced becomes true when at least one upgrade targets exactly this record.
                if (src == recordId) forced = true;
                if (!outSids.Contains(sid)) outSids.Add(sid);
            }
            return outSids;
        }

        public static bool NeedsSetup(OwnRecord r) {
            if (!IsWeapon(r)) return false;
            // A setup fork is needed for any setup field, caliber override, explicit ammoTypes
            // list (even an empty one), non-base magazine, built-in attachment or model asset.
            return r.HasFieldsFor("setup") || Caliber(r) != null || AmmoTypes(r) != null || MagMode(r) != "base" || Builtins(r).Count > 0 || r.ModelAssetId != null;
        }
        public static List<string> ActiveForks(OwnRecord r) {
            var l = new List<string>();
            if (NeedsSetup(r)) l.Add("setup");
            // The player and playerDmg forks are always switched on together.
            if (r.HasFieldsFor("playerDmg")) { l.Add("player"); l.Add("playerDmg"); }
            // The mag fork needs both own-magazine mode and mag fields.
            if (MagMode(r) == "own" && r.HasFieldsFor("mag")) l.Add("mag");
            return l;
        }
        // Every weapon fork gets a sid and a donor; inactive and foreign ones are off.
        public static void SyncForks(GameIndex gi, OwnRecord r) {
            var fk = r.Raw.Ensure("forks");
            var w = gi == null ? null : Info(gi, r);
            var active = IsWeapon(r) ? ActiveForks(r) : new List<string>();
            foreach (var kind in WeaponKinds.ForkKeys) {
                // For a non-weapon no weapon fork is created or changed; only the switch-off of
                // foreign keys below runs.
                if (!IsWeapon(r)) break;
                var f = fk.Obj(kind); if (f == null) { f = new JObject(); fk[kind] = f; }
                // An existing sid is kept; one is derived only when missing and the record has a
                // sid.
                if (f.Str("sid") == null && !string.IsNullOrEmpty(r.Sid)) f["sid"] = WeaponKinds.ForkSid(r.Sid, kind);
                // setup takes its donor from Setup, player from Attr, playerDmg from Dmg, and any
                // other fork kind from Mag; with no index or no donor, donor and pack are left as
                // they are.
                var d = w == null ? null : (kind == "setup" ? w.Setup : kind == "player" ? w.Attr : kind == "playerDmg" ? w.Dmg : w.Mag);
                if (d != null) { f["donor"] = d.Key; f["pack"] = d.Pack; }
                // Inactive forks keep their entries but are marked off instead of being deleted.
                if (active.Contains(kind)) f.Remove("off"); else f["off"] = true;
            }
            // The keys are copied into a list first, and every key that is not a weapon fork is
            // marked off.
            foreach (var k in new List<string>(fk.Keys)) if (!WeaponKinds.IsWeaponFork(k)) fk.Obj(k)["off"] = true;
        }
        // ---------- lists and taken types ----------
        public static List<string> NewAmmoPairs(Project p, GameIndex gi) {
            var l = new List<string>(); if (p == null) return l;
            // Only cloned ammo records that have a type count as new pairs.
            foreach (var raw in p.Records) { var r = new OwnRecord(raw); if (r.Kind != "clone" || !IsAmmo(r) || AmmoType(r) == null) continue;
                // Ammo whose caliber cannot be resolved is skipped.
                var cal = EffectiveCaliber(gi, r); if (cal != null) l.Add(WeaponCatalog.PairKey(cal, AmmoType(r))); }
            return l;
        }
        // A caliber's taken types: a vanilla pair OR a pair from Universe OR ANOTHER ammo of the project.
        public static List<string> TakenTypes(GameIndex gi, Project p, SidUniverse u, string cal, string exceptId) {
            var l = new List<string>(); var cat = WeaponCatalog.Of(gi);
            foreach (var t in WeaponKinds.Types) {
                // A type is taken when its caliber and type pair exists in vanilla data or in the
                // universe's ammo pairs.
                var taken = cat.Pairs.ContainsKey(WeaponCatalog.PairKey(cal, t)) || (u != null && u.AmmoPairs.ContainsKey(WeaponCatalog.PairKey(cal, t)));
                // The project is scanned only when the type is not already taken; exceptId keeps
                // the checked record from colliding with itself.
                if (!taken && p != null) foreach (var raw in p.Records) { var r = new OwnRecord(raw); if (r.Id == exceptId || r.Kind != "clone" || !IsAmmo(r)) continue;
                    if (AmmoType(r) == t && EffectiveCaliber(gi, r) == cal) taken = true; }
                if (taken) l.Add(t); }
            return l;
        }
        public static List<string> FreeTypes(GameIndex gi, Project p, SidUniverse u, string cal, string exceptId) {
            var l = new List<string>(); if (!WeaponKinds.IsCaliber(cal)) return l;
            var taken = TakenTypes(gi, p, u, cal, exceptId);
            // Types are offered in this fixed order, leaving out the taken ones; an unknown
            // caliber gives an empty list.
            foreach (var t in new[] { "Supersonic", "Expanding", "Incendiary", "ArmorPiercing", "Default" }) if (!taken.Contains(t)) l.Add(t);
            return l;
        }
        public static string AmmoRefusal(GameIndex gi, Record r, CfgNode t) {                       // log name key / null
            // The key is returned when the caliber is not a known one or the ammo type leaf is
            // missing; null means the ammo can be used.
            return !WeaponKinds.IsCaliber(t == null ? null : WeaponKinds.Short(t.Leaf("Caliber"))) || WeaponKinds.Short(t.Leaf("AmmoType")) == null ? "ammo.refuse.special" : null;
        }
        public static List<OwnRecord> OwnWeaponsOf(GameIndex gi, Project p, string cal) {
            var l = new List<OwnRecord>(); if (p == null) return l;
            foreach (var raw in p.Records) { var r = new OwnRecord(raw); if (r.Kind == "clone" && IsWeapon(r) && EffectiveCaliber(gi, r) == cal) l.Add(r); }
            return l;
        }
        public static List<OwnRecord> WeaponsListing(GameIndex gi, Project p, string ammoId) {
            var l = new List<OwnRecord>(); if (p == null) return l;
            foreach (var raw in p.Records) { var r = new OwnRecord(raw); if (!IsWeapon(r)) continue; var ts = AmmoTypes(r);
                // Only weapons that list this ammo explicitly as an own reference are returned;
                // weapons that fall back to default types are not.
                if (ts != null && ts.Contains(OwnRef(ammoId))) l.Add(r); }
            return l;
        }

        // ---------- checks ----------
        public static string Problem(GameIndex gi, Project p, OwnRecord r) {
            if (IsAmmo(r)) {
                var cal = EffectiveCaliber(gi, r); var ty = AmmoType(r);
                if (!WeaponKinds.IsCaliber(cal)) return "ammo.refuse.special";
                if (!WeaponKinds.IsType(ty)) return "ammo.kind.none";
                // The new pair must not exist in vanilla data and must not be used by another
                // project ammo with the same caliber.
                if (WeaponCatalog.Of(gi).Pairs.ContainsKey(WeaponCatalog.PairKey(cal, ty)) || TakenTypes(gi, p, null, cal, r.Id).Contains(ty)) return "err.E52.title";
                var pr = AmmoProjectile(r); if (string.IsNullOrEmpty(pr) || !WeaponCatalog.Of(gi).Projectiles(cal).Contains(pr)) return "err.E54.title";
                // For caliber A012 the projectile must also equal the shot projectile derived from
                // the donor tree's fraction.
                if (cal == "A012" && pr != WeaponCatalog.ShotProjectile(WeaponCatalog.Fraction(OwnEdit.DonorTree(gi, r)))) return "ammo.shot.bad";
                return null;
            }
            if (!IsWeapon(r)) return null;
            var w = Info(gi, r);
            // With no weapon info the kind itself is refused; otherwise the info's own refusal key
            // is passed on.
            if (w == null || w.Refusal != null) return w == null ? "own.refuse.kind" : w.Refusal;
            var c = Caliber(r);
            // A caliber override must be a known caliber that has vanilla ammo types.
            if (c != null && (!WeaponKinds.IsCaliber(c) || WeaponCatalog.Of(gi).VanillaTypes(c).Count == 0)) return "wpn.refuse.caliber";
            var types = EffectiveTypes(gi, p, r);
            if (types.Count == 0) return "wpn.ammo.min";
            var cal2 = EffectiveCaliber(gi, r);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in types) {
                // Without a project, own ammo entries cannot be resolved and are skipped instead
                // of failing.
                if (t.OwnId != null && p == null) continue;
                // Types must be unique, so an own "Expanding" ammo next to the vanilla "Expanding"
                // fails on the second entry.
                if (t.Type == null || !seen.Add(t.Type)) return "err.E54.title";
                if (t.OwnId != null) { var pat = p.FindRecord(t.OwnId);
                    // Own ammo must exist in the project and share the weapon's effective caliber.
                    if (pat != null && EffectiveCaliber(gi, new OwnRecord(pat)) == cal2) continue; return "err.E54.title"; }
                // A vanilla type needs both a vanilla pair and a projectile.
                if (t.Vanilla == null || string.IsNullOrEmpty(t.Projectile)) return "err.E54.title";
            }
            var offered = Offered(gi, w);
            var builtSlots = new HashSet<string>(StringComparer.Ordinal);
            var bi = Builtins(r);
            if (bi.Count > 16) return "err.E53.title";
            foreach (var b in bi) {
                var e = Find(offered, b.Attach, b.Socket);
                // Each built-in must match an offered attachment and socket, keep the offered
                // slot, use one of the built-in slots, and hold its slot alone.
                if (e == null || e.Slot != b.Slot || Array.IndexOf(WeaponKinds.BuiltinSlots, b.Slot) < 0 || !builtSlots.Add(b.Slot)) return "err.E53.title";
            }
            var mm = MagMode(r);
            // A game magazine must be one of Magazines, so neither twin nor the current one; own
            // mode needs the weapon's own magazine offered and not twin.
            if (mm == "game") { if (!w.HasMag || Find(Magazines(gi, w), MagGame(r), null) == null) return "err.E53.title"; }
            else if (mm == "own") { if (!w.HasMag) return "err.E53.title"; var e = Find(offered, w.Mag.Key, null); if (e == null || e.Twin) return "err.E53.title"; }
            var pre = PreUpgrades(r);
            if (pre.Count > 0) {
                if (pre.Count > 16) return "wpn.preupg.bad";
                foreach (var s in pre) if (!w.Tree.Contains(s)) return "wpn.preupg.bad";
                string blocked; var cl = PreClosure(gi, w, pre, out blocked);
                // For example, picking only U1 when U1 requires U2 gives a closure of two, so the
                // counts differ and the choice is refused; every requirement must be picked
                // explicitly.
                if (blocked != null || cl.Count != pre.Count) return "wpn.preupg.bad";
                if (PreSlotClash(gi, w, r, pre) != null) return "wpn.preupg.slot";                                      // there are never two attachments on one slot
            }
            return null;
        }

        // ---------- upgrade attachments with their own slots ----------
        public static List<string[]> UpgradeAttachments(GameIndex gi, WeaponInfo w, string sid) {
            var outL = new List<string[]>();
            var up = gi.Get(w.Setup.Layer, "UpgradePrototypes", sid) ?? gi.Get("base", "UpgradePrototypes", sid);
            foreach (var e in WeaponKinds.Kids(WeaponKinds.Tree(gi, up), "AttachPrototypeSIDs")) {
                // An entry can hold the sid as its value or in a nested AttachPrototypeSID leaf.
                var a = e.Value ?? e.Leaf("AttachPrototypeSID"); if (string.IsNullOrEmpty(a) || a == "empty") continue;
                var p = WeaponKinds.Find(gi, w.Setup.Layer, "ItemPrototypes", a);
                var pt = WeaponKinds.Tree(gi, p); var sl = pt == null ? null : WeaponKinds.Short(pt.Leaf("Slot"));
                // Each result is a pair {attachment, slot}; attachments whose slot cannot be
                // resolved are dropped.
                if (sl != null) outL.Add(new[] { a, sl });
            }
            return outL;
        }
        // Build refusal: an attachment of a preinstalled upgrade lands on a slot already held by another attachment → { upgrade, held, slot }.
        public static string[] PreSlotClash(GameIndex gi, WeaponInfo w, OwnRecord r, IList<string> pre) {
            if (w == null || pre == null || pre.Count == 0) return null;
            var occ = new Dictionary<string, string>(StringComparer.Ordinal);
            var offered = Offered(gi, w);
            foreach (var b in Builtins(r)) {
                // A built-in with no slot is stored under an empty key, and a later built-in on
                // the same slot overwrites an earlier one.
                occ[b.Slot ?? ""] = b.Attach;
                // A gated built-in also occupies the PlankScope slot with its rail partner.
                var pn = RailPartner(gi, Find(offered, b.Attach, b.Socket)); if (pn != null) occ["PlankScope"] = pn.Attach;
            }
            // Own-magazine mode stores the text "own" rather than an attachment sid.
            if (MagMode(r) != "base") occ["Magazine"] = MagMode(r) == "game" ? MagGame(r) : "own";
            foreach (var id in pre) foreach (var a in UpgradeAttachments(gi, w, id)) {
                // Landing on a slot that already holds the same attachment is allowed; the first
                // clash found is returned.
                string held; if (occ.TryGetValue(a[1], out held) && held != a[0]) return new[] { id, held, a[1] };
            }
            return null;
        }
    }
}
