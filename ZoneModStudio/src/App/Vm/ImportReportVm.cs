using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;

// The import report: a pak or folder read in, then made into a project.
namespace ZoneModStudio.App.Vm
{
	// One file of an import whose record is unclear: the pick says which of
	// the candidate records its edits belong to.
	public sealed class PickGroupVm : Bindable, IRelocalize
	{
		readonly MainVm main;
		readonly ImportReportVm owner;

		public PickGroupVm(MainVm m, ImportReportVm owner, PickNeed need)
		{
			main = m; this.owner = owner; Need = need;
			foreach (var c in need.Candidates) Options.Add(new PickOptionVm { Key = c });
			// The first candidate starts picked, so OK is enabled right away.
			if (Options.Count > 0) Options[0].Picked = true;   // the current one leads
		}

		public readonly PickNeed Need;
		public readonly ObservableCollection<PickOptionVm> Options = new ObservableCollection<PickOptionVm>();
		public ObservableCollection<PickOptionVm> OptionList { get { return Options; } }

		public string Title { get { return Loc.Get("imp.pick.title"); } }
		public string Sub { get { return Loc.F("imp.pick.sub", Path.GetFileName(Need.File)); } }
		public bool NoOptions { get { return Options.Count == 0; } }

		public ICommand OkCmd
		{
			get
			{
				return new Cmd(() =>
				{
					var picked = Options.FirstOrDefault(x => x.Picked);
					// A null key counts as a skip for this file.
					owner.Picked(Need.File, picked == null ? null : picked.Key);
				}, () => Options.Any(x => x.Picked));
			}
		}

		public ICommand SkipCmd { get { return new Cmd(() => owner.Picked(Need.File, null)); } }
		public void Relocalize() { RaiseAll(); }
	}

	// One candidate for the pick, "layer:id": shown as the id with its layer.
	public sealed class PickOptionVm : Bindable
	{
		public string Key;
		public bool Picked { get; set; }

		public string Label
		{
			get
			{
				// The key must hold a colon; without one Substring throws. Only the first colon
				// splits, so "a:b:c" shows "b:c" with layer "a".
				int i = Key.IndexOf(':');
				string layer = Key.Substring(0, i), id = Key.Substring(i + 1);
				string where = EditorVm.LayerLabel(layer);
				return id + (where == null ? "" : " · " + where);
			}
		}
	}

	// The report of one import, with pages for what comes in, what stays out,
	// what equals the game and what is off.
	public sealed class ImportReportVm : Bindable, IRelocalize, IFocusFirst
	{
		readonly MainVm main;
		public readonly ImportResult R;
		string modName;          // the name the mod is created under
		bool sameMod;            // create onto the source's own mod name
		public bool InModsFolder;        // the report's source sits in <main>\mods
		public bool SameModOffered;      // that folder exists and changes the same pak
		public Core.Text.JObject BuildJson;   // passed on when the project is created

		public ImportReportVm(MainVm m, ImportResult r)
		{
			// Edits and disabled both empty means nothing to create, so the start tab moves to a
			// page that has content.
			main = m; R = r; modName = FreeName(r.SuggestedName);
			if (r.Edits.Count + r.Disabled.Count == 0)
				tab = r.ForeignCount > 0 ? "out" : (r.AsInGame.Count > 0 ? "same" : "out");
			Reload();
		}

		// The first free name, from the suggested one: names are unique.
		string FreeName(string s)
		{
			// An invalid suggestion is replaced before numbering, so the number is added to a
			// valid base.
			if (!GameWriteGate.IsValidModName(s)) s = Core.Text.Translit.SuggestModName(s);
			string n = s;
			// Tries suffixes 2 to 999; if all are taken the last tried name is returned even
			// though it is taken.
			for (int i = 2; main.S.NameTaken(n) && i < 1000; i++)
			{
				string x = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
				// The base is cut so base plus number stay within 32 characters: a 31-character
				// base with "12" keeps 30 characters.
				n = (s.Length + x.Length > 32 ? s.Substring(0, 32 - x.Length) : s) + x;
			}
			return n;
		}

