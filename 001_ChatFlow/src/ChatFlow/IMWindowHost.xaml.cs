using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FacebookChat;
using FacebookChat.Messages;
using ChatFlow.Translation;
using ChatFlowUI;
using Microsoft.WindowsAPICodePack.Taskbar;

namespace ChatFlow
{
	/// <summary>
	/// Holds the chat windows.
	/// </summary>
	public partial class IMWindowHost : ChatFlowWindow
	{
        #region Files
        /// <summary>
        /// Defaults to Collapsed; the constructor sets the same value again.
        /// </summary>
        public static DependencyProperty ExtendedTextVisibilityProperty =
            DependencyProperty.Register("ExtendedTextVisibility", typeof(Visibility), typeof(IMWindowHost), new PropertyMetadata(Visibility.Collapsed));

        public Visibility ExtendedTextVisibility { get { return (Visibility)GetValue(ExtendedTextVisibilityProperty); } set { SetValue(ExtendedTextVisibilityProperty, value); } }
        #endregion

        #region Private fields

        /// <summary>
        /// Non-null exactly while the taskbar entry is flashing. Elapsed fires on a thread pool
        /// thread.
        /// </summary>
        private Timer _flasher;
		
		private FacebookChat.ChatClient _client;

		private readonly ContactList _contactList;

		private ThumbnailToolbarButton _w7buttonSendFile;
		private ThumbnailToolbarButton _w7buttonSave;
		private ThumbnailToolbarButton _w7buttonClear;

		private ContextMenu ChatFlowMenu;
		
		/// <summary>
		///Used for Flasher 
		/// </summary>
		private IntPtr windowHandle;
        /// <summary>
        /// Called with windowHandle, which is set in SourceInitialized and is zero before that.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool FlashWindow(IntPtr hwnd, bool bInvert);
        #endregion
        #region Public methods

        /// <summary>
        /// Finds the IM window for a contact.
        /// Optionally creates a new window.
        /// </summary>
        public IMWindow Find(ChatClient client, Contact contact, bool create)
		{
			// The contactID overload passes on whatever Contacts.Find returns, so an unknown id
			// also ends up throwing here.
			if (contact == null)
			{
				throw new NullReferenceException("IMWindow.Find has been passed a null contact object. Create=" + create);
			}
			
			// Null when no tab holds this contact; with create false, that null is returned.
			IMWindow window = IMTabs.Items.Cast<ContactTabItem>().Where(tab => tab.Contact == contact).Select(tab => tab.Content as IMWindow).FirstOrDefault();

			if (create && window == null)
			{

                // Counted before the add: only the very first tab is selected automatically. Later
                // tabs open without taking the selection.
                bool isFirstTab = IMTabs.Items.Count == 0;
				var newTab = new ContactTabItem(contact);
				newTab.Clicked += newTab_Clicked;
				newTab.CloseClicked += TabItem_CloseClicked;

				window = new IMWindow(this, client, contact, newTab);
				
				newTab.Content = window;
				newTab.Header = contact.FirstName;
				IMTabs.Items.Add(newTab);
			    // One handler per tab, removed again in CloseTab.
			    contact.PropertyChanged += contact_PropertyChanged;
                // Must follow the Add, because it decides from TabCount.
                UpdateTabHeader();

                if(isFirstTab) //this is the first tab
                {
                    IMTabs.SelectedIndex = 0;
                }
			}

			return window;
		}

        private void newTab_Clicked(object sender, RoutedEventArgs e)
        {
            ContactTabItem item = sender as ContactTabItem;
            if (item == null) return;
            IMWindow window = item.Content as IMWindow;

            if (window == null) return;

            window.Show();
        }

        /// <summary>
        /// Finds the IM window for a contact ID.
        /// Optionally creates a new window.
        /// </summary>
        public IMWindow Find(ChatClient client, long contactID, bool create)
		{
			return Find(client, client.Contacts.Find(contactID), create);
		}

		/// <summary>
		/// Displays an IM window.
		/// </summary>
		/// <param name="window"></param>
		public void Show(IMWindow window)
		{
			if (window == null)
			{
				return;
			}
			
			try
			{
				if (WindowState == WindowState.Minimized)
				{
					WindowState = WindowState.Normal;
				}

				// ShowActivated is true only for the Show below, and only when maximized. It is
				// reset afterwards so later shows do not activate.
				if (WindowState == WindowState.Maximized)
				{
					ShowActivated = true;
				}

				IMTabs.SelectedItem = window.TabItem;
				// Index 0 is the conversation view; ShowWall selects index 1.
				window.ConversationTab.SelectedIndex = 0;
				window.FocusInput();
				Show();
                Focus();

				if (WindowState == WindowState.Maximized)
				{
					ShowActivated = false;
				}
			}
			catch (Exception)
			{
				// Leaves the window visible and not minimized before passing the exception on.
				WindowState = WindowState.Normal;
				Show();
				throw;
			}
		}

