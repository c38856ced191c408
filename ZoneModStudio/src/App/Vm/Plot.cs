using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm
{
	/// <summary>One outlier and its numbers.</summary>
	public sealed class PlotRowVm
	{
		public PlotPoint P;
		public string Name     { get; set; }         /// <summary>"Damage 102 · Cost 287,500". The thing they compared.</summary>
		public string Values   { get; set; }
		public string Where    { get; set; }         /// <summary>Above or below the line, in words.</summary>
		public StatusKind Kind { get; set; }         /// <summary>Far from the line, yours or the game's, shaped like the verdicts on the rest of the tool.</summary>
		public string Tone     { get; set; }         /// <summary>"game" for a plain point the game already has.</summary>
		public string Word     { get; set; }         /// <summary>The legend's word for the point.</summary>
		public string Automation { get; set; }
		public ICommand OpenCmd { get; set; }
	}

	public sealed class PlotVm : Bindable, IRelocalize, IFocusFirst
	{
		readonly MainVm main;
		readonly string kind;
		string cls, fx, fy;
		bool? logX, logY;

		public PickerVm ClassPicker { get; private set; }
		public PickerVm XPicker     { get; private set; }
		public PickerVm YPicker     { get; private set; }

		public PlotVm(MainVm m, Record r, string fieldY = null)
		{
			main = m;
			// Without a record the plot opens on weapons.
			kind = r == null ? "weapon" : r.Kind;
			GameIndex ix = m.S.Index;

			// Only the fields this kind has, only the classes this kind has.
			var fields = ClassPlot.Fields(kind);
			// The record's class is used only when this kind has that class; otherwise the first
			// class is used, which is null when the kind has none.
			cls = r == null ? null : ClassStats.For(ix).ClassOf(r);
			var classes = ClassPlot.ClassesWith(ix, kind);
			if (cls == null || !classes.Contains(cls)) cls = classes.FirstOrDefault();

			// Cost on X when this kind has it.
			fx = fields.Any(d => d.Id == "item.cost") ? "item.cost" : fields.Select(d => d.Id).FirstOrDefault();
			// Damage on Y unless asked otherwise.
			fy = fieldY ?? (fields.Any(d => d.Id == "weapon.damage") ? "weapon.damage"
				: fields.Select(d => d.Id).FirstOrDefault(id => id != fx));
			// When Y was asked for and matches the default X, X moves to another field so that the
			// two axes differ. X becomes null when the kind has only that one field.
			if (fy == fx) fx = fields.Select(d => d.Id).FirstOrDefault(id => id != fy);

			/* Three pickers, in the character of this dialog rather than the
			 * application's toolbar: they rebuild the plot, they do not navigate. */
			ClassPicker = new PickerVm("PlotClass", () => Loc.Get("plot.class"), id => { cls = id; Rebuild(); });
			// A class name with no localized label is shown as its raw id.
			foreach (string c in classes) { string cc = c; ClassPicker.Add(c, () => Loc.Has("ui.class." + cc) ? Loc.Get("ui.class." + cc) : cc); }
			// SetQuiet marks the current choice without running the pick action, so the
			// constructor ends with a single Rebuild.
			ClassPicker.SetQuiet(cls);

			// Picking a new field resets that axis's log choice to null, which presumably leaves
			// the scale for the builder to decide.
			XPicker = new PickerVm("PlotX", () => "X", id => { fx = id; logX = null; Rebuild(); });
			YPicker = new PickerVm("PlotY", () => "Y", id => { fy = id; logY = null; Rebuild(); });
			foreach (FieldDef d in fields) { FieldDef dd = d;
				XPicker.Add(d.Id, () => dd.Label(Loc.I.Lang));
				YPicker.Add(d.Id, () => dd.Label(Loc.I.Lang)); }
			XPicker.SetQuiet(fx);
			YPicker.SetQuiet(fy);

			Rebuild();
		}

		public string FocusId => "PlotCanvas";

		void Rebuild()
		{
			// A failed build still leaves a model with no points, so every property reading
			// model.Points keeps working and the page shows the empty text.
			try { model = ClassPlot.Build(main.S.Index, main.S.Project, kind, cls, fx, fy, logX, logY); }
			catch (System.Exception ex) { ZoneModStudio.Core.Diag.Log.Warn("class plot: " + ex.Message); model = new PlotModel { Kind = kind, Class = cls }; }
			ZoneModStudio.Core.Diag.Log.Info("class plot: " + kind + "/" + cls + " " + fx + " x " + fy + ": " + model.Points.Count
				+ " point(s), " + System.Linq.Enumerable.Count(model.Points, p => p.Outlier || p.OutlierNow) + " far from the line");
			RaiseAll();
		}

		PlotModel model;
		public PlotModel Model => model;

		public string Title => Loc.Get("plot.title");
		public string AxisX => model.FieldX?.Label(Loc.I.Lang);
		public string AxisY => model.FieldY?.Label(Loc.I.Lang);

		/// <summary>
		/// The setters act only on true. A radio-style pair sends false to the one being left, and
		/// that must not rebuild the plot.
		/// </summary>
		public bool IsLinear { get => !model.LogX && !model.LogY; set { if (value) { logX = false; logY = false; Rebuild(); } } }
		public bool IsLog    { get => model.LogX || model.LogY;    set { if (value) { logX = true;  logY = true;  Rebuild(); } } }

		/// <summary>Keeps only the changed points in the table.</summary>
		bool onlyChanged;
		public bool OnlyChanged { get => onlyChanged; set { if (Set(ref onlyChanged, value)) Raise(nameof(Table)); } }

		public bool   HasPoints { get => model.Points.Count > 0; }
		public string EmptyText => Loc.Get("plot.empty");
		/// <summary>
		/// Under 8 points, a note is added that the fit rests on few points.
		/// </summary>
		public string CountLine => Loc.F("plot.count", model.Points.Count, model.Population) + (model.Points.Count < 8 ? " · " + Loc.F("plot.few", 8) : "");

		public bool HasLine => model.HasLine;

		/// <summary>One number, and how many decimals it earns, shaped like every other value in the tool.</summary>
		string ValueText(FieldDef d, double v)
		{
			string u = d == null ? null : d.Unit(Loc.I.Lang);
			double a = System.Math.Abs(v);
			// Decimals shrink as the size grows, for example 287500 shows no decimals, 12.345
			// shows 12.3 and 0.1234 shows 0.123.
			int dec = a >= 100 ? 0 : a >= 10 ? 1 : a >= 1 ? 2 : 3;
			return NumFmt.Number(System.Math.Round(v, dec), Loc.I.Lang, 6) + (string.IsNullOrEmpty(u) ? "" : " " + u);
		}

		/// <summary>A dot's hover text: its name, both values and whether it is far from the line.</summary>
		public string TipFor(PlotPoint p)
		{
			string name = Labels.Display(p.Record) + (p.Changed ? " (" + Loc.Get("plot.yours") + ")" : "");
			// The arrow to the current value appears only when the value moved by more than 1e-9,
			// which keeps rounding noise from showing as a change.
			string x = AxisX + ": " + ValueText(model.FieldX, p.X) + (System.Math.Abs(p.XNow - p.X) > 1e-9 ? " → " + ValueText(model.FieldX, p.XNow) : "");
			string y = AxisY + ": " + ValueText(model.FieldY, p.Y) + (System.Math.Abs(p.YNow - p.Y) > 1e-9 ? " → " + ValueText(model.FieldY, p.YNow) : "");
			// Above or below is taken from the current residual, even when only the stock point
			// was far from the line.
			string far = p.OutlierNow || p.Outlier ? "\n" + Loc.Get(p.ResidualNow > 0 ? "plot.above" : "plot.below") : "";
			return name + "\n" + x + "\n" + y + far;
		}
		public Func<PlotPoint, string> Tip => TipFor;

		/// <summary>Opens the editor on that record.</summary>
		public ICommand OpenCmd => new Cmd<object>(a => {
			PlotPoint p = a as PlotPoint; if (p == null) return;
			// The dialog is closed before the editor is opened.
			main.Dialog = null; main.GoEditor(); main.Editor.Open(p.Record, false); });

		PlotRowVm Row(PlotPoint p)
		{
			bool outlier = p.OutlierNow || p.Outlier;
			string where = outlier ? Loc.Get(p.ResidualNow > 0 ? "plot.above" : "plot.below") : null;
			string values = AxisY + " " + ValueText(model.FieldY, p.YNow) + " · " + AxisX + " " + ValueText(model.FieldX, p.XNow);
			string name = Labels.Display(p.Record) + (p.Changed ? " (" + Loc.Get("plot.yours") + ")" : "");
			// Being far from the line outranks being changed, so a changed outlier shows as
			// Attention rather than Yours.
			StatusKind kind = outlier ? StatusKind.Attention : p.Changed ? StatusKind.Yours : StatusKind.StockOf;
			bool plain = !outlier && !p.Changed;
			string word = outlier ? Loc.Get("plot.legend.far") : p.Changed ? Loc.Get("plot.legend.mine") : Loc.Get("plot.legend.game");
			// The point is copied so the command holds this row's point.
			var pp = p;
			return new PlotRowVm { P = p, Name = name, Values = values, Where = where, Kind = kind,
				Tone = plain ? "game" : null,
				Word = word,
				Automation = word + ". " + name + ": " + values + (where == null ? "" : ", " + where),
				OpenCmd = new Cmd(() => OpenCmd.Execute(pp)) };
		}

		/// <summary>A big jump past the game's line, biggest first: what is worth looking at.</summary>
		public System.Collections.Generic.List<PlotRowVm> Outliers =>
			model.Points.Where(p => p.Outlier || p.OutlierNow).OrderByDescending(p => System.Math.Max(p.Z, p.ZNow)).Select(Row).ToList();

		/// <summary>
		/// Outliers is rebuilt each time it is read, so HasOutliers and the kicker each repeat the
		/// query.
		/// </summary>
		public bool HasOutliers => Outliers.Count > 0;
		public string OutliersKicker => Loc.F("plot.outliers", Outliers.Count);

		/// <summary>Every point, furthest from the line first: the automation's way in to
		/// what the canvas draws.</summary>
		public System.Collections.Generic.List<PlotRowVm> Table =>
			ClassPlot.ByDistance(model).Where(p => !onlyChanged || p.Changed).Select(Row).ToList();

		bool tableOpen;
		public bool TableOpen { get => tableOpen; set => Set(ref tableOpen, value); }
		public string TableHeader => Loc.Get("plot.table");

		/// <summary>Aligning is disabled, and the tip says why.</summary>
		public string AlignTip => Loc.Get("plot.align.w3");
		/// <summary>
		/// The command can never run, so the button stays disabled and shows AlignTip.
		/// </summary>
		public ICommand AlignCmd => new Cmd(() => { }, () => false);

		public ICommand CloseCmd => new Cmd(() => main.Dialog = null);

		public void Relocalize()
		{
			RaiseAll(); ClassPicker.Relocalize(); XPicker.Relocalize(); YPicker.Relocalize();
		}
	}
}
