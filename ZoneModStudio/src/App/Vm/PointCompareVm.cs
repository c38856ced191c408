/*
 * Builds the dialog that compares one saved history point with the project's current edits. Reload
 * asks the editor's history for its differences from the point, turns each into a row with the
 * owner's display name, the field label and before and after value texts, and files it under
 * added, removed or changed. Only non-empty groups are shown, always in that fixed order.
 * RestoreCmd hands the point back to the owning HistoryVm, and Relocalize rebuilds every row so
 * its texts follow the language.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
	// Compares one saved point of the history with the project's edits, grouped by added, removed and changed.
	public sealed class PointCompareVm : Bindable, IRelocalize
	{
		readonly MainVm main;
		readonly HistoryVm owner;
		readonly HistoryPoint point;
		public readonly ObservableCollection<PointGroupVm> Groups = new ObservableCollection<PointGroupVm>();

		public PointCompareVm(MainVm m, HistoryVm owner, HistoryPoint p)
		{
			main = m; this.owner = owner; point = p;
			Reload();
		}

		public void Reload()
		{
			Groups.Clear();
			var proj = main.Editor == null ? null : main.Editor.History;
			// With no editor or history open, Groups stays empty, so Same reads true and restore
			// is disabled.
			if (proj == null) return;
			var byGroup = new Dictionary<string, PointGroupVm>(StringComparer.Ordinal);
			// The buckets are created up front, and the second pass over the same array fixes the
			// display order whatever order Compare returns.
			foreach (var key in new[] { "added", "removed", "changed" })
				byGroup[key] = new PointGroupVm { Key = key };
			var gi = main.S.Index;
			foreach (var d in proj.Compare(point.Id))
			{
				// The current value is used when it exists, otherwise the earlier one, so a
				// removed edit still yields a name and a field.
				var ee = new EditEntry(d.Now ?? d.Then);
				var line = new EditLineVm { E = ee };
				line.Owner = gi == null ? null : ProjectPanelVm.NamedOwner(gi, ee);
				line.Technical = main.Technical;
				string who = line.Name;
				var rec = gi == null ? null : ProjectPanelVm.OwnerOf(gi, ee);
				if (rec != null) who = Labels.Display(rec);
				// Disabled edits are tagged on their field label.
				string what = line.FieldLabel + (d.List == "disabledEdits" ? " · " + Loc.Get("off.tag") : "");
				byGroup[d.Group].Rows.Add(new PointRowVm
				{
					Group = d.Group, Name = who, Field = what,
					Then = d.Then == null ? null : Value(gi, d.Then),
					Now = d.Now == null ? null : Value(gi, d.Now)
				});
			}
			foreach (var key in new[] { "added", "removed", "changed" })
				if (byGroup[key].Rows.Count > 0) Groups.Add(byGroup[key]);
			RaiseAll();
		}

		static string Value(GameIndex gi, JObject o)
		{
			// Renders a bare edit object through EditLineVm, so before and after values read as
			// they do in the edit list.
			var l = new EditLineVm { E = new EditEntry(o) }; return l.NewText;
		}

		public ObservableCollection<PointGroupVm> GroupList { get { return Groups; } }
		public bool Same { get { return Groups.Count == 0; } }
		public string Title { get { return Loc.F("hist.cmp.title", HistoryText.PointLabel(point, Loc.I.Lang)); } }
		public string Sub { get { return Loc.F("hist.cmp.sub", HistoryText.When(point.Utc, Loc.I.Lang), Fmt.Changes(point.Edits)); } }
		/// <summary>
		/// Restore is offered only when the history is writable and the point actually differs.
		/// </summary>
		public ICommand RestoreCmd { get { return new Cmd(() => owner.RestorePoint(point), () => owner.Writable && !Same); } }
		public ICommand CloseCmd { get { return new Cmd(() => { main.Dialog = null; }); } }

		public void Relocalize() { Reload(); }
	}
}
