using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    public sealed class RebaseResult
    {
        public EditEntry Edit;
        /// <summary>
        /// "moved" comes with MovedPath; CurrentVanilla is set only for "moved", "ok" and
        /// "vanilla-changed".
        /// </summary>
        public string State;          // ok | moved | vanilla-changed | missing
        public string CurrentVanilla;
        public List<string> MovedPath;
        public string Note;
    }

    /// <summary>Checks a logged edit against the current vanilla game. No IO.</summary>
    public static class Rebase
    {
        public static RebaseResult Check(EditEntry e, Patch.IVanilla v)
        {
            var r = new RebaseResult { Edit = e };
            // The pack, bin and root come from the edit as logged, so a renamed record shows as
            // missing.
            var root = v.Root(e.Pack, e.Bin, e.Root);
            if (root == null)
            {
                r.State = "missing";
                r.Note = "record not found";
                return r;
            }
            var path = e.Path;
            // A field the record lacks is checked against the value its parents hand down.
            var here = root.Find(path) ?? v.Inherited(e.Pack, e.Bin, e.Root, path);
            var anchor = e.Anchor;
            // An empty anchor always matches, so such an edit is checked at its old path only.
            if (!AnchorMatches(root, anchor))
            {
                // The anchor is how we know the record is still what it was when the
                // edit was made. If it moved, say so before trusting the old path.
                var moved = Relocate(root, path, anchor);
                if (moved == null)
                {
                    r.State = "missing";
                    r.Note = "anchor not found";
                    return r;
                }
                r.State = "moved";
                r.MovedPath = moved;
                var nn = root.Find(moved);
                r.CurrentVanilla = nn == null ? null : nn.Value;
                return r;
            }
            // A node that has children is a container, not a scalar field, so it cannot carry the
            // edit.
            if (here == null || here.Kids != null)
            {
                r.State = "missing";
                r.Note = "field not found";
                return r;
            }
            r.CurrentVanilla = here.Value;
            // A stored kind that the new vanilla text no longer fits is reported as missing rather
            // than vanilla-changed.
            if (!ValueLexer.Compatible(e.Kind, here.Value))
            {
                r.State = "missing";
                r.Note = "kind changed";
                return r;
            }
            bool same;
            try
            {
                // Values are compared as parsed scalars, so different spellings of the same number
                // count as the same.
                same = ValueLexer.Scalar(here.Value) == ValueLexer.Scalar(e.Vanilla ?? "");
            }
            catch (FormatException)
            {
                // If either side fails to parse, the raw texts are compared instead.
                same = here.Value == e.Vanilla;
            }
            r.State = same ? "ok" : "vanilla-changed";
            return r;
        }

        public static bool AnchorMatches(CfgNode root, JObject anchor)
        {
            foreach (var k in anchor.Keys)
            {
                // Anchor keys are slash-joined paths from the record root and must end at a scalar
                // with exactly the anchored text.
                var n = root.Find(k.Split('/'));
                if (n == null || n.Kids != null || n.Value != anchor.Str(k))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Find where a table entry moved to: at the last index level of the
        /// path, try each sibling and keep the one whose anchor still matches. If
        /// more than one matches, refuse rather than guess which was meant.</summary>
        public static List<string> Relocate(CfgNode root, List<string> path, JObject anchor)
        {
            // The level to search is the last index key in the path; its parent
            // container must still be found exactly.
            int which = -1;
            // The last index key is taken, so in nested tables only the innermost level is
            // searched.
            for (int i = 0; i < path.Count; i++)
            {
                if (GameIndex.IsIndexKey(path[i]))
                {
                    which = i;
                }
            }
            if (which < 0)
            {
                return null;
            }
            var parent = root.Find(path.GetRange(0, which));
            if (parent == null || parent.Kids == null)
            {
                return null;
            }
            List<string> hit = null;
            foreach (var ch in parent.Kids)
            {
                var p = new List<string>(path);
                p[which] = ch.Name;
                // Anchor keys are slash-joined paths rooted at the record, so the
                // rewritten index level has to be substituted in them as well.
                var moved = new JObject();
                string oldPre = string.Join("/", path.GetRange(0, which + 1).ToArray());
                string newPre = string.Join("/", p.GetRange(0, which + 1).ToArray());
                foreach (var k in anchor.Keys)
                {
                    // Only keys under the old entry are rewritten, for example "items/3/name"
                    // becomes "items/5/name"; anchors outside that entry must still match as they
                    // are.
                    moved[k.StartsWith(oldPre + "/", StringComparison.Ordinal) ? newPre + k.Substring(oldPre.Length) : k] = anchor.Str(k);
                }
                // The candidate must match the anchor and also still contain the edited field.
                if (AnchorMatches(root, moved) && root.Find(p) != null)
                {
                    if (hit != null)
                    {
                        return null; // more than one child proves it; not a safe guess
                    }
                    hit = p;
                }
            }
            return hit;
        }
    }
}
