using System.Collections.Generic;

namespace ZoneModStudio.Core.Game {
    /// <summary>
    /// A read-only view of a registry hive and subtree. Fake it in tests.
    /// </summary>
    public interface IRegistryView {
        /// <summary>
        /// hive, key and value name together locate a single string value.
        /// </summary>
        string GetString(string hive, string key, string value);

        /// <summary>Child key names.</summary>
        IList<string> SubKeys(string hive, string key);
    }
}
