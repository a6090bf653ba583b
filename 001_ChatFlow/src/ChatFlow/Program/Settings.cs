/*
 * Keeps the application's settings in one shared SettingsValues instance, read from and written to
 * an XML file under the cache folder with XmlSerializer. The static constructor loads it on first
 * use of Settings. Load and Save swallow any I/O or serialization error, so a missing or corrupt
 * file leaves Values as it was, which means defaults on first load. Save then raises
 * SettingsSaved, passing Values as the sender.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Windows.Controls;
using ChatFlow.Translation;

namespace ChatFlow
{
    /// <summary>
    /// This class holds settings that will be loaded from Settings.xml when the application is loaded.
    /// </summary>
    internal static class Settings
    {
        private static readonly bool _win7 = false;

        public static SettingsValues Values = new SettingsValues();
        public static readonly string Path = Cache.Path + "\\Settings.xml";

        static Settings()
        {
            Load();
            // Version 6.1 is the Windows 7 kernel version, so this is true on Windows 7 and later.
            // It is computed once, after the first Load.
            _win7 = Environment.OSVersion.Version >= new Version(6, 1);
        }

        public static event EventHandler SettingsSaved;

        public static void Load()
        {
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(Path);
                XmlSerializer serializer = new XmlSerializer(typeof(SettingsValues));
                // Values is replaced only when the read succeeds; on any failure the current
                // object stays.
                Values = (SettingsValues)serializer.Deserialize(reader);
            }
            catch { }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            // Forcibly lower the display picture size if too high
            if (Values.DisplayPictureSize > 52.0)
                Values.DisplayPictureSize = 52.0;

            // Runs whether or not the file was read, so the translation language matches Values
            // after Load.
            TranslationManager.Language = Values.Language;
        }

        public static void Save()
        {
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(Path);
                XmlSerializer serializer = new XmlSerializer(typeof(SettingsValues));
                serializer.Serialize(writer, Values);
            }
            catch { }
            // The writer is closed outside the try, so a failed serialize still releases the file.
            // Listeners are notified even when nothing was written.
            if (writer != null)
                writer.Close();

            OnSettingsSaved();
        }

        /// <summary>
        /// Exceptions from subscribers are swallowed, and a subscriber that throws stops later
        /// subscribers from running.
        /// </summary>
        private static void OnSettingsSaved()
        {
            try
            {
                if (SettingsSaved == null)
                    return;
                SettingsSaved(Values, new EventArgs());
            }
            catch { }
        }

        public static bool Win7OrHigher
        {
            get
            {
                return _win7;
            }
        }
    }

    /// <summary>
    /// XmlSerializer writes the public fields. The Color properties are skipped and persisted
    /// through their R,G,B strings instead, so alpha is not stored and reads back as 255.
    /// </summary>
    [Serializable]
    public class SettingsValues
    {
        public string Language = string.Empty;

        public bool CheckForUpdates = true;

        public int CloseAction = 0;
        public int ContactCheckFrequency = 50;
        public int ContactSorting = 1;
        public int ContactFavouriteSorting = 0;
        public bool EnableFavSort = true;
        public bool AutoIdle = true;
        public bool OnlineAlert = false;
        public bool OfflineAlert = false;
        public bool IdleAlert = false;
        public bool IdleComeBackAlert = false;
        public int AutoIdleTime = 5;
        public bool MessageAlert = true;
        public bool MessageRecall = true;
        public bool MessageHistory = true;
        public bool AllowEmoticons = true;
        public bool AllowFormatting = true;
        public bool MessageSound = true;
        public int IMTabLocation = 0;
        public bool NotificationsAlert = true;
        public bool NotificationsClear = true;

        public bool PasswordFile = true;
        public bool FileSending = true;
        public int CacheClear = 5;
        /// <summary>
        /// Set when an instance is constructed, so a file without this element yields the load
        /// time.
        /// </summary>
        public DateTime LastCacheClear = DateTime.Now;

        public bool EnforceSpell = false;

        public string LastLoginAccount = string.Empty;
        public string AutoLoginAccount = string.Empty;

        public List<UserDataCache> UserData = new List<UserDataCache>();
        public List<WindowPositionDataCache> WindowPositionData = new List<WindowPositionDataCache>();

        public bool ShowTrayInfo = true;

        public double DisplayPictureSize = 35;

        public string DrawColorString = "48,68,116";
        [XmlIgnore]
        public Color DrawColor
        {
            get
            {
                return DeserializeColor(DrawColorString);
            }
            set
            {
                DrawColorString = SerializeColor(value);
            }
        }

        public string CustomColorString = "255,255,255";
        [XmlIgnore]
        public Color CustomColor
        {
            get
            {
                return DeserializeColor(CustomColorString);
            }
            set
            {
                CustomColorString = SerializeColor(value);
            }
        }

        private string SerializeColor(Color c)
        {
            return string.Format("{0},{1},{2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// Parses "R,G,B". A token that is not a byte becomes 0, e.g. "255,x,0" gives red. Fewer
        /// than three tokens or a null string throws, and the method falls back to 48,68,116.
        /// </summary>
        private Color DeserializeColor(string ds)
        {
            try
            {
                var tokens = ds.Split(new char[] { ',' });
                Byte r, g, b;
                Byte.TryParse(tokens[0], out r);
                Byte.TryParse(tokens[1], out g);
                Byte.TryParse(tokens[2], out b);
                return Color.FromRgb(r, g, b);
            }
            catch
            {
                return Color.FromRgb(48, 68, 116);
            }
        }
    }
}