		public void ShowWall(IMWindow window)
		{
			if (WindowState == WindowState.Minimized)
			{
				WindowState = WindowState.Normal;
			}

			if (WindowState == WindowState.Maximized)
			{
				ShowActivated = true;
			}

			IMTabs.SelectedItem = window.TabItem;
			window.ConversationTab.SelectedIndex = 1;
			Show();
            Focus();
			if (WindowState == WindowState.Maximized)
			{
				ShowActivated = false;
			}
		}

		public void CloseAllTabs()
		{
			// Copied first, because CloseTab removes items from IMTabs.Items during the loop.
			var tabItems = IMTabs.Items.Cast<ContactTabItem>().ToList();
			foreach (var tab in tabItems)
			{
				// forced skips the unread-messages confirmation.
				CloseTab(tab,true);
			}
			tabItems.Clear();
			IMTabs.Items.Clear();
		}

		public bool CloseTab(ContactTabItem tab,bool forced)
		{
			if (tab == null)
			{
				return false;
			}

			IMWindow window = tab.Content as IMWindow;
			if (window == null)
			{
				return false;
			}
			    // Ask user for confirmation if tab has got unread messages
                if (!forced && tab.UnreadCount > 0 && ShowMessage(Translate.T("IMWindow","CloseTabQuestion"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    if (CurrentIMWindow != null)
                    {
                        CurrentIMWindow.FocusInput();
                    }
                    return false;
                }
			
			// Unread state is cleared and the server told before the handlers are detached and the
			// tab removed.
			tab.UnreadCount = 0;
			tab.Contact.ResetUnreadMessages();
			if (Client!=null)
                Client.Messages.CloseWindowAsync(window.Contact);


		    window.Contact.PropertyChanged -= contact_PropertyChanged;
			window.Close();
			tab.Clicked -= newTab_Clicked;
			tab.CloseClicked -= TabItem_CloseClicked;
			tab.Contact = null;
			tab.Content = null;
			IMTabs.Items.Remove(tab);
            UpdateTabHeader();
			if (CurrentIMWindow != null)
			{
				CurrentIMWindow.FocusInput();

			}
		    
			// Closing the last tab closes the host. During the host's own Closing handler,
			// `closing` suppresses this so Close is not re-entered.
			if (TabCount==0 && !closing) Close();
			return true;
		}

	    /// <summary>
	    /// The Tag values are read by the tab styling. A single tab always hides the strip,
	    /// whatever the location setting.
	    /// </summary>
	    internal void UpdateTabHeader()
	    {
	        if (Settings.Values.IMTabLocation == 0)
	        {
	            if (TabCount == 1)
	            {
	                IMTabs.Tag = "hide";
	            }
	            else
	            {
	                IMTabs.Tag = "bottom";
	            }
	        }
	        else
	        {
	            if (TabCount == 1)
	            {
	                IMTabs.Tag = "hide";
	            }
	            else
	            {
	                IMTabs.Tag = null;
	            }
	            
	        }
	    }

	    public int TabCount
	    {
	        get { return IMTabs.Items.Count; }
	    }

	    public ContactTabItem CurrentTab
		{
			get { return IMTabs.SelectedItem as ContactTabItem; }
		}

		public ContactList ContactList
		{
			get { return _contactList; }
		}

		#endregion

		#region Constructors

		internal IMWindowHost(ContactList contactList)
		{
			InitializeComponent();
            ExtendedTextVisibility = Visibility.Collapsed;
			_contactList = contactList;

			SourceInitialized += IMWindowHost_SourceInitialized;
			Closing += IMWindowHost_Closing;

			Activated += IMWindowHost_Activated;
			IMTabs.SelectionChanged += IMTabs_SelectionChanged;

			PreviewKeyDown += IMWindowHost_PreviewKeyDown;
		    Loaded += IMWindowHost_Loaded;
            ChatFlowButton.PreviewMouseDown += ChatFlowButton_PreviewMouseDown;
			ShowActivated = false;
			Translation.TranslationManager.Instance.LanguageChanged += Instance_LanguageChanged;
		    Settings.SettingsSaved += Settings_SettingsSaved;

		    PositionRemember.Remember(this, 300, 400, 400, 500, false);

		    // The menu must exist in Resources; otherwise the next line throws.
		    ChatFlowMenu = Resources["ChatFlowMenu"] as ContextMenu;
			ChatFlowMenu.Opened += ChatFlowMenu_Opened;
			ChatFlowMenu.Closed += ChatFlowMenu_Closed;

            UpdateIMWindowButtons();
		}

        void Instance_LanguageChanged(object sender, EventArgs e)
        {
            // The taskbar buttons exist only after Loaded, and only with a taskbar. Checking one
            // covers all three.
            if (_w7buttonSendFile == null) return;
            _w7buttonSendFile.Tooltip = Translate.T("IMWindow", "SendFile");
            _w7buttonSave.Tooltip = Translate.T("IMWindow", "SaveConv");
            _w7buttonClear.Tooltip = Translate.T("IMWindow", "ClearConv");
        }

        void IMWindowHost_Loaded(object sender, RoutedEventArgs e)
        {
            if (ContactList.WindowsTaskbar!=null)
            {
                _w7buttonSendFile = new ThumbnailToolbarButton(Properties.Resources.sendFile7, Translate.T("IMWindow", "SendFile"));
                _w7buttonSendFile.Visible = Settings.Values.FileSending;
                // Taskbar buttons forward to the same handlers as the menu, with null arguments.
                _w7buttonSendFile.Click += (ss, ee) => SendFile_Click(null, null);
                _w7buttonSave = new ThumbnailToolbarButton(Properties.Resources.save7, Translate.T("IMWindow", "SaveConv"));
                _w7buttonSave.Click += (ss, ee) => Save_Click(null, null);
                _w7buttonClear = new ThumbnailToolbarButton(Properties.Resources.clear7, Translate.T("IMWindow", "ClearConv"));
                _w7buttonClear.Click += (ss, ee) => ClearConvo_Click(null, null);
                ContactList.WindowsTaskbar.ThumbnailToolbars.AddButtons(new WindowInteropHelper(this).Handle, _w7buttonSendFile, _w7buttonSave, _w7buttonClear);
            }
        }

        void Settings_SettingsSaved(object sender, EventArgs e)
        {
                UpdateIMWindowButtons();
        }

        void ChatFlowButton_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Rebuilt on every press so the entries match the current tab, settings and login
			// state.
			BuildMenu();

			ChatFlowMenu.PlacementTarget = sender as UIElement;
			ChatFlowMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			ChatFlowMenu.IsOpen = true;
			e.Handled = true;
		}

		private IMWindow CurrentIMWindow
		{
			get
			{
				ContactTabItem tab = IMTabs.SelectedItem as ContactTabItem;
				if (tab==null) return null;

				return tab.Content as IMWindow;

			}
		}

		private void BuildMenu()
		{
            if (CurrentIMWindow == null) return;

		    ChatFlowMenu.Items.Clear();
            
            MenuItem menuItem = null;
		    if(Settings.Values.FileSending)
		    {
                menuItem = new MenuItem();
                menuItem.Header = Translate.T("IMWindow", "SendFile");
                // Enabled only when no file is being sent, a client exists, and the user is Online
                // or Mobile.
                menuItem.IsEnabled = false;
                if(!CurrentIMWindow.SendingFile && _contactList.Client != null)
                {
                    if(_contactList.Client.User.Status == UserStatus.Online || _contactList.Client.User.Status == UserStatus.Mobile)
                    {
                        menuItem.IsEnabled = true;
                    }
                }
                menuItem.Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/ChatFlowUI;component/Images/Icons/sendFileDark16.png")) };
                menuItem.Click += SendFile_Click;
                ChatFlowMenu.Items.Add(menuItem);
		        ChatFlowMenu.Items.Add(new Separator());
		    }

            menuItem = new MenuItem();
            menuItem.Header = Translate.T("IMWindow", "SaveConv");
            menuItem.Click += Save_Click;
            menuItem.Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/ChatFlowUI;component/Images/Icons/saveConvoDark16.png")) };
			ChatFlowMenu.Items.Add(menuItem);
            
            menuItem = new MenuItem();
            menuItem.Header = Translate.T("ClearConv");
            menuItem.Click += ClearConvo_Click;
            menuItem.Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/ChatFlowUI;component/Images/Icons/clearConvoDark16.png")) };
			ChatFlowMenu.Items.Add(menuItem);
			ChatFlowMenu.Items.Add(new Separator());
            // With one tab, Close closes the host. With more, "close all" also goes through Close,
            // whose Closing handler closes every tab.
            if (IMTabs.Items.Count==1)
            {
                menuItem = new MenuItem();
                menuItem.Header = Translate.T("Generic", "Close");
                menuItem.Click += CloseWindow_Click;
                ChatFlowMenu.Items.Add(menuItem);
            }
            else
            {
                menuItem = new MenuItem();
                menuItem.Header = Translate.T("Generic", "CloseTab");
                menuItem.Click += CloseTab_Click;
                ChatFlowMenu.Items.Add(menuItem);
                menuItem = new MenuItem();
                menuItem.Header = Translate.T("Generic", "CloseAllTab");
                menuItem.Click += CloseWindow_Click;
                ChatFlowMenu.Items.Add(menuItem);
            }
		}

		private void ClearConvo_Click(object sender, RoutedEventArgs e)
		{
			if (CurrentIMWindow == null) return;
		    CurrentIMWindow.ClearConversation();
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			if (CurrentIMWindow == null) return;
            CurrentIMWindow.SaveConversation();
		}

		private void CloseTab_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                CloseTab(CurrentTab, false);
            }catch(Exception ex){ ErrorLog.Log(ex); }
			
		}
		
