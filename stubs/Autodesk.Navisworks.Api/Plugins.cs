// Stand-in for the Navisworks .NET API: plug-ins, their records, and the dock pane window. Only
// the members the add-in calls, plus those the stand-in program uses to list and close them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Id = name + "." + developerId;
        }

        // The full id FindPlugin takes: name + "." + developer id.
        internal readonly string Id;
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    public enum AddInLocation
    {
        None,
        AddIn
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInPluginAttribute : Attribute
    {
        public AddInPluginAttribute(AddInLocation location)
        {
            Location = location;
        }

        public AddInLocation Location { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DockPanePluginAttribute : Attribute
    {
        public DockPanePluginAttribute(int preferredWidth, int preferredHeight)
        {
            Preferred = new Size(preferredWidth, preferredHeight);
        }

        internal readonly Size Preferred;
        public bool AutoScroll { get; set; }
        public bool FixedSize { get; set; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
    }

    public abstract class Plugin
    {
    }

    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);
    }

    // Shows its control in a pane window of its own, created the first time it is made visible.
    public abstract class DockPanePlugin : Plugin
    {
        private static readonly List<DockPanePlugin> Created = new List<DockPanePlugin>();
        private Form _window;
        private Control _pane;

        public abstract Control CreateControlPane();
        public abstract void DestroyControlPane(Control pane);

        public bool Visible
        {
            get { return _window != null && _window.Visible; }
            set
            {
                if (value && _window == null)
                {
                    Open();
                }
                if (_window != null)
                {
                    _window.Visible = value;
                }
            }
        }

        public void ActivatePane()
        {
            _window?.Activate();
        }

        private void Open()
        {
            PluginAttribute plugin = GetType().GetCustomAttribute<PluginAttribute>();
            DockPanePluginAttribute dock = GetType().GetCustomAttribute<DockPanePluginAttribute>();
            _pane = CreateControlPane();
            // The pane opens in a plain floating tool window that cannot dock, whereas Navisworks
            // puts a dock pane plug-in's control in one of its own panes, which can be docked into
            // the main window or float.
            _window = new Form
            {
                Text = plugin.DisplayName,
                ClientSize = dock.Preferred,
                MinimumSize = new Size(dock.MinimumWidth, dock.MinimumHeight),
                AutoScroll = dock.AutoScroll,
                FormBorderStyle = dock.FixedSize ? FormBorderStyle.FixedToolWindow : FormBorderStyle.SizableToolWindow,
                ShowInTaskbar = false
            };
            _window.Controls.Add(_pane);
            // Closing the window only hides the pane.
            _window.FormClosing += (sender, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    _window.Hide();
                }
            };
            Created.Add(this);
        }

        // The stand-in program's own, when its main window closes: each created pane is handed
        // back to its plug-in.
        public static void DestroyPanes()
        {
            foreach (DockPanePlugin plugin in Created)
            {
                plugin._window.Controls.Remove(plugin._pane);
                plugin.DestroyControlPane(plugin._pane);
                plugin._window.Dispose();
                plugin._window = null;
            }
            Created.Clear();
        }
    }

    public sealed class PluginRecord
    {
        internal PluginRecord(Type type, PluginAttribute attribute)
        {
            Type = type;
            Attribute = attribute;
        }

        public Type Type { get; private set; }
        public PluginAttribute Attribute { get; private set; }
        public Plugin LoadedPlugin { get; private set; }
        public bool IsLoaded { get { return LoadedPlugin != null; } }

        public void LoadPlugin()
        {
            LoadedPlugin = (Plugin)Activator.CreateInstance(Type);
        }
    }

    // The [Plugin] classes of the assemblies loaded in the process, one record each.
    public sealed class PluginRecords
    {
        private readonly Dictionary<string, PluginRecord> _records = new Dictionary<string, PluginRecord>();

        public PluginRecord FindPlugin(string id)
        {
            PluginRecord record;
            return All().TryGetValue(id, out record) ? record : null;
        }

        // Assemblies loaded since the last look are searched too.
        public Dictionary<string, PluginRecord> All()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types.Where(t => typeof(Plugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    PluginAttribute attribute = type.GetCustomAttribute<PluginAttribute>();
                    if (attribute != null && !_records.ContainsKey(attribute.Id))
                    {
                        _records[attribute.Id] = new PluginRecord(type, attribute);
                    }
                }
            }
            return _records;
        }
    }
}
