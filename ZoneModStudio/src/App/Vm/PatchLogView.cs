using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One read of the game's patch log against the builds of the installed mods: the
    /// log, the session it belongs to, each edit's proof and whether the game is running now.</summary>
    public sealed class PatchLogView
    {
        public PatchLogResult Log;
        public DateTime? SessionUtc;
        public List<EditProof> Proofs = new List<EditProof>();
        public bool Running;

        public static PatchLogView Read(MainVm main)
        {
            var v = new PatchLogView();
            var builds = new List<BuildManifest>();
            foreach (object o in main.S.MakeInstaller().GameRegistry().Arr("mods") ?? new List<object>())
            {
                var mod = o as JObject;
                string man = mod == null || mod.Str("buildPath") == null ? null
                    : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(mod.Str("buildPath")), "build.json");
                // Only installed mods whose build.json is still beside their build take part.
                if (man == null || mod.Str("state") != "installed" || !System.IO.File.Exists(man)) continue;
                builds.Add(BuildManifest.From(Json.ReadFile(man), mod.Str("modName"), MainVm.ParseUtc(mod.Str("installedUtc"))));
            }
            LogCheckResult session;
            v.Log = PatchLog.ReadFile(InstalledMods.LogFile(main), out session);
            v.SessionUtc = session == null ? v.Log.SessionStartUtc : session.SessionStartUtc;
            v.Proofs = PatchLog.Match(v.Log, builds, v.SessionUtc);
            try { v.Running = main.S.Guard.Running().Count > 0; } catch (Exception) { v.Running = false; }
            return v;
        }
    }
}
