/*
 * Shows a single About window: a static reference is reused while the window is open and cleared
 * when it closes, so repeated calls bring the existing window forward instead of opening another.
 * The window displays build information and opens its hyperlinks outside the application.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;

namespace ChatFlow {
    public partial class About {
        #region Fields(1)

        /// <summary>
        /// The one open instance, or null when none is open; the Closed handler attached in
        /// ShowAboutWindow resets it.
        /// </summary>
        private static About _window;

        #endregion Fields

        #region Methods(4)

        // Public Methods (2) 

        /// <summary>
        /// Shows the About dialog.
        /// </summary>
        public static void ShowAboutWindow() {
            if (_window == null) {
                _window = new About();
                _window.Closed += (sender, e) => _window = null;
            }

            if (_window.WindowState == WindowState.Minimized) {
                _window.WindowState = WindowState.Normal;
            }

            _window.Show();
            _window.BringIntoView();
            _window.Focus();
        }

        /// <summary>
        /// Initializes a new instance of the About class.
        /// </summary>
        public About() {
            InitializeComponent();
            var ud = new UpdateData();
            version.Text = @"Build " + ud.Version + @", built on " + ud.BuildDate;
        }

        // Private Methods (2) 

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e) {
            var link = sender as Hyperlink;
            if (link == null || link.NavigateUri == null) {
                return;
            }
            // Process.Start hands the URI to the shell, which opens it with the default handler
            // for its scheme.
            Process.Start(link.NavigateUri.ToString());
        }
        #endregion Methods
    }
}
