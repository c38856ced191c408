/*
 * Two smoke steps drive the studio through its view model and named controls. The first installs
 * the project and checks that the My mods row for the weapon mod shows its weapon, ammo and
 * caution lines. It then writes three small foreign pak files into the mods folder, opens the mods
 * doctor and expects weapon findings, and deletes the paks in a finally block. The second checks
 * that the home screen weapon tile opens the base picker limited to weapons, then to ammo after
 * switching the chip. Both share the vm state and wait for idle or a dialog before each check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Records;
namespace ZoneModStudio.App.Ui{
 public sealed partial class Smoke{
  private async Task WeaponMyModsDoctor(){
   await GoEditor();
   await Click("InstallButton");
   // The install may finish with the installed sheet open or with no dialog at all, so either is
   // accepted once work has stopped and the project reports installed, within 30 seconds.
   await Wait(() => (vm.Dialog is InstalledVm||vm.Dialog==null)&&!vm.IsBusy&&vm.ProjectInstalled,30000,"the install");
   // Closes whatever install sheet is shown before moving on to the mods list.
   vm.Dialog=null;
   await GoMods();
   var row=ModRow(WeaponMod);
   // Only the first six characters of the formatted line are compared, so the localized prefix
   // matches whatever the format arguments produce. On failure, the message lists every own line
   // of the row.
   Check(row!=null&&row.OwnLines.Any((OwnLineVm l) => l.Text.StartsWith(Loc.F("wpn.line","АК „Мисливець“","","","").Substring(0,6),StringComparison.Ordinal)&&l.Text.Contains("5,45×39")),"My mods lists the weapon line: "+(row==null?"-":string.Join(" | ",row.OwnLines.Select((OwnLineVm l) => l.Text).ToArray())));
   Check(row.OwnLines.Any((OwnLineVm l) => l.Text.Contains(Loc.Get("ammo.t.supersonic"))),"and the ammo line");
   FrameworkElement frameworkElement=Find<FrameworkElement>("ModOwnLines",(FrameworkElement e) => e.DataContext==row);
   if(frameworkElement!=null){
    frameworkElement.BringIntoView();
   }
   // Same prefix trick with twelve characters of the template, plus the weapon name, to find the
   // line for game ammo sold for this weapon.
   Check(row.OwnLines.Any((OwnLineVm l) => l.Text.StartsWith(Loc.Get("own.line.addition.for").Substring(0,12),StringComparison.Ordinal)&&l.Text.Contains("Мисливець")),"the sold game ammo says which weapon it is for");
   Check(row.OwnLines.Any((OwnLineVm l) => l.IsCaution&&l.Text.Contains(Loc.Get("own.check.nowhere"))),"a weapon given nowhere is marked and says what to do");
   await Idle();
   await OwnVariants("114-mymods-weapons");
   List<string> paks=new List<string>();
   // Three foreign mods are built in memory. The first redefines an ammo item's AmmoType, the
   // second patches the AK's ammo-to-projectile table, and the third replaces the AK item record
   // whole. Each maps an in-archive path to UTF-8 config text.
   SortedDictionary<string,byte[]> fileset=new SortedDictionary<string,byte[]>(StringComparer.Ordinal)
   {
    ["Stalker2/Content/GameLite/GameData/ItemPrototypes/A.cfg"]=Encoding.UTF8.GetBytes(
"F545S : struct.begin {refurl=../ItemPrototypes.cfg;refkey=A545D}\n"+
"   SID = F545S\n"+
"   AmmoType = EAmmoType::Supersonic\n"+
"struct.end\n")
   };
   SortedDictionary<string,byte[]> fileset2=new SortedDictionary<string,byte[]>(StringComparer.Ordinal)
   {
    ["Stalker2/Content/GameLite/GameData/WeaponData/WeaponGeneralSetupPrototypes/zz_X.cfg"]=Encoding.UTF8.GetBytes(
"GunAK74_ST : struct.begin {bpatch}\n"+
"   AmmoTypeProjectiles : struct.begin {bskipref}\n"+
"      [0] : struct.begin\n"+
"         AmmoType = EAmmoType::Default\n"+
"         ProjectilePrototypeSID = P545\n"+
"      struct.end\n"+
"   struct.end\n"+
"struct.end\n")
   };
   SortedDictionary<string,byte[]> fileset3=new SortedDictionary<string,byte[]>(StringComparer.Ordinal)
   {
    ["Stalker2/Content/GameLite/GameData/ItemPrototypes/W.cfg"]=Encoding.UTF8.GetBytes(
"GunAK74_ST : struct.begin\n"+
"   SID = GunAK74_ST\n"+
"   Cost = 1.0\n"+
"struct.end\n")
   };
   foreach(KeyValuePair<string,SortedDictionary<string,byte[]>> item in new KeyValuePair<string,SortedDictionary<string,byte[]>>[3]
   {
    new KeyValuePair<string,SortedDictionary<string,byte[]>>("Foreign545",fileset),
    new KeyValuePair<string,SortedDictionary<string,byte[]>>("AkRewrite",fileset2),
    new KeyValuePair<string,SortedDictionary<string,byte[]>>("AkWhole",fileset3)
   }){
    // Each pak is named after its key with a _P suffix and built with the ../../../ mount point.
    string text=Path.Combine(ModsDir,item.Key+"_P.pak");
    File.WriteAllBytes(text,PakWriterV8.Build(item.Value,"../../../"));
    paks.Add(text);
   }
   // Everything that uses the extra paks sits inside try, so the finally block removes them even
   // when a wait or check throws.
   try{
    await GoMods();
    await ClickMenu(Need<Button>("ModsMore"),"ModsDoctor");
    await Wait(() => vm.Dialog is ModsDoctorVm&&!vm.IsBusy,20000,"the doctor sheet");
    ModsDoctorVm modsDoctorVm=(ModsDoctorVm)vm.Dialog;
    string[] array=new string[3]
    {
     "ammokind",
     "ammowiped",
     "donorreplaced"
    };
    foreach(string k in array){
     Check(modsDoctorVm.Rows.Any((DoctorRowVm r) => r.F.Kind==k),$"the doctor lists {k}: {string.Join(", ",modsDoctorVm.Rows.Select((DoctorRowVm r) => r.F.Kind).ToArray())}");
    }
    // The ammokind card must use the own-item fix text that mentions Studio, while the other two
    // weapon cards must carry the what-to-do wording.
    Check(modsDoctorVm.Rows.Any((DoctorRowVm r) => r.F.Kind=="ammokind"&&r.F.FixKey=="doctor.ammokind.own.fix"&&r.Fix.Contains("Studio"))&&modsDoctorVm.Rows.Where((DoctorRowVm r) => r.F.Kind=="ammowiped"||r.F.Kind=="donorreplaced").All((DoctorRowVm r) => r.Fix.Contains("Що робити")),"every weapon card says what to do");
    await OwnVariants("115-doctor-weapons");
    vm.Dialog=null;
   }
   finally{
    foreach(string item3 in paks){
     File.Delete(item3);
    }
   }
  }

  private async Task WeaponHomeButton(){
   await GoEditor();
   // Closing any open card and clearing the search returns the editor to its home screen, where
   // the tiles live.
   vm.Editor.CloseCard();
   vm.Editor.Query="";
   await Idle();
   Button button=Need<Button>("HomeOwnWeapon");
   Check(button.Command.CanExecute(null)&&AutomationProperties.GetHelpText(button)==Loc.Get("wpn.tile.sub"),"«Своя зброя» sits on the home screen with its tip");
   Check(Loc.Get("own.tile.sub").Contains("зброї")&&Loc.Get("own.base.search.ph").Contains("АКМ"),"the own item tip and search hint mention weapons");
   // Scrolls the tools group into view so the screenshot shows the weapon tile.
   Need<FrameworkElement>("HomeOwnTools").BringIntoView();
   await Idle();
   await ShotLight("109-home-own-weapon",false);
   await Click("HomeOwnWeapon");
   await Wait(() => OwnSheet!=null,3000,"the base picker on weapons");
   Check(OwnSheet.FilterWeapon&&OwnSheet.SheetTitle==Loc.Get("wpn.title")&&OwnSheet.TitleKind,"titled «Своя зброя» with the rifle glyph");
   // Each hit's record tree must resolve its Type leaf to the weapon item type; on failure, the
   // message lists the keys that were found.
   Check(OwnSheet.Hits.Count>0&&OwnSheet.Hits.All((OwnBaseHitVm h) => WeaponKinds.Tree(vm.S.Index,h.R).Leaf("Type")=="EItemType::Weapon"),"only weapons: "+string.Join(", ",OwnSheet.Hits.Select((OwnBaseHitVm h) => h.R.Key).ToArray()));
   await OwnVariants("109b-wpn-pick");
   await Choose("OwnFilterAmmo");
   Check(OwnSheet.FilterAmmo&&OwnSheet.Hits.Count>0&&OwnSheet.Hits.All((OwnBaseHitVm h) => WeaponKinds.Tree(vm.S.Index,h.R).Leaf("Type")=="EItemType::Ammo"),"the second chip lists ammo");
   await Click("OwnCancel");
   await Wait(() => vm.Dialog==null,3000,"closed");
  }
 }
}
