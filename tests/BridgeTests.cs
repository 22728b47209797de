/*
 * Xunit tests drive the add-in's Bridge through its text commands against documents built by
 * Models.Open, comparing JSON replies whole or by fragment. A command is a verb on its first line
 * with any payload after it: hello describes the host and open document, log appends to
 * navisworks.log, clash-preview plans the sets and tests of a LANMETO-CLASH payload without
 * writing, clash-apply writes them, and clash-results reads back counts. Other tests cover the
 * messages an attached Bridge posts on document changes, AutomationCommand's file-based exit
 * codes, and ClashSync's parsing and test-key rule. Most tests open a fresh active document first,
 * since every command reads that shared document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Xunit;

namespace LanmeTo.Navisworks.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void HelloDescribesHostAddinAndBothModels()
        {
            // The title comes from the first file appended, and the models are listed in order of
            // appending, each named by its file name without the extension.
            Models.Open("walls.txt", "pipes.txt");
            Assert.Equal("{\"type\":\"host\",\"navisworks\":\"Navisworks (stand-in)\",\"addin\":\"" + Bridge.AddinVersion + "\""
                + ",\"document\":{\"title\":\"walls.txt\",\"path\":" + Json.Str(Models.PathOf("walls.txt")) + ",\"units\":\"Meters\""
                + ",\"models\":[{\"name\":\"walls\",\"file\":\"walls.txt\"},{\"name\":\"pipes\",\"file\":\"pipes.txt\"}]}}",
                Bridge.Execute("hello"));
        }

        [Fact]
        public void DocumentIsPostedOnModelAndActiveDocumentChangesUntilDisposed()
        {
            Document document = Models.Open("walls.txt");
            List<string> posted = new List<string>();
            Bridge bridge = new Bridge();
            // posted.Add collects each message the bridge sends while attached.
            bridge.Attach(posted.Add);
            document.AppendFile(Models.PathOf("pipes.txt"));
            // Appending pipes gives exactly one message, and it matches DocumentJson as it stands
            // after the append.
            Assert.Equal("{\"type\":\"document\",\"document\":" + Bridge.DocumentJson() + "}", posted.Single());
            Assert.Contains("\"name\":\"pipes\"", posted[0]);
            // Clearing the active document posts a document of null, making two messages so far.
            Application.ActiveDocument = null;
            Assert.Equal("{\"type\":\"document\",\"document\":null}", posted.Last());
            bridge.Dispose();
            Application.ActiveDocument = document;
            // After Dispose, neither a new active document nor an appended model posts anything,
            // so the count stays at 2.
            document.AppendFile(Models.PathOf("walls.txt"));
            Assert.Equal(2, posted.Count);
        }

        [Fact]
        public void LogWritesOnlyAGoodTokenAndAnswersNeither()
        {
            // Guid format N gives 32 lowercase hex digits, so the two tokens differ only in the
            // capital P, and fresh values keep lines from earlier runs out of the match.
            string good = "page-" + Guid.NewGuid().ToString("N"), bad = "Page-" + Guid.NewGuid().ToString("N");
            Assert.Null(Bridge.Execute("log " + good));
            Assert.Null(Bridge.Execute("log " + bad));
            string log = File.ReadAllText(Path.Combine(Settings.DataFolder, "navisworks.log"));
            // The log line puts "page " ahead of the token.
            Assert.Contains("page " + good, log);
            Assert.DoesNotContain(bad, log);
        }

        [Fact]
        public void PreviewReportsNewSetsAndTestsAndWritesNothing()
        {
            Document document = Models.Open("walls.txt", "pipes.txt");
            // scope counts the models a set is searched in: * takes both models, pipes only one;
            // S2 still finds 3 items there.
            string plan = Bridge.Execute("clash-preview\n" + Models.Payload);
            Assert.Contains("\"applied\":false,\"sets\":[{\"key\":\"S1\",\"name\":\"S1 · Walls\",\"status\":\"new\",\"items\":2,\"scope\":2,\"missing\":[]}"
                + ",{\"key\":\"S2\",\"name\":\"S2 · Pipes\",\"status\":\"new\",\"items\":3,\"scope\":1,\"missing\":[]}]"
                + ",\"tests\":[{\"key\":\"BT1\",\"name\":\"BT1 Walls x Pipes\",\"status\":\"new\",\"problem\":\"\"}]", plan);
            // Neither a selection set nor a clash test has been written.
            Assert.Empty(document.SelectionSets.RootItem.Children);
            Assert.Empty(document.GetClash().TestsData.Value.TestsRoot.Children);

            // A set already in the document counts as found, though the payload leaves it out.
            string walls = "S\tS1\tS1 · Walls\t*\tcid=-2000011\n";
            // A payload of S1 alone writes that set and no test.
            Bridge.Execute("clash-apply\nLANMETO-CLASH 1\n" + walls);
            Assert.Contains("\"key\":\"BT1\",\"name\":\"BT1 Walls x Pipes\",\"status\":\"new\",\"problem\":\"\"",
                Bridge.Execute("clash-preview\n" + Models.Payload.Replace(walls, "")));
        }

        [Fact]
        public void ApplyCreatesThenKeepsThenReplacesInPlace()
        {
            Document document = Models.Open("walls.txt", "pipes.txt");
            // The sets go into one folder under the root of the selection sets.
            Assert.Contains("\"applied\":true", Bridge.Execute("clash-apply\n" + Models.Payload));
            GroupItem folder = (GroupItem)document.SelectionSets.RootItem.Children.Single();
            Assert.Equal(new[] { "S1 · Walls", "S2 · Pipes" }, folder.Children.Select(c => c.DisplayName));
            Assert.Equal("BT1 Walls x Pipes", document.GetClash().TestsData.Value.TestsRoot.Children.Single().DisplayName);

            // Applying the same payload again reports every set and test as unchanged.
            string again = Bridge.Execute("clash-apply\n" + Models.Payload);
            Assert.DoesNotContain("\"new\"", again);
            Assert.DoesNotContain("\"changed\"", again);

            // Held to check that an unchanged set keeps its object after the next apply.
            SavedItem walls = folder.Children[0];
            // Swapping S2's family condition for a category one marks S2 changed, and BT1 too,
            // although BT1's own line is unchanged.
            string changed = Bridge.Execute("clash-apply\n" + Models.Payload.Replace("fam~pipe%20types", "cat=Pipes"));
            Assert.Contains("\"key\":\"S1\",\"name\":\"S1 · Walls\",\"status\":\"same\"", changed);
            Assert.Contains("\"key\":\"S2\",\"name\":\"S2 · Pipes\",\"status\":\"changed\",\"items\":3", changed);
            Assert.Contains("\"key\":\"BT1\",\"name\":\"BT1 Walls x Pipes\",\"status\":\"changed\"", changed);
            // Changes are made in place: S1 is the same object, and neither the sets nor the tests
            // are duplicated.
            Assert.Same(walls, folder.Children[0]);
            Assert.Equal(2, folder.Children.Count);
            Assert.Single(document.GetClash().TestsData.Value.TestsRoot.Children);
        }

        [Fact]
        public void ResultsOfNeverRunTestsAreEmpty()
        {
            Models.Open("walls.txt", "pipes.txt");
            Bridge.Execute("clash-apply\n" + Models.Payload);
            // A test that has never run reports status New, an empty lastRun and zero in every
            // count; these statuses are capitalized, unlike the lowercase statuses of a plan.
            Assert.Equal("{\"type\":\"clashResults\",\"ran\":false,\"tests\":[{\"key\":\"BT1\",\"name\":\"BT1 Walls x Pipes\",\"status\":\"New\",\"lastRun\":\"\""
                + ",\"total\":0,\"new\":0,\"active\":0,\"reviewed\":0,\"approved\":0,\"resolved\":0}]}", Bridge.Execute("clash-results"));
        }

        [Fact]
        public void AutomationWritesTheReplyAndExitsByIt()
        {
            Models.Open("walls.txt");
            string request = Path.GetTempFileName(), result = Path.GetTempFileName();
            File.WriteAllText(request, "hello");
            // Success exits with 0 and writes to the result file the same reply Execute gives.
            Assert.Equal(0, new AutomationCommand().Execute(request, result));
            Assert.Equal(Bridge.Execute("hello"), File.ReadAllText(result));
            File.WriteAllText(request, "clash-preview\nnot a payload");
            // A command that fails exits with 2, with the error JSON written to the result file.
            Assert.Equal(2, new AutomationCommand().Execute(request, result));
            Assert.StartsWith("{\"type\":\"error\",\"command\":\"clash-preview\"", File.ReadAllText(result));
            // Given only the request path, it returns 1.
            Assert.Equal(1, new AutomationCommand().Execute(request));
        }

        [Fact]
        public void ParseKeepsFirstOfEachKeyAndDecodesConditions()
        {
            // Only version 1 of the header is accepted.
            Assert.Throws<InvalidOperationException>(() => ClashSync.Parse("LANMETO-CLASH 2\n"));
            // s1 repeats S1 regardless of case, and a blank key is dropped, so both names land in
            // Ignored. BT1a has a bad key and is dropped without being listed there. An empty
            // scope piece in a||b is skipped.
            ClashSync.Payload payload = ClashSync.Parse("LANMETO-CLASH 1\r\n"
                + "S\tS1\tFirst\ta||b\tfam~Pipe%20Fitting&=x&typ=T;cat=Walls\n"
                + "S\ts1\tRepeated\t*\tcat=Walls\n"
                + "S\t \tNo key\t*\tcat=Walls\n"
                + "T\tBT1a\tBad key\thard\t1\tS1\tS1\t\n"
                + "T\tBT2\tBT2 Clear\tclearance\tmuch\tS1\tS1\tfile,snap\n");
            ClashSync.SetSpec set = payload.Sets.Single();
            Assert.Equal(new[] { "a", "b" }, set.Scope);
            Assert.Equal(new[] { "Repeated", "No key" }, payload.Ignored);
            // ~ marks a contains condition and %20 decodes to a space; ; separates groups and &
            // separates conditions, and =x, which has no field, is dropped, which leaves 2
            // conditions in the first group and 1 in the second.
            ClashSync.Cond fam = set.Groups[0][0];
            Assert.True(fam.Contains);
            Assert.Equal("Pipe Fitting", fam.Value);
            Assert.Equal(new[] { 2, 1 }, set.Groups.Select(g => g.Count));
            ClashSync.TestSpec test = payload.Tests.Single();
            // A tolerance that is not a number, much, reads as 0, and the rules split on commas.
            Assert.Equal(0, test.ToleranceMm);
            Assert.Equal(new[] { "file", "snap" }, test.Rules);
        }

        [Theory]
        [InlineData("BT7 Pipes", "BT7")]
        [InlineData("BT12", "BT12")]
        [InlineData("BT7-a", null)]
        [InlineData("BTX", null)]
        [InlineData("bt7", null)]
        public void TestKeyIsBTAndDigitsUpToASpace(string name, string key)
        {
            Assert.Equal(key, ClashSync.TestKeyOf(name));
        }

        [Fact]
        public void SearchGroupsAreOredAndScopesReportMissingModels()
        {
            Models.Open("walls.txt", "pipes.txt");
            // The three groups of S1 are ORed, and an unknown model in a scope is reported as
            // missing rather than failing.
            string plan = Bridge.Execute("clash-preview\nLANMETO-CLASH 1\n"
                + "S\tS1\tS1 · Both\t*\tcat=Walls;cat=Pipes&nam~pipe 1;zzz=1\n"
                + "S\tS2\tS2 · Gone\tnowhere|walls\tcat=Walls\n"
                + "S\tS3\tS3 · None\tnowhere\tcat=Walls\n");
            Assert.Contains("\"key\":\"S1\",\"name\":\"S1 · Both\",\"status\":\"new\",\"items\":3,", plan);
            Assert.Contains("\"key\":\"S2\",\"name\":\"S2 · Gone\",\"status\":\"new\",\"items\":2,\"scope\":1,\"missing\":[\"nowhere\"]", plan);
            // A scope with no known model searches nothing, so it finds 0 items, yet the set is
            // still planned as new.
            Assert.Contains("\"key\":\"S3\",\"name\":\"S3 · None\",\"status\":\"new\",\"items\":0,\"scope\":0,\"missing\":[\"nowhere\"]", plan);
        }

        [Fact]
        public void ExecuteTrimsTheVerbAndAnswersUnknownOrFailingCommandsWithAnError()
        {
            Models.Open("walls.txt");
            // The verb is trimmed and hello ignores the lines after it.
            Assert.StartsWith("{\"type\":\"host\"", Bridge.Execute(" hello \r\nignored"));
            // log without a token is not recognized as a command at all.
            Assert.Equal(Json.Error("log", "Bilinmeyen komut / unknown command: log"), Bridge.Execute("log"));
            Assert.StartsWith("{\"type\":\"error\",\"command\":\"clash-apply\",\"message\":\"Tanınmayan veri", Bridge.Execute("clash-apply\r\nLANMETO"));
        }

        [Fact]
        public void WithoutAModelClashCommandsAskForOne()
        {
            // An active document with no models appended.
            Models.Open();
            foreach (string command in new[] { "clash-preview\n" + Models.Payload, "clash-results" })
            {
                Assert.Contains("no model is open in Navisworks", Bridge.Execute(command));
            }
            // With no active document, hello still answers, with a document of null.
            Application.ActiveDocument = null;
            Assert.EndsWith(",\"document\":null}", Bridge.Execute("hello"));
        }
    }
}
