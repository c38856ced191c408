/*
 * Shows faction relations, read only. The constructor fills the preset picker and starts Read,
 * which parses the relation table on a worker task and then calls Fill. Fill rebuilds both views
 * from the model: one group of chips per band for how each faction stands towards the player, and
 * a flat cell list for a square table of the main factions. Picking a preset or relocalizing calls
 * Fill again. Nothing is shown until the model has been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// How the game's factions stand to each other, read only: towards you by band, and the main
    /// factions as a table. A preset shows what it would change; applying does not ship.
    /// </summary>
    public sealed class RelationsVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        private RelationModel model;
        private string error;
        private bool ready;
        /// <summary>
        /// Either "player" or "table"; the two bool properties below read and set it.
        /// </summary>
        private string view = "player";
        /// <summary>
        /// Null means no preset; the picker callback sets it.
        /// </summary>
        private string preset;

        public RelationsVm(MainVm m)
        {
            main = m;
            // Each pick stores the id and rebuilds the views at once.
            PresetPicker = new PickerVm("RelPreset", () => Loc.Get("rel.preset"), id => { preset = id; Fill(); });
            // Copied to p so that each label closure captures its own id.
            foreach (string id in Relations.PresetIds) { string p = id; PresetPicker.Add(p, () => Loc.Get("rel.preset." + p)); }
            Read();
        }

        /// <summary>The game's relation table, read from its archives beside the index (SideBins:
        /// the index holds no relation records).</summary>
        public static RelationModel ModelOf(GameInstall g, GameIndex gi)
        {
            // Only the first root of the parsed group is used. An empty group gives Relations.From
            // a null root.
            CfgBin bin = CfgBin.Parse(SideBins.Read(g, gi, "BaseGame", Relations.Group), Relations.Group);
            return Relations.From(bin.RootCount == 0 ? null : bin.ReadRoot(0));
        }

        /// <summary>
        /// async void: every exception from the worker is caught below, so none escape. Index and
        /// game are read before the await, so the worker uses the values current when the dialog
        /// opened.
        /// </summary>
        private async void Read()
        {
            GameIndex gi = main.S.Index;
            GameInstall g = main.S.Game;
            try
            {
                // Parsing runs off the calling thread. The code after the await resumes on the
                // caller's synchronization context when there is one.
                model = await Task.Run(() => ModelOf(g, gi));
                ready = true;
                Log.Info("relations read: " + model.Factions.Count + " faction(s), " + model.Pairs.Count + " pair(s)");
                Fill();
            }
            catch (Exception ex) { error = ex.Message; Log.Warn("relations not read: " + ex.Message); RaiseAll(); }
        }

        public bool Ready { get { return ready; } }
        public string Error { get { return error; } }
        public bool HasError { get { return error != null; } }
        public string FocusId { get { return "RelClose"; } }

        public List<RelGroupVm> PlayerGroups { get; private set; } = new List<RelGroupVm>();
        /// <summary>
        /// Lists only non-empty bands: bands titled A and B with 3 and 5 chips give "A 3 · B 5".
        /// </summary>
        public string PlayerKicker { get { return string.Join(" · ", PlayerGroups.Where(g => !g.Empty).Select(g => g.Title + " " + g.Chips.Count).ToArray()); } }
        public List<RelCellVm> Cells { get; private set; } = new List<RelCellVm>();
        /// <summary>The table's width: a name column and one for each main faction the game has.</summary>
        public int Columns { get; private set; }

        /// <summary>
        /// Only a true value switches the view; false is ignored. Both flags are raised together so
        /// the pair stays consistent.
        /// </summary>
        public bool IsPlayerView { get { return view == "player"; } set { if (value) { view = "player"; RaiseMany("IsPlayerView", "IsTableView"); } } }
        public bool IsTableView { get { return view == "table"; } set { if (value) { view = "table"; RaiseMany("IsPlayerView", "IsTableView"); } } }

        public PickerVm PresetPicker { get; private set; }
        /// <summary>What the chosen preset would change towards you.</summary>
        public string PresetLine { get; private set; }
        public string ApplyNote { get { return Loc.Get(Relations.ApplyBlockedKey); } }
        public ICommand ApplyCmd { get { return new Cmd(() => { }, () => Relations.CanApply && preset != null); } }
        public ICommand CloseCmd { get { return new Cmd(() => main.Dialog = null); } }

        private string Name(string faction)
        {
            string lang = Loc.I.Lang;
            // The name lookup gets the game's strings for the current language (null without an
            // index), and a callback that looks up user labels for the faction's ref.
            return Relations.FactionName(faction, lang, main.S.Index == null ? null : main.S.Index.Loc(lang),
                f => main.S.Labels.ForRef(RecordLabels.FactionGroup + ":" + f, lang));
        }

        private string BandName(string band)
        {
            string key = Relations.BandKey(band);
            // The game's own text for the band is used when its key exists and resolves to
            // non-blank text; otherwise the app's "rel.band." string is used.
            string game = key == null || main.S.Index == null || main.S.Index.Loc(Loc.I.Lang) == null ? null : main.S.Index.Loc(Loc.I.Lang).Get(key);
            return string.IsNullOrWhiteSpace(game) ? Loc.Get("rel.band." + band) : game;
        }

        private void Fill()
        {
            // A Fill that runs before Read has finished, such as one triggered by an early preset
            // pick, does nothing.
            if (model == null) return;
            var changes = preset == null ? new List<PresetChange>() : model.Preset(preset);
            // Maps a pair key to the value the preset would give it; a pair missing from the map
            // is unchanged.
            var to = changes.ToDictionary(c => c.Pair.Key, c => c.To, StringComparer.Ordinal);
            var groups = new List<RelGroupVm>();
            // "self" is skipped here; Fill uses it only for the table's diagonal.
            foreach (string band in Relations.BandIds.Where(b => b != "self"))
            {
                var chips = new List<RelChipVm>();
                foreach (RelPair p in model.PlayerView().Where(x => model.BandOf(x.Value) == band))
                {
                    string other = p.OtherOf(Relations.Player), name = Name(other);
                    int now;
                    // A chip is marked changed when the preset touches its pair: a pair at 40 that
                    // the preset sets to -20 shows "40 → -20".
                    bool changed = to.TryGetValue(p.Key, out now);
                    chips.Add(new RelChipVm { Name = name, Changed = changed, Change = changed ? p.Value + " → " + now : "",
                        Tip = other + " · " + p.Value, Automation = name + " " + p.Value + (changed ? " → " + now : "") });
                }
                // Every band gets a group, including empty ones, which are flagged with Empty.
                groups.Add(new RelGroupVm { Shape = Relations.Shape(band), Title = BandName(band), Chips = chips, Empty = chips.Count == 0,
                    Automation = BandName(band) + ": " + chips.Count });
            }
            PlayerGroups = groups;
            PresetLine = preset == null ? null : Loc.F("rel.preset.line", changes.Count);

            // The main factions in Relations.MainFactions order, keeping only those this game has.
            var main8 = Relations.MainFactions.Where(f => model.Factions.Contains(f)).ToList();
            // Cells are row-major: a blank corner, a header row of names, then for each row a name
            // cell and one cell per column. With 3 factions that makes 16 cells in a 4-column
            // grid.
            var cells = new List<RelCellVm> { new RelCellVm { Header = true, Text = "" } };
            foreach (string f in main8) cells.Add(new RelCellVm { Header = true, Text = Name(f), Automation = Name(f) });
            foreach (string a in main8)
            {
                cells.Add(new RelCellVm { Header = true, Text = Name(a), Automation = Name(a) });
                foreach (string b in main8)
                {
                    // The diagonal and any pair the model lacks get a placeholder; only the
                    // off-diagonal gaps are marked Missing.
                    RelPair p = a == b ? null : model.Pair(a, b);
                    cells.Add(p == null
                        ? new RelCellVm { Missing = a != b, Text = a == b ? "═" : "—", Band = a == b ? "self" : null, Automation = Name(a) + " · " + Name(b) }
                        : new RelCellVm { Text = p.Value.ToString(Loc.Culture), Band = model.BandOf(p.Value), Tip = p.Stored,
                            Automation = Name(a) + " · " + Name(b) + " " + p.Value });
                }
            }
            Cells = cells;
            Columns = main8.Count + 1;
            RaiseAll();
        }

        public void Relocalize() { PresetPicker.Relocalize(); Fill(); RaiseAll(); }
    }
}
