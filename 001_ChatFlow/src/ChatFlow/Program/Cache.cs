using System;
using System.IO;
using FacebookChat.Internal;

namespace ChatFlow
{
    /// <summary>
    /// The ChatFlow folder under the user's application data: settings, stored sessions and pictures.
    /// </summary>
    internal static class Cache
    {
        public static readonly string Path = System.IO.Path.GetDirectoryName(ChatFlowCache.GetPath("Settings.xml"));

        /// <summary>
        /// Deletes the cached pictures once they are older than Settings.Values.CacheClear days.
        /// </summary>
        public static void ClearIfDue()
        {
            if ((DateTime.Now - Settings.Values.LastCacheClear).TotalDays < Settings.Values.CacheClear)
                return;

            foreach (string file in Directory.GetFiles(Path, "*.jpg"))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
            Settings.Values.LastCacheClear = DateTime.Now;
            Settings.Save();
        }
    }
}
