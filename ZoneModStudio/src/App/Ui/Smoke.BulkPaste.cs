/*
 * Smoke steps for the weapon table's bulk edit and keyed paste, driven through clicks, typing and
 * waits. Bulk scales the cost and damage columns by 1.1 and checks that apply and undo each move
 * the edit history one step. Paste alters copied numbers, reverses the rows and pastes them back,
 * expecting a preview planned by key.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;
using System.Linq;using System.Threading.Tasks;using System.Windows;
using System.Windows.Controls;using System.Windows.Input;
using ZoneModStudio.App.Vm;
namespace ZoneModStudio.App.Ui {
public sealed partial class Smoke {
  async Task Bulk() {
    var tbl=await OpenTableHome("weapon");tbl.Regular=false;await TableReady();
    int fc=ColPos(tbl,"f:item.cost"),fd=ColPos(tbl,"f:weapon.damage");
    tbl.SelectRect(0,fc,tbl.RowOrder.Count-1,fc);
    // The damage column joins as a separate rectangle, so the selection spans two disjoint
    // columns.
    tbl.Extra.Add(new SelRect(0,fd,tbl.RowOrder.Count-1,fd));tbl.SelectionChanged();
    await Idle();await Click("TableBulk");
    await Wait(()=>vm.Dialog is BulkSheetVm,3000,"the bulk sheet");
    var b=(BulkSheetVm)vm.Dialog;await Type("BulkOperand","1,1");await Idle();
    Check(b.Plan!=null&&b.Plan.ApplyCount>0,"a preview: "+b.Preview);
    // A damage record shared by several rows must still be scaled once, e.g. 20 becomes 22, not
    // 24.2.
    var pc=b.Plan.Applied.FirstOrDefault(c=>c.Column.Def.Id=="weapon.damage"&&c.SharedRows>1);
    Check(pc!=null&&pc.Current.HasValue&&Math.Abs(pc.New-Math.Round(pc.Current.Value*1.1,6))<1e-6,
      "the shared damage record ×1,1 once: "+(pc!=null?pc.Current+" → "+pc.New:"-"));
    await ShotLight("113-bulk-mul");await EnShotRaw("113-bulk-mul");
    // u is the history position before apply, so apply and undo are both measured against it.
    int u=vm.Editor.History.Position;await Click("BulkApply");
    await Wait(()=>vm.Dialog==null,3000,"applied");
    Check(vm.Editor.History.Position==u+1,"one step");
    Check(vm.Toasts.Any(x=>x.Id=="table"),"toast");
    vm.UndoCmd.Execute(null);await Idle();
    Check(vm.Editor.History.Position==u,"one undo");
    tbl.Regular=true;await TableReady();}
  async Task Paste() {
    var tbl=await OpenTableHome("weapon");tbl.SetId="all";await TableReady();tbl=Tbl;tbl.SelectAll();tbl.Copy(true);
    var doc=ZoneModStudio.Core.Table.TableFile.FromClipboard(Clip.Fake);
    // Columns 0 and 1 are left alone; at most 60 numeric cells in [1, 1000) change, e.g. 7.4
    // becomes 8.
    var rows=doc.Rows.Skip(1).Reverse().ToList();int rngMut=0;foreach(var row in rows)for(int j=2;j<row.Count&&rngMut<60;j++){var t=row[j].Text.Replace(',','.');
      if(t.Length>0&&double.TryParse(t,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v)&&v>=1&&v<1000){row[j]=ZoneModStudio.Core.Table.FileCell.T(ZoneModStudio.Core.Table.CellText.Write(Math.Floor(v)+1,ZoneModStudio.Core.Table.Dialect.DecimalOf(System.Globalization.CultureInfo.CurrentCulture)),5);rngMut++;}}
    // The header stays first while data rows are reversed, so only key matching, not position, can
    // pair them.
    var rowsOut=new List<List<ZoneModStudio.Core.Table.FileCell>>(){doc.Rows[0]};rowsOut.AddRange(rows);
    Clip.Fake=string.Join("\r\n",rowsOut.Select(l=>string.Join("\t",l.Select(x=>x.Text))));
    tbl.Paste();
    await Wait(()=>vm.Dialog is ImportPreviewVm,5000,"the preview");
    var pv=(ImportPreviewVm)vm.Dialog;
    // At least half of the changed cells must show up as planned changes or errors.
    Check(pv.Plan.Source=="paste"&&pv.Plan.ApplyCount>0&&pv.Plan.ApplyCount+pv.Plan.Errors.Count>=rngMut/2,"the keyed paste is planned by keys: "+pv.Plan.ApplyCount+" change(s), "+pv.Plan.Errors.Count+" error(s) of "+rngMut);
    extra["r5KeyedPaste"]=pv.Plan.ApplyCount+"/"+rngMut;
    await Shot("112c-paste-preview-uk-dark");
    await Click("ImportCancel");tbl.SetId="main";await TableReady();}
}}
