// Stand-in for the Navisworks .NET API: saved items (folders, selection sets) and the document's
// selection sets. Only the members the add-in calls; an item handed in is kept as it is.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem
    {
        public string DisplayName { get; set; }
        public virtual bool IsGroup { get { return false; } }
        public GroupItem Parent { get; internal set; }
    }

    public abstract class GroupItem : SavedItem
    {
        private readonly List<SavedItem> _children = new List<SavedItem>();

        protected GroupItem()
        {
            Children = _children.AsReadOnly();
        }

        public ReadOnlyCollection<SavedItem> Children { get; private set; }
        public override bool IsGroup { get { return true; } }

        internal void Add(SavedItem item)
        {
            item.Parent = this;
            _children.Add(item);
        }

        internal void Replace(int index, SavedItem item)
        {
            item.Parent = this;
            _children[index] = item;
        }
    }

    public sealed class FolderItem : GroupItem
    {
    }

    public sealed class SelectionSet : SavedItem
    {
        public SelectionSet(Search search)
        {
            Search = search;
        }

        public Search Search { get; private set; }
        public bool HasSearch { get { return Search != null; } }
    }

    public sealed class DocumentSelectionSets
    {
        public GroupItem RootItem { get; } = new FolderItem();

        /// <summary>
        /// The item passed in is stored itself, unlike Navisworks, which adds a copy, so later
        /// changes to the caller's object show up in the document; the other AddCopy and
        /// ReplaceWithCopy below do the same.
        /// </summary>
        public void AddCopy(SavedItem item)
        {
            RootItem.Add(item);
        }

        public void AddCopy(GroupItem parent, SavedItem item)
        {
            parent.Add(item);
        }

        public void ReplaceWithCopy(GroupItem parent, int index, SavedItem item)
        {
            parent.Replace(index, item);
        }

        public SelectionSource CreateSelectionSource(SavedItem item)
        {
            return new SelectionSource(item);
        }
    }
}
