/*
 * Runs the main window of a desktop chat client. It shows a login form, builds a ChatClient from
 * the entered credentials and, once the client reports Done, swaps to a logged-in view with online
 * contacts, search results, a news feed and notifications. Most client event handlers re-post
 * themselves, or a lambda, to the window's Dispatcher before they touch controls, because the
 * client raises events off the UI thread. The Client property setter is where every client event
 * handler is attached and detached: LogIn assigns a new client, and LogOut assigns null. Contact
 * ordering is built in passes: first by status or name, then starred or frequent, then unread.
 * Each later pass moves its contacts to the front. Tray icon, taskbar overlay, progress state and
 * thumbnail buttons are refreshed through UpdateTrayIcon after each login-state or status change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ChatFlow.Translation;
using ChatFlowUI;
using FacebookChat;
using Microsoft.WindowsAPICodePack.Taskbar;
using MessageBox = System.Windows.MessageBox;

namespace ChatFlow
{
    public partial class ContactList : ChatFlowWindow
    {
        /// <summary>
        /// Passed unchanged to BecomeFanAsync when the registry flag read by BecomeCFFan is set.
        /// </summary>
        private const long CFID = 0L;

        /// <summary>
        /// Null when Settings.Win7OrHigher is false or TaskbarManager.Instance threw in the
        /// constructor. That null is what makes the constructor create the notification-area icon
        /// instead, and what turns the overlay, progress and thumbnail calls into no-ops.
        /// </summary>
        public TaskbarManager WindowsTaskbar
        {
            get { return _windowsTaskbar; }
        }

        /// <summary>
        /// Readonly, so the only place it can be assigned is the constructor's guarded
        /// TaskbarManager.Instance call.
        /// </summary>
        private readonly TaskbarManager _windowsTaskbar;
        /// <summary>
        /// Both thumbnail buttons stay null until ContactList_Loaded creates them, and stay null if
        /// that creation throws. UpdateTrayIcon and Instance_LanguageChanged check for null before
        /// touching them.
        /// </summary>
        private ThumbnailToolbarButton _w7ButtonSettings;
        private ThumbnailToolbarButton _w7ButtonLogOut;

        /// <summary>
        /// Static, so it is shared by every instance of the window. Assign it through the Client
        /// property setter only, because the setter also moves the event subscriptions from the old
        /// client to the new one.
        /// </summary>
        private static FacebookChat.ChatClient _client;
        /// <summary>
        /// Switched by ContactList_SizeChanged from the window width. The dependency property
        /// metadata makes it start as Collapsed.
        /// </summary>
        public Visibility ExtendedTextVisibility
        {
            get { return (Visibility)GetValue(ExtendedTextVisibilityProperty); }
            set { SetValue(ExtendedTextVisibilityProperty, value); }
        }

        public static readonly DependencyProperty ExtendedTextVisibilityProperty =
            DependencyProperty.Register("ExtendedTextVisibility", typeof(Visibility), typeof(ContactList), new PropertyMetadata(Visibility.Collapsed));
        
        /// <summary>
        /// Created in the constructor, then shown and immediately hidden, so it exists without
        /// being visible.
        /// </summary>
        private static HiddenWindow _hiddenWindow;

        /// <summary>
        /// Created in the constructor before anything can assign Client, because the Client setter
        /// writes the new client into this host without a null check.
        /// </summary>
        private static IMWindowHost _imWindowHost;
        public IMWindowHost IMWindowHost
        {
            get { return _imWindowHost; }
        }

        /// <summary>
        /// Mirrors Client.Contacts.OnlineList. Contacts_ListUpdated adds and removes entries, and
        /// SortContacts reorders them in place with Move, so bound views keep their item
        /// containers.
        /// </summary>
        private readonly SortableObservableCollection<Contact> _onlineContacts = new SortableObservableCollection<Contact>();
        public ObservableCollection<Contact> OnlineContacts
        {
            get { return _onlineContacts; }
        }

        /// <summary>
        /// Holds the online contacts whose Name contains the search box text, ignoring case.
        /// ContactSearch_TextChanged rebuilds it, and Contacts_ListUpdated patches it as contacts
        /// come and go.
        /// </summary>
        private readonly SortableObservableCollection<Contact> _searchContactsCollection = new SortableObservableCollection<Contact>();
        public ObservableCollection<Contact> SearchContacts
        {
            get { return _searchContactsCollection; }
        }

        /// <summary>
        /// Replaced wholesale by Client_NewsAvailable each time the news tab asks for news, and
        /// emptied by LogOut.
        /// </summary>
        private readonly ObservableCollection<NewsFeedItem> _newsFeedCollection = new ObservableCollection<NewsFeedItem>();
        public ObservableCollection<NewsFeedItem> NewsFeed
        {
            get { return _newsFeedCollection; }
        }

        /// <summary>
        /// Refilled by Notifications_NotificationsUpdated. ClearNotifications sends its current
        /// contents to MarkAllAsReadAsync.
        /// </summary>
        private readonly ObservableCollection<NotificationItem> _notificationsCollection = new ObservableCollection<NotificationItem>();
        public ObservableCollection<NotificationItem> NotificationsCollection
        {
            get { return _notificationsCollection; }
        }

        
        // Tray objects
        private UserIdle _userIdle;
        /// <summary>
        /// Created only when WindowsTaskbar is null. With a taskbar it stays null, SetTrayIcon
        /// returns early, and the taskbar overlay shows status instead.
        /// </summary>
        private readonly System.Windows.Forms.NotifyIcon _tray;

        /// <summary>
        /// Status images shared by all instances. User_PropertyChanged assigns them to
        /// UserStatusIcon when the user's Status changes.
        /// </summary>
        private static readonly BitmapImage available8x8 = new BitmapImage(ChatFlowUI.Skin.available8x8);
        private static readonly BitmapImage idle8x8 = new BitmapImage(ChatFlowUI.Skin.idle8x8);
        private static readonly BitmapImage offline8x8 = new BitmapImage(ChatFlowUI.Skin.offline8x8);

        /// <summary>
        /// Per-user cache of contact data such as stars and message counts. It is keyed by the
        /// logged-in user's ID.
        /// </summary>
        private ContactCache _cacheManager;
        public ContactCache CacheManager
        {
            get
            {
                // Lazily built on first access once a client with a non-zero user ID exists.
                // Before login, or while the ID is still 0, this returns null. LogOut saves and
                // clears the field so the next login builds a cache for the new user ID.
                if (_cacheManager == null && Client != null && Client.User.ID != 0)
                {
                    _cacheManager = new ContactCache(Client.User.ID);
                }

                return _cacheManager;
            }
        }

        /// <summary>
        /// Shared by the tray icon and the in-window button. BuildTrayMenu clears and refills its
        /// items each time before it opens.
        /// </summary>
        private readonly ContextMenu _fennoTecMenu;
        /// <summary>
        /// Created once in BuildTrayMenuItems and re-added on every rebuild. Visibility set by
        /// LogIn, LogOut and PasswordChanged therefore carries over into each newly built menu.
        /// </summary>
        private MenuItem loginItem;
        private MenuItem logOutItem;
        
        /// <summary>
        /// True only when the idle monitor, not the user, moved the status from Online to Idle.
        /// _userIdle_UserReturn restores Online only in that case and then clears the flag.
        /// </summary>
        private bool _returnOnline;
        /// <summary>
        /// One-shot timer created on login Done. The constructor used there starts it, and its tick
        /// stops it after playing the logged-in storyboard once.
        /// </summary>
        private DispatcherTimer _dt;
        /// <summary>
        /// Timer that shows the suggestion panel 30 seconds after a login where the HasPostInstall
        /// flag was set. StopSuggest releases it.
        /// </summary>
        private DispatcherTimer _dtSuggest;
        /// <summary>
        /// Set after the first ContactSearch_GotFocus tries to hook the search box's cancel button,
        /// so the Click handler is added at most once.
        /// </summary>
        private bool blSetupEvents;
        /// <summary>
        /// Set at the start of ExitProperly so a second call returns at once. On Windows 7 and
        /// later, ContactList_Closing itself calls ExitProperly.
        /// </summary>
        private bool exiting;

        public ContactList()
        {
            try
            {
                // Must run first: every named control used below comes from the XAML.
                InitializeComponent();

                if (Settings.Win7OrHigher)
                {
                    try
                    {
                        // An exception here is swallowed and leaves the field null, so the window
                        // falls back to the notification-area icon.
                        _windowsTaskbar = TaskbarManager.Instance;
                    }
                    catch
                    {

                    }
                }

                // Gives the shared skin's message boxes translated button labels.
                // Instance_LanguageChanged repeats this when the language changes.
                ChatFlowUI.Skin.MessageBoxButtons(Translate.T("Generic", "Ok"),
                                              Translate.T("Cancel"),
                                              Translate.T("Yes"),
                                              Translate.T("No"));

                _fennoTecMenu = Resources["FennoTecMenu"] as ContextMenu;
                // Needs _fennoTecMenu from the line above, because it adds the log-out item to
                // that menu.
                BuildTrayMenuItems();

                _imWindowHost = new IMWindowHost(this);
                _hiddenWindow = new HiddenWindow(this);
                // Showing and then hiding leaves the helper window created but not visible.
                _hiddenWindow.Show();
                _hiddenWindow.Hide();

                if (WindowsTaskbar == null)
                {
                    // Without taskbar support, status is shown through this notification-area
                    // icon. It starts with the signed-out image until UpdateTrayIcon runs.
                    _tray = new System.Windows.Forms.NotifyIcon
                    {
                        Icon = Properties.Resources.signedOut,
                        Text = "FennoTec",
                        Visible = true
                    };
                    _tray.MouseClick += new System.Windows.Forms.MouseEventHandler(tray_MouseClick);
                    _tray.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(tray_MouseDoubleClick);
                }


                Loaded += ContactList_Loaded;
                Closing += ContactList_Closing;
                SizeChanged += ContactList_SizeChanged;

                Updates.UpdateAvailable += Updates_UpdateAvailable;
                // Runs an update check at startup. The result arrives through
                // Updates_UpdateAvailable, which may be on another thread.
                Updates.Check();

                txtEmail.TextChanged += CredentialsChanged;
                txtPassword.PasswordChanged += PasswordChanged;
                lblForget.MouseDown += ForgetMe;
                ContactListView.PreviewMouseDown += ContactListView_PreviewMouseDown;
                ContactListView.MouseDoubleClick += ContactListView_MouseDoubleClick;
                ContactSearchListView.MouseDoubleClick += ContactListView_MouseDoubleClick;
                ContactListView.KeyDown += ContactListView_KeyDown;
                ContactSearchListView.KeyDown += ContactListView_KeyDown;
                NewsListView.SelectionChanged += NewsListView_SelectionChanged;
                NotificationsListView.SelectionChanged += NotificationsListView_SelectionChanged;
                // Both collections share one handler, which recomputes the visibility of both
                // lists and both placeholder labels after a change to either.
                SearchContacts.CollectionChanged += Contacts_CollectionChanged;
                OnlineContacts.CollectionChanged += Contacts_CollectionChanged;
                FennoTecButton.PreviewMouseDown += FennoTecButton_PreviewMouseDown;
                
                UserDataCache.UserDataCacheChanged += UserDataCache_UserDataCacheChanged;
                // Called once by hand so the saved-accounts combo box is filled before any cache
                // change event fires.
                UserDataCache_UserDataCacheChanged();

                userStore.SelectionChanged += userStore_SelectionChanged;
                UserImage.Click += UserImage_Click;

                // Prefills the email with the account last used to log in. If none matches, the
                // first stored account is used.
                foreach (UserDataCache userD in Settings.Values.UserData)
                {
                    if (userD.Email == Settings.Values.LastLoginAccount)
                    {
                        txtEmail.Text = userD.Email;
                    }
                }
                if (string.IsNullOrEmpty(txtEmail.Text) && Settings.Values.UserData.Count > 0)
                {
                    txtEmail.Text = Settings.Values.UserData[0].Email;
                }

                // Forced log-out with no client just drives the UI into the logged-out state. It
                // also runs CredentialsChanged for the prefilled email, which loads the stored
                // password and picture.
                LogOut(true);

                // Restores the saved window placement for this window.
                PositionRemember.Remember(this, 310, 400, 350, 500, true);

                TranslationManager.Instance.LanguageChanged += Instance_LanguageChanged;
            }
            catch (Exception ex)
            {
                // Any startup failure is shown with its stack trace, and the application then
                // shuts down through ExitProperly.
                ShowMessage("Error loading FennoTec: " + ex.Message + ex.StackTrace, MessageBoxButton.OK, MessageBoxImage.Error);
                ExitProperly();
            }
        }
        /// <summary>
        /// Handles clicks on a contact's star. It walks up the visual tree from the clicked element
        /// by a fixed number of levels, so it depends on the exact nesting in the contact item
        /// template. If the template changes depth, the walk misses or throws, and the catch below
        /// ignores the click.
        /// </summary>
        private void ContactListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Four parents up from the clicked element is where the StarButton sits. Any other
                // click simply falls through.
                DependencyObject element = VisualTreeHelper.GetParent((DependencyObject)e.OriginalSource);
                element = VisualTreeHelper.GetParent(element);
                element = VisualTreeHelper.GetParent(element);
                element = VisualTreeHelper.GetParent(element);
                if (element is StarButton)
                {
                    // Five more parents up reaches the item container, whose Content is the
                    // Contact that the row displays.
                    for (int i = 0; i < 5; i++)
                    {
                        element = VisualTreeHelper.GetParent(element);
                    }

                    var contact = element.GetValue(ContentControl.ContentProperty) as Contact;
                    if (contact == null)
                    {
                        Console.WriteLine("Error!");
                        return;
                    }

                    // The star is stored both on the contact and in the per-user cache. The
                    // re-sort can then move it into the favourites block, and the save writes the
                    // cache out.
                    contact.Starred = !contact.Starred;
                    var contactCache = CacheManager.Find(contact.ID);
                    contactCache.Star = contact.Starred;
                    SortContacts();
                    if (contact.Starred)
                    {
                        ContactListView.ScrollIntoView(contact);
                        ContactListView.SelectedItem = contact;
                    }
                    CacheManager.Save();
                    
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// When logged out, rerunning CredentialsChanged and PasswordChanged rewrites the login
        /// prompts and greeting in the new language. When logged in those texts are hidden, so they
        /// are skipped.
        /// </summary>
        private void Instance_LanguageChanged(object sender, EventArgs e)
        {
            if (Client == null)
            {
                CredentialsChanged(this, null);
                PasswordChanged(this, new RoutedEventArgs());
                buttonStatusMessage.Content = Translate.T("Main", "WhatUpdate");
            }

            if (_w7ButtonSettings != null)
            {
                _w7ButtonSettings.Tooltip = Translate.T("Settings", "Settings");
            }

            if (_w7ButtonLogOut != null)
            {
                _w7ButtonLogOut.Tooltip = Translate.T("Main", "LogOut");
            }
            
            ChatFlowUI.Skin.MessageBoxButtons(Translate.T("Generic", "Ok"), Translate.T("Cancel"), Translate.T("Yes"), Translate.T("No"));
        }

        private void ContactList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // For example, a width of 720 shows the extended text. Exactly 700 or less collapses
            // it.
            ExtendedTextVisibility = e.NewSize.Width > 700 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// No-op when the taskbar is used instead of a notification-area icon.
        /// </summary>
        private void SetTrayIcon(System.Drawing.Icon icon)
        {
            if (_tray == null)
            {
                return;
            }
            _tray.Icon = icon;
        }

        /// <summary>
        /// Taskbar failures are swallowed so that a status change never throws from here.
        /// </summary>
        private void SetOverlayIcon(System.Drawing.Icon icon, string accessibilityText)
        {
            if (WindowsTaskbar == null)
            {
                return;
            }

            try
            {
                WindowsTaskbar.SetOverlayIcon(this, icon, accessibilityText);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Same guard as SetOverlayIcon. UpdateTrayIcon uses Indeterminate while logging in and
        /// NoProgress once logged in.
        /// </summary>
        private void SetProgressState(TaskbarProgressBarState state)
        {
            if (WindowsTaskbar == null)
            {
                return;
            }

            try
            {
                WindowsTaskbar.SetProgressState(state, this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Brings every status indicator in line with the client state. The taskbar log-out button
        /// is enabled only for a logged-in client. The icon pair and progress state follow the
        /// status, and a missing client shows signed-out.
        /// </summary>
        private void UpdateTrayIcon()
        {
            if (_w7ButtonLogOut != null && Client != null && Client.User.IsLoggedIn)
            {
                try
                {
                    _w7ButtonLogOut.Enabled = true;
                    _w7ButtonLogOut.Icon = Properties.Resources.logOut7;
                }
                catch
                {

                }
            }
            else if (_w7ButtonLogOut != null)
            {
                try
                {
                    _w7ButtonLogOut.Enabled = false;
                    _w7ButtonLogOut.Icon = Properties.Resources.logOutDark; 
                }
                catch
                {

                }
            }

            // With no client the progress state is Normal, whereas a client in an unlisted status
            // gets NoProgress.
            if (Client == null)
            {
                
                SetTrayIcon(Properties.Resources.signedOut);
                SetOverlayIcon(Properties.Resources.w7signedOut, "Logged out");
                SetProgressState(TaskbarProgressBarState.Normal);
            }
            else
            {
                
                try
                {
                    switch (Client.User.Status)
                    {
                        case UserStatus.Online:
                            SetTrayIcon(Properties.Resources.online);
                            SetOverlayIcon(Properties.Resources.w7online, "Online");
                            SetProgressState(TaskbarProgressBarState.NoProgress);

                            break;
                        case UserStatus.Invisible:
                            SetTrayIcon(Properties.Resources.invisible);
                            SetOverlayIcon(Properties.Resources.w7Invisible, "Invisible");
                            SetProgressState(TaskbarProgressBarState.NoProgress);

                            break;
                        case UserStatus.Idle:
                            SetTrayIcon(Properties.Resources.idle);
                            SetOverlayIcon(Properties.Resources.w7idle, "Idle");
                            SetProgressState(TaskbarProgressBarState.NoProgress);
                            break;

                        // While logging in, the icons still show signed-out, and the taskbar
                        // progress spins indeterminately until LogInProgress reports Done or a
                        // failure.
                        case UserStatus.LoggingIn:
                            SetOverlayIcon(Properties.Resources.w7signedOut, "Logged out");
                            SetTrayIcon(Properties.Resources.signedOut);
                            SetProgressState(TaskbarProgressBarState.Indeterminate);
                            
                            break;

                        default:
                            SetOverlayIcon(Properties.Resources.w7signedOut, "Logged out");
                            SetTrayIcon(Properties.Resources.signedOut);
                            SetProgressState(TaskbarProgressBarState.NoProgress);
                            break;
                    }
                }
                catch
                {
                    // If reading the status throws, the indicators fall back to signed-out.
                    SetTrayIcon(Properties.Resources.signedOut);
                    SetOverlayIcon(Properties.Resources.w7signedOut, "Logged out");
                    SetProgressState(TaskbarProgressBarState.NoProgress);
                }
            }
        }

        /// <summary>
        /// Opens the clicked notification's link in the default browser, but only for absolute http
        /// or https URLs.
        /// </summary>
        private void NotificationsListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                var listView = sender as ListView;
                int index = listView.SelectedIndex;
                // Resetting SelectedIndex to -1 at the end raises this event again, and that
                // second call returns here.
                if (index < 0)
                {
                    return;
                }
                var selection = listView.SelectedItem as NotificationItem;
                if (string.IsNullOrEmpty(selection.href))
                {
                    return;
                }

                Uri link;
                if (TryGetWebUri(selection.href, out link))
                {
                    Process.Start(link.AbsoluteUri);
                }
                // Clearing the selection lets the same notification be clicked again later.
                listView.SelectedIndex = -1;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the shared menu under the in-window button. The Windows 7 build includes an Exit
        /// item, and the older build relies on the tray menu for Exit. On both, the button-tag
        /// handlers are hooked.
        /// </summary>
        private void FennoTecButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Settings.Win7OrHigher)
            {
                BuildTrayMenu(false, true, true, false);
            }
            else
            {
                // button tray has an exit button. 

                BuildTrayMenu(false, false, true, false);
            }
            _fennoTecMenu.PlacementTarget = sender as UIElement;

            _fennoTecMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            _fennoTecMenu.IsOpen = true;
            // Marks the mouse-down handled so the button does not process the press further after
            // the menu opens.
            e.Handled = true;
        }

        /// <summary>
        /// Creates the reusable log-out and log-in items once. Only the log-out item is added here;
        /// BuildTrayMenu adds both on every rebuild.
        /// </summary>
        private void BuildTrayMenuItems()
        {
            logOutItem = new MenuItem();
            logOutItem.Click += logOutItem_Click;
            logOutItem.Header = Translate.T("Main", "LogOut");

            // Client is still null during construction, so the item starts hidden; LogIn and
            // LogOut switch it later.
            if (Client == null)
            {
                logOutItem.Visibility = Visibility.Collapsed;
            }
            else
            {
                logOutItem.Visibility = Visibility.Visible;
            }
            logOutItem.Icon = new System.Windows.Controls.Image()
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/ChatFlowUI;component/Images/Icons/logoutDark16.png")),
                Width = 16,
                Height = 16
            };

            _fennoTecMenu.Items.Add(logOutItem);

            loginItem = new MenuItem();
            loginItem.Click += loginItem_Click;
            loginItem.Header = Translate.T("LogIn");
        }

        /// <summary>
        /// Rebuilds the menu from scratch. The flags choose an Open item, an Exit item, the
        /// button-tag handlers and a Status submenu. For example, a right-click on the tray passes
        /// true, true, false, true, giving Open, Log out, Log in, Settings, About, then a Status
        /// submenu if logged in, and finally Exit.
        /// </summary>
        private void BuildTrayMenu(bool openFennoTec, bool exitFennoTec, bool activateFennoTecButton, bool statusItems)
        {
            // Clearing first is required because logOutItem and loginItem are re-added below, and
            // an item cannot appear in the menu twice.
            _fennoTecMenu.Items.Clear();

            if (openFennoTec)
            {
                var openItem = new MenuItem();
                openItem.Header = Translate.T("Main", "Open");
                openItem.FontWeight = FontWeights.Bold;
                openItem.Click += openItem_Click;
                _fennoTecMenu.Items.Add(openItem);
            }

            _fennoTecMenu.Items.Add(logOutItem);
            _fennoTecMenu.Items.Add(loginItem);

            var settingsItem = new MenuItem();
            settingsItem.Header = Translate.T("Settings", "Settings");
            settingsItem.Click += settingsItem_Click;
            settingsItem.Icon = new System.Windows.Controls.Image() { Source = new BitmapImage(new Uri("pack://application:,,,/ChatFlowUI;component/Images/Icons/settingsDark16.png")) };
            _fennoTecMenu.Items.Add(settingsItem);

            var aboutItem = new MenuItem();
            aboutItem.Header = Translate.T("About", "About");
            aboutItem.Click += aboutItem_Click;
            aboutItem.Icon = new System.Windows.Controls.Image() { Source = new BitmapImage(new Uri("pack://application:,,,/ChatFlowUI;component/Images/Icons/fennotec16.png"))};
            _fennoTecMenu.Items.Add(aboutItem);

            if (statusItems)
            {
                // Null when not logged in, and then the separator and Status header are left out.
                var statusMenus = GenerateStatusMenu();
                if (statusMenus != null)
                {
                    statusMenus.Header = Translate.T("Settings", "Status");
                    _fennoTecMenu.Items.Add(new Separator());
                    _fennoTecMenu.Items.Add(statusMenus);
                }
            }

            if (exitFennoTec)
            {
                _fennoTecMenu.Items.Add(new Separator());

                var exitItem = new MenuItem();
                exitItem.Header = Translate.T("Generic", "Exit");
                exitItem.Click += exitItem_Click;
                _fennoTecMenu.Items.Add(exitItem);
            }

            if (activateFennoTecButton)
            {
                // Removing before adding keeps exactly one subscription no matter how often the
                // menu is rebuilt.
                _fennoTecMenu.Opened -= FennoTecMenu_Opened;
                _fennoTecMenu.Opened += FennoTecMenu_Opened;
                _fennoTecMenu.Closed -= FennoTecMenu_Closed;
                _fennoTecMenu.Closed += FennoTecMenu_Closed;
            }
            else
            {
                _fennoTecMenu.Opened -= FennoTecMenu_Opened;
                _fennoTecMenu.Closed -= FennoTecMenu_Closed;
            }
        }

        /// <summary>
        /// Builds a submenu with Online, Idle and Invisible entries. Only the entry matching the
        /// current status is checked. It returns null when there is no logged-in client.
        /// </summary>
        private MenuItem GenerateStatusMenu()
        {
            if (Client == null || !Client.User.IsLoggedIn)
            {
                return null;
            }

            MenuItem statusMenu = new MenuItem();

            MenuItem onlineItem = new MenuItem();
            onlineItem.Header = Translate.T("Main", "Online");
            onlineItem.IsCheckable = true;
            // The icons are borrowed from the UserNameButton context menu by position, so that
            // menu must keep Online, Idle and Invisible as its first three items in this order.
            onlineItem.Icon = (UserNameButton.ContextMenu.Items[0] as MenuItem).Icon;
            onlineItem.Click += OnlineMenuItem_Click;
            if (Client.User.Status == UserStatus.Online)
            {
                onlineItem.IsChecked = true;
            }
            statusMenu.Items.Add(onlineItem);

            MenuItem idleItem = new MenuItem();
            idleItem.Header = Translate.T("Idle");
            idleItem.IsCheckable = true;
            idleItem.Icon = (UserNameButton.ContextMenu.Items[1] as MenuItem).Icon;
            idleItem.Click += IdleMenuItem_Click;
            if (Client.User.Status == UserStatus.Idle)
            {
                idleItem.IsChecked = true;
            }
            statusMenu.Items.Add(idleItem);

            MenuItem invisibleItem = new MenuItem();
            invisibleItem.Header = Translate.T("Invisible");
            invisibleItem.IsCheckable = true;
            invisibleItem.Icon = (UserNameButton.ContextMenu.Items[2] as MenuItem).Icon;
            invisibleItem.Click += InvisibleMenuItem_Click;
            if (Client.User.Status == UserStatus.Invisible)
            {
                invisibleItem.IsChecked = true;
            }
            statusMenu.Items.Add(invisibleItem);

            return statusMenu;
        }

        /// <summary>
        /// Clears the marker that FennoTecMenu_Opened set on the button's Tag while the menu was
        /// open.
        /// </summary>
        private void FennoTecMenu_Closed(object sender, RoutedEventArgs e)
        {
            FennoTecButton.Tag = string.Empty;
        }

        private void FennoTecMenu_Opened(object sender, RoutedEventArgs e)
        {
            FennoTecButton.Tag = "FennoTecDown";
        }

        /// <summary>
        /// Lets the user pick an image and uploads it as the profile picture. Cancelling the
        /// dialog, or choosing a path that no longer exists, does nothing.
        /// </summary>
        private void UserImage_Click(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.DefaultExt = ".jpg";
            // The translated label is followed by the pattern list, so the dialog shows one filter
            // entry that covers all five image types.
            dialog.Filter = Translate.T("Main", "Images") + "|*.jpg;*.jpeg;*.png;*.gif;*.bmp";
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var filename = dialog.FileName;
            if (File.Exists(filename))
            {
                ChangeUserProfilePicture(filename);
            }
        }

        /// <summary>
        /// Starts the asynchronous upload and shows the loading indicator.
        /// User_ChangeProfilePictureSucceeded or User_ChangeProfilePictureFailed hides it again.
        /// </summary>
        private void ChangeUserProfilePicture(string filename)
        {
            userImageLoading.Visibility = Visibility.Visible;
            _client.User.ChangeProfilePictureAsync(filename);
        }

        /// <summary>
        /// Same flow as the notifications list: only http or https permalinks are opened, and the
        /// selection is cleared so the item can be clicked again.
        /// </summary>
        private void NewsListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                var listView = sender as ListView;
                int index = listView.SelectedIndex;
                if (index < 0)
                {
                    return;
                }
                var selection = listView.SelectedItem as NewsFeedItem;
                if (string.IsNullOrEmpty(selection.PermaLink))
                {
                    return;
                }
                
                Uri link;
                if (TryGetWebUri(selection.PermaLink, out link))
                {
                    Process.Start(link.AbsoluteUri);
                }
                listView.SelectedIndex = -1;
            }
            catch { }
        }

        private static bool TryGetWebUri(string url, out Uri uri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The menu is rebuilt on every click. A left click stops after the rebuild, and only other
        /// buttons open the menu at the mouse position.
        /// </summary>
        private void tray_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            BuildTrayMenu(true, true, false, true);

            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                return;
            }

            _fennoTecMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
            _fennoTecMenu.IsOpen = true;

            Activate();
        }

        /// <summary>
        /// A double-click brings the window back, even when it was hidden to the tray.
        /// </summary>
        private void tray_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            ShowContactList();
        }

        private void aboutItem_Click(object sender, RoutedEventArgs e)
        {
            About.ShowAboutWindow();
        }

        private void loginItem_Click(object sender, RoutedEventArgs e)
        {
            ShowContactList();
            LogIn();
        }

        private void logOutItem_Click(object sender, RoutedEventArgs e)
        {
            ShowContactList();
            LogOut(false);
        }

        private void settingsItem_Click(object sender, RoutedEventArgs e)
        {
            SettingsWindow.ShowSettingsWindow(this);
        }

        private void openItem_Click(object sender, RoutedEventArgs e)
        {
            ShowContactList();
        }

        private void exitItem_Click(object sender, RoutedEventArgs e)
        {
            ExitProperly();
        }

        /// <summary>
        /// Restores a minimized window, shows a hidden one and gives it focus. The tray and taskbar
        /// menu actions call it before they log in or out.
        /// </summary>
        public void ShowContactList()
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Show();
            Focus();
        }

        private void Updates_UpdateAvailable(string URL)
        {
            // The update check reports from another thread, so the call is re-posted to the UI
            // thread before a window is shown.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Updates.UpdateAvailableHandler(Updates_UpdateAvailable), URL);
                return;
            }

            DownloadUpdate.Show(URL);
        }

        /// <summary>
        /// Each list is shown only when it has items, and its placeholder label is shown otherwise.
        /// </summary>
        private void Contacts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ContactListView.Visibility = OnlineContacts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            NoContactsOnlineLabel.Visibility = OnlineContacts.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

            ContactSearchListView.Visibility = SearchContacts.Count == 0
                                                   ? Visibility.Collapsed
                                                   : Visibility.Visible;
            NoContactsFoundLabel.Visibility = SearchContacts.Count > 0
                                                  ? Visibility.Collapsed
                                                  : Visibility.Visible;
        }

        /// <summary>
        /// Fills the email box from the chosen saved account. Setting txtEmail.Text then raises
        /// CredentialsChanged, which loads that account's details.
        /// </summary>
        private void userStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != userStore)
            {
                return;
            }
            
            var selectedItem = userStore.SelectedItem as ComboBoxItem;
            if (selectedItem == null)
            {
                return;
            }

            foreach (var store in Settings.Values.UserData)
            {
                // Entries are matched through the square image path stored in the item's Tag by
                // UserDataCache_UserDataCacheChanged.
                if (selectedItem.Tag != null && store.SquareImagePath == selectedItem.Tag.ToString())
                {
                    txtEmail.Text = store.Email;
                    return;
                }
            }

            // If no entry matches, the item's displayed text is used. That text is the account's
            // name when one is stored, and its email otherwise.
            txtEmail.Text = selectedItem.Content as string;
        }


        /// <summary>
        /// Client
        /// </summary>
        /// 
        public ChatClient Client
        {
            get
            {
                return _client;
            }
            // Detaches every handler from the old client before replacing it, so a discarded
            // client can no longer update this window. The new client is passed to the chat window
            // host and then gets the same set of handlers. Assigning null only detaches.
            private set
            {
                if (_client != null)
                {
                    _client.LogInProgress -= Client_LogInProgress;
                    _client.NewsAvailable -= Client_NewsAvailable;
                    _client.LoggedOut -= Client_LoggedOut;

                    _client.Contacts.ListUpdated -= Contacts_ListUpdated;
                    _client.Contacts.StatusChange -= Contacts_StatusChange;

                    _client.User.InformationAvailable -= User_InformationAvailable;
                    _client.User.PropertyChanged -= User_PropertyChanged;
                    _client.User.ChangeProfilePictureSucceeded -= User_ChangeProfilePictureSucceeded;
                    _client.User.ChangeProfilePictureFailed -= User_ChangeProfilePictureFailed;
                    _client.User.PublishSucceeded -= User_PublishSucceeded;

                    _client.Notifications.NotificationsUpdated -= Notifications_NotificationsUpdated;
                    _client.Notifications.NewNotificationReceived -= Notifications_NewNotificationReceived;
                }

                _client = value;
                _imWindowHost.Client = value;

                if (_client == null)
                {
                    return;
                }

                _client.LogInProgress += Client_LogInProgress;
                _client.Contacts.ListUpdated += Contacts_ListUpdated;
                _client.Contacts.StatusChange += Contacts_StatusChange;
                _client.NewsAvailable += Client_NewsAvailable;
                _client.LoggedOut += Client_LoggedOut;

                _client.User.InformationAvailable += User_InformationAvailable;
                _client.User.PublishSucceeded += User_PublishSucceeded;
                _client.User.PropertyChanged += User_PropertyChanged;
                _client.User.ChangeProfilePictureSucceeded += User_ChangeProfilePictureSucceeded;
                _client.User.ChangeProfilePictureFailed += User_ChangeProfilePictureFailed;

                _client.Notifications.NotificationsUpdated += Notifications_NotificationsUpdated;
                _client.Notifications.NewNotificationReceived += Notifications_NewNotificationReceived;

            }
        }

        /// <summary>
        /// Rebuilds the idle monitor from the current settings. Any existing monitor is stopped and
        /// unhooked first. A new one is made only when a client exists and AutoIdle is on, with
        /// AutoIdleTime read as minutes, so 5 gives a 5-minute timeout. LogIn Done and LogOut both
        /// call this.
        /// </summary>
        internal void UpdateIdleTimer()
        {
            if (_userIdle != null)
            {
                _userIdle.StopMonitoring();
                _userIdle.UserIsIdle -= _userIdle_UserIdle;
                _userIdle.UserReturn -= _userIdle_UserReturn;
                _userIdle = null;
            }

            if (_client == null || !Settings.Values.AutoIdle)
            {
                return;
            }

            _userIdle = new UserIdle(this, new TimeSpan(0, Settings.Values.AutoIdleTime, 0));
            _userIdle.UserIsIdle += _userIdle_UserIdle;
            _userIdle.UserReturn += _userIdle_UserReturn;
        }

        /// <summary>
        /// Restores Online only when _userIdle_UserIdle set _returnOnline. A user who chose Idle or
        /// Invisible by hand therefore keeps that status when activity resumes.
        /// </summary>
        private void _userIdle_UserReturn()
        {
            if (Client != null && _returnOnline)
            {
                SetUserStatus(UserStatus.Online);
            }
            _returnOnline = false;
        }

        /// <summary>
        /// Auto-idle applies only to an Online user. It records _returnOnline so the later return
        /// can undo exactly this change.
        /// </summary>
        private void _userIdle_UserIdle()
        {
            if (Client == null)
            {
                return;
            }

            if (Client.User.Status != UserStatus.Online)
            {
                return;
            }

            SetUserStatus(UserStatus.Idle);
            _returnOnline = true;
        }

        /// <summary>
        /// Always posted to the Dispatcher, because the upload reports from outside the UI thread.
        /// The failure reason is not shown; a translated warning is shown instead.
        /// </summary>
        private void User_ChangeProfilePictureFailed(string reason)
        {
            Dispatcher.BeginInvoke((Action) (() =>
            {
                userImageLoading.Visibility = Visibility.Collapsed;
                ShowMessage(Translate.T("Main", "ChangePPFailed", true), MessageBoxButton.OK, MessageBoxImage.Warning);
            }), null);
        }

        private void User_ChangeProfilePictureSucceeded()
        {
            Dispatcher.BeginInvoke((Action) (() =>
            {
                userImageLoading.Visibility = Visibility.Collapsed;
            }), null);
        }

        /// <summary>
        /// The setting is checked before marshalling, so disabled alerts never cost a Dispatcher
        /// round trip.
        /// </summary>
        private void Notifications_NewNotificationReceived(NotificationItem notification)
        {
            if (!Settings.Values.NotificationsAlert)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new NewNotificationReceivedHandler(Notifications_NewNotificationReceived), notification);
                return;
            }

            Alert.Show(this, notification);
        }

        /// <summary>
        /// Replaces the notification list. Items with an empty title are skipped, and unread ones
        /// are counted by an is_unread value of "1". For example, three items, one without a title
        /// and one unread, give two rows and a bubble showing 1.
        /// </summary>
        private void Notifications_NotificationsUpdated(System.Collections.Generic.List<NotificationItem> notificationItems)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new NotificationsUpdatedHandler(Notifications_NotificationsUpdated), notificationItems);
                return;
            }

            NotificationsCollection.Clear();
            int unreadCount = 0;
            foreach (var notification in notificationItems)
            {
                if (string.IsNullOrEmpty(notification.title_text))
                {
                    continue;
                }
                if (notification.is_unread == "1")
                {
                    unreadCount++;
                }
                NotificationsCollection.Add(notification);
            }

            NotificationsBubble.Content = unreadCount.ToString();

            NotificationsBubble.Visibility = unreadCount == 0 ? Visibility.Collapsed : Visibility.Visible;
            MarkAsRead.Visibility = Visibility.Collapsed;

            // The empty-state check uses the count received, not the filtered count. A batch made
            // only of title-less items therefore shows an empty list rather than the placeholder.
            if (notificationItems.Count == 0)
            {
                NotificationsListView.Visibility = Visibility.Collapsed;
                NoNotificationsAvailable.Visibility = Visibility.Visible;
            }
            else
            {
                NotificationsListView.Visibility = Visibility.Visible;
                NoNotificationsAvailable.Visibility = Visibility.Collapsed;

                // The manual mark-as-read button appears only when auto-clearing is off and
                // something is unread.
                if (!Settings.Values.NotificationsClear && unreadCount > 0)
                {
                    MarkAsRead.Visibility = Visibility.Visible;
                }
            }
            // the user is already looking at notifications. thus the app should act as if it's been read
            if (ContactListTab.SelectedIndex == 3)
            {
                ClearNotifications();
            }
        }

        /// <summary>
        /// Raises pop-up alerts for contact status transitions, each behind its own setting.
        /// Offline to Online or Idle gives LoggedIn, Online or Idle to Offline gives LoggedOut,
        /// Online to Idle gives NowIdle, and Idle to Online gives NoIdle. Contacts without a name
        /// are ignored.
        /// </summary>
        private void Contacts_StatusChange(Contact contact)
        {
            if (contact == null || string.IsNullOrEmpty(contact.Name))
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ContactHandler.StatusChangeEventHandler(Contacts_StatusChange), contact);
                return;
            }

            if (Settings.Values.OnlineAlert)
            {
                if (contact.Status == ContactStatus.Online || contact.Status == ContactStatus.Idle)
                {
                    if (contact.PreviousStatus == ContactStatus.Offline)
                    {
                        Alert.Show(this, contact, Translate.T("Alerts", "LoggedIn"));
                    }
                }
            }

            if (Settings.Values.OfflineAlert && contact.Status == ContactStatus.Offline)
            {
                if (contact.PreviousStatus == ContactStatus.Idle || contact.PreviousStatus == ContactStatus.Online)
                {
                    Alert.Show(this, contact, Translate.T("Alerts", "LoggedOut"));
                }
            }

            if (Settings.Values.IdleAlert && contact.PreviousStatus == ContactStatus.Online && contact.Status == ContactStatus.Idle)
            {
                Alert.Show(this, contact, Translate.T("Alerts", "NowIdle"));
            }

            if (Settings.Values.IdleComeBackAlert && contact.Status == ContactStatus.Online && contact.PreviousStatus == ContactStatus.Idle)
            {
                Alert.Show(this, contact, Translate.T("Alerts", "NoIdle"));
            }
        }

        /// <summary>
        /// Only Status changes are handled. They update the status icon next to the user's name and
        /// then every tray and taskbar indicator.
        /// </summary>
        private void User_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e == null || Client == null)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new PropertyChangedEventHandler(User_PropertyChanged), sender, e);
                return;
            }

            switch (e.PropertyName)
            {
                case "Status":
                    switch (Client.User.Status)
                    {
                        case UserStatus.Online: UserStatusIcon.Source = available8x8; break;
                        case UserStatus.Idle: UserStatusIcon.Source = idle8x8; break;
                        // Invisible deliberately falls into the default branch, so it shows the
                        // same image as offline.
                        case UserStatus.Invisible:
                        default: UserStatusIcon.Source = offline8x8; break;
                    }
                    UpdateTrayIcon();
                    break;
            }
        }

        /// <summary>
        /// Reacts to the server ending the session. A banned user keeps the client object and sees
        /// the notification panel. Chat-disabled accounts are logged out with an error message. Any
        /// other case is a forced log-out.
        /// </summary>
        private void Client_LoggedOut()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ParameterlessEventHandler(Client_LoggedOut));
                return;
            }

            if (Client != null && Client.User.Status == UserStatus.Banned)
            {
                notification.Visibility = Visibility.Visible;
                ShowContactList();
            }
            else if (Client != null && Client.User.Status == UserStatus.ChatDisabled)
            {
                LogOut();
                ShowMessage(Translate.T("Main", "ChatFailM"),
                            MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (Client != null)
            {
                LogOut();
            }
            UpdateTrayIcon();
        }

        /// <summary>
        /// Shows the user's name and picture once the client loads them, and copies them into the
        /// stored account entry. The saved-accounts combo box then shows the name instead of the
        /// email.
        /// </summary>
        private void User_InformationAvailable()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ParameterlessEventHandler(User_InformationAvailable));
                return;
            }

            if (_client == null)
            {
                return;
            }
            UserName.Text = _client.User.Name;

            UserImage.ImageSource = _client.User.PicSquare;

            // Save data to cache
            UserDataCache userData = UserDataCache.Find(_client.User.Email, true);
            userData.Name = _client.User.Name;
            userData.FirstName = _client.User.FirstName;
            userData.SmallImagePath = _client.User.PicSmall;
            userData.SquareImagePath = _client.User.PicSquare;
            // Saved right away so the stored name and images survive even if the application ends
            // before logging out.
            Settings.Save();

            UserDataCache_UserDataCacheChanged();
            LoginSubText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Parses the news XML and replaces the feed. A null parse result leaves the feed empty,
        /// and the "no news" label is shown.
        /// </summary>
        private void Client_NewsAvailable(string xml)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ChatClient.NewsAvailableEventHandler(Client_NewsAvailable), xml);
                return;
            }

            var collection = NewsFeedItem.Parse(xml);
            _newsFeedCollection.Clear();
            if (collection != null)
            {
                foreach (NewsFeedItem item in collection)
                {
                    _newsFeedCollection.Add(item);
                }
            }

            if (NewsFeed.Count > 0)
            {
                NewsListView.Visibility = Visibility.Visible;
                NewsListView.Focus();
            }
            else
            {
                NewsListView.Visibility = Visibility.Collapsed;
            }
            NoNewsAvailable.Visibility = NewsFeed.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            // The loading indicator was turned on when the news tab was selected in
            // ContactListTab_SelectionChanged, and it is turned off here after every result.
            NewsLoading.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Syncs OnlineContacts with the client's online list without rebuilding it. New contacts
        /// are added, with their cached star applied and search membership checked against the
        /// current search text, and missing ones are removed from both lists. Then everything is
        /// re-sorted and the previous selections are restored.
        /// </summary>
        private void Contacts_ListUpdated()
        {
            if (Client == null)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ParameterlessEventHandler(Contacts_ListUpdated));
                return;
            }

            // Selections are captured before sorting, because the Move calls in SortContacts can
            // change which item a ListView shows as selected.
            Object selected = ContactListView.SelectedItem;
            Object selectedSearch = ContactSearchListView.SelectedItem;

            // Iterates over a copy, so a concurrent change to the client's list cannot invalidate
            // this loop.
            List<Contact> contacts = new List<Contact>(Client.Contacts.OnlineList);
            ContactCacheData contactCache;

            foreach (var contact in contacts)
            {
                if (!OnlineContacts.Contains(contact))
                {
                    contactCache = CacheManager.Find(contact.ID);
                    if (contactCache.Star)
                    {
                        contact.Starred = true;
                    }

                    OnlineContacts.Add(contact);
                    // For example, with "an" in the search box, a newly online "Dana" goes into
                    // both lists, while "Bob" goes only into OnlineContacts.
                    if (!string.IsNullOrEmpty(contact.Name) && contact.Name.ToLower().Contains(ContactSearch.Text.ToLower()) && !_searchContactsCollection.Contains(contact))
                    {
                        _searchContactsCollection.Add(contact);
                    }
                }
            }

            // Remove the contacts that are not onlihe
            {
                var removeOnline = new List<Contact>();
                foreach (var onlineContact in OnlineContacts)
                {
                    if (!_client.Contacts.OnlineList.Contains(onlineContact))
                    {
                        removeOnline.Add(onlineContact);
                    }
                }
                foreach (var contact in removeOnline)
                {
                    OnlineContacts.Remove(contact);
                    if (!string.IsNullOrEmpty(contact.Name) && contact.Name.ToLower().Contains(ContactSearch.Text.ToLower()) && _searchContactsCollection.Contains(contact))
                    {
                        _searchContactsCollection.Remove(contact);
                    }
                }
            }


            SortContacts();
            // Reselects only items still present, so a contact that went offline leaves no
            // selection.
            if (selected != null && ContactListView.Items.Contains(selected))
            {
                ContactListView.SelectedItem = selected;
            }

            if (selectedSearch != null && ContactSearchListView.Items.Contains(selectedSearch))
            {
                ContactSearchListView.SelectedItem = selectedSearch;
            }
        }

        /// <summary>
        /// Orders both lists in passes. First comes status order (ContactSorting 1) or name order,
        /// then starred or frequent contacts for the online list when EnableFavSort is on, and
        /// finally unread contacts in both. Each pass moves its contacts to the front, so unread
        /// contacts end up first, ahead of favourites, ahead of the rest.
        /// </summary>
        internal void SortContacts()
        {
            if (Settings.Values.ContactSorting == 1)
            {
                StatusSort(_onlineContacts);
                StatusSort(_searchContactsCollection);
            }
            else
            {
                _onlineContacts.Sort(x => x.Name, ListSortDirection.Ascending);
                _searchContactsCollection.Sort(x => x.Name, ListSortDirection.Ascending);
            }

            if (Settings.Values.EnableFavSort)
            {
                // A ContactFavouriteSorting of 1 favours starred contacts. Any other value favours
                // the most messaged contacts.
                if (Settings.Values.ContactFavouriteSorting == 1)
                {
                    StarSort(_onlineContacts);
                }
                else
                {
                    FrequentSort(_onlineContacts);
                }
            }
            UnreadSort(_onlineContacts);
            UnreadSort(_searchContactsCollection);
        }

        /// <summary>
        /// Moves contacts with any sent or received messages to the front, ordered by total
        /// messages descending. For example, A with 10, B with 3 and C with 0 gives A, B and then C
        /// in its existing place. It does nothing before a cache exists.
        /// </summary>
        private void FrequentSort(SortableObservableCollection<Contact> list)
        {
            if (CacheManager == null)
            {
                return;
            }

            Dictionary<Contact, long> unSortedDict = new Dictionary<Contact, long>();
            ContactCacheData value;
            foreach (var contact in list)
            {
                value = CacheManager.Find(contact.ID);
                if (value.RecvMessages + value.SentMessages > 0)
                {
                    unSortedDict.Add(contact, value.RecvMessages + value.SentMessages);
                }
            }

            var sortedOnlineContacts = (from entry in unSortedDict orderby entry.Value descending select entry.Key);
            int i = 0;
            foreach (Contact contact in sortedOnlineContacts)
            {
                // Moving the i-th highest contact to index i builds the ranked block at the top
                // while the rest keep their relative order.
                list.Move(list.IndexOf(contact), i);
                i++;
            }
        }

        /// <summary>
        /// Moves starred contacts to the front, ordered by ContactSorter. The moves go into
        /// _onlineContacts, which is the only list SortContacts passes to it.
        /// </summary>
        private void StarSort(SortableObservableCollection<Contact> list)
        {
            var starredContacts = list.Where(contact => contact.Starred).ToList();

            if (starredContacts.Count == 0)
            {
                return;
            }

            starredContacts.Sort(new ContactSorter());
            int i = 0;
            foreach (Contact contact in starredContacts)
            {
                _onlineContacts.Move(_onlineContacts.IndexOf(contact), i);
                i++;
            }
        }

        /// <summary>
        /// Moves contacts with unread messages to the front in UnreadMessageContactSorter order.
        /// Moving them one by one to their rank, from 0 upward, places each at its final index
        /// without disturbing the ones already placed.
        /// </summary>
        private static void UnreadSort(SortableObservableCollection<Contact> list)
        {
            var unreadContacts = list.Where(item => item.NUnreadMessages > 0).ToList();
            if (unreadContacts.Count == 0)
            {
                return;
            }
            unreadContacts.Sort(new UnreadMessageContactSorter());

            foreach (var contact in unreadContacts)
            {
                list.Move(list.IndexOf(contact), unreadContacts.IndexOf(contact));
            }
        }

        /// <summary>
        /// Online contacts come first and Idle contacts second, each block ordered by
        /// ContactSorter. Contacts with any other status keep their order after them. For example,
        /// Idle Z, Online B, Online A becomes A, B, Z.
        /// </summary>
        private static void StatusSort(SortableObservableCollection<Contact> list)
        {
            var onlineContacts = list.Where(item => item.Status == ContactStatus.Online).ToList();
            var idledContacts = list.Where(item => item.Status == ContactStatus.Idle).ToList();

            onlineContacts.Sort(new ContactSorter());
            idledContacts.Sort(new ContactSorter());
            var combined = new List<Contact>();
            combined.AddRange(onlineContacts);
            combined.AddRange(idledContacts);

            foreach (var contact in combined)
            {
                list.Move(list.IndexOf(contact), combined.IndexOf(contact));
            }
        }

        /// <summary>
        /// Drives the UI through login. Each failure kind logs out forcibly first, so the form is
        /// back before the error box appears. Done swaps to the logged-in view and starts the
        /// timers, and every progress value ends by refreshing the indicators.
        /// </summary>
        private void Client_LogInProgress(ELogInProgress progress, ErrorMessages errors)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new ChatClient.LogInProgressHandler(Client_LogInProgress), progress,
                                           errors);
                    return;
                }

                switch (progress)
                {
                    case ELogInProgress.FailRetry:
                        LogOut(true);
                        ShowMessage(Translate.T("Main", "LoginFail"), MessageBoxButton.OK, MessageBoxImage.Error);
                        break;

                    case ELogInProgress.FailNotVerified:
                        LogOut(true);
                        ShowMessage(Translate.T("Main", "LoginFailUnverified"), MessageBoxButton.OK, MessageBoxImage.Error);
                        break;

                    case ELogInProgress.FailInvalidPassword:
                        LogOut(true);
                        ShowMessage(Translate.T("Main", "LoginFailPw"), MessageBoxButton.OK, MessageBoxImage.Error);
                        // Only the invalid-password case empties the password box and focuses it
                        // for retyping.
                        txtPassword.Password = string.Empty;
                        txtPassword.Focus();
                        break;

                    case ELogInProgress.FailException:
                        // Only the exception case writes the error details to the log before the
                        // message.
                        ErrorLog.Log(errors);
                        LogOut(true);
                        ShowMessage(Translate.T("Main", "LoginFailEx"), MessageBoxButton.OK, MessageBoxImage.Error);
                        break;

                    case ELogInProgress.FailUnknown:
                        LogOut(true);
                        ShowMessage(Translate.T("Main", "LoginFailUn"), MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case ELogInProgress.Done:
                        // do updates on done
                        Updates.Check();
                        // Delays the logged-in buttons animation by 800 ms. The tick checks Client
                        // again because a log-out may happen within that delay.
                        _dt = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 800), DispatcherPriority.Normal,
                                                  delegate
                                                  {
                                                      if (Client != null)
                                                      {
                                                          PlayStoryboard("loggedInButtonsSB");
                                                      }
                                                      _dt.Stop();
                                                  }, Dispatcher);

                        var usercache = UserDataCache.Find(Client.User.Email, true);
                        // The suggestion panel is scheduled only when the account's HasPostInstall
                        // flag is set. The flag is cleared and saved at once, so later logins skip
                        // it.
                        if (usercache.HasPostInstall)
                        {
                            _dtSuggest = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
                            _dtSuggest.Tick += dtSuggest_Tick;
                            _dtSuggest.Interval = new TimeSpan(0, 0, 30);
                            _dtSuggest.Start();
                            usercache.HasPostInstall = false;
                            Settings.Save();
                        }

                        LogInGrid.Visibility = Visibility.Collapsed;
                        LoggingInGrid.Visibility = Visibility.Collapsed;
                        pbLogin.Visibility = Visibility.Collapsed;
                        ucLogin.Visibility = Visibility.Collapsed;

                        UserStatusIcon.Visibility = Visibility.Visible;
                        UserNameButton.IsEnabled = true;
                        nameDropDown.Visibility = Visibility.Visible;
                        LoginSubText.Visibility = Visibility.Collapsed;
                        buttonStatusMessage.Visibility = Visibility.Visible;
                        UserImage.IsClickable = true;
                        UserImage.ToolTip = Translate.T("Main", "ChangePP");

                        BecomeCFFan();

                        // Tab 1 is the online contacts list, which this window uses as its default
                        // tab elsewhere.
                        ContactListTab.SelectedIndex = 1;
                        ContactListView.Focus();
                        UpdateIdleTimer();
                        PlayStoryboard("contactListSB");
                        break;
                }
                // Runs for every progress value, including intermediate ones, so the taskbar shows
                // the logging-in progress state.
                UpdateTrayIcon();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error handling LoginProgress " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// One-shot: shows the panel and releases the timer through StopSuggest.
        /// </summary>
        private void dtSuggest_Tick(object sender, EventArgs e)
        {
            suggestToFriends.Visibility = Visibility.Visible;
            StopSuggest();
        }

        /// <summary>
        /// Rebuilds the saved-accounts combo box. Each item shows the name, or the email when no
        /// name is stored, and carries the square image path in its Tag for
        /// userStore_SelectionChanged. The box is disabled when nothing is stored.
        /// </summary>
        private void UserDataCache_UserDataCacheChanged()
        {
            userStore.Items.Clear();
            foreach (var cache in Settings.Values.UserData)
            {
                var item = new ComboBoxItem()
                {
                    Content = !string.IsNullOrEmpty(cache.Name) ? cache.Name : cache.Email,
                    Tag = cache.SquareImagePath
                };

                userStore.Items.Add(item);
            }
            userStore.IsEnabled = userStore.Items.Count != 0;
        }

        /// <summary>
        /// On Windows 7 and later, closing always exits through ExitProperly. Otherwise CloseAction
        /// decides: 0 asks the user, 1 and 2 hide to the tray, and 3 exits after a log-out that may
        /// ask for confirmation and be cancelled.
        /// </summary>
        private void ContactList_Closing(object sender, CancelEventArgs e)
        {
            if (Settings.Win7OrHigher)
            {
                ExitProperly();
                return;
            }

            switch (Settings.Values.CloseAction)
            {
                case 0:
                    // The close is cancelled first and the question dialog is posted at Background
                    // priority, so it opens after this handler has returned. The window stays open
                    // unless the user chooses Exit.
                    e.Cancel = true;

                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (DispatcherOperationCallback) delegate
                    {
                        var dialog = new CloseWindowQuestion {Owner = this};
                        switch (dialog.ShowDialog())
                        {
                            case CloseWindowQuestion.CloseWindowAnswer.Minimize:
                                MinimizeToTray();
                                break;

                            case CloseWindowQuestion.CloseWindowAnswer.Exit:
                                if (LogOut(false))
                                {
                                    ExitProperly();
                                }
                                else
                                {
                                    e.Cancel = true;
                                }
                                break;
                        }
                        return null;
                    }
                    );
                    break;

                case 1:
                case 2:
                    e.Cancel = true;

                    MinimizeToTray();
                    break;

                case 3:
                    // LogOut(false) asks for confirmation when chat tabs are open. Declining keeps
                    // the window open and the session alive.
                    if (LogOut(false))
                    {
                        ExitProperly();
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Posted at Background priority so it runs after the current close or click handling. With
        /// taskbar support the window is minimized. Otherwise it is hidden to the tray.
        /// </summary>
        private void MinimizeToTray()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (DispatcherOperationCallback)delegate
            {
                if (Settings.Win7OrHigher)
                {
                    WindowState = WindowState.Minimized;
                }
                else
                {
                    // The tray balloon is shown only the first time. ShowTrayInfo is cleared and
                    // saved before the 5000 ms balloon appears.
                    if (Settings.Values.ShowTrayInfo)
                    {
                        Settings.Values.ShowTrayInfo = false;
                        Settings.Save();
                        _tray.ShowBalloonTip(5000, "FennoTec", Translate.T("Main", "TrayMsg"), System.Windows.Forms.ToolTipIcon.Info);
                    }

                    Hide();
                }

                return null;
            }
            );
        }
        
        /// <summary>
        /// Runs once the window exists. It auto-logs-in the configured account when both an email
        /// and a stored encrypted password are present, and then builds the taskbar thumbnail
        /// buttons, which need the window's handle.
        /// </summary>
        private void ContactList_Loaded(object sender, RoutedEventArgs e)
        {
            // Auto log in
            var userData = UserDataCache.Find(Settings.Values.AutoLoginAccount, false);
            if (userData != null && !(string.IsNullOrEmpty(userData.Email)) && !(string.IsNullOrEmpty(userData.Password)))
            {
                txtEmail.Text = userData.Email;
                // The stored password is decrypted with the account email as the second argument,
                // the same pair that EncryptString received in LogIn.
                txtPassword.Password = Encrypt.DecryptString(userData.Password, userData.Email);
                LogIn();
            }
            UpdateTrayIcon();
            if (WindowsTaskbar != null)
            {
                var wih = new System.Windows.Interop.WindowInteropHelper(this);
                var handle = wih.Handle;

                try
                {
                    // Starts disabled with the dark icon. UpdateTrayIcon enables it once a client
                    // is logged in.
                    _w7ButtonLogOut = new ThumbnailToolbarButton(Properties.Resources.logOutDark, Translate.T("Main", "LogOut"))
                    {
                        Enabled = false
                    };
                    _w7ButtonLogOut.Click += w7buttonLogOut_Click;

                    _w7ButtonSettings = new ThumbnailToolbarButton(Properties.Resources.settings7, Translate.T("Settings", "Settings"));
                    _w7ButtonSettings.Click += w7buttonSettings_Click;

                    var closeButton = new ThumbnailToolbarButton(Properties.Resources.exit, Translate.T("Generic", "Exit"));
                    // The thumbnail Exit quits only if the confirmation inside LogOut(false) is
                    // accepted.
                    closeButton.Click += new EventHandler<ThumbnailButtonClickedEventArgs>(
                        delegate
                        {
                            if (LogOut(false))
                            {
                                ExitProperly();
                            }
                        });

                    TaskbarManager.Instance.ThumbnailToolbars.AddButtons(handle, _w7ButtonLogOut, _w7ButtonSettings, closeButton);
                }
                catch
                {
                    
                }
            }
        }

        private void w7buttonSettings_Click(object sender, ThumbnailButtonClickedEventArgs e)
        {
            SettingsWindow.ShowSettingsWindow(this);
        }

        /// <summary>
        /// Brings the window back before logging out, so any confirmation box appears over a
        /// visible window.
        /// </summary>
        private void w7buttonLogOut_Click(object sender, ThumbnailButtonClickedEventArgs e)
        {
            ShowContactList();
            Show();
            LogOut(false);
        }
        
        /// <summary>
        /// Enter opens a chat with the selected contact, like a double-click. A null event argument
        /// is passed because the handler never reads it.
        /// </summary>
        private void ContactListView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ContactListView_MouseDoubleClick(sender, null);
            }
        }

        /// <summary>
        /// Opens, or brings forward, the chat window for the selected contact through the host. Any
        /// exception is caught and ignored.
        /// </summary>
        private void ContactListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var contact = ((ListView)sender).SelectedItem as Contact;
                if (contact == null)
                {
                    return;
                }
                var iw = _imWindowHost.Find(Client, contact, true);
                _imWindowHost.Show(iw);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Removes the stored account for the typed email and resets the form. Clearing txtEmail
        /// raises CredentialsChanged, which resets the remaining login fields.
        /// </summary>
        private void ForgetMe(object sender, MouseButtonEventArgs e)
        {
            if (txtEmail.Text.Length > 0)
            {
                var ud = UserDataCache.Find(txtEmail.Text, true);
                UserDataCache.Remove(ud);
            }

            cbRememberDetails.IsChecked = false;
            txtEmail.Text = string.Empty;
            txtPassword.Password = string.Empty;
            txtEmail.Focus();
        }

        #region Log In/Out
        /// <summary>
        /// Starts a login from the form. A second call while a client exists throws on purpose, and
        /// the catch reports it in a message box. The client is assigned before Login so that its
        /// progress events already reach Client_LogInProgress.
        /// </summary>
        private void LogIn()
        {
            try
            {
                if (Client != null)
                {
                    throw new Exception("LogIn already called.");
                }

                ContactStatus initialContactStatus = ContactStatus.Online;
                // Combo index 1 maps to Idle, index 2 to Offline, and anything else, including no
                // selection, to Online.
                switch (cbInitialStatus.SelectedIndex)
                {
                    case 1:
                        initialContactStatus = ContactStatus.Idle;
                        break;
                    case 2:
                        initialContactStatus = ContactStatus.Offline;
                        break;
                    default:
                        break;
                }

                Client = new ChatClient(txtEmail.Text, txtPassword.Password, initialContactStatus);
                Client.ContactLoadingInterval = Settings.Values.ContactCheckFrequency;

                Client.Login();

                UserName.Text = Translate.T("Main", "Logging");
                LoginSubText.Text = Translate.T("Main", "Wait");

                LogInGrid.Visibility = Visibility.Collapsed;
                LoggedInGrid.Visibility = Visibility.Collapsed;
                LoggingInGrid.Visibility = Visibility.Visible;

                logOutItem.Visibility = Visibility.Visible;
                loginItem.Visibility = Visibility.Collapsed;

                if (Settings.Win7OrHigher)
                {
                    pbLogin.Visibility = Visibility.Visible;
                }
                else
                {
                    ucLogin.Visibility = Visibility.Visible;
                }

                var userData = UserDataCache.Find(txtEmail.Text, true);

                // Remembered accounts store the password encrypted with the email. Auto-login is
                // turned on for this account when its box is ticked, and turned off when the box
                // is unticked and this account was the auto-login one. Unremembered accounts have
                // their stored password erased.
                if (cbRememberDetails.IsChecked == true)
                {
                    userData.Password = Encrypt.EncryptString(txtPassword.Password, userData.Email);

                    if (cbLoginAutomatically.IsChecked == true)
                    {
                        Settings.Values.AutoLoginAccount = userData.Email;
                    }
                    else if (Settings.Values.AutoLoginAccount == txtEmail.Text)
                    {
                        Settings.Values.AutoLoginAccount = string.Empty;
                    }
                }
                else
                {
                    userData.Password = string.Empty;
                }
                userData.InitialStatusIndex = cbInitialStatus.SelectedIndex;
                // Recorded so the next start prefills this email (see the constructor).
                Settings.Values.LastLoginAccount = txtEmail.Text;
                Settings.Save();
                btnCancelLogin.Focus();

                UpdateTrayIcon();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "LogIn() error: " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Parameterless overload used by client-driven log-outs. It never asks for confirmation.
        /// </summary>
        private bool LogOut()
        {
            return LogOut(true);
        }

        /// <summary>
        /// Returns true when the UI was reset to the logged-out state. It returns false when the
        /// user cancelled the open-chats confirmation, asked only when forced is false and tabs are
        /// open, or when an exception was reported.
        /// </summary>
        private bool LogOut(bool forced)
        {
            try
            {
                if (!forced && _imWindowHost.TabCount > 0 && ShowMessage(Translate.T("Main", "LOConv"), MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                {
                    return false;
                }

                // Reloads the login form for the current email, so stored credentials reappear
                // after logging out.
                CredentialsChanged(null, null);

                SearchContacts.Clear();
                OnlineContacts.Clear();
                NewsFeed.Clear();
                NotificationsCollection.Clear();
                Alert.CloseAll();

                if (Client != null)
                {
                    // The contact cache is saved and dropped, so stars and counts persist, and the
                    // next user gets a fresh cache from CacheManager.
                    if (CacheManager != null)
                    {
                        CacheManager.Save();
                        _cacheManager = null;
                    }

                    // The close animations are skipped while still logging in, because the
                    // logged-in view was never shown.
                    if (Client.User.Status != UserStatus.LoggingIn)
                    {
                        PlayStoryboard("contactListSBClose");
                        PlayStoryboard("loggedOutButtonsSB");
                    }

                    Client.LogOut();
                    // Setting Client to null detaches every client handler and clears the host's
                    // client, so late events from the old session no longer reach this window.
                    Client = null;
                }
                else
                {
                    LoggedInButtons.Visibility = Visibility.Collapsed;
                }
                StopSuggest();
                // Called after Client is null, so it only tears down the idle monitor.
                UpdateIdleTimer();

                _imWindowHost.CloseAllTabs();
                _imWindowHost.Close();
                Alert.CloseAll();
                ContactListTab.SelectedIndex = 1;
                buttonStatusMessage.Visibility = Visibility.Collapsed;
                enterStatusMessage.Visibility = Visibility.Collapsed;
                suggestToFriends.Visibility = Visibility.Collapsed;
                UserStatusIcon.Visibility = Visibility.Collapsed;
                LoginSubText.Visibility = Visibility.Visible;
                LogInGrid.Visibility = Visibility.Visible;
                LoggedInGrid.Visibility = Visibility.Collapsed;
                LoggingInGrid.Visibility = Visibility.Collapsed;
                logOutItem.Visibility = Visibility.Collapsed;
                NotificationsBubble.Visibility = Visibility.Collapsed;
                UserNameButton.IsEnabled = false;
                UserImage.Opacity = 1;
                UserImage.IsClickable = false;
                UserImage.ToolTip = null;
                NotificationsListView.Visibility = Visibility.Collapsed;
                NoNotificationsAvailable.Visibility = Visibility.Visible;
                MarkAsRead.Visibility = Visibility.Collapsed;
                userImageLoading.Visibility = Visibility.Collapsed;
                nameDropDown.Visibility = Visibility.Collapsed;
                notification.Visibility = Visibility.Hidden;
                pbLogin.Visibility = Visibility.Collapsed;
                ucLogin.Visibility = Visibility.Collapsed;
                statusUpdateText.Text = String.Empty;
                ContactSearch.Text = String.Empty;
                buttonStatusMessage.Content = Translate.T("Main", "WhatUpdate");

                UpdateTrayIcon();

                if (txtEmail.Text.Length != 0)
                {
                    btnLogin.Focus();
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error calling LogOut() " + ex.Message + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Does nothing when no suggestion timer is running. Otherwise it stops the timer, unhooks
        /// it and drops it.
        /// </summary>
        private void StopSuggest()
        {
            if (_dtSuggest == null)
            {
                return;
            }
            _dtSuggest.Stop();
            _dtSuggest.Tick -= dtSuggest_Tick;
            _dtSuggest = null;
        }
        #endregion

        /// <summary>
        /// FindResource throws for an unknown key, so the null check only covers a resource that is
        /// not a Storyboard. Seeking to zero first makes a repeated call restart the animation from
        /// the beginning.
        /// </summary>
        private Storyboard PlayStoryboard(string storyboardName)
        {
            var storyboard = FindResource(storyboardName) as Storyboard;
            if (storyboard != null)
            {
                storyboard.Seek(TimeSpan.Zero);
                storyboard.Begin();
            }
            return storyboard;
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            LogIn();
        }

        private void CancelLogin_Click(object sender, RoutedEventArgs e)
        {
            LogOut(true);
        }

        /// <summary>
        /// Sets the prompt text and enables login only when both email and password are filled. For
        /// example, an email with an empty password shows the "PW" prompt and keeps the login
        /// button and tray item disabled.
        /// </summary>
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (txtEmail.Text.Length == 0 && txtPassword.Password.Length == 0)
            {
                LoginSubText.Text = Translate.T("Main", "Detail");
                btnLogin.IsEnabled = false;
                loginItem.Visibility = Visibility.Collapsed;
            }
            else if (txtEmail.Text.Length > 0 && txtPassword.Password.Length == 0)
            {
                LoginSubText.Text = Translate.T("Main", "PW");
                btnLogin.IsEnabled = false;
                loginItem.Visibility = Visibility.Collapsed;
            }
            else if (txtEmail.Text.Length == 0 && txtPassword.Password.Length > 0)
            {
                LoginSubText.Text = Translate.T("Main", "EEmail");
                btnLogin.IsEnabled = false;
                loginItem.Visibility = Visibility.Collapsed;
            }
            else
            {
                LoginSubText.Text = Translate.T("Main", "ClickLog");
                btnLogin.IsEnabled = true;
                loginItem.Visibility = Visibility.Visible;
            }

            // While Remember is ticked, each edit re-encrypts the password into the existing
            // stored entry. Only Settings.Save, called elsewhere, writes it to disk.
            if (txtEmail.Text.Length > 0)
            {
                if (cbRememberDetails.IsChecked == true)
                {
                    UserDataCache userData = UserDataCache.Find(txtEmail.Text, false);
                    if (userData != null)
                    {
                        userData.Password = Encrypt.EncryptString(txtPassword.Password, userData.Email);
                    }
                }
            }
        }

        private void UpdateCheckBoxes(object sender, RoutedEventArgs e)
        {
            cbLoginAutomatically.Visibility = cbRememberDetails.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs on every email edit, and is also called from LogOut and the language handler. A
        /// known account has its picture, decrypted password, initial status, check boxes and
        /// greeting filled in. An unknown email resets all of them.
        /// </summary>
        private void CredentialsChanged(object sender, TextChangedEventArgs e)
        {
            var userData = UserDataCache.Find(txtEmail.Text, false);
            loginItem.Header = string.Format(Translate.T("Main", "LoginFormat"), txtEmail.Text);

            if (userData != null)
            {
                UserImage.ImageSource = userData.SquareImagePath;

                txtPassword.Password = Encrypt.DecryptString(userData.Password, userData.Email);
                cbInitialStatus.SelectedIndex = userData.InitialStatusIndex;

                // Remember is ticked only when a stored password decrypted to something. Otherwise
                // PasswordChanged is called directly to set the prompt.
                if (txtPassword.Password.Length > 0)
                {
                    cbRememberDetails.IsChecked = true;
                }
                else
                {
                    PasswordChanged(null, null);
                }

                cbLoginAutomatically.IsChecked = (Settings.Values.AutoLoginAccount == userData.Email);
                UserName.Text = !string.IsNullOrEmpty(userData.FirstName) ? string.Format(Translate.T("Main", "WBFormat"), userData.FirstName) : Translate.T("Main", "WB");
                // For a known account the prompt depends only on whether a password was loaded.
                LoginSubText.Text = Translate.T("Main", txtPassword.Password.Length == 0 ? "PW" : "ClickLog");

                lblForget.Visibility = Visibility.Visible;
            }
            else
            {
                lblForget.Visibility = Visibility.Hidden;
                txtPassword.Password = string.Empty;
                cbRememberDetails.IsChecked = false;
                cbLoginAutomatically.IsChecked = false;
                UserImage.ImageSource = null;
                UserName.Text = "Welcome";
                PasswordChanged(null, null);
            }
            UpdateCheckBoxes(null, null);
        }

        private void LogOutButtonClick(object sender, RoutedEventArgs e)
        {
            LogOut(false);
        }

        private void SettingsButtonClick(object sender, RoutedEventArgs e)
        {
            SettingsWindow.ShowSettingsWindow(this);
        }

        /// <summary>
        /// Rebuilds the search results from the online contacts. An empty search text matches every
        /// named contact, but the tab then switches back to the full list.
        /// </summary>
        private void ContactSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchContactsCollection.Clear();
            foreach (var contact in OnlineContacts)
            {
                if (!string.IsNullOrEmpty(contact.Name) && contact.Name.ToLower().Contains(ContactSearch.Text.ToLower()))
                {
                    _searchContactsCollection.Add(contact);
                }
            }
            
            if (ContactSearch.Text.Length == 0)
            {
                ContactListTab.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// The first focus hooks the search box's clear button. That button is found in the
        /// template as the third child of a dock panel inside the first border, so the lookup
        /// depends on that template. The flag is set even if the lookup fails, so it is not tried
        /// again.
        /// </summary>
        private void ContactSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!blSetupEvents)
            {
                try
                {
                    DependencyObject border = VisualTreeHelper.GetChild(ContactSearch, 0);
                    DependencyObject dockPanel = VisualTreeHelper.GetChild(border, 0);
                    var cancel = VisualTreeHelper.GetChild(dockPanel, 2) as Button;
                    cancel.Click += CancelSearch_Click;
                }
                catch { }

                blSetupEvents = true;
            }

            // Tab 0 holds the search results.
            ContactListTab.SelectedIndex = 0;
            ContactSearch.Focus();
        }

        /// <summary>
        /// Keyboard input on a tab header sends focus to the search box, so typing there starts a
        /// search.
        /// </summary>
        private void ContactListTab_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(e.OriginalSource is TabItem))
            {
                return;
            }

            ContactSearch.Focus();
        }
        /// <summary>
        /// SelectionChanged bubbles up from the ListViews inside the tabs, so only events raised by
        /// the TabControl itself are handled. Tab 1 selects and shows a contact, tab 2 requests
        /// news and shows the loading state, and tab 3 marks notifications read when auto-clear is
        /// on.
        /// </summary>
        private void ContactListTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(e.OriginalSource is TabControl))
            {
                return;
            }
            if (Client == null)
            {
                return;
            }

            switch (ContactListTab.SelectedIndex)
            {
                case 1:
                    if (ContactListView.SelectedItem == null)
                    {
                        ContactListView.SelectedIndex = 0;
                    }
                    ContactListView.ScrollIntoView(ContactListView.SelectedItem);

                    break;
                case 2:
                    _client.GetNewsAsync();
                    NewsLoading.Visibility = Visibility.Visible;
                    NewsListView.Visibility = Visibility.Collapsed;
                    NoNewsAvailable.Visibility = Visibility.Collapsed;
                    break;
                case 3:
                    if (Settings.Values.NotificationsClear)
                    {
                        ClearNotifications();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Hides the unread badge and the mark-as-read button, and asks the server to mark every
        /// listed notification as read.
        /// </summary>
        private void ClearNotifications()
        {
            MarkAsRead.Visibility = Visibility.Collapsed;
            NotificationsBubble.Content = string.Empty;
            NotificationsBubble.Visibility = Visibility.Collapsed;
            _client.Notifications.MarkAllAsReadAsync(NotificationsCollection.ToArray());
        }

        /// <summary>
        /// Shuts the application down once: it closes chat windows, logs out without asking,
        /// removes the tray icon and saves settings before Shutdown.
        /// </summary>
        internal void ExitProperly()
        {
            if (exiting)
            {
                return;
            }
            exiting = true;

            _imWindowHost.CloseAllTabs();
            _imWindowHost.Close();
            LogOut(true);
            // A null icon here only affects the notification-area icon, and only when one exists.
            SetTrayIcon(null);
            Settings.Save();

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Clears the search and returns to the full contact list.
        /// </summary>
        private void CancelSearch_Click(object sender, RoutedEventArgs e)
        {
            ContactSearch.Text = string.Empty;
            ContactListTab.SelectedIndex = 1;
        }

        private void NotificationLogOut_Click(object sender, RoutedEventArgs e)
        {
            LogOut(true);
        }

        /// <summary>
        /// Logs out forcibly and then logs in again. LogOut reruns CredentialsChanged first, so a
        /// remembered password is back in the box for LogIn.
        /// </summary>
        private void NotificationLogIn_Click(object sender, RoutedEventArgs e)
        {
            LogOut(true);
            LogIn();
        }

        #region Menu item events
        private void OnlineMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetUserStatus(UserStatus.Online);
        }

        private void IdleMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetUserStatus(UserStatus.Idle);
        }

        /// <summary>
        /// Shows the privacy notice at most once per account, because the stored flag is cleared
        /// and saved after it is shown.
        /// </summary>
        private void InvisibleMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (Client == null)
            {
                return;
            }

            UserDataCache userData = UserDataCache.Find(Client.User.Email, true);

            // notify the user that changing the user status to offline will result
            // in FennoTec only accepting messages from registered friends.
            if (userData.HasOfflineNotify)
            {
                ShowMessage(Translate.T("Main", "FBPrivNotice"), MessageBoxButton.OK, MessageBoxImage.Information);
                userData.HasOfflineNotify = false;
                Settings.Save();
            }
            SetUserStatus(UserStatus.Invisible);
        }

        /// <summary>
        /// Ignores status changes without a logged-in client. Otherwise the status is set on the
        /// client's user object, and its PropertyChanged event updates the icons through
        /// User_PropertyChanged.
        /// </summary>
        private void SetUserStatus(UserStatus userStatus)
        {
            if (Client == null || !Client.User.IsLoggedIn)
            {
                return;
            }
            Client.User.Status = userStatus;
        }

        private void LogOutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LogOut(false);
        }
        #endregion
        
        /// <summary>
        /// Reads a string value named BecomeFan from the application's key under the current user.
        /// A value of "yes", trimmed and ignoring case, triggers BecomeFanAsync once. The value is
        /// then deleted so later logins skip it. Registry errors, including a non-string value,
        /// leave the flag false.
        /// </summary>
        private void BecomeCFFan()
        {
            if (_client == null)
            {
                return;
            }

            bool blBecomeFan = false;

            // attempt to retrieve the BecomeFan value from the registry  
            try
            {
                var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\FennoTec", true);
                if (regKey != null)
                {
                    string becomeFan = (string)regKey.GetValue("BecomeFan");
                    if (becomeFan != null && becomeFan.Trim().ToLower() == "yes")
                    {
                        blBecomeFan = true;
                    }
                    regKey.Close();
                }
            }
            catch
            {

            }

            // if the flag is set, trigger the membership
            if (blBecomeFan)
            {
                _client.User.BecomeFanAsync(CFID);

                // remove the BecomeFan value
                try
                {
                    var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\FennoTec", true);
                    if (regKey != null)
                    {
                        regKey.DeleteValue("BecomeFan");
                        regKey.Close();
                    }
                }
                catch
                {
                }
            }
        }
        private void suggestClose_Click(object sender, RoutedEventArgs e)
        {
            suggestToFriends.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only clicks whose source is the panel's Border or a TextBlock publish the suggestion.
        /// Clicks on other children, such as the close button, do nothing here.
        /// </summary>
        private void suggestToFriends_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((e.Source is Border) || (e.Source is TextBlock))
            {
                _client.User.PublishActionAsync(Translate.T("Main", "InstallCF"), Translate.T("Main", "DownloadCF"), "http://product.example/download");
                suggestToFriends.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens a chat with the selection from whichever list is showing: the contacts list on tab
        /// 1, and the search results otherwise.
        /// </summary>
        private void OpenChatWindow_Click(object sender, RoutedEventArgs e)
        {
            ContactListView_MouseDoubleClick(ContactListTab.SelectedIndex == 1 ? ContactListView : ContactSearchListView, null);
        }

        /// <summary>
        /// Uses the same list choice as OpenChatWindow_Click, but opens the contact's wall through
        /// the chat window host.
        /// </summary>
        private void OpenWall_Click(object sender, RoutedEventArgs e)
        {
            Contact contact = null;
            if (ContactListTab.SelectedIndex == 1)
            {
                contact = ContactListView.SelectedItem as Contact;
            }
            else
            {
                contact = ContactSearchListView.SelectedItem as Contact;
            }

            if (contact == null)
            {
                return;
            }

            var imWindow = _imWindowHost.Find(Client, contact, true);
            _imWindowHost.ShowWall(imWindow);
        }

        private void RefreshContacts_Click(object sender, RoutedEventArgs e)
        {
            if (Client != null)
            {
                Client.Contacts.ReloadAsync();
            }
        }

        /// <summary>
        /// Enter in the password box logs in only when both fields are filled. Marking the key
        /// handled stops its further processing.
        /// </summary>
        private void txtPassword_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (!String.IsNullOrEmpty(txtEmail.Text) && !String.IsNullOrEmpty(txtPassword.Password))
                {
                    LogIn();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Enter in the email box moves focus on to the password box.
        /// </summary>
        private void txtEmail_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                txtPassword.Focus();
            }
        }

        /// <summary>
        /// Leaving an empty search box returns to the full contact list.
        /// </summary>
        private void ContactSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            if (ContactSearch.Text.Length == 0)
            {
                ContactListTab.SelectedIndex = 1;
            }
        }

        private void buttonStatusMessage_Click(object sender, RoutedEventArgs e)
        {
            enterStatusMessage.Visibility = Visibility.Visible;
            buttonStatusMessage.Visibility = Visibility.Collapsed;
            statusUpdateText.Focus();
        }

        /// <summary>
        /// Publishes the trimmed text as a status update and shows it on the collapsed button.
        /// Blank input publishes nothing, but the box is still emptied.
        /// </summary>
        private void statusShareButton_Click(object sender, RoutedEventArgs e)
        {
            string status = statusUpdateText.Text.Trim();
            if (!string.IsNullOrEmpty(status))
            {
                buttonStatusMessage.Content = status;
                buttonStatusMessage.Visibility = Visibility.Visible;
                enterStatusMessage.Visibility = Visibility.Collapsed;
                Client.User.PublishMessageAsync(status);
            }
            statusUpdateText.Text = string.Empty;
        } 

        private void statusUpdateClose_Click(object sender, RoutedEventArgs e)
        {
            enterStatusMessage.Visibility = Visibility.Collapsed;
            buttonStatusMessage.Visibility = Visibility.Visible;
            statusUpdateText.Text = string.Empty;
        }

        /// <summary>
        /// Without a client both status controls are hidden. With one, losing focus folds the
        /// editor back into the button.
        /// </summary>
        private void enterStatusMessage_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Client == null)
            {
                enterStatusMessage.Visibility = Visibility.Collapsed;
                buttonStatusMessage.Visibility = Visibility.Collapsed;
                return;
            }

            enterStatusMessage.Visibility = Visibility.Collapsed;
            buttonStatusMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// When raised off the UI thread it waits 100 ms and then posts itself to the Dispatcher.
        /// On the UI thread it does nothing.
        /// </summary>
        private void User_PublishSucceeded()
        {
            if (!Dispatcher.CheckAccess())
            {
                System.Threading.Thread.Sleep(100);
                Dispatcher.BeginInvoke(new ParameterlessEventHandler(User_PublishSucceeded));
            }
        }

        /// <summary>
        /// Opens the status menu anchored to the button, and marks the press handled so the button
        /// does not also process it.
        /// </summary>
        private void UserNameButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            UserNameButton.ContextMenu.PlacementTarget = UserNameButton;
            UserNameButton.ContextMenu.IsOpen = true;
            e.Handled = true;
        }
       
        /// <summary>
        /// The Tag is set to "Opened" while the status menu is open and cleared when it closes.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            UserNameButton.Tag = "Opened";
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            UserNameButton.Tag = String.Empty;
        }

        private void MarkAsRead_Click(object sender, RoutedEventArgs e)
        {
            ClearNotifications();
        }
    }
}
