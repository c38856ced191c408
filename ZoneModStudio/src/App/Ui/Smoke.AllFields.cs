/*
 * Two smoke steps drive the live window through the shared view model vm. The first selects and
 * edits a field in the current card's raw tree, then checks the change marker, locking, header and
 * edit-bar text, filtering and the filter box width. The second opens the project panel and checks
 * its patch text against edits that the project must already hold. It then checks that the author
 * persists and that a setup-record change opens its owner item. Each step leaves the UI on a
 * neutral tab or with the panel closed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui {
    /// <summary>
    /// The clicks behind the smoke test, which drives the running window with
    /// real input and writes screenshots - the one place the real UI is driven.
    /// </summary>
    public sealed partial class Smoke {
        // the raw tree edits a value, and its record headers name the part, not the file
        async Task FakeAllFields() {
            await Choose("TabAll");
            // The card is captured once, and the wait keeps the node search from running on an
            // empty tree.
            var card=vm.Editor.Card; await Wait(()=>card.RawAll.Count>0,3000,"raw tree");
            // Restricting to the ItemPrototypes group makes the BaseDurability node found belong
            // to an item record.
            var node=FindNode(card.RawAll.Where(h=>h.Rec.Group=="ItemPrototypes"),"BaseDurability");
            Check(node!=null,"BaseDurability node"); node.IsSelected=true; await Idle();
            Check(card.SelEditable,"BaseDurability is editable");
            await Type("RawInput","2000"); await Click("RawApply"); await AfterApply("InheritOnly");
            Check(node.IsChanged,"tree marks the changed value");
            // Searches every record, so whichever Type node FindNode returns must be locked.
            FindNode(card.RawAll,"Type").IsSelected=true; await Idle();
            Check(card.SelLocked,"an enum is locked");
            // No header line may contain its record's key or group or carry a note; a failure
            // lists every line joined by " | ".
            Check(card.RawAll.All(h=>!h.Line.Contains(h.Rec.Key)&&!h.Line.Contains(h.Rec.Group)&&h.Note==null),
                "record headers name the part, not the file: "+string.Join(" | ",card.RawAll.Select(h=>h.Line).ToArray()));
            Check(!card.SelPath.Contains("Prototypes"),"the edit bar names the part, not the record path: "+card.SelPath);
            Check(!card.ShowStats,"the stat strip hides on All fields");
            // OnlyChanged is switched on only after the filter has matches, so the next check
            // tests both together.
            await Type("RawFilter","Durab"); await Wait(()=>card.Raw.Count>0,2000,"filter"); await Toggle("OnlyChanged",true);
            Check(card.Raw.Count>=1,"only-changed keeps the changed record");
            var raw=Need<TextBox>("RawFilter"); Check(Math.Abs(raw.ActualWidth-320)<1,"the filter box keeps its width: "+raw.ActualWidth);
            await Shot("07-all-fields-uk-dark");
            // Clears the toggle and filter so later steps see the full tree.
            await Toggle("OnlyChanged",false); await Type("RawFilter",""); await Choose("TabMain");
        }

        // "What will be written": patch text in a proper file, then the save
        async Task FakeWhatWritten() {
            await Click("WhatButton"); await Wait(()=>vm.Dialog is ProjectPanelVm,3000,"project panel");
            // The cast relies on the wait above having seen a ProjectPanelVm.
            var dlg=(ProjectPanelVm)vm.Dialog!;
            Check(dlg.FilesText.Contains("{bpatch}")&&dlg.FilesText.Contains("MaxAmmo = 45")&&dlg.FilesText.Contains("Weight = 3.0"),"exact patch text shown");
            Check(dlg.FilesText.Contains("ZMS_"+vm.S.Project.ModKey+".cfg"),"file names use the mod key");
            // The line count summed over all groups must equal the project's edit count.
            Check(dlg.Groups.Count>=1&&dlg.Groups.Sum(g=>g.Lines.Count)==vm.S.Project.Edits.Count,"changes are grouped by item: "+dlg.Groups.Count);
            await Shot("08-what-will-be-written-uk-dark");
            await Scaled("08-what-will-be-written-uk-dark-960x560",1,960,560);
            // the project's own details are written on the About tab
            await Choose("WhatTabAbout"); await Type("WhatAuthor","Smoke");
            // Reads the project file straight back from disk, so the author must already be saved
            // by then.
            Check(Json.ReadFile(vm.S.Project.FilePath).Str("author")=="Smoke","author saved");
            await Shot("08b-about-mod-uk-dark");
            await Choose("WhatTabChanges"); var setupLine=dlg.Lines.FirstOrDefault(l=>l.E.Group=="WeaponData/WeaponGeneralSetupPrototypes");
            Check(setupLine!=null,"a setup-record change is listed");
            // Picks the button whose Tag is this exact line object.
            await Click("WhatGo",b=>ReferenceEquals(b.Tag,setupLine)); // the ↗ Open button, not a tab
            Check(vm.Dialog==null&&vm.Editor.Card!=null&&vm.Editor.Card.Rec.Key=="FakeRifle","↗ on a setup change opens the owner item: "+(vm.Editor.Card==null?"-":vm.Editor.Card.Rec.Key));
            await Click("WhatButton"); await Wait(()=>vm.Dialog is ProjectPanelVm,3000,"project panel again");
            await Click("WhatClose");
        }
    }
}
