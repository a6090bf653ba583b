using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using ChatFlowUI;

namespace ChatFlow
{
    /// <summary>
    /// The start: one ChatFlow at a time, the contact list, and unhandled exceptions to the error log.
    /// </summary>
    public class App : Application
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [STAThread]
        public static void Main()
        {
            // ChatFlow already runs: show its contact list instead.
            IntPtr running = FindWindow(null, "ChatFlowHiddenWindow");
            if (running != IntPtr.Zero)
            {
                // The running copy reacts to this message, and this process ends without creating
                // any window.
                PostMessage(running, HiddenWindow.FD_MESSAGE, (IntPtr)HiddenWindow.FDMSG_SHOWCONTACTLIST, IntPtr.Zero);
                return;
            }

            // Exceptions on other threads still end the process; this handler only records them.
            // ExceptionObject need not be an Exception, and in that case null is logged.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => ErrorLog.Log(e.ExceptionObject as Exception);
            // With OnExplicitShutdown, closing or hiding windows never ends the program. Only a
            // Shutdown call does, which is why ExitProperly and Restart call it themselves.
            App app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.DispatcherUnhandledException += (sender, e) =>
            {
                // Marking UI-thread exceptions as handled keeps ChatFlow running after they are
                // logged.
                e.Handled = true;
                ErrorLog.Log(e.Exception);
            };
            app.Startup += (sender, e) =>
            {
                // These values are set before the contact list is constructed, so the window is
                // created with them already in place.
                Cache.ClearIfDue();
                Skin.UserImageSize = Settings.Values.DisplayPictureSize;
                Skin.StarVisibility = Settings.Values.EnableFavSort && Settings.Values.ContactFavouriteSorting == 1 ? Visibility.Visible : Visibility.Collapsed;
                RunAtStartUp.Ensure();
                new ContactList();
            };
            app.Run();
        }

        /// <summary>
        /// The installed .NET Framework lacks what ChatFlow draws with. Called from any thread: the work is done on the UI thread.
        /// </summary>
        public static void ShowFrameWorkError()
        {
            Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show("ChatFlow needs a newer .NET Framework. Please install the .NET Framework 4.8 from Windows Update and start ChatFlow again.",
                    "ChatFlow", MessageBoxButton.OK, MessageBoxImage.Error);
                Current.Shutdown();
            });
        }

        /// <summary>
        /// Called from any thread: the work is done on the UI thread.
        /// </summary>
        public static void Restart()
        {
            Current.Dispatcher.Invoke(() =>
            {
                // The new ChatFlow must not find this one's hidden window.
                foreach (HiddenWindow window in Current.Windows.OfType<HiddenWindow>().ToList())
                    window.Close();

                Process.Start(System.Windows.Forms.Application.ExecutablePath);
                Current.Shutdown();
            });
        }
    }
}
