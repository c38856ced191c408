using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm
{
	/// <summary>Did the game apply obj_editor's edits, and do names follow them.</summary>
	public sealed class PatchLogVm : Bindable, IRelocalize, IFocusFirst
	{
		readonly MainVm            main;
		readonly string            modName;     // null: every mod
		PatchLogView               view;
		string                     copied;
		bool                       advancedOpen;
		bool busy ;
		int                        readNo;

		const string BlockLines = "[GSC.Log.Shipping]\r\nLogParserNodePatching=Verbose\r\n";

		public PatchLogVm(MainVm m, string modName) { main = m; this.modName = modName; view = new PatchLogView(); Read(); }

		/// <summary>Opens from what was already read, without reading the disk again.</summary>
		public PatchLogVm(MainVm m, string modName, PatchLogView known)
		{
			main = m; this.modName = modName; view = known;
			Fill();
		}

		public string FocusId { get { return "PatchLogCopy"; } }

		public readonly System.Collections.ObjectModel.ObservableCollection<ProofRowVm> Rows =
			new System.Collections.ObjectModel.ObservableCollection<ProofRowVm>();

		/// <summary>True while the disk is being read: the page shows the state of the
		/// reading, not a question and an answer that have not been asked of the disk yet.</summary>
		public bool Busy
		{
			get => busy;
			private set => Set(ref busy, value);
		}

		/// <summary>Asks the disk again, off the UI thread. Each read is numbered: an answer
		/// that lands after a later read has started is dropped, so the page is never painted
		/// over with an older state.</summary>
		public void Read()
		{
			// Each read takes a new number; only the answer carrying the latest number is painted.
			int no = ++readNo;
			// Busy goes up before the read starts, so the state text reads "reading" instead of
			// the last answer.
			Busy = true;
			RaiseAll();
			var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
			// The read runs on a pool thread, and the continuation runs there as well, so anything
			// that touches the page has to go back through the captured dispatcher.
			System.Threading.Tasks.Task.Run(() => PatchLogView.Read(main)).ContinueWith(t =>
			{
				// A faulted or cancelled read becomes a log that was not found with State
				// "locked", so the page shows the locked text instead of throwing.
				var got = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result
					: new PatchLogView { Log = new ZoneModStudio.Core.Check.PatchLogResult { LogFound = false, State = "locked" } };
				ui.BeginInvoke(new Action(() =>
				{
					// An older read that finishes late is dropped here, and Busy stays on until
					// the newest read lands.
					if (no != readNo) return;           // a later read is the one to show
					view = got; Busy = false; Fill();
				}));
			});
		}

		void Fill()
		{
			// The list is rebuilt in full on every fill, because the rows depend on modName and on
			// the current language.
			Rows.Clear();
			foreach (EditProof p in view.Proofs)
			{
				// With modName null every proof is kept; otherwise only this mod's proofs are
				// kept, with the name compared ignoring case.
				if (modName != null && !string.Equals(p.Mod.ModName, modName, StringComparison.OrdinalIgnoreCase)) continue;
				// The mod column shows only on the all-mods page, and only when the proofs name
				// more than one distinct mod. That count walks every proof for each row kept.
				Rows.Add(new ProofRowVm { P = p, Name = EditNames.Line(main.S.Index, p.Edit),
					ShowMod = modName == null && System.Linq.Enumerable.Select(view.Proofs, x => x.Mod.ModName).Distinct().Count() > 1 });
			}
			RaiseAll();
		}

		public string Title     => Loc.Get("plog.title");

		/// <summary>The folder the game reads its config from.</summary>
		public string ConfigFolder => GameLog.ConfigDirText(Store);
		string Store => main.S.Game == null ? null : main.S.Game.Store;

		/// <summary>The two log lines that make obj_editor's line appear.</summary>
		public string Block => BlockLines.TrimEnd('\r', '\n');

		/// <summary>What "Copy these two lines" did, on its own line.</summary>
		string blockCopied;
		/// <summary>What "Copy" on the folder's path did, on its own line.</summary>
		string pathCopied;

		public string Copied { get => copied; set => Set(ref copied, value); }
		public string BlockCopied { get => blockCopied; set => Set(ref blockCopied, value); }
		public string PathCopied { get => pathCopied; set => Set(ref pathCopied, value); }

		public ICommand CopyBlockCmd => new Cmd(() =>
		{
			// Each outcome message goes on its own line, so a copy of the block never overwrites
			// the message about the folder's path.
			BlockCopied = Clip.Set(BlockLines) ? Loc.Get("plog.copied") : Loc.Get("ui.err.copyfailed");
			ZoneModStudio.Core.Diag.Log.Info("the two loader log lines were copied for the player");
		});
		public ICommand CopyFolderCmd => new Cmd(() =>
			PathCopied = Clip.Set(ConfigFolder) ? Loc.Get("logcheck.copied.path") : Loc.Get("ui.err.copyfailed"));

		/// <summary>Opens the folder the game reads its config from.</summary>
		public ICommand OpenFolderCmd => new Cmd(() =>
		{
			string d = GameLog.ConfigDir(Store);
			// When the folder does not exist yet, the reason is shown on the path's line and
			// nothing is opened.
			if (System.IO.Directory.Exists(d)) Native.ShowInExplorer(d); else PathCopied = Loc.Get("plog.nofolder");
		});

		public ICommand CheckCmd => new Cmd(Read);

		public ZoneModStudio.Core.Present.StatusKind StateKind
		{
			get
			{
				// Order matters: busy, an absent log or an unreadable log all win over the logging
				// flags, so a stale view never shows as Yes.
				if (busy || view.Log == null || !view.Log.LogFound || view.Log.Unreadable) return ZoneModStudio.Core.Present.StatusKind.NoData;
				// Logging that is enabled but not verbose is checked before plain disabled, and it
				// yields Caution.
				if (view.Log.Enabled && !view.Log.Verbose) return ZoneModStudio.Core.Present.StatusKind.Caution;
				if (!view.Log.Enabled) return ZoneModStudio.Core.Present.StatusKind.NotYet;
				return ZoneModStudio.Core.Present.StatusKind.Yes;
			}
		}

		/// <summary>The caution is the teaching: enabling does not buy "very verbose" by itself.</summary>
		public string StateText
		{
			get
			{
				if (busy) return Loc.Get("plog.state.reading");
				// The "toolarge" state is tested before the found check, so its own text wins even
				// when no log was found.
				if (view.Log != null && view.Log.State == "toolarge") return Loc.Get("plog.state.toolarge");
				if (view.Log == null || !view.Log.LogFound || view.Log.State == "locked")
					return Loc.Get(view.Log != null && view.Log.State == "locked" ? "plog.state.locked" : "plog.state.nolog");
				// "?" stands in when the session time is unknown; otherwise the UTC time is shown
				// in local time.
				string when = view.SessionUtc == null ? "?" : Fmt.When(view.SessionUtc.Value.ToLocalTime());
				if (view.Log.Enabled && !view.Log.Verbose) return Loc.F("plog.state.notverbose", view.Log.PatchLines, when);
				if (view.Log.Enabled) return Loc.F("plog.state.on", view.Log.PatchLines, when);
				return Loc.F(view.Running ? "plog.state.loading" : "plog.state.off", when);
			}
		}

		public bool HasRows => !busy && Rows.Count > 0 && view.Log != null && view.Log.LogFound && !view.Log.Unreadable;

		public string RowsKicker
		{
			get { int cut; int n = PatchLog.Replaced(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Rows, r => r.P)), out cut);
				return Loc.F("plog.rows.kicker", n, cut); }
		}

		public System.Collections.ObjectModel.ObservableCollection<ProofRowVm> RowList => Rows;

		/// <summary>What the game's log said about the rows above.</summary>
		public System.Collections.Generic.List<string> LogLines
		{
			get
			{
				var all = new System.Collections.Generic.List<string>();
				foreach (ProofRowVm r in Rows)
					foreach (string l in r.P.Lines)
					{
						string one = LogCheck.Redact(l);
						// Lines are compared after redaction, so two lines that differ only in
						// redacted parts appear once. The lookup is linear over the lines kept so
						// far, and the property rebuilds the whole list on every read.
						if (all.Count(k => string.Equals(k, one, System.StringComparison.Ordinal)) == 0) all.Add(one);
					}
				return all;
			}
		}
		public bool HasLogLines => LogLines.Count > 0;
		public string LinesHeader => Loc.F("plog.lines", LogLines.Count);
		bool linesOpen;
		public bool LinesOpen { get => linesOpen; set => Set(ref linesOpen, value); }
		public bool AdvancedOpen { get => advancedOpen; set => Set(ref advancedOpen, value); }

		/// <summary>The view's answer, as one block of text.</summary>
		public string ResultText()
		{
			var L = new System.Collections.Generic.List<string> { Loc.Get("plog.rows.title") + " · " + RowsKicker };
			foreach (ProofRowVm r in Rows) L.Add(ZoneModStudio.Core.Present.StatusKinds.Word(r.Kind, ZoneModStudio.App.Ui.Loc.I.Lang) + " · " + r.CopyText);
			// The text is redacted twice, first by the log's own rules and then by the general
			// cleaner, before it can reach the clipboard.
			return ZoneModStudio.Core.Diag.Redactor.Clean(LogCheck.Redact(string.Join("\n", L.ToArray())));
		}

		/// <summary>
		/// Copy is offered only when rows are shown.
		/// </summary>
		public ICommand CopyResultCmd => new Cmd(() => Copied = Clip.Set(ResultText()) ? Loc.Get("logcheck.copied") : Loc.Get("ui.err.copyfailed"), () => HasRows);
		public ICommand CloseCmd => new Cmd(() => main.Dialog = null);

		/// <summary>
		/// Each message is cleared because it was already written in the old language; Fill
		/// rebuilds the row names in the new one.
		/// </summary>
		public void Relocalize() { copied = null; blockCopied = null; pathCopied = null; Fill(); }
	}
}
