/*
 * Checks a planned record set against numbered rules and appends one readable message per breach
 * to the caller's list, without throwing. Verify groups the plan's own roots by group, checks
 * every ammo plan before any weapon plan, and then scans the world's ammo-type additions. Weapon
 * compares each weapon's item and setup patches with its donor's game data. It reads patched
 * containers where the plan writes them and the base containers where it does not. All lookups go
 * through the GameIndex, and the shared pairs map remembers which planned ammo first claimed each
 * caliber and kind.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records
{
    public static class WeaponCheck
    {
        /// <summary>
        /// Returns the first kid with exactly this name; a null node or a leaf node yields null.
        /// </summary>
        private static PatchNode Child(PatchNode n, string name)
        {
            return n == null || n.Kids == null ? null : n.Kids.Find(k => k.Name == name);
        }

        /// <summary>
        /// Only a leaf child gives a value; a container of that name counts as absent, so callers
        /// comparing the result see null.
        /// </summary>
        private static string Leaf(PatchNode n, string name)
        {
            PatchNode c = Child(n, name);
            return c == null || c.Kids != null ? null : c.Value;
        }

        /// <summary>
        /// Returns the list a check should read. That is the patch's own container when it writes
        /// one (empty if it has no kids), else the basis record's entries in stated order,
        /// converted through WeaponWriter.Copy, so an untouched list is checked as the game has it.
        /// </summary>
        private static List<PatchNode> Elements(PatchNode root, CfgNode basis, string name)
        {
            PatchNode c = Child(root, name);
            if (c != null)
                return c.Kids ?? new List<PatchNode>();
            List<PatchNode> r = new List<PatchNode>();
            foreach (CfgNode k in WeaponKinds.Kids(basis, name))
                r.Add(WeaponWriter.Copy(k, null));
            return r;
        }

        public static void Verify(RecordPlan plan, GameIndex gi, List<string> problems)
        {
            // Maps each group to its planned roots; group names compare exactly, while root names
            // ignore case, so "Foo" and "foo" count as one root.
            Dictionary<string, System.Collections.Generic.HashSet<string>> own = new Dictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.Ordinal);
            foreach (OwnPlannedRoot o in plan.Roots)
            {
                System.Collections.Generic.HashSet<string> set;
                if (!own.TryGetValue(o.Group, out set))
                {
                    set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    own[o.Group] = set;
                }
                set.Add(o.Root);
            }
            // Maps a caliber-and-kind pair key to the SID of the planned ammo that claimed it
            // first.
            Dictionary<string, string> pairs = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // Ammo plans fill pairs in plan order, so a later plan with the same pair is reported
            // against the earlier one.
            foreach (WeaponPlanned w in plan.Weapons)
                if (w.Class == "ammo")
                    Ammo(w, plan, gi, pairs, problems);
            foreach (WeaponPlanned w in plan.Weapons)
                if (w.Class == "weapon")
                    Weapon(w, plan, gi, own, pairs, problems);
            foreach (ElemBlock b in plan.World.Blocks)
            {
                if (b.Kind != "ammo-types")
                    continue;
                // The addition must land on an existing game record outside an edition, with one
                // written child per planned element. Failing either gives rule 17, and the
                // duplicate scan below still runs.
                Record g = gi.Get(b.Layer, b.Group, b.Root);
                if (g == null || Packs.IsEdition(g.Layer) || b.Children.Count != b.Elems.Count)
                    problems.Add("rule 17: the ammo addition to " + b.Root + " is not on a game setup of " + b.Layer);
                // A row without AmmoType counts as the empty kind, so two such rows also report
                // rule 18.
                System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                foreach (PatchNode e in b.Children)
                {
                    string t = WeaponKinds.Short(Leaf(e, "AmmoType"));
                    if (!seen.Add(t ?? ""))
                        problems.Add("rule 18: " + b.Root + " gets the kind " + t + " twice");
                }
            }
        }

        /// <summary>
        /// No test returns early, so one ammo plan can yield several messages.
        /// </summary>
        private static void Ammo(WeaponPlanned w, RecordPlan plan, GameIndex gi, Dictionary<string, string> pairs, List<string> problems)
        {
            string key = WeaponCatalog.PairKey(w.Caliber, w.AmmoType);
            WeaponCatalog cat = WeaponCatalog.Of(gi);
            if (!WeaponKinds.IsCaliber(w.Caliber) || !WeaponKinds.IsType(w.AmmoType))
                problems.Add("rule 13: " + w.Sid + " has no allowed caliber and kind");
            // A pair is free only when neither the game catalog nor an earlier ammo plan holds it;
            // the first planned claimant is kept and later ones are reported naming it.
            if (cat.Pairs.ContainsKey(key))
                problems.Add("rule 14: " + w.Sid + " uses the game's pair " + key);
            if (pairs.ContainsKey(key))
                problems.Add("rule 14: " + w.Sid + " and " + pairs[key] + " use the same pair " + key);
            else
                pairs[key] = w.Sid;
            // A null or empty projectile is reported as well.
            if (string.IsNullOrEmpty(w.Projectile) || !cat.Projectiles(w.Caliber).Contains(w.Projectile))
                problems.Add("rule 13: " + w.Sid + " uses the projectile " + w.Projectile + " that is not one of " + w.Caliber);
            // Without an item patch n stays null, Leaf gives null, and the kind test below always
            // reports.
            PatchNode n = w.Item == null ? null : w.Item.Node;
            if (Leaf(n, "AmmoType") != WeaponKinds.TypePrefix + w.AmmoType)
                problems.Add("rule 13: " + w.Sid + " does not write its kind");
            // For this caliber the pellet count comes from the item tree after the patch is
            // applied, and ShotProjectile names the projectile that count requires.
            if (w.Caliber == "A012" && w.Item != null)
            {
                int frac = WeaponCatalog.Fraction(RecordCheck.Apply(w.Item.Base, w.Item.Node));
                if (w.Projectile != WeaponCatalog.ShotProjectile(frac))
                    problems.Add("rule 13: " + w.Sid + " fires " + w.Projectile + " with " + frac.ToString(System.Globalization.CultureInfo.InvariantCulture) + " pellets; buckshot needs P012, a slug needs P012F");
            }
            // Checked only when the patch writes AmmoPackCount; the text must parse as an
            // invariant integer in range, so "0", "256" and "12.5" are all reported.
            string pack = Leaf(n, "AmmoPackCount");
            int count;
            if (pack != null && !(int.TryParse(pack, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count) && count >= 1 && count <= WeaponKinds.MaxAmmoByte))
                problems.Add("rule 16: " + w.Sid + " packs outside 1…255");
            // Every patched ammo setup must resolve in the index to a record whose layer is not an
            // edition.
            foreach (string a in w.AmmoSetups)
            {
                Record s = gi.Get(a);
                if (s == null || Packs.IsEdition(s.Layer))
                    problems.Add("rule 17: " + w.Sid + " patches " + a + ", which is not a game setup");
            }
        }

        private static void Weapon(WeaponPlanned w, RecordPlan plan, GameIndex gi, Dictionary<string, System.Collections.Generic.HashSet<string>> own, Dictionary<string, string> pairs, List<string> problems)
        {
            WeaponInfo info = w.Info;
            string sid = w.Sid;
            // Each fork must sit in the same pack as its base record and in the file NewRecords
            // derives from that pack, group and the plan's mod key. A base missing from the index
            // reports too.
            foreach (OwnPlannedRoot r in new OwnPlannedRoot[] { w.Item, w.Setup, w.Attr, w.Dmg, w.Mag })
            {
                if (r == null)
                    continue;
                Record pr = gi.Get(Packs.LayerOf(r.Pack), r.Group, r.RefKey);
                if (pr == null || r.Pack != pr.Pack || r.File != NewRecords.NewFilePath(pr.Pack, pr.Group, plan.ModKey))
                    problems.Add("rule 17: " + r.Root + " is not in the folder of its base " + r.RefKey);
            }
            PatchNode item = w.Item.Node;
            string setup = Leaf(item, "GeneralWeaponSetup");
            // The item must name the planned setup fork, or name none when there is no fork; null
            // on both sides passes, and "(base)" in the message marks an absent reference.
            if ((w.Setup != null ? w.Setup.Root : null) != setup)
                problems.Add("rule 11: " + sid + " points at the setup " + (setup ?? "(base)"));
            string attr = Leaf(item, "PlayerWeaponAttributes");
            if ((w.Attr != null ? w.Attr.Root : null) != attr)
                problems.Add("rule 11: " + sid + " points at the attributes " + (attr ?? "(base)"));
            // An attributes fork without a damage fork always fails, since its
            // DefaultWeaponSettingsSID must equal the damage root.
            if (w.Attr != null && (w.Dmg == null || Leaf(w.Attr.Node, "DefaultWeaponSettingsSID") != w.Dmg.Root))
                problems.Add("rule 11: " + w.Attr.Root + " does not point at its own damage record");
            // Without a setup fork the lists are read from the game's own setup tree.
            CfgNode basis = w.Setup == null ? info.SetupTree : w.Setup.Base;
            PatchNode setupNode = w.Setup == null ? null : w.Setup.Node;
            List<PatchNode> compat = Elements(setupNode, basis, "CompatibleAttachments");
            List<PatchNode> builtins = Elements(setupNode, basis, "PreinstalledAttachmentsItemPrototypeSIDs");
            List<PatchNode> reloads = Elements(setupNode, basis, "WeaponReloadTimePerAttachment");
            System.Collections.Generic.HashSet<string> offered = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (WElem o in w.Offered)
                offered.Add(o.Key);
            // Attachment keys the game already fits on this model, in the same "attach@socket"
            // form as WElem.Key.
            System.Collections.Generic.HashSet<string> baseKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (CfgNode c in info.Compat)
                baseKeys.Add(c.Leaf("AttachPrototypeSID") + "@" + c.Leaf("Socket"));
            // Attachment SIDs here ignore case, while the offered and game key sets compare
            // exactly.
            System.Collections.Generic.HashSet<string> compatSids = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (PatchNode c in compat)
            {
                string attach = Leaf(c, "AttachPrototypeSID");
                string key = attach + "@" + Leaf(c, "Socket");
                compatSids.Add(attach ?? "");
                // A just-forked muzzle or magazine is named by the item only; the handling record is
                // written in the same package and need not be indexed yet (rules 11 and 12).
                bool own2 = attach != null && (attach == w.OwnMag || attach == w.OwnMuz);
                // A row must be offered by the plan or fitted by the game. Only rows outside the
                // game's list are looked up among item records, so an offered part still needs an
                // item record.
                if (!own2 && !offered.Contains(key) && !baseKeys.Contains(key))
                    problems.Add("rule 11: " + sid + " fits " + attach + " that the game does not fit on this model");
                if (!own2 && !baseKeys.Contains(key) && WeaponKinds.Find(gi, info.Setup.Layer, WeaponKinds.Items, attach) == null)
                    problems.Add("rule 5: " + sid + " fits " + attach + ", which is not a record of ItemPrototypes");
            }
            System.Collections.Generic.Dictionary<string, string> slots = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            int mags = 0;
            foreach (PatchNode b in builtins)
            {
                string attach = Leaf(b, "AttachSID");
                // A built-in passes when the compatible list names it or, for a weapon with a
                // setup tree, the donor already builds it in.
                if (!compatSids.Contains(attach ?? "") && (info.SetupTree == null || !FromDonor(info, attach)))
                    problems.Add("rule 11: " + sid + " builds in " + attach + " that is not in its compatible list");
                // The own magazine is taken as Magazine without a lookup. The own muzzle is read
                // through its donor muzzle, and other parts through their item's Slot leaf. A part
                // that resolves to no tree gets a null slot and skips the uniqueness test.
                string slot;
                if (attach != null && attach == w.OwnMag)
                    slot = "Magazine";
                else
                {
                    Record model = WeaponKinds.Find(gi, info.Setup.Layer, WeaponKinds.Items, attach != null && attach == w.OwnMuz ? w.DonorMuz : attach);
                    CfgNode tree = WeaponKinds.Tree(gi, model);
                    slot = tree == null ? null : WeaponKinds.Short(tree.Leaf("Slot"));
                }
                if (slot == "Magazine")
                    mags++;
                // Each slot except None holds one part; with Scope parts A then B, the message
                // ends "Scope: A, B".
                if (slot != null && slot != "None")
                {
                    string prior;
                    if (slots.TryGetValue(slot, out prior))
                        problems.Add("rule 11: " + sid + " builds in two parts for the slot " + slot + ": " + prior + ", " + attach);
                    else
                        slots[slot] = attach;
                }
            }
            // When the model has a magazine, zero built-in magazines and two both fail.
            if (info.HasMag && mags != 1)
                problems.Add("rule 11: " + sid + " needs exactly one built-in magazine (" + mags + ")");
            // Each planned built-in must appear by exact AttachSID in the written list, and one
            // with a rail partner needs some built-in in the PlankScope slot.
            foreach (WElem b in w.Builtins)
            {
                if (IndexOf(builtins, "AttachSID", b.Attach) < 0)
                    problems.Add("rule 11: " + sid + " misses the built-in " + b.Attach);
                WElem rail = WeaponSpec.RailPartner(gi, b);
                if (rail != null && !slots.ContainsKey("PlankScope"))
                    problems.Add("rule 11: " + sid + " misses the rail " + rail.Attach + " for " + b.Attach);
            }
            if (w.OwnMag != null)
            {
                // Compatible and built in are always required; a reload row is required only when
                // the setup has one for the game's magazine.
                if (!compatSids.Contains(w.OwnMag) || IndexOf(builtins, "AttachSID", w.OwnMag) < 0 || (IndexOf(reloads, "AttachPrototypeSID", info.Mag.Key) >= 0 && IndexOf(reloads, "AttachPrototypeSID", w.OwnMag) < 0))
                    problems.Add("rule 12: the own magazine " + w.OwnMag + " is not compatible, built in and reloadable");
                // Capacity is read after applying the magazine patch to its base; with no magazine
                // fork there is no value and the count is reported.
                CfgNode cap = w.Mag == null ? null : RecordCheck.Apply(w.Mag.Base, w.Mag.Node).Find("Magazine", "MaxAmmo");
                int c;
                if (cap == null || !int.TryParse(cap.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out c) || c < 1 || c > WeaponKinds.MaxAmmoByte)
                    problems.Add("rule 12: the own magazine " + w.OwnMag + " holds a count outside 1…255");
                // Forking a twin magazine is reported whatever its capacity.
                CfgNode twin = info.MagTree.Find("Magazine", "IsTwinMagazine");
                if (twin != null && string.Equals(twin.Value, "true", StringComparison.OrdinalIgnoreCase))
                    problems.Add("rule 12: " + sid + " forks a twin magazine");
            }
            if (setupNode != null)
            {
                string max = Leaf(setupNode, "MaxAmmo");
                int v;
                // As with pack counts, only a written MaxAmmo is checked, against the same 1 to
                // 255 range.
                if (max != null && !(int.TryParse(max, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 1 && v <= WeaponKinds.MaxAmmoByte))
                    problems.Add("rule 16: " + sid + " has MaxAmmo outside 1…255");
                // A patched caliber wins; otherwise the donor's caliber is checked.
                string cal = WeaponKinds.Short(Leaf(setupNode, "AmmoCaliber")) ?? info.Caliber;
                if (!WeaponKinds.IsCaliber(cal))
                    problems.Add("rule 13: " + sid + " uses the caliber " + cal);
                PatchNode types = Child(setupNode, "AmmoTypeProjectiles");
                // Kinds are checked when the setup lists them or changes caliber; a changed
                // caliber without a list reads zero rows and reports rule 13.
                if (types != null || Leaf(setupNode, "AmmoCaliber") != null)
                    CheckTypes(w, types, cal, plan, gi, problems);
                PatchNode ups = Child(setupNode, "UpgradePrototypeSIDs");
                List<PatchNode> uk = ups == null || ups.Kids == null ? new List<PatchNode>() : ups.Kids;
                foreach (PatchNode u in uk)
                {
                    System.Collections.Generic.HashSet<string> mine;
                    // An upgrade is known when the plan creates it in UpgradePrototypes, ignoring
                    // case, or the index has it in the base layer or the setup's layer; a null
                    // value is looked up as "".
                    if (!(own.TryGetValue("UpgradePrototypes", out mine) && mine.Contains(u.Value ?? "")) && gi.Get("base", "UpgradePrototypes", u.Value ?? "") == null && gi.Get(info.Setup.Layer, "UpgradePrototypes", u.Value ?? "") == null)
                        problems.Add("rule 5: " + sid + " lists the upgrade " + u.Value + ", which is not a record of UpgradePrototypes");
                }
            }
            if (w.PreUpgrades.Count > 0)
            {
                string gap;
                // The chosen upgrades must already be closed: no gap, a closure of the same size
                // (so nothing is added), and every upgrade inside the weapon's tree.
                List<string> got = WeaponSpec.PreClosure(gi, info, w.PreUpgrades, out gap);
                if (gap != null || got.Count != w.PreUpgrades.Count || w.PreUpgrades.Exists(s => !info.Tree.Contains(s)))
                    problems.Add("rule 15: the pre-fitted upgrades of " + sid + " are not a closed part of its tree");
                PatchNode pre = Child(item, "PreinstalledUpgrades");
                // The item must write exactly as many entries; their contents are not compared
                // here.
                if (pre == null || pre.Kids == null || pre.Kids.Count != w.PreUpgrades.Count)
                    problems.Add("rule 15: " + sid + " does not write its pre-fitted upgrades");
                foreach (string t in w.PreUpgrades)
                {
                    // Each m pairs an attachment SID with its slot. A non-magazine slot conflicts
                    // only with a different built-in not inherited from the donor. Since && binds
                    // before ||, any magazine conflicts whenever an own or game magazine is
                    // chosen.
                    foreach (string[] m in WeaponSpec.UpgradeAttachments(gi, info, t))
                    {
                        string prior;
                        if (m[1] != "Magazine" && slots.TryGetValue(m[1], out prior) && prior != m[0] && !FromDonor(info, prior))
                            problems.Add("rule 15: the pre-fitted upgrade " + t + " of " + sid + " mounts " + m[0] + " in the slot " + m[1] + ", which already holds the built-in " + prior);
                        else if (m[1] == "Magazine" && w.OwnMag != null || m[1] == "Magazine" && w.GameMag != null)
                            problems.Add("rule 15: the pre-fitted upgrade " + t + " of " + sid + " mounts the magazine " + m[0] + " next to the chosen magazine");
                    }
                }
            }
        }

        /// <summary>
        /// True when the donor's preinstalled list names this AttachSID, compared exactly.
        /// </summary>
        private static bool FromDonor(WeaponInfo info, string attach)
        {
            foreach (CfgNode k in info.Preinstalled)
                if (k.Leaf("AttachSID") == attach)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first position whose leaf equals value exactly, or -1 when none does.
        /// </summary>
        private static int IndexOf(List<PatchNode> list, string leaf, string value)
        {
            for (int i = 0; i < list.Count; i++)
                if (Leaf(list[i], leaf) == value)
                    return i;
            return -1;
        }

        /// <summary>
        /// Checks each kind row a setup lists for its caliber against the catalog and the plan's
        /// ammo records.
        /// </summary>
        private static void CheckTypes(WeaponPlanned w, PatchNode types, string cal, RecordPlan plan, GameIndex gi, List<string> problems)
        {
            WeaponCatalog cat = WeaponCatalog.Of(gi);
            List<string> projs = cat.Projectiles(cal);
            System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            List<PatchNode> rows = types == null || types.Kids == null ? new List<PatchNode>() : types.Kids;
            if (rows.Count == 0)
                problems.Add("rule 13: " + w.Sid + " lists no ammo kind");
            foreach (PatchNode row in rows)
            {
                string t = WeaponKinds.Short(Leaf(row, "AmmoType"));
                string proj = Leaf(row, "ProjectilePrototypeSID");
                // A row without a kind takes the same message as a repeat, and the remaining tests
                // skip that row.
                if (t == null || !seen.Add(t))
                {
                    problems.Add("rule 13: " + w.Sid + " lists the kind " + t + " twice");
                    continue;
                }
                bool has = cat.Pairs.ContainsKey(WeaponCatalog.PairKey(cal, t));
                bool ownp = plan.Weapons.Exists(x => x.Class == "ammo" && x.Caliber == cal && x.AmmoType == t);
                // Exactly one source must supply the pair, the game catalog or a planned ammo
                // record. For A762/ArmorPiercing held by both the message says "two"; held by
                // neither, "no".
                if (has == ownp)
                    problems.Add("rule 13: " + w.Sid + " lists " + cal + "/" + t + ", which has " + (has ? "two" : "no") + " ammo records");
                // The row's projectile must be among the catalog's projectiles for this caliber; a
                // missing one is reported.
                if (proj == null || !projs.Contains(proj))
                    problems.Add("rule 13: " + w.Sid + " uses the projectile " + proj + " for " + cal);
            }
        }
    }
}
