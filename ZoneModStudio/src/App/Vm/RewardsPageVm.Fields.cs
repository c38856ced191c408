/*
 * View models for a rewards page: MoneyBoxVm backs one editable money bound of a reward variant,
 * and RewardVariantVm wraps a variant with its two boxes and the texts shown for it. A box's value
 * is the page's recorded edit for the variant's record and path, or else the variant's own figure.
 * Typed text is compared with that value in grouped form to decide whether the box is dirty.
 * Applying hands the raw text to the main editor and passes the box as the sink for the outcome.
 * RewardVariantVm.Refresh updates both boxes before raising its own derived texts, which read the
 * boxes' values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;

using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm {

	public sealed class MoneyBoxVm : Ui.Bindable, IFieldSink, Ui.IStepper {

		readonly RewardsPageVm page;

		readonly RewardVariant variant;

		public readonly string FieldId;

		public readonly List<string> Path;

		string input;

		string error;

		public MoneyBoxVm(RewardsPageVm page, RewardVariant v, string fieldId, List<string> path) {
			this.page = page;
			this.variant = v;
			FieldId = fieldId;
			Path = path;
			// input starts as the formatted current value, so a fresh box is not dirty
			input = Shown;
		}

		public string Vanilla {
			get {
				// ids ending in ".min" read MoneyMin; any other id reads MoneyMax
				return FieldId.EndsWith(".min", StringComparison.Ordinal) ? variant.MoneyMin : variant.MoneyMax;
			}
		}

		public string Current {
			get {
				// a recorded edit for this record and path wins over the variant's own figure
				EditEntry hit = page.Edit(variant.Record, Path);
				return hit == null ? Vanilla : hit.Value;
			}
		}

		string Shown {
			get {
				// text that doesn't read as a number shows as an empty string
				double? n = Num.Value(Current);
				return n.HasValue ? Ui.Fmt.Grouped(n.Value) : "";
			}
		}

		public string Input {
			get {
				return input;
			}
			set {
				// null is stored as empty, so the Trim in Dirty never meets null
				if (Set(ref input, value ?? "", "Input")) {
					Raise("Dirty");
				}
			}
		}

		public bool Dirty {
			get {
				// surrounding spaces don't count, but the rest must match the formatted value as
				// text
				return input.Trim() != Shown;
			}
		}

		public bool Changed {
			get {
				return page.Edit(variant.Record, Path) != null;
			}
		}

		public string Label {
			get {
				return Ui.Loc.Get(FieldId.EndsWith(".min", StringComparison.Ordinal) ? "rew.money.from" : "rew.money.to");
			}
		}

		public string Automation {
			get {
				return Ui.Loc.F("rew.option", variant.Number) + ", " + FieldCatalog.Get(FieldId).Label(Ui.Loc.I.Lang);
			}
		}

		public string Unit {
			get {
				return FieldCatalog.Get(FieldId).Unit(Ui.Loc.I.Lang);
			}
		}

		public string DecName {
			get {
				return Ui.Loc.F("ui.field.dec", Automation);
			}
		}

		public string IncName {
			get {
				return Ui.Loc.F("ui.field.inc", Automation);
			}
		}

		public void Step(int times) {
			// steps of a hundred from the typed value, or from the current one when the box can't be read
			double v;
			string why;
			if (!NumberInput.TryParse(input, "int", Ui.Loc.I.Lang, out v, out why)) {
				v = Num.Value(Current) ?? 0;
			}
			// clamped at zero, e.g. typed 250 with times -3 gives -50 and becomes 0, while times 2
			// gives 450
			double to = Math.Max(0, v + 100 * times);
			// the field is written directly rather than through Input, so both notifications are
			// raised by hand
			input = Ui.Fmt.Grouped(to);
			RaiseMany("Input", "Dirty");
			// nothing is applied when the step lands on the shown value, as when stepping down
			// from 0 again
			if (Dirty) {
				Apply();
			}
		}

		public string Error {
			get {
				return error;
			}
		}

		public bool HasError {
			get {
				return error != null;
			}
		}

		public ICommand ApplyCmd {
			get {
				// a new command on each read, enabled only while the box is dirty
				return new Ui.Cmd(Apply, () => Dirty);
			}
		}

		public void Apply() {
			if (!Dirty) {
				return;
			}

			page.Main.ReturnAfterQuestion(page);
			// Shown goes along as the value before the change; without an editor nothing is
			// applied
			page.Main.Editor?.Apply(variant.Record, new List<string>(Path), FieldId, input, this, FieldCatalog.Get(FieldId).Label(Ui.Loc.I.Lang), Shown, null, null);
		}

		public void FieldError(string text) {
			error = text;
			if (text == null) {
				// a null text means success, so input resyncs to the stored value; on an error the
				// typed text stays for correction
				input = Shown;
			}

			RaiseMany("Error", "HasError", "Input", "Dirty", "Changed");
			page.Changed();
		}

		public void FieldNote(string text) {
		}

		public void Refresh() {
			// the user's text is kept while an error is showing
			if (error == null) {
				input = Shown;
			}

			RaiseMany("Input", "Dirty", "Changed");
		}

		public void Revert() {
			// discards typed text and the error but leaves any stored edit in place
			error = null;
			input = Shown;
			RaiseMany("Error", "HasError", "Input", "Dirty", "Changed");
			page.Changed();
		}
	}

	public sealed class RewardVariantVm : Ui.Bindable {

		readonly RewardsPageVm page;

		public readonly RewardVariant V;

		public readonly MoneyBoxVm Min;

		public readonly MoneyBoxVm Max;

		/// <summary>
		/// when set, Kicker uses the longer extra title that names the quest
		/// </summary>
		readonly bool other;

		public RewardVariantVm(RewardsPageVm page, RewardVariant v, bool other = false) {
			this.page = page;
			V = v;
			this.other = other;
			// without money both boxes stay null, and the money texts below check for that
			if (v.HasMoney) {
				Min = new MoneyBoxVm(page, v, "reward.money.min", Rewards.MoneyMinPath);
				Max = new MoneyBoxVm(page, v, "reward.money.max", Rewards.MoneyMaxPath);
			}
		}

		public MoneyBoxVm MinBox {
			get {
				return Min;
			}
		}

		public MoneyBoxVm MaxBox {
			get {
				return Max;
			}
		}

		public static string ExtraTitle(RewardVariant v) {
			string q = v.CodeTitle(Ui.Loc.I.Lang);
			return q != null
				? Ui.Loc.F("rew.extra.quest", q, v.Human ?? Ui.Loc.Get("rew.extra.lower"))
				: v.Human == null ? Ui.Loc.Get("rew.extra") : Ui.Loc.F("rew.extra.named", v.Human);
		}

		public string Kicker {
			get {
				return V.Extra
					? other
						? ExtraTitle(V)
						: V.Human == null ? Ui.Loc.Get("rew.extra") : Ui.Loc.F("rew.extra.named", V.Human)
					: Ui.Loc.F("rew.option", V.Number);
			}
		}

		public string Tail {
			get {
				if (!page.Main.Technical) {
					return null;
				}

				return V.Extra ? V.Record.Key : V.Tail;
			}
		}

		public bool HasTail {
			get {
				return !string.IsNullOrEmpty(Tail);
			}
		}

		public bool HasMoney {
			get {
				return V.HasMoney;
			}
		}

		public bool NoMoney {
			get {
				return !V.HasMoney && !V.Empty;
			}
		}

		public bool IsEmpty {
			get {
				return V.Empty;
			}
		}

		public string Hard {
			get {
				double? ns = Min == null ? null : Num.Value(Min.Current);
				double? xs = Max == null ? null : Num.Value(Max.Current);
				if (ns == null) {
					return null;
				}

				long a = Rewards.HardMoney((long)ns.Value);
				// a missing or zero upper bound falls back to the lower, e.g. 1000 and 0 give a
				// single converted figure
				long b = Rewards.HardMoney((long) (xs == null || xs.Value == 0 ? ns.Value : xs.Value));
				// sorted so the range always reads low to high
				long lo = Math.Min(a, b);
				long hi = Math.Max(a, b);
				return Ui.Loc.F("rew.money.hard", lo == hi ? Ui.Fmt.Count(lo) : Ui.Fmt.Count(lo) + "–" + Ui.Fmt.Count(hi), page.DifficultyName(2));
			}
		}

		// what the block's own two counts say in words, when they run backwards
		public string MinMax {
			get {
				double? low = Min == null ? null : Num.Value(Min.Current);
				double? high = Max == null ? null : Num.Value(Max.Current);
				// a zero upper bound counts as unset, so only a nonzero upper below the lower is
				// reversed, e.g. 500 and 300
				return low != null && high != null && high.Value != 0 && low.Value > high.Value
					? Ui.Loc.F("rew.minmax", Ui.Fmt.Grouped(low.Value))
					: null;
			}
		}

		public bool HasMinMax {
			get {
				return MinMax != null;
			}
		}

		// the same reversed pair, with the `Apply` key that copies the `From` count up into the `To`
		public string AlsoMax {
			get {
				double? lo = Min == null ? null : Num.Value(Min.Current);
				double? hi = Max == null ? null : Num.Value(Max.Current);
				return lo != null && hi != null && hi.Value != 0 && lo.Value > hi.Value
					? Ui.Loc.F("rew.alsomax", Ui.Fmt.Grouped(lo.Value))
					: null;
			}
		}

		public bool HasAlsoMax {
			get {
				return AlsoMax != null;
			}
		}

		public ICommand AlsoMaxCmd {
			get {
				return new Ui.Cmd(() => {
					// Min and Max are both non-null here, since the command is only enabled when
					// HasAlsoMax is true
					double? lo = Num.Value(Min.Current);

					if (lo != null) {
						// invariant culture keeps the written number independent of the interface
						// language; Max receives the outcome
						page.Main.Editor?.Apply(V.Record, new List<string>(Rewards.MoneyMaxPath), "reward.money.max", lo.Value.ToString(CultureInfo.InvariantCulture), Max, FieldCatalog.Get("reward.money.max").Label(Ui.Loc.I.Lang), null, null, null);
					}
				}, () => HasAlsoMax);
			}
		}

		public string Items {
			get {
				if (V.Items.Count == 0) {
					// a variant marked empty is told apart from one that merely lists no items
					return V.Empty ? Ui.Loc.Get("rew.empty") : Ui.Loc.Get("rew.items.none");
				}

				List<string> got = new List<string>();
				foreach (RewardItem it in V.Items) {
					got.Add(page.ItemText(V, it));
				}

				return Ui.Loc.F("rew.items", string.Join(" · ", got.ToArray()));
			}
		}

		public bool Mine {
			get {
				return page.HasEdits(V.Record);
			}
		}

		public string CardLabel {
			get {
				return V.Items.Count > 0 ? Ui.Loc.Get("rew.edit") : Ui.Loc.Get("rew.card");
			}
		}

		public ICommand CardCmd {
			get {
				return new Ui.Cmd(() => {
					// the open dialog is closed before the record opens in the editor
					page.Main.Dialog = null;
					page.Main.Editor?.Open(V.Record);
				}, null);
			}
		}

		public string Automation {
			get {
				// Hard is left out when there is no lower bound
				return Kicker + ". " + Items + (Hard == null ? "" : ". " + Hard);
			}
		}

		public void Refresh() {
			if (Min != null) {
				Min.Refresh();
			}

			if (Max != null) {
				Max.Refresh();
			}

			// the boxes refresh first because these texts read their current values
			RaiseMany("Hard", "AlsoMax", "HasAlsoMax", "MinMax", "HasMinMax", "Mine", "Kicker");
		}
	}
}
