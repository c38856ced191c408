/*
 * View models for the home screen's goal tiles, the sheet opened for one goal, and the grouped
 * lines of the foreign page. GoalTileVm computes everything on read from its tile, the editor's
 * game index (ed.Gi) and project (ed.P), and hands itself to the editor when opened. GoalSheetVm
 * wraps a GoalVm built from a synthetic GoalHit, and Relocalize builds that hit and wrapper again
 * before raising every property. ForeignGroupVm is filled through its public fields and sample
 * list, and derives only display text from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
	// One goal tile: its title, tag and how many changes the project makes under it.
	public sealed class GoalTileVm : Bindable
	{
		public readonly GoalTile Tile;
		readonly EditorVm ed;

		public GoalTileVm(EditorVm ed, GoalTile tile) { this.ed = ed; Tile = tile; }

		public string Id { get { return Tile.Goal.Id; } }
		public string AutoId { get { return "GoalTile:" + Tile.Goal.Id; } }
		public string Glyph { get { return Tile.Glyph; } }
		public string Title { get { return Loc.Get("goal." + Tile.Goal.Id + ".tile.title"); } }
		public string Sub { get { return Loc.Get("goal." + Tile.Goal.Id + ".tile.sub"); } }
		/// <summary>
		/// Resolved afresh on every read, so TagKind, IsExperimental, IsOutline and TagText each
		/// run GoalTiles.Resolve again.
		/// </summary>
		public TileTarget Target { get { return GoalTiles.Resolve(Tile, ed.Gi); } }
		public string TagKind { get { return Target.Tag; } }
		public bool IsExperimental { get { return TagKind == "experimental"; } }
		public bool IsOutline { get { return TagKind == "viewonly" || TagKind == "notyet"; } }
		public string TagText { get { return TagKind == null ? null : Loc.Get("home.tile." + TagKind); } }
		/// <summary>
		/// Counted from ed.P on every read, so HasChanges, ChangesText and Automation each count
		/// again and always match the current project.
		/// </summary>
		public int Changes { get { return GoalTiles.Count(Tile, ed.P); } }
		public bool HasChanges { get { return Changes > 0; } }
		public string ChangesText
		{
			get
			{
				string k = "goal." + Tile.Goal.Id + ".count";
				var count = Fmt.Changes(Changes);
				// A goal without its own count wording shows the plain formatted change count
				// instead.
				return Loc.Has(k) ? Loc.F(k, count) : count;
			}
		}
		public string Automation
		{
			get
			{
				string s = Title + ". " + Sub + ".";
				if (TagText != null) s += " " + TagText + ".";
				// The change count is spoken only when it is above zero.
				if (HasChanges) s += " " + ChangesText + ".";
				return s;
			}
		}

		public string Tip { get { return Sub; } }
		public ICommand OpenCmd { get { return new Cmd(() => ed.OpenTile(this)); } }
	}

	// The sheet of one goal: a back button, then the goal's fields.
	public sealed class GoalSheetVm : Bindable, IRelocalize
	{
		readonly EditorVm ed;
		public readonly GoalDef Goal;

		public GoalVm Inner { get; private set; }

		public GoalSheetVm(EditorVm ed, GoalDef goal) { this.ed = ed; Goal = goal; Build(); }

		void Build()
		{
			var hit = new GoalHit { Goal = Goal, Score = 300 };
			// The tile's sheet fields; without them the goal's own fields.
			hit.Fields.AddRange(Goal.Tile != null && Goal.Tile.SheetFields.Count > 0 ? Goal.Tile.SheetFields : Goal.Fields);
			Inner = new GoalVm(ed, hit);
		}

		public string Id { get { return Goal.Id; } }
		public string Kicker { get { return Loc.Get("goal.sheet.kicker"); } }
		public string Title
		{
			get
			{
				string tk = "goal." + Goal.Id + ".tile.title";
				return Loc.Has(tk) ? Loc.Get(tk) : Loc.Get("goal." + Goal.Id + ".title");
			}
		}
		public string TitleUpper { get { return Title.ToUpper(Loc.Culture); } }
		public bool IsNotYet { get { return Goal.NotYet; } }
		public bool IsFieldGoal { get { return !Goal.NotYet; } }
		/// <summary>The goal's fields as the table's columns, on the rows of its first card.</summary>
		public bool CanTable { get { return TableKind != null; } }
		string TableKind
		{
			get
			{
				// No table for goals marked NotYet or with no fields; otherwise the kind is the
				// first card the hit yields.
				string k = Goal.NotYet || Inner.Hit.Fields.Count == 0 ? null : Inner.Hit.Cards().FirstOrDefault();
				// The card only counts as a table kind if it is listed in RowSets.Kinds, so
				// CanTable is false for any other card.
				return k != null && Array.IndexOf(ZoneModStudio.Core.Table.RowSets.Kinds, k) >= 0 ? k : null;
			}
		}
		public ICommand TableCmd
		{
			get
			{
				return new Cmd(() =>
				{
					// The table is opened first, and its columns are set only if ed.Table exists
					// afterwards.
					ed.OpenTable(new ZoneModStudio.Core.Table.RowSet { Kind = TableKind }, null);
					// One column per sheet field, in the order of Inner.Hit.Fields.
					ed.Table?.UseColumns(Inner.Hit.Fields.Select(f => ZoneModStudio.Core.Table.ColumnKey.Field(f)).ToList());
				}, () => CanTable);
			}
		}
		public string NotYetText { get { return Loc.Get("ui.goal.notyet"); } }
		public string Why { get { return Goal.NotYet || Goal.Partial ? Loc.Get("goal." + Goal.Id + ".why") : null; } }
		public bool HasWhy { get { return Why != null; } }
		public string Text { get { return Inner.Text; } }
		public bool HasText { get { return !Goal.NotYet; } }
		public System.Collections.ObjectModel.ObservableCollection<ActionVm> ActionList { get { return Inner.Actions; } }
		public bool HasActions { get { return Inner.Actions.Count > 0; } }
		public string NowKicker { get { return Loc.Get("goal.sheet.now"); } }
		public string BackText { get { return Loc.Get("goal.sheet.back"); } }
		public ICommand BackCmd { get { return new Cmd(() => ed.CloseSheet()); } }
		public string Automation { get { return Title + ". " + (IsNotYet ? NotYetText + " " + Why : Text); } }

		/// <summary>
		/// Build replaces Inner with a new GoalVm, so RaiseAll is needed for bindings to Inner,
		/// Text and ActionList to pick up the new object.
		/// </summary>
		public void Relocalize() { Build(); RaiseAll(); }
	}

	// One line on the foreign page: how many were left, grouped by kind.
	public sealed class ForeignGroupVm : Bindable
	{
		public string Kind;
		public int Count;
		public List<string> Samples { get; } = new List<string>();
		public string Title { get { return Loc.Get("imp.kind." + Kind); } }

		public string Detail
		{
			get
			{
				string names = string.Join(", ", Samples.Take(3).ToArray());
				// With five samples, the first three are joined by commas and the "more" text is
				// given 2.
				if (Samples.Count > 3) names += " " + Loc.F("ui.inherit.more", Samples.Count - 3);
				return names;
			}
		}

		public bool HasDetail { get { return Samples.Count > 0; } }
		/// <summary>
		/// The count is shown in parentheses after the title, which Automation repeats.
		/// </summary>
		public string CountText { get { return "(" + Fmt.Count(Count) + ")"; } }
		public string Automation { get { return Title + " " + CountText; } }
	}
}
