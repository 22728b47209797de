// Stand-in for the Navisworks .NET API: searches over model items and selections. Only the
// members the add-in calls; a search runs for real over the items read from the model files.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    // A value compares by its display string.
    public sealed class VariantData
    {
        private VariantData(string display)
        {
            DisplayString = display;
        }

        internal readonly string DisplayString;

        public static VariantData FromDisplayString(string value)
        {
            return new VariantData(value);
        }

        /// <summary>
        /// The number is turned into its invariant text, so EqualValue matches a property whose
        /// stored text is that number, whereas Navisworks keeps the value as an Int32 with its own
        /// data type.
        /// </summary>
        public static VariantData FromInt32(int value)
        {
            return new VariantData(value.ToString(CultureInfo.InvariantCulture));
        }
    }

    public sealed class SearchCondition
    {
        private enum Test
        {
            HasProperty,
            Equal,
            Contains
        }

        private string _property;
        private Test _test;
        private string _value;
        private bool _ignoreCase;

        // True when this condition opens a new OR group.
        internal bool StartsGroup { get; private set; }

        public static SearchCondition HasPropertyByName(string category, string property)
        {
            return new SearchCondition { _property = category + "/" + property };
        }

        public SearchCondition EqualValue(VariantData value)
        {
            return Copy(c => { c._test = Test.Equal; c._value = value.DisplayString; });
        }

        public SearchCondition DisplayStringContains(string value)
        {
            return Copy(c => { c._test = Test.Contains; c._value = value; });
        }

        public SearchCondition IgnoreStringValueCase()
        {
            return Copy(c => c._ignoreCase = true);
        }

        public SearchCondition StartGroup()
        {
            return Copy(c => c.StartsGroup = true);
        }

        // Each call returns a changed copy, so a condition once added never changes.
        private SearchCondition Copy(Action<SearchCondition> change)
        {
            SearchCondition copy = (SearchCondition)MemberwiseClone();
            change(copy);
            return copy;
        }

        internal bool Matches(ModelItem item)
        {
            string value;
            if (!item.Properties.TryGetValue(_property, out value))
            {
                return false;
            }
            StringComparison comparison = _ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            switch (_test)
            {
                case Test.Equal:
                    return string.Equals(value, _value, comparison);
                case Test.Contains:
                    return value.IndexOf(_value, comparison) >= 0;
                default:
                    return true;
            }
        }

        internal bool ValueEquals(SearchCondition other)
        {
            return _property == other._property && _test == other._test && _value == other._value
                && _ignoreCase == other._ignoreCase && StartsGroup == other.StartsGroup;
        }
    }

    public enum SearchLocations
    {
        DescendantsAndSelf
    }

    public sealed class Search
    {
        public Selection Selection { get; } = new Selection();
        /// <summary>
        /// Locations is never read, so the search always covers each selected item and everything
        /// below it, while Navisworks offers further locations in this enum and searches by
        /// whichever is set.
        /// </summary>
        public SearchLocations Locations { get; set; }
        public bool PruneBelowMatch { get; set; }
        public List<SearchCondition> SearchConditions { get; } = new List<SearchCondition>();

        // The matches in tree order, below and including each item of the selection.
        public ModelItemCollection FindAll(Document document, bool searchHidden)
        {
            ModelItemCollection found = new ModelItemCollection();
            foreach (ModelItem item in Selection.Items(document))
            {
                Visit(item, found);
            }
            return found;
        }

        private void Visit(ModelItem item, ModelItemCollection found)
        {
            if (Matches(item))
            {
                found.Add(item);
                if (PruneBelowMatch)
                {
                    return;
                }
            }
            foreach (ModelItem child in item.Children)
            {
                Visit(child, found);
            }
        }

        // The conditions are ANDed within a group, and a StartGroup condition opens the next one;
        // an item matches when some group holds.
        private bool Matches(ModelItem item)
        {
            bool group = false;
            for (int i = 0; i < SearchConditions.Count; i++)
            {
                SearchCondition condition = SearchConditions[i];
                if (i > 0 && condition.StartsGroup && group)
                {
                    return true;
                }
                group = (i == 0 || condition.StartsGroup || group) && condition.Matches(item);
            }
            return group;
        }

        public bool ValueEquals(Search other)
        {
            return Selection.ValueEquals(other.Selection) && Locations == other.Locations
                && PruneBelowMatch == other.PruneBelowMatch
                && SearchConditions.Count == other.SearchConditions.Count
                && SearchConditions.Zip(other.SearchConditions, (a, b) => a.ValueEquals(b)).All(same => same);
        }
    }

    // Holds everything, some items, or some saved selection sources.
    public sealed class Selection
    {
        private bool _all;
        private readonly List<ModelItem> _items = new List<ModelItem>();
        private readonly List<SelectionSource> _sources = new List<SelectionSource>();

        public void SelectAll()
        {
            Clear();
            _all = true;
        }

        public void CopyFrom(ModelItemCollection items)
        {
            Clear();
            _items.AddRange(items);
        }

        public void CopyFrom(SelectionSourceCollection sources)
        {
            Clear();
            _sources.AddRange(sources);
        }

        private void Clear()
        {
            _all = false;
            _items.Clear();
            _sources.Clear();
        }

        // The items held: every model's root for all, and for a source the items its saved
        // set's search finds now.
        internal IEnumerable<ModelItem> Items(Document document)
        {
            if (_all)
            {
                return document.Models.Select(m => m.RootItem);
            }
            return _items.Concat(_sources.Select(s => s.Item).OfType<SelectionSet>()
                .Where(set => set.HasSearch)
                .SelectMany(set => set.Search.FindAll(document, false)));
        }

        public bool ValueEquals(Selection other)
        {
            return _all == other._all && _items.SequenceEqual(other._items)
                && _sources.Select(s => s.Item).SequenceEqual(other._sources.Select(s => s.Item));
        }
    }

    // Points at one saved item.
    public sealed class SelectionSource
    {
        internal SelectionSource(SavedItem item)
        {
            Item = item;
        }

        internal readonly SavedItem Item;
    }

    public sealed class SelectionSourceCollection : Collection<SelectionSource>
    {
    }

    [Flags]
    public enum PrimitiveTypes
    {
        None = 0,
        Triangles = 1
    }
}
