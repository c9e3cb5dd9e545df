/*
 * Base form for application bars that turns menu items into commands and hands them to
 * MziGui.Application. OnStartMenuClick splits a menu item's Tag into a command name and a
 * parenthesised parameter and passes both to MenuClick. MenuClick offers them first to the
 * application's own MenuClick, then tries a fixed list of command names, and finally forwards
 * anything else to MenuCommand. The other public members are thin pass-throughs to the same
 * application object. The virtual members give defaults for the screen id, XML persistence and
 * status display, which derived bars can override.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using Lanralin;
using System.Text.RegularExpressions;

namespace Solvelin.Ace.UI
{
    public abstract class XMziBar : Form
    {
        /// <summary>
        /// Give a screen id to the zone. This id will be used when switching between screen
        /// </summary>
        /// <returns></returns>
        public virtual int GetScreenId()
        {
            // Returns zero unless a derived bar overrides it.
            return 0;
        }

        public virtual XmlElement GetXmlElement(XmlDocument doc)
        {
            // Null means the base bar writes nothing; LoadFromElement below likewise reads
            // nothing.
            return null;
        }

        public virtual void LoadFromElement(XmlElement el)
        {
        }


        protected virtual void OnStartMenuClick(object sender, EventArgs e )
        {
            ToolStripMenuItem b = sender as ToolStripMenuItem;
            // Tag contains command
            string cmd = "";
            // Only a menu item carrying a Tag produces a command; any other sender is ignored.
            if (b == null || b.Tag == null)
            {
                return;
            }
            cmd = b.Tag.ToString();
            string parm = "";
            // The greedy pattern spans from the first opening to the last closing parenthesis. Tag
            // "skinid(3)" gives cmd "skinid" and parm "3", Tag "Foo( a )(b)" gives parm "a )(b"
            // after trimming, and a Tag without parentheses leaves parm empty.
            Match m = Regex.Match(cmd, @"\((.*)\)");
            if (m.Success)
            {
                parm = m.Groups[1].Value.Trim();
                string all = m.Groups[0].Value;
                // Replace removes every occurrence of the matched text from the command, not only
                // the first.
                cmd = cmd.Replace(all, "");
            }
            // Commands raised by this handler always carry the component name "AceButton".
            MenuClick("AceButton", cmd, parm);
        }

        /// <summary>
        /// App menu entry point
        /// </summary>
        /// <param name="cmd"></param>
        public virtual void MenuClick(string component, string cmd, string parm)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return;
            }
            
            // A true result means the application consumed the command, so none of the cases below
            // run.
            if (MziGui.Application.MenuClick(component, cmd, parm))
            {
                return;
            }
            
            // Case labels match exactly and case-sensitively; any name not listed reaches the
            // default branch.
            switch (cmd)
            {
                case "Style":
                    MziGui.Application.ShowStyleDialog(this);
                    break;
                case "StyleCR":
                    MziGui.Application.ShowColorRefDialog(this);
                    break;
                case "Properties":
                    MziGui.Application.ShowPropertiesForObject(this);
                    break;
                case "NewZone":
                    MziGui.Application.NewZone();
                    break;
                case "ShowAboutForm":
                    MziGui.Application.ShowAboutForm();
                    break;
                case "ShowMaintenanceForm":
                    MziGui.Application.ShowMaintenanceForm();
                    break;
                case "SaveLayout":
                    MziGui.Application.SaveLayout(false, null);
                    break;
                case "SaveLayoutAs":
                    MziGui.Application.SaveLayoutAs(false);
                    break;
                case "SaveCurrentZone":
                    MziGui.Application.SaveCurrentZone();
                    break;
                case "LoadSingleZone":
                    MziGui.Application.LoadSingleZone(null);
                    break;
                case "LoadLayoutFromFile":
                    MziGui.Application.LoadLayoutFromFile();
                    break;
                case "LoadEmptyLayout":
                    MziGui.Application.LoadEmptyLayout();
                    break;
                case "SendLayout":
                    MziGui.Application.SendLayout();
                    break;
                case "AdjustLayoutToScreen":
                    MziGui.Application.AdjustLayoutToScreen(false);
                    break;
                case "OpenApplicationDataFolder":
                    MziGui.Application.OpenApplicationDataFolder();
                    break;
                case "OpenProgramFolder":
                    MziGui.Application.OpenProgramFolder();
                    break;
                case "ShowAceOptions":
                    MziGui.Application.ShowPropertiesForObject(MziGui.Application.Options);
                    break;
                case "ProviderCommand":
                    // Without a parameter this command does nothing.
                    if (!string.IsNullOrEmpty(parm))
                    {
                        MziGui.Application.ProviderCommand(parm);
                    }
                    break;
                case "ProviderCommandXDataReload":
                    MziGui.Application.ProviderCommand("XDataLoad");
                    break;
                case "OpenConnectionStringDialogHist":
                    MziGui.Application.OpenConnectionStringDialog("hist");
                    break;
                case "OpenConnectionStringDialogRss":
                    MziGui.Application.OpenConnectionStringDialog("rsshttp");
                    break;
                case "OpenConnectionStringDialogPoz":
                    MziGui.Application.OpenConnectionStringDialog("poz");
                    break;
                case "InstallExcelAddin":
                    MziGui.Application.InstallExcelAddin();
                    break;
                case "FreeMemory":
                    MziGui.Application.FreeMemory();
                    break;
                case "AnnoyingWindows":
                    MziGui.Application.AnnoyingWindows();
                    break;
                case "skinid":
                    // The parameter must parse as an int, so "skinid(2)" switches to skin 2.
                    // Otherwise the AceException propagates out of MenuClick and, on the menu
                    // path, out of the click handler, which has no catch.
                    int id = 0;
                    if (!int.TryParse(parm, out id))
                    {
                        throw new AceException("MziBar: invalid menu for Skin");
                    }
                    MziGui.Application.SwitchSkin(id);
                    break;
                case "skinimagesid":
                    int idSkinImgs = 0;
                    if (!int.TryParse(parm, out idSkinImgs))
                    {
                        throw new AceException("MziBar: invalid menu for Skin Images");
                    }
                    MziGui.Application.SwitchSkinImages(idSkinImgs);
                    break;
                case "getzone":
                    int idZone = 0;
                    if (!int.TryParse(parm, out idZone))
                    {
                        throw new AceException("MziBar: invalid menu for Zone");
                    }
                    // An index past the end of the zone collection is ignored by
                    // SelectZoneAtIndex.
                    SelectZoneAtIndex(idZone);
                    break;
                case "Exit":
                    MziGui.Application.Exit();
                    break;
                default:
                    // Unlisted commands go to the application together with this bar as their
                    // source.
                    MziGui.Application.MenuCommand(this, cmd, parm);
                    break;
            }
        }

        /// <summary>
        /// Menu lists, properties and permissions are all looked up by the application; this bar
        /// only forwards the string key.
        /// </summary>
        public LanralinAttribsList GetAppMenu(string parm)
        {
            return MziGui.Application.GetMenu(parm);
        }

        public object GetAppProperty(string prop)
        {
            return MziGui.Application.GetProperty(prop);
        }

        public bool AllowPermission(string p)
        {
            return MziGui.Application.AllowPermission(p);
        }

        public LanralinAttribsList GetSkinsMenu()
        {
            return MziGui.Application.GetSkinsMenuInfo();
        }

        public LanralinAttribsList GetSkinImagesMenu()
        {
            return MziGui.Application.GetSkinImagesMenuInfo();
        }

        public bool AnySkin
        {
            get
            {
                // Each read asks the application for a fresh skins list just to test whether it
                // has entries.
                return GetSkinsMenu().Count > 0;
            }
        }

        /// <summary>
        /// Show a zone at given idx
        /// </summary>
        /// <param name="idx"></param>
        private void SelectZoneAtIndex(int idx)
        {
            // With three zones, an idx of 3 or more returns here without changing the zone.
            if (MziGui.Application.ZoneCollection == null || MziGui.Application.ZoneCollection.Count <= idx)
            {
                return;
            }
            MziGui.Application.ZoneCollection.InternalSetZone(MziGui.Application.ZoneCollection[idx]);
        }



        /// <summary>
        /// Callback for gui status updates (status bar)
        /// </summary>
        /// <returns></returns>
        public virtual string StatusIconName { get { return null; } }
        /// <summary>
        /// The base defaults are a null icon name, empty status text and an "Unknown" status;
        /// derived bars override them to report their own state.
        /// </summary>
        public virtual string StatusText { get { return ""; } }
        public virtual string Status { get { return "Unknown"; } }
    }
}