		public string FocusId { get { return "ImportCreate"; } }

		public void Picked(string file, string key)
		{
			// A skip counts for that file only.
			if (key == null) skipped.Add(file); else picks[file] = key;
			// The analysis only: the pak is not read again.
			try { ModImport.Analyze(R, main.S.Index, picks); }
			catch (Exception e) { main.ShowError(e); return; }
			NextPick();
		}

		// Next unanswered file's dialog, or the finished report once none is left.
		public void NextPick()
		{
			// Picks answered with a key are expected to leave R.Picks after the analysis; only
			// skipped files are filtered here.
			var need = R.Picks.FirstOrDefault(p => !skipped.Contains(p.File));
			if (need != null) main.Dialog = new PickGroupVm(main, this, need);
			else { Reload(); main.Dialog = this; }
		}

		// The answers so far, per file.
		readonly Dictionary<string, string> picks = new Dictionary<string, string>(StringComparer.Ordinal);
		readonly HashSet<string> skipped = new HashSet<string>(StringComparer.Ordinal);

		string tab = "in";            // "in" | "out" | "same" | "off"
		public readonly ObservableCollection<ImportRowVm> Rows = new ObservableCollection<ImportRowVm>();
		public readonly ObservableCollection<ForeignGroupVm> Foreign = new ObservableCollection<ForeignGroupVm>();
		public ObservableCollection<ImportRowVm> RowList { get { return Rows; } }
		public ObservableCollection<ForeignGroupVm> ForeignList { get { return Foreign; } }

		public bool IsForeignTab { get { return tab == "out"; } }
		public bool IsRowsTab { get { return tab != "out"; } }
		public bool TabIn { get { return tab == "in"; } set { SetTab(value, "in"); } }
		public bool TabOut { get { return tab == "out"; } set { SetTab(value, "out"); } }
		public bool TabSame { get { return tab == "same"; } set { SetTab(value, "same"); } }
		public bool TabOff { get { return tab == "off"; } set { SetTab(value, "off"); } }
		public void SetTab(bool on, string t)
		{
			// Clearing a radio button also calls the setter; only the one turned on changes the
			// tab.
			if (!on || tab == t) return;
			tab = t; Reload();
		}

		public string InText { get { return Loc.Get("imp.tab.in") + " " + Fmt.Count(R.Edits.Count); } }
		public string OutText { get { return Loc.Get("imp.tab.out") + " " + Fmt.Count(R.ForeignCount); } }
		public string SameText { get { return Loc.Get("imp.tab.same") + " " + Fmt.Count(R.AsInGame.Count); } }
		public string OffText { get { return Loc.Get("imp.tab.off") + " " + Fmt.Count(R.Disabled.Count); } }
		public bool IsEmptyTab { get { return tab == "out" ? Foreign.Count == 0 : Rows.Count == 0; } }

		public void Reload()
		{
			Rows.Clear();
			Foreign.Clear();
			if (tab == "in")
				foreach (var c in R.Edits) Rows.Add(ImportRowVm.Of(main, c, "good", null));
			else if (tab == "same")
				foreach (var c in R.AsInGame) Rows.Add(ImportRowVm.Of(main, c, "info", null));
			else if (tab == "off")
				foreach (var c in R.Disabled)
				{
					string reason = ModImport.ReasonOf(c);
					// For gate reasons the test is shown, for others the stored why.
					Rows.Add(ImportRowVm.Of(main, c, "off", HistoryText.Reason(reason, reason == "gate" ? c.Test : c.Why, Loc.I.Lang)));
				}
			else
			{
				// The foreign page groups what stays out by kind.
				var by = new Dictionary<string, ForeignGroupVm>(StringComparer.Ordinal);
				foreach (var f in R.Foreign)
				{
					ForeignGroupVm g;
					// Groups keep the order in which their kind first appears.
					if (!by.TryGetValue(f.Kind, out g)) { g = new ForeignGroupVm { Kind = f.Kind }; by[f.Kind] = g; Foreign.Add(g); }
					g.Count += f.Count;
					// Assets show their note; other entries show the record name and path, or else
					// the file name.
					string line = f.Kind == "asset" ? f.Note
						: (f.Root != null ? NameOf(f.Root) + (f.Path != null ? " / " + f.Path : "") : Path.GetFileName(f.File ?? ""));
					if (main.Technical && f.Line > 0) line += " (" + Path.GetFileName(f.File ?? "") + ":" + f.Line + ")";
					// Empty and repeated samples are left out, while the count still adds them up.
					if (!string.IsNullOrEmpty(line) && !g.Samples.Contains(line)) g.Samples.Add(line);
				}
			}
			RaiseAll();
			// Create depends on the rows, so commands are asked again.
			Cmd.Requery();
		}

