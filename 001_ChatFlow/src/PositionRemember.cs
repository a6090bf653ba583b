/*
 * Restores a WPF window's size, position and maximized state from a cache entry keyed by the
 * window's Name, and stores them again when the window closes. Remember reads the entry, replaces
 * unusable stored sizes with defaults, places the window and hooks Loaded and Closed. On Loaded, a
 * window whose top-left corner lies outside every screen's working area is moved to 0,0. On
 * Closed, the entry is updated and Settings.Save is called.
 */
using System;
using System.Linq;
using System.Windows;

namespace ChatFlow
{
    internal static class PositionRemember
    {
        public static void Remember(Window w, double minWidth, double minHeight, double defaultWidth, double defaultHeight, bool showAndFocus)
        {
            try
            {
                //this function must be called while loading window, after InitializeComponent()
                if (w == null)
                    return;
                // The Name is the cache key, so an unnamed window gets no restore and no saving.
                if (String.IsNullOrEmpty(w.Name))
                    return;

                w.Loaded += w_Loaded;
                WindowPositionDataCache lastData = WindowPositionDataCache.Find(w.Name);

                w.MinWidth = minWidth;
                w.MinHeight = minHeight;

                // A missing, NaN or too-small stored width falls back to the default; for example,
                // a stored 300 with minWidth 400 becomes defaultWidth.
                if (lastData.Width == null || lastData.Width < minWidth || double.IsNaN(lastData.Width.Value))
                    lastData.Width = defaultWidth;

                if (lastData.Height == null || lastData.Height < minHeight || double.IsNaN(lastData.Height.Value))
                    lastData.Height = defaultHeight;

                // A stored location takes effect only with Manual startup; without one the window
                // is centered.
                if (lastData.Location != null)
                {
                    w.WindowStartupLocation = WindowStartupLocation.Manual;
                    w.Left = lastData.Location.Value.X;
                    w.Top = lastData.Location.Value.Y;
                }
                else
                {
                    w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                w.Width = lastData.Width.Value;
                w.Height = lastData.Height.Value;

                if (showAndFocus)
                {
                    w.Show();
                    w.Focus();
                }

                // The window is maximized after the normal Width and Height are set, so
                // un-maximizing returns it to the stored normal bounds.
                if (lastData.Maximized == true)
                    w.WindowState = WindowState.Maximized;

                if (w.WindowState == WindowState.Minimized)
                    w.WindowState = WindowState.Normal;

                // Closed is hooked last, so if an earlier step throws, the catch block shows the
                // window with defaults and nothing is saved on close.
                w.Closed += w_Closed;
            }
            catch
            {
                //last chance
                //just simple show window with default size and position - nothing complicated
                w.Width = defaultWidth;
                w.Height = defaultHeight;
                w.MinWidth = minWidth;
                w.MinHeight = minHeight;
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                w.Show();
            }
        }

        private static void w_Loaded(object sender, RoutedEventArgs e)
        {
            Window w = sender as Window;

            // Only the top-left corner is tested, after truncation to int; a Left of -5.7 is
            // checked as -5.
            if (w != null && !IsOnScreen(w.Left, w.Top))
            {
                w.Left = 0;
                w.Top = 0;
            }
        }

        private static bool IsOnScreen(double x, double y)
        {
            var screens = System.Windows.Forms.Screen.AllScreens;

            foreach (var screen in screens)
            {
                if (screen.WorkingArea.Contains(new System.Drawing.Point((int)x, (int)y)))
                    return true;
            }
            return false;
        }

        private static void w_Closed(object sender, EventArgs e)
        {
            Window w = sender as Window;
            if (w == null)
                return;

            //always read Cache before update of properties
            //sometimes the process is killed (the OS session is logged out) and resources should be retained
            WindowPositionDataCache lastData = WindowPositionDataCache.Find(w.Name);

            // When the window is maximized, only the flag changes, so the last normal location and
            // size stay cached for the next restore.
            if (w.WindowState != WindowState.Maximized)
            {
                lastData.Location = new Point(w.Left, w.Top);
                lastData.Width = w.Width;
                lastData.Height = w.Height;
                lastData.Maximized = false;
            }
            else
            {
                lastData.Maximized = true;
            }

            Settings.Save();
        }
    }
}
