using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// Writes one own weapon / ammo record: the item and the forks of the game's
    /// records it draws on — mag, setup, player attributes and player damage — each
    /// written as a mod-owned copy of its donor.
    /// </summary>
    public static class WeaponWriter
    {
        public const string AmmoBlockKind = "ammo-types";

        static ZmsException Fail(string what)
        {
            return new ZmsException("E21", "self-check weapon: " + what);
        }

        /// <summary>Every gate mechanism of the record, removals aside, must not have
        /// failed — a failed one refuses the record.</summary>
        static void Gates(GameIndex gi, OwnRecord rec, string label)
        {
            // With no index the view is null, and State is still asked.
            var gv = gi == null ? null : gi.GateView;
            foreach (var mech in Proof.WeaponGates.MechanismsOf(rec))
            {
                // Removal mechanisms are skipped. The prefix check is ordinal, so the case must
                // match exactly.
                if (!mech.StartsWith("removal:", StringComparison.Ordinal)
                    && Proof.WeaponGates.State(gv, mech) == Proof.GateState.Failed)
                    throw new ZmsException("E36", mech + ": " + label);
            }
        }

        /// <summary>Lift one of the program's own refusal REASON keys into its
        /// dialog-worded record code — a correct refusal must not look like a bug.</summary>
        static void Refuse(string why, string label)
        {
            // A null reason means no refusal. Every non-null reason throws.
            if (why == null) return;
            switch (why)
            {
                case "err.E52.title": throw new ZmsException("E52", label);
                case "err.E53.title": throw new ZmsException("E53", label);
                case "err.E54.title": throw new ZmsException("E54", label);
                // These four keys are correct refusals, shown as E41 with the key kept in the
                // message.
                case "own.refuse.template":
                case "ammo.refuse.special":
                case "own.refuse.kind":
                case "wpn.refuse.caliber": throw new ZmsException("E41", why + ": " + label);
                // An unknown key is treated as a self-check failure.
                default: throw Fail(label + ": " + why);
            }
        }

        // ---------------------------------------------------------- node building

        /// <summary>An independent planning copy of a parsed node.</summary>
        public static PatchNode Copy(CfgNode n, string name)
        {
            // A null name keeps the source node's name; children always keep theirs.
            var p = new PatchNode { Name = name ?? n.Name };
            // A node with no child list is a leaf, and a null value becomes "". An empty child
            // list still makes a group.
            if (n.Kids == null) { p.Value = n.Value ?? ""; return p; }
            p.Kids = new List<PatchNode>();
            foreach (var k in n.Kids) p.Kids.Add(Copy(k, null));
            return p;
        }

        static PatchNode L(string name, string value) { return new PatchNode { Name = name, Value = value }; }

        static PatchNode S(string name, params PatchNode[] kids)
        {
            return new PatchNode { Name = name, Kids = new List<PatchNode>(kids) };
        }

        /// <summary>An array-shaped list (bskipref), its elements renamed to their
        /// indices.</summary>
        static PatchNode Arr(string name, IList<PatchNode> elems)
        {
            // The passed elements are renamed in place: three "[x]" nodes become "[0]", "[1]" and
            // "[2]".
            var n = new PatchNode { Name = name, Kids = new List<PatchNode>(), Braces = "bskipref" };
            for (int i = 0; i < elems.Count; i++)
            {
                var e = elems[i];
                e.Name = "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                n.Kids.Add(e);
            }
            return n;
        }

        /// <summary>Set a leaf in place — order preserved; a missing leaf is appended.</summary>
        static void SetLeaf(PatchNode n, string name, string value)
        {
            // Only a leaf matches; a group of the same name is passed over, and the first matching
            // leaf is changed.
            foreach (var k in n.Kids)
                if (k.Name == name && k.Kids == null) { k.Value = value; return; }
            n.Kids.Add(L(name, value));
        }

        static string Leaf(PatchNode n, string name)
        {
            // Gives null for a null node, a leaf node, or no matching leaf.
            var k = n == null || n.Kids == null ? null : n.Kids.Find(x => x.Name == name && x.Kids == null);
            return k != null ? k.Value : null;
        }

        static void Flat(PatchNode n, string path, Dictionary<string, string> into)
        {
            // Paths join names under the given root: "/PreinstalledUpgrades/[0]". A repeated path
            // keeps its last value.
            if (n.Kids == null) { into[path] = n.Value ?? ""; return; }
            foreach (var k in n.Kids) Flat(k, path + "/" + k.Name, into);
        }

        // ---------------------------------------------------------- a half-record's fork

        /// <summary>
        /// One of the game's records the weapon needs as its own copy — the mag, the
        /// setup, the player attributes or damage. <paramref name="wholes"/> are nodes
        /// written whole; <paramref name="grow"/> names the root-level lists the fork
        /// extends and how.
        /// </summary>
        public static OwnPlannedRoot Fork(Project p, GameIndex gi, OwnRecord rec, string role,
            string forkSid, Record donorRec, CfgNode donorTree,
            Dictionary<string, string> overrides, Dictionary<string, PatchNode> wholes,
            Dictionary<string, string> grow, bool item, string label)
        {
            // the project's own edits on the donor carry over, unless drawn here or
            // inside a whole node
            var own = NewRecords.OwnEditsOn(p, gi, donorRec.Pack, donorRec.Group, donorRec.Key);
            // The project's own edits on the donor are kept unless this fork draws the same path,
            // or the path lies inside a whole node: an edit on "CompatibleAttachments/[2]/Socket"
            // is dropped when "CompatibleAttachments" is written whole. This adds to the caller's
            // overrides dictionary.
            foreach (var e in own)
                if (!overrides.ContainsKey(e.PathText) && !wholes.ContainsKey(e.PathText.Split('/')[0]))
                    overrides[e.PathText] = ValueLexer.Render(e.Kind, e.NumericValue());
            // The fork is written as a new file, placed by the donor's pack and group and the mod
            // key.
            string file = NewRecords.NewFilePath(donorRec.Pack, donorRec.Group, p.ModKey);
            var pl = new OwnPlannedRoot
            {
                RecordId = rec.Id,
                Role = role,
                File = file,
                Pack = donorRec.Pack,
                Group = donorRec.Group,
                Root = forkSid,
                RefKey = donorRec.Key,
                RefUrl = NewRecords.RefUrl(file, donorRec.Pack, donorRec.Group),
                DonorPack = donorRec.Pack,
                Donor = donorTree,
                Base = NewRecords.Patched(donorTree, own),
            };
            foreach (var g in grow) pl.Grown[g.Key] = g.Value;
            // Built last, because Build reads Root, RefUrl, RefKey, Donor and Base from the
            // planned root and fills its Expected and RewrittenArrays.
            pl.Node = Build(pl, overrides, wholes, item, label);
            return pl;
        }

        static PatchNode Build(OwnPlannedRoot r, Dictionary<string, string> overrides,
            Dictionary<string, PatchNode> wholes, bool item, string label)
        {
            // SID values are the record's identity — the writer owns them
            foreach (string banned in new[] { "SID", "LocalizationSID" })
                if (overrides.ContainsKey(banned) || wholes.ContainsKey(banned))
                    throw NewRecords.Fail("3", label + ": " + banned + " cannot be set");
            var nd = new PatchNode
            {
                Name = r.Root,
                Kids = new List<PatchNode>(),
                Braces = NewRecords.Braces(r.RefUrl, r.RefKey),
            };
            // SID always comes first. Expected keys start with "/".
            nd.Kids.Add(L("SID", r.Root));
            r.Expected["/SID"] = r.Root;
            if (item)
            {
                // an item carries its own LocalizationSID
                nd.Kids.Add(L("LocalizationSID", r.Root));
                r.Expected["/LocalizationSID"] = r.Root;
            }
            // written in the donor's own order, each top-level name the mod drew; a
            // whole node the donor lacks is appended after
            var order = new List<string>();
            foreach (var k in overrides.Keys)
            {
                string top = k.Split('/')[0];
                if (!order.Contains(top)) order.Add(top);
            }
            foreach (string k in wholes.Keys) if (!order.Contains(k)) order.Add(k);
            var done = new HashSet<string>(StringComparer.Ordinal);
            // The donor's order decides the output order. Donor names that nothing drew are not
            // written at all, and SID and LocalizationSID are skipped because they were already
            // written first.
            foreach (var kid in r.Donor.Kids ?? new List<CfgNode>())
            {
                if (!order.Contains(kid.Name) || kid.Name == "SID" || kid.Name == "LocalizationSID")
                    continue;
                // Only the first of a repeated donor name is written.
                if (!done.Add(kid.Name)) continue; // a repeated name; the first holds it
                PatchNode lone;
                // A whole node wins over any override under the same top-level name.
                if (wholes.TryGetValue(kid.Name, out lone)) { AddWhole(r, nd, lone); continue; }
                var bk = r.Base.Child(kid.Name);
                // A donor leaf takes only an exact override key. A deeper path such as "X/Y" under
                // a leaf X finds no value and throws.
                if (kid.Kids == null)
                {
                    string v;
                    if (!overrides.TryGetValue(kid.Name, out v))
                        throw NewRecords.Fail("field", label + ": " + kid.Name + " is a value, not a group");
                    nd.Kids.Add(L(kid.Name, v));
                    r.Expected["/" + kid.Name] = v;
                    continue;
                }
                // A group is rebuilt from the base, so edits carry over, falling back to the
                // donor. An array-shaped group counts as rewritten.
                bool arr = NewRecords.IsArray(kid);
                if (arr) r.RewrittenArrays.Add(kid.Name);
                nd.Kids.Add(NewRecords.Whole(bk ?? kid, kid.Name, overrides, null, arr, r.Expected));
            }
            // Names still left are whole nodes the donor lacks, and they are appended. An override
            // whose top name the donor lacks throws here.
            foreach (string g in order)
            {
                if (done.Contains(g)) continue;
                PatchNode lone;
                if (wholes.TryGetValue(g, out lone)) { AddWhole(r, nd, lone); done.Add(g); continue; }
                throw NewRecords.Fail("field", label + ": the base has no " + g);
            }
            return nd;
        }

        /// <summary>Add a whole node: an array-shaped one counts as a rewritten array,
        /// and every leaf inside it becomes an expected value.</summary>
        static void AddWhole(OwnPlannedRoot r, PatchNode node, PatchNode whole)
        {
            node.Kids.Add(whole);
            if (whole.Kids != null)
            {
                // Braces may hold several flags separated by ';'.
                var b = (whole.Braces ?? "").Split(';');
                if (Array.IndexOf(b, "bskipref") >= 0 && !r.RewrittenArrays.Contains(whole.Name))
                    r.RewrittenArrays.Add(whole.Name);
            }
            Flat(whole, "/" + whole.Name, r.Expected);
        }

        // ---------------------------------------------------------- the weapon

        static string ForkSid(OwnRecord rec, string key)
        {
            // A SID stored on the record's fork wins; otherwise one is derived from the record SID
            // and the key.
            var f = rec.Fork(key);
            string s = f == null ? null : f.Str("sid");
            return string.IsNullOrEmpty(s) ? WeaponKinds.ForkSid(rec.Sid, key) : s;
        }

        /// <summary>The record's drawn values for one part, as written into that
        /// part's literals.</summary>
        static Dictionary<string, string> FieldOverrides(OwnRecord rec, string part,
            CfgNode tree, string label)
        {
            var o = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in rec.Fields)
                if (f.Rec == part) o[f.PathText] = NewRecords.Literal(f, tree, label);
            return o;
        }

        static int IndexOfAttach(List<PatchNode> list, string leaf, string attach)
        {
            for (int i = 0; i < list.Count; i++)
                if (Leaf(list[i], leaf) == attach) return i;
            return -1;
        }

        /// <summary>Plan one own weapon: its own mag when the record keeps one, its
        /// setup when it needs one, its player records when it draws their damage, and
        /// its item.</summary>
        public static bool PlanWeapon(RecordPlan plan, Project p, GameIndex gi, OwnRecord rec,
            Record donorRec, CfgNode donor, string label)
        {
            var info = WeaponInfo.Of(gi, donorRec);
            // Refuse throws for every non-null reason, so past this point info is never null.
            if (info == null || info.Refusal != null)
                Refuse(info == null ? "own.refuse.kind" : info.Refusal, label);
            Refuse(WeaponSpec.Problem(gi, p, rec), label);
            Gates(gi, rec, label);
            bool dlc = info.DlcOnly(gi);
            bool extends;
            var ownUpg = WeaponSpec.OwnUpgrades(p, info, rec.Id, out extends);
            string mag = WeaponSpec.MagMode(rec);
            // Uses a non-short-circuit OR: the setup is forked when the spec needs one or when own
            // upgrades extend its list.
            bool setupOwn = WeaponSpec.NeedsSetup(rec) | extends;
            bool playerDraws = rec.HasFieldsFor("playerDmg");

            var pm = new WeaponPlanned
            {
                RecordId = rec.Id,
                Class = "weapon",
                Sid = rec.Sid,
                Info = info,
                DonorCaliber = info.Caliber,
                Caliber = WeaponSpec.EffectiveCaliber(gi, rec),
            };
            // an imported model not yet prepared waits; a prepared one notes the
            // donor's muzzle, and a model magazine goes unused without an own mag
            Import3d.ModelCfg model = null;
            // A model asset that is not yet prepared puts the record in the pending list, and
            // planning goes on without a model.
            if (rec.ModelAssetId != null && !plan.Models.TryGetValue(rec.Id, out model))
                plan.ModelsPending.Add(rec.Id);
            if (model != null)
            {
                pm.Model = model;
                var dm = WeaponModelPlan.DonorMuzzle(gi, info);
                if (dm != null) { pm.DonorMuz = dm.Key; pm.DonorMuzRec = dm; }
                // A model magazine is only used by an own mag.
                if (model.HasMagazine && mag != "own")
                    pm.ModelNotes.Add("wmodel.parts.magunused");
            }
            pm.Offered.AddRange(WeaponSpec.Offered(gi, info));
            pm.Types.AddRange(WeaponSpec.EffectiveTypes(gi, p, rec));
            pm.PreUpgrades.AddRange(WeaponSpec.PreUpgrades(rec));
            plan.WeaponBases.Add(donorRec.Ref);

            var forked = new List<OwnPlannedRoot>();
            OwnPlannedRoot magR = null;
            if (mag == "own")
            {
                var md = FieldOverrides(rec, "mag", info.MagTree, label);
                // An own mag always writes MaxAmmo. It takes the donor mag's value, else MagCount.
                if (!md.ContainsKey("Magazine/MaxAmmo"))
                {
                    var ma = info.MagTree.Find(new[] { "Magazine", "MaxAmmo" });
                    md["Magazine/MaxAmmo"] = ma != null ? ma.Value : info.MagCount.ToString(CultureInfo.InvariantCulture);
                }
                // the model's magazine adds its own values before the fork
                if (model != null)
                    WeaponModelPlan.Magazine(model, rec.Sid, info.MagTree, md, pm.ModelNotes);
                magR = Fork(p, gi, rec, "mag", ForkSid(rec, "mag"), info.Mag, info.MagTree, md,
                    new Dictionary<string, PatchNode>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    false, label);
                pm.Mag = magR;
                pm.OwnMag = magR.Root;
                dlc |= WeaponKinds.DlcOnly(gi, info.Mag);
                plan.WeaponBases.Add(info.Mag.Ref);
            }
            OwnPlannedRoot setupR = null;
            if (setupOwn)
            {
                setupR = PlanSetup(plan, p, gi, rec, info, pm, mag, ownUpg, ref dlc, label);
                pm.Setup = setupR;
                plan.WeaponBases.Add(info.Setup.Ref);
            }
            OwnPlannedRoot attrR = null, dmgR = null;
            if (playerDraws)
            {
                // The damage fork's SID is fixed first, because the attribute fork points
                // DefaultWeaponSettingsSID at it.
                string dmgSid = ForkSid(rec, "playerDmg");
                var av = new Dictionary<string, string>(StringComparer.Ordinal) { { "DefaultWeaponSettingsSID", dmgSid } };
                attrR = Fork(p, gi, rec, "player", ForkSid(rec, "player"), info.Attr, info.AttrTree, av,
                    new Dictionary<string, PatchNode>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal), false, label);
                dmgR = Fork(p, gi, rec, "playerDmg", dmgSid, info.Dmg, info.DmgTree,
                    FieldOverrides(rec, "playerDmg", info.DmgTree, label),
                    new Dictionary<string, PatchNode>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal), false, label);
                pm.Attr = attrR;
                pm.Dmg = dmgR;
                plan.WeaponBases.Add(info.Attr.Ref);
                plan.WeaponBases.Add(info.Dmg.Ref);
            }
            var io = FieldOverrides(rec, "item", donor, label);
            // The item points at the forked setup and attribute records.
            if (setupR != null) io["GeneralWeaponSetup"] = setupR.Root;
            if (attrR != null) io["PlayerWeaponAttributes"] = attrR.Root;
            // the item names the drawn preinstalled upgrades
            var io_wholes = new Dictionary<string, PatchNode>(StringComparer.Ordinal);
            var io_grow = new Dictionary<string, string>(StringComparer.Ordinal);
            if (model != null)
                WeaponModelPlan.Item(model, rec.Sid, donor, io, io_wholes);
            // The "[x]" names are placeholders that Arr replaces with indices.
            if (pm.PreUpgrades.Count > 0) { 
            var preUpgrades = new List<PatchNode>();
            foreach (string u in pm.PreUpgrades) preUpgrades.Add(L("[x]", u));
            io_wholes["PreinstalledUpgrades"] = Arr("PreinstalledUpgrades", preUpgrades);
            io_grow["PreinstalledUpgrades"] = "any";
            }
            // The item keeps the record's own SID, and item=true adds a LocalizationSID equal to
            // it.
            var itemR = Fork(p, gi, rec, "item", rec.Sid, donorRec, donor, io, io_wholes, io_grow, true, label);
            pm.Item = itemR;
            // The item goes into Roots first, then mag, setup, attributes and damage. forked never
            // holds the item.
            plan.Roots.Add(itemR);
            foreach (var f in new[] { magR, setupR, attrR, dmgR })
                if (f != null) { plan.Roots.Add(f); forked.Add(f); }

            // the model's extra records
            if (model != null)
            {
                WeaponModelPlan.ExtraRoots(plan, p, gi, rec, info, pm, model, forked, label);
                // The donor muzzle's DLC status counts only when the model produced an own muzzle.
                if (pm.DonorMuzRec != null && pm.OwnMuz != null)
                    dlc |= WeaponKinds.DlcOnly(gi, pm.DonorMuzRec);
            }
            NewRecords.Written(plan, rec, donor, itemR, forked, label);
            plan.Weapons.Add(pm);
            // True when any record the weapon draws on is DLC-only.
            return dlc;
        }

        static OwnPlannedRoot PlanSetup(RecordPlan plan, Project p, GameIndex gi, OwnRecord rec,
            WeaponInfo w, WeaponPlanned pm, string magMode, List<string> ownUpg, ref bool dlc, string label)
        {
            var o = FieldOverrides(rec, "setup", w.SetupTree, label);
            var wholes = new Dictionary<string, PatchNode>(StringComparer.Ordinal);
            var grow = new Dictionary<string, string>(StringComparer.Ordinal);

            // the project's own edits on the donor setup
            var own = NewRecords.OwnEditsOn(p, gi, w.Setup.Pack, w.Setup.Group, w.Setup.Key);
            // The setup's lists are read with the project's own edits applied, so those edits
            // survive when a list is rewritten whole.
            var effective = NewRecords.Patched(w.SetupTree, own);

            string caliber = WeaponSpec.Caliber(rec);
            if (caliber != null) o["AmmoCaliber"] = "EAmmoCaliber::" + caliber;
            // The ammo-type list is rewritten whole from pm.Types whenever a caliber or ammo types
            // are drawn.
            if (caliber != null || WeaponSpec.AmmoTypes(rec) != null)
            {
                var tn = new List<PatchNode>();
                foreach (var t in pm.Types) tn.Add(S("[x]", L("AmmoType", "EAmmoType::" + t.Type),
                    L("ProjectilePrototypeSID", t.Projectile)));
                wholes["AmmoTypeProjectiles"] = Arr("AmmoTypeProjectiles", tn);
                grow["AmmoTypeProjectiles"] = "any";
            }

            // the offer list: the donor's own first, then the built-ins and their rail
            // partner the donor did not already list
            var ca = new List<PatchNode>();
            foreach (var d in WeaponKinds.Kids(effective, "CompatibleAttachments")) ca.Add(Copy(d, null));
            // The counts taken here let later steps tell whether the lists grew.
            int builtinsFrom = ca.Count;
            var have = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in ca) have.Add(Leaf(n, "AttachPrototypeSID") + "@" + Leaf(n, "Socket"));

            // the reload times per attachment, the donor's own first
            var rt = new List<PatchNode>();
            foreach (var d in WeaponKinds.Kids(effective, "WeaponReloadTimePerAttachment")) rt.Add(Copy(d, null));
            int reloadFrom = rt.Count;

            bool rail = false;
            foreach (var b in WeaponSpec.Builtins(rec))
            {
                var e = WeaponSpec.Find(pm.Offered, b.Attach, b.Socket);
                pm.Builtins.Add(e);
                dlc |= e.DlcOnly;
                if (have.Add(e.Key)) ca.Add(Copy(e.Node, null));
                var rp = WeaponSpec.RailPartner(gi, e);
                // Only the first rail partner found is used; later built-ins add none.
                if (rp != null && !rail)
                {
                    rail = true;
                    pm.Rails.Add(rp);
                    dlc |= rp.DlcOnly;
                    if (have.Add(rp.Key)) ca.Add(Copy(rp.Node, null));
                }
            }
            // the setup's mounted mag: the mod's own mag, offered like the donor's and
            // with its reload time, or a game mag with its own entry and reload time
            string mountedMag = null;
            if (magMode == "own")
            {
                // The own mag's offer entry is a copy of the donor mag's entry with only
                // AttachPrototypeSID swapped.
                var mp = Copy(WeaponSpec.Find(pm.Offered, w.Mag.Key, null).Node, null);
                SetLeaf(mp, "AttachPrototypeSID", pm.OwnMag);
                ca.Add(mp);
                mountedMag = pm.OwnMag;
                // At this point rt still holds only the donor's rows, so index mi is also the
                // row's index in the effective list read on the next line.
                int mi = IndexOfAttach(rt, "AttachPrototypeSID", w.Mag.Key);
                if (mi >= 0)
                {
                    var mr = Copy(WeaponKinds.Kids(effective, "WeaponReloadTimePerAttachment")[mi], null);
                    SetLeaf(mr, "AttachPrototypeSID", pm.OwnMag);
                    rt.Add(mr);
                }
            }
            else if (magMode == "game")
            {
                var mp = WeaponSpec.Find(WeaponSpec.Magazines(gi, w), WeaponSpec.MagGame(rec), null);
                pm.GameMag = mp.Attach;
                dlc |= mp.DlcOnly;
                if (have.Add(mp.Key)) ca.Add(Copy(mp.Node, null));
                mountedMag = mp.Attach;
                // a reload time not in the donor's list comes from the setup the mag
                // was taken from
                if (IndexOfAttach(rt, "AttachPrototypeSID", mp.Attach) < 0 && !mp.Donor)
                {
                    var from = gi.Get(mp.FromLayer, "WeaponData/WeaponGeneralSetupPrototypes", mp.FromSetup);
                    foreach (var t in WeaponKinds.Kids(WeaponKinds.Tree(gi, from), "WeaponReloadTimePerAttachment"))
                        if (t.Leaf("AttachPrototypeSID") == mp.Attach) { rt.Add(Copy(t, null)); break; }
                }
            }

            // the preinstalled loadout: the donor's rows, the mag row mounting the
            // chosen mag
            var pi = new List<PatchNode>();
            var donorPi = WeaponKinds.Kids(effective, "PreinstalledAttachmentsItemPrototypeSIDs");
            foreach (var d in donorPi) pi.Add(Copy(d, null));
            bool changed = false;
            // the mounted mag's row is hidden in the inventory
            if (mountedMag != null && w.MagIndex >= 0 && w.MagIndex < pi.Count)
            {
                SetLeaf(pi[w.MagIndex], "AttachSID", mountedMag);
                SetLeaf(pi[w.MagIndex], "bHiddenInInventory", "true");
                changed = true;
            }
            // each built-in and rail element replaces the donor's row of its slot,
            // else is appended as a hidden row unless already listed
            var dm = new List<WElem>(pm.Builtins); dm.AddRange(pm.Rails);
            foreach (var b in dm)
            {
                int row = -1;
                // Slots are matched against the donor's rows rather than the growing list. The mag
                // row is skipped so a built-in never takes over the mounted mag's row.
                for (int i = 0; i < donorPi.Count; i++)
                    if (i != w.MagIndex && WeaponSpec.SlotOfPreinstalled(gi, w.Setup,
                        donorPi[i]) == b.Slot) { row = i; break; }
                if (row >= 0)
                {
                    SetLeaf(pi[row], "AttachSID", b.Attach);
                    SetLeaf(pi[row], "bHiddenInInventory", "true");
                }
                else if (IndexOfAttach(pi, "AttachSID", b.Attach) < 0)
                    pi.Add(S("[x]", L("AttachSID", b.Attach), L("bHiddenInInventory", "true")));
                changed = true;
            }
            // the model's own parts join the offer list and the loadout, using the
            // mod's own mag when the record keeps one
            bool growCA = false, growPi = false;
            if (pm.Model != null)
                WeaponModelPlan.Setup(pm.Model, pm, effective, ca, pi,
                    magMode == "own" ? pm.OwnMag : null, wholes, grow, out growCA, out growPi);
            // The offer list is written whole only if it grew or the model grew it. An own mag
            // always adds a row, so an own mag always rewrites it.
            if (ca.Count != builtinsFrom || growCA) { wholes["CompatibleAttachments"] = Arr("CompatibleAttachments", ca); grow["CompatibleAttachments"] = "grow"; }
            if (changed || growPi) { wholes["PreinstalledAttachmentsItemPrototypeSIDs"] = Arr("PreinstalledAttachmentsItemPrototypeSIDs", pi); grow["PreinstalledAttachmentsItemPrototypeSIDs"] = "grow"; }
            // the reload time list is written whole when it grew
            if (rt.Count != reloadFrom)
            {
                wholes["WeaponReloadTimePerAttachment"] = Arr("WeaponReloadTimePerAttachment", rt);
                grow["WeaponReloadTimePerAttachment"] = "grow";
            }
            // the mod's own upgrades extend the setup's upgrade list, each once
            if (ownUpg.Count > 0)
            {
                var un = new List<PatchNode>();
                // Upgrade SIDs are compared without case, and donor entries come first. A null
                // donor value is kept as an empty entry.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in WeaponKinds.Kids(effective, "UpgradePrototypeSIDs"))
                { un.Add(L("[x]", d.Value ?? "")); seen.Add(d.Value ?? ""); }
                foreach (string u in ownUpg)
                    if (seen.Add(u)) un.Add(L("[x]", u));
                wholes["UpgradePrototypeSIDs"] = Arr("UpgradePrototypeSIDs", un);
                grow["UpgradePrototypeSIDs"] = "grow";
                pm.OwnUpgrades.AddRange(ownUpg);
                // Records the upgrades whose forks this setup now names.
                plan.ForkUpgrades.UnionWith(ownUpg);
            }

            return Fork(p, gi, rec, "setup", ForkSid(rec, "setup"), w.Setup, w.SetupTree, o, wholes, grow, false, label);
        }

        // ---------------------------------------------------------- the ammo type

        public static bool PlanAmmo(RecordPlan plan, Project p, GameIndex gi, OwnRecord rec,
            Record donorRec, CfgNode donor, string label)
        {
            Refuse(WeaponSpec.AmmoRefusal(gi, donorRec, donor), label);
            string cm = WeaponSpec.Problem(gi, p, rec);
            // A clash of caliber and ammo type is refused with the records that already hold the
            // pair, not through the plain mapping in Refuse.
            if (cm == "err.E52.title")
            {
                // a caliber / ammo type pair already taken: the refusal names the
                // records that hold it
                string clash = WeaponCatalog.PairKey(WeaponSpec.EffectiveCaliber(gi, rec),
                    WeaponSpec.AmmoType(rec));
                throw new ZmsException("E52", label) { Args = AmmoClash.Args(gi, clash, rec.Id) };
            }
            Refuse(cm, label);
            Gates(gi, rec, label);
            bool dlc = WeaponKinds.DlcOnly(gi, donorRec);
            // An ammo type always keeps the donor bullet's caliber, so Caliber and DonorCaliber
            // are the same.
            string cal = WeaponKinds.Short(donor.Leaf("Caliber"));
            string ammoType = WeaponSpec.AmmoType(rec);
            string proj = WeaponSpec.AmmoProjectile(rec);
            string elem = WeaponSpec.AmmoElem(rec);
            var pm = new WeaponPlanned
            {
                RecordId = rec.Id,
                Class = "ammo",
                Sid = rec.Sid,
                Caliber = cal,
                DonorCaliber = cal,
                AmmoType = ammoType,
                Projectile = proj,
                Elem = elem,
            };
            // the bullet's own fork, its ammo type drawn
            var io = FieldOverrides(rec, "item", donor, label);
            io["AmmoType"] = "EAmmoType::" + ammoType;
            var wholes = new Dictionary<string, PatchNode>(StringComparer.Ordinal);
            var grow = new Dictionary<string, string>(StringComparer.Ordinal);
            // the weapons that fit it: the project's listed weapons first, then — when
            // the bullet fits the game's weapons — the donor's fitting weapons and the
            // catalog's weapons of its caliber
            var fit = new List<PatchNode>();
            // Weapon SIDs are compared without case across all three sources, so the project's
            // listing wins any duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var om in WeaponSpec.WeaponsListing(gi, p, rec.Id))
                if (!string.IsNullOrEmpty(om.Sid) && seen.Add(om.Sid)) fit.Add(L("[x]", om.Sid));
            bool fitsVanilla = WeaponSpec.FitsVanilla(rec);
            if (fitsVanilla)
            {
                foreach (var d in WeaponKinds.Kids(donor, "FittingWeaponsSIDs"))
                    if (!string.IsNullOrEmpty(d.Value) && seen.Add(d.Value)) fit.Add(L("[x]", d.Value));
                foreach (var wr in WeaponCatalog.Of(gi).WeaponsFor(gi, cal))
                    if (!Packs.IsEdition(wr.Layer) && !wr.Hidden && seen.Add(wr.Key)) fit.Add(L("[x]", wr.Key));
            }
            // The list is also written when it is empty but the donor had one. With no listed
            // weapons and no fit to the game's weapons, the donor's fitting weapons are replaced
            // by an empty list.
            if (fit.Count > 0 || WeaponKinds.Kids(donor, "FittingWeaponsSIDs").Count > 0)
            {
                wholes["FittingWeaponsSIDs"] = Arr("FittingWeaponsSIDs", fit);
                grow["FittingWeaponsSIDs"] = "any";
            }
            var item = Fork(p, gi, rec, "item", rec.Sid, donorRec, donor, io, wholes, grow, true, label);
            pm.Item = item;
            plan.Roots.Add(item);
            // a bullet fitting the game's weapons joins every game setup of its caliber
            // as an ammo-types element
            if (fitsVanilla)
            {
                // The element becomes a node name in each setup, so it must match the SID pattern
                // and must not be an index key.
                if (string.IsNullOrEmpty(elem) || !OwnSid.AnyRx.IsMatch(elem) || GameIndex.IsIndexKey(elem))
                    throw Fail(label + ": the ammo element has no name");
                foreach (var om in WeaponCatalog.Of(gi).SetupsOf(cal))
                {
                    // Each game setup of the caliber gets the element added to its ammo-types
                    // block, and the block records the record id.
                    var blk = plan.World.Block(plan, om.Pack,
                        "WeaponData/WeaponGeneralSetupPrototypes", om.Key, "AmmoTypeProjectiles", AmmoBlockKind, false);
                    blk.Elems.Add(elem);
                    blk.RecordIds.Add(rec.Id);
                    blk.Children.Add(S(elem, L("AmmoType", "EAmmoType::" + ammoType),
                        L("ProjectilePrototypeSID", proj)));
                    pm.AmmoSetups.Add(om.Ref);
                    plan.AmmoSetups.Add(om.Ref);
                    dlc |= WeaponKinds.DlcOnly(gi, om);
                }
            }
            plan.AmmoPairs.Add(WeaponCatalog.PairKey(cal, ammoType));
            // An ammo type forks no records besides its item.
            NewRecords.Written(plan, rec, donor, item, new List<OwnPlannedRoot>(), label);
            plan.Weapons.Add(pm);
            return dlc;
        }
    }
}
