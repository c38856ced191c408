/*
 * Drives a seven-step sheet that fits an imported 3D model file onto a weapon record. It holds one
 * ModelDraft and mirrors that draft's state into observable collections and notify-properties for
 * the view. The constructor starts a background Load, which opens a ModelEnv and builds the draft;
 * its continuation on the UI thread either records a load error or stores the draft, and then
 * RebuildAll fills the choice lists and cascades through FileChanged into the scene, parts and
 * materials. Edits go to Draft and then refresh the affected view state, mostly through
 * ViewChanged, which rebuilds the PreviewScene and the fit rows. Icon rendering and the final
 * check run as background tasks whose continuations return to the UI thread, and a counter and a
 * cancellation source keep stale results from landing. Add either hands the committed asset back
 * to the weapon sheet the model sheet came from, or commits it into the project as one history
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Text;
using CoreLog = ZoneModStudio.Core.Diag.Log;

namespace ZoneModStudio.App.Vm
{
/// <summary>The model editor: seven steps in a band — method, file, fit, parts, materials,
/// icons, check. Nothing is written until Add; the check builds into a temp folder first.</summary>
public sealed class ModelSheetVm : Bindable, IRelocalize, IFocusFirst, IEscape
{
	/// <summary>
	/// The number of the last step. IsLast, NotLast, CanNext, CanGoTo and GoTo's range test all
	/// compare against it, and reaching it starts the check.
	/// </summary>
	public const int Steps = 7;

	/// <summary>
	/// Set by Touch after user edits. RequestClose asks before closing only when this is true, and
	/// Add clears it before handing the model back.
	/// </summary>
	public bool Touched { get; private set; }
	string highlight;
	/// <summary>
	/// viewSeq and wiggleSeq are bumped once per camera command and per part wiggle, and the new
	/// value is written into the cloned scene. iconSeq tags the newest icon render so that older
	/// renders can tell they were superseded.
	/// </summary>
	int viewSeq, wiggleSeq, iconSeq;

	public readonly OwnRecord Weapon;
	public readonly OwnSheetVm ReturnTo;
	readonly MainVm main;
	/// <summary>
	/// Handed unchanged to the ModelDraft constructor inside Load.
	/// </summary>
	readonly JObject pending;
	/// <summary>
	/// Assigned inside Load's background task. It is disposed there if building the draft throws,
	/// and otherwise by Close, which both CloseNow and Add reach.
	/// </summary>
	ModelEnv env;
	public ModelDraft Draft;
	string loadError, fileError;
	string activePick;
	bool moreOpen, techOpen;
	/// <summary>
	/// The last finished check result. RunCheck sets it to null at the start, and it stays null
	/// after a check that throws. CanAdd needs it to be non-null and not blocked.
	/// </summary>
	DraftCheck check;
	bool checking;
	string checkError;
	/// <summary>
	/// A new source is made for each check. Close cancels it, so a check still running when the
	/// sheet closes is asked to stop.
	/// </summary>
	CancellationTokenSource cts;
	public readonly ObservableCollection<NoteVm> FitNotes = new(), MatNotes = new(), CheckNotes = new(),
		TrisNotes = new();
	public readonly ObservableCollection<ModelChoiceVm> RouteChoices = new(), UnitChoices = new(),
		SizeChoices = new();
	public readonly ObservableCollection<ModelPickVm> PickRows = new();
	public readonly ObservableCollection<FitRowVm> FitRows = new();
	public readonly ObservableCollection<PartRowVm> PartRows = new();
	public readonly ObservableCollection<NoteVm> PartNotes = new();
	public readonly ObservableCollection<MatRowVm> MatRows = new();
	public readonly ObservableCollection<ModelCheckLineVm> CheckRows = new();
	public readonly ObservableCollection<NoteVm> FileNotes = new();
	/// <summary>
	/// The scene the view binds to. Every change builds a new PreviewScene (either rebuilt or
	/// cloned), finishes setting it up, and only then swaps the reference, so raising Scene is
	/// enough to publish it.
	/// </summary>
	PreviewScene scene;
	/// <summary>
	/// The donor's own mesh, built once during Load. ViewChanged shows it only while the draft is
	/// fitted.
	/// </summary>
	DraftMesh ghost;
	BitmapSource iconImage, pdaImage;
	string iconNote;
	bool iconBusy;
	/// <summary>
	/// True only after a render that succeeded. A new request, a failed render and an unfitted
	/// draft all clear it.
	/// </summary>
	public bool IconRendered { get; private set; }

	public int Step { get => step; }
	/// <summary>
	/// maxStep is the furthest step reached so far. It only grows, and CanGoTo and Tone use it so
	/// the user can jump back and forth among steps already visited.
	/// </summary>
	int step = 1, maxStep = 1;
	/// <summary>
	/// Stays true until Load's continuation runs, whether the load succeeded or failed.
	/// </summary>
	bool loading = true;

	public ModelSheetVm(MainVm m, OwnRecord weapon, OwnSheetVm returnTo, JObject pendingAsset)
	{
		// All four arguments are kept as given. Weapon and ReturnTo are public because the rights
		// sheet and the weapon sheet read them back.
		main = m; Weapon = weapon; ReturnTo = returnTo; pending = pendingAsset;
		// One pick row per reference-point id, in ModelDraft.PickIds order. The rows exist before
		// the draft loads and fill their coordinates only after a file is taken.
		foreach (var id in ModelDraft.PickIds) PickRows.Add(new ModelPickVm { Owner = this, Id = id });
		// Weapon may be null in this log line only; Load dereferences it unconditionally.
		CoreLog.Info("model sheet opened for " + (weapon == null ? "-" : weapon.Sid));
		// Load is started from the constructor, so the sheet can be shown at once in its loading
		// state.
		Load();
	}

	/// <summary>
	/// Holds the continuation task rather than the background one, so awaiting it waits until the
	/// draft is stored and RebuildAll has run on the UI thread.
	/// </summary>
	public Task Loaded { get; private set; }

	void Load()
	{
		// The index, game and project are read on the UI thread, before Task.Run, and the
		// background lambda uses only these captured values.
		var gi = main.S.Index;
		var game = main.S.Game;
		var p = main.S.Project;
		Loaded = Task.Run(() =>
		{
			// Without a donor record nothing can be built. E16 carries the weapon's DonorRoot, or
			// "?" when that is null.
			var donor = OwnEdit.DonorRecord(gi, Weapon);
			if (donor == null) throw new ZmsException("E16", Weapon.DonorRoot ?? "?");
			env = ModelEnv.Open(game, gi);
			// If template lookup or draft construction throws, the environment is disposed before
			// rethrowing, so the faulted path does not keep it open.
			try
			{
				var templates = env.TemplatesFor(gi, donor);
				var d = new ModelDraft(p, Weapon, donor, templates, env.Schema, pending);
				ghost = d.Ghost();
				// Both objects travel back as one tuple, and the continuation stores them on the
				// UI thread.
				return Tuple.Create(env, d);
			}
			catch { env.Dispose(); throw; }
		}).ContinueWith(t =>
		{
			// loading is cleared before either branch, so Ready depends only on whether Draft was
			// set.
			loading = false;
			if (t.IsFaulted)
			{
				// GetBaseException unwraps the AggregateException around the task's failure to
				// reach the exception that was actually thrown.
				var e = t.Exception.GetBaseException();
				// E57 gets the "unknown build" text in front of its own description.
				if (e is ZmsException z0 && z0.Code == "E57")
					loadError = Loc.Get("wmodel.exe.unknown") + " " + z0.Describe(Loc.I.Lang);
				else
				// A refused donor (E58/E59) gets the refusal text in front of the exception's.
				loadError = e is ZmsException z && (z.Code == "E58" || z.Code == "E59")
					? Loc.Get("wmodel.refuse.donor") + " " + z.Describe(Loc.I.Lang)
					: (e is ZmsException z2 ? z2.Describe(Loc.I.Lang) : Loc.Get("wmodel.refuse.donor"));
				// The log gets the raw message, while the sheet shows the localized text built
				// above.
				CoreLog.Warn("model sheet: the base was not read: " + e.Message);
			}
			else
			{
				// Draft is assigned only here on the UI thread, so property getters never see a
				// half-built draft.
				env = t.Result.Item1; Draft = t.Result.Item2;
				CoreLog.Info("model sheet: base " + (Draft.DonorItem == null ? "?" : Draft.DonorItem.Key)
					+ ", family " + (Draft.Templates.Family ?? "?") + ", route S "
					+ (Draft.Templates.RouteS ? "offered" : "not offered")
					+ (Draft.Existing ? ", own model " + Draft.AssetId : ""));
			}
			// Runs on both paths. With Draft still null, the choice lists stay empty and
			// FileChanged leaves the scene null, so the sheet shows only the error.
			RebuildAll();
		}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	public bool Loading => loading;
	public string LoadError => loadError;
	public bool HasLoadError => loadError != null;
	public bool Ready => !loading && Draft != null;
	public string Title => Loc.Get("wmodel.title");
	public bool Tagged => ModelGates.Tagged(main.S.Index == null ? null : main.S.Index.GateView);
	public string FocusId => "ModelCancel";
	public GameIndex Gi => main.S.Index;

	/// <summary>Steps already reached keep the done colour.</summary>
	string Tone(int n) => n == step ? "current" : (n < step || n <= maxStep) ? "done" : "";
	/// <summary>
	/// Tone gives "current" for the open step, "done" for any step at or below maxStep, and ""
	/// otherwise. For example, after reaching step 5 and going back to 2, Tone(1) and Tone(4) are
	/// "done", Tone(2) is "current" and Tone(6) is "".
	/// </summary>
	public string Tone1 => Tone(1);
	public string Tone2 => Tone(2);
	public string Tone3 => Tone(3);
	public string Tone4 => Tone(4);
	public string Tone5 => Tone(5);
	public string Tone6 => Tone(6);
	public string Tone7 => Tone(7);
	/// <summary>
	/// Each panel flag also needs Ready, so no step panel shows while loading or after a load
	/// error.
	/// </summary>
	public bool IsStep1 => Ready && step == 1;
	public bool IsStep2 => Ready && step == 2;
	public bool IsStep3 => Ready && step == 3;
	public bool IsStep4 => Ready && step == 4;
	public bool IsStep5 => Ready && step == 5;
	public bool IsStep6 => Ready && step == 6;
	public bool IsStep7 => Ready && step == 7;
	/// <summary>
	/// IsLast, NotLast and NotFirst look only at the step number and do not depend on Ready.
	/// </summary>
	public bool IsLast => step == Steps;
	public bool NotLast => step < Steps;
	public bool NotFirst => step > 1;

	/// <summary>
	/// Step 2 needs a file whose triangle count is at most TriMax, and step 3 needs a completed
	/// fit. Every other step can advance while it is below the last, so on step 7 the result is
	/// false.
	/// </summary>
	public bool CanNext => Ready && step switch
	{
		2 => Draft.HasFile && Draft.Scene.TriangleCount <= ModelDraft.TriMax,
		3 => Draft.Fitted,
		_ => step < Steps,
	};

	/// <summary>
	/// Marks the sheet as edited, so RequestClose will ask before discarding the work.
	/// </summary>
	public void Touch() => Touched = true;

	/// <summary>
	/// For example, with maxStep 5, a file but no fit, steps 1 to 3 can be reached but 4 and 5
	/// cannot. Without a file, only steps 1 and 2 pass.
	/// </summary>
	public bool CanGoTo(int n) => Ready && n >= 1 && n <= Steps && n != step && n <= maxStep
		&& (n < 3 || Draft.HasFile) && (n <= 3 || Draft.Fitted);

	/// <summary>
	/// The command parameter is the step number as a string, parsed with the invariant culture. Any
	/// other parameter type becomes null, fails TryParse and disables the command.
	/// </summary>
	public ICommand StepCmd => new Cmd<object>(o =>
	{
		if (int.TryParse(o as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && CanGoTo(n)) GoTo(n);
	}, o => int.TryParse(o as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && CanGoTo(n));

	/// <summary>True on step 3 while any fit row is bad.</summary>
	public bool FitHasBad => step == 3 && FitRows.Any(r => r.Tone == "bad");

	/// <summary>
	/// Escape takes the same route as the cancel button, including the question when the sheet was
	/// touched.
	/// </summary>
	public void Escape() => RequestClose();

	/// <summary>Leaving the sheet without adding: work on the sheet is not thrown away
	/// without a question.</summary>
	public void RequestClose()
	{
		// Nothing was edited, so the sheet closes without asking.
		if (!Touched) { CloseNow(); return; }
		// The actions capture the sheet so they can put it back as the dialog; showing the message
		// replaces it.
		var self = this;
		var m = new MessageVm { TitleKey = "wmodel.close.title", TextKey = "wmodel.close.text",
			Kind = "warn", Id = "modelclose", EqualActions = true };
		// "Back" only restores the sheet. The second action restores it first and then runs
		// CloseNow, which moves the dialog on to ReturnTo.
		m.Actions.Add(new ActionVm("wmodel.close.back", () => main.Dialog = self, "ModelCloseBack", "primary"));
		m.Actions.Add(new ActionVm("wmodel.close.do", () => { main.Dialog = self; CloseNow(); }, "ModelCloseDo"));
		// Escape on the question behaves like "back".
		m.OnEscape = () => main.Dialog = self;
		CoreLog.Info("model sheet: asked before closing without saving the model");
		main.Dialog = m;
	}

	void CloseNow()
	{
		CoreLog.Info("model sheet closed without adding");
		// Close runs before the dialog switches, so a running check is cancelled and the
		// environment disposed first.
		Close();
		// With no weapon sheet to return to, this clears the dialog. ModelReturned is called only
		// when there is one.
		main.Dialog = ReturnTo;
		if (ReturnTo != null) ReturnTo.ModelReturned();
	}

	/// <summary>
	/// Add needs a finished, unblocked check on the last step, with no new check running.
	/// </summary>
	public bool CanAdd => Ready && step == Steps && check != null && !check.Blocked && !checking;

	/// <summary>
	/// A new Cmd is made on every read. Their can-execute results refresh only when Cmd.Requery is
	/// called.
	/// </summary>
	public ICommand NextCmd => new Cmd(() => GoTo(step + 1), () => CanNext);
	public ICommand BackCmd => new Cmd(() => GoTo(step - 1), () => step > 1);
	public ICommand CancelCmd => new Cmd(RequestClose);
	public ICommand AddCmd => new Cmd(Add, () => CanAdd);

	/// <summary>
	/// Safe to call more than once: env is set to null after disposal, and cancelling an already
	/// cancelled source is allowed.
	/// </summary>
	void Close()
	{
		if (cts != null) cts.Cancel();
		if (env != null) { env.Dispose(); env = null; }
	}

	public void GoTo(int n)
	{
		// Only the range is checked here. Callers gate jumps with CanGoTo or CanNext beforehand.
		if (n < 1 || n > Steps) return;
		step = n; maxStep = Math.Max(maxStep, n);
		// The highlight field is cleared, but the current scene keeps its old highlight until the
		// next rebuild or clone.
		highlight = null;
		CoreLog.Info("model sheet: step " + n);
		// Each visit to step 6 renders the icons again, and each visit to the last step starts a
		// new check (RunCheck ignores the call while a check is running).
		if (n == 6) RenderIcons();
		if (n == Steps) RunCheck();
		// On first arriving at step 3, the next reference point still missing becomes the active
		// row.
		if (n == 3 && activePick == null && Draft != null) activePick = Draft.NextPick;
		RaiseSteps();
	}

	void RaiseSteps()
	{
		// All step-dependent properties are raised together, since any step change can flip each
		// of them.
		RaiseMany(nameof(Step), nameof(Tone1), nameof(Tone2), nameof(Tone3), nameof(Tone4), nameof(Tone5),
			nameof(Tone6), nameof(Tone7), nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4),
			nameof(IsStep5), nameof(IsStep6), nameof(IsStep7), nameof(IsLast), nameof(NotLast), nameof(NotFirst),
			nameof(CanNext), nameof(CanAdd), nameof(Ready), nameof(Loading), nameof(LoadError), nameof(HasLoadError),
			nameof(FitHasBad));
		// Commands read their can-execute state lazily, so Requery is needed after the step
		// changes.
		Cmd.Requery();
	}

	/// <summary>
	/// Runs after loading and on every language change. The choice view models are rebuilt from
	/// scratch so their labels come from the current language.
	/// </summary>
	void RebuildAll()
	{
		RouteChoices.Clear(); UnitChoices.Clear(); SizeChoices.Clear();
		if (Draft != null)
		{
			// Both route choices share one group, and their Current delegate reads
			// Draft.Recipe.Route each time, so Update reflects the live route.
			RouteChoices.Add(new ModelChoiceVm { Key = "parts", Group = "ModelRoute",
				Label = Loc.Get("wmodel.route.parts"), Current = () => Draft.Recipe.Route,
				Pick = PickRoute });
			// The skin route is disabled unless the templates offer it. Its tip is read from
			// RouteSkinNote once, when the choice is built.
			RouteChoices.Add(new ModelChoiceVm { Key = "skin", Group = "ModelRoute",
				Label = Loc.Get("wmodel.route.skin"), Current = () => Draft.Recipe.Route,
				Pick = PickRoute, Enabled = Draft.Templates.RouteS, Tip = RouteSkinNote });
			// One choice per unit name. Their labels are filled in FileChanged because they depend
			// on the loaded file.
			foreach (var u in Units.Names) UnitChoices.Add(new ModelChoiceVm { Key = u, Group = "ModelUnit",
				Current = () => Draft.Unit, Pick = PickUnit });
			// Both size choices read SizeMode, so whichever matches the current scale factor shows
			// as selected.
			SizeChoices.Add(new ModelChoiceVm { Key = "real", Group = "ModelSize",
				Label = Loc.Get("wmodel.size.real"), Current = () => SizeMode, Pick = PickSize });
			SizeChoices.Add(new ModelChoiceVm { Key = "fit", Group = "ModelSize",
				Label = Loc.Get("wmodel.size.fit"), Current = () => SizeMode, Pick = PickSize });
		}
		// FileChanged does the file-dependent half of the rebuild; RaiseAll then refreshes every
		// bound property.
		FileChanged();
		RaiseAll();
		Cmd.Requery();
	}

	/// <summary>Picking a file changes the summary, the units labels, the scene, the parts
	/// and the materials.</summary>
	void FileChanged()
	{
		// Both note lists are rebuilt from nothing on each file change.
		FileNotes.Clear(); TrisNotes.Clear();
		foreach (var u in UnitChoices)
		{
			// Only the unit currently chosen gets a size comparison, and only when a file and a
			// unit guess exist. For example, a model measuring 80 cm in that unit against a 75 cm
			// base shows the two numbers side by side.
			u.Label = Loc.Get("wmodel.units." + u.Key)
				+ ((Draft != null && Draft.HasFile && Draft.Guess != null && u.Key == Draft.Unit)
					? " " + Loc.F("wmodel.units.ratio", ModelCm(u.Key), BaseCm()) : "");
			u.Update();
		}
		if (Draft != null && Draft.HasFile)
		{
			// Above 250 000 triangles the file blocks the next step; above 60 000 it is a caution.
			int tris = Draft.Scene.TriangleCount;
			// Only one of the two notes can appear. The "bad" note goes with the TriMax limit that
			// CanNext applies on step 2.
			if (tris > ModelDraft.TriMax) TrisNotes.Add(new NoteVm { Kind = "bad", TextKey = "wmodel.file.trisMax",
				Args = new object[] { Fmt.Count(tris), Fmt.Count(ModelDraft.TriMax) } });
			else if (tris > ModelDraft.TriWarn) TrisNotes.Add(new NoteVm { Kind = "caution", TextKey = "wmodel.file.trisWarn",
				Args = new object[] { Fmt.Count(tris), Fmt.Count(ModelDraft.TriWarn) } });
			// Informational notes appear only when a file is loaded: one when the file carried a
			// rig, one when the draft was received.
			if (Draft.Raw.HadRig) FileNotes.Add(new NoteVm { Kind = "info", TextKey = "wmodel.file.rig" });
			if (Draft.Received) FileNotes.Add(new NoteVm { Kind = "info", TextKey = "wmodel.received" });
		}
		// The two closing notes are added even with no file, so step 2 always explains the
		// accepted formats.
		FileNotes.Add(new NoteVm { Kind = "info", TextKey = "wmodel.file.formats" });
		FileNotes.Add(new NoteVm { Kind = "info", TextKey = "wmodel.file.copy" });
		// A new file resets the camera. ViewChanged also refills the fit rows.
		ViewChanged(keepCamera: false);
		BuildParts();
		BuildMaterials();
		// File-dependent properties on several steps are raised together, because a new file
		// changes all of them.
		RaiseMany(nameof(FileName), nameof(HasFile), nameof(Summary), nameof(OriginLine), nameof(FileError),
			nameof(HasFileError), nameof(CanNext), nameof(ScalePercent), nameof(GripPriority), nameof(SizeLine),
			nameof(LayersLine));
		Cmd.Requery();
	}

	/// <summary>Step 1: the base the model stands on and the method.</summary>
	public string DonorName => Draft?.DonorItem?.Display(Loc.I.Lang) ?? "";
	/// <summary>The weapon's own name.</summary>
	public string WeaponName => Weapon?.Display(Loc.I.Lang) ?? "";
	/// <summary>
	/// The donor's name is wrapped in the language's own quotation marks.
	/// </summary>
	public string BaseLine => Loc.F("wmodel.base.of", Quotes.Inner(DonorName, Loc.I.Lang));
	/// <summary>
	/// Null while the skin route is offered. Otherwise it uses the templates' own refusal key if
	/// they give one, or a general one.
	/// </summary>
	public string RouteSkinNote => Draft != null && !Draft.Templates.RouteS
		? Loc.Get(Draft.Templates.RouteSOff ?? "wmodel.route.skin.off") : null;
	public ObservableCollection<ModelChoiceVm> RouteList => RouteChoices;

	/// <summary>
	/// Draft decides what the route change means. Every choice is updated so the radio state
	/// follows the new value.
	/// </summary>
	void PickRoute(string r)
	{
		Draft.SetRoute(r); Touch();
		CoreLog.Info("model sheet: method " + r);
		foreach (var c in RouteChoices) c.Update();
	}

	/// <summary>Step 2: the file. FileName falls back to the "no file" text.</summary>
	public string FileName => Draft?.FileName ?? Loc.Get("wmodel.file.none");
	/// <summary>
	/// False while loading or after a failed load, as well as before any file is taken.
	/// </summary>
	public bool HasFile => Draft != null && Draft.HasFile;
	/// <summary>
	/// The material count shows at least 1, so a file that declares no materials reads as one
	/// material.
	/// </summary>
	public string Summary => !HasFile ? null
		: Loc.F("wmodel.file.summary", Fmt.Count(Draft.Scene.PartNames().Count), Fmt.Count(Draft.Scene.TriangleCount),
			Fmt.Count(Math.Max(1, Draft.Materials().Count)), Fmt.Count(Draft.Scene.TextureCount));
	public string FileError => fileError;
	public bool HasFileError => fileError != null;

	public ObservableCollection<ModelChoiceVm> UnitList => UnitChoices;
	public ObservableCollection<NoteVm> FileNoteList => FileNotes;
	/// <summary>
	/// Changing the unit changes the model's size, so the view is rebuilt with a reset camera.
	/// </summary>
	void PickUnit(string u)
	{
		Draft.SetUnit(u); Touch();
		CoreLog.Info("model sheet: units " + u);
		foreach (var c in UnitChoices) c.Update();
		ViewChanged(false);
	}

	/// <summary>
	/// A null path means the picker was dismissed. The command is unavailable for a received draft,
	/// whose file is fixed.
	/// </summary>
	public ICommand PickFileCmd => new Cmd(() =>
	{
		var path = Native.PickFile(main.Owner, Loc.Get("wmodel.file.title"),
			Loc.Get("wmodel.file.filter") + "|*.glb;*.gltf;*.obj", null);
		if (path != null) LoadFile(path);
	}, () => Ready && !Draft.Received);

	/// <summary>
	/// A drop counts only on step 2. The can-execute lowercases the extension, so ".GLB" is
	/// accepted as well.
	/// </summary>
	public ICommand DropFileCmd => new Cmd<object>(o =>
	{
		if (o is string path && step == 2) LoadFile(path);
	}, o =>
	{
		var path = o as string;
		var ext = path == null ? "" : Path.GetExtension(path).ToLowerInvariant();
		return Ready && !Draft.Received && step == 2 && (ext == ".glb" || ext == ".gltf" || ext == ".obj");
	});

	/// <summary>
	/// Builds the refusal text from the error's title plus its reason. A second line is added when
	/// the first argument is a "wmodel.why.*" key with a matching "wmodel.fix.*" text (for example
	/// "wmodel.why.scale" leads to "wmodel.fix.scale"), or otherwise when the code has an
	/// "err.&lt;code&gt;.why" text.
	/// </summary>
	public static string FileErrorText(ZmsException e)
	{
		// Reason may be null, in which case the title stands alone without a colon.
		var reason = ModelText.Reason(e, Loc.I.Lang);
		var body = Loc.Get("err." + e.Code + ".title") + (reason == null ? "" : ": " + reason);
		var why = e.Args != null && e.Args.Length > 0 && e.Args[0]?.StartsWith("wmodel.why.", StringComparison.Ordinal) == true
			? "wmodel.fix." + e.Args[0].Substring("wmodel.why.".Length) : null;
		var fix = why != null && Loc.Has(why) ? Loc.Get(why) : (Loc.Has("err." + e.Code + ".why") ? Loc.Get("err." + e.Code + ".why") : null);
		// E61 for too many triangles gets no fix line.
		if (e.Code == "E61" && e.Args != null && e.Args.Length > 0 && e.Args[0] == "wmodel.why.bigtris") fix = null;
		// The optional fix goes on its own line under the body.
		return fix == null ? body : body + "\n" + fix;
	}

	/// <summary>Take one file: parse, then the scene is redrawn. A refused file leaves the
	/// previous one in place and says why.</summary>
	public bool LoadFile(string path)
	{
		// The draft's state changes only when Draft.LoadFile returns normally, which is why every
		// catch raises only the error properties.
		try
		{
			Draft.LoadFile(path);
			fileError = null; Touch();
			// A new file restarts the point picking at whichever point the draft reports as next.
			activePick = Draft.NextPick;
			// Each row reloads its coordinates from the draft, because the new file may bring or
			// drop points.
			foreach (var r in PickRows) { r.FillCoords(); r.Update(); }
			CoreLog.Info("model sheet: file " + Path.GetFileName(path) + ": " + Draft.Scene.TriangleCount
				+ " triangles, " + Draft.Scene.PartNames().Count + " part(s), units guess " + Draft.Unit
				+ (Draft.Raw.Generator == null ? "" : ", generator noted"));
			FileChanged();
			OpenRights(true);	// fresh from the file: ask before anything comes of it
			return true;
		}
		catch (ZmsException e)
		{
			// Project-specific refusals get the detailed text. Input and output failures, and any
			// other exception except out-of-memory and stack overflow, get one fixed sentence
			// each.
			fileError = FileErrorText(e);
			CoreLog.Info("model sheet: the file was refused: " + e.Code + " " + e.Message);
			RaiseMany(nameof(FileError), nameof(HasFileError));
			return false;
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			fileError = Loc.Get("wmodel.file.ioerror");
			CoreLog.Warn("model sheet: the file did not open: " + e.GetType().Name + ": " + e.Message);
			RaiseMany(nameof(FileError), nameof(HasFileError));
			return false;
		}
		catch (Exception e) when (!(e is OutOfMemoryException) && !(e is StackOverflowException))
		{
			fileError = Loc.Get("wmodel.file.broken");
			CoreLog.Warn("model sheet: the file was not read: " + e.GetType().Name + ": " + e.Message);
			RaiseMany(nameof(FileError), nameof(HasFileError));
			return false;
		}
	}

	/// <summary>
	/// Returns "0" with no scene. The size is the largest extent times the unit's scale times the
	/// recipe's factor, with a factor of zero or less read as 1. Below 10 it keeps one optional
	/// decimal, so 7.25 becomes "7.3" and 12.6 becomes "13".
	/// </summary>
	public string ModelCm(string unit)
	{
		if (Draft == null || Draft.Scene == null) return "0";
		var cm = Draft.Scene.MaxExtent() * Units.ScaleOf(unit) * (Draft.Recipe.ScaleFactor > 0 ? Draft.Recipe.ScaleFactor : 1);
		return cm.ToString(cm < 10 ? "0.#" : "0", Loc.Culture);
	}
	/// <summary>
	/// The base's world length in whole centimetres, or "0" when there is no frame yet.
	/// </summary>
	public string BaseCm() => (Draft == null || Draft.Frame == null ? 0 : Draft.Frame.WorldLengthCm).ToString("0", Loc.Culture);

	public ObservableCollection<NoteVm> TrisNoteList => TrisNotes;
	/// <summary>
	/// Empty while no draft exists. Otherwise the draft's rights record is rendered through
	/// OriginText.
	/// </summary>
	public string OriginLine => Draft == null ? "" : OriginText(Draft.Rights);
	/// <summary>
	/// Builds the origin line from the record. "unknown" gives the unset text; "licence" names the
	/// licence; any other origin uses its own key. For a received record, the author or else the
	/// sender is added, and an "own" origin becomes "from" that person ("?" if neither is known).
	/// Own or received records finally get the reuse sentence.
	/// </summary>
	public static string OriginText(JObject r)
	{
		string o = RightsRecord.Origin(r);
		if (o == "unknown") return Loc.Get("wmodel.origin.unset");
		string s = o == "licence"
			? Loc.F("rights.line.licence", RightsRecord.LicenceLabel(r.Str("licence"), Loc.I.Lang))
			: Loc.Get("rights.line." + o);
		if (RightsRecord.Received(r))
		{
			string who = RightsRecord.Text(r, "author").Length > 0
				? RightsRecord.Text(r, "author")
				: RightsRecord.ReceivedFrom(r);
			// For own work that was received, the "from" line replaces the base text rather than
			// being appended to it.
			if (o == "own") s = who.Length > 0 ? Loc.F("rights.line.from", who) : Loc.F("rights.line.from", "?");
			else if (who.Length > 0) s += " · " + who;
		}
		// Records that are neither own nor received carry no reuse sentence.
		if (o == "own" || RightsRecord.Received(r)) s += " · " + Loc.F("rights.line.reuse", Loc.Get(ReuseLineKey(r.Str("reuse"))));
		return s;
	}
	/// <summary>Full sentence for the line, one string: "rights.reuseline.*".</summary>
	public static string ReuseLineKey(string reuse) => reuse switch
	{
		"reshareWithCredit" => "rights.reuseline.reshare",
		"CC-BY-4.0" => "rights.reuseline.ccby",
		"CC0-1.0" => "rights.reuseline.cc0",
		_ => "rights.reuseline.playOnly",
	};
	/// <summary>
	/// Same mapping as ReuseLineKey but to the short labels. Any other value, null included, falls
	/// back to play-only.
	/// </summary>
	public static string ReuseKey(string reuse) => reuse switch
	{
		"reshareWithCredit" => "rights.reuse.reshare",
		"CC-BY-4.0" => "rights.reuse.ccby",
		"CC0-1.0" => "rights.reuse.cc0",
		_ => "rights.reuse.playOnly",
	};
	/// <summary>
	/// The origin can be set only once a file exists, since the rights belong to that file.
	/// </summary>
	public ICommand OriginCmd => new Cmd(() => OpenRights(false), () => HasFile);

	/// <summary>Opens the origin sheet; right after picking a file it starts as the first
	/// ask while the record is still unanswered.</summary>
	public void OpenRights(bool afterPick)
	{
		// Without a draft there is no rights record to edit.
		if (Draft == null) return;
		var self = this;
		// The callback stores the returned record and marks the sheet touched. FirstAsk is set
		// only right after a file pick, and only while the record is still unanswered.
		main.Dialog = new RightsSheetVm(main, Draft.Rights, Draft.FileName, Draft.Copyright, Draft.ToolHint,
			r => { Draft.Rights = r; Touch(); CoreLog.Info("model sheet: origin " + RightsRecord.Origin(r)); }, self)
		{ FirstAsk = afterPick && !RightsRecord.Answered(Draft.Rights) };
	}

	/// <summary>Called when the origin sheet returns: refreshes the origin line and the
	/// check card's rights row.</summary>
	public void Returned()
	{
		// The origin sheet changes only the rights, so only the origin line and the check's rights
		// row are refreshed.
		RaiseMany(nameof(OriginLine));
		RefreshRightsRow();
		Cmd.Requery();
	}

	/// <summary>Rewrites the check card's rights line without re-running the check.</summary>
	void RefreshRightsRow()
	{
		// With no finished check or no draft, there is no rights row to rewrite.
		if (check == null || Draft == null) return;
		int i = -1;
		// The loop keeps the last matching row index.
		for (int k = 0; k < CheckRows.Count; k++) if (CheckRows[k].AutoId == "ModelCheck:rights") i = k;
		if (i < 0) return;
		// The share-block reason is recomputed and also written back onto the stored check.
		check.RightsReason = Draft.ShareBlockReason();
		// Three cases: answered with a share-block reason gives a warning with that reason,
		// answered without one gives ok, and unanswered gives the "later" warning.
		DraftRow row = RightsRecord.Answered(Draft.Rights)
			? (check.RightsReason != null ? new DraftRow { Id = "rights", State = "warn", Key = "wmodel.chk.rightsPlay",
				Args = new object[] { check.RightsReason } } : new DraftRow { Id = "rights", State = "ok", Key = "wmodel.chk.rights" })
			: new DraftRow { Id = "rights", State = "warn", Key = "wmodel.chk.rightsLater" };
		// Replaced by index, so the collection announces a replacement and the row keeps its
		// place.
		CheckRows[i] = LineOf(row);
	}

	/// <summary>Step 3: size and grip. SizeMode says which of the two size options is on.</summary>
	public string SizeMode => Draft != null && Math.Abs(Draft.Recipe.ScaleFactor - 1) >= 1e-9 ? "fit" : "real";
	/// <summary>
	/// "fit" asks the draft to fit the base; anything else resets the scale to 1. SizeMode reports
	/// "fit" for any factor other than 1, so a manual 120 % also shows as fit.
	/// </summary>
	void PickSize(string k)
	{
		if (k == "fit") Draft.FitToBase(); else Draft.SetScale(1);
		Touch();
		CoreLog.Info("model sheet: size " + k + ", scale " + Draft.Recipe.ScaleFactor.ToString("0.###", CultureInfo.InvariantCulture));
		ViewChanged(keepCamera: true);
	}
	public ObservableCollection<ModelChoiceVm> SizeList => SizeChoices;
	/// <summary>The scale in percent, 10 to 400; the +/- buttons move it by 5 points.</summary>
	public double ScalePercent
	{
		// Rounded to one decimal, so a factor of 0.8765 reads 87.7.
		get => Draft == null ? 100 : Math.Round(Draft.Recipe.ScaleFactor * 100, 1);
		set
		{
			// Changes under 0.05 points are ignored, so a binding that echoes the rounded value
			// back does not store it again.
			if (Draft == null || Math.Abs(value - ScalePercent) < 0.05) return;
			// Clamped to 10–400 % before being stored as a factor, so 450 becomes 4.0.
			Draft.SetScale(Math.Max(10, Math.Min(400, value)) / 100);
			Touch();
			ViewChanged(keepCamera: true);
		}
	}
	public string ScaleText => ScalePercent.ToString("0", Loc.Culture) + " %";
	/// <summary>
	/// Rounding happens after the step and uses .NET's default half-to-even rule. From 87.5, down
	/// gives 82.5, which rounds to 82; up gives 92.5, which rounds to 92.
	/// </summary>
	public ICommand ScaleDownCmd => new Cmd(() => ScalePercent = Math.Round(ScalePercent - 5),
		() => HasFile && ScalePercent > 10);
	public ICommand ScaleUpCmd => new Cmd(() => ScalePercent = Math.Round(ScalePercent + 5),
		() => HasFile && ScalePercent < 400);

	/// <summary>The icon's angle and zoom: angle in steps of five, zoom in steps of ten;
	/// changing either re-renders the icons.</summary>
	public string AngleText => IconAngle.ToString("0", Loc.Culture) + "°";
	public string ZoomText => IconZoom.ToString("0", Loc.Culture) + " %";
	/// <summary>
	/// The enable limits match the clamps in the IconAngle and IconZoom setters: −30 to 30 degrees
	/// and 50 to 150 %.
	/// </summary>
	public ICommand AngleDownCmd => new Cmd(() => IconAngle -= 5, () => Ready && IconAngle > -30);
	public ICommand AngleUpCmd => new Cmd(() => IconAngle += 5, () => Ready && IconAngle < 30);
	public ICommand ZoomDownCmd => new Cmd(() => IconZoom -= 10, () => Ready && IconZoom > 50);
	public ICommand ZoomUpCmd => new Cmd(() => IconZoom += 10, () => Ready && IconZoom < 150);
	/// <summary>
	/// Reads false without a draft. Setting it goes through the draft and keeps the camera where it
	/// is.
	/// </summary>
	public bool GripPriority
	{
		get => Draft != null && Draft.Recipe.GripPriority;
		set
		{
			if (Draft == null) return;
			Draft.SetGrip(value); Touch();
			CoreLog.Info("model sheet: grip priority " + (value ? "on" : "off"));
			ViewChanged(keepCamera: true);
		}
	}

	/// <summary>Step 3's reference points: a scene click goes to the active row.</summary>
	public ObservableCollection<ModelPickVm> PickList => PickRows;
	/// <summary>
	/// The id of the pick row that scene clicks fill, or null when none is active.
	/// </summary>
	public string ActivePick => activePick;
	/// <summary>Sets the active row and raises the hint lines only.</summary>
	public void ActivatePick(string id)
	{
		// Only the rows and the two hint lines change; the scene is left alone.
		activePick = id;
		foreach (var r in PickRows) r.Update();
		RaiseMany(nameof(PickHint), nameof(PickHelp));
	}
	/// <summary>
	/// Both null-row cases give the "done" text. Otherwise the hint names the active point.
	/// </summary>
	public string PickHint => Draft != null && Draft.PicksComplete && activePick == null
		? Loc.Get("wmodel.pick.done")
		: (activePick == null ? Loc.Get("wmodel.pick.done") : Loc.F("wmodel.pick.next", Loc.Get("wmodel.pick." + activePick)));
	/// <summary>The small help line under the step-3 hint; null when no row is active.</summary>
	public string PickHelp => activePick != null ? Loc.Get("wmodel.pick.help." + activePick) : null;
	/// <summary>The two camera commands: side view and put back.</summary>
	public ICommand SideViewCmd => new Cmd(() => ViewCommand("side"), () => scene != null);
	/// <summary>
	/// Both camera commands need a scene, so they are disabled until a file is loaded.
	/// </summary>
	public ICommand ResetViewCmd => new Cmd(() => ViewCommand("reset"), () => scene != null);
	/// <summary>
	/// The scene is cloned with the command and a new sequence number, so the same command given
	/// twice still arrives as a new request.
	/// </summary>
	void ViewCommand(string what)
	{
		if (scene == null) return;
		var next = CloneScene(scene);
		next.ViewCmd = what; next.ViewSeq = ++viewSeq; scene = next;
		CoreLog.Info("model sheet: view " + what);
		Raise(nameof(Scene));
	}
	/// <summary>
	/// The clone keeps the camera and copies the mesh list and the point, move and pivot maps entry
	/// by entry, so changing the clone's maps leaves the old scene's alone. It takes the current
	/// highlight, not the old scene's.
	/// </summary>
	PreviewScene CloneScene(PreviewScene from)
	{
		var next = new PreviewScene { KeepCamera = true, OnPick = PickAtView, Ghost = from.Ghost,
			Highlight = highlight, WiggleSeq = from.WiggleSeq, ViewSeq = from.ViewSeq, ViewCmd = from.ViewCmd };
		next.Meshes.AddRange(from.Meshes);
		foreach (var kv in from.Sockets) next.Sockets[kv.Key] = kv.Value;
		foreach (var kv in from.Picks) next.Picks[kv.Key] = kv.Value;
		foreach (var kv in from.Moves) next.Moves[kv.Key] = kv.Value;
		foreach (var kv in from.Pivots) next.Pivots[kv.Key] = kv.Value;
		return next;
	}

	/// <summary>The node highlighted in the scene.</summary>
	public string HighlightNode => highlight;
	public void Highlight(string node, string from)
	{
		if (node == null && highlight != from) return;	// leaving an older row must not clear a newer one
		// When the node is unchanged or there is no scene, only the field is stored; otherwise a
		// clone carries the new highlight to the view.
		if (highlight == node || scene == null) { highlight = node; return; }
		highlight = node; scene = CloneScene(scene); Raise(nameof(Scene));
	}
	/// <summary>
	/// Set raises the change only when the value actually differs.
	/// </summary>
	public bool MoreOpen { get => moreOpen; set => Set(ref moreOpen, value); }
	public ICommand MoreCmd => new Cmd(() => MoreOpen = !MoreOpen);

	/// <summary>Clears all reference points and starts again at the first one.</summary>
	public ICommand ResetPicksCmd => new Cmd(() =>
	{
		// Unlike most edits, this does not call Touch.
		Draft.ResetPicks();
		// Picking restarts at the first id in PickIds, whatever the draft's next pick would be.
		activePick = ModelDraft.PickIds[0];
		foreach (var r in PickRows) { r.FillCoords(); r.Update(); }
		CoreLog.Info("model sheet: points reset");
		// The camera is reset because the fit is undone along with the points.
		ViewChanged(keepCamera: false);
	}, () => Ready && HasFile);

	/// <summary>A point as three numbers separated by ';'. null = not three readable
	/// numbers. A decimal comma is taken as a point.</summary>
	public static double[] ParseCoords(string text)
	{
		// Empty pieces are dropped, so "1;;2;3" still gives three numbers, while "1;2" gives null.
		var parts = (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length != 3) return null;
		var v = new double[3];
		for (int i = 0; i < 3; i++)
		{
			// A decimal comma becomes a point before parsing, so "1,5; 2; -3" gives 1.5, 2 and −3.
			// "NaN" and "Infinity" parse under the invariant culture, so they are rejected
			// explicitly.
			if (!double.TryParse(parts[i].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) ||
				double.IsNaN(v[i]) || double.IsInfinity(v[i])) return null;
		}
		return v;
	}

	/// <summary>From a scene click: the point in view cm goes to the active row.</summary>
	public void PickAtView(double[] view)
	{
		// Clicks are ignored before loading and when no row is active.
		if (Draft == null || activePick == null) return;
		// The click arrives in view centimetres and is converted to file coordinates before being
		// stored.
		SetPickFile(activePick, Draft.FromView(view));
	}

	/// <summary>Sets one reference point in file coordinates and moves on to the next row.
	/// The camera is kept unless this point completed the fit.</summary>
	public void SetPickFile(string id, double[] file)
	{
		// The fit state is read before the change. From that, the camera is reset only when this
		// point turns an unfitted draft into a fitted one; in every other case it is kept.
		bool fitted = Draft.Fitted;
		Draft.SetPick(id, file); Touch();
		CoreLog.Info("model sheet: point " + id + " set");
		// The next point still missing becomes the active row, which may be null once all points
		// are set.
		activePick = Draft.NextPick;
		foreach (var r in PickRows) { r.FillCoords(); r.Update(); }
		ViewChanged(keepCamera: fitted || !Draft.Fitted);
	}
	/// <summary>
	/// The sign is dropped, so an offset of −1.24 shows as "1.2".
	/// </summary>
	string Cm(double v) => Math.Abs(v).ToString("0.0", Loc.Culture);
	void FillFit()
	{
		// Rows and notes are cleared first, so an unfitted draft shows neither.
		FitRows.Clear(); FitNotes.Clear();
		if (Draft == null || !Draft.Fitted) return;
		// Repeated notes appear once, each as a caution.
		foreach (var note in Draft.Layout.Fit.Notes.Distinct()) FitNotes.Add(new NoteVm
			{ Kind = "caution", TextKey = "wmodel.raw", Args = new object[] { NoteText(note) } });
		var fit = Draft.Layout.Fit;
		// Yellow maps to caution and Green to good; any other light is bad. A green row uses the
		// key's ".ok" text, and every other row uses ".off" with the value.
		Action<string, string, string, double, Light> row = (id, label, key, v, light) =>
		{
			var tone = light == Light.Yellow ? "caution" : (light == Light.Green ? "good" : "bad");
			FitRows.Add(new FitRowVm
			{
				Label = Loc.Get(label), Tone = tone,
				Value = Cm(v) + " " + Loc.Get("ui.unit.cm"),
				Line = light == Light.Green ? Loc.Get(key + ".ok") : Loc.F(key + ".off", Cm(v)),
				AutoId = "ModelFit:" + id,
			});
		};
		// The sight row shows the larger of the sight and sight-line values and the worse light.
		var sight = fit.Get("sight");
		// The sight row is produced only when a sight value exists; a sight-line value alone adds
		// no row.
		if (sight != null)
		{
			var line = fit.Get("sightLine");
			// For example, a sight of 0.4 and a sight line of −1.2 give −1.2, shown as "1.2".
			var v = line != null && Math.Abs(line.Value) > Math.Abs(sight.Value) ? line.Value : sight.Value;
			// The two lights are compared as integers and the higher one is kept.
			var l = line != null && (int)line.Light > (int)sight.Light ? line.Light : sight.Light;
			row("sight", "wmodel.fit.sight", "wmodel.fit.sight", v, l);
		}
		// Each remaining row appears only when the fit has a value of that name.
		var trigger = fit.Get("trigger");
		if (trigger != null) row("trigger", "wmodel.fit.trigger", "wmodel.fit.trigger", trigger.Value, trigger.Light);
		var muzzle = fit.Get("muzzle");
		if (muzzle != null) row("muzzle", "wmodel.fit.muzzle", "wmodel.fit.muzzle", muzzle.Value, muzzle.Light);
		var mag = fit.Get("magazine");
		if (mag != null) row("magazine", "wmodel.fit.mag", "wmodel.fit.mag", mag.Value, mag.Light);
		var shell = fit.Get("shell");
		if (shell != null) row("shell", "wmodel.fit.shell", "wmodel.fit.shell", shell.Value, shell.Light);
	}
	public ObservableCollection<FitRowVm> FitList => FitRows;
	public ObservableCollection<NoteVm> FitNoteList => FitNotes;
	/// <summary>
	/// NotFitted is the plain negation, so it is true before loading as well.
	/// </summary>
	public bool Fitted => Draft != null && Draft.Fitted;
	public bool NotFitted => !Fitted;
	/// <summary>Why the fit failed for the file at hand, or null.</summary>
	public string FitError
	{
		// Null while the layout has no error. The error code is turned into text for the current
		// language.
		get => Draft != null && Draft.LayoutError != null ? ModelText.Note(Draft.LayoutError, Loc.I.Lang) : null;
	}
	/// <summary>What the picture shows: the file's meshes, the picked points, and when the
	/// draft is fitted the ghost, the socket points and the joint pivots.</summary>
	public PreviewScene Scene => scene;
	/// <summary>
	/// Rebuilds the scene from the draft: meshes, picked points, moves per part, and, once fitted,
	/// the ghost, sockets and joint pivots. Then refreshes the fit rows and everything that depends
	/// on them.
	/// </summary>
	void ViewChanged(bool keepCamera)
	{
		// Without a file there is no scene, which also disables the camera commands.
		if (Draft == null || !Draft.HasFile) scene = null;
		else
		{
			var next = new PreviewScene { KeepCamera = keepCamera, OnPick = PickAtView };
			next.Meshes.AddRange(Draft.ViewMeshes());
			if (Draft.Fitted)
			{
				// The ghost and the socket points appear only after the fit, because they are
				// placed from it.
				next.Ghost = ghost;
				foreach (var kv in Draft.SocketPoints()) next.Sockets[kv.Key] = kv.Value;
			}
			// Only points already set are shown, converted from file to view coordinates.
			foreach (var id in ModelDraft.PickIds)
			{
				var f = Draft.Pick(id);
				if (f != null) next.Picks[id] = Draft.ToView(f);
			}
			// Each part gets its move kind. Joint parts also get a pivot, but only when fitted and
			// only when the frame has that joint.
			foreach (var p in Draft.Parts())
			{
				next.Moves[p.Node] = MovesOf(p.Target);
				if (Draft.Fitted && p.Target.Kind == TargetKind.Joint && Draft.Frame.HasJoint(p.Target.Joint))
					next.Pivots[p.Node] = Draft.Frame.JointT[p.Target.Joint];	// the joint's place, cm
			}
			next.Highlight = highlight;
			// The sequence numbers are carried over from the old scene, so a rebuild does not
			// restart them at zero; new values come only from ViewCommand and Play.
			next.ViewSeq = scene == null ? 0 : scene.ViewSeq;
			next.WiggleSeq = scene == null ? 0 : scene.WiggleSeq;
			scene = next;
		}
		// Fit rows are refilled on every view change, since scale, grip and points all affect the
		// fit.
		FillFit();
		RaiseMany(nameof(Scene), nameof(Fitted), nameof(NotFitted), nameof(FitError), nameof(PickHint), nameof(PickHelp),
			nameof(CanNext), nameof(ScalePercent), nameof(ScaleText), nameof(GripPriority), nameof(FitHasBad));
		// A scale change can flip SizeMode, so both size choices are updated.
		foreach (var c in SizeChoices) c.Update();
		Cmd.Requery();
	}
	/// <summary>How a part moves, by target: "none", "drop", "turn" or "slide".</summary>
	public string MovesOf(PartTarget t)
	{
		// The tests run in order. A null target, skip, muzzle or "jnt_offset" joint does not move;
		// magazines and rounds drop; the five listed joints turn; anything else, such as another
		// joint, slides.
		if (t == null || t.Kind == TargetKind.Skip || t.Kind == TargetKind.Muzzle || (t.Kind == TargetKind.Joint && t.Joint == "jnt_offset")) return "none";
		if (t.Kind == TargetKind.Magazine || t.Kind == TargetKind.Rounds) return "drop";
		if (t.Kind == TargetKind.Joint && (t.Joint == "jnt_trigger" || t.Joint == "jnt_selector_plate"
			|| t.Joint == "jnt_hammer" || t.Joint == "jnt_safety" || t.Joint == "jnt_magazine_tab")) return "turn";
		return "slide";
	}
	public void Play(string node)
	{
		// With no scene, nothing is shown and no notice is given.
		if (scene == null) return;
		// Parts with no move entry, or whose move is "none", only get a notice.
		if (!scene.Moves.TryGetValue(node, out var how) || how == "none")
		{
			main.Toast("info", "wmodel.parts.nomove", null, null, null, "model");
			CoreLog.Info("model sheet: " + node + " does not move");
			return;
		}
		// The cloned scene names the part and carries a new wiggle number, so playing the same
		// part twice still counts as a new request.
		var next = CloneScene(scene); next.Wiggle = node; next.WiggleSeq = ++wiggleSeq; scene = next;
		CoreLog.Info("model sheet: shows how " + node + " moves");
		Raise(nameof(Scene));
	}

	/// <summary>A note as text: "code:joint" notes of the template-body, no-joint and
	/// kept-vanilla kinds name the joint by its label; everything else goes to ModelText.Note.</summary>
	public string NoteText(string note)
	{
		// A colon at position 0 does not split the note. For example, "wmodel.parts.nojoint:jnt_x"
		// is formatted with the label of "jnt_x".
		int i = note == null ? -1 : note.IndexOf(':');
		if (i > 0)
		{
			var code = note.Substring(0, i);
			if (code == "wmodel.parts.templatebody" || code == "wmodel.parts.nojoint" || code == "wmodel.parts.keptvanilla")
				return Loc.F(code, JointLabel(note.Substring(i + 1)));
		}
		return ModelText.Note(note, Loc.I.Lang);
	}

	/// <summary>A joint's label: the family's own wording first, then the general one, then
	/// the code itself.</summary>
	public string JointLabel(string code)
	{
		// With no draft or no family, the family-specific lookup is skipped.
		string fam = Draft == null ? null : Draft.Templates.Family;
		if (fam != null && Loc.Has("wmodel.j." + code + "." + fam)) return Loc.Get("wmodel.j." + code + "." + fam);
		// Without a general text, the code itself is shown through the "other" pattern.
		return Loc.Has("wmodel.j." + code) ? Loc.Get("wmodel.j." + code) : Loc.F("wmodel.j.other", code);
	}

	void BuildParts()
	{
		// Rows and notes are cleared before the file check, so the step is empty without a file.
		PartRows.Clear(); PartNotes.Clear();
		if (Draft == null || !Draft.HasFile) return;
		// The choices are the draft's joints plus four fixed codes, so every part can go to a
		// magazine, its rounds, a muzzle device, or be skipped.
		var picks = new List<string>(Draft.JointChoices());
		picks.Add("magazine");
		picks.Add("magazine_rounds");
		picks.Add("muzzle_device");
		picks.Add("skip");
		foreach (var p in Draft.Parts())
		{
			// Each iteration captures its own node and code, so every option's command targets its
			// own part.
			var row = new PartRowVm { Owner = this, P = p };
			var node = p.Node;
			foreach (var code in picks) row.Options.Add(new ModelOptionVm { Code = code,
				Label = JointLabel(code), PickCmd = new Cmd(() => SetTarget(node, code)) });
			if (!picks.Contains(p.Target.Code))	// an unusual target kept from the donor is offered first
				row.Options.Insert(0, new ModelOptionVm { Code = p.Target.Code, Label = JointLabel(p.Target.Code),
					PickCmd = new Cmd(() => SetTarget(node, p.Target.Code)) });
			// Parts that can be split get an extra toggle option after the targets.
			if (row.CanSplit) row.Options.Add(new ModelOptionVm { Code = "~split",
				Label = row.SplitLabel, PickCmd = new Cmd(() => ToggleSplit(node)) });
			PartRows.Add(row);
		}
		// Only one magazine note is given: the frame cannot carry a magazine; or the weapon has a
		// magazine that is not its own; or the weapon has no magazine at all.
		if (Draft.HasMagazineParts)
		{
			var wanted = Weapon == null ? null : WeaponSpec.Info(Gi, Weapon);
			if (Draft.Frame != null && !Draft.Frame.CanCarryMagazine)
				PartNotes.Add(new NoteVm { Kind = "caution", TextKey = "wmodel.parts.nomagjoint" });
			else if (wanted != null && wanted.HasMag && WeaponSpec.MagMode(Weapon) != "own")
				PartNotes.Add(new NoteVm { Kind = "caution", TextKey = "wmodel.parts.magown",
					Args = new object[] { wanted.MagCount } });
			else if (wanted == null || !wanted.HasMag)
				PartNotes.Add(new NoteVm { Kind = "caution", TextKey = "wmodel.parts.magunused" });
		}
		// Skeleton joints no part is mapped to.
		foreach (var keyName in Draft.UnmappedJoints())
			PartNotes.Add(new NoteVm { Kind = "info", TextKey = "wmodel.parts.unmapped", Args = new object[] { JointLabel(keyName) } });
		// What the layout decided.
		if (Draft.Layout != null)
			foreach (var note in Draft.Layout.Notes.Distinct()) PartNotes.Add(new NoteVm
				{ Kind = "caution", TextKey = "wmodel.raw", Args = new object[] { NoteText(note) } });
		// The three general hints always come last.
		PartNotes.Add(new NoteVm { Kind = "info", TextKey = "wmodel.parts.guess" });
		PartNotes.Add(new NoteVm { Kind = "info", TextKey = "wmodel.parts.hover" });
		PartNotes.Add(new NoteVm { Kind = "info", TextKey = "wmodel.parts.roundsFromBase" });
	}
	public ObservableCollection<PartRowVm> PartList => PartRows;
	public ObservableCollection<NoteVm> PartNoteList => PartNotes;
	/// <summary>
	/// The part rows are rebuilt because their options and the notes depend on the current targets.
	/// </summary>
	public void SetTarget(string node, string code)
	{
		Draft.SetTarget(node, code); Touch();
		CoreLog.Info("model sheet: part " + node + " -> " + code);
		BuildParts(); ViewChanged(keepCamera: true);
	}
	/// <summary>
	/// The split state is read before toggling, only for the log line.
	/// </summary>
	public void ToggleSplit(string node)
	{
		bool was = Draft.Recipe.Split.Contains(node);
		Draft.ToggleSplit(node); Touch();
		CoreLog.Info("model sheet: " + node + (was ? " joined back" : " split into pieces"));
		BuildParts(); ViewChanged(keepCamera: true);
	}

	/// <summary>Step 5: one row per material of the file.</summary>
	void BuildMaterials()
	{
		// Rows are rebuilt after every image change, so each row shows the material's current
		// images.
		MatRows.Clear();
		if (Draft == null || !Draft.HasFile) return;
		// Each row gets the sheet as its owner so it can call SetImage and PickImage back.
		foreach (var m in Draft.Materials()) MatRows.Add(new MatRowVm { Owner = this, M = m });
	}
	public ObservableCollection<MatRowVm> MatList => MatRows;

	/// <summary>The two vertex-size numbers and the texture data in megabytes for all
	/// materials.</summary>
	public string SizeLine
	{
		get
		{
			// Null before loading, so the line hides.
			if (Draft == null) return null;
			// The texture bytes are multiplied by the number of material rows (at least one) and
			// then divided by 1 048 576. For example, 2 097 152 bytes with 3 rows gives 6.0.
			var v = Draft.VtSize(); double mb = Draft.TextureBytes() * Math.Max(1, MatRows.Count) / 1048576.0;
			return Loc.F("wmodel.mat.size", Fmt.Count(v[0]), Fmt.Count(v[1]), Mb(mb));
		}
	}
	/// <summary>
	/// A null path means the picker was dismissed, and nothing changes.
	/// </summary>
	public void PickImage(int index, string slot)
	{
		var path = Native.PickFile(main.Owner, Loc.Get("wmodel.image.title"),
			Loc.Get("wmodel.image.filter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.tga", null);
		if (path != null) SetImage(index, slot, path);
	}
	/// <summary>
	/// Project-specific refusals open the error dialog, and input or output failures show a toast.
	/// Other exceptions are not caught here.
	/// </summary>
	public bool SetImage(int index, string slot, string path)
	{
		try
		{
			Draft.SetMaterialImage(index, slot, path); Touch();
			CoreLog.Info("model sheet: material " + index + " " + slot + " from " + Path.GetFileName(path));
			BuildMaterials();
			return true;
		}
		catch (ZmsException e)
		{
			main.ShowError(e);
			return false;
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			CoreLog.Warn("model sheet: the picture did not open: " + e.Message);
			main.Toast("caution", "wmodel.file.ioerror", null, null, null, "model");
			return false;
		}
	}
	/// <summary>The last UV export, for "Open the folder" on the saved line; Explorer shows
	/// the file selected.</summary>
	string uvFolder;
	/// <summary>
	/// True after the first successful export, and stays true for the rest of the sheet's life.
	/// </summary>
	public bool HasUvFolder => uvFolder != null;
	/// <summary>
	/// Receives the full path of the saved file, not of its folder.
	/// </summary>
	public ICommand OpenUvFolderCmd => new Cmd(() => Native.ShowInExplorer(uvFolder), () => uvFolder != null);
	/// <summary>Saves the UV layout of all parts as one PNG, for repainting outside the tool.</summary>
	public void ExportUv(string path)
	{
		try
		{
			// The PNG is made in memory and written in one call. When writing fails, the saved
			// line and the folder stay as they were.
			File.WriteAllBytes(path, UvLayout.Png(Draft.Scene, -1, 1024));
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			CoreLog.Warn("model sheet: the UV layout was not saved: " + e.Message);
			main.Toast("caution", "wmodel.file.ioerror", null, null, null, "model");
			return;
		}
		// Both are set only after a successful write.
		uvSaved = Loc.F("wmodel.mat.uvSaved", Path.GetFileName(path));
		uvFolder = Path.GetFullPath(path);
		CoreLog.Info("model sheet: UV layout saved as " + Path.GetFileName(path));
		RaiseMany(nameof(UvSaved), nameof(HasUvFolder));
	}
	/// <summary>
	/// The suggested name is the model file's name without its extension plus "_uv.png", or
	/// "model_uv.png" when the draft has no file name.
	/// </summary>
	public ICommand UvExportCmd => new Cmd(() =>
	{
		var d = new Microsoft.Win32.SaveFileDialog { Filter = "PNG (*.png)|*.png",
			FileName = Path.GetFileNameWithoutExtension(Draft.FileName ?? "model") + "_uv.png" };
		// ShowDialog returns a nullable bool, and only an explicit true saves.
		if (d.ShowDialog(main.Owner) == true) ExportUv(d.FileName);
	}, () => HasFile);
	public ObservableCollection<NoteVm> MatNoteList => MatNotes;
	string uvSaved;
	/// <summary>
	/// Null until the first successful export.
	/// </summary>
	public string UvSaved => uvSaved;
	/// <summary>Sizes below 0.05 MB get their own wording instead of "0.0".</summary>
	public static string Mb(double mb) => mb < 0.05 ? Loc.Get("wmodel.mat.sizeTiny") : mb.ToString("0.0", Loc.Culture);

	/// <summary>Step 6: the icon layers (body always, magazine/muzzle when the layout has
	/// them) and the own-PNG overrides.</summary>
	public BitmapSource IconImage => iconImage;
	/// <summary>
	/// Null when the renderer returned no PDA picture.
	/// </summary>
	public BitmapSource PdaImage => pdaImage;
	public bool IconBusy => iconBusy;
	public string IconNote => iconNote;
	/// <summary>
	/// The body layer is always listed; the magazine and muzzle layers are added when the layout
	/// has them.
	/// </summary>
	public string LayersLine
	{
		get
		{
			if (Draft == null || Draft.Layout == null) return null;
			var layers = new List<string>() { Loc.Get("wmodel.icon.layer.body") };
			if (Draft.Layout.HasMagazine) layers.Add(Loc.Get("wmodel.icon.layer.mag"));
			if (Draft.Layout.HasMuzzle) layers.Add(Loc.Get("wmodel.icon.layer.muz"));
			return Loc.F("wmodel.icon.layers", string.Join(" · ", layers.ToArray()));
		}
	}
	/// <summary>
	/// The angle is stored on the draft's icon settings in degrees.
	/// </summary>
	public double IconAngle
	{
		get => Draft == null ? 0 : Draft.Recipe.Icon.Angle;
		set
		{
			// Changes under half a degree are ignored. Otherwise the value is clamped and rounded,
			// so 33 becomes 30 and 7.4 becomes 7.
			if (Draft == null || Math.Abs(value - IconAngle) < 0.5) return;
			Draft.Recipe.Icon.Angle = Math.Round(Math.Max(-30, Math.Min(30, value)));
			Touch();
			RaiseMany(nameof(IconAngle), nameof(AngleText));
			RenderIcons();
		}
	}
	/// <summary>
	/// Zoom is stored as a fraction and shown as a percentage.
	/// </summary>
	public double IconZoom
	{
		get => Draft == null ? 100 : Draft.Recipe.Icon.Zoom * 100;
		set
		{
			if (Draft == null || Math.Abs(value - IconZoom) < 1) return;
			// For example, 160 is clamped to 150 and stored as 1.5.
			Draft.Recipe.Icon.Zoom = Math.Round(Math.Max(50, Math.Min(150, value))) / 100;
			Touch();
			RaiseMany(nameof(IconZoom), nameof(ZoomText));
			RenderIcons();
		}
	}
	/// <summary>
	/// The draft restores its own default view, and both readouts are raised because both values
	/// change.
	/// </summary>
	public ICommand IconResetCmd => new Cmd(() =>
	{
		Draft.ResetIconView(); Touch();
		CoreLog.Info("model sheet: icon angle and size reset");
		RaiseMany(nameof(IconAngle), nameof(IconZoom), nameof(AngleText), nameof(ZoomText));
		RenderIcons();
	}, () => Ready);
	/// <summary>
	/// Also raised after each icon render, since an own PNG changes what the preview shows.
	/// </summary>
	public bool HasIconOwn => Draft != null && Draft.HasIconOverride;
	/// <summary>
	/// Drops every own PNG and renders again from the model.
	/// </summary>
	public ICommand IconDropOwnCmd => new Cmd(() =>
	{
		Draft.DropIconOverrides(); Touch();
		CoreLog.Info("model sheet: own icon PNG removed");
		RenderIcons();
	}, () => Ready && Draft.HasIconOverride);
	/// <summary>"W × H px" under each preview.</summary>
	public string IconPx { get; private set; }
	public string PdaPx { get; private set; }
	/// <summary>
	/// The two own-PNG buttons differ only in the layer name handed to the draft.
	/// </summary>
	public ICommand IconOwnCmd => new Cmd(() => PickIcon("body"), () => Ready);
	public ICommand PdaOwnCmd => new Cmd(() => PickIcon("pda"), () => Ready);
	void PickIcon(string layer)
	{
		var path = Native.PickFile(main.Owner, Loc.Get("wmodel.image.title"),
			Loc.Get("wmodel.image.filter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.tga", null);
		if (path != null) SetIconPng(layer, path);
	}
	/// <summary>
	/// Errors are handled as in SetImage. On success the icons are rendered again so the own PNG
	/// shows.
	/// </summary>
	public bool SetIconPng(string layer, string path)
	{
		try
		{
			Draft.SetIconPng(layer, path); Touch();
			CoreLog.Info("model sheet: own PNG for the " + layer + " icon");
			RenderIcons();
			return true;
		}
		catch (ZmsException e)
		{
			main.ShowError(e);
			return false;
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			CoreLog.Warn("model sheet: the picture did not open: " + e.Message);
			main.Toast("caution", "wmodel.file.ioerror", null, null, null, "model");
			return false;
		}
	}
	/// <summary>Renders the icons in the background; a result arriving after a newer
	/// request is dropped.</summary>
	public void RenderIcons()
	{
		// Before a fit there is nothing to render, so the pictures clear and a waiting note is
		// shown.
		if (Draft == null || !Draft.Fitted)
		{
			iconImage = null; pdaImage = null;
			iconNote = Loc.Get("wmodel.icon.wait");
			IconRendered = false;
			RaiseMany(nameof(IconImage), nameof(PdaImage), nameof(IconNote), nameof(LayersLine));
			return;
		}
		// Each render takes a fresh number. The continuation compares it with iconSeq, so only the
		// newest result is shown.
		int my = ++iconSeq;
		iconBusy = true; iconNote = null; IconRendered = false;
		Raise(nameof(IconBusy));
		// The draft is captured before the background task so the task does not read the field.
		var d = Draft;
		Task.Run(() =>
		{
			var notes = new List<string>();
			return d.PreviewIcons(notes);
		}).ContinueWith(t =>
		{
			// iconBusy stays true here because the newer request still owns it.
			if (my != iconSeq) return;
			iconBusy = false;
			// Project-specific failures show their own text. Any other failure shows a general
			// icon failure text.
			if (t.IsFaulted) { var e = t.Exception.GetBaseException(); iconNote = e is ZmsException z ? z.Describe(Loc.I.Lang) : Loc.Get("wmodel.chk.fail.icon"); CoreLog.Warn("model sheet: icon not drawn: " + e.Message); }
			else
			{
				// A missing PDA picture leaves pda null, so its preview and its size line are
				// empty.
				t.Result.TryGetValue("pda", out var pda);
				var icon = Compose(t.Result);
				iconImage = WpfImage.ToBitmap(icon);
				pdaImage = WpfImage.ToBitmap(pda);
				IconPx = icon == null ? null : Loc.F("wmodel.icon.px", icon.W, icon.H);
				PdaPx = pda == null ? null : Loc.F("wmodel.icon.px", pda.W, pda.H);
				IconRendered = true;
			}
			RaiseMany(nameof(IconImage), nameof(PdaImage), nameof(IconBusy), nameof(IconNote), nameof(LayersLine),
				nameof(IconRendered), nameof(IconPx), nameof(PdaPx), nameof(HasIconOwn));
		}, TaskScheduler.FromCurrentSynchronizationContext());
	}
	/// <summary>Layers on the body picture: body, then the magazine on top, then the muzzle.
	/// Layers of another size are skipped.</summary>
	static Rgba8 Compose(Dictionary<string, Rgba8> layers)
	{
		// Without a body picture nothing is composed, and the icon preview stays empty.
		if (!layers.TryGetValue("body", out Rgba8 baseImage) || baseImage == null) return null;
		var img = new Rgba8(baseImage.W, baseImage.H);
		// The body pixels are copied, so the caller's layer images are not changed.
		Array.Copy(baseImage.Px, img.Px, img.Px.Length);
		foreach (var layer in new[] { "mag", "muz" })
		{
			// A magazine or muzzle layer of a different size, or a missing one, is skipped rather
			// than scaled.
			if (!layers.TryGetValue(layer, out Rgba8 L) || L == null || L.W != img.W || L.H != img.H) continue;
			for (int i = 0; i < img.W * img.H; i++)
			{
				// Fully transparent pixels leave the body untouched.
				int a = L.Px[4 * i + 3];
				if (a == 0) continue;
				// Colour is blended by the layer's alpha. For example, alpha 128 over a base of
				// 100 with a layer of 200 gives (200×128 + 100×127) / 255 = 150.
				for (int c = 0; c < 3; c++) img.Px[4 * i + c] = (byte)((L.Px[4 * i + c] * a + img.Px[4 * i + c] * (255 - a)) / 255);
				// The result keeps the higher of the two alpha values.
				img.Px[4 * i + 3] = (byte)Math.Max(img.Px[4 * i + 3], a);
			}
		}
		return img;
	}

	/// <summary>Step 7: the check builds the packages into a temp folder; rows and notes
	/// are built here, on the UI thread.</summary>
	public ObservableCollection<ModelCheckLineVm> CheckList => CheckRows;
	public bool Checking => checking;
	public string CheckError => checkError;
	public bool HasCheckError => checkError != null;
	/// <summary>
	/// Shown in megabytes with the same tiny-size wording as the material step.
	/// </summary>
	public string CheckSize => check == null ? null : Loc.F("wmodel.chk.size", Mb(check.Bytes / 1048576.0));
	public ObservableCollection<NoteVm> CheckNoteList => CheckNotes;
	/// <summary>
	/// Reflects only the last raise, which RunCheck's continuation sends.
	/// </summary>
	public bool HasCheckNotes => CheckNotes.Count > 0;
	/// <summary>The technical detail of a failed check, copyable and expandable; null when
	/// the check did not fail.</summary>
	public string TechDetail => check != null && check.Blocked ? check.TechDetail : null;
	/// <summary>
	/// True only when a blocked check carries technical detail.
	/// </summary>
	public bool HasTechDetail => TechDetail != null;
	public bool TechOpen { get => techOpen; set => Set(ref techOpen, value); }
	public ICommand TechCmd => new Cmd(() => TechOpen = !TechOpen);
	/// <summary>
	/// The copied text has the sheet's title, the error line and the detail, one per line.
	/// </summary>
	public ICommand CopyTechCmd => new Cmd(() =>
	{
		Clip.Set("Zone Mod Studio — " + Loc.Get("wmodel.title") + "\n" + CheckError + "\n" + TechDetail);
		main.Toast("done", "wmodel.chk.copied", null, null, null, "model");
	}, () => HasTechDetail);
	/// <summary>The earlier step a failure points at, to jump straight there and fix it.</summary>
	public bool HasFixStep => check != null && check.Blocked && check.BlockStep > 0 && check.BlockStep < Steps;
	/// <summary>
	/// For example, a check blocked by step 3 gives a label pointing to 3.
	/// </summary>
	public string FixStepLabel => HasFixStep ? Loc.F("wmodel.chk.goto", check.BlockStep) : null;
	/// <summary>
	/// The jump goes through GoTo, so maxStep and the step flags update as for any step change.
	/// </summary>
	public ICommand FixStepCmd => new Cmd(() => GoTo(check.BlockStep), () => HasFixStep);
	/// <summary>
	/// Check again is offered only for an error that no earlier step can resolve.
	/// </summary>
	public bool CanCheckAgain => checkError != null && !HasFixStep;
	/// <summary>
	/// Turns one check row into a display line. Its AutoId is "ModelCheck:" plus the row id, which
	/// RefreshRightsRow searches for.
	/// </summary>
	ModelCheckLineVm LineOf(DraftRow r)
	{
		// Doubles are shown as cm, ints as grouped counts, "rights.*" strings as their text.
		var args = r.Args.Select(a => a is double d ? Cm(d) : (a is int n ? (object)Fmt.Count(n)
			: (a is string s && s.StartsWith("rights.", StringComparison.Ordinal) ? (object)Loc.Get(s) : a))).ToArray();
		var row = new ModelCheckLineVm
		{
			Text = args.Length > 0 ? Loc.F(r.Key, args) : Loc.Get(r.Key),
			State = r.State, AutoId = "ModelCheck:" + r.Id,
		};
		// A rights row that is not ok gets a button to set the origin, except for received drafts.
		if (r.Id == "rights" && r.State != "ok" && Draft != null && !Draft.Received)
		{
			row.ActionLabel = Loc.Get("rights.block.set");
			row.ActionCmd = new Cmd(() => OpenRights(false));
		}
		return row;
	}
	string BlockText(DraftCheck c)
	{
		// Without a key, the raw detail text is shown.
		if (c.BlockKey == null) return c.BlockDetail;
		// A "code:value" key is decoded as a note.
		if (c.BlockKey.IndexOf(':') > 0) return ModelText.Note(c.BlockKey, Loc.I.Lang);
		// Integers are shown as grouped counts, and other arguments pass through unchanged.
		var args = c.BlockArgs.Select(x => x is int n ? (object)Fmt.Count(n) : x).ToArray();
		return args.Length == 0 ? Loc.Get(c.BlockKey) : Loc.F(c.BlockKey, args);
	}
	/// <summary>The last finished check; null while a check is running or after one that
	/// stopped with an error.</summary>
	public DraftCheck LastCheck => check;
	/// <summary>
	/// Available whenever the draft is loaded and no check is running.
	/// </summary>
	public ICommand CheckAgainCmd => new Cmd(RunCheck, () => Ready && !checking);
	/// <summary>
	/// Lets callers await the check's continuation, not just the background work.
	/// </summary>
	public Task CheckTask { get; private set; }

	/// <summary>Starts a new check in the background; the result is shown on the UI thread.</summary>
	public void RunCheck()
	{
		// A check already running is left alone, so entering the last step again does not start a
		// second one.
		if (Draft == null || checking) return;
		// Any earlier source is cancelled before being replaced.
		if (cts != null) cts.Cancel();
		cts = new CancellationTokenSource();
		var ct = cts.Token;
		// Everything from the previous result is cleared before the new check starts, so Add stays
		// disabled until it finishes.
		checking = true; check = null; checkError = null; techOpen = false;
		CheckRows.Clear(); CheckNotes.Clear();
		RaiseMany(nameof(Checking), nameof(CheckError), nameof(HasCheckError), nameof(CheckSize), nameof(CanAdd));
		Cmd.Requery();
		// The draft, index and locator are captured on the UI thread so the background task reads
		// no fields.
		var d = Draft; var gi = Gi; var loc = env == null ? null : env.Locator;
		// Each run gets its own folder under the data root's tmp folder, named with the first
		// eight hex digits of a new GUID.
		var tmp = Path.Combine(main.S.Roots.DataRoot, "tmp", "model-check-" + Guid.NewGuid().ToString("N").Substring(0, 8));
		// Progress<T> captures the UI synchronization context when it is created, so the status
		// updates run on the UI thread.
		var progress = new Progress<string>(k => main.SetStatusQuiet("wmodel.building", Loc.Get(k)));
		// The token is passed both to Task.Run and to Check, so a cancelled run can end before it
		// starts or part way through.
		CheckTask = Task.Run(() => d.Check(gi, loc, tmp, progress, ct), ct)
			.ContinueWith(t =>
			{
				checking = false;
				// A cancelled check changes nothing else; the status line and other properties are
				// left as they were.
				if (t.IsCanceled) { return; }
				else if (t.IsFaulted)
				{
					var e = t.Exception.GetBaseException();
					// Project-specific failures show their own description, and others a general
					// text.
					checkError = e is ZmsException z ? z.Describe(Loc.I.Lang) : Loc.Get("wmodel.chk.fail.other");
					CoreLog.Warn("model sheet: the check stopped: " + e.GetType().Name + ": " + e.Message);
				}
				else
				{
					check = t.Result;
					// One display line per result row, in the check's own order.
					foreach (var r in check.Rows) CheckRows.Add(LineOf(r));
					foreach (var note in check.Notes.Distinct()) CheckNotes.Add(new NoteVm { Kind = "caution", TextKey = "wmodel.raw",
						Args = new object[] { NoteText(note) } });
					MatNotes.Clear();	// the texture-handling notes also go to step 5's card
					foreach (var note in check.Notes.Distinct().Where(n => n.StartsWith("wmodel.mat.onlyfirst", StringComparison.Ordinal)
						|| n.StartsWith("wmodel.mat.additional", StringComparison.Ordinal) || n.StartsWith("wmodel.big.textures", StringComparison.Ordinal)))
						MatNotes.Add(new NoteVm { Kind = "caution", TextKey = "wmodel.raw", Args = new object[] { NoteText(note) } });
					// A blocked check keeps its rows but also sets the error line, which hides Add
					// and may offer a jump to an earlier step.
					if (check.Blocked) checkError = Loc.F("wmodel.chk.failed", BlockText(check));
					CoreLog.Info("model sheet: check " + (check.Blocked ? "failed: " + check.BlockDetail : "passed")
						+ ", " + check.Packages + " package(s), " + check.Bytes + " bytes, " + check.Tris + " triangles");
				}
				// The status returns to ready after both failure and success.
				main.SetStatusQuiet("ui.status.ready");
				RaiseMany(nameof(Checking), nameof(CheckError), nameof(HasCheckError), nameof(CheckSize), nameof(CanAdd),
					nameof(LastCheck), nameof(HasCheckNotes), nameof(TechDetail), nameof(HasTechDetail), nameof(TechOpen),
					nameof(HasFixStep), nameof(FixStepLabel), nameof(CanCheckAgain));
				Cmd.Requery();
			}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	/// <summary>Adds the model: handed back to the weapon sheet as a pending asset when the
	/// sheet came from there, otherwise committed into the project as one history entry.</summary>
	public void Add()
	{
		// Does nothing without a project or draft.
		var p = main.S.Project;
		if (p == null || Draft == null) return;
		try
		{
			if (ReturnTo != null)
			{
				// The asset is not written into the project yet: the weapon sheet holds it
				// until it is saved there.
				var rec0 = Draft.Commit(Gi, false);
				// Touched is cleared and the environment closed before handing over, so the weapon
				// sheet receives a finished record.
				Touched = false; Close(); main.Dialog = ReturnTo; ReturnTo.ModelAdded(rec0);
				CoreLog.Info("model sheet: the model waits for the weapon sheet to be saved");
				return;
			}
			// The project snapshot is taken before any change, so Editor.Commit can record the
			// whole addition as one history step.
			var before = Snapshot.Of(p);
			// Decided before Commit: no asset under the weapon's model id (or under "" when the id
			// is null) makes this an addition, otherwise a change.
			bool add = p.FindAsset(Weapon.ModelAssetId ?? "") == null;
			Draft.Commit(Gi, true);
			// After the asset is written, the weapon's forks are synced and its record saved
			// again.
			OwnEdit.SyncForks(Gi, Weapon);
			p.UpsertRecord(Weapon.Raw);
			// Prune runs on the project before the history entry is recorded.
			ModelDraft.Prune(p);
			var historyArgs = new JObject();
			historyArgs["name"] = Weapon.Display(Loc.I.Lang);
			historyArgs["sid"] = Weapon.Sid;
			// The history entry names the weapon by its display name and sid.
			main.Editor.Commit(before, add ? "addasset" : "changeasset", historyArgs, null);
			Close();
			main.Dialog = null;
			main.Toast("done", "wmodel.added", null, null, null, "model");
			// The dialog closes first, then the toast shows and the project-wide refresh runs.
			main.ProjectChanged();
		}
		catch (ZmsException e)
		{
			main.ShowError(e);
		}
		catch (IOException e)
		{
			main.ShowError(e);
		}
	}

	public void Relocalize()
	{
		// RebuildAll brings the choices, notes and parts back in the new language. The pick rows
		// are outside it, so they are updated separately.
		RebuildAll();
		foreach (var r in PickRows) r.Update();
	}
}
}
