/*
 * Keeps the set of extra windows and rebuilds it from XML. Loading first closes and clears every
 * current window, then creates one window for each child element that yields an ExtraWindow.
 * ShowWindows and CloseAndClearAll both walk the list by index and act on each window according to
 * its WindowStatus.
 */
using System;
using System.Xml;
using Lanralin;

namespace Solvelin.Ace.UI;

public class ExtraWindowCollection : AceCollectionWithEvents<ExtraWindow>
{
    public ExtraWindowCollection()
    {
    }

    public override void LoadFromElement(XmlElement xmlElement)
    {
        // Any reload replaces the whole set, so even a null element leaves the collection empty
        // rather than holding stale windows.
        CloseAndClearAll();
        if (xmlElement == null)
            return;
        foreach (XmlNode childNode in xmlElement.ChildNodes)
        {
            // Failures are caught and logged for each child, so one bad element does not stop the
            // rest from loading.
            try
            {
                // Children that are not elements, or that create something other than an
                // ExtraWindow, are skipped without being loaded or added.
                if (SaveableHelper.CreateBareFromElement(childNode as XmlElement) is ExtraWindow extraWindow)
                {
                    extraWindow.LoadFromElement(childNode as XmlElement);
                    Add(extraWindow);
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, string.Format("fail to load ExtraWindow from element. {0}", childNode.Name));
            }
        }
    }

    protected override void InsertItem(int index, ExtraWindow item)
    {
        base.InsertItem(index, item);
    }

    public void ShowWindows()
    {
        for (var index = 0; index < Count; ++index)
        {
            var window = this[index];
            // Only windows in the Ready status are shown; windows in any other status are left as
            // they are.
            if (window.WindowStatus == ExtraWindow.Status.Ready)
                window.Show();
        }
    }

    public void CloseAndClearAll()
    {
        for (var index = 0; index < Count; ++index)
        {
            var window = this[index];
            // Windows that are already Disposed are skipped, and the others have their Owner
            // cleared before they are force-closed.
            if (window.WindowStatus != ExtraWindow.Status.Disposed)
            {
                window.Owner = null;
                window.ForceClose();
            }
        }

        // The list is emptied whether or not any window needed closing.
        Clear();
    }
}
