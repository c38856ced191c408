/*
 * Builds the UpgradePrototypes.cfg patch nodes for a project's upgrade records and places them
 * into a RecordPlan. Plan drives the whole flow for each live record. It re-runs
 * UpgradeOps.Problem, checks that the stored codes match the record body, and rejects twins on one
 * cell. It then emits an effect fork per effect and the upgrade node itself, which Upgrade builds,
 * along with name and description texts. Last, it appends the upgrade's sid to the target's,
 * technicians' and either-or upgrade's lists. Line renders the drawer summary from the same record
 * accessors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using M = ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.World
{
    /// <summary>The UpgradePrototypes.cfg patch nodes an upgrade saves, and the plan that places them.</summary>
    public static class UpgradeWriter
    {
        public const string Group = "UpgradePrototypes";

        /// <summary>The description key is the name key with `_name` replaced by `_description`, the base game's own pattern.</summary>
        public static string NameKey(string sid) { return "sid_upgrades_" + sid + "_name"; }
        /// <summary>
        /// NameKey and DescKey share the same sid infix, so one sid always yields a matching text
        /// pair written through WorldPlanner.Text in Plan.
        /// </summary>
        public static string DescKey(string sid) { return "sid_upgrades_" + sid + "_description"; }

        /// <summary>The full upgrade node at this column and row: effects are donor SIDs, required and blocking are upgrade SIDs.</summary>
        public static PatchNode Upgrade(string sid, string baseSid, long price, int column, string row, IList<string> effects, string required, string blocking)
        {
            // Passing null icon, image and line means no Icon or Image leaf is written, and the
            // connection line falls back to Middle or None depending on whether a required upgrade
            // is given.
            return Upgrade(sid, baseSid, price, column, row, effects, required, blocking, null, null, null);
        }

        /// <summary>`iconLike` when the player pinned one, otherwise `base`, the source the icon and image read off.</summary>
        public static string IconSource(JObject rec)
        {
            // A pinned `iconLike` wins even when `base` is also set; a record with neither gives
            // null, and IconOf then leaves both outputs null.
            return rec.Str("iconLike") ?? rec.Str("base");
        }

        /// <summary>The icon and image of the upgrade the record takes them from, both null unless that upgrade sits on the target's tree.</summary>
        public static void IconOf(GameIndex gi, UpgTarget t, JObject rec, out string icon, out string image)
        {
            icon = null;
            image = null;
            string like = IconSource(rec);
            // The source must be on the target's tree, so an icon pinned from an upgrade of
            // another target is ignored rather than copied.
            if (like == null || t == null || !t.Tree.Contains(like)) return;
            CfgNode c = UpgradeGrid.Tree(gi, gi.Get("base", Group, like));
            icon = c == null ? null : c.Leaf("Icon");
            image = c == null ? null : c.Leaf("Image");
        }

        public static PatchNode Upgrade(string sid, string baseSid, long price, int column, string row, IList<string> effects, string required, string blocking, string icon, string image, string line)
        {
            // The three SID lists are always emitted, even when empty, so each one in the written
            // node is replaced by what this node lists.
            PatchNode fx = N.Sk("EffectPrototypeSIDs", "bskipref");
            // Effects are indexed from zero in list order, e.g. two donor sids become leaves [0]
            // and [1].
            for (int i = 0; i < effects.Count; i++) fx.Kids.Add(N.L("[" + i.ToString(CultureInfo.InvariantCulture) + "]", effects[i]));
            PatchNode req = N.Sk("RequiredUpgradePrototypeSIDs", "bskipref");
            if (required != null) req.Kids.Add(N.L("[0]", required));
            PatchNode blk = N.Sk("BlockingUpgradePrototypeSIDs", "bskipref");
            if (blocking != null) blk.Kids.Add(N.L("[0]", blocking));
            // The node inherits from the base upgrade named by baseSid, then overrides SID, the
            // text keys, price, position and the lists below.
            PatchNode n = N.Sk(sid, NewRecords.Braces("../UpgradePrototypes.cfg", baseSid),
                N.L("SID", sid), N.L("Text", NameKey(sid)), N.L("Hint", DescKey(sid)));
            if (!string.IsNullOrEmpty(image)) n.Kids.Add(N.L("Image", image));
            if (!string.IsNullOrEmpty(icon)) n.Kids.Add(N.L("Icon", icon));
            n.Kids.Add(N.L("BaseCost", N.I(price)));
            n.Kids.Add(N.L("HorizontalPosition", N.I(column)));
            n.Kids.Add(N.L("VerticalPosition", "EUpgradeVerticalPosition::" + row));
            n.Kids.Add(fx);
            n.Kids.Add(req);
            n.Kids.Add(blk);
            // An explicit `line` wins; otherwise a required upgrade gives Middle and none gives
            // None.
            n.Kids.Add(N.Sk("ConnectionLines", "bskipref", N.L("[0]", "EConnectionLineState::" + (line ?? (required != null ? "Middle" : "None")))));
            return n;
        }

        /// <summary>An own donor fork the engine loads as a separate record: base at the game's EffectPrototypes file, Value min and max both the chosen value.</summary>
        public static PatchNode EffectFork(string sid, string donor, string literal)
        {
            // ValueMin and ValueMax carry the same literal, so the fork always applies one fixed
            // value instead of a range.
            return N.Sk(sid, NewRecords.Braces("../EffectPrototypes.cfg", donor),
                N.L("SID", sid), N.L("ValueMin", literal), N.L("ValueMax", literal));
        }

        /// <summary>The entry an upgrade adds under a technician's Upgrades list.</summary>
        public static PatchNode NpcEntry(string sid)
        {
            return N.S(sid, N.L("UpgradePrototypeSID", sid), N.L("Enabled", "true"));
        }

        /// <summary>Plans every live upgrade record: the self-checks, the upgrade node, its effect forks, the name and description texts, the entry on the target's upgrade list, the technicians' lists and the blocking list of the either-or upgrade. An occupied cell throws E48, a missing technician E49.</summary>
        public static void Plan(RecordPlan plan, Project p, GameIndex gi, WorldData wd, WorldEnv env)
        {
            // Records are handled one at a time, and a throw on any record stops the whole plan,
            // so nothing partial is planned past the first bad record.
            foreach (JObject rec in p.RecordsOf("upgrade"))
            {
                // Switched-off records are skipped here and also ignored in the twin check below,
                // so they neither write nor block a cell.
                if (SafeRemoval.IsOff(rec)) continue;
                string name = rec.Str("id");
                UpgTarget t0 = UpgradeGrid.Target(gi, UpgradeOps.TargetKind(rec), UpgradeOps.TargetId(rec));
                // Cells taken by other paks count as occupied, except those from the pak named
                // ModName_P.pak, which ForeignCells leaves out.
                string problem0 = UpgradeOps.Problem(gi, p, rec, UpgradeOps.ForeignCells(gi, env, t0, p.ModName + "_P.pak"));
                // Occupied-cell and missing-technician problems get their own error codes; every
                // other problem key is wrapped into an E21 message.
                if (problem0 == "err.E48.title") throw new ZmsException("E48", name, null);
                if (problem0 == "err.E49.title") throw new ZmsException("E49", name, null);
                if (problem0 != null) throw new ZmsException("E21", "self-check upgrade: " + name + ": " + problem0, null);
                string sid = rec.Str("sid");
                JObject sids = rec.Obj("sids");
                // The stored key must equal the current body without its text, so editing names or
                // descriptions keeps the codes valid, while any other change since the last Commit
                // stops the plan until the record is saved again.
                if (sid == null || sids == null || sids.Str("key") != WorldRev.Without(rec, new string[] { "text" }))
                    throw new ZmsException("E21", "self-check upgrade: " + name + ": codes are out of date; save the upgrade again", null);
                // a twin upgrade on the same target and cell must never reach a written file
                foreach (JObject o in p.RecordsOf("upgrade"))
                {
                    if (ReferenceEquals(o, rec) || SafeRemoval.IsOff(o)) continue;
                    // Problem only sees foreign cells, so this loop catches two records of this
                    // project on the same target and cell key.
                    if (UpgradeOps.TargetId(o) == UpgradeOps.TargetId(rec)
                        && UpgradeOps.Cell(o) != null && UpgradeOps.Cell(o).Key == UpgradeOps.Cell(rec).Key)
                        throw new ZmsException("E48", name + " and " + o.Str("id"), null);
                }
                UpgTarget t = UpgradeGrid.Target(gi, UpgradeOps.TargetKind(rec), UpgradeOps.TargetId(rec));
                UpgCell cell = UpgradeOps.Cell(rec);
                // Problem has already confirmed that a base upgrade exists for this section, so
                // baseSid is not null here.
                string baseSid = UpgradeGrid.BaseFor(gi, t, cell.Section);
                string icon, image;
                IconOf(gi, t, rec, out icon, out image);
                WrittenRecord w = WorldPlanner.Written(plan, rec, sid);
                List<string> donorSids = new List<string>();
                List<string[]> eff = UpgradeOps.Effects(rec);
                string dest = NewRecords.NewFilePath("BaseGame", "EffectPrototypes", p.ModKey);
                for (int i = 0; i < eff.Count; i++)
                {
                    // Each effect gets its own fork named after the upgrade sid and its one-based
                    // position, e.g. the second effect of sid S becomes S_E2.
                    string donorSid = sid + "_E" + (i + 1).ToString(CultureInfo.InvariantCulture);
                    CfgNode src = UpgradeGrid.Tree(gi, gi.Get("base", "EffectPrototypes", eff[i][0]));
                    // Problem already accepted this value with the same invariant float parse, so
                    // this parse does not fail here.
                    double val = double.Parse(eff[i][1], NumberStyles.Float, CultureInfo.InvariantCulture);
                    // The value is written in its donor's literal kind; a missing donor tree
                    // renders against "0". A fractional value over an integer donor, such as 2.5
                    // against a ValueMin of 5, becomes a float.
                    string literal = UpgEffects.Render(src == null ? "0" : src.Leaf("ValueMin"), val);
                    WorldPlanner.Root(plan, rec.Str("id"), "world-clone", dest, "BaseGame", "EffectPrototypes", EffectFork(donorSid, eff[i][0], literal), w);
                    donorSids.Add(donorSid);
                }
                // needsLeft names the upgrade one column to the left in the same section and row.
                // Problem has already checked that the column is above zero and that this
                // neighbour exists.
                string prereq = rec.Bool("needsLeft", false) ? UpgradeGrid.At(gi, t, cell.Section, cell.Column - 1, cell.Row) : null;
                string itemEither = rec.Str("eitherOr");
                WorldPlanner.Root(plan, rec.Str("id"), "world-clone", NewRecords.NewFilePath("BaseGame", Group, p.ModKey), "BaseGame", Group,
                    Upgrade(sid, baseSid, rec.Long("price", 0), cell.Column, cell.Row, donorSids, prereq, itemEither, icon, image,
                        prereq == null ? null : UpgradeGrid.LineTo(gi, prereq, cell.Row)), w);
                string uk = UpgradeOps.Text(rec, "uk", "name");
                string en = UpgradeOps.Text(rec, "en", "name");
                WorldPlanner.Text(plan, NameKey(sid), uk, en, true);
                WorldPlanner.Text(plan, DescKey(sid), UpgradeOps.Text(rec, "uk", "desc"), UpgradeOps.Text(rec, "en", "desc"), false);
                string itemOwn = UpgradeOps.TargetOwn(rec);
                // A target naming one of the project's own records is only checked here and gets
                // no entry on a target catalogue list. The own record must resolve to a weapon
                // whose setup is the base-layer record this upgrade targets.
                if (itemOwn != null)
                {
                    JObject own = p.FindRecord(itemOwn);
                    OwnRecord o = own == null ? null : new OwnRecord(own);
                    WeaponInfo oi = o == null ? null : WeaponSpec.Info(gi, o);
                    if (t.Kind != "weapon" || oi == null || oi.Setup == null || oi.Setup.Key != t.Id || oi.Setup.Layer != "base")
                        throw new ZmsException("E21", "self-check upgrade: " + name + ": wpn.upg.own.missing " + itemOwn, null);
                }
                else
                {
                    // Game targets get the sid appended to UpgradePrototypeSIDs, on the weapon
                    // setup for weapons and on the item prototype otherwise.
                    ElemBlock catalogue = t.Kind == "weapon"
                        ? plan.World.Block(plan, "BaseGame", "WeaponData/WeaponGeneralSetupPrototypes", t.Id, "UpgradePrototypeSIDs", "upgrade-tree", true)
                        : plan.World.Block(plan, "BaseGame", "ItemPrototypes", t.Id, "UpgradePrototypeSIDs", "upgrade-tree", true);
                    catalogue.Elems.Add(sid);
                    catalogue.RecordIds.Add(rec.Str("id"));
                    catalogue.Children.Add(N.L(sid, sid));
                }
                // With technicians on auto this is every technician of the target; a picked list
                // keeps only those whose Ref or Key was chosen.
                foreach (M.Record npc in UpgradeOps.TechniciansOf(gi, rec, t))
                {
                    ElemBlock lst = plan.World.Block(plan, npc.Pack, "NPCPrototypes", npc.Key, "Upgrades", "upgrade-npc", false);
                    lst.Elems.Add(sid);
                    lst.RecordIds.Add(rec.Str("id"));
                    lst.Children.Add(NpcEntry(sid));
                }
                if (itemEither != null)
                {
                    // The either-or upgrade gets this sid on its blocking list, while this node
                    // lists it as blocking, so each of the two blocks the other.
                    ElemBlock pre = plan.World.Block(plan, "BaseGame", Group, itemEither, "BlockingUpgradePrototypeSIDs", "upgrade-block", true);
                    pre.Elems.Add(sid);
                    pre.RecordIds.Add(rec.Str("id"));
                    pre.Children.Add(N.L(sid, sid));
                }
                List<string> overlapped = new List<string>();
                if (env != null)
                {
                    // Replacements of the target record from other paks are collected into the
                    // plan manifest under upgradeReplaced.
                    foreach (string rk in env.Replacing(t.Kind == "weapon" ? "WeaponData/WeaponGeneralSetupPrototypes" : "ItemPrototypes", t.Id))
                        overlapped.Add(rk);
                }
                if (overlapped.Count > 0) plan.World.Manifest["upgradeReplaced"] = new List<object>(overlapped);
            }
        }

        /// <summary>One-row overview the project drawer lists; a row whose target resolves to no record shows the id, a row naming a project's own weapon shows that record's own title, and the technician count is the live one.</summary>
        public static string Line(GameIndex gi, JObject rec, string lang)
        {
            // Without a project, an own-record target cannot be looked up, so the row shows the
            // game target's name or its id.
            return Line(gi, null, rec, lang);
        }

        public static string Line(GameIndex gi, Project p, JObject rec, string lang)
        {
            UpgTarget t = UpgradeGrid.Target(gi, UpgradeOps.TargetKind(rec), UpgradeOps.TargetId(rec));
            // The first resolved item's display name is used; an unresolved target or one with no
            // items falls back to the raw target id.
            string target = t == null || t.Items.Count == 0 ? UpgradeOps.TargetId(rec) : t.Items[0].Display(lang);
            string own = UpgradeOps.TargetOwn(rec);
            JObject o = own == null || p == null ? null : p.FindRecord(own);
            if (o != null) target = new OwnRecord(o).Display(lang);
            // The count runs through TechniciansOf, so it reflects the current auto or picked
            // technicians rather than a stored number.
            int n = t == null ? 0 : UpgradeOps.TechniciansOf(gi, rec, t).Count;
            string title = UpgradeOps.Text(rec, lang, "name");
            // An empty name in the asked language falls back to the other language: uk falls back
            // to en, and any other language falls back to uk.
            if (title.Length == 0) title = UpgradeOps.Text(rec, lang == "uk" ? "en" : "uk", "name");
            return string.Format(Strings.Get(lang, "upg.line"), title, target, n.ToString(CultureInfo.InvariantCulture), NumFmt.Coupons(rec.Long("price", 0), lang));
        }
    }
}
