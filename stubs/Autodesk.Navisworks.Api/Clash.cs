// Stand-in for the Navisworks .NET API: Clash Detective's tests and results, and the base ignore
// rules. Only the members the add-in calls. A test runs for real on the boxes of the model files'
// items; the ignore rules are kept on the test and not applied.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public enum ClashTestType
    {
        Hard,
        HardConservative,
        Clearance,
        Duplicate
    }

    public enum ClashTestStatus
    {
        New,
        Ok,
        Old
    }

    public enum ClashResultStatus
    {
        New,
        Active,
        Reviewed,
        Approved,
        Resolved
    }

    public sealed class Rule
    {
        internal Rule(string name)
        {
            DisplayName = name;
        }

        public string DisplayName { get; private set; }
        public bool IsEnabled { get; set; }
    }

    public sealed class ClashSelection
    {
        public Selection Selection { get; } = new Selection();
        public PrimitiveTypes PrimitiveTypes { get; set; }
    }

    public sealed class ClashTest : GroupItem
    {
        public ClashTestType TestType { get; set; }
        // In document units.
        public double Tolerance { get; set; }
        public ClashSelection SelectionA { get; private set; } = new ClashSelection();
        public ClashSelection SelectionB { get; private set; } = new ClashSelection();
        public List<Rule> IgnoreRules { get; private set; } = new List<Rule>();
        public DateTime? LastRun { get; private set; }
        public ClashTestStatus Status { get; private set; }

        internal void EditFrom(ClashTest copy)
        {
            DisplayName = copy.DisplayName;
            TestType = copy.TestType;
            Tolerance = copy.Tolerance;
            SelectionA = copy.SelectionA;
            SelectionB = copy.SelectionB;
            IgnoreRules = copy.IgnoreRules;
            // The results stay, but no longer answer to the test as it is now.
            if (LastRun.HasValue)
            {
                Status = ClashTestStatus.Old;
            }
        }

        internal void Ran()
        {
            LastRun = DateTime.Now;
            Status = ClashTestStatus.Ok;
        }
    }

    public sealed class ClashResult : SavedItem
    {
        internal ClashResult(ModelItem item1, ModelItem item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        internal readonly ModelItem Item1, Item2;
        public ClashResultStatus Status { get; internal set; }

        internal bool IsPair(ModelItem a, ModelItem b)
        {
            return (Item1 == a && Item2 == b) || (Item1 == b && Item2 == a);
        }
    }

    public sealed class DocumentClash
    {
        internal DocumentClash(Document document)
        {
            TestsData = new DocumentClashTests(document);
        }

        public DocumentClashTests TestsData { get; private set; }
    }

    public sealed class ClashTestsData
    {
        public GroupItem TestsRoot { get; } = new FolderItem();
    }

    public sealed class DocumentClashTests
    {
        private readonly Document _document;

        internal DocumentClashTests(Document document)
        {
            _document = document;
        }

        public ClashTestsData Value { get; } = new ClashTestsData();

        public void TestsAddCopy(GroupItem parent, ClashTest test)
        {
            parent.Add(test);
        }

        public void TestsEditTestFromCopy(ClashTest test, ClashTest copy)
        {
            test.EditFrom(copy);
        }

        public void TestsEditDisplayName(SavedItem item, string name)
        {
            item.DisplayName = name;
        }

        // Finds the clashing pairs among the test's boxes. A pair found before keeps its result
        // (New becomes Active), a pair no longer found is Resolved, and a new pair is New.
        public void TestsRunTest(ClashTest test)
        {
            List<ModelItem> a = Boxed(test.SelectionA.Selection), b = Boxed(test.SelectionB.Selection);
            List<ClashResult> found = new List<ClashResult>();
            foreach (ModelItem x in a)
            {
                foreach (ModelItem y in b)
                {
                    if (x != y && !found.Any(r => r.IsPair(x, y)) && Clashes(test, x.Box, y.Box))
                    {
                        found.Add(new ClashResult(x, y));
                    }
                }
            }
            foreach (ClashResult old in test.Children.OfType<ClashResult>())
            {
                bool again = found.RemoveAll(r => r.IsPair(old.Item1, old.Item2)) > 0;
                if (!again)
                {
                    old.Status = ClashResultStatus.Resolved;
                }
                else if (old.Status == ClashResultStatus.New)
                {
                    old.Status = ClashResultStatus.Active;
                }
            }
            foreach (ClashResult result in found)
            {
                result.DisplayName = "Clash" + (test.Children.Count + 1);
                test.Add(result);
            }
            test.Ran();
        }

        // The items a selection holds, each with everything below it, that have a box.
        private List<ModelItem> Boxed(Selection selection)
        {
            return selection.Items(_document).SelectMany(i => i.DescendantsAndSelf)
                .Where(i => i.Box != null).Distinct().ToList();
        }

        // Boxes are minX minY minZ maxX maxY maxZ. Per axis the gap is below zero where they
        // overlap.
        private static bool Clashes(ClashTest test, double[] a, double[] b)
        {
            double tolerance = test.Tolerance;
            for (int axis = 0; axis < 3; axis++)
            {
                double gap = Math.Max(a[axis] - b[axis + 3], b[axis] - a[axis + 3]);
                bool near = test.TestType == ClashTestType.Clearance ? gap < tolerance
                    : test.TestType == ClashTestType.Duplicate
                        ? Math.Abs(a[axis] - b[axis]) <= tolerance && Math.Abs(a[axis + 3] - b[axis + 3]) <= tolerance
                        : gap < -tolerance;
                if (!near)
                {
                    return false;
                }
            }
            return true;
        }
    }
}

namespace Autodesk.Navisworks.Api.Interop
{
    public sealed class LcOpState
    {
        private static readonly LcOpState Active = new LcOpState();

        public static LcOpState GetActiveInstance()
        {
            return Active;
        }
    }

    public static class LcClClashRules
    {
        // Navisworks' six base ignore rules, each added disabled.
        public static void LoadBaseRuleSet(List<Clash.Rule> rules, LcOpState state)
        {
            foreach (string name in new[]
            {
                "Items in same layer", "Items in same group/block/cell", "Items in same file",
                "Items in same composite object", "Items in previously found pair",
                "Items with coincident snap points"
            })
            {
                rules.Add(new Clash.Rule(name));
            }
        }
    }
}
