/*
 * Runs clash tests through clash-run on the walls and pipes models, adding a clearance test BT2 to
 * the shared payload, and checks how counts move from new to active across runs and how the
 * tolerance decides what clashes.
 */
using Xunit;

namespace LanmeTo.Navisworks.Tests
{
    public class ClashRunTests
    {
        // BT2 keeps pipes clear of walls; Pipe 3 runs 50 mm from Wall 2, Pipe 1 goes through Wall 1.
        private static string WithClearance(int millimetres)
        {
            // The fields of the T line are key, name, kind, tolerance in millimetres, the two set
            // keys and an empty rules field.
            return Models.Payload + "T\tBT2\tBT2 Clearance\tclearance\t" + millimetres + "\tS1\tS2\t\n";
        }

        private static string Tests(string reply)
        {
            // Cuts each reply at its tests array, so that a run reply and a results reply, which
            // differ in ran, compare equal.
            return reply.Substring(reply.IndexOf(",\"tests\":"));
        }

        [Fact]
        public void RunCountsNewThenActiveAndResultsReadTheSame()
        {
            Models.Open("walls.txt", "pipes.txt");
            Bridge.Execute("clash-apply\n" + WithClearance(100));
            // With a key, only that test runs, and BT2 stays unrun.
            string one = Bridge.Execute("clash-run\nBT1");
            Assert.StartsWith("{\"type\":\"clashResults\",\"ran\":true", one);
            Assert.Contains("\"key\":\"BT1\",\"name\":\"BT1 Walls x Pipes\",\"status\":\"Ok\",\"lastRun\":\"20", one);
            Assert.Contains("\"total\":1,\"new\":1,\"active\":0", one);
            Assert.Contains("\"key\":\"BT2\",\"name\":\"BT2 Clearance\",\"status\":\"New\",\"lastRun\":\"\",\"total\":0", one);

            // With no key, every test runs: BT1's clash found again turns active, and BT2 at 100
            // mm catches both pipes.
            string all = Bridge.Execute("clash-run");
            Assert.Contains("\"total\":1,\"new\":0,\"active\":1", all);
            Assert.Contains("\"total\":2,\"new\":2,\"active\":0", all);
            string read = Bridge.Execute("clash-results");
            Assert.StartsWith("{\"type\":\"clashResults\",\"ran\":false", read);
            Assert.Equal(Tests(all), Tests(read));
        }

        [Fact]
        public void ClearanceClashesOnlyAGapBelowTheTolerance()
        {
            Models.Open("walls.txt", "pipes.txt");
            Bridge.Execute("clash-apply\n" + WithClearance(25));
            // At 25 mm only Pipe 1, which goes through Wall 1, clashes, since Pipe 3 is 50 mm
            // clear.
            Assert.Contains("\"key\":\"BT2\",\"name\":\"BT2 Clearance\",\"status\":\"Ok\"", Bridge.Execute("clash-run\nBT2"));
            Assert.Contains("\"total\":1,\"new\":1", Bridge.Execute("clash-results"));
            Bridge.Execute("clash-apply\n" + WithClearance(100));
            // Reapplied at 100 mm and run with *: Pipe 1 is found again and turns active, and Pipe
            // 3 is new.
            Assert.Contains("\"total\":2,\"new\":1,\"active\":1", Bridge.Execute("clash-run\n*"));
        }
    }
}
