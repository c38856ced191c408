/*
 * Turns the census, a map from card name to field name to CensusEntry, into nested JSON objects
 * and reads it back. ToJson inserts cards and fields in ordinal key order, packs the five kind
 * counts into one comma string, and writes ranges only when they are finite. FromJson reverses
 * this into a dictionary the caller supplies. For an entry that is not mixed, it rebuilds the
 * per-kind ranges from the overall min and max.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    /// <summary>Writes the census as JSON and reads it back.</summary>
    public static class CensusStore
    {
        /// <summary>Census -&gt; one object per card, one row per field.</summary>
        public static JObject ToJson(Dictionary<string, Dictionary<string, CensusEntry>> census)
        {
            JObject cards = new JObject();
            List<string> cardKeys = new List<string>(census.Keys);
            // Keys are sorted ordinally before insertion, so cards and their fields go into the
            // JObject in ordinal order whatever order the census dictionaries hold them in.
            cardKeys.Sort(StringComparer.Ordinal);
            foreach (string card in cardKeys)
            {
                JObject fields = new JObject();
                List<string> fieldKeys = new List<string>(census[card].Keys);
                fieldKeys.Sort(StringComparer.Ordinal);
                foreach (string f in fieldKeys)
                {
                    CensusEntry e = census[card][f];
                    JObject o = new JObject();
                    o["kind"] = e.Kind;
                    o["count"] = e.Count;
                    // Counts are packed in the fixed order Int, Float, Pct, Bool, Text, and
                    // FromJson reads them back by position. Example: 3 ints, 2 percents and 1 text
                    // value give "3,0,2,0,1".
                    o["n"] = e.Int + "," + e.Float + "," + e.Pct + "," + e.Bool + "," + e.Text;
                    // Only Min is tested for infinity; when it is infinite, neither min nor max is
                    // written. "R" with the invariant culture gives a round-trip string with a dot
                    // decimal point, so AsDouble rereads the same double.
                    if (!double.IsInfinity(e.Min))
                    {
                        o["min"] = new JNumber(e.Min.ToString("R", CultureInfo.InvariantCulture));
                        o["max"] = new JNumber(e.Max.ToString("R", CultureInfo.InvariantCulture));
                    }
                    // Per-kind ranges are written only for a mixed entry; for an unmixed one,
                    // FromJson derives them from min and max.
                    if (e.Mixed && !double.IsInfinity(e.NumMin))
                    {
                        o["numMin"] = new JNumber(e.NumMin.ToString("R", CultureInfo.InvariantCulture));
                        o["numMax"] = new JNumber(e.NumMax.ToString("R", CultureInfo.InvariantCulture));
                    }
                    if (e.Mixed && !double.IsInfinity(e.PctMin))
                    {
                        o["pctMin"] = new JNumber(e.PctMin.ToString("R", CultureInfo.InvariantCulture));
                        o["pctMax"] = new JNumber(e.PctMax.ToString("R", CultureInfo.InvariantCulture));
                    }
                    fields[f] = o;
                }
                cards[card] = fields;
            }
            return cards;
        }

        /// <summary>The same, read back. A mixed row without kind ranges gets
        /// KindRanges = false.</summary>
        public static void FromJson(JObject o,
                                    Dictionary<string, Dictionary<string, CensusEntry>> into)
        {
            foreach (string card in o.Keys)
            {
                // Each card gets a fresh ordinal map, and into[card] replaces any map the caller
                // already had for that card; cards absent from the JSON are left as they were.
                Dictionary<string, CensusEntry> cardMap =
                    new Dictionary<string, CensusEntry>(StringComparer.Ordinal);
                JObject fields = o.Obj(card);
                foreach (string f in fields.Keys)
                {
                    JObject row = fields.Obj(f);
                    CensusEntry e = new CensusEntry();
                    // Positions 0 to 4 follow the order ToJson wrote; a row whose n has fewer than
                    // five parts throws.
                    string[] counts = row.Str("n").Split(',');
                    e.Int = int.Parse(counts[0]);
                    e.Float = int.Parse(counts[1]);
                    e.Pct = int.Parse(counts[2]);
                    e.Bool = int.Parse(counts[3]);
                    e.Text = int.Parse(counts[4]);
                    if (row.Has("min"))
                    {
                        e.Min = ((JNumber)row["min"]).AsDouble();
                        e.Max = ((JNumber)row["max"]).AsDouble();
                    }
                    // For an unmixed entry, the overall min and max go to the percent range when
                    // Pct is above zero and otherwise to the number range; without a min key, the
                    // copied values are whatever the new CensusEntry holds.
                    if (!e.Mixed)
                    {
                        if (e.Pct > 0)
                        {
                            e.PctMin = e.Min;
                            e.PctMax = e.Max;
                        }
                        else
                        {
                            e.NumMin = e.Min;
                            e.NumMax = e.Max;
                        }
                    }
                    else if (row.Has("numMin") || row.Has("pctMin"))
                    {
                        if (row.Has("numMin"))
                        {
                            e.NumMin = ((JNumber)row["numMin"]).AsDouble();
                            e.NumMax = ((JNumber)row["numMax"]).AsDouble();
                        }
                        if (row.Has("pctMin"))
                        {
                            e.PctMin = ((JNumber)row["pctMin"]).AsDouble();
                            e.PctMax = ((JNumber)row["pctMax"]).AsDouble();
                        }
                    }
                    else
                    {
                        // Neither per-kind pair is present, so the number and percent ranges stay
                        // unset and the flag records that.
                        e.KindRanges = false;
                    }
                    cardMap[f] = e;
                }
                into[card] = cardMap;
            }
        }
    }
}
