using System.Collections.Generic;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Hooks {
    /// <summary>
    /// Extension points: lint rules, item factories, record browser,
    /// publishers, build diff, guides, and the assistant.
    /// </summary>
    public interface IGuide {
        /// <summary>
        /// id selects the topic and lang its language.
        /// </summary>
        string Topic(string id, string lang);
    }

    public interface IAssistant {
        /// <summary>
        /// Ask is only meaningful when Enabled is true.
        /// </summary>
        bool Enabled { get; }

        string Ask(string question, RecordCard context);
    }

    /// <summary>
    /// A publisher is handed a build result to publish.
    /// </summary>
    public interface IPublisher {
        string Name { get; }

        void Publish(BuildResult build);
    }

    public interface IBuildDiff {
        /// <summary>
        /// older and newer are the two indexes to compare.
        /// </summary>
        IEnumerable<string> Diff(GameIndex older, GameIndex newer);
    }

    public interface ILintRule {
        string Id { get; }

        /// <summary>
        /// Each yielded string is one finding of this rule.
        /// </summary>
        IEnumerable<string> Check(
            Project project, GameIndex index, BuildResult build);
    }

    public interface IItemFactory {
        /// <summary>
        /// The new item is taken from donor and identified by newSid. The changed project is
        /// returned.
        /// </summary>
        Project AddItem(
            Project project,
            GameIndex index,
            Record donor,
            string newSid);
    }

    public interface IRecordBrowser {
        /// <summary>
        /// The records come from index, narrowed by group and filter.
        /// </summary>
        IEnumerable<Record> Browse(
            GameIndex index, string group, string filter);
    }
}
