// Stand-in for the Navisworks .NET API: the application, its documents and their models.
// Navisworks cannot run here; this holds only what the add-in calls, plus the members the
// stand-in program and the tests use to open model files. It reads no NWD, NWC or RVT file, only
// its own plain model file: one item a line, tab-separated name, box and properties.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        private static Document _active;

        public static event EventHandler<EventArgs> ActiveDocumentChanged;

        // The host sets it; every change is announced, even to the same document.
        public static Document ActiveDocument
        {
            get { return _active; }
            set
            {
                _active = value;
                ActiveDocumentChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        // True when the host runs a plug-in without a window.
        public static bool IsAutomated { get; set; }

        public static ApplicationVersion Version { get; } = new ApplicationVersion();

        public static Plugins.PluginRecords Plugins { get; } = new Plugins.PluginRecords();
    }

    public sealed class ApplicationVersion
    {
        public string RuntimeProductName { get { return "Navisworks (stand-in)"; } }
    }

    public enum Units
    {
        Meters,
        Millimeters
    }

    public static class UnitConversion
    {
        // How many of `to` make one of `from`.
        public static double ScaleFactor(Units from, Units to)
        {
            return Metres(from) / Metres(to);
        }

        private static double Metres(Units units)
        {
            return units == Units.Millimeters ? 0.001 : 1.0;
        }
    }

    public sealed class Document
    {
        private readonly Clash.DocumentClash _clash;

        public Document()
        {
            _clash = new Clash.DocumentClash(this);
        }

        public DocumentModels Models { get; } = new DocumentModels();
        public DocumentSelectionSets SelectionSets { get; } = new DocumentSelectionSets();
        public string Title { get; private set; } = "";
        public string FileName { get; private set; } = "";
        public Units Units { get { return Units.Meters; } }

        public event EventHandler<EventArgs> FileNameChanged;

        public Clash.DocumentClash GetClash()
        {
            return _clash;
        }

        // The stand-in's own: reads a model file into the document as one more model. The first
        // file opened names the document.
        public void AppendFile(string path)
        {
            // The host hands on full paths.
            path = Path.GetFullPath(path);
            Models.Add(new Model(path));
            if (FileName.Length == 0)
            {
                FileName = path;
                Title = Path.GetFileName(path);
                FileNameChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public sealed class DocumentModels : ReadOnlyCollection<Model>
    {
        internal DocumentModels() : base(new List<Model>())
        {
        }

        public event EventHandler<EventArgs> CollectionChanged;

        internal void Add(Model model)
        {
            Items.Add(model);
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class Model
    {
        internal Model(string path)
        {
            FileName = SourceFileName = path;
            string file = Path.GetFileName(path);
            RootItem = new ModelItem(file, null, file);
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                // The box is minX minY minZ maxX maxY maxZ; an empty field means no geometry.
                double[] box = fields.Length > 1 && fields[1].Trim().Length > 0
                    ? fields[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()
                    : null;
                if (box != null && box.Length != 6)
                {
                    throw new FormatException(path + ": a box needs six numbers: " + line);
                }
                ModelItem item = new ModelItem(fields[0], box, file);
                foreach (string property in fields.Skip(2))
                {
                    int equals = property.IndexOf('=');
                    if (equals < 0)
                    {
                        throw new FormatException(path + ": a property needs Category/Property=value: " + property);
                    }
                    item.Properties[property.Substring(0, equals)] = property.Substring(equals + 1);
                }
                RootItem.Children.Add(item);
            }
        }

        public string FileName { get; private set; }
        public string SourceFileName { get; private set; }
        public ModelItem RootItem { get; private set; }
    }

    public sealed class ModelItem
    {
        internal ModelItem(string name, double[] box, string sourceFile)
        {
            Box = box;
            Properties["LcOaNode/LcOaSceneBaseUserName"] = name;
            Properties["LcOaNode/LcOaNodeSourceFile"] = sourceFile;
        }

        // Keyed "Category/Property", the internal names searches use.
        internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
        internal readonly List<ModelItem> Children = new List<ModelItem>();
        internal readonly double[] Box;

        internal IEnumerable<ModelItem> DescendantsAndSelf
        {
            get { return new[] { this }.Concat(Children.SelectMany(c => c.DescendantsAndSelf)); }
        }
    }

    public sealed class ModelItemCollection : Collection<ModelItem>
    {
    }
}
