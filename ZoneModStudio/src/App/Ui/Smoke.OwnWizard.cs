using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// Presses the <b>Next</b> the user would — through the live shell — and waits for the wizard to
        /// reach the next step.
        /// </summary>
        private async Task OwnNext()
        {
            // The step is read before the click, because afterwards it may already have advanced
            // and the wait would then look for one step too many.
            int s = OwnSheet.Step;
            await Click("OwnNext");
            await Wait(() => OwnSheet != null && OwnSheet.Step == s + 1, 3000, "step " + (s + 1));
        }

        // ──────────────────────── «Додати новий предмет» ─────────────────

        /// <summary>
        /// Presses the wizard Finish and waits for it to close. If a new-project dialog opened, the project
        /// is created first, as <see cref="CreateProject"/> does; then the mod must hold
        /// <paramref name="expectRecords"/> records.
        /// </summary>
        private async Task OwnFinish(int expectRecords)
        {
            await Click("OwnFinish");
            // Finish can open a new-project dialog instead of closing the wizard. The project must
            // be created here, or the wait below cannot see the record count.
            if (vm.Dialog is NewProjectVm)
                await CreateProject("OwnSmoke", "Мої речі");
            // All three conditions must hold together: the sheet is closed, a project exists and
            // the count matches exactly. Otherwise the wait runs out after 5000 ms.
            await Wait(() => !(vm.Dialog is OwnSheetVm) && vm.S.Project != null && vm.S.Project.RecordCount == expectRecords,
                5000, "the item in the mod (" + expectRecords + ")");
        }

        /// <summary>
        /// One clone drive: return to the Editor, close whatever card is open, open «Мої речі», step through
        /// Base → Names → Fields → Finish. <paramref name="query"/> and <paramref name="uk"/>/
        /// <paramref name="en"/> are caller-supplied.
        /// </summary>
        private async Task OwnClone(string query, string key, string uk, string en,
            string rec, string fieldId, string value, int expect, string layer = "base")
        {
            await GoEditor();
            vm.Editor.CloseCard();
            await Idle();
            await Click("HomeOwn");
            await Wait(() => OwnSheet != null, 3000, "the own item sheet");
            await OwnPickBase(query, key, layer);
            await OwnNext();
            await OwnNames(uk, en);
            await OwnNext();
            // With a null fieldId no field is set, but the Fields step is still passed through.
            if (fieldId != null)
                await OwnSet(rec, fieldId, value);
            await OwnNext();
            await OwnFinish(expect);
        }

        /// <summary>Every entry of a written pak by game path, with its content.</summary>
        private Dictionary<string, byte[]> PakMembers(string pak)
        {
            // Ordinal keys match game paths exactly, case included. A repeated path keeps the
            // content of its last entry.
            var m = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            using (var p = Core.Archive.PakFile.Open(pak))
                foreach (var e in p.Entries) m[e.GamePath] = p.Read(e, null, true);
            return m;
        }

        string TextsPakPath => Path.Combine(ModsDir, "ZmsTexts_P.pak");

        /// <summary>
        /// The pak is opened and read again on every call. A culture without a member there throws
        /// KeyNotFoundException.
        /// </summary>
        Dictionary<string, string> TextsIn(string culture) =>
            LocresReader.Read(PakMembers(TextsPakPath)[TextsPak.MemberPath(culture)])
                .Namespaces["ST_S2BaseGameLocalization"];
    }
}