		string NameOf(string root) { return RootName(main, root); }

		// Which name the user meets under a root id: the record's display name,
		// otherwise the id; the id rides along in technical mode.
		public static string RootName(MainVm m, string root)
		{
			var gi = m.S.Index;
			if (gi == null || root == null) return root;
			// The first layer and stem that hold the id win; the stem order decides between
			// records with the same id.
			foreach (var layer in gi.Layers())
				foreach (var stem in new[] { "ItemPrototypes", "TradePrototypes", "ObjPrototypes", "NPCPrototypes", "ItemGeneratorPrototypes", "WeaponData/WeaponGeneralSetupPrototypes" })
				{
					var rec = gi.Get(layer, stem, root);
					if (rec == null) continue;
					string disp = Labels.Display(rec);
					// When the display name equals the id, the id is shown once.
					return disp == root ? root : (m.Technical ? disp + " (" + root + ")" : disp);
				}
			return root;
		}

		public string Title { get { return Loc.Get("imp.title"); } }
		public bool ShowIn { get { return R.Edits.Count > 0; } }
		public bool ShowOut { get { return R.ForeignCount > 0; } }
		public bool ShowSame { get { return R.AsInGame.Count > 0; } }
		public bool ShowOff { get { return R.Disabled.Count > 0; } }

		// The tab note under the strip, hidden when there is nothing to create.
		public string TabNote { get { return NothingToCreate ? null : Loc.Get("imp.tabnote." + tab); } }
		public bool HasTabNote { get { return !NothingToCreate; } }
		public string NothingNote { get { return Loc.Get("imp.note.nothing"); } }

		public string Source
		{
			get
			{
				var bits = new List<string> { R.SourceName };
				if (main.Technical && R.PakVersion > 0) bits.Add("pak v" + R.PakVersion);
				bits.Add(Fmt.CountOf(R.CfgFiles, "ui.forms.file"));
				if (R.Methods.Count > 0) bits.Add(Loc.F("imp.compression", string.Join(", ", R.Methods.Select(x => x.ToLowerInvariant()).ToArray())));
				return string.Join(" · ", bits.ToArray());
			}
		}

		/// <summary>
		/// A source placed under "mirror-src" gets the mirror note.
		/// </summary>
		public bool HasMirror { get { return R.Placements.Values.Contains("mirror-src"); } }
		public string MirrorNote { get { return Loc.Get("imp.note.mirror"); } }

		// The source sits in the mods folder and is not the own pak.
		public bool HasOriginalNote { get { return InModsFolder && !R.OwnPak; } }
		public string OriginalNote
		{
			get
			{
				if (R.ForeignCount <= 0) return Loc.F("imp.note.original", R.SourceName);
				return Loc.F("imp.note.original.foreign", R.SourceName, R.ForeignCount);
			}
		}