        private void CloseWindow_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void ChatFlowMenu_Closed(object sender, RoutedEventArgs e)
		{
			ChatFlowButton.Tag = string.Empty;
		}

		private void ChatFlowMenu_Opened(object sender, RoutedEventArgs e)
		{
			ChatFlowButton.Tag = "ChatFlowDown";
		}

		private void IMWindowHost_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Escape)
			{
                ContactTabItem tab = IMTabs.SelectedItem as ContactTabItem;
                if (tab == null) return;
                CloseTab(tab, false);
				
			}
		}
		
        private void IMWindowHost_SourceInitialized(object sender, EventArgs e)
		{
            windowHandle = new WindowInteropHelper(this).Handle;
		}
        
        public ChatClient Client
        {
            get { return _client; }
            set
            {
                // The old client's handlers are detached first, so a replaced client no longer
                // updates this window.
                if (_client != value)
                {
                    if (_client != null)
                    {
                        _client.Messages.MessageReceived -= Messages_MessageReceived;
                        _client.User.PropertyChanged -= User_PropertyChanged;
                        _client.LogInProgress -= Client_LogInProgress;
                    }
                    _client = value;
                    if (_client != null)
                    {
                        _client.Messages.MessageReceived += Messages_MessageReceived;
                        _client.User.PropertyChanged += User_PropertyChanged;
                        _client.LogInProgress += Client_LogInProgress;
                    }
                    UpdateIMWindowButtons();
                }
            }
        }
        
        void Client_LogInProgress(ELogInProgress progress, ErrorMessages errors)
        {
            // Only the LoggingIn stage matters here. The call may arrive off the UI thread, so it
            // is re-posted to the dispatcher.
            if (progress != ELogInProgress.LoggingIn) return;
             if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ChatClient.LogInProgressHandler(Client_LogInProgress), progress, errors);
                return;
            }
             UpdateIMWindowButtons();
        }
        
        private void User_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        	if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new PropertyChangedEventHandler(User_PropertyChanged), sender, e);
                return;
            }
        	UpdateIMWindowButtons();
        }

		private void UpdateIMWindowButtons()
		{
		    if (Settings.Values.FileSending)
		    {
                sendFileButton.Visibility = Visibility.Visible;
                sendFileButtonSep.Visibility = Visibility.Visible;
		    }
		    else
		    {
                sendFileButton.Visibility = Visibility.Collapsed;
                sendFileButtonSep.Visibility = Visibility.Collapsed;
		    }
            // Conversation buttons appear only when logged in and not Invisible.
            if (Client != null && Client.User.IsLoggedIn && Client.User.Status != UserStatus.Invisible)
                {
                    imWindowButtons.Visibility = Visibility.Visible;
                    if (_w7buttonSendFile != null)
                    {
                        _w7buttonSendFile.Visible = Settings.Values.FileSending;
                        _w7buttonClear.Visible = true;
                        _w7buttonSave.Visible = true;
                    }
                   
                }
                else
                {
                    imWindowButtons.Visibility = Visibility.Collapsed;
                    if (_w7buttonSendFile != null)
                    {
                        _w7buttonSendFile.Visible = false;
                        _w7buttonClear.Visible = false;
                        _w7buttonSave.Visible = false;
                    }
                }
		}

		#endregion

		#region Message handling methods

		void Messages_MessageReceived(MessageBase message, MessageEventArgs e)
		{

			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new MessageEventHandler(Messages_MessageReceived), message, e);
				return;
			}
			
			if (_client != null)
			{
			    // Only a message from a contact without a tab is handled here: it opens the tab
			    // and, if needed, shows the host.
			    IMWindow w = Find(_client, message.From, false);

			    if (w==null)
			    {
			        IMWindow window = Find(_client, message.From, true);
			        window.AddMessage(message, e);
			        
                    // Show message received
                    if (Visibility != System.Windows.Visibility.Visible)
                    {
                        if (WindowState == WindowState.Maximized)
                        {
                            ShowActivated = true;
                        }

                        Visibility = System.Windows.Visibility.Visible;

                        if (WindowState == WindowState.Maximized)
                        {
                            ShowActivated = false;
                        }

                        if (WindowState == WindowState.Minimized)
                        {
                            WindowState = WindowState.Normal;
                        }
                    }

			    }
			}
		}

		#endregion

		#region UI methods

		private void TabItem_CloseClicked(object sender, RoutedEventArgs e)
		{
			CloseTab(sender as ContactTabItem, false);
		    
		}

		private void IMTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// SelectionChanged bubbles up from selectors inside the tabs, such as ConversationTab.
			// Only IMTabs' own changes are handled.
			if (e.OriginalSource != IMTabs) return;

			if (CurrentTab == null)
			{
				Title = "ChatFlow";
				return;
			}
			
            Title = string.Format(Translate.T("IMWindow", "TitleFormat"), CurrentTab.Contact.Name);
            if (IsActive)
            {
                CurrentIMWindow.FocusInput();
            }
		}

		private void IMWindowHost_Activated(object sender, EventArgs e)
		{
            ContactTabItem tab = IMTabs.SelectedItem as ContactTabItem;
            if (tab == null) return;

            IMWindow window = tab.Content as IMWindow;
		    window.Show();
		}
		
        bool closing;

		/// <summary>
		/// The close is cancelled: all tabs are closed and the host is hidden for reuse. `closing`
		/// stops CloseTab from calling Close on the last tab.
		/// </summary>
		private void IMWindowHost_Closing(object sender, CancelEventArgs e)
		{
			closing = true;
		    CloseAllTabs();
			e.Cancel = true;
			closing = false;
			Hide();
		}
		
		/// <summary>
		/// Updates the UnreadMessages property of each tab.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void contact_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
            // Recomputed across every tab on each change. The sum decides whether the taskbar
            // entry flashes.
            if (e.PropertyName == "UnreadMessages")
		    {
		        int totalUnread = 0;
                foreach (ContactTabItem tab in IMTabs.Items)
		        {
                    tab.UnreadCount = tab.Contact.NUnreadMessages;
		            totalUnread += tab.Contact.NUnreadMessages;
                }
				if (totalUnread==0)
				{
					StopFlasher();
				}
				else if (totalUnread>0)
				{
					StartFlasher();
				}

                ContactList.SortContacts();

		    }
		}

		private void StartFlasher()
		{
			if (_flasher != null) return;
		    // Toggles every 1000 ms. The direct call below flashes at once instead of after the
		    // first second.
		    _flasher = new Timer(1000);
		    _flasher.Elapsed += flasher_Elapsed;
			_flasher.Start();
		    _invert = true;
            flasher_Elapsed(null, null);
		}

		private void StopFlasher()
		{
			if (_flasher == null) return;
			
			_flasher.Elapsed -= flasher_Elapsed;
			_flasher.Stop();
		    _flasher = null;
            // With _invert false, the final FlashWindow call returns the taskbar entry to its
            // normal state.
            _invert = false;
            flasher_Elapsed(null, null);
		}

        private bool _invert;
		private void flasher_Elapsed(object sender, ElapsedEventArgs e)
		{
            FlashWindow(windowHandle, _invert);
            _invert = !_invert;
		}
		#endregion
		
        private void SendFile_Click(object sender, RoutedEventArgs e)
		{
			if (CurrentIMWindow == null) return;
			// A single warning covers both a send in progress and a missing client.
			if (CurrentIMWindow.SendingFile || _contactList.Client == null)
			{
				ShowMessage(Translate.T("IMWindow", "PleaseWaitFile"), MessageBoxButton.OK, MessageBoxImage.Warning);
			    return;
			}
            CurrentIMWindow.SendFile();
		}
        
        private void sendFileButton_Click(object sender, RoutedEventArgs e)
        {
            SendFile_Click(null, null);
        }

        private void saveConv_Click(object sender, RoutedEventArgs e)
        {
            Save_Click(null, null);
        }

        private void clearConv_Click(object sender, RoutedEventArgs e)
        {
            ClearConvo_Click(null, null);
        }
	}
}
