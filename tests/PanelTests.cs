using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Plugins;
using Xunit;

namespace LanmeTo.Navisworks.Tests
{
    public class PanelTests
    {
        [Fact]
        public void ShowPanelOpensThePortalPageWhichGetsTheReplyToAPostedHello()
        {
            Models.Open("walls.txt");
            // Nothing listens there: the page fails to load, and the bridge still answers.
            Environment.SetEnvironmentVariable("LANMETO_URL", "http://localhost:9/");
            // The host's message loop brings the page's fetch back to this thread.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            PluginRecord show = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LanmeTo.Show.BTRL");
            show.LoadPlugin();
            ((AddInPlugin)show.LoadedPlugin).Execute();
            try
            {
                // The pane is found by its title, LanmeTo, among the visible forms.
                Form pane = System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(f => f.Text == "LanmeTo" && f.Visible);
                Func<string, Control> find = name => pane.Controls.Find(name, true).Single();
                find("message").Text = "hello";
                ((Button)find("post")).PerformClick();
                // The reply is already there, before the failed page load has settled.
                Assert.Equal(Bridge.Execute("hello") + Environment.NewLine, find("received").Text);
                // Pumps messages for up to 100 × 50 ms, five seconds, until the failed load writes
                // the status line.
                for (int i = 0; i < 100 && find("status").Text.Length == 0; i++)
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(50);
                }
                // The page address is the LANMETO_URL value with navisworks appended.
                Assert.Equal("http://localhost:9/navisworks", find("address").Text);
                ((AddInPlugin)show.LoadedPlugin).Execute();
                Assert.False(pane.Visible);
            }
            finally
            {
                // Restores the variable, the context and the panes so that later tests start
                // clean.
                Environment.SetEnvironmentVariable("LANMETO_URL", null);
                SynchronizationContext.SetSynchronizationContext(previous);
                DockPanePlugin.DestroyPanes();
            }
        }
    }
}