		// Foreign fields left behind: said out loud (they count under the foreign tab).
		public bool HasForeignNote { get { return R.ForeignCount > 0 && !HasOriginalNote && !NothingToCreate; } }
		public string ForeignNote { get { return Loc.F("imp.note.foreign", R.ForeignCount); } }
		// The authorship note; with nothing to create the mod is not made at all.
		public bool HasAuthorNote { get { return !R.OwnPak && !NothingToCreate; } }
		public string AuthorNote { get { return Loc.Get("share.permission"); } }
		// Notes the reader left on a pak (unsafe entry names, a zip nested
		// inside the pak, index sections that did not verify).
		public bool HasWarnings { get { return R.Warnings.Count > 0; } }
		public string WarningText
		{
			get
			{
				// Warnings are counted by their prefix; other prefixes are not shown.
				int unsafen = R.Warnings.Count(w => w.StartsWith("unsafe-name:", StringComparison.Ordinal));
				int nested = R.Warnings.Count(w => w.StartsWith("nested-zip:", StringComparison.Ordinal));
				int sha = R.Warnings.Count(w => w.StartsWith("index-sha1:", StringComparison.Ordinal));
				var parts = new List<string>();
				if (unsafen > 0) parts.Add(Loc.F("imp.warn.unsafe", unsafen));
				if (nested > 0) parts.Add(Loc.F("imp.warn.nested", nested));
				if (sha > 0) parts.Add(Loc.Get("imp.warn.sha"));
				return string.Join(" ", parts.ToArray());
			}
		}

		public bool CanSameMod { get { return SameModOffered; } }
		public bool SameMod
		{
			get { return sameMod; }
			set
			{
				if (!this.Set(ref sameMod, value, "SameMod")) return;
				// Unticking drops the own mod name and numbers the suggested name again.
				if (value) modName = R.OwnModName; else modName = FreeName(R.SuggestedName);
				// Problem and the lock follow the name, so they are raised along with it.
				RaiseMany("ModName", "Problem", "HasProblem", "NameLocked");
				Cmd.Requery();
			}
		}

		// Onto a fixed name the name field does nothing: it would suggest changeable.
		public bool NameLocked { get { return sameMod; } }
		public string SameModText { get { return Loc.Get("imp.samemod"); } }
		public string SameModSub { get { return Loc.Get("imp.samemod.sub"); } }

		public string ModName
		{
			get { return modName; }
			set
			{
				// Typing is ignored while the name is fixed.
				if (sameMod) return;   // the fixed name does not move, not even by typing
				// Spaces around the name are trimmed; null turns into an empty name.
				if (this.Set(ref modName, (value ?? "").Trim(), "ModName")) { RaiseMany("Problem", "HasProblem"); Cmd.Requery(); }
			}
		}

		public string Problem { get { return NameRules.Problem(main.S, modName, null); } }
		public bool HasProblem { get { return Problem != null; } }

		// No edits and nothing off: the mod is not made.
		public bool NothingToCreate { get { return R.Edits.Count == 0 && R.Disabled.Count == 0; } }

		public ICommand CreateCmd
		{
			get
			{
				return new Cmd(() =>
				{
					try
					{
						string path = main.S.ProjectPathFor(modName);
						var p = ModImport.Create(R, modName, path, main.S.Index, sameMod, BuildJson);
						// A restored own mod: its install registry entry is
						// adopted by the new project.
						if (sameMod)
						{
							try
							{
								// Only with an install root is there a registry to adopt from.
								if (main.S.InstallRoot != null && main.S.MakeInstaller().Adopt(R.OwnModName, p.Id, p.ModKey))
									Log.Info("the install registry entry of " + R.OwnModName + " now belongs to the restored mod");
							}
							catch (Exception e) { Log.Warn("registry not adopted: " + e.Message); }
						}
						// The dialog closes before the project opens, so the editor shows it.
						main.Dialog = null;
						main.Editor.OpenProjectFile(path);
						main.GoEditor();
						main.Toast("done", "imp.created", new object[] { p.ModName, p.EditCount }, null, null, "created");
					}
					catch (Exception e) { main.ShowError(e); }
				}, () => !HasProblem && main.S.Index != null && !NothingToCreate);
			}
		}

		public ICommand CancelCmd
		{
			get
			{
				return new Cmd(() => { main.Dialog = null; Log.Info("import of " + R.SourceName + " cancelled"); });
			}
		}

		public void Relocalize() { Reload(); }
	}
}
