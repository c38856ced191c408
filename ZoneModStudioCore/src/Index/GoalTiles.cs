using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Proof;

namespace ZoneModStudio.Core.Index {
    /// <summary>
    /// A tile on the room sheet. It names a page when that page is open and a
    /// numbered sheet when it is not, so the tile exists whether or not the chart
    /// covers the lever.
    /// </summary>
    public sealed class GoalTile {
        public GoalDef Goal;              // the goal this tile is for
        public int     Order;             // reading order
        public string  Glyph;
        public string  Page;              // anchor like "player#carry"; null = no page
        // Edits counted on this tile.
        public readonly List<string> CountFields   = new List<string>();
        public readonly List<string> CountFamilies = new List<string>();
        // Fields on this tile's sheet.
        public readonly List<string> SheetFields   = new List<string>();
        // The family whose gate applies to the tile's page.
        public string Family;
    }

    /// <summary>Where a tile leads, and the honest tag to say what that is.</summary>
    public sealed class TileTarget {
        public string Target;             // "page" | "sheet" | "honest"
        public string Tag;                // "viewonly" | "experimental" | "notyet" | null
    }

    /// <summary>
    /// The handful of pages Studio actually draws. Everything else is reached
    /// through goals, so this is small on purpose: a tile with no page still
    /// opens a sheet of fields, it does not dead-end.
    /// </summary>
    public static class Pages {
        /// <summary>Every anchor Studio knows how to open. Authored here, never taken from a zone.</summary>
        public static readonly string[] Known = {
            "player", "player#carry", "player#stamina",
            "rules", "rules#economy",
            "mutants", "traders", "bulk#stash"
        };

        /// <summary>The pages this install can actually show, from the shipped set.</summary>
        public static readonly HashSet<string> Shipped =
            new HashSet<string>(StringComparer.Ordinal);

        public static bool IsKnown(string anchor) {
            return anchor != null && Array.IndexOf(Known, anchor) >= 0;
        }

        public static bool Available(string anchor, GameIndex gi) {
            if (anchor == null || gi == null) return false;
            string page = anchor.Split('#')[0];
            // Either the bare page or the full anchor being shipped makes it available, so
            // "player" covers "player#carry".
            return Shipped.Contains(page) || Shipped.Contains(anchor);
        }
    }

    public static class GoalTiles {
        /// <summary>Every goal that has a tile, in reading order.</summary>
        public static List<GoalTile> All() {
            var list = new List<GoalTile>();
            foreach (var g in Goals.All()) if (g.Tile != null) list.Add(g.Tile);
            list.Sort(delegate (GoalTile a, GoalTile b) { return a.Order.CompareTo(b.Order); });
            return list;
        }

        /// <summary>
        /// Where a tile's sheet stands now, so a tile says whether its lever is
        /// edited live, viewed only, or still experimental.
        /// </summary>
        public static string SheetState(GoalTile t, GateView gates) {
            // A not-yet goal or missing gate view always reads as stable.
            if (t.Goal.NotYet || gates == null) return "stable";
            string state = "stable";
            foreach (string fid in t.Goal.Fields) {
                var f = FieldCatalog.Get(fid);
                if (f == null || f.Family == null) continue;
                string a = gates.Adapter(f.Family);
                // One blocked field blocks the whole sheet at once, ahead of any experimental
                // field.
                if (a == "blocked") return "blocked";
                // Experimental only counts when the family is also tagged.
                if (a == "experimental" && gates.FamilyTagged(f.Family)) state = "experimental";
            }
            return state;
        }

        /// <summary>
        /// Where a tile leads, and the honest tag to say what that is. A tile
        /// whose page is blocked still leads somewhere: its sheet, tagged
        /// view-only. A lever not yet read is tagged "not in the chart yet" and
        /// shows no controls, never an invented current value.
        /// </summary>
        public static TileTarget Resolve(GoalTile t, bool pageAvailable, string pageGate, string sheetGate) {
            // An available page wins over the sheet, except for a not-yet goal.
            if (pageAvailable && !t.Goal.NotYet)
                return new TileTarget { Target = "page",
                    Tag = pageGate == "blocked" ? "viewonly" : pageGate == "experimental" ? "experimental" : null };
            if (t.Goal.NotYet) return new TileTarget { Target = "honest", Tag = "notyet" };
            return new TileTarget { Target = "sheet",
                Tag = sheetGate == "blocked" ? "viewonly" : sheetGate == "experimental" ? "experimental" : null };
        }

        public static TileTarget Resolve(GoalTile t, GameIndex gi) {
            GateView gate = gi == null ? null : gi.GateView;
            bool has = Pages.Available(t.Page, gi);
            // With no gate view the page gate defaults to experimental rather than stable.
            return Resolve(t, has, gate == null ? "experimental" : gate.Adapter(t.Family), SheetState(t, gate));
        }

        /// <summary>Edits on the tile: named fields and whole families count.</summary>
        public static int Count(GoalTile t, Project p) {
            if (p == null) return 0;
            int n = 0;
            foreach (var ed in p.Edits) {
                string fid = ed.Raw.Str("fieldId");
                if (fid == null) continue;
                var f = FieldCatalog.Get(fid, ed.Group);
                // An edit matching both a field and a family still counts once.
                if (t.CountFields.Contains(fid) || (f != null && f.Family != null && t.CountFamilies.Contains(f.Family)))
                    n++;
            }
            return n;
        }
    }
}
