/*
 * Holds one operation waiting in the queue: what it is busy with, its title, whether it is an
 * install, and the Resume task that runs it later. Verb maps the busy key to a verb and falls back
 * to update for any unknown key. What, Key and Describe derive the user text, an identity key and
 * a log line from those fields.
 */
using System;
using ZoneModStudio.App.Ui;
using ZoneModStudio.App.View;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Mods;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Update;

namespace ZoneModStudio.App.Vm
{
	// An operation waiting in the queue.
	public sealed class QueuedOp
	{
		public string BusyKey;
		public string Title;
		public bool Install;
		public string ProjectId;
		public DateTime Since = DateTime.Now;
		public System.Func<System.Threading.Tasks.Task> Resume;

		// The verb key of what will be done.
		public string Verb
		{
			get
			{
				if (Install) return "install";
				switch (BusyKey)
				{
					case "ui.busy.removing": return "remove";
					case "ui.busy.rollback": return "rollback";
					case "ui.busy.restoring": return "restore";
					default: return "update";
				}
			}
		}

		public string What { get { return Loc.F("ui.queued.what." + Verb, Labels.Quoted(Title ?? "")); } }
		/// <summary>
		/// Installs are keyed by project id, and everything else by verb and title, such as
		/// "remove:" plus the title.
		/// </summary>
		public string Key { get { return Install ? "install:" + ProjectId : Verb + ":" + Title; } }
		public string Describe() { return BusyKey + " " + Title + (ProjectId != null ? " (project " + ProjectId + ")" : ""); }
	}
}
