/*
 * Builds a two-column table (what, where) telling a player where each of a project's own records
 * can be met, walking the project's records in order and choosing the text by each record's kind.
 * Clones list the traders selling them and the stashes holding them; additions get a row only when
 * some trader sells them; stashes show their map point; enabled world kinds show fixed per-kind
 * text. All wording comes from the language's strings and passes through its quoting.
 */
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// For each of a mod's own records, where a player can meet it in the game: the
    /// traders that sell it, the stashes that hold it, or the world placement it makes.
    /// </summary>
    public static class OwnChecks
    {
        private static string Q(string s, string lang) => Quotes.Q(s, lang);

        /// <summary>The quoted titles of the traders a record is sold by, or null when none.</summary>
        private static string Traders(GameIndex gi, JObject rec, string lang)
        {
            var names = new List<string>();
            foreach (WhereEntry w in WhereOps.Traders(rec))
            {
                // Without a game index, or when the trader cannot be resolved, the raw trader
                // value from the where-entry is shown instead of a title.
                Record trader = gi == null ? null : TraderTargets.Trader(gi, w.Pack, w.Trader);
                string title = trader != null ? (TraderTargets.Title(gi, trader, lang) ?? w.Trader) : w.Trader;
                // The duplicate test uses the quoted title, so two entries naming the same trader,
                // or traders sharing a title, give one name.
                if (!names.Contains(Q(title, lang))) names.Add(Q(title, lang));
            }
            // Null rather than an empty string lets callers skip the trader sentence entirely.
            return names.Count != 0 ? string.Join(", ", names.ToArray()) : null;
        }

        /// <summary>Rows of (what, where) for the project's records; empty without a project.</summary>
        public static List<string[]> For(GameIndex gi, Project p, string lang)
        {
            var rows = new List<string[]>();
            if (p == null) return rows;

            foreach (JObject rec in p.Records)
            {
                string kind = rec.Str("kind");
                if (kind == "clone")
                {
                    var own = new OwnRecord(rec);
                    string traders = Traders(gi, rec, lang);
                    var where = new List<string>();
                    if (traders != null)
                        where.Add(string.Format(Strings.Get(lang, "own.check.trader"), traders));
                    foreach (StashRecord stash in StashOps.Holding(p, rec.Str("id")))
                        where.Add(string.Format(Strings.Get(lang, "own.check.instash"), Q(stash.Title(lang), lang)));
                    // A clone always gets a row, so a clone found nowhere still shows up with the
                    // "nowhere" text.
                    if (where.Count == 0)
                        where.Add(Strings.Get(lang, "own.check.nowhere"));
                    rows.Add(new[]
                    {
                        Q(own.Display(lang), lang),
                        string.Join("; ", where.ToArray()) + ". "
                            + string.Format(Strings.Get(lang, "own.check.name"), Q(own.Display(lang), lang)),
                    });
                }
                else if (kind == "addition")
                {
                    Record item = WhereOps.AdditionItem(gi, rec);
                    string traders = Traders(gi, rec, lang);
                    // An addition sold by no trader produces no row at all, unlike a clone.
                    if (traders != null)
                        rows.Add(new[]
                        {
                            Q(item == null ? "?" : item.Display(lang), lang),
                            string.Format(Strings.Get(lang, "own.check.trader"), traders),
                        });
                }
                else if (kind == "stash")
                {
                    var stash = new StashRecord(rec);
                    rows.Add(new[]
                    {
                        string.Format(Strings.Get(lang, "own.check.stash"), Q(stash.Title(lang), lang)),
                        string.Format(Strings.Get(lang, "own.check.stashwhere"), StashPoint.Show(stash.X, stash.Y)),
                    });
                }
                else if (WorldKinds.Is(kind) && !SafeRemoval.IsOff(rec))
                {
                    // The string keys are built from the kind itself, so a kind K reads
                    // "world.check.K" and "world.check.K.where"; records switched off via
                    // SafeRemoval are skipped.
                    string title = Q(WorldOps.Title(gi, p, rec, lang), lang);
                    rows.Add(new[]
                    {
                        string.Format(Strings.Get(lang, "world.check." + kind), title),
                        Strings.Get(lang, "world.check." + kind + ".where"),
                    });
                }
            }
            return rows;
        }
    }
}
