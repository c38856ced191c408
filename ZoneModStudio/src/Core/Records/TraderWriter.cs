/*
 * Builds trader-stock patches for clone and addition records and registers them in a RecordPlan.
 * Plan validates each record's where entries and finds the trader's stock lists. It keeps one
 * shared AddBlock per list, so entries from different records that hit the same list merge into
 * one patch. Element builds each entry's node and Block wraps the list's elements. After all
 * records are read, each block joins its pack's add file, and that file's text is emitted from
 * every block routed to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records {
  /// <summary>Trader stock for clone and addition records. Each where entry names a trader in one pack and an
  /// element name. The item lands in every stock list of that trader, as an add block on that list in the list's
  /// own pack.</summary>
  public static class TraderWriter {

    /// <summary>One ItemGeneratorElement sub-block. Category + PlayerRank + one PossibleItems entry.</summary>
    public static PatchNode Element(string elem, string category, IList<string> ranks, string itemSid,
                                    double chance, int min, int max) {
      // The node is named after the element, so the name must be unique within one stock list,
      // which Plan enforces.
      var c = new PatchNode { Name = elem, Kids = new List<PatchNode>() };
      c.Kids.Add(new PatchNode { Name = "Category", Value = "EItemGenerationCategory::" + category });
      c.Kids.Add(new PatchNode { Name = "PlayerRank", Value = TradeRanks.Value(ranks) });
      c.Kids.Add(new PatchNode { Name = "bAllowSameCategoryGeneration", Value = "true" });
      var pi = new PatchNode { Name = "PossibleItems", Kids = new List<PatchNode>() };
      var it = new PatchNode { Name = "[0]", Kids = new List<PatchNode>() };
      it.Kids.Add(new PatchNode { Name = "ItemPrototypeSID", Value = itemSid });
      // Chance is rounded to four decimals before rendering, e.g. 0.123456 becomes 0.1235.
      it.Kids.Add(new PatchNode { Name = "Chance", Value = ValueLexer.Render("float", Math.Round(chance, 4)) });
      it.Kids.Add(new PatchNode { Name = "MinCount", Value = min.ToString(CultureInfo.InvariantCulture) });
      it.Kids.Add(new PatchNode { Name = "MaxCount", Value = max.ToString(CultureInfo.InvariantCulture) });
      pi.Kids.Add(it);
      c.Kids.Add(pi);
      return c;
    }

    /// <summary>A generator's block, a bpatch ItemGenerator with its elements, patched on top of the list the
    /// game already holds.</summary>
    public static PatchNode Block(string genKey, IList<PatchNode> elems) {
      // Two nested bpatch nodes, the list key outside and ItemGenerator inside. Plan relies on
      // this shape by appending elements to Kids[0].
      var g = new PatchNode { Name = "ItemGenerator", Kids = new List<PatchNode>(elems), Braces = "bpatch", Bpatch = true };
      return new PatchNode { Name = genKey, Kids = new List<PatchNode> { g }, Braces = "bpatch", Bpatch = true };
    }

    static ZmsException Fail(string what) { return new ZmsException("E21", "self-check traders: " + what, null); }

    /// <summary>Adds every record's where[] entries. Returns whether any item, trader or stock list is DLC-only.</summary>
    public static bool Plan(RecordPlan plan, Project p, GameIndex gi) {
      // The DLC flag accumulates by OR over addition items, each trader and each stock list
      // touched.
      var dlc = false;
      var blocks = new List<AddBlock>();
      // Ordinal map from list Ref to its block, so all records share one block per stock list; the
      // blocks list keeps first-seen order for emitting.
      var byGen = new Dictionary<string, AddBlock>(StringComparer.Ordinal);
      foreach (var raw in p.Records) {
        var k = raw.Str("kind");
        if (k != "clone" && k != "addition") continue;
        var vars = WhereOps.Traders(raw);
        Record item;
        string sid, desc;
        if (k == "clone") {
          var r = new OwnRecord(raw);
          sid = r.Sid;
          item = OwnEdit.DonorRecord(gi, r);
          desc = "«" + r.Display("en") + "» (" + r.Id + ")";
        } else {
          // Additions are looked up, checked and recorded in the plan even when they have no where
          // entries.
          item = WhereOps.AdditionItem(gi, raw);
          if (item == null) throw new ZmsException("E16", (raw.Obj("item") == null ? "?" : raw.Obj("item").Str("root")) + " is not in this game", null);
          var refused = WhereOps.AdditionRefusal(gi, item);
          if (refused != null) throw new ZmsException("E41", refused + ": " + item.Key, null);
          sid = item.Key;
          desc = item.Key + " (" + raw.Str("id") + ")";
          dlc |= TraderTargets.DlcOnly(gi, item);
          plan.Records.Add(new WrittenRecord { RecordId = raw.Str("id"), Kind = "addition", Sid = item.Key });
        }
        // Records without trader entries stop here, before any shop category is required.
        if (vars.Count == 0) continue;
        var cat = LootCategory.ForItem(gi, item);
        if (cat == null) throw Fail(desc + ": no shop category for " + (item == null ? "?" : item.Key));
        foreach (var e in vars) {
          var trader = TraderTargets.Trader(gi, e.Pack, e.Trader);
          if (trader == null) {
            // A missing trader whose entry is tagged dlc1 reports E42 instead of E16 when the game
            // index has no dlc1 layer.
            if (e.Layer == "dlc1" && !gi.Layers().Contains("dlc1")) throw new ZmsException("E42", "DLC1: " + desc, null);
            throw new ZmsException("E16", desc + ": trader " + e.Trader + " is not in this game", null);
          }
          if (string.IsNullOrEmpty(e.Elem) || !OwnSid.AnyRx.IsMatch(e.Elem)) throw Fail(desc + ": entry " + e.Id + " has no element name");
          var bad = WhereOps.Problem(e.Chance, e.Min, e.Max);
          // When the numbers pass but no rank is given, the message key own.trader.noranks is
          // used.
          if (bad != null || e.Ranks.Count == 0) throw Fail(desc + ": entry " + e.Id + " " + (bad ?? "own.trader.noranks"));
          dlc |= TraderTargets.DlcOnly(gi, trader);
          var lists = TraderTargets.Targets(gi, trader);
          if (lists.Count == 0) throw Fail(desc + ": trader " + e.Trader + " has no stock list");
          foreach (var list in lists) {
            dlc |= TraderTargets.DlcOnly(gi, list);
            AddBlock b;
            if (!byGen.TryGetValue(list.Ref, out b)) {
              // The file path depends only on the list's pack and the mod key, so lists in one
              // pack share a file.
              b = new AddBlock { Gen = list, File = NewRecords.AddFilePath(list.Pack, "ItemGeneratorPrototypes", p.ModKey) };
              byGen[list.Ref] = b;
              blocks.Add(b);
            }
            // The same element name on one list fails, whether it comes from two records or from
            // two entries of one record.
            if (b.Elems.Contains(e.Elem)) throw Fail(desc + ": element " + e.Elem + " twice in " + list.Key);
            b.Elems.Add(e.Elem);
            b.Records.Add(raw.Str("id"));
            var node = Element(e.Elem, cat, e.Ranks, sid, e.Chance, e.Min, e.Max);
            // The block node is created lazily on first use; Kids[0] below is the ItemGenerator
            // node that Block builds.
            if (b.Node == null) b.Node = Block(list.Key, new List<PatchNode>());
            b.Node.Kids[0].Kids.Add(node);
          }
          // Only records already in plan.Records, such as additions added above, get their element
          // locations recorded.
          var done = plan.Records.Find(r => r.RecordId == raw.Str("id"));
          // Each location is a triple of file path, list key and element name, one per stock list.
          if (done != null) foreach (var list in lists) done.Elems.Add(new[] { NewRecords.AddFilePath(list.Pack, "ItemGeneratorPrototypes", p.ModKey), list.Key, e.Elem });
        }
      }
      foreach (var b in blocks) {
        plan.AddBlocks.Add(b);
        NewRecordFile f;
        // The file may already be in the plan; the block's root is then appended to it.
        if (!plan.Files.TryGetValue(b.File, out f)) { f = new NewRecordFile { Path = b.File, Pack = b.Gen.Pack, Group = "ItemGeneratorPrototypes", Part = "add" }; plan.Files[b.File] = f; }
        f.Roots.Add(b.Gen.Key);
      }
      // Only add files that hold a block from this pass are re-emitted, with all of their blocks'
      // nodes in first-seen order.
      foreach (var f in plan.Files.Values) if (f.Part == "add" && blocks.Exists(x => x.File == f.Path)) {
        var roots = new List<PatchNode>();
        foreach (var b in blocks) if (b.File == f.Path) roots.Add(b.Node);
        f.Text = NewRecords.Emit(roots);
      }
      return dlc;
    }
  }
}
