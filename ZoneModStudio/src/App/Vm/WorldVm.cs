using System;
using System.IO;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The world data loaded for one index, cached per index.</summary>
    public sealed class WorldLoad
    {
        public static WorldLoad Cached(GameIndex gi)
        {
            WorldLoad stale;
            return gi != null && Cache.TryGetValue(gi, out stale) ? stale : null;
        }

        /// <summary>
        /// Entries are keyed by reference and dropped when their GameIndex is collected, so nothing
        /// has to clear them.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameIndex, WorldLoad> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<GameIndex, WorldLoad>();

        public WorldData Wd;
        public StashData Places;
        public string Error;

        /// <summary>Everything the world sections need. The data lives as long as the index does.</summary>
        public static WorldLoad Get(Session s)
        {
            var gi = s.Index;
            var hit = Cached(gi);
            if (hit != null) return hit;

            var load = new WorldLoad();
            // Only these three kinds become Error. Any other exception leaves Get.
            try { load.Wd = WorldData.Ensure(s.Game, gi); }
            catch (Exception ex) when (ex is ZmsException || ex is IOException || ex is UnauthorizedAccessException)
            {
                load.Error = ex.Message;                      // game data couldn't be read — the places still load
                Log.Warn("world: game data not read: " + ex.Message);
            }
            load.Places = StashData.Load(s);
            // The game-data error wins, and only one message is kept.
            if (load.Error == null && load.Places.Error != null) load.Error = load.Places.Error;
            lock (Cache)                                      // if two threads got here at once, the first one stays cached
            {
                // Add throws for a key that is already present, hence the check under the lock.
                // The thread that lost the race still returns its own load.
                WorldLoad _;
                if (!Cache.TryGetValue(gi, out _)) Cache.Add(gi, load);
            }
            return load;
        }
    }

    /// <summary>One selectable option of a world setting, grouped like radio buttons.</summary>
    public sealed class WorldChoiceVm : Bindable
    {
        public string Key, Group;
        public Func<string> Current;
        public Action<string> Pick;
        public string Label { get; set; }
        public bool Selected
        {
            get { return string.Equals(Current(), Key, StringComparison.Ordinal); }
            // Setting false does nothing, and picking the current key is skipped. The other
            // choices in the group need Update to show the change.
            set { if (value && !Selected) Pick(Key); }
        }
        /// <summary>
        /// An empty key shows as "none".
        /// </summary>
        public string AutoId => Group + ":" + (Key.Length == 0 ? "none" : Key);
        public void Update() { RaiseAll(); }
    }

    /// <summary>One line of the world notes, with its tone.</summary>
    public sealed class WorldNoteVm : Bindable
    {
        public WorldNote N;
        public string Text => N.Text(Loc.I.Lang);
        /// <summary>
        /// Any other tone is shown as info.
        /// </summary>
        public string Tone => N.Tone == "good" ? "good" : N.Tone == "bad" ? "bad" : N.Tone == "caution" ? "caution" : "info";
        public string AutoId => "WorldNote:" + N.Key;
    }

    /// <summary>One known place that can be picked.</summary>
    public sealed class WorldKnownVm : Bindable
    {
        public KnownPlace P;
        public WorldPlaceVm Owner;
        public string Name { get; set; }
        public string Line { get; set; }
        public ICommand PickCmd => new Cmd(() => Owner.PickPlace(this));
    }
}
