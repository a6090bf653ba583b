/*
 * Keeps remembered accounts and window placements as entries in lists on Settings.Values, found by
 * email or by window name. UserDataCache.Find can add an entry and raise UserDataCacheChanged
 * without saving, while Remove saves the settings before it raises the event.
 * WindowPositionDataCache.Find always adds a missing entry, with no event and no save.
 */
using System;
using System.Linq;
using System.Windows;
using FacebookChat;

namespace ChatFlow
{
    /// <summary>
    /// A remembered account, kept in Settings.Values.UserData.
    /// </summary>
    [Serializable]
    public class UserDataCache
    {
        public string Email;
        /// <summary>
        /// Encrypted with the email (Encrypt.EncryptString).
        /// </summary>
        public string Password;
        public string Name;
        public string FirstName;
        public string SmallImagePath;
        public string SquareImagePath;
        public int InitialStatusIndex;
        /// <summary>
        /// New entries start with both flags true.
        /// </summary>
        public bool HasOfflineNotify = true;
        public bool HasPostInstall = true;

        /// <summary>
        /// Raised when an account is remembered or forgotten.
        /// </summary>
        public static event ParameterlessEventHandler UserDataCacheChanged;

        public static UserDataCache Find(string email, bool create)
        {
            // The email comparison ignores case, so emails that differ only in letter case share
            // one entry.
            UserDataCache data = Settings.Values.UserData.FirstOrDefault(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase));
            // With create false, a missing account gives null.
            if (data == null && create)
            {
                data = new UserDataCache { Email = email };
                Settings.Values.UserData.Add(data);
                OnUserDataCacheChanged();
            }
            return data;
        }

        public static void Remove(UserDataCache data)
        {
            Settings.Values.UserData.Remove(data);
            Settings.Save();
            OnUserDataCacheChanged();
        }

        private static void OnUserDataCacheChanged()
        {
            if (UserDataCacheChanged != null)
                UserDataCacheChanged();
        }
    }

    /// <summary>
    /// The remembered size and place of a window, kept in Settings.Values.WindowPositionData.
    /// </summary>
    [Serializable]
    public class WindowPositionDataCache
    {
        public string Name;
        /// <summary>
        /// Null means nothing is remembered yet for that value.
        /// </summary>
        public double? Width;
        public double? Height;
        public Point? Location;
        public bool? Maximized;

        public static WindowPositionDataCache Find(string name)
        {
            // Names are compared with ==, so here letter case does matter.
            WindowPositionDataCache data = Settings.Values.WindowPositionData.FirstOrDefault(window => window.Name == name);
            if (data == null)
            {
                data = new WindowPositionDataCache { Name = name };
                Settings.Values.WindowPositionData.Add(data);
            }
            return data;
        }
    }
}
