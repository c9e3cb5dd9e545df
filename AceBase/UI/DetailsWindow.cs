/*
 * Opens a details view for an item, or brings forward one that is already open. The view is either
 * a floating article in a mesh or the content of a given splitter panel. One lazily created
 * instance loads a per-user map from view type to template file name a single time. Show and
 * ShowInPanel take their template from that map and fall back to Stock.template. Show first
 * searches the selected zone and the caller's page for a window already showing the item.
 * Otherwise it opens the template, marks it as details, cascades it away from other details
 * windows and gives the item to every real-time control inside it.
 */
using Lanralin;
using Lanralin.Core;
using CoreClient = Lanralin.CoreClient;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace Solvelin.Ace.UI
{
    public class DetailsWindow
    {
        /// <summary>
        /// Maps view type to template file name. It is static and is filled by the first
        /// constructor call only. An empty map from a failed load is still non-null, so it is never
        /// reloaded.
        /// </summary>
        static Dictionary<string, string> m_DetailsFiles;
        protected static DetailsWindow m_DetailsWindow = null;

        private DetailsWindow()
        {
            if (m_DetailsFiles == null)
            {
                m_DetailsFiles = LoadDetailsFiles("DetailsFiles.ace");
            }
        }

        /// <summary>
        /// Reads the current user's XML file and takes every DetailsFiles/File element's ViewType
        /// and FileName attributes. A file that can't be read, or that has no such nodes, gives an
        /// empty map. A missing attribute reads as an empty string, and a repeated ViewType keeps
        /// the last FileName, because the indexer overwrites.
        /// </summary>
        static Dictionary<string, string> LoadDetailsFiles(string fileName)
        {
            var detailsFiles = new Dictionary<string, string>();
            var xDoc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile(CoreClient.CoreClient.Instance.UserId, xDoc, fileName))
                return detailsFiles;
            var fileList = xDoc.SelectNodes("DetailsFiles/File");
            if (fileList == null)
                return detailsFiles;
            foreach (var fileNode in fileList)
            {
                if (!(fileNode is XmlElement xElement)) continue;
                detailsFiles[xElement.GetAttribute("ViewType")] = xElement.GetAttribute("FileName");
            }
            return detailsFiles;
        }

        /// <summary>
        /// Created on first access. That first creation also loads the template map.
        /// </summary>
        public static DetailsWindow Instance
        {
            get
            {
                if (m_DetailsWindow == null)
                {
                    m_DetailsWindow = new DetailsWindow();
                }

                return m_DetailsWindow;
            }
        }


        /// <summary>
        /// Returns true when a matching window was brought forward or a new article was opened and
        /// filled, and false at any failed step. The Instrumentless type skips the item and control
        /// checks and the search for an open window, so each such call opens a new article, and
        /// item may be null.
        /// </summary>
        public bool Show(Control control, Item item, DetailsWindowType type, bool alt = false)
        {
            var isInstrumentless = (type == DetailsWindowType.Instrumentless);
            if (!isInstrumentless)
            {
                if (item == null || string.IsNullOrEmpty(item.Symbol) || control == null)
                    return false;
            }
            // The resolved name is used only as a test. An item whose name can't be found opens
            // nothing.
            string instrumentName = null;
            if (!isInstrumentless)
            {
                if (item is ItemInfo info)
                {
                    instrumentName = info.Name;
                }
                else
                {
                    instrumentName = CoreClient.CoreClient.Instance.GetItemName(item.Symbol);
                }
                if (instrumentName == null)
                {
                    return false;
                }
            }

            var zone = AceBase.Application.ZoneCollection.SelectedZone;
            // Reuse wins: a matching window is only brought forward, and no template is opened.
            if (FindOpenDetailsWindow(control, item, type, zone))
            {
                return true;
            }

            // The null-conditional covers the null item an Instrumentless call may pass. An
            // unmapped or null view type gets Stock.template.
            if (item?.ViewType == null || !m_DetailsFiles.TryGetValue(item.ViewType, out string fileName))
            {
                fileName = "Stock.template";
            }

            // With alt set, the template name is extended through the rx expression, whose pattern
            // captures the final dot and extension of the name.
            if (alt)
            {
                fileName += (rx)@"(\.\w*$)" / "_alt$1";
            }

            // For a notebook control, the mesh of its selected page replaces the one found for the
            // control itself.
            var mesh = MziMesh.GetMesh(control);
            if (control is MziNotebook win)
            {
                mesh = win.PageViewCollection[win.SelectedIndex].MziMesh;
            }
            if (mesh == null)
            {
                Logger.WriteVerbose("Details Window: No mesh for control");
                return false;
            }

            // Stops here when the mesh allows no more frame windows, so nothing is opened.
            if (!mesh.IsFrameWindowsAllowed)
            {
                Logger.WriteVerbose("Details Window: Too many open floating articles");
                return false;
            }

            var article = mesh.OpenDetailsArticle(fileName);
            if (article == null)
            {
                AceLogger.WriteError("Details Window: failed to open details file {0}", fileName);
                return false;
            }
            // IsDetails is the flag that FindOpenDetailsWindow and FindVacantLocation check.
            // Without it the article would not be reused later and would not be cascaded around.
            article.IsDetails = true;
            SetDetailsWindowPos(mesh, article);

            if (!(article.MziSplitterPanel.Control is MziArticle aceArticle))
            {
                Logger.WriteWarning("Details Window: could not find an article in the floating article?!  file={0} item={1}", fileName, item?.FullSymbol);
                return false;
            }
            // Controls that are already active swap their item at once. Inactive ones keep it
            // pending, so they pick it up when they activate.
            foreach (var view in aceArticle.ControlViewCollection)
            {
                if (!(view.MziControl is AceRTControlBase aceControl)) continue;
                if (item != null)
                {
                    if (aceControl.ActiveStatus)
                    {
                        aceControl.ReplaceActiveItem(item);
                    }
                    else
                    {
                        aceControl.SetPendingItem(item);
                    }
                }
            }
            // Runs after every control has its item, so the forced update covers the new items.
            // The z-order is then adjusted after the article is raised.
            CoreClient.CoreClient.Instance.ForceClustersUpdatesNow(true);
            article.BringToFront();
            mesh.AssureZOrder();
            return true;
        }

        /// <summary>
        /// Shares Show's checks and template choice but has no Instrumentless case, no reuse of
        /// open windows and no positioning. The template is loaded into the given panel, and false
        /// is returned if loading fails or the panel holds no article.
        /// </summary>
        public bool ShowInPanel(MziSplitterPanel panel, Item item, bool alt = false)
        {
            if (item == null || string.IsNullOrEmpty(item.Symbol) || panel == null)
                return false;
            string instrumentName = null;
            if (item is ItemInfo info)
            {
                instrumentName = info.Name;
            }
            else
            {
                instrumentName = CoreClient.CoreClient.Instance.GetItemName(item.Symbol);
            }
            if (instrumentName == null)
            {
                return false;
            }

            if (item.ViewType == null || !m_DetailsFiles.TryGetValue(item.ViewType, out string fileName))
            {
                fileName = "Stock.template";
            }
            if (alt)
            {
                fileName += (rx)@"(\.\w*$)" / "_alt$1";
            }

            // The template is looked up under Templates/Details.
            if (!panel.LoadArticleFromFile(fileName, "Templates/Details"))
            {
                return false;
            }

            if (!(panel.Control is MziArticle aceArticle))
            {
                return false;
            }

            foreach (var view in aceArticle.ControlViewCollection)
            {
                if (!(view.MziControl is AceRTControlBase aceControl)) continue;
                if (item != null)
                {
                    if (aceControl.ActiveStatus)
                    {
                        aceControl.ReplaceActiveItem(item);
                    }
                    else
                    {
                        aceControl.SetPendingItem(item);
                    }
                }
            }
            CoreClient.CoreClient.Instance.ForceClustersUpdatesNow(true);
            return true;
        }

        /// <summary>
        /// Centres the window in the mesh, clamping at 0, then cascades. Example: a 1000x800 mesh
        /// and a 400x300 window give (300,250). A 1200-wide window in that mesh gives x = 0, which
        /// FindVacantLocation rejects in both directions, so the window lands at the clamped
        /// centre.
        /// </summary>
        void SetDetailsWindowPos(MziMesh mesh, MziFrameWin win)
        {
            var cascX = (mesh.Width - win.Width) / 2;
            var cascY = (mesh.Height - win.Height) / 2;
            if (cascX < 0)
            {
                cascX = 0;
            }
            if (cascY < 0)
            {
                cascY = 0;
            }

            var desired = new Point(cascX, cascY);
            // Tries cascading rightwards first, then leftwards, and keeps the centre if neither
            // fits.
            var location = FindVacantLocation(mesh, desired, 1);
            if (location.IsEmpty)
            {
                location = FindVacantLocation(mesh, desired, -1);
            }
            if (location.IsEmpty)
            {
                location = desired;
            }
            win.Location = location;
        }

        /// <summary>
        /// Checks the zone's notebook windows of the same details type and item first, then
        /// floating details articles in the mesh of the control's page. The first match is brought
        /// forward and true is returned. The Instrumentless check makes the repeated test inside
        /// the loop unreachable.
        /// </summary>
        private static bool FindOpenDetailsWindow(Control control, Item item, DetailsWindowType type, MziZone zone)
        {
            if (type == DetailsWindowType.Instrumentless)
                return false;

            foreach (var winView in zone.WindowViewCollection)
            {
                var wwin = winView.MziNotebook;
                if (wwin?.DetailsType == type)
                {
                    if (type == DetailsWindowType.Instrumentless || item.Equals(wwin.Item))
                    {
                        Logger.WriteVerbose($"Details Window: Found existing window {wwin.Caption} ({wwin.Item}) type={type}");
                        wwin.BringToFront();
                        return true;
                    }
                }
            }

            // A floating article matches on its selected control's active item.
            var page = MziPage.GetPage(control);
            if (page?.MziMesh != null)
            {
                foreach (var win in page.MziMesh.AceFrameWinCollection)
                {
                    if (!win.IsDetails)
                        continue;
                    if (!((win.MziSplitterPanel.Control as MziArticle).GetSelectedControl() is AceRTControlBase ctrl)) continue;
                    var itemA = ctrl.GetActiveItem();
                    // && binds tighter than ||. It matches when the items are equal, or when the
                    // symbols are the same, the shown item has no context, and the requested
                    // item's context equals the control's.
                    if (!(item.Equals(itemA) || item.SameSymbol(itemA) && itemA.Context == null && item.Context != null && item.Context.Equals(ctrl.Context)))
                        continue;
                    Logger.WriteVerbose($"Details Window: Found existing floating article {win.Caption} in page {page.Caption} ({itemA})");
                    win.BringToFrontGently();
                    return true;
                }
            }
            return false;
        }

        public bool Show(Control control, Item item, bool alt)
        {
            return Show(control, item, DetailsWindowType.Instrument, alt);
        }

        /// <summary>
        /// Walks every page of the notebook and every splitter panel inside a frame window in that
        /// page's mesh. It replaces the active item of each real-time control there, active or not.
        /// Pages without a page object and articles with no controls are skipped.
        /// </summary>
        void SetItemToAllControls(MziNotebook w, Item item)
        {
            foreach (var p in w.PageViewCollection)
            {
                var page = p.MziPage;
                if (page == null)
                    continue;

                var enmr = page.MziMesh.GetEnumerator();
                while (enmr.MoveNext())
                {
                    if (!(enmr.Current is MziSplitterPanel spnl) || !spnl.IsInFrameWin)
                        continue;

                    if (!(spnl.Control is MziArticle art) || art.ControlViewCollection.Count == 0) continue;
                    foreach (var controlView in art.ControlViewCollection)
                    {
                        if (controlView.MziControl is AceRTControlBase aceCnt)
                        {
                            aceCnt.ReplaceActiveItem(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first window view in the zone whose notebook has the same details type and
        /// value as the given view's notebook, or null.
        /// </summary>
        MziNotebookView FindOpenDetailsWindow(MziZone zone, MziNotebookView aceWindowView)
        {
            foreach (var winView in zone.WindowViewCollection)
            {
                var win = winView.MziNotebook;
                if (!SameDetailsWindow(win, aceWindowView.MziNotebook)) continue;
                return winView;
            }
            return null;
        }

        /// <summary>
        /// Near means both offsets are strictly below the cascade steps. Example: steps of 20 and
        /// 20 make (300,250) and (319,269) near, but (300,250) and (320,250) not near.
        /// </summary>
        bool IsNear(Point p1, Point p2)
        {
            if (System.Math.Abs(p1.X - p2.X) < AceBase.Application.Options.XCascade && System.Math.Abs(p1.Y - p2.Y) < AceBase.Application.Options.YCascade)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns Point.Empty when the point falls outside the margins (30 on the left, right and
        /// top, 50 at the bottom). Because x &lt; 30 is rejected, a real result is never (0,0), so
        /// IsEmpty means failure. Example with steps of 20: (300,250) near a details window moves
        /// to (320,270) in direction 1, then is tested again.
        /// </summary>
        Point FindVacantLocation(MziMesh mesh, Point desired, int direction)
        {
            var loc = desired;
            if (loc.X > mesh.Width - 30)
            {
                return Point.Empty;
            }

            if (loc.X < 30)
            {
                return Point.Empty;
            }

            if (loc.Y < 30)
            {
                return Point.Empty;
            }

            if (loc.Y > mesh.Height - 50)
            {
                return Point.Empty;
            }

            foreach (var child in mesh.Controls)
            {
                // The first near details window triggers one shift and a recursive re-check
                // against all windows. The loop then stops.
                if (!(child is MziFrameWin win) || !win.IsDetails || !IsNear(win.Location, desired)) continue;
                loc.X = loc.X + direction * AceBase.Application.Options.XCascade;
                loc.Y = loc.Y + AceBase.Application.Options.YCascade;
                loc = FindVacantLocation(mesh, loc, direction);
                break;
            }
            return loc;
        }

        /// <summary>
        /// Equal details type and equal details value mean the same window.
        /// </summary>
        bool SameDetailsWindow(MziNotebook win, MziNotebook aceWindow)
        {
            return win.DetailsType == aceWindow.DetailsType && win.DetailsValue == aceWindow.DetailsValue;
        }
    }
}
