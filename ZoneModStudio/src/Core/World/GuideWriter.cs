/*
 * Turns the project's guidepoint records into fast-travel patches. Each point becomes a location
 * record. For every guide chosen on a point, Plan adds an entry to that guide's location list, a
 * menu line in the guide's dialog and a trip dialog that performs the travel. Slots first works
 * out the index each location will hold in each guide's list once the mod's own file is applied.
 * That single index feeds both the menu line's money condition and the trip's travel action. Plan
 * checks each record before writing and ends by filling the plan manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
	public static class GuideWriter
	{
		public const string LocGroup = "FastTravelLocationPrototypes";
		public const string DialogGroup = "DialogPrototypes";
		public const string Voice = "VO_PC_SQ47_Dialog_BabajAfterDeal_LetsGoForward_53443";
		public const string VoicePath = "SideQuests/VO_SQ47/PC/";

		/// <summary>
		/// Builds the location record keyed by loc: its SID and name, a PlayerLocation block with
		/// the coordinates and yaw, and None for the category and for the required and blocking
		/// global variables.
		/// </summary>
		public static PatchNode Location(string loc, string name, double x, double y, double z, double yaw)
		{
			return N.S(loc, N.L("SID", loc), N.L("Name", name), N.L("LocationCategory", "None"),
				N.S("PlayerLocation", N.L("X", N.F1(x)), N.L("Y", N.F1(y)), N.L("Z", N.F1(z)), N.L("Yaw", N.F1(yaw))),
				N.L("RequiredGlobalVariables", "None"), N.L("BlockingGlobalVariables", "None"));
		}

		public static PatchNode ListEntry(string loc, string current, long price, IList<string> payItems)
		{
			PatchNode required;
			// Null or empty payItems write RequiredItems as None. Otherwise each item gets its own
			// indexed entry with a count of 1, so ["A", "B"] gives [0] for A and [1] for B.
			if (payItems == null || payItems.Count == 0)
				required = N.L("RequiredItems", "None");
			else
			{
				required = N.S("RequiredItems");
				for (var i = 0; i < payItems.Count; i++)
					required.Kids.Add(N.S("[" + i.ToString(CultureInfo.InvariantCulture) + "]",
						N.L("RequiredItemPrototypeSID", payItems[i]), N.L("RequiredItemsCount", "1")));
			}
			// A null current location is written as None, and the destination is the location
			// itself.
			return N.S(loc,
				N.L("Name", loc), N.L("CurrentFastTravelLocationPrototypeSID", current ?? "None"),
				N.L("DestinationFastTravelLocationPrototypeSID", loc), N.L("RequiredMoney", N.F(price)),
				required);
		}

		/// <summary>
		/// Builds the guide's answer for one location. It leads to the trip dialog, is available
		/// from the start and stays visible when its condition fails. Its one FastTravelMoney
		/// condition compares GreaterOrEqual using the guide SID and the list index position.
		/// </summary>
		public static PatchNode MenuLine(string loc, string trip, string guideSid, int position)
		{
			return N.S(loc,
				N.L("NextDialogSID", trip), N.L("AvailableFromStart", "true"),
				N.L("VisibleOnFailedCondition", "true"),
				N.S("Conditions", N.S("[0]", N.S("[0]",
					N.L("ConditionType", "EQuestConditionType::FastTravelMoney"),
					N.L("ConditionComparance", "EConditionComparance::GreaterOrEqual"),
					N.L("FastTravelPrototypeSID", guideSid), N.L("LocationIndex", N.I(position))))),
				N.L("AnswerTo", "-1"));
		}

		/// <summary>
		/// Builds the dialog that the menu line leads to. It sits in the guide's dialog chain,
		/// plays the fixed voice event, ends through one terminating option and fires FastTravel
		/// with the same list index as its parameter.
		/// </summary>
		public static PatchNode TripDialog(string trip, string guideSid, int position)
		{
			return N.S(trip,
				N.L("SID", trip), N.L("DialogChainPrototypeSID", guideSid),
				N.L("ShowNextDialogOptionsAsAnswers", "false"), N.L("AKEventName", Voice), N.L("AKEventSubPath", VoicePath),
				N.S("NextDialogOptions", N.S("[0]", N.L("NextDialogSID", "None"), N.L("Terminate", "true"), N.L("VisibleOnFailedCondition", "true"))),
				N.S("DialogActions", N.S("[0]", N.L("DialogAction", "EDialogAction::FastTravel"), N.L("DialogActionParam", N.I(position)))));
		}

		public static List<GuideSlot> Slots(RecordPlan plan, Project p, WorldData wd, WorldEnv env)
		{
			// Location names grouped by guide key, case-insensitively, so the simulation sees
			// every location this project adds to each guide.
			var byGuide = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			var points = new List<JObject>();
			foreach (var rec in p.Records)
			{
				if (rec.Str("kind") != "guidepoint" || GuideOps.Loc(rec) == null) continue;
				points.Add(rec);
				foreach (var g in GuideOps.Chosen(wd, rec))
				{
					List<string> list;
					if (!byGuide.TryGetValue(g.Key, out list))
					{
						list = new List<string>();
						byGuide[g.Key] = list;
					}
					list.Add(GuideOps.Loc(rec));
				}
			}
			var file = GuideIndex.FileOf(p.ModKey);
			var planned = GuideIndex.Simulate(wd, env, file, byGuide);
			var result = new List<GuideSlot>();
			foreach (var rec in points)
				foreach (var g in GuideOps.Chosen(wd, rec))
				{
					var loc = GuideOps.Loc(rec);
					// Looks up loc in the simulated per-guide order, ignoring case. FindIndex
					// gives -1 when the location is absent, and Plan rejects such a slot with E45.
					var at = planned[g.Key].FindIndex(x => string.Equals(x, loc, StringComparison.OrdinalIgnoreCase));
					result.Add(new GuideSlot { GuideKey = g.Key, GuideSid = g.Sid, Elem = loc, Position = at });
				}
			return result;
		}

		public static void Plan(RecordPlan plan, Project p, GameIndex gi, WorldData wd, WorldEnv env)
		{
			var recs = p.RecordsOf("guidepoint");
			// With no guidepoints nothing is written, not even the manifest entries.
			if (recs.Count == 0) return;

			var changed = GuideIndex.Replaced(env);
			if (changed.Count > 0)
				throw new ZmsException("E45", "guide.replaced: " + string.Join(", ", changed.ToArray()));

			var slots = Slots(plan, p, wd, env);
			// Starts with the dialog SIDs already in the world data. Each new trip SID is added as
			// soon as it is made, so every later slot gets a SID that differs from both.
			var usedTrip = new HashSet<string>(wd.LocDialogs, StringComparer.OrdinalIgnoreCase);
			var summary = new List<object>();

			foreach (var rec in recs)
			{
				var label = "«" + WorldTitle.Of(rec, "title", "en") + "» (" + rec.Str("id") + ")";
				var bad = GuideOps.Problem(gi, wd, p, rec);
				if (bad != null) throw new ZmsException("E21", "self-check guide: " + label + ": " + bad);
				var loc = GuideOps.Loc(rec);
				var sids = rec.Obj("sids");
				// The stored sids.key must equal the record's current content key. Otherwise the
				// build stops until the point is saved again.
				if (loc == null || sids == null || sids.Str("key") != GuideOps.ContentKey(rec))
					throw new ZmsException("E21", "self-check guide: " + label + ": codes are out of date; save the point again");

				var p2 = WPlace.Of(rec);
				var written = WorldPlanner.Written(plan, rec, loc);
				WorldPlanner.Root(plan, rec.Str("id"), "world-plain",
					NewRecords.NewFilePath("BaseGame", LocGroup, p.ModKey), "BaseGame", LocGroup,
					Location(loc, GuideOps.LocName(p, rec), p2.X, p2.Y, p2.Z, p2.Yaw), written);

				var key = GuideOps.TextKey(p, rec);
				// Unless the point uses a game name, its own title is written under the text key.
				// Each language falls back to the other when blank, so an empty uk title with en
				// "Depot" writes "Depot" for both.
				if (!GuideOps.GameName(rec))
				{
					var ownName = WorldTitle.Raw(rec, "title", "uk");
					var ownName2 = WorldTitle.Raw(rec, "title", "en");
					WorldPlanner.Text(plan, key,
						ownName.Trim().Length > 0 ? ownName : ownName2,
						ownName2.Trim().Length > 0 ? ownName2 : ownName, true);
				}

				foreach (var slot in slots)
				{
					// Handles only the slots for this record's location, and each one needs a
					// non-negative simulated position.
					if (slot.Elem != loc) continue;
					if (slot.Position < 0) throw new ZmsException("E45", label + " on " + slot.GuideSid);
					var guide = wd.Guide(slot.GuideSid);
					var trip = GuideOps.Trip(p.ModKey, rec, slot.GuideSid, key, usedTrip.Contains);
					usedTrip.Add(trip);
					slot.Trip = trip;

					// All points on one guide append to a single shared block of that guide's
					// Locations, which keeps element and record ids in step with the entries.
					var list = plan.World.Block(plan, "BaseGame", "FastTravelPrototypes", slot.GuideKey,
						"Locations", "guide-list", false);
					list.Elems.Add(loc);
					list.RecordIds.Add(rec.Str("id"));
					list.Children.Add(ListEntry(loc, guide.Current, GuideOps.Price(rec), GuideOps.PayItems(rec)));

					var menu = plan.World.Block(plan, "BaseGame", DialogGroup, slot.GuideSid,
						"NextDialogOptions", "guide-menu", false);
					menu.Elems.Add(loc);
					menu.RecordIds.Add(rec.Str("id"));
					menu.Children.Add(MenuLine(loc, trip, slot.GuideSid, slot.Position));

					WorldPlanner.Root(plan, rec.Str("id"), "world-plain",
						NewRecords.NewFilePath("BaseGame", DialogGroup, p.ModKey), "BaseGame", DialogGroup,
						TripDialog(trip, slot.GuideSid, slot.Position), written);

					var entry = new JObject();
					entry["record"] = rec.Str("id");
					entry["guide"] = slot.GuideSid;
					entry["guideKey"] = slot.GuideKey;
					entry["element"] = loc;
					entry["position"] = (long)slot.Position;
					entry["trip"] = trip;
					summary.Add(entry);
				}
			}

			// Records one entry per written slot, plus the count and SID of every guide in the
			// world data, keyed by guide key.
			plan.World.Manifest["guides"] = summary;
			var counts = new JObject();
			foreach (var g in wd.Guides) counts[g.Key] = (long)g.Count;
			plan.World.Manifest["guideCounts"] = counts;
			var sids2 = new JObject();
			foreach (var g in wd.Guides) sids2[g.Key] = g.Sid;
			plan.World.Manifest["guideSids"] = sids2;
		}
		/// <summary>
		/// Fills the localized guide.line text with the display name, the number of chosen guides
		/// (0 without world data) and the price in coupons.
		/// </summary>
		public static string Line(GameIndex gi, Project p, JObject rec, WorldData wd, string lang)
		{
			var n = wd == null ? 0 : GuideOps.Chosen(wd, rec).Count;
			return string.Format(Strings.Get(lang, "guide.line"), GuideOps.DisplayName(gi, p, rec, lang),
				n.ToString(CultureInfo.InvariantCulture), NumFmt.Coupons(GuideOps.Price(rec), lang));
		}
	}
}
