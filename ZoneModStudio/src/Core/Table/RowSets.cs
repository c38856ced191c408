/*
 * Builds the record lists and rows behind a table from the whole GameIndex. Records filters
 * gi.Records by a RowSet's kind, regular flag and class. Rows wraps each kept record in a TableRow
 * with its linked cards and "uk" and "en" names, then sorts the rows and stores each one's sorted
 * position. Classes lists the classes for a kind in model order. CardKind and InKind treat
 * "reward" as a kind decided by Rewards.IsRewardRecord rather than by Record.Kind.
 */
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.Core.Table {
  // Built from the whole gi, never a loaded view.
  public static class RowSets {
    // reward and plain docs are separated by gate, not by kind
    public static string CardKind(Record r) {
      // A null record has no kind. The reward test runs before Kind is read, so a reward record
      // reports "reward" whatever its Kind says.
      if (r == null) return null;
      return Rewards.IsRewardRecord(r) ? "reward" : r.Kind;
    }

    public static bool InKind(Record r, string kind) {
      // Unlike CardKind there is no null check, so r must be non-null.
      return kind == "reward" ? Rewards.IsRewardRecord(r) : r.Kind == kind;
    }

    // model order, found ones first
    public static List<string> Classes(GameIndex gi, string kind) {
      List<string> order = new List<string>();
      // Only weapon, armor and item have classes; every other kind gets an empty list.
      if (kind != "weapon" && kind != "armor" && kind != "item") return order;
      ClassStats st = ClassStats.For(gi);
      // Collects each class found on a visible record of this kind, compared ordinally so case
      // variants stay distinct.
      HashSet<string> extra = new HashSet<string>(System.StringComparer.Ordinal);
      foreach (Record r in gi.Records) {
        if (r.Kind != kind || r.Hidden) continue;
        string c = st.ClassOf(r);
        if (c != null) extra.Add(c);
      }
      IEnumerable<string> model =
          kind == "weapon" ? ItemClasses.WeaponClasses
        : kind == "armor" ? new[] { "suit", "helmet" }
        : ClassStats.ItemClasses;
      // Remove both tests and consumes, so a model class is listed only if some record has it, and
      // extra ends up holding only classes outside the model. With model {a,b,c} and found
      // {c,x,a}, order becomes a, c, then x.
      foreach (string c in model)
        if (extra.Remove(c)) order.Add(c);
      List<string> rest = new List<string>(extra);
      rest.Sort(System.StringComparer.Ordinal);
      order.AddRange(rest);
      return order;
    }

    public static List<Record> Records(GameIndex gi, RowSet s) {
      List<Record> rows = new List<Record>();
      ClassStats st = ClassStats.For(gi);
      foreach (Record r in gi.Records) {
        if (!InKind(r, s.Kind)) continue;
        // With Regular set, hidden records are always dropped, and trader and reward rows skip the
        // IsRegular test.
        if (s.Regular && (r.Hidden || (s.Kind != "trader" && s.Kind != "reward" && !st.IsRegular(r)))) continue;
        // A null Class means no class filter.
        if (s.Class != null && st.ClassOf(r) != s.Class) continue;
        rows.Add(r);
      }
      return rows;
    }

    public static string NameOf(GameIndex gi, Record r, string lang, System.Func<Record, string, string> names) {
      string nm = names != null ? names(r, lang) : null;
      // Falls back from the caller's names delegate to ModText, then to the record key.
      if (string.IsNullOrEmpty(nm)) nm = ModText.NameOf(gi, r, lang, null);
      return !string.IsNullOrEmpty(nm) ? nm : r.Key;
    }

    public static List<TableRow> Rows(GameIndex gi, RowSet s,
        System.Func<Record, string, string> names, string lang) {
      List<TableRow> rows = new List<TableRow>();
      foreach (Record r in Records(gi, s)) rows.Add(RowOf(gi, r, names));
      // Sorts by display name (current culture, ignoring case), then by the pack order of the main
      // record's layer, then by key ordinally so ties keep a fixed order.
      rows.Sort(delegate (TableRow a, TableRow b) {
        int c = string.Compare(a.Name(lang), b.Name(lang), System.StringComparison.CurrentCultureIgnoreCase);
        if (c != 0) return c;
        c = Packs.Order(a.Main.Layer).CompareTo(Packs.Order(b.Main.Layer));
        return c != 0 ? c : string.CompareOrdinal(a.Main.Key, b.Main.Key);
      });
      // Order is assigned only after sorting, so it matches the list position.
      for (int i = 0; i < rows.Count; i++) rows[i].Order = i;
      return rows;
    }

    public static readonly string[] Kinds = { "weapon", "armor", "item", "npc", "trader", "reward" };

    public static TableRow RowOf(GameIndex gi, Record r, System.Func<Record, string, string> names) {
      return new TableRow {
        Main = r,
        Linked = CardLinks.All(gi, r),
        NameUk = NameOf(gi, r, "uk", names),
        NameEn = NameOf(gi, r, "en", names),
      };
    }
  }
}
