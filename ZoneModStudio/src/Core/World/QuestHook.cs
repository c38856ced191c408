/*
 * Builds quest patches as node chains. A tick node and a container hub in the root graph start the
 * quest. After them come a start node, the caller's steps in order, a hold node and an end node,
 * and each step is launched by the node before it. QuestStep holds a step's node type, SID role
 * and fields, while Relation, Enter and Lair build common steps. Add writes the quest and all its
 * nodes as roots owned by one record and lists the quest in the plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.Core.World
{
	/// <summary>One step of a quest chain: its node type, the role used in its SID and its fields.</summary>
	public sealed class QuestStep
	{
		public string Type;                       // EQuestNodeType::X
		public string Role = "Do";                // part of the node SID
		/// <summary>
		/// Appended after the node's Launchers block.
		/// </summary>
		public readonly List<PatchNode> Fields = new List<PatchNode>();
		/// <summary>Inserted right after the node's NodeType, ahead of its Launchers.</summary>
		public readonly List<PatchNode> Head = new List<PatchNode>();
	}

	public static class QuestHook
	{
		public const string NodeGroup = "QuestNodePrototypes";
		public const string QuestGroup = "QuestPrototypes";
		public const string Player = "Player";
		public const string PlayerGuid = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";

		public static string NodeFile(string modKey) { return NewRecords.NewFilePath("BaseGame", NodeGroup, modKey); }
		public static string QuestFile(string modKey) { return NewRecords.NewFilePath("BaseGame", QuestGroup, modKey); }

		/// <summary>
		/// Creates one non-excluding launcher whose single connection points to node SID from, with
		/// an empty name.
		/// </summary>
		static PatchNode Launchers(string from)
		{
			return N.S("Launchers", N.S("[0]",
				N.L("Excluding", "false"),
				N.S("Connections", N.S("[0]", N.L("SID", from), N.L("Name", "")))));
		}

		/// <summary>
		/// The first four kids are always SID, version, QuestSID and NodeType. Nodes relies on this
		/// order when it inserts a step's Head at index 4, ahead of any Launchers.
		/// </summary>
		static PatchNode Node(string sid, string quest, string type, string from, params PatchNode[] extra)
		{
			var n = new PatchNode { Name = sid, Kids = new List<PatchNode>() };
			n.Kids.Add(N.L("SID", sid));
			n.Kids.Add(N.L("NodePrototypeVersion", "1"));
			n.Kids.Add(N.L("QuestSID", quest));
			n.Kids.Add(N.L("NodeType", "EQuestNodeType::" + type));
			if (from != null) n.Kids.Add(Launchers(from));
			n.Kids.AddRange(extra);
			return n;
		}

		/// <summary>Builds the node chain of a quest: a tick root and a container hub in the root graph,
		/// then start, each step in order, hold and end.</summary>
		public static List<PatchNode> Nodes(string q, double startDelay, IList<QuestStep> steps)
		{
			// For q = "Q7" with a Relation step then an Enter step, the SIDs are Q7_Tick, Q7_Hub,
			// Q7_Start, Q7_Rel1, Q7_Enter2, Q7_Hold and Q7_End. The number counts all steps, not
			// each role separately.
			var tick = q + "_Tick"; var hub = q + "_Hub"; var sta = q + "_Start"; var hold = q + "_Hold"; var end = q + "_End";
			var r = new List<PatchNode>();
			r.Add(Node(tick, "rootgraph", "OnTickEvent", null,
				N.L("LaunchOnQuestStart", "true"), N.L("EventType", "EQuestEventType::OnTick"), N.L("TrackBeforeActive", "false")));
			var hubNode = new PatchNode { Name = hub, Kids = new List<PatchNode>() };
			hubNode.Kids.Add(N.L("SID", hub));
			hubNode.Kids.Add(N.L("NodePrototypeVersion", "1"));
			hubNode.Kids.Add(N.L("Repeatable", "true"));
			hubNode.Kids.Add(N.L("QuestSID", "rootgraph"));
			hubNode.Kids.Add(N.L("NodeType", "EQuestNodeType::Container"));
			// The hub's single output pin takes the end node's SID as its name.
			hubNode.Kids.Add(N.S("OutputPinNames", N.L("[0]", end)));
			hubNode.Kids.Add(Launchers(tick));
			hubNode.Kids.Add(N.L("ContaineredQuestPrototypeSID", q));
			r.Add(hubNode);
			r.Add(Node(sta, q, "Technical", null, N.L("LaunchOnQuestStart", "true"), N.L("StartDelay", N.F(startDelay))));
			var from = sta;
			for (var i = 0; i < steps.Count; i++)
			{
				var s = steps[i];
				var sid = q + "_" + s.Role + (i + 1).ToString(CultureInfo.InvariantCulture);
				var node = Node(sid, q, s.Type, from, s.Fields.ToArray());
				node.Kids.InsertRange(4, s.Head);
				r.Add(node);
				from = sid;
			}
			// Hold is launched by the last step, or by start when there are no steps. End gets an
			// empty Launchers value and no connection.
			r.Add(Node(hold, q, "Technical", from));
			r.Add(Node(end, q, "End", null, N.L("Launchers", ""), N.L("ExcludeAllNodesInContainer", "false")));
			return r;
		}

		public static PatchNode Quest(string q)
		{
			return N.S(q, N.L("SID", q), N.L("DLC", "None"));
		}

		public static QuestStep Relation(string first, string second, int value)
		{
			// Sets an absolute relationship value rather than a delta or a preset.
			return new QuestStep { Role = "Rel", Type = "ChangeRelationships",
				Fields =
				{
					N.L("FirstTargetSID", first), N.L("SecondTargetSID", second),
					N.L("UseDeltaValue", "false"), N.L("UsePreset", "false"), N.L("RelationshipValue", value.ToString(CultureInfo.InvariantCulture)),
					N.L("SetFactionRelationshipAsPersonal", "false"),
				} };
		}

		public static QuestStep Enter(string trigger)
		{
			return new QuestStep { Role = "Enter", Type = "Trigger",
				Fields =
				{
					N.L("EventType", "EQuestEventType::OnTriggerEnter"), N.L("TrackBeforeActive", "false"),
					N.L("TargetQuestGuid", PlayerGuid), N.L("TriggerQuestGuid", trigger),    // player enters
					N.L("bTriggersByAnybody", "false"), N.L("TriggerAction", "0"),
					N.L("RequiredSquadMembers", "ERequiredSquadMembers::AnyMember"), N.L("ReactType", "ETriggerReact::ReactOnAlive"),
				} };
		}

		public static QuestStep Lair(string lair, bool activate, bool despawn)
		{
			// Turns the lair named by its quest GUID on or off, optionally forcing a despawn.
			return new QuestStep { Role = "Lair", Type = "ToggleLairActivity",
				Fields =
				{
					N.L("TargetQuestGuid", lair),
					N.L("Activate", activate ? "true" : "false"), N.L("ForceDespawn", despawn ? "true" : "false"),
				} };
		}

		/// <summary>Writes the quest + its node chain as record-owned roots.</summary>
		public static void Add(RecordPlan plan, string recordId, string role, string q,
			double startDelay, IList<QuestStep> steps, WrittenRecord w)
		{
			// All nodes of a quest share one node file per mod key, and the quest uses one quest
			// file. The quest root is written before its nodes, in the order Nodes returns them.
			var nodeFile = NodeFile(plan.ModKey);
			var questFile = QuestFile(plan.ModKey);
			WorldPlanner.Root(plan, recordId, "world-quest", questFile, "BaseGame", QuestGroup, Quest(q), w);
			foreach (var node in Nodes(q, startDelay, steps))
				WorldPlanner.Root(plan, recordId, "world-node", nodeFile, "BaseGame", NodeGroup, node, w);
			plan.World.Quests.Add(q);
		}
	}
}
