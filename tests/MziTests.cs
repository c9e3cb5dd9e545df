/*
 * Exercises the window framework's layout persistence, tab collections, menus and caption renderer
 * as xunit facts. Saving goes through GetXmlElement on a new XmlDocument, and loading goes through
 * LoadFromElement on a freshly built object, so each round trip compares what came back with what
 * was set. The menu tests write a menu XML into a unique temporary run directory and point
 * AceFile.Instance at it with Init. In finally they point it back at the base directory, because
 * AceFile.Instance and LanralinMenuManager.Instance are single instances reused by later tests.
 * Tests that build pages, meshes or zones run inside a ClientApp using block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Lanralin;
using Solvelin.Ace;
using Solvelin.Ace.UI;
using Xunit;

namespace Tests
{
    public class MziTests
    {
        /// <summary>
        /// Builds the round-trip fixture. The first tab carries an int and a Color named property,
        /// so both a plain value and a type-converted value are saved. The second tab gets null
        /// properties, which the test expects to load back as an empty collection.
        /// </summary>
        static MziControlTabDataCollection TwoTabs()
        {
            NamedPropertyCollection first = new NamedPropertyCollection();
            first.Add(new NamedProperty("Columns", typeof(int), 7));
            first.Add(new NamedProperty("Fore", typeof(Color), Color.Red));
            MziControlTabDataCollection tabs = new MziControlTabDataCollection();
            tabs.Add(new MziControlTabData("Stocks", first));
            tabs.Add(new MziControlTabData("Bonds", null));
            return tabs;
        }

        // A multi-tab control's tabs, as the layout saves them: [Saveable] attributes, a
        // [SaveAsElement] property nested as an element, the items of a collection, and typed
        // values read back through their type converters.
        [Fact]
        public void SaveableHelperRoundTripsTabsAndTheirNamedProperties()
        {
            XmlElement el = TwoTabs().GetXmlElement(new XmlDocument());

            Assert.Equal("Solvelin.Ace.UI.MziControlTabDataCollection", el.Name);
            XmlElement tab = (XmlElement)el.ChildNodes[0];
            Assert.Equal("Stocks", tab.GetAttribute("Caption"));
            // The path shows the nesting: the tab's Properties become an element, holding the
            // collection element named by its full type, holding one NamedProperty element per
            // property with a Name attribute.
            Assert.NotNull(tab.SelectSingleNode("Properties/Solvelin.Ace.NamedPropertyCollection/Solvelin.Ace.NamedProperty[@Name='Columns']"));

            // Loading goes into a new, empty collection, so only what the saved element holds can
            // appear in it.
            MziControlTabDataCollection loaded = new MziControlTabDataCollection();
            loaded.LoadFromElement(el);

            Assert.Equal(new[] { "Stocks", "Bonds" }, loaded.Select(t => t.Caption).ToArray());
            // The lookup uses "columns" for a property saved as "Columns", so GetValue must match
            // names regardless of case, and the 7 must come back as an int rather than as text.
            Assert.Equal(7, loaded[0].Properties.GetValue("columns"));
            Assert.Equal(Color.Red, loaded[0].Properties.GetValue("Fore"));
            // The second tab was built with null properties, yet it is expected back with an
            // empty, non-null collection.
            Assert.Empty(loaded[1].Properties);
        }

        // Options: a [Saveable] SaveAsElement object and a collection without setters are loaded
        // in place; values equal to their DefaultValue are not written.
        [Fact]
        public void OptionsLoadIntoTheirOwnObjects()
        {
            MziApplicationOptions options = new MziApplicationOptions();
            options.LazyLoading = false;
            options.SplitterBarWidth = SplitterBarWidth.Thin;
            // LayoutOptions is a nested SaveAsElement object; changing one of its members checks
            // that it is written under its own element.
            options.LayoutOptions.MaxNumOfFiles = 3;
            // AnnoyingMessages has no setter, so the saved 42 can only come back by being added to
            // the collection the loaded object already holds.
            options.AnnoyingMessages.Add(42);
            XmlElement el = options.GetXmlElement(new XmlDocument());
            // A fresh object keeps LazyLoading at its DefaultValue, so no attribute is written; in
            // el the attribute is present only because it was changed to false.
            Assert.False(new MziApplicationOptions().GetXmlElement(new XmlDocument()).HasAttribute("LazyLoading"));

            MziApplicationOptions loaded = new MziApplicationOptions();
            // Keeps the instance the constructor made, so the Same assertion below proves loading
            // filled it rather than replacing it.
            LayoutOptions layoutOptions = loaded.LayoutOptions;
            loaded.LoadFromElement(el);

            Assert.False(loaded.LazyLoading);
            Assert.Equal(SplitterBarWidth.Thin, loaded.SplitterBarWidth);
            Assert.Same(layoutOptions, loaded.LayoutOptions);
            Assert.Equal(3, loaded.LayoutOptions.MaxNumOfFiles);
            Assert.Equal(new[] { 42 }, loaded.AnnoyingMessages.ToArray());
        }

        // A new page shows its commands: the command strip stands in the page's top tool strip panel.
        [Fact]
        public void APageShowsItsCommandStripAtTheTop()
        {
            using (new ClientApp())
            using (MziPage page = new MziPage())
            {
                // Single throws on zero or several containers, so the page must hold exactly one
                // ToolStripContainer among its direct controls.
                ToolStripContainer container = page.Controls.OfType<ToolStripContainer>().Single();
                Assert.Single(container.TopToolStripPanel.Controls.OfType<AceToolBar>());
            }
        }

        // A mesh whose splitter panes became floating windows (TransformSplitters) has no root panel: a page's
        // command other than a split passes it by, and a copy of the page has no root either.
        [Fact]
        public void AMeshWhoseSplittersBecameWindowsTakesCommandsAndCopiesWithoutItsRoot()
        {
            using (new ClientApp())
            using (MziMesh mesh = new MziMesh())
            {
                // From here the mesh has no root panel, and both the menu command and Clone below
                // must cope with that.
                mesh.TransformSplitters();
                // A Paste command for the MziPage component with no argument; the test only
                // requires it to return without throwing on the rootless mesh.
                mesh.MenuClick("MziPage", "Paste", null);
                using (MziMesh copy = mesh.Clone())
                {
                    Assert.Null(copy.RootPanel);
                }
            }
        }

        // DependsOn: the property named is loaded first, whatever the order of the elements.
        public class Holder : MziObjectNoId
        {
            /// <summary>
            /// Each call to the First or Second getter appends that name here, so the list records
            /// the order in which the properties were reached.
            /// </summary>
            public List<string> Order = new List<string>();
            /// <summary>
            /// Neither collection has a setter; loading must fill these instances in place through
            /// the getters.
            /// </summary>
            NamedPropertyCollection m_Second = new NamedPropertyCollection();
            NamedPropertyCollection m_First = new NamedPropertyCollection();

            /// <summary>
            /// Second is declared before First and is saved first, yet DependsOn must make the
            /// loader read First before it.
            /// </summary>
            [Saveable, SaveAsElement, DependsOn("First")]
            public NamedPropertyCollection Second { get { Order.Add("Second"); return m_Second; } }

            [Saveable, SaveAsElement]
            public NamedPropertyCollection First { get { Order.Add("First"); return m_First; } }
        }

        [Fact]
        public void DependsOnLoadsTheOtherPropertyFirst()
        {
            Holder h = new Holder();
            h.Second.Add(new NamedProperty("a", typeof(string), "x"));
            h.First.Add(new NamedProperty("b", typeof(string), "y"));
            XmlElement el = h.GetXmlElement(new XmlDocument());
            // The saved elements follow declaration order, so Second's element comes first in the
            // XML, which is what makes the load order test meaningful.
            Assert.Equal("Second", el.ChildNodes[0].Name);

            Holder loaded = new Holder();
            loaded.LoadFromElement(el);

            // The loaded holder's list must show exactly one read of each property, First before
            // Second; any extra getter call during loading would lengthen the array.
            Assert.Equal(new[] { "First", "Second" }, loaded.Order.ToArray());
            Assert.Equal("x", loaded.Second.GetValue("a"));
        }

        [Fact]
        public void CreatorMakesObjectsFromEncodedTypeNamesOnly()
        {
            // Create takes a full type name passed through XmlConvert.EncodeName, as element names
            // are written. A name that resolves to no type gives null, and so does System.String,
            // a type that exists but is not one the creator makes.
            Assert.IsType<NamedProperty>(AceObjectsCreator.Create(XmlConvert.EncodeName(typeof(NamedProperty).FullName)));
            Assert.Null(AceObjectsCreator.Create("No.Such.Type"));
            Assert.Null(AceObjectsCreator.Create(typeof(string).FullName));
        }

        // The collection events the tab strip and the controls manager rest on: after an insert,
        // after a remove, and a change of an item reported as a change of the collection.
        [Fact]
        public void CollectionEventsFireOnInsertRemoveAndItemChange()
        {
            MziControlTabDataCollection tabs = new MziControlTabDataCollection();
            List<string> events = new List<string>();
            // Each handler records the caption and index at the time of the event, so a caption
            // changed before removal shows in the remove entry.
            tabs.AfterInsert += (s, e) => events.Add("insert " + e.Item.Caption + "@" + e.Index);
            tabs.AfterRemove += (s, e) => events.Add("remove " + e.Item.Caption + "@" + e.Index);
            int changes = 0;
            tabs.PropertyChanged += delegate { changes++; };

            MziControlTabData a = new MziControlTabData("a", null);
            MziControlTabData b = new MziControlTabData("b", null);
            tabs.Add(a);
            // Adding the first tab to an empty collection selects it.
            Assert.Equal(0, tabs.SelectedIndex);
            // Inserting b at 0 moves a to index 1, which is why a's removal is reported as "remove
            // A@1".
            tabs.Insert(0, b);
            int before = changes;
            // A caption change on a contained item must raise exactly one PropertyChanged on the
            // collection.
            a.Caption = "A";
            Assert.Equal(before + 1, changes);
            tabs.Remove(a);
            a.Caption = "again";
            // Clear reports only b, at index 0, because a has already left.
            tabs.Clear();

            Assert.Equal(new[] { "insert a@0", "insert b@0", "remove A@1", "remove b@0" }, events.ToArray());
            // With the collection empty, the selection falls to -1.
            Assert.Equal(-1, tabs.SelectedIndex);
        }

        [Fact]
        public void MenuManagerBuildsTheMenuOfTheObjectFromTheXmlFile()
        {
            // A unique directory per run keeps repeated runs from sharing a menu file. The file is
            // placed under ApplicationData/Menu inside it.
            string runDir = Path.Combine(Path.GetTempPath(), "mzitest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(runDir, "ApplicationData", "Menu"));
            // The Menu's ControlName names the host's class. $Title$ and $Locked$ are replaced by
            // the host's property values, and ! negates one. Text '-' becomes a separator,
            // CopyItem pulls in another component's items, and AutoItem calls a host method that
            // returns generated items.
            File.WriteAllText(Path.Combine(runDir, "ApplicationData", "Menu", "LanralinMenu.xml"),
                "<XmlMenu>" +
                "<Menu ControlName='MenuHost'>" +
                " <Component Name='Shared'><Item Name='copy' Text='Copy' Command='Copy'/></Component>" +
                " <Component Name='Main'>" +
                "  <Item Name='title' Text='Open $Title$' Command='Open(1)' Symbol='F2'/>" +
                "  <Item Name='lock' Text='Lock' Checked='$Locked$' Enabled='!$Locked$'/>" +
                "  <Item Text='-'/>" +
                "  <CopyItem Component='Shared'/>" +
                "  <AutoItem Call='Entries'/>" +
                " </Component>" +
                "</Menu>" +
                "</XmlMenu>");
            // The second argument sets the run directory the menu file is looked up under; finally
            // resets it for the tests that follow.
            AceFile.Instance.Init(null, runDir);
            try
            {
                LanralinMenuManager m = LanralinMenuManager.Instance;
                Assert.True(m.LoadMenus());
                ContextMenuStrip menu = m.GetObjectMenus(new MenuHost(), "Main");
                ToolStripItem[] items = menu.Items.Cast<ToolStripItem>().ToArray();

                // Traced texts: "$Title$" becomes "Report" from MenuHost.Title, the separator is
                // mapped to "" here, "Copy" comes from the Shared component, and "Auto One" is the
                // text entry of the dictionary Entries returns.
                Assert.Equal(new[] { "Open Report", "Lock", "", "Copy", "Auto One" }, items.Select(i => i is ToolStripSeparator ? "" : i.Text).ToArray());
                // Each item keeps its Command string in Tag; for the generated item it is the
                // dictionary's command, "Pick(7)".
                Assert.Equal("Open(1)", items[0].Tag);
                // Locked is true, so Enabled='!$Locked$' evaluates to false.
                Assert.False(items[1].Enabled);
                Assert.Equal("Pick(7)", items[4].Tag);
                string cmd;
                // The Symbol attribute registers F2 as a shortcut for the item's command.
                Assert.True(m.TryGetSymbolCommand("F2", out cmd));
                Assert.Equal("Open(1)", cmd);
                // A component the file does not define yields an empty menu, not null or an
                // exception.
                Assert.Empty(m.GetObjectMenus(new MenuHost(), "Missing").Items);
            }
            finally
            {
                AceFile.Instance.Init(null, AppDomain.CurrentDomain.BaseDirectory);
                Directory.Delete(runDir, true);
            }
        }

        // an X key or button event (XKeyEvent and XButtonEvent share this layout; XEvent is 192 bytes)
        [StructLayout(LayoutKind.Sequential, Size = 192)]
        struct XInputEvent
        {
            /// <summary>
            /// The fields follow X11's XKeyEvent order, with pointer-sized members as IntPtr. Size
            /// = 192 pads the struct to a full XEvent, which is what XSendEvent reads.
            /// </summary>
            public int type; public IntPtr serial; public int send_event; public IntPtr display;
            public IntPtr window, root, subwindow, time; public int x, y, x_root, y_root; public uint state, keycode; public int same_screen;
        }

        /// <summary>
        /// P/Invoke into the X11 client library, so this test needs a running X display.
        /// </summary>
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern int XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XInputEvent e);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        // A menu shown by ShowMenu waits in DoEvents, where Mono's drop-down gets no keys and no click outside it:
        // Escape (keysym ff1b) or a click (button 1) on the window beside it closes it with no command, the click
        // going no further, and Down and Enter choose its item. The X events go to the window as the server's would.
        [Theory]
        [InlineData(new[] { 0xff1b }, "")]
        [InlineData(new[] { 1 }, "")]
        [InlineData(new[] { 0xff54, 0xff0d }, "Open(1)")]
        public void AMenuShownTakesItsKeysAndClosesOnAClickBesideIt(int[] input, string command)
        {
            string runDir = Path.Combine(Path.GetTempPath(), "mzitest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(runDir, "ApplicationData", "Menu"));
            File.WriteAllText(Path.Combine(runDir, "ApplicationData", "Menu", "LanralinMenu.xml"),
                "<XmlMenu><Menu ControlName='MenuHost'><Component Name='Main'>" +
                "<Item Name='open' Text='Open' Command='Open(1)'/></Component></Menu></XmlMenu>");
            AceFile.Instance.Init(null, runDir);
            // A null name opens the display named by the DISPLAY environment variable; this second
            // connection only sends synthetic events.
            IntPtr display = XOpenDisplay(null);
            // The form sits at 0,0 and is 400 by 300, so the event point 300,200 falls inside the
            // form and away from the menu shown at 10,10.
            using (Form form = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 400, 300) })
            using (Timer press = new Timer { Interval = 300 })
            using (Timer giveUp = new Timer { Interval = 5000 })
            {
                LanralinMenuManager m = LanralinMenuManager.Instance;
                int clicks = 0;
                try
                {
                    Assert.True(m.LoadMenus());
                    // Counts clicks that reach the form; a click beside an open menu must be
                    // consumed, so the count stays 0.
                    form.MouseDown += (s, e) => clicks++;
                    form.Show();
                    press.Tick += (s, e) =>
                    {
                        // Stopped first, so the events are sent only once.
                        press.Stop();
                        foreach (int key in input)
                            for (int type = 2; type <= 3; type++)  // KeyPress, KeyRelease; ButtonPress, ButtonRelease two on
                            {
                                // Every event targets the form's window at 300,200 with
                                // same_screen set, the fields the server fills in for real input.
                                XInputEvent ev = new XInputEvent { window = form.Handle, x = 300, y = 200, same_screen = 1 };
                                // Key events use types 2 and 3 (press, release); an input of 1 is
                                // button 1 and shifts them to 4 and 5.
                                ev.type = key == 1 ? type + 2 : type;
                                // For the button, keycode carries the button number 1; for a key,
                                // the keysym is turned into this display's keycode.
                                ev.keycode = key == 1 ? 1u : (uint)XKeysymToKeycode(display, (IntPtr)key);
                                // The mask matches the type: 1<<0 and 1<<1 are KeyPressMask and
                                // KeyReleaseMask, 4<<0 and 4<<1 are ButtonPressMask and
                                // ButtonReleaseMask. For example, a button release is type 3,
                                // giving 4<<1 = 8.
                                XSendEvent(display, form.Handle, false, (IntPtr)(key == 1 ? 4 << (type - 2) : 1 << (type - 2)), ref ev);
                            }
                        // Closing the sending connection flushes the queued events to the server.
                        XCloseDisplay(display);
                    };
                    giveUp.Tick += (s, e) => { giveUp.Stop(); m.CloseOpenedMenu(); };
                    press.Start();
                    giveUp.Start();

                    // ShowMenu blocks until the menu closes and returns the chosen item's command,
                    // or "" when it closes without a choice.
                    Assert.Equal(command, m.ShowMenu(form, new MenuHost(), "Main", new Point(10, 10)));
                    // giveUp still enabled means it never fired, so the sent events closed the
                    // menu, not the 5 s fallback.
                    Assert.True(giveUp.Enabled, "the menu stayed open until closed from outside");
                    Assert.Equal(0, clicks);
                }
                finally
                {
                    AceFile.Instance.Init(null, AppDomain.CurrentDomain.BaseDirectory);
                    Directory.Delete(runDir, true);
                }
            }
        }
    }

    public class ShippedMenusTests
    {
        /// <summary>
        /// Flattens a menu depth-first into command strings: each item's Tag when it is a string,
        /// then the commands of its drop-down items. Items with no string Tag, such as separators,
        /// are dropped.
        /// </summary>
        static string[] Commands(ToolStripItemCollection items)
        {
            return items.Cast<ToolStripItem>().SelectMany(i => new[] { i.Tag as string }
                .Concat(i is ToolStripMenuItem m ? Commands(m.DropDownItems) : new string[0])).Where(c => c != null).ToArray();
        }

        // The client's menus file gives the window framework's objects their menus, under the short type name and the
        // component each one's ShowMenu names, with the commands its MenuClick handles (a part copied from a menu
        // above); a zone's menu copies the zone, through the zone's own MenuClick.
        [Fact]
        public void TheClientsMenusGiveTheFrameworksObjectsTheirCommands()
        {
            using (new ClientApp())
            {
                AceFile.Instance.Init(null, Path.GetDirectoryName(typeof(ShippedMenusTests).Assembly.Location));  // the program's ApplicationData
                LanralinMenuManager m = LanralinMenuManager.Instance;
                // The manager is shared, so finally sets the file name back for the tests that
                // follow.
                m.MenuFileName = "LanralinMenu2.xml";
                try
                {
                    Assert.True(m.LoadMenus());
                    var zones = MziGui.Application.ZoneCollection;
                    // The selected zone is used as host for both the CurrentZone and OtherZone
                    // components.
                    MziZone zone = zones.SelectedZone;
                    string[] current = Commands(m.GetObjectMenus(zone, "CurrentZone").Items);
                    Assert.Contains("RenameZone", current);
                    Assert.Contains("SwitchTo", Commands(m.GetObjectMenus(zone, "OtherZone").Items));
                    Assert.Equal(new[] { "Rename", "Add" }, Commands(m.GetObjectMenus(new MziPageView(), "Main").Items).Take(2));
                    // This overload takes the type name as a string instead of from the object, so
                    // the test class itself can serve as host.
                    Assert.Contains("SplitHorizontal", Commands(m.GetObjectMenus(this, "MziSplitterPanel", "Main").Items));
                    string[] notebook = Commands(m.GetObjectMenus(this, "MziNotebook", "Main").Items);
                    Assert.Contains("NewPage", notebook);
                    Assert.Contains("NewControl(Solvelin.Ace.UI.FastGrid)", notebook);
                    Assert.Contains("zone:RenameZone", notebook);
                    Assert.Contains("FindInGrid", Commands(m.GetObjectMenus(this, "ItemChooser", "Chain").Items));
                    Assert.Contains("CopyZone", current);

                    // PerformMenuClick hands the CopyZone command to the zone's own MenuClick, the
                    // handler passed as the last argument.
                    m.PerformMenuClick("CurrentZone", Point.Empty, "CopyZone", zone.MenuClick);

                    // After the copy the collection holds two zones, the copy at index 1, and the
                    // copy's caption ends with the original's.
                    Assert.Equal(2, zones.Count);
                    Assert.EndsWith(zone.Caption, zones[1].Caption);
                }
                finally
                {
                    m.MenuFileName = "LanralinMenu.xml";
                }
            }
        }
    }

    public class MLRendererTests
    {
        // A caption (right to left, lines centred) leaves the shared typographic format as it was:
        // Mono's text boxes draw their text with it.
        [Fact]
        public void ACaptionLeavesTheSharedTypographicFormatAsItWas()
        {
            using (var bmp = new Bitmap(200, 20))
            using (var g = Graphics.FromImage(bmp))
                new MLRenderer { Input = "כותרת" }.Render(g);
            // Reads the shared format after rendering the right-to-left caption: line alignment
            // must be back to Near and the right-to-left flag must be unset.
            Assert.Equal(StringAlignment.Near, StringFormat.GenericTypographic.LineAlignment);
            Assert.False(StringFormat.GenericTypographic.FormatFlags.HasFlag(StringFormatFlags.DirectionRightToLeft));
        }
    }

    /// <summary>
    /// The host object for the menu tests. Title and Locked fill $Title$ and $Locked$ in item texts
    /// and states, and Entries supplies AutoItem entries, one dictionary per item with name, text
    /// and command keys.
    /// </summary>
    public class MenuHost
    {
        public string Title { get { return "Report"; } }
        public bool Locked { get { return true; } }

        public LanralinAttribsList Entries()
        {
            LanralinAttribsList l = new LanralinAttribsList();
            l.Add(new Dictionary<string, object> { { "name", "one" }, { "text", "Auto One" }, { "command", "Pick(7)" } });
            return l;
        }
    }
}
