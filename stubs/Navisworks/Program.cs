// Stand-in for the Navisworks program, which cannot run here. It loads the plug-in assemblies
// beside it and opens the model files it is given; then it shows a main window with File and
// Add-ins menus or, with -ExecuteAddInPlugin ID, runs that one plug-in without a window.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Nav = Autodesk.Navisworks.Api;

namespace Navisworks
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Every dll in the program's own folder is loaded so that PluginRecords can find its
            // plug-in classes, whereas Navisworks looks for plug-ins in its Plugins folders.
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                Assembly.LoadFrom(dll);
            }
            int execute = Array.IndexOf(args, "-ExecuteAddInPlugin");
            string[] files = execute < 0 ? args : args.Take(execute).ToArray();
            Nav.Application.IsAutomated = execute >= 0;
            try
            {
                if (files.Length > 0)
                {
                    Document document = new Document();
                    foreach (string file in files)
                    {
                        document.AppendFile(file);
                    }
                    Nav.Application.ActiveDocument = document;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            if (execute >= 0)
            {
                return Execute(args.Skip(execute + 1).ToArray());
            }
            System.Windows.Forms.Application.Run(new MainWindow());
            return 0;
        }

        // The plug-in's return value is the exit code.
        private static int Execute(string[] args)
        {
            PluginRecord record = args.Length == 0 ? null : Nav.Application.Plugins.FindPlugin(args[0]);
            if (record == null || !typeof(AddInPlugin).IsAssignableFrom(record.Type))
            {
                Console.Error.WriteLine("No add-in plug-in with the id " + args.FirstOrDefault());
                return 1;
            }
            return Run(record, args.Skip(1).ToArray());
        }

        internal static int Run(PluginRecord record, params string[] args)
        {
            if (!record.IsLoaded)
            {
                record.LoadPlugin();
            }
            return ((AddInPlugin)record.LoadedPlugin).Execute(args);
        }
    }

    internal sealed class MainWindow : Form
    {
        public MainWindow()
        {
            ClientSize = new Size(800, 500);
            MenuStrip menu = new MenuStrip { ShowItemToolTips = true };
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open...", null, (sender, e) => Choose(path =>
            {
                Document document = new Document();
                document.AppendFile(path);
                Nav.Application.ActiveDocument = document;
            }));
            file.DropDownItems.Add("&Append...", null, (sender, e) => Choose(path =>
            {
                if (Nav.Application.ActiveDocument == null)
                {
                    Nav.Application.ActiveDocument = new Document();
                }
                Nav.Application.ActiveDocument.AppendFile(path);
            }));
            file.DropDownItems.Add("&Close", null, (sender, e) => Nav.Application.ActiveDocument = null);
            ToolStripMenuItem addIns = new ToolStripMenuItem("Add-&ins");
            foreach (PluginRecord record in Nav.Application.Plugins.All().Values)
            {
                AddInPluginAttribute addIn = record.Type.GetCustomAttribute<AddInPluginAttribute>();
                if (addIn != null && addIn.Location == AddInLocation.AddIn)
                {
                    ToolStripMenuItem item = new ToolStripMenuItem(record.Attribute.DisplayName) { ToolTipText = record.Attribute.ToolTip };
                    item.Click += (sender, e) => Program.Run(record);
                    addIns.DropDownItems.Add(item);
                }
            }
            menu.Items.Add(file);
            menu.Items.Add(addIns);
            MainMenuStrip = menu;
            Controls.Add(menu);
            Nav.Application.ActiveDocumentChanged += (sender, e) => ShowTitle();
            ShowTitle();
            // Each pane the plug-ins created is handed back to them.
            FormClosed += (sender, e) => DockPanePlugin.DestroyPanes();
        }

        private void ShowTitle()
        {
            Document document = Nav.Application.ActiveDocument;
            Text = document == null ? "Navisworks" : document.Title + " - Navisworks";
        }

        private void Choose(Action<string> open)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Model files (*.txt)|*.txt|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    open(dialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Navisworks");
                }
                ShowTitle();
            }
        }
    }
}
