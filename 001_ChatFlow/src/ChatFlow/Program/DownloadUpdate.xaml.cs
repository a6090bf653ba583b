/*
 * Shows one shared download-update window. Show creates it if needed, stores the URL, restores it
 * from minimized and brings it forward. Closing clears the shared instance, so the next Show
 * builds a new one.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ChatFlow
{
    /// <summary>
    /// Interaction logic for DownloadUpdate.xaml
    /// </summary>
    public partial class DownloadUpdate
    {
        private string _url;
        private static DownloadUpdate _window;

        public DownloadUpdate()
        {
            InitializeComponent();
            DownloadButton.Focus();
            CheckForUpdates.IsChecked = Settings.Values.CheckForUpdates;
        }

        public static void Show(string url)
        {
            if (_window == null)
            {
                _window = new DownloadUpdate();
                _window.Closed += (sender, e) => _window = null;
            }
            _window._url = url;
            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;
            _window.Show();
            _window.BringIntoView();
            _window.Focus();
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Hands the URL last stored by Show to Process.Start, then closes the window.
            Process.Start(_url);
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox writes straight through to the shared settings and saves at once, which
            // also raises Settings.SettingsSaved.
            Settings.Values.CheckForUpdates = CheckForUpdates.IsChecked.Value;
            Settings.Save();
        }
    }
}
