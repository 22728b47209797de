using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Nav = Autodesk.Navisworks.Api;
using Clash = Autodesk.Navisworks.Api.Clash;

namespace LanmeTo.Navisworks
{
    // The Clash tab's reading and run of the LanmeTo test list. Driven from
    // Bridge's message handler; every reply is one JSON object built by hand,
    // the rule of Bridge.Execute.
    internal static class ClashResults
    {
        // Leaf results, whatever the status. An item that is neither a
        // ClashResult nor a group counts nowhere.
        private static void Count(Nav.SavedItem item, Dictionary<Clash.ClashResultStatus, int> counts)
        {
            // A leaf counts once under its own status; a group is walked to any depth.
            Clash.ClashResult leaf = item as Clash.ClashResult;
            if (leaf != null)
            {
                int current;
                // The first result of a status starts at 1, later ones add to it.
                counts[leaf.Status] = counts.TryGetValue(leaf.Status, out current) ? current + 1 : 1;
                return;
            }
            Nav.GroupItem group = item as Nav.GroupItem;
            if (group != null)
            {
                foreach (Nav.SavedItem child in group.Children)
                {
                    Count(child, counts);
                }
            }
        }

        private static string TestJson(Clash.ClashTest t)
        {
            Dictionary<Clash.ClashResultStatus, int> counts =
                new Dictionary<Clash.ClashResultStatus, int>();
            // A status with no results reads 0, so all five fields are always present.
            int Get(Clash.ClashResultStatus s)
            {
                int n;
                return counts.TryGetValue(s, out n) ? n : 0;
            }
            // Only the test's children, its results and result groups, are counted.
            foreach (Nav.SavedItem child in t.Children)
            {
                Count(child, counts);
            }
            // "o" is what JavaScript's new Date() reads back; a test never
            // run keeps an empty string.
            string lastRun = t.LastRun.HasValue
                ? t.LastRun.Value.ToUniversalTime().ToString("o")
                : "";
            return "{\"key\":" + Json.Str(ClashSync.TestKeyOf(t.DisplayName))
                + ",\"name\":" + Json.Str(t.DisplayName)
                + ",\"status\":" + Json.Str(t.Status.ToString())
                + ",\"lastRun\":" + Json.Str(lastRun)
                + ",\"total\":" + counts.Values.Sum().ToString()
                + ",\"new\":" + Get(Clash.ClashResultStatus.New).ToString()
                + ",\"active\":" + Get(Clash.ClashResultStatus.Active).ToString()
                + ",\"reviewed\":" + Get(Clash.ClashResultStatus.Reviewed).ToString()
                + ",\"approved\":" + Get(Clash.ClashResultStatus.Approved).ToString()
                + ",\"resolved\":" + Get(Clash.ClashResultStatus.Resolved).ToString()
                + "}";
        }

        // The active document with a model in it; otherwise an error naming
        // what the user still has to do.
        private static Nav.Document RequireDocument()
        {
            Nav.Document doc = Nav.Application.ActiveDocument;
            if (doc == null || doc.Models.Count == 0)
            {
                throw new InvalidOperationException("Navisworks'te açık model yok / no model is open in Navisworks");
            }
            return doc;
        }

        // {"type":"clashResults","ran":bool,"tests":[...]} - the page's
        // blocks and counts row read this one shape whether the tests were
        // read or just run. "ran" stays false here: a read is not a run.
        public static string Read()
        {
            // A read never runs a test, so the counts are those stored in the document.
            IEnumerable<string> tests = from t in ClashSync.LanmeToTests(RequireDocument()) select TestJson(t);
            return "{\"type\":\"clashResults\",\"ran\":false"
                + ",\"tests\":" + Json.Raw(tests) + "}";
        }

        // data is the payload below the verb: one key per line, a literal
        // "*" meaning every LanmeTo: key. An empty payload runs every test
        // as well.
        public static string Run(string data)
        {
            Nav.Document doc = RequireDocument();
            // Blank lines and '\r' are dropped and duplicates merge. For example, "A\r\n\r\nA\r\n"
            // gives the single key "A".
            HashSet<string> keys = new HashSet<string>(
                from l in data.Replace("\r", "").Split('\n')
                select l.Trim() into l
                where l.Length > 0
                select l);
            bool all = keys.Count == 0 || keys.Contains("*");
            Clash.DocumentClashTests ct = ClashSync.RequireClash(doc);
            // The keys are gathered into a list before any test runs. Each test is then looked up
            // again by key just before its run.
            foreach (string key in
                (from t in ClashSync.LanmeToTests(doc) select ClashSync.TestKeyOf(t.DisplayName) ?? "")
                .Where(k => all || keys.Contains(k))
                .ToList())
            {
                Clash.ClashTest t = (from u in ClashSync.LanmeToTests(doc)
                                     where ClashSync.TestKeyOf(u.DisplayName) == key
                                     select u).FirstOrDefault();
                if (t != null)
                {
                    try
                    {
                        ct.TestsRunTest(t);
                    }
                    catch (Exception err)
                    {
                        // One test's failure does not hide the counts of the
                        // rest - the page shows what did run.
                        Log.Write("TestsRunTest " + key, err);
                    }
                }
            }
            // Counts are read only after every selected test has been tried. "ran" is true even
            // when some runs failed and were only logged.
            IEnumerable<string> tests = from t in ClashSync.LanmeToTests(doc) select TestJson(t);
            return "{\"type\":\"clashResults\",\"ran\":true"
                + ",\"tests\":" + Json.Raw(tests) + "}";
        }
    }
}
