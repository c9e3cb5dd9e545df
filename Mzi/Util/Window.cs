/*
 * Helpers for multi-monitor placement and control trees: find which screen a form or point is on
 * by index into Screen.AllScreens, and find a control's nearest ancestor of a given type.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Lanralin;

namespace Solvelin.Ace.Util
{
    public static class Window
    {
        public static int GetScreenId(Form form)
        {
            Screen[] screens = Screen.AllScreens;

            // A single screen gives 0 without computing any overlap.
            if (screens.Length == 1)
                return 0;

            Screen myScreen = screens[0];
            int maxId = 0;

            // Picks the screen with the largest overlap area. Ties keep the lower index, and a
            // form that overlaps no screen gives 0.
            int maxIntersect = GetIntersectionArea(form.Bounds, myScreen.Bounds);

            for (int i = 1; i < screens.Length; i++)
            {
                int intersect = GetIntersectionArea(form.Bounds, screens[i].Bounds);
                if (intersect > maxIntersect)
                {
                    maxId = i;
                    maxIntersect = intersect;
                }
            }
            return maxId;
        }

        public static int GetScreenId(this Point pt)
        {
            Screen[] screens = Screen.AllScreens;
            
            for (int i = 0; i < screens.Length; i++)
            {
                if (screens[i].Bounds.Contains(pt))
                    return i;
            }
            // -1 when the point lies on no screen.
            return -1;
        }

        private static int GetIntersectionArea(Rectangle a, Rectangle b)
        {
            Rectangle c = Rectangle.Intersect(a, b);
            // Disjoint rectangles intersect to an empty rectangle, giving area 0.
            return (c.Width * c.Height);
        }
        /// <summary>
        /// Searches upward starting at the parent, so c itself is never returned even when it is a
        /// T; null input gives null.
        /// </summary>
        public static T GetParent<T>(this Control c) where T : Control
        {
            if (c == null)
                return null;

            for (Control parent = c.Parent; parent != null; parent = parent.Parent)
            {
                T res = parent as T;
                if (res != null)
                    return res;
            }
            return null;
        }
    }
}
