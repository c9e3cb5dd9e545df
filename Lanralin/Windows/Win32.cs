/*
 * Declares the Win32 structures and native functions used through P/Invoke: screen capture (window
 * device contexts, compatible bitmaps and BitBlt), checking a file's signature with
 * WinVerifyTrust, and editing a window's system menu. Each struct uses sequential layout, so its
 * fields must stay in the native order for marshalling to work.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanralin.Windows
{
    /// <summary>
    /// Declarations of the Windows API calls the library makes.
    /// </summary>
    public static class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            /// <summary>
            /// Left/top/right/bottom are edge coordinates, not a width and height.
            /// </summary>
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Must hold the struct's marshalled size before the call.
            /// </summary>
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINTRUST_DATA
        {
            /// <summary>
            /// The size of this struct, which must be set before calling WinVerifyTrust; its fields
            /// must keep the native order.
            /// </summary>
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            /// <summary>
            /// With dwUnionChoice choosing a file, this points to a WINTRUST_FILE_INFO in unmanaged
            /// memory, which must stay allocated through the call.
            /// </summary>
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Returns 0 when the file's signature is trusted under the policy named by pgActionID,
        /// otherwise an error code.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        public enum TernaryRasterOperations
        {
            /// <summary>
            /// Passed as BitBlt's dwRop (cast to int) to copy the source pixels straight to the
            /// destination.
            /// </summary>
            SRCCOPY = 0x00CC0020,
        }

        /// <summary>
        /// GetSystemMetrics indices for the rectangle that spans all monitors; the X and Y origin
        /// can be negative when a monitor lies left of or above the primary one.
        /// </summary>
        public const int SM_XVIRTUALSCREEN = 76;
        public const int SM_YVIRTUALSCREEN = 77;
        public const int SM_CXVIRTUALSCREEN = 78;
        public const int SM_CYVIRTUALSCREEN = 79;

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// A DC from GetWindowDC must be released with ReleaseDC and the same window handle.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, int gaFlags);

        /// <summary>
        /// With bRevert false it returns the menu to edit; true restores the default menu.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetSystemMenu(int hWnd, bool bRevert);

        /// <summary>
        /// Whether nPosition is a command id or a position depends on wFlags.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int RemoveMenu(int hMenu, int nPosition, int wFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int AppendMenu(int hMenu, int wFlags, int wIDNewItem, string lpNewItem);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hDC);

        /// <summary>
        /// Objects from CreateCompatibleBitmap must be selected out of their DC before being
        /// deleted, and the DC freed with DeleteDC.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
