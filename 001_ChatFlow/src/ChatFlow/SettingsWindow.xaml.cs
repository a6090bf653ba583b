/*
 * Code-behind for a single-instance settings window that copies values between its controls and
 * Settings.Values. The constructor picks close-action controls by Windows version, fills the
 * language list from the translation folder's XML files and calls Load. Load writes each stored
 * value into its control while the loadingValues flag stops the change handlers from enabling
 * Apply. User edits enable Apply; OK and Apply call Save, which reads the controls back, pushes
 * changes to the contact list and skin, and persists them. The cache tab measures and deletes .jpg
 * files in the cache folder.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ChatFlowUI;
using ChatFlow.Translation;

namespace ChatFlow
{
    public partial class SettingsWindow : ChatFlowUI.ChatFlowWindow
    {
        /// <summary>
        /// True only while Load fills the controls, so the change handlers can tell programmatic
        /// updates from user edits.
        /// </summary>
        bool loadingValues = false;
        /// <summary>
        /// Set by ShowSettingsWindow on every show; Save reads its Client and calls into it, so it
        /// must be set before OK or Apply is pressed.
        /// </summary>
        ContactList contactList;
        /// <summary>
        /// The one open instance, cleared when that window closes so the next call builds a new
        /// one.
        /// </summary>
        static SettingsWindow _window;

        public SettingsWindow()
        {
            InitializeComponent();

            // set default sate
            if (Settings.Win7OrHigher)
            {
                // On Windows 7 or later the Win7 variant of the second close-action control is
                // shown and whenClose is hidden; earlier systems get the opposite.
                CloseAction2.Visibility = Visibility.Collapsed;
                CloseAction2Win7.Visibility = Visibility.Visible;
                whenClose.Visibility = Visibility.Collapsed;
            }
            else
            {
                CloseAction2.Visibility = Visibility.Visible;
                CloseAction2Win7.Visibility = Visibility.Collapsed;
                whenClose.Visibility = Visibility.Visible;
            }

            // populate languages
            DirectoryInfo info = new DirectoryInfo(TranslationManager.Path);
            // Each XML file in the translation folder is one language; its display name comes from
            // TranslationManager.GetName, and its file name is kept in Tag for Save to read back.
            FileInfo[] languages = info.GetFiles("*.xml");
            foreach (FileInfo file in languages)
            {
                string lang = TranslationManager.GetName(file.FullName);
                ComboBoxItem item = new ComboBoxItem();
                item.Content = lang;
                item.Tag = file.Name;
                cbLanguage.Items.Add(item);

                // Matches the stored language by file name, so a stored value of de selects
                // de.xml.
                if (file.Name == Settings.Values.Language + ".xml")
                {
                    cbLanguage.SelectedItem = item;
                }
            }

            // make sure we actually have a language
            if (cbLanguage.SelectedItem == null)
            {
                cbLanguage.SelectedIndex = 0;
            }
            // Runs after the language list exists; Load sets loadingValues around its own updates.
            Load();
        }

        public static void ShowSettingsWindow(ContactList contactList)
        {
            if (_window == null)
            {
                _window = new SettingsWindow();
                // Closing clears the static reference, so a closed window is never shown again.
                _window.Closed += delegate
                {
                    _window = null;
                };
            }

            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }

            // Rebound on each call, since this is the contact list that Save updates.
            _window.contactList = contactList;
            _window.Show();
            _window.BringIntoView();
            _window.Focus();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ContactListTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from child selectors such as the combo boxes inside the
            // panels, so only the tab control's own event switches panels.
            if (sender != ContactListTab)
            {
                return;
            }

            this.ChatFlowPanel.Visibility = Visibility.Collapsed;
            this.GeneralPanel.Visibility = Visibility.Collapsed;
            this.AlertsPanel.Visibility = Visibility.Collapsed;
            this.MessagesPanel.Visibility = Visibility.Collapsed;
            this.CachePanel.Visibility = Visibility.Collapsed;
            this.FilePanel.Visibility = Visibility.Collapsed;

            // Indices follow tab order, with 4 being the file panel and 5 the cache panel; any
            // other index leaves all six panels hidden.
            switch (ContactListTab.SelectedIndex)
            {
                case 0:
                    ChatFlowPanel.Visibility = Visibility.Visible;
                    break;

                case 1:
                    GeneralPanel.Visibility = Visibility.Visible;
                    break;

                case 2:
                    AlertsPanel.Visibility = Visibility.Visible;
                    break;

                case 3:
                    MessagesPanel.Visibility = Visibility.Visible;
                    break;

                case 4:
                    FilePanel.Visibility = Visibility.Visible;
                    break;

                case 5:
                    CachePanel.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void Save()
        {
            ComboBoxItem lang = cbLanguage.SelectedItem as ComboBoxItem;
            if (lang != null)
            {
                string tag = lang.Tag as string;
                if (!string.IsNullOrEmpty(tag) && tag.EndsWith(".xml"))
                {
                    // Strips the four-character .xml extension, so a tag of en.xml stores en, and
                    // applies it to TranslationManager at once.
                    Settings.Values.Language = tag.Substring(0, tag.Length - 4);
                    TranslationManager.Language = Settings.Values.Language;
                }
            }

            // These casts need IsChecked to hold true or false; a null value would throw, and
            // OkButton_Click and ApplyButton_Click catch and show that.
            Settings.Values.CheckForUpdates = (bool)CheckForUpdates.IsChecked;

            RunAtStartUp.Enabled = (bool)cbRunAtStartUp.IsChecked;

            Settings.Values.AutoIdle = (bool)AutoIdle.IsChecked;
            Settings.Values.DisplayPictureSize = ContactImageSize.Value;
            // The slider runs opposite to the stored interval: stored = 80 - slider, so slider 30
            // stores 50, and Load maps 50 back to 30.
            Settings.Values.ContactCheckFrequency = 60 - (int)ContactCheckFrequency.Value + 20;
            Settings.Values.EnableFavSort = (bool)EnableFavSort.IsChecked;
            Settings.Values.ContactSorting = ContactSorting.SelectedIndex;
            Settings.Values.ContactFavouriteSorting = ContactFavouriteSorting.SelectedIndex;
            Settings.Values.CloseAction = CloseAction.SelectedIndex;
            // Text that is empty or not a whole number stores 5 instead.
            if (!int.TryParse(AutoIdleTime.Text, out Settings.Values.AutoIdleTime))
            {
                Settings.Values.AutoIdleTime = 5;
            }

            Settings.Values.OnlineAlert = (bool)OnlineAlert.IsChecked;
            Settings.Values.OfflineAlert = (bool)OfflineAlert.IsChecked;
            Settings.Values.IdleAlert = (bool)IdleAlert.IsChecked;
            Settings.Values.IdleComeBackAlert = (bool)IdleComeBackAlert.IsChecked;
            Settings.Values.MessageAlert = (bool)MessageAlert.IsChecked;

            Settings.Values.IMTabLocation = IMTabLocation.SelectedIndex;
            Settings.Values.MessageRecall = (bool)MessageRecall.IsChecked;
            Settings.Values.MessageHistory = (bool)MessageHistory.IsChecked;
            Settings.Values.AllowEmoticons = (bool)AllowEmoticons.IsChecked;
            Settings.Values.AllowFormatting = (bool)AllowFormatting.IsChecked;
            Settings.Values.MessageSound = (bool)MessageSound.IsChecked;
            Settings.Values.EnforceSpell = (bool)EnforceSpell.IsChecked;
            Settings.Values.NotificationsClear = (bool)NotificationsClear.IsChecked;
            Settings.Values.NotificationsAlert = (bool)NotificationsAlert.IsChecked;

            Settings.Values.PasswordFile = (bool)PasswordFile.IsChecked;
            Settings.Values.FileSending = (bool)FileSending.IsChecked;
            // As with the idle time, unparsable text stores 5.
            if (!int.TryParse(CacheClear.Text, out Settings.Values.CacheClear))
            {
                Settings.Values.CacheClear = 5;
            }

            // The contact reload interval reaches the client only when one exists; the idle timer,
            // sorting and tab header are refreshed either way.
            if (contactList.Client != null)
            {
                contactList.Client.ContactLoadingInterval = Settings.Values.ContactCheckFrequency;
            }

            contactList.UpdateIdleTimer();
            contactList.SortContacts();
            contactList.IMWindowHost.UpdateTabHeader();

            // Show / Hide favorites star
            if (!Settings.Values.EnableFavSort)
            {
                // The star shows only when favourite sorting is on and ContactFavouriteSorting is
                // at index 1.
                Skin.StarVisibility = Visibility.Collapsed;
            }
            else
            {
                Skin.StarVisibility = Settings.Values.ContactFavouriteSorting == 1 ? Visibility.Visible : Visibility.Collapsed;
            }

            // Persisting comes last; if an earlier step throws, Settings.Values is left partly
            // changed but not saved.
            Settings.Save();
        }

        private void Load()
        {
            loadingValues = true;
            cbRunAtStartUp.IsChecked = RunAtStartUp.Enabled;
            CheckForUpdates.IsChecked = Settings.Values.CheckForUpdates;

            AutoIdleTime.Text = Settings.Values.AutoIdleTime.ToString();
            AutoIdle.IsChecked = Settings.Values.AutoIdle;
            ContactImageSize.Value = Settings.Values.DisplayPictureSize;
            // Inverse of Save's mapping: slider = 80 - stored interval.
            ContactCheckFrequency.Value = 60 - Settings.Values.ContactCheckFrequency + 20;
            ContactSorting.SelectedIndex = Settings.Values.ContactSorting;
            EnableFavSort.IsChecked = Settings.Values.EnableFavSort;
            CloseAction.SelectedIndex = Settings.Values.CloseAction;
            ContactFavouriteSorting.SelectedIndex = Settings.Values.ContactFavouriteSorting;

            OnlineAlert.IsChecked = Settings.Values.OnlineAlert;
            OfflineAlert.IsChecked = Settings.Values.OfflineAlert;
            IdleAlert.IsChecked = Settings.Values.IdleAlert;
            IdleComeBackAlert.IsChecked = Settings.Values.IdleComeBackAlert;
            MessageAlert.IsChecked = Settings.Values.MessageAlert;
            IMTabLocation.SelectedIndex = Settings.Values.IMTabLocation;
            MessageRecall.IsChecked = Settings.Values.MessageRecall;
            MessageHistory.IsChecked = Settings.Values.MessageHistory;
            AllowEmoticons.IsChecked = Settings.Values.AllowEmoticons;
            AllowFormatting.IsChecked = Settings.Values.AllowFormatting;
            MessageSound.IsChecked = Settings.Values.MessageSound;
            EnforceSpell.IsChecked = Settings.Values.EnforceSpell;
            NotificationsAlert.IsChecked = Settings.Values.NotificationsAlert;
            NotificationsClear.IsChecked = Settings.Values.NotificationsClear;

            PasswordFile.IsChecked = Settings.Values.PasswordFile;
            FileSending.IsChecked = Settings.Values.FileSending;
            CacheClear.Text = Settings.Values.CacheClear.ToString();

            // Apply starts disabled because the controls now match the stored values.
            applyButton.IsEnabled = false;
            loadingValues = false;
            UpdateCacheSizeLabel();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Save();
                // Close runs only if Save succeeds, so a failed save leaves the window open with
                // the error shown.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving settings: " + ex.Message + "\r\n\r\n" + ex.StackTrace);
            }
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Save();
                applyButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error aplying settings: " + ex.Message + "\r\n\r\n" + ex.StackTrace);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Combo box, text box, slider and button handlers all ignore changes made while Load
            // runs.
            if (loadingValues)
            {
                return;
            }

            applyButton.IsEnabled = true;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (loadingValues)
            {
                return;
            }

            applyButton.IsEnabled = true;
        }

        private void ImageSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Sizes below 15 snap to 0; setting Value raises this handler again, which then finds
            // 0 and changes nothing.
            if (ContactImageSize.Value < 15)
            {
                ContactImageSize.Value = 0;
            }

            // Previews the size live; SettingsWindow_Closed puts back the saved size, so an
            // unsaved change does not outlive the window.
            Skin.UserImageSize = ContactImageSize.Value;
            Slider_ValueChanged(sender, e);
        }

        private void Slider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // This handler can run during InitializeComponent, before applyButton is assigned,
            // hence the null check.
            if (loadingValues || applyButton == null)
            {
                return;
            }

            applyButton.IsEnabled = true;
        }

        private void Close_Click(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void OpenCacheFolder_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", Cache.Path);
        }

        private void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            int cleared = 0;
            // Only .jpg files in the cache folder are counted or deleted.
            string[] files = Directory.GetFiles(Cache.Path, "*.jpg");
            foreach (string file in files)
            {
                try
                {
                    File.Delete(file);
                    // A file that cannot be deleted is skipped, and the message counts it as in
                    // use whatever the actual reason.
                    cleared++;
                }
                catch
                {
                }
            }

            MessageBox.Show(this, string.Format("{0} file(s) were deleted.\r\n{1} file(s) were not deleted because they are in use.", cleared, files.Length - cleared), "ChatFlow", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            UpdateCacheSizeLabel();
        }

        void SettingsWindow_Closed(object sender, EventArgs e)
        {
            // Restores the stored picture size, undoing any live preview from the slider that was
            // not saved.
            Skin.UserImageSize = Settings.Values.DisplayPictureSize;
        }

        private static bool AreAllValidNumericChars(string str)
        {
            foreach (Char c in str)
            {
                // An empty string passes, since the loop never runs.
                if (c < '0' || c > '9') return false;
            }

            //If we get here, then the whole string is made up of valid characters.
            return true;
        }

        private void CacheClear_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled blocks it, so a composition with any non-digit is rejected
            // as a whole.
            e.Handled = !AreAllValidNumericChars(e.Text);
        }

        private void UpdateCacheSizeLabel()
        {
            // update cache size
            string[] files = Directory.GetFiles(Cache.Path, "*.jpg");
            long total = 0;
            foreach (string file in files)
            {
                try
                {
                    System.IO.FileInfo info = new FileInfo(file);
                    // Files that vanish or cannot be read between listing and measuring are left
                    // out of the total.
                    total += info.Length;
                }
                catch
                {
                }
            }

            // Bytes divided by 1024 twice give megabytes rounded to two places; 3,145,728 bytes
            // shows as 3MB.
            CacheSizeLabel.Content = Math.Round(total / 1024f / 1024f, 2).ToString() + "MB";
        }

        private void ButtonBase_Click(object sender, RoutedEventArgs e)
        {
            // Handles Click events bubbling up from any button in the window; OriginalSource
            // identifies the clicked control.
            Control control = e.OriginalSource as Control;
            if (control == null)
                return;

            // Clicks on Apply itself must not re-enable it, or the bubbled click would turn it
            // back on right after ApplyButton_Click disables it.
            if (loadingValues || control.Name == "applyButton")
            {
                return;
            }

            applyButton.IsEnabled = true;
        }
    }
}
