/*
 * Smoke shots for the provenance chain dialog and the numbers diff page, driven through the Smoke
 * helpers that open records, find controls, check conditions, wait and take screenshots. ProvShot
 * opens a fake rifle variant and checks the chain for its weight field. It shoots the dialog in
 * several themes and sizes, reopens it with Ctrl+I, and follows the template link to its card.
 * DiffShots moves snapshots from other builds and the diffs folder aside so the diff page sees one
 * version, then restores them. FromSettings reaches the same page from Settings and returns to the
 * editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    /// <summary>Shot 100: the provenance chain, found from a gun's code and shown with the icon.</summary>
    async Task ProvShot()
    {
        await OpenRecord("base:ItemPrototypes:FakeRifleVariant");
        var row = Row("item.weight");
        var icon = Need<Button>("FieldProv", b => AutomationProperties.GetName(b) == Loc.Get("prov.tip"));
        Check(AutomationProperties.GetName(icon) == Loc.Get("prov.tip"), "the icon has its accessible name");
        var p = await OpenProv("item.weight");
        // Kinds is one comma-joined string and the check is ordinal StartsWith, so the first three
        // kinds must come in exactly this order.
        Check(p.Result.Kinds.StartsWith("template,origin,inherits", StringComparison.Ordinal),
            "template, the rifle, the variant: " + p.Result.Kinds);
        Check(p.Lines[0].Text == Loc.Get("prov.template.plain")
              && p.Lines[0].Tip == Loc.F("prov.template", Labels.Display(vm!.S!.Index.Get("base:ItemPrototypes:TemplateWeapon")))
              && p.Lines[0].Value.Contains("1"),
            $"the template step in plain words, its name in the tooltip: {p.Lines[0].Text} {p.Lines[0].Value}");
        // The template is shown only for comparison, so it is dimmed and carries no step number;
        // numbering starts at the rifle line.
        Check(p.Lines[0].Dim && p.Lines[0].Number == null && p.Lines[0].Sub == Loc.Get("prov.context"),
            "a template with another number is a dimmed line for comparison, not step 01");
        Check(p.Lines[1].Text.Contains("Фейкова гвинтівка") && p.Lines[1].Value.Contains("3,3")
              && p.Lines[1].Number == "01",
            $"the rifle sets 3,3 as step 01: {p.Lines[1].Text} {p.Lines[1].Value}");
        Check(p.VerdictKind == "v.nomods" || p.VerdictKind == "v.one", "a verdict: " + p.VerdictKind);
        // Head lines need no mark word. Dimmed lines and mod steps need no number, and a line with
        // a null Step counts as game data because IsMod != true.
        Check(p.Lines.All(l => l.IsHead || l.MarkWord != null)
              && p.Lines.Where(l => !l.IsHead && !l.Dim && l.Step?.IsMod != true).All(l => l.Number != null),
            "game-data steps have numbers, every line a word for its mark");
        await ShotLight("100-prov-chain");
        await EnShotRaw("100-prov-chain");
        await Fit("100-prov-chain-uk-dark-960x560", 1, 960, 560);
        await Scaled("100-prov-chain-uk-dark-200pct", 2, 1280, 800);
        await Click("ProvClose");
        Check(vm.Dialog == null, "closed");
        // both ways in: Ctrl+I on a field, and from inside another page
        var f = Need<TextBox>("FieldInput", f => f.DataContext is FieldRowVm w && w.Label == Loc.Get("f.weight"));
        // The binding is looked up on the text box and its command run directly, so no real key
        // press is sent.
        var keys = f.InputBindings.OfType<KeyBinding>().FirstOrDefault(k => k.Key == Key.I && k.Modifiers == ModifierKeys.Control);
        Check(keys != null, "Ctrl+I on the field");
        keys!.Command.Execute(null);
        await Wait(() => vm.Dialog is ProvenanceVm, 3000, "Ctrl+I opens it again");
        var step = ((ProvenanceVm)vm.Dialog!).Lines.FirstOrDefault(l => l.Kind == "template");
        Check(step != null && step.HasOpen, "the template step is a link");
        step!.OpenCmd.Execute(null);
        // Following the link must close the dialog and leave the editor showing the TemplateWeapon
        // card, within three seconds.
        await Wait(() => vm.Dialog == null && vm.Editor.Card != null && vm.Editor.Card.Rec.Key == "TemplateWeapon", 3000, "the template card");
    }

    /// <summary>Shot 102f: the diff page with one version -- the honest message.</summary>
    async Task DiffShots()
    {
        // The page reports every snapshot ever written. Those from another build are
        // moved aside for the shot and put back afterwards.
        var tmp = NumberSnapshots.Dir(vm!.S!.Roots);
        var aside = Path.Combine(R4Tmp, "aside");
        Directory.CreateDirectory(aside);
        var moved = new List<string>();
        // Only snapshots whose BuildKey differs from the current index's build key are moved;
        // those of this build stay, so the page can count a single version.
        foreach (var s in NumberSnapshots.List(vm.S.Roots))
            if (s.BuildKey != vm.S.Index.BuildKey)
            {
                var other = Path.Combine(aside, Path.GetFileName(s.File));
                File.Move(s.File, other);
                moved.Add(other);
            }
        var diffs = NumberSnapshots.DiffDir(vm.S.Roots);
        var diffsAside = Path.Combine(R4Tmp, "diffs");
        // The flag records whether the diffs folder existed, so finally moves back only what was
        // actually moved.
        var movedDiffs = Directory.Exists(diffs);
        if (movedDiffs) Directory.Move(diffs, diffsAside);
        try
        {
            vm.OpenDiff();
            await Wait(() => vm.Dialog is DiffPageVm d && !d.Loading, 10000, "the page");
            var dOne = (DiffPageVm)vm.Dialog!;
            Check(dOne.State == "one" && dOne.Empty.Contains("0.0.1-fake"),
                "one version: " + dOne.Empty);
            await Shot("102f-diff-one-uk-dark");
            await Click("DiffClose");
        }
        finally
        {
            // Runs even when a check or shot above throws, putting each moved snapshot back into
            // the snapshot folder under its own file name.
            foreach (var o in moved) File.Move(o, Path.Combine(tmp, Path.GetFileName(o)));
            if (movedDiffs) Directory.Move(diffsAside, diffs);
        }
    }

    /// <summary>Shot 102g: the link inside Settings that opens the page.</summary>
    async Task FromSettings()
    {
        await Choose("NavSettings");
        // Waits up to five seconds for the Settings page to report HasNumbersDiff before scrolling
        // to the numbers row.
        await Wait(() => vm.Page is SettingsVm sv && sv.HasNumbersDiff, 5000, "the What GSC changed link in Settings");
        await ModsInView("NumbersRow");
        Check(Need<TextBlock>("NumbersSub").Text == Loc.Get("numbers.sub")
              && Find<Button>("NumbersDiff") != null,
            "the rewritten line and the link");
        await ShotLight("102g-settings-numbers");
        await Click("NumbersDiff");
        await Wait(() => vm.Dialog is DiffPageVm, 3000, "the page from Settings");
        // The dialog is cleared on the view model instead of through a close button, then GoEditor
        // returns to the editor for later shots.
        vm.Dialog = null;
        await GoEditor();
    }
}
