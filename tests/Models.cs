using System;
using System.IO;
using Autodesk.Navisworks.Api;
using Xunit;

// The tests share Navisworks' one active document, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeTo.Navisworks.Tests
{
    internal static class Models
    {
        // Sets S1 (walls, by category id, every model) and S2 (pipes, by family, in the pipes
        // model), and BT1 testing one against the other.
        public const string Payload = "LANMETO-CLASH 1\n"
            + "S\tS1\tS1 · Walls\t*\tcid=-2000011\n"
            + "S\tS2\tS2 · Pipes\tpipes\tfam~pipe%20types\n"
            + "T\tBT1\tBT1 Walls x Pipes\thard\t0\tS1\tS2\tfile\n";

        public static string PathOf(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", file);
        }

        // A new active document holding the given model files.
        public static Document Open(params string[] files)
        {
            Document document = new Document();
            foreach (string file in files)
            {
                document.AppendFile(PathOf(file));
            }
            Application.ActiveDocument = document;
            return document;
        }
    }
}
