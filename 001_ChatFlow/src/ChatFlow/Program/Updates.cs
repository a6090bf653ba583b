using System;
using System.Net;
using System.Threading;

namespace ChatFlow
{
    /// <summary>
    /// Asks the product's site for its newest version.
    /// </summary>
    internal static class Updates
    {
        public delegate void UpdateAvailableHandler(string url);

        /// <summary>
        /// Raised with the download page when the site has a newer version than this build.
        /// </summary>
        public static event UpdateAvailableHandler UpdateAvailable;

        public static void Check()
        {
            if (!Settings.Values.CheckForUpdates)
                return;

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    string[] answer = new WebClient().DownloadString("http://product.example/version").Split('\n');
                    if (new Version(answer[0].Trim()) > new Version(new UpdateData().Version) && UpdateAvailable != null)
                        UpdateAvailable(answer[1].Trim());
                }
                catch
                {
                }
            });
        }
    }
}
