/*
 * Plain data holders with no logic: a chip carrying a name, an optional change text and tips; a
 * group listing chips under a shape and title, with an empty flag; and a cell with text, band, tip
 * and header, changed and missing flags. Each property is settable, and nothing here fills in a
 * default.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Vm
{
	/// <summary>One chip's name and its size.</summary>
	public sealed class RelChipVm
	{
		public string Name     { get; set; }
		public string NoName   { get; set; }   /// <summary>"2 → 40". Empty when it did not move.</summary>
		public string Change   { get; set; }
		public bool   Changed  { get; set; }
		public string Tip      { get; set; }
		public string Automation { get; set; }
	}

	public sealed class RelGroupVm
	{
		public string Shape   { get; set; }   public string Title { get; set; }
		public List<RelChipVm> Chips { get; set; }
		public bool Empty     { get; set; }
		public string Automation { get; set; }
	}

	public sealed class RelCellVm
	{
		public string Text    { get; set; }
		public string Band    { get; set; }
		public string Tip     { get; set; }
		public bool   Header  { get; set; }
		/// <summary>
		/// Changed and Missing are separate flags, and nothing here stops both from being true at
		/// once.
		/// </summary>
		public bool   Changed { get; set; }
		public bool   Missing { get; set; }
		public string Automation { get; set; }
	}
}
