using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Vm
{
	public sealed class ComparePickerVm : Bindable, IRelocalize, IFocusFirst
	{
		readonly EditorVm ed;
		readonly Record a;
		readonly bool makeLike;

		System.Collections.Generic.List<Record> Copies()
		{
			// The search starts from the same-name ancestor when one exists, so a copy sees its
			// siblings as well as its own root.
			var top = ed.Gi.SameNameAncestor(a, global::ZoneModStudio.App.Ui.Loc.I.Lang) ?? a;
			var o = new System.Collections.Generic.List<Record>();
			// The top card is added without the kind and hidden checks that the inheritors below
			// must pass.
			if (!ReferenceEquals(top, a)) o.Add(top);
			// Inheritors must match this card's kind and be visible, and this card itself is
			// always left out.
			foreach (var h in ed.Gi.SameNameInheritors(top, global::ZoneModStudio.App.Ui.Loc.I.Lang))
				if (!ReferenceEquals(h, a) && h.Kind == a.Kind && !h.Hidden) o.Add(h);
			return o;
		}

		// Every other record of the same kind in the same item class, copies left out.
		System.Collections.Generic.List<Record> SameClass()
		{
			var klass = ed.Gi.ClassOf(a);
			var o = new System.Collections.Generic.List<Record>();
			foreach (var r in ed.Gi.Records)
				if (!ReferenceEquals(r, a) && r.Kind == a.Kind && !r.Hidden && ed.Gi.ClassOf(r) == klass
					&& ed.Gi.SameNameAncestor(r, global::ZoneModStudio.App.Ui.Loc.I.Lang) == null) o.Add(r);
			// Sorted by the displayed name in the current culture, ignoring case, so the order
			// follows the UI language.
			o.Sort((p, q) => string.Compare(Labels.Display(p), Labels.Display(q), StringComparison.CurrentCultureIgnoreCase));
			return o;
		}

		System.Collections.Generic.List<Record> Recent()
		{
			var o = new System.Collections.Generic.List<Record>();
			foreach (var r in ed.RecentCards)
				if (!ReferenceEquals(r, a) && r.Kind == a.Kind && !o.Contains(r)) o.Add(r);
			return o;
		}

		public ComparePickerVm(EditorVm ed, Record a, bool makeLike) { this.ed = ed; this.a = a; this.makeLike = makeLike;
			// The default chip is "class". It becomes "copies" only when this card has copies, and
			// that must happen before Fill so the first list matches the chip.
			if (Copies().Count > 0) chip = "copies"; Fill(); }
		public string FocusId { get { return "PickFilter"; } }
		public string Title { get { return global::ZoneModStudio.App.Ui.Loc.F(makeLike ? "cmp.pick.makelike" : "cmp.pick.title", Labels.Display(a)); } }
		public string Placeholder { get {
			// A weapon compares with a weapon, not with «any card».
			var k = "cmp.pick.ph." + a.Kind;
			return global::ZoneModStudio.App.Ui.Loc.Has(k) ? global::ZoneModStudio.App.Ui.Loc.Get(k) : global::ZoneModStudio.App.Ui.Loc.Get("cmp.pick.ph.item"); } }

		string filter = "";
		public string Filter { get { return filter; } set { if (!Set(ref filter, value ?? "", "Filter")) return;
			// Typing a non-blank filter moves the chip to "all", so no chip shows as selected
			// while search results are listed. After the filter is cleared the chip stays "all",
			// and Fill then falls back to the same-class list.
			if (filter.Trim().Length > 0) { chip = "all"; RaiseChips(); }
			Fill(); } }

		string chip = "class";
		public bool ChipCopies { get { return chip == "copies"; }
			// A radio button that is being unchecked sets false, and that is ignored here. The
			// backing field is cleared directly so the Filter setter does not run again and reset
			// the chip. Raise("Filter") still empties the text box.
			set { if (!value) return; chip = "copies"; filter = ""; Raise("Filter"); RaiseChips(); Fill(); } }
		public bool ChipClass { get { return chip == "class"; }
			set { if (!value) return; chip = "class"; filter = ""; Raise("Filter"); RaiseChips(); Fill(); } }
		public bool ChipRecent { get { return chip == "recent"; }
			set { if (!value) return; chip = "recent"; filter = ""; Raise("Filter"); RaiseChips(); Fill(); } }

		public string CopiesLabel { get { return global::ZoneModStudio.App.Ui.Loc.Get("cmp.pick.copies"); } }
		/// <summary>
		/// These counts are recomputed on every read by walking the index, and are not cached.
		/// </summary>
		public string CopiesCount { get { return Fmt.Count(Copies().Count); } }
		public string ClassLabel { get { var k = ed.Gi.ClassOf(a);
			var p = "ui.classes." + k;
			return global::ZoneModStudio.App.Ui.Loc.Has(p) ? global::ZoneModStudio.App.Ui.Loc.Get(p) : global::ZoneModStudio.App.Ui.Loc.Get("ui.class." + k); } }
		public string ClassCount { get { return Fmt.Count(SameClass().Count); } }
		public string RecentLabel { get { return global::ZoneModStudio.App.Ui.Loc.Get("cmp.pick.recent"); } }
		public string RecentCount { get { return Fmt.Count(Recent().Count); } }

		public readonly System.Collections.ObjectModel.ObservableCollection<PickRowVm> Rows = new System.Collections.ObjectModel.ObservableCollection<PickRowVm>();

		// ItemsSource needs a STABLE collection instance.
		public System.Collections.ObjectModel.ObservableCollection<PickRowVm> RowList { get { return Rows; } }
		public bool HasRows { get { return Rows.Count > 0; } }
		public bool NoRows  { get { return Rows.Count == 0; } }
		PickRowVm selected;

		void Fill()
		{
			Rows.Clear();
			System.Collections.Generic.List<Record> list;
			// A non-blank filter always wins over the chip.
			if (filter.Trim().Length > 0)
			{
				list = new System.Collections.Generic.List<Record>();
				// The search is limited to this card's kind and asks for at most 200 hits.
				foreach (var h in ed.Gi.Find(filter, a.Kind, null, false, global::ZoneModStudio.App.Ui.Loc.I.Lang, 200).Hits)
					if (!ReferenceEquals(h.Record, a)) list.Add(h.Record);
			}
			else list = chip == "copies" ? Copies() : chip == "recent" ? Recent() : SameClass();

			// Every source is capped at 200 rows, whether it comes from the search or from a chip
			// list.
			foreach (var r in System.Linq.Enumerable.Take(list, 200))
				Rows.Add(new PickRowVm { R = r, Ed = ed });
			// HasRows and NoRows are computed from Rows, so they have to be raised after every
			// refill.
			RaiseMany("HasRows", "NoRows");
		}
		void RaiseChips() { RaiseMany("ChipCopies", "ChipClass", "ChipRecent"); }

		public PickRowVm Selected { get { return selected; }
			// Pick runs only when the selection actually changes to a row. Setting it to null, or
			// to the same row again, does nothing.
			set { if (Set(ref selected, value, "Selected") && value != null) Pick(value); } }

		public void Pick(PickRowVm r)
		{
			// The picker is closed before the comparison opens, so the comparison screen is not
			// replaced by the picker again.
			ed.Main.Dialog = null;
			ed.OpenCompare(a, r.R);
			// «Make it like» goes STRAIGHT to the review sheet.
			if (makeLike && ed.Compare != null) ed.Compare.MakeLikeCmd.Execute(null);
		}

		/// <summary>
		/// Enter in the filter takes the first listed row. With an empty list it does nothing.
		/// </summary>
		public ICommand PickFirstCmd { get { return new Cmd(delegate { if (Rows.Count > 0) Pick(Rows[0]); }); } }
		public ICommand CloseCmd { get { return new Cmd(delegate { ed.Main.Dialog = null; }); } }
		public void Relocalize() { Fill(); RaiseAll(); }
	}

	// One box, one row.
	public sealed class MakeLikeRowVm : Bindable
	{
		readonly MakeLikeVm sheet;
		public readonly MakeLikeRow M;
		public MakeLikeRowVm(MakeLikeVm sheet, MakeLikeRow m) { this.sheet = sheet; M = m; }

		public bool Checked { get { return M.Checked; }
			// A disabled row refuses the change. A repeated value changes nothing and raises
			// nothing. After a real change, the sheet's apply label and counts are refreshed.
			set { if (!M.Enabled || M.Checked == value) return; M.Checked = value; Raise("Checked"); sheet.RaiseCounts(); } }
		/// <summary>
		/// A read-only sheet greys out every box, whatever the row itself allows.
		/// </summary>
		public bool Enabled { get { return M.Enabled && !sheet.ReadOnly; } }
		/// <summary>
		/// A row whose values are already equal shows no box at all.
		/// </summary>
		public bool Checkable { get { return M.Reason != "same"; } }

		string Show(CardField f, string raw)
		{ return f == null || raw == null ? "—" : ZoneModStudio.Core.Present.ValueText.Of(f.Def, f.Kind, raw, Loc.I.Lang, true); }

		public string Label { get { return M.Row.Def.Label(Loc.I.Lang); } }
		public string Now { get { return Show(M.Row.A, M.Row.ACurrent) + (M.Row.AEdited ? " " + Loc.Get("cmp.yours") : ""); } }
		public string Will { get { return M.Reason == "same" ? Loc.Get("cmp.same.short")
			: Show(M.Row.B ?? M.Row.A, M.Row.BCurrent); } }

		public string Note { get {
			switch (M.Reason)
			{
				case "edited":  return Loc.Get("cmp.note.edited");
				case "shared":  return Loc.Get("cmp.shared");
				case "kind":    return Loc.Get("cmp.kind");
				case "onlyA": case "onlyB": return Loc.Get("cmp.note.missing");
				case "readonly":return Loc.Get("cmp.readonly");
				case "blocked": return Loc.Get("cmp.blocked");
				case "same":    return null;
				default:
					// A row with no special reason gets a note only when it reaches other cards.
					return M.Reaches.Count > 0
						? Loc.F("cmp.note.reaches", Fmt.CountOf(M.Reaches.Count, "ui.forms.item"))
						: null;
			} } }
		public bool HasNote { get { return Note != null; } }
		public bool Tagged { get { return M.Tagged; } }

		// Spoken as one line: «Name: was → would become».
		public string AutoName { get { var s = Label + ": " + Now + " → " + Will;
			return s; } }
	}

	public sealed class MakeLikeVm : Bindable, IRelocalize, IFocusFirst
	{
		readonly CompareVm cmp;
		public readonly MakeLikePlan Plan;
		public string FocusId { get { return "MakeLikeApply"; } }
		public bool ReadOnly { get { return cmp.ReadOnly; } }

		public readonly System.Collections.ObjectModel.ObservableCollection<MakeLikeRowVm> Rows = new System.Collections.ObjectModel.ObservableCollection<MakeLikeRowVm>();

		// A STABLE collection instance, or the binding takes one snapshot and never updates.
		public System.Collections.ObjectModel.ObservableCollection<MakeLikeRowVm> RowList { get { return Rows; } }

		public MakeLikeVm(CompareVm cmp, MakeLikePlan plan)
		{
			this.cmp = cmp; Plan = plan;
			foreach (var m in plan.Rows) Rows.Add(new MakeLikeRowVm(this, m));
			Log.Info("make-like sheet: " + plan.Compare.A.Ref + " like " + plan.Compare.B.Ref + ", "
				+ plan.CheckedCount + " of " + plan.Rows.Count + " row(s) checked");
		}

		public string Title { get { return global::ZoneModStudio.App.Ui.Loc.F("cmp.sheet.title",
			Labels.Display(Plan.Compare.A), Labels.Display(Plan.Compare.B)); } }
		// The sub-line names the card the values come from.
		public string Sub { get { return global::ZoneModStudio.App.Ui.Loc.F("cmp.sheet.sub", Labels.Quoted(Labels.Display(Plan.Compare.B))); } }

		public void RaiseCounts() { RaiseMany("ApplyLabel", "CanApply", "ApplyTip", "AlsoText", "HasAlso", "AlsoWarn"); Cmd.Requery(); }
		public int Count { get { return Plan.CheckedCount; } }
		public string ApplyLabel { get { return global::ZoneModStudio.App.Ui.Loc.F("cmp.sheet.apply", Count); } }
		public bool CanApply { get { return Count > 0 && !ReadOnly; } }
		public string ApplyTip { get { return Count == 0 ? global::ZoneModStudio.App.Ui.Loc.Get("cmp.sheet.none") : null; } }

		// The other cards the checked rows actually reach.
		System.Collections.Generic.List<Record> Reached()
		{
			var o = new System.Collections.Generic.List<Record>();
			foreach (var r in Plan.Rows)
				if (r.Checked && r.Enabled)
					foreach (var x in r.Reaches) { if (!o.Contains(x)) o.Add(x); }
			return o;
		}
		// Warn once the edit reaches a card that is not another copy of this item.
		public bool AlsoWarn { get {
			return Reached().Exists(delegate (Record x)
			{ return GameIndex.Normalize(x.Display(Loc.I.Lang)) != GameIndex.Normalize(Plan.Compare.A.Display(Loc.I.Lang)); }); } }
		public string AlsoText { get {
			var also = Reached();
			if (also.Count == 0) return null;
			// Say how many, and name one first: a card with another name goes ahead of a copy of this item.
			var own = GameIndex.Normalize(Plan.Compare.A.Display(Loc.I.Lang));
			also.Sort(delegate (Record x, Record y)
			{ return (GameIndex.Normalize(x.Display(Loc.I.Lang)) == own).CompareTo(GameIndex.Normalize(y.Display(Loc.I.Lang)) == own); });
			var first = also[0];
			var label = Labels.Quoted(Labels.Display(first));
			// When the first one is another COPY of this item, the bare name is ambiguous: say WHICH it is.
			if (GameIndex.Normalize(first.Display(Loc.I.Lang)) == own)
			{
				var gi = cmp.Ed.Gi;
				// With no same-name ancestor, the role is described against A.
				var ancestor = gi.SameNameAncestor(first, global::ZoneModStudio.App.Ui.Loc.I.Lang) ?? Plan.Compare.A;
				label = label + " (" + Labels.Role(gi, first, ancestor).ToLower(Loc.Culture) + ")";
			}
			// "also" reports the number of other cards. For example, with 3 reached cards it names
			// one and says 2 more.
			return also.Count == 1
				? Loc.F("cmp.sheet.also.one", label)
				: Loc.F("cmp.sheet.also", label, also.Count - 1);
		} }
		public bool HasAlso { get { return AlsoText != null; } }
		public string AlsoTone { get { return AlsoWarn ? "caution" : "layers"; } }

		// Whether the values are also written to the cards that inherit from this one.
		public bool HasInheritors { get { return Plan.InheritorCount > 0; } }
		public string InheritorsText { get { return Loc.F("cmp.sheet.inheritors",
			Labels.Quoted(Labels.Display(Plan.Compare.A)), Fmt.CountOf(Plan.InheritorCount, "ui.forms.item")); } }
		public bool Inheritors { get { return Plan.Inheritors; }
			set { if (Plan.Inheritors != value) { Plan.Inheritors = value; Raise("Inheritors"); } } }

		/// <summary>
		/// The sheet closes before anything is written.
		/// </summary>
		public ICommand ApplyCmd { get { return new Cmd(delegate { var v = cmp.Ed.Main; v.Dialog = null;
			// Make-like WRITES, so without an open project one is made first.
			if (cmp.Ed.P == null) v.NewProject(delegate { DoApply(); });
			else DoApply(); }, delegate { return CanApply; }); } }
		void DoApply()
		{
			// The count and the reach are read before ApplyMakeLike runs, so the toast describes
			// the plan as it stood when Apply was pressed.
			var n = Count;
			var reached = Reached().Count;
			var ra = Plan.Compare.A;
			var rb = Plan.Compare.B;
			// The name texts are built lazily, so the toast formats them when it is shown.
			Func<string> name = () => Labels.Display(ra);
			Func<string> like = () => Labels.Quoted(Labels.Display(rb));
			Func<string> fields = () => Fmt.CountOf(n, "ui.forms.field");
			if (reached > 0)
				cmp.Ed.ApplyMakeLike(Plan, "ui.toast.makelike.also", name, fields, like,
					new Func<string>(() => Fmt.CountOf(reached, "ui.forms.item")));
			else
				cmp.Ed.ApplyMakeLike(Plan, "ui.toast.makelike", name, fields, like);
			// After writing, the comparison is rebuilt because the values that were compared have
			// changed.
			cmp.Rebuild();   // the differences themselves changed
		}
		public ICommand CancelCmd { get { return new Cmd(delegate { cmp.Ed.Main.Dialog = null; }); } }

		/// <summary>
		/// Each row is raised first, so row text is already in the new language when the sheet's
		/// own text updates.
		/// </summary>
		public void Relocalize() { foreach (var r in Rows) r.RaiseAll(); RaiseAll(); }
	}

	public static class Labels
	{
		public static Func<GameIndex> CurrentIndex;
		public static Func<bool> CurrentTechnical;
		public static string Role(GameIndex gi, Record r, Record root)
		{
			var how = ZoneModStudio.Core.Present.Roles.Of(r, root);
			switch (how.Key)
			{
				// Weapon and armor take the ".f" wording and every other kind takes ".m". Both
				// keys must exist in every language.
				case "regular":   return Loc.Get(r.Kind == "weapon" || r.Kind == "armor" ? "ui.copy.regular.f" : "ui.copy.regular.m");
				case "character": return Loc.F("ui.copy.character", ZoneModStudio.Core.Present.Roles.CharacterName(gi, how.Fragment, Loc.I.Lang));
				default:          return Loc.Get("ui.copy." + how.Key);
			}
		}

		public static string LayerTag(string layer)
		{
			// The base layer gets no tag. Edition packs share one localised tag, and any other
			// layer is shown by its name in upper case.
			if (layer == "base") return null;
			if (layer == "dlc1") return "DLC1";
			return ZoneModStudio.Core.Model.Packs.IsEdition(layer) ? Loc.Get("ui.tag.edition") : layer.ToUpperInvariant();
		}

		public static string Kind(string kind) { return Loc.Get("kind." + kind); }

		/// <summary>
		/// With no index provider set, Gi is null. Technical is false until a provider is set.
		/// </summary>
		static GameIndex Gi { get { return CurrentIndex == null ? null : CurrentIndex(); } }
		static bool Technical { get { return CurrentTechnical != null && CurrentTechnical(); } }

		// Names given to cards the game never named.
		public static Func<RecordLabels> CurrentLabels;

		public static string Display(Record r) { return Display(r, Loc.I.Lang); }
		public static string Display(Record r, string lang)
		{
			if (r == null) return null;
			// A merchant has no single name of its own.
			if (r.Kind == "trader") return ZoneModStudio.Core.Present.TraderLabels.Title(Gi, r, lang);
			// A label is used only when the card has no name of its own. Otherwise the card's own
			// display text is used.
			return LabelOf(r, lang) ?? r.Display(lang);
		}

		// A label's name for this card in the given language, or null.
		// Only when the card ships no name of its own, and never a merchant's.
		public static string LabelOf(Record r, string lang)
		{
			// Any shipped name in either language disables labels for the card, even when the
			// other language has no name.
			if (r == null || r.NameUk != null || r.NameEn != null || r.Kind == "trader" || CurrentLabels == null) return null;
			var labels = CurrentLabels();
			return labels == null ? null : labels.For(r, lang);
		}

		// Whether the shown name is a label, and whose label it is.
		public static bool IsLabelled(Record r) { return LabelOf(r, Loc.I.Lang) != null; }
		public static string LabelTip(Record r)
		{
			if (r == null || CurrentLabels == null || !IsLabelled(r)) return null;
			var hit = CurrentLabels().Find(r);
			// A label with no pack found is treated as the user's own.
			return hit == null || hit.Pack.Mine ? Loc.Get("labels.tag.mine")
				: Loc.F("labels.tag.pack", hit.Pack.Title(Loc.I.Lang));
		}

		// Where a trader is, under the title in the list.
		public static string TraderPlace(Record r) { return r != null && r.Kind == "trader"
			? ZoneModStudio.Core.Present.TraderLabels.Line(r, Loc.I.Lang, Technical) : null; }

		// The PLACE alone, for the card head: the title already says the trader.
		public static string Spot(Record r) { return r != null && r.Kind == "trader"
			? ZoneModStudio.Core.Present.TraderLabels.Place(r, Loc.I.Lang, Technical) : null; }

		// The other language's name, for the secondary line.  A label that reads the same in both
		// languages is not repeated.
		public static string Other(Record r)
		{
			// The other language is always English or Ukrainian. Any UI language other than "uk"
			// counts as English.
			var other = Loc.I.Lang == "uk" ? "en" : "uk";
			if (r.Kind == "trader") return ZoneModStudio.Core.Present.TraderLabels.Names(r, other);
			var alt = LabelOf(r, other);
			// When a label exists in the other language, the card's own names are not consulted.
			// If the label reads the same in both languages, nothing is returned.
			if (alt != null) return alt == LabelOf(r, Loc.I.Lang) ? null : alt;
			return Loc.I.Lang == "uk" ? r.NameEn : r.NameUk;
		}

		// Guillemets in Ukrainian, curly quotes otherwise; a name already quoted stays as it is.
		public static string Quoted(string name)
		{
			// Null or empty input is returned unchanged. Any quote mark anywhere in the name also
			// leaves it as it is.
			if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '«', '“', '"' }) >= 0) return name;
			return Loc.I.Lang == "uk" ? "«" + name + "»" : "“" + name + "”";
		}
	}

	public sealed class ResultVm : Bindable
	{
		public Record R;             // the card itself, or the copy the search matched
		public Record Root;          // the card the group opens on
		public bool IsChild { get; set; }
		public int CopyCount { get; set; }
		public bool IsGroup { get { return CopyCount > 0 && !IsChild; } }
		public EditorVm Ed;
		public string Query;

		bool expanded;
		public bool Expanded { get { return expanded; } set { if (Set(ref expanded, value, "Expanded")) Raise("CopiesText"); } }
		public string Name { get { return Labels.Display(R); } }

		// The sentence a match came from, when the name itself did not carry it.  SnippetLang is the
		// language it is actually written in.
		public string[] Snippet;
		public string SnippetLang;
		public bool HasSnippet { get { return Snippet != null; } }

		// What KIND of copy the sentence belongs to: its role against the nearest card of the same name,
		// or, for a root whose name another row also shows, its own role.
		public string SnipRole { get {
			if (Snippet == null || Ed.Gi == null) return null;
			var card = Ed.Gi.SameNameAncestor(R, global::ZoneModStudio.App.Ui.Loc.I.Lang);
			if (card != null && !ReferenceEquals(card, R)) return Labels.Role(Ed.Gi, R, card) + " · ";
			var name = Name;
			// A root row gets a role only when another result row shows exactly the same name.
			if (Ed.Results.Count((ResultVm x) => !ReferenceEquals(x, this) && x.Name == name) <= 0) return null;
			return Labels.Role(Ed.Gi, R, R) + " · ";
		} }
		public string SnipHead { get {
			// Snippet holds three parts in order: the text before the match, the match, and the
			// text after it.
			if (Snippet != null) return Snippet[0];
			return null; } }
		public string SnipMatch { get {
			if (Snippet != null) return Snippet[1];
			return null; } }
		public string SnipTail { get {
			if (Snippet != null) return Snippet[2];
			return null; } }
		// The sentence is from the OTHER language than the one the app is showing: say so.
		public string SnippetTip { get {
			return Snippet != null && SnippetLang != null && SnippetLang != global::ZoneModStudio.App.Ui.Loc.I.Lang
				? global::ZoneModStudio.App.Ui.Loc.Get("desc.fallback.tip") : null; } }

		// The part of the NAME the query matched, so the row can bold it in place.
		int[] Span { get { return IsChild ? null : ZoneModStudio.Core.Present.Words.MatchSpan(Name, Query); } }
		public string NameHead { get { var s = Span; return s == null ? Name : Name.Substring(0, s[0]); } }
		public string NameMatch { get { var s = Span; return s == null ? "" : Name.Substring(s[0], s[1]); } }
		public string NameTail { get { var s = Span; return s == null ? "" : Name.Substring(s[0] + s[1]); } }

		// The other language's name, unless it reads the same.
		public string Other {
			get {
				var o = Labels.Other(R);
				// The other name is dropped when it equals the shown name, which can be a label.
				return o != null && o != Name ? o : null;
			}
		}

		// What kind of copy this is, against the card the group opens on.
		public string RoleText { get { return Labels.Role(Ed.Gi, R, Root); } }
		public bool HasMatched { get { return Matched != null; } }

		// Why THIS card was listed, printed on the row's second line.
		public string Matched;

		public string Line2 {
			get {
				var p = new System.Collections.Generic.List<string>();
				if (Matched != null)
				{
					// A root row does not repeat its own role before the match reason.
					if (!ReferenceEquals(R, Root)) p.Add(RoleText);
					p.Add(Matched);
					if (Ed.Main.Technical) p.Add(R.Key);   // the key, in technical mode
					return string.Join(" · ", p.ToArray());
				}
				if (IsChild) p.Add(RoleText);
				// A merchant is shown by where it is, anything else by its class.
				else if (R.Kind == "trader") p.Add(Labels.TraderPlace(R));
				else p.Add(Loc.Get("ui.class." + Ed.Gi.ClassOf(R)));

				// Child rows leave out the other-language name and show only their role.
				if (!IsChild && Other != null) p.Add(Other);
				if (Ed.Main.Technical) p.Add(R.Key);   // the key, in technical mode
				return string.Join(" · ", p.ToArray());
			} }

		public string CopiesText { get { return IsGroup ? Loc.F("ui.result.copies", Fmt.CountOf(CopyCount, "ui.forms.copy")) : null; } }
		public string KindLabel { get { return Labels.Kind(R.Kind); } }

		// A child that is an edition of its root carries no tag of its own.
		public string Tag { get { return IsChild && ZoneModStudio.Core.Present.Roles.Of(R, Root).Key == "edition" ? null : Labels.LayerTag(R.Layer); } }
		public bool HasTag { get { return Tag != null; } }

		// The one glyph for what KIND of item this is.
		public string Glyph { get { return ZoneModStudio.Core.Index.ItemClasses.Glyph(Ed.Gi.ClassOf(R), R.Kind); } }

		// 1: the card itself was edited, 2: an edit elsewhere reaches it.
		int mark;
		/// <summary>
		/// Automation includes the mark, so it has to be raised together with Edited and Indirect.
		/// </summary>
		public int Mark { get { return mark; } set { if (Set(ref mark, value, "Mark")) RaiseMany("Edited", "Indirect", "Automation"); } }
		public bool Edited { get { return mark == 1; } }
		public bool Indirect { get { return mark == 2; } }
		/// <summary>
		/// Any mark other than 1 uses the indirect text, including 0.
		/// </summary>
		public string MarkTip { get { return global::ZoneModStudio.App.Ui.Loc.Get(mark == 1 ? "ui.result.edited" : "ui.result.indirect"); } }

		public ICommand ExpandCmd { get { return new Cmd(delegate { Ed.ToggleGroup(this); }); } }
		public string ExpandName { get { return global::ZoneModStudio.App.Ui.Loc.Get(expanded ? "ui.result.collapse" : "ui.result.expand") + ": " + Name; } }

		// ONE sentence for a screen reader.
		public string Automation { get {
			// Children that have copies also list them here, even though CopiesText is empty for a
			// child.
			return Name + ", " + KindLabel + ", " + RoleText + (CopyCount > 0 ? ", " + CopiesText : "") +
				(mark == 1 ? ", " + global::ZoneModStudio.App.Ui.Loc.Get("ui.field.changed") : mark == 2 ? ", " + global::ZoneModStudio.App.Ui.Loc.Get("ui.result.indirect") : ""); } }
	}
}
