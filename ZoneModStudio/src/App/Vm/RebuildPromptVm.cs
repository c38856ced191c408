using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One mod's claims to rebuild, and the text the window shows for them (built by the caller).</summary>
    public sealed class RebuildRowVm
    {
        public string ModName;       // the folder name
        public string ProjectPath;   // the project file the rebuild works from
        public string Text { get; set; }
    }

    /// <summary>Keep the model claims in step. 'Rebuild now' rebuilds the listed mods' models;
    /// 'Move the model files aside' moves the listed mods' model files to the side. Where the
    /// game's own folder could not be entered, only the move is offered.</summary>
    public sealed class RebuildPromptVm : Bindable, IRelocalize, IFocusFirst, IEscape
    {
        readonly MainVm main;
        public readonly bool ExeUnknown;   // the game's own folder could not be entered: the rebuild is not offered
        public readonly System.Collections.ObjectModel.ObservableCollection<RebuildRowVm> Rows =
            new System.Collections.ObjectModel.ObservableCollection<RebuildRowVm>();

        public RebuildPromptVm(MainVm m, List<RebuildRowVm> rows, bool exeUnknown)
        {
            main = m;
            ExeUnknown = exeUnknown;
            foreach (RebuildRowVm r in rows) Rows.Add(r);
        }

        public System.Collections.ObjectModel.ObservableCollection<RebuildRowVm> RowList => Rows;
        public string FocusId => "RebuildKeep";

        /// <summary>
        /// This also keeps RebuildCmd disabled.
        /// </summary>
        public bool CanRebuild => !ExeUnknown;
        public string UnknownText => ExeUnknown ? Loc.Get("wmodel.exe.unknown") : null;
        /// <summary>When the game's own folder could not be entered, only the move is an option: the
        /// switch says that (asset.rebuild.asideOnly), and the move is the main button then.</summary>
        public string AsideLabel => Loc.Get(CanRebuild ? "asset.rebuild.aside" : "asset.rebuild.asideOnly");
        public bool AsideIsMain => !CanRebuild;

        /// <summary>
        /// Escape keeps everything as it is; nothing is rebuilt or moved.
        /// </summary>
        public void Escape() => KeepCmd.Execute(null);
        public ICommand RebuildCmd => new Cmd(async () =>
        {
            // The prompt closes before the long work starts. The rows are copied, so the work runs
            // on a fixed list.
            main.Dialog = null;
            await main.RebuildModels(Rows.ToList());
        }, () => CanRebuild);
        public ICommand AsideCmd => new Cmd(async () =>
        {
            main.Dialog = null;
            // The move needs only the folder names, not the project paths.
            await main.MoveModelsAside(Rows.Select(r => r.ModName).ToList());
        });
        public ICommand KeepCmd => new Cmd(() => { Log.Info("rebuild prompt: kept as is"); main.Dialog = null; });
        public void Relocalize() => RaiseAll();
    }
}
