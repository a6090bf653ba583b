using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace ChatFlow.Translation
{
    /// <summary>
    /// Loads the language file that Settings.Values.Language names (English when empty) and looks strings up in it.
    /// </summary>
    public class TranslationManager
    {
        public const string DefaultLanguage = "English";

        public static readonly TranslationManager Instance = new TranslationManager();

        private static string _language;
        private static TranslationFile _file = new TranslationFile();

        public event EventHandler LanguageChanged;

        /// <summary>
        /// The folder of the language files.
        /// </summary>
        public static string Path
        {
            get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages"); }
        }

        /// <summary>
        /// The file name, without .xml, of the language in use.
        /// </summary>
        public static string Language
        {
            get { return _language; }
            set
            {
                _language = string.IsNullOrEmpty(value) ? DefaultLanguage : value;
                _file = Load(System.IO.Path.Combine(Path, _language + ".xml")) ?? Load(System.IO.Path.Combine(Path, DefaultLanguage + ".xml")) ?? new TranslationFile();
                if (Instance.LanguageChanged != null)
                    Instance.LanguageChanged(Instance, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The name that a language file gives itself.
        /// </summary>
        public static string GetName(string file)
        {
            TranslationFile translation = Load(file);
            return translation != null ? translation.TranslationName : System.IO.Path.GetFileNameWithoutExtension(file);
        }

        /// <summary>
        /// The text of a key in a section (in any section when section is null); the key itself when there is none.
        /// </summary>
        public static string Translate(string section, string key)
        {
            List<string> entry = _file.Strings.FirstOrDefault(s => s.Count >= 3 && (section == null || s[0] == section) && s[1] == key);
            return entry != null ? entry[2] : key;
        }

        private static TranslationFile Load(string file)
        {
            try
            {
                using (StreamReader reader = new StreamReader(file))
                {
                    return (TranslationFile)new XmlSerializer(typeof(TranslationFile)).Deserialize(reader);
                }
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Hands TranslationManager.LanguageChanged to weak listeners (TranslationData).
    /// </summary>
    public class LanguageChangedEventManager : WeakEventManager
    {
        public static void AddListener(TranslationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedAddListener(source, listener);
        }

        public static void RemoveListener(TranslationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedRemoveListener(source, listener);
        }

        private static LanguageChangedEventManager CurrentManager
        {
            get
            {
                LanguageChangedEventManager manager = (LanguageChangedEventManager)GetCurrentManager(typeof(LanguageChangedEventManager));
                if (manager == null)
                {
                    manager = new LanguageChangedEventManager();
                    SetCurrentManager(typeof(LanguageChangedEventManager), manager);
                }
                return manager;
            }
        }

        protected override void StartListening(object source)
        {
            ((TranslationManager)source).LanguageChanged += OnLanguageChanged;
        }

        protected override void StopListening(object source)
        {
            ((TranslationManager)source).LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            DeliverEvent(sender, e);
        }
    }
}
