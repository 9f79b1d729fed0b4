/*
 * Remembers a WPF window's position and size between runs. Setting the attached
 * PersistWindowPlacementCategory property to a non-empty string on a Window hooks two handlers. On
 * SourceInitialized, once the native handle exists, one handler reads a WINDOWPLACEMENT from
 * user-scoped settings keyed by that string and applies it through SetWindowPlacement. On Closing,
 * the other reads the current placement with GetWindowPlacement, saves it under the same key and
 * detaches both handlers. Windows using different category strings keep separate saved placements.
 */
namespace FenreNex.Plugin
{
    using System;
    using System.Configuration;
    using System.Windows;
    using System.Windows.Interop;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Mirrors the native RECT as four edge coordinates, so a width is Right minus Left rather than
    /// a stored size.
    /// </summary>
    [Serializable]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }
    }

    /// <summary>
    /// Mirrors the native POINT used for the minimized and maximized positions.
    /// </summary>
    [Serializable]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The native WINDOWPLACEMENT of Get/SetWindowPlacement, in its field order; serializable so
    /// that the settings can store it.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT ptMinPosition;
        public POINT ptMaxPosition;
        public RECT rcNormalPosition;
    }

    public static class Behaviours
    {
        // WinUser.h defined constants
        public const Int32 SW_SHOWNORMAL = 1;
        public const Int32 SW_SHOWMINIMIZED = 2;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
                
        #region PersistWindowPlacementCategory

        /// <summary>
        /// The default is the empty string, which the change callback ignores, so only an explicit
        /// non-empty value turns persistence on.
        /// </summary>
        public static readonly DependencyProperty PersistWindowPlacementCategoryProperty =
            DependencyProperty.RegisterAttached(
            "PersistWindowPlacementCategory", typeof(String), typeof(Behaviours),
            new UIPropertyMetadata(String.Empty, OnPersistWindowPlacementCategoryInvalidated));

        public static String GetPersistWindowPlacementCategory(DependencyObject obj)
        {
            return (String)obj.GetValue(PersistWindowPlacementCategoryProperty);
        }

        public static void SetPersistWindowPlacementCategory(DependencyObject obj, String value)
        {
            obj.SetValue(PersistWindowPlacementCategoryProperty, value);
        }

        private static void OnPersistWindowPlacementCategoryInvalidated(
        DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var wnd = dependencyObject as Window;
            // Targets that are not a Window, and null or empty categories, attach nothing.
            if (wnd == null ||
            String.IsNullOrEmpty(e.NewValue as String))
            {
                return;
            }

            wnd.Closing += WindowClosing;
            wnd.SourceInitialized += LoadWindowState;
        }

        private static void WindowClosing(object sender, CancelEventArgs e)
        {
            var wnd = sender as Window;
            SaveWindowState(wnd);

            wnd.Closing -= WindowClosing;
            wnd.SourceInitialized -= LoadWindowState;
        }

        private static void LoadWindowState(object sender, EventArgs e)
        {
            var wnd = sender as Window;
            var settings = GetSettings(wnd);
            // Reload rereads the stored values so that a placement saved by an earlier window with
            // this category is seen.
            settings.Reload();
            
            // This is null when nothing has been saved for this category yet, and the window then
            // keeps its default placement.
            if (settings.WindowPlacement == null)
            {
                return;
            }

            try
            {
                WINDOWPLACEMENT wp = settings.WindowPlacement.Value;
                // The stored length and flags are overwritten rather than reused: length must
                // equal the structure size for the call, and zero clears any placement flags that
                // were stored.
                wp.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                wp.flags = 0;
                // A window saved while minimized reopens in its normal state, so a stored showCmd
                // of 2 becomes 1 and any other value is kept.
                wp.showCmd = (wp.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : wp.showCmd);

                // SourceInitialized is raised after the handle exists and before the window is
                // shown, so the placement applies before the window becomes visible.
                IntPtr hwnd = new WindowInteropHelper(wnd).Handle;
                
                SetWindowPlacement(hwnd, ref wp);
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        private static void SaveWindowState(Window window)
        {
            // GetWindowPlacement too requires length to hold the structure size.
            WINDOWPLACEMENT wp = new WINDOWPLACEMENT();
            wp.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
            IntPtr hwnd = new WindowInteropHelper(window).Handle;

            GetWindowPlacement(hwnd, ref wp);
            
            var settings = GetSettings(window);
            settings.WindowPlacement = wp;
            settings.Save();
        }

        /// <summary>
        /// A fresh settings object is created on each call, keyed by the window's category, so the
        /// same category maps to the same stored WindowPlacement entry.
        /// </summary>
        private static WindowApplicationSettings GetSettings(Window window)
        {
            return new WindowApplicationSettings(
            GetPersistWindowPlacementCategory(window));
        }

        /// <summary>
        /// The settings key is the category string, which lets several windows use one
        /// WindowPlacement property name without overwriting each other.
        /// </summary>
        private class WindowApplicationSettings : ApplicationSettingsBase
        {
            public WindowApplicationSettings(String attributeName)
                : base(attributeName)
            {
            }

            [UserScopedSettingAttribute()]
            public WINDOWPLACEMENT? WindowPlacement
            {
                get
                {
                    // The null check avoids unboxing a missing value; a stored value is unboxed to
                    // the nullable struct.
                    return (this["WindowPlacement"] == null) ?
                    null : (WINDOWPLACEMENT?)this["WindowPlacement"];
                }

                set
                {
                    this["WindowPlacement"] = value;
                }
            }
        }
        #endregion
    }
}
