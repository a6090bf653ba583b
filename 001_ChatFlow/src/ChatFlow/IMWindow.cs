/*
 * Runs one contact's chat tab as a WPF control. It shows the conversation in a FlowDocument and
 * lets the user send messages, files and wall posts. The Client and Contact setters subscribe to
 * client and contact events, and each handler re-posts itself to the UI thread before it touches
 * any control. AddMessage is the single path into the document: it builds XAML strings for a
 * header and a body paragraph, parses them with XamlReader, and appends the result. An outgoing
 * message waits in _toSend while the messageSendSB animation plays, and it is only shown and sent
 * when that animation completes. SentMessages then keeps the echo from the client from being shown
 * twice. Close must be called to send any pending message, detach every handler and dispose the
 * typing timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using FacebookChat;
using FacebookChat.Messages;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Markup;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using ChatFlow.Translation;
using ChatFlowUI;
using System.Windows.Shapes;
using System.Threading;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.IO;
using System.Timers;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;
using ColorConverter = System.Windows.Media.ColorConverter;


namespace ChatFlow
{
    public partial class IMWindow : UserControl
    {
        /// <summary>
        /// Owning host, used for dialogs, for its active state and for the contact list cache. It
        /// is nulled in Close, and the sent-message handler returns early once it is null.
        /// </summary>
        private IMWindowHost _host;
        /// <summary>
        /// Last message rendered under the current header. Null forces AddMessage to write a fresh
        /// header before the next message.
        /// </summary>
        MessageBase _lastMessage;
        ContactTabItem _tabItem;
        /// <summary>
        /// Ticks once a second while the user is typing. It drives the typing=false notification
        /// through _typingCountDown.
        /// </summary>
        System.Timers.Timer _typingTimer;
        /// <summary>
        /// Outgoing messages that are already drawn locally, keyed by message ID.
        /// Messages_MessageSentHandler removes an entry when the client confirms it, so a confirmed
        /// message is not drawn a second time.
        /// </summary>
        private readonly Dictionary<long, SendMessage> _sentMessages = new Dictionary<long, SendMessage>();
        /// <summary>
        /// Per-contact cache record, found by contact ID. AddMessage bumps its sent and received
        /// counters.
        /// </summary>
        ContactCacheData _contactData;
        /// <summary>
        /// Status icons are static, so every open chat window shares one decoded bitmap per status.
        /// </summary>
        static readonly BitmapImage available8x8 = new BitmapImage(ChatFlowUI.Skin.available8x8);
        static readonly BitmapImage idle8x8 = new BitmapImage(ChatFlowUI.Skin.idle8x8);
        static readonly BitmapImage offline8x8 = new BitmapImage(ChatFlowUI.Skin.offline8x8);
#pragma warning disable
        /// <summary>
        /// Text shown in the typing bar when the contact is not typing. It holds the time of the
        /// last received message and is empty until one arrives.
        /// </summary>
        private string lastTypingText = string.Empty;

        /// <summary>
        /// Matches the PropertyChanged signature, so User_PropertyChanged can re-queue itself
        /// through Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void dUser_PropertyChanged(object sender, PropertyChangedEventArgs e);

        /// <summary>
        /// Swapping the client moves all message and user handlers from the old instance to the new
        /// one. Setting null, as Close does, detaches them all.
        /// </summary>
        public ChatClient Client
        {
            get { return _client; }
            private set
            {
                // Returning on the same instance keeps the handlers from being subscribed twice.
                if (_client == value)
                    return;

                if (_client != null)
                {
                    _client.Messages.MessageReceived -= Messages_MessageReceived;
                    _client.Messages.MessageSent -= Messages_MessageSentHandler;
                    _client.Messages.MessageFailed -= Messages_MessageSentHandler;
                    _client.Messages.TypingMessage -= Messages_TypingMessage;
                    _client.Messages.MessageHistoryReceived -= Messages_MessageHistoryReceived;
                    _client.User.PropertyChanged -= User_PropertyChanged;
                }

                _client = value;

                if (_client != null)
                {
                    Client.Messages.MessageReceived += Messages_MessageReceived;
                    Client.Messages.MessageSent += Messages_MessageSentHandler;
                    Client.Messages.MessageFailed += Messages_MessageSentHandler;
                    Client.Messages.TypingMessage += Messages_TypingMessage;
                    Client.Messages.MessageHistoryReceived += Messages_MessageHistoryReceived;
                    Client.User.PropertyChanged += User_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Like Client, this moves the publish, profile, property and information handlers from the
        /// old contact to the new one.
        /// </summary>
        public Contact Contact
        {
            get { return _contact; }
            private set
            {
                if (_contact == value)
                    return;

                if (_contact != null)
                {
                    _contact.PublishSucceeded -= Contact_PublishSucceeded;
                    _contact.PublishFailed -= Contact_PublishFailed;
                    _contact.ProfileAvailable -= Contact_ProfileAvailable;
                    _contact.PropertyChanged -= Contact_PropertyChanged;
                    _contact.InformationAvailable -= _contact_InformationAvailable;
                }

                _contact = value;
                if (_contact != null)
                {
                    _contact.PublishSucceeded += Contact_PublishSucceeded;
                    _contact.PublishFailed += Contact_PublishFailed;
                    _contact.ProfileAvailable += Contact_ProfileAvailable;
                    _contact.PropertyChanged += Contact_PropertyChanged;
                    _contact.InformationAvailable += _contact_InformationAvailable;

                    // The request is made after InformationAvailable is subscribed, so its result
                    // reaches _contact_InformationAvailable.
                    _contact.UpdateInformationAsync();
                }
            }
        }
        ChatClient _client;
        Contact _contact;

        /// <summary>
        /// Refreshes the status icon, the opacity and the status-message tooltip when fresh contact
        /// information arrives.
        /// </summary>
        void _contact_InformationAvailable()
        {
            UpdateContactStatusDisplay();
        }

        #region Construction

        /// <summary>
        /// Also written by fsm_FileSent and messageSendSB_Completed. Both register a message here
        /// before sending it.
        /// </summary>
        public Dictionary<long, SendMessage> SentMessages
        {
            get { return _sentMessages; }
        }

        public ContactTabItem TabItem
        {
            get { return _tabItem; }
        }

        /// <summary>
        /// Feed items parsed from the contact's profile XML. Contact_ProfileAvailable clears and
        /// refills this collection each time.
        /// </summary>
        public ObservableCollection<NewsFeedItem> ProfileFeed
        {
            get { return _profileFeedCollection; }
        }

        ObservableCollection<NewsFeedItem> _profileFeedCollection = new ObservableCollection<NewsFeedItem>();

        /// <summary>
        /// Contact has to be assigned before the cache lookup below, because the lookup uses
        /// Contact.ID. Named controls exist only after InitializeComponent, so all control setup
        /// comes after that call.
        /// </summary>
        internal IMWindow(IMWindowHost host, ChatClient client, Contact contact, ContactTabItem tabItem)
        {
            Contact = contact;
            Client = client;
            _host = host;
            _contactData = host.ContactList.CacheManager.Find(Contact.ID);

            _tabItem = tabItem;

            InitializeComponent();

            // One-second ticks. With a countdown of 10, typing=false goes out about eleven seconds
            // after the last keystroke.
            _typingTimer = new System.Timers.Timer(1000);
            _typingTimer.Elapsed += typingTimer_Elapsed;
            EmoticonSelector.Visibility = Visibility.Collapsed;
            EmoticonSelector.LostFocus += EmoticonSelector_LostFocus;


            ContactImageControl.ImageSource = Contact.PicSquare;
            UserImageControl.ImageSource = Client.User.PicSquare;

            // Starts with an empty document. AddMessage and the history handler append blocks to
            // it.
            HistoryViewer.Document = new FlowDocument { PagePadding = new Thickness(10, 15, 4, 4) };
            HistoryViewer.PreviewKeyDown += History_RichTextBox_PreviewKeyDown;


            MessageInput.PreviewKeyDown += MessageInput_KeyDown;
            MessageInput.PreviewKeyUp += MessageInput_KeyUp;
            // The overlay that shows the message during the send animation has no spellcheck
            // squiggles.
            MessageInputBehind.SpellCheck.IsEnabled = false;

            WriteSomething.PreviewKeyDown += WriteSomething_PreviewKeyDown;

            TypingBar.Visibility = Visibility.Collapsed;
            FileSendingGrid.Visibility = Visibility.Collapsed;

            ProfileListView.SelectionChanged += ProfileListView_SelectionChanged;

            // Sets the initial state from the current contact status and user status. After this,
            // events keep the display current.
            UpdateContactStatusDisplay();
            UpdateInputToUserStatus();

            // The history arrives later through Messages_MessageHistoryReceived. Messages that
            // come in before it are accounted for by _removeMessages.
            if (Settings.Values.MessageHistory)
                Client.Messages.GetMessageHistoryAsync(Contact);

            SizeChanged += IMWindow_SizeChanged;

            // Completion of this storyboard is what actually sends a message typed with Enter. If
            // the resource isn't a Storyboard, typed messages stay pending in _toSend.
            var messageSendSB = FindResource("messageSendSB") as Storyboard;
            if (messageSendSB != null)
                messageSendSB.Completed += messageSendSB_Completed;
        }

        /// <summary>
        /// A resize can change how much of the document is visible, so the history is pinned to the
        /// newest line again.
        /// </summary>
        void IMWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScrollToBottom();
        }

        /// <summary>
        /// Opens a clicked feed item's permalink in the default browser. Only absolute http or
        /// https links are opened. Empty, relative or other-scheme links are ignored, and any
        /// exception is swallowed.
        /// </summary>
        void ProfileListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var listView = sender as ListView;
                var index = listView.SelectedIndex;
                if (index < 0)
                {
                    return;
                }

                var item = listView.SelectedItem as NewsFeedItem;
                if (String.IsNullOrEmpty(item.PermaLink))
                {
                    return;
                }

                Uri link;
                if (!Uri.TryCreate(item.PermaLink, UriKind.Absolute, out link) ||
                    (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps))
                {
                    return;
                }

                Process.Start(link.AbsoluteUri);
                // Clearing the selection lets the same item be clicked again. This raises
                // SelectionChanged once more with index -1, which returns at the index check.
                listView.SelectedIndex = -1;
            }
            catch { }
        }

        /// <summary>
        /// Inserts past messages once, above whatever was already shown. The blocks currently in
        /// the document are taken out and the history is rendered. Then a separator goes in and the
        /// saved blocks are put back after it.
        /// </summary>
        void Messages_MessageHistoryReceived(Contact contact, List<HistoryMessage> messages, MessageEventArgs e)
        {
            // Only the first non-empty history for this contact is used. Later deliveries and
            // other contacts' histories are ignored.
            if (_loadedHistory || contact != Contact)
                return;

            if (messages.Count == 0)
                return;

            // The _loadedHistory flag is set only on the UI thread. Off-thread calls re-enter
            // through the dispatcher before that.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new MessageHistoryReceivedHandler(Messages_MessageHistoryReceived), contact, messages, e);
                return;
            }

            this._loadedHistory = true;

            // A null last message makes the first history message get its own header.
            this._lastMessage = null;

            // The blocks are copied out before Clear, so live messages received before the history
            // arrived can be re-appended in their original order.
            var blocks = new Block[HistoryViewer.Document.Blocks.Count];
            HistoryViewer.Document.Blocks.CopyTo(blocks, 0);
            HistoryViewer.Document.Blocks.Clear();

            // _removeMessages counts the text paragraphs that AddMessage drew so far. The same
            // number of entries is dropped from the end of the history list. Example: 3 paragraphs
            // drawn and 20 history entries gives 17 rendered. The catch covers a count larger than
            // the list.
            while (_removeMessages > 0)
            {
                try
                {
                    messages.RemoveAt(messages.Count - 1);
                }
                catch { }
                _removeMessages--;
            }

            // Each history message is rendered on its own. One that throws is skipped without
            // stopping the rest.
            foreach (var msg in messages)
            {
                try
                {
                    AddMessage(msg, e);
                }
                catch { }
            }

            // A thin shaded paragraph separates the history from the live messages. A font size of
            // 0.5 keeps its height close to its margins.
            var hrParagraph = new Paragraph
            {
                Margin = new Thickness(3, 8, 3, 8),
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)),
                FontSize = 0.5,
                Name = "hr"
            };
            HistoryViewer.Document.Blocks.Add(hrParagraph);

            HistoryViewer.Document.Blocks.AddRange(blocks);
            ScrollToBottom();
            // Reset again, so the next live message starts a new header instead of joining the
            // last history group.
            _lastMessage = null;
        }

        /// <summary>
        /// Replaces the feed with the items parsed from the profile XML. It collapses the list when
        /// there are none, shows and focuses it otherwise, and always hides the loading indicator.
        /// </summary>
        void Contact_ProfileAvailable(string xml)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ContactBase.ProfileAvailableEventHandler(Contact_ProfileAvailable), xml);
                return;
            }

            var feed = NewsFeedItem.Parse(xml);

            _profileFeedCollection.Clear();
            foreach (var i in feed)
            {
                _profileFeedCollection.Add(i);
            }
            if (feed.Count == 0)
            {
                ProfileListView.Visibility = Visibility.Collapsed;
            }
            else
            {
                ProfileListView.Visibility = Visibility.Visible;
                ProfileListView.Focus();
            }

            ProfileLoading.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Any change on the signed-in user re-applies the enabled or disabled state of the input.
        /// </summary>
        void User_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new dUser_PropertyChanged(User_PropertyChanged), sender, e);
                return;
            }

            UpdateInputToUserStatus();
        }
        /// <summary>
        /// Ends the window's life. A message still waiting on the send animation is sent right
        /// away. A running typing notification is cleared, and the timer is unhooked and disposed.
        /// Nulling Client and Contact through their setters detaches every client and contact
        /// handler.
        /// </summary>
        public void Close()
        {
            if (_toSend != null)
            {
                _toSend.Send(Client);
                _toSend = null;
            }
            // The timer runs only between a keystroke and the typing=false send, so a running
            // timer means the contact still sees this user as typing.
            if (this._typingTimer != null && this._typingTimer.Enabled && this.Client != null)
            {
                this.Client.Messages.SendTypingAsync(this.Contact, false);
                
            }
            if (HistoryViewer.Document != null)
                HistoryViewer.Document.Blocks.Clear();
            if (this._typingTimer != null)
            {
                this._typingTimer.Elapsed -= this.typingTimer_Elapsed;
                this._typingTimer.Stop();
                this._typingTimer.Dispose();
                this._typingTimer = null;
            }
            this._contactData = null;
            this._host = null;
            this._tabItem = null;
            this.Client = null;
            this.Contact = null;
        }

        /// <summary>
        /// Shows the typing bar for this contact only; IDs are compared, so other contacts' events
        /// are ignored. While the contact types, the bar shows the animated typing text. When they
        /// stop, it falls back to lastTypingText.
        /// </summary>
        void Messages_TypingMessage(Contact contact, bool typing)
        {
            if (contact == null ||
                Contact == null ||
                contact.ID != Contact.ID)
                return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new TypingMessageEventHandler(Messages_TypingMessage), contact, typing);
                return;
            }

            // The typing caption is set first. When typing is false it is immediately replaced by
            // lastTypingText.
            TypingBarLabel.Content = string.Format(Translate.T("IMWindow", "TypingFormat"), Contact.FirstName);

            if (typing)
            {
                TypingAnimation.Visibility = Visibility.Visible;
            }
            else
            {
                TypingAnimation.Visibility = Visibility.Collapsed;
                TypingBarLabel.Content = lastTypingText;
            }
            TypingBar.Visibility = Visibility.Visible;

            ScrollToBottom();
        }

        /// <summary>
        /// Updates the status icon and picture opacity from Contact.Status: Idle 0.8, Offline 0.5,
        /// Online 1. Any other status leaves both unchanged. Idle and Offline also hide the typing
        /// animation. The method re-posts itself when called off the UI thread.
        /// </summary>
        void UpdateContactStatusDisplay()
        {
            if (Contact == null)
            {
                return;
            }
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new ParameterlessEventHandler(UpdateContactStatusDisplay));
                    return;
                }
                switch (Contact.Status)
                {
                    case ContactStatus.Idle:
                        ContactImageControl.Opacity = 0.8;
                        ContactStatusImage.Source = idle8x8;
                        TypingAnimation.Visibility = Visibility.Collapsed;
                        break;
                    case ContactStatus.Offline:
                        ContactImageControl.Opacity = 0.5;
                        ContactStatusImage.Source = offline8x8;
                        TypingAnimation.Visibility = Visibility.Collapsed;
                        break;
                    case ContactStatus.Online:
                        ContactImageControl.Opacity = 1;
                        ContactStatusImage.Source = available8x8;
                        break;
                }

                // An empty status message clears the tooltip rather than showing a blank one.
                ContactStatusMessage.ToolTip = !string.IsNullOrEmpty(Contact.StatusMessage) ? Contact.StatusMessage : null;
            }
            catch { }
        }

        /// <summary>
        /// Only Status changes redraw here. Other contact property changes are ignored.
        /// </summary>
        void Contact_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                UpdateContactStatusDisplay();
            }
        }

        /// <summary>
        /// Handles both MessageSent and MessageFailed for messages addressed to this contact. A
        /// confirmed send that this window drew already just leaves SentMessages. A failure, or a
        /// send this window never drew, goes through AddMessage, which draws a red failure header
        /// when e.Failed is set.
        /// </summary>
        void Messages_MessageSentHandler(MessageBase message, MessageEventArgs e)
        {
            if (message == null || Client == null || _host == null)
                return;

            if (message.To != Contact.ID)
                return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new MessageEventHandler(Messages_MessageSentHandler), message, e);
                return;
            }

            try
            {
                // A failed message stays in SentMessages and is drawn again here, under the
                // failure header.
                if (SentMessages.ContainsKey(message.ID) &&
                    !e.Failed)
                {
                    SentMessages.Remove(message.ID);
                }
                else
                {
                    AddMessage(message, e);
                }
            }
            catch (Exception ex)
            {
                // Exceptions while drawing are shown in a message box with their stack trace.
                MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only messages from this window's contact are drawn. Messages from other contacts are
        /// ignored here.
        /// </summary>
        void Messages_MessageReceived(MessageBase message, MessageEventArgs e)
        {
            if (message.From == Contact.ID)
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new MessageEventHandler(Messages_MessageReceived), message, e);
                    return;
                }
                AddMessage(message, e);
            }
        }

        #endregion Construction

        #region General

        /// <summary>
        /// _loadedHistory blocks any later history delivery. _removeMessages counts the text
        /// paragraphs AddMessage has drawn, for the trim in the history handler.
        /// </summary>
        bool _loadedHistory;
        int _removeMessages;

        /// <summary>
        /// Shared by all windows to build temporary file names for pasted images.
        /// </summary>
        static Random random = new Random(DateTime.Now.Millisecond);

        /// <summary>
        /// Renders one message into the document. Messages that aren't history update the cache
        /// counters, and a bare upload link becomes a download block. Incoming messages may raise
        /// unread counts, sound and alerts. A header paragraph is added when a new group starts,
        /// and the body paragraph gets links, formatting and emoticons. Null messages and empty
        /// text are ignored.
        /// </summary>
        internal void AddMessage(MessageBase message, MessageEventArgs e)
        {
            if (message == null || String.IsNullOrEmpty(message.Text))
                return;
           
            try
            {
                // History messages are excluded, so replaying the history does not inflate the
                // counters or trigger file blocks.
                if (!(message is HistoryMessage))
                {
                    if (message.From == Contact.ID)
                        _contactData.RecvMessages++;
                    else
                        _contactData.SentMessages++;

                    // A message whose whole text is one upload URL, with no spaces, is shown as a
                    // FileTransfer control with a download button instead of text. This happens
                    // only when file sending is enabled.
                    if (Settings.Values.FileSending &&
                        message.Text.StartsWith("http://file.uploads.example/") &&
                        !message.Text.Contains(" "))
                    {
                        // is a file bru
                        string title;
                        // The title depends on direction. Our own sends use the local file name
                        // when fsm_FileSent supplied one. Otherwise, for example for a send echoed
                        // from elsewhere, the contact's name is used.
                        if (message.To == Contact.ID)
                        {
                            if (e != null && !string.IsNullOrEmpty(e.FileName))
                            {
                                title = String.Format(Translate.T("IMWindow", "YouSent"), e.FileName);
                            }
                            else 
                            {
                                title = String.Format(Translate.T("IMWindow", "YouHaveSent"), Contact.FirstName);
                            }
                        }
                        else
                        {
                            title = String.Format(Translate.T("IMWindow", "HasSent"), Contact.FirstName);
                        }
                        var ft = new FileTransfer(title, Translate.T("Generic", "Download"), message.Text);

                        var block = new BlockUIContainer(ft);
                        HistoryViewer.Document.Blocks.Add(block);
                        // The next text message gets a fresh header. The early return also means
                        // file blocks are not counted in _removeMessages.
                        _lastMessage = null;
                        return;
                    }
                }

                // Incoming messages notify only when the tab isn't selected or the host isn't
                // active. History never raises unread counts, sounds or alerts.
                if (message.From == Contact.ID)
                {
                    if (!_tabItem.IsSelected ||
                        !_host.IsActive)
                    {
                        if (!(message is HistoryMessage))
                        {
                            Contact.IncrementUnreadMessages();
                            if (Settings.Values.MessageSound)
                                PlayWav(AppDomain.CurrentDomain.BaseDirectory + "\\message.wav");
                            if (Settings.Values.MessageAlert)
                            {
                                Alert.Show(_host.ContactList, Contact,
                                    String.Format(Translate.T("IMWindow", "SaidFormat"), message.Text));
                            }
                        }
                    }

                    // The contact's messages are acknowledged only when the host window is active.
                    // Show acknowledges them later otherwise.
                    if (message is ReceivedMessage && _host.IsActive)
                    {
                        Client.Messages.AcknowledgeAsync(Contact);
                    }

                    // Records when the contact last wrote. The typing bar shows this text until
                    // the contact types again.
                    if (!(message is HistoryMessage))
                    {
                        lastTypingText = String.Format(Translate.T("IMWindow", "LMFormat"), DateTime.Now.ToShortTimeString(), DateTime.Now.ToShortDateString());
                        TypingAnimation.Visibility = Visibility.Collapsed;
                        TypingBarLabel.Content = lastTypingText;
                        TypingBar.Visibility = Visibility.Visible;

                    }
                }

                // A new header starts when there is no previous message, the recipient changed,
                // this message failed, or more than two minutes have passed since the previous
                // one. Example: messages from the contact at 10:00 and 10:01 share one header, and
                // one at 10:04 starts a new one.
                if (_lastMessage == null ||
                    _lastMessage.To != message.To ||
                    (e != null && e.Failed) ||
                    (DateTime.Now - _lastMessage.Time).TotalMinutes > 2)
                {
                    StringBuilder headerXaml = new StringBuilder();
                    headerXaml.Append("<Paragraph xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Margin=\"0\" Padding=\"0\" xml:space=\"preserve\" FontFamily=\"Segoe UI\" FontSize=\"13\">");

                    // A failure header is red and bold, with text chosen from the failure reason.
                    // An unknown reason falls to the generic text.
                    if (e != null && e.Failed)
                    {
                        switch (e.FailedReason)
                        {
                            case EMessageFailedReason.ContactOffline:
                                headerXaml.Append("<Run FontWeight=\"Bold\" Foreground=\"#FF0000\">" + String.Format(Translate.T("IMWindow", "FailedOff"), StripHTML(Contact.FirstName)) + "</Run>");
                                break;
                            case EMessageFailedReason.Offensive:
                                headerXaml.Append("<Run FontWeight=\"Bold\" Foreground=\"#FF0000\">" + Translate.T("IMWindow", "FailedOffense") + "</Run>");
                                break;
                            case EMessageFailedReason.NotOnline:
                                headerXaml.Append("<Run FontWeight=\"Bold\" Foreground=\"#FF0000\">" + Translate.T("IMWindow", "FailedNotOn") + "</Run>");
                                break;
                            default:
                                headerXaml.Append("<Run FontWeight=\"Bold\" Foreground=\"#FF0000\">" + Translate.T("IMWindow", "Failed") + "</Run>");
                                break;
                        }
                    }
                    else if (message.To == this._contact.ID)
                    {
                        
                    	// History headers are grey and use the stored message time. Live headers
                    	// use the current time, formatted as a short time.
                    	if (message is HistoryMessage)
                    	{
                    		headerXaml.Append(String.Format(
                                "<Run Foreground=\"#CC999999\" >" + Translate.T("IMWindow", "HistoryF") + "</Run>",
                            	StripHTML(Client.User.FirstName), message.Time.ToShortDateString(), message.Time.ToShortTimeString()));
                    	}
                    	else			                                 
							headerXaml.Append(
                                String.Format(
                                    "<Run Foreground=\"#666\" >{0} ({1}):</Run>", StripHTML(Client.User.FirstName),
                                    DateTime.Now.ToShortTimeString()));                        
                    }
                    else // Received by user
                    {
                    	// Headers for the contact's messages open a Run here and close it after
                    	// the branch, so both cases share one closing tag.
                    	if (message is HistoryMessage)
                    	{
                    		headerXaml.Append("<Run Foreground=\"#CC3B5998\" >");
                            
                            
                        	headerXaml.Append(String.Format(Translate.T("IMWindow", "HistoryF"),
                                                   StripHTML(Contact.FirstName),
							            		   message.Time.ToShortDateString(),
							            		   message.Time.ToShortTimeString()));
                    	}
                    	else 
                    	{
                            // The DynamicResource reference is inside the XAML string, so it is
                            // resolved from the surrounding resources once the paragraph is in the
                            // document.
                            headerXaml.Append("<Run Foreground=\"{DynamicResource DarkTextColor}\" >");
                            headerXaml.Append(String.Format("{0} ({1}):", StripHTML(Contact.FirstName),
                                DateTime.Now.ToShortTimeString()));                       
                    	}

                    	headerXaml.Append("</Run>");
                    }

                    headerXaml.Append("</Paragraph>");
                    // Names are HTML-encoded by StripHTML before they go into this string, so a
                    // name cannot break the XAML.
                    StringReader headerStringReader = new StringReader(headerXaml.ToString());
                    XmlReader headerXmlReader = XmlReader.Create(headerStringReader);

                    Paragraph headerParagraph = (Paragraph)XamlReader.Load(headerXmlReader);
                    HistoryViewer.Document.Blocks.Add(headerParagraph);
                }

                // After a failure the next message always opens a new header. Otherwise it may
                // join this one.
                if (e != null && e.Failed)
                    _lastMessage = null;
                else
                    _lastMessage = message;

                StringBuilder xaml = new StringBuilder();
                
            	
                // History bodies are grey. Live bodies are black. Both use the same margins and
                // font.
                if(message is HistoryMessage)
                	xaml.Append("<Paragraph xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Margin=\"10,2,0,2\" Padding=\"0\" xml:space=\"preserve\" FontFamily=\"Segoe UI\" FontSize=\"12.5\" Foreground=\"#CC999999\">");
                else
                	xaml.Append("<Paragraph xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Margin=\"10,2,0,2\" Padding=\"0\" xml:space=\"preserve\" FontFamily=\"Segoe UI\" FontSize=\"12.5\" Foreground=\"#000\">");
                	
                // Encoding happens first, so markup typed by the user stays as text. Only the tags
                // added below become XAML.
                string finalString = HttpUtility.HtmlEncode(message.Text);

                // Windows line breaks become XAML LineBreak elements. This happens before the
                // whitespace split, so they survive it.
                finalString = finalString.Replace("\r\n", "<LineBreak />");

                // Bold and underline markers become XAML elements. The combined sequences are
                // removed first, and then the markers are parsed.
                if (Settings.Values.AllowFormatting)
                {
                    finalString = finalString.Replace("*_*", "");
                    finalString = finalString.Replace("_*_", "");

                    MessageFormatting.ParseBold(ref finalString);
                    MessageFormatting.ParseUnderline(ref finalString);

                    // XamlReader needs properly nested elements. These two mis-nested pairs are
                    // turned back into plain marker text.
                    finalString = Regex.Replace(finalString, "<Underline><Bold>(.*?)</Underline></Bold>", "_*$1_*");
                    finalString = Regex.Replace(finalString, "<Bold><Underline>(.*?)</Bold></Underline>", "*_$1*_");

                    // These crossed forms are rewritten as Underline wrapping Bold, so the
                    // paragraph still parses.
                    finalString = Regex.Replace(finalString, "<Bold>(.*?)<Underline></Bold></Underline>",
                                               "<Underline><Bold>$1</Bold></Underline>");
                    finalString = Regex.Replace(finalString, "<Underline>(.*?)<Bold></Underline></Bold>",
                                               "<Underline><Bold>$1</Bold></Underline>");
                }

                // Split with no arguments breaks on every whitespace character. The tokens are
                // rejoined with one space each, so a tab or lone line feed becomes a space and
                // runs of spaces keep their count.
                string[] split = finalString.Split();
                int ix = 1;


                bool pNeedsEvent = false;

                foreach (string text in split)
                {
                    // Tokens that start with a scheme become Hyperlinks only if IsValidUrl accepts
                    // them. Otherwise they are written out as plain text.
                    if (text.StartsWith("http://") || text.StartsWith("https://") || text.StartsWith("ftp://"))
                    {
                        if (!IsValidUrl(text))
                        {
                            xaml.Append(text);
                        }
                        else
                        {
                            if (message is HistoryMessage)
                                xaml.Append("<Hyperlink NavigateUri=\"" + text + "\" Style=\"{DynamicResource HistoryLink}\">" + text + "</Hyperlink>");
                            else
                                xaml.Append("<Hyperlink NavigateUri=\"" + text + "\">" + text + "</Hyperlink>");
                            // Navigation handlers are attached only to paragraphs that got a link.
                            pNeedsEvent = true;
                        }
                    }
                    else if (Settings.Values.AllowEmoticons)
                    {
                        // Emoticon text is swapped for image markup token by token. Link tokens
                        // are never passed through it.
                        xaml.Append(MessageFormatting.InsertEmoticons(text));
                    }
                    else
                    {
                        xaml.Append(text);
                    }

                    // Spaces go between tokens, with none after the last one.
                    if (ix != split.Length)
                        xaml.Append(" ");

                    ix++;
                }

                // Every "&rrnn;" left in the built string is also turned into a LineBreak.
                xaml = xaml.Replace("&rrnn;", "<LineBreak />");

                xaml.Append("</Paragraph>");

                StringReader messageStringReader = new StringReader(xaml.ToString());
                XmlReader messageXmlReader = XmlReader.Create(messageStringReader);

                // This throws on malformed markup. The outer catch reports that error together
                // with the raw message text.
                Paragraph messageParagraph = (Paragraph)XamlReader.Load(messageXmlReader);

                // Only hyperlinks that are direct inlines of the paragraph get the handler. It
                // opens them outside the viewer.
                if (pNeedsEvent)
                {
                    foreach (var h in messageParagraph.Inlines.OfType<Hyperlink>())
                        h.RequestNavigate += Hyperlink_RequestNavigate;
                }

                HistoryViewer.Document.Blocks.Add(messageParagraph);

                ScrollToBottom();

                // Counted only for text messages that render fully, history ones included. The
                // history handler uses this count.
                _removeMessages++;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error adding message (" + ex.Message + ")\r\n:" + message.Text);
            }
        }


        static bool IsValidUrl(string url)
        {
            Regex rx = new Regex(@"^(http|https|ftp)\://[a-zA-Z0-9\-\.]+\.[a-zA-Z]{2,3}(:[a-zA-Z0-9]*)?/?([a-zA-Z0-9\-\._\?\,\'/\\\+&amp;%\$#\=~])*[^\.\,\)\(\s]$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            return rx.IsMatch(url);
        }

        /// <summary>
        /// Opens the link with the shell's default handler. If that fails, the host shows an error.
        /// Marking the event handled keeps the viewer from navigating itself.
        /// </summary>
        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Uri.AbsoluteUri))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                }
                catch (Exception)
                {
                    if (_host != null)
                        _host.ShowMessage("Error opening url: " + e.Uri.AbsoluteUri, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Cached the first time it is found in the viewer's template.
        /// </summary>
        ScrollViewer _historyScrollViewer;
        void ScrollToBottom()
        {
            // Before the template is applied the viewer has no visual children. The lookup is
            // tried again on the next call.
            if (_historyScrollViewer == null && 
                VisualTreeHelper.GetChildrenCount(HistoryViewer) > 0)
            {
                var border = VisualTreeHelper.GetChild(HistoryViewer, 0);
                if (border == null) return;

                var decorator = VisualTreeHelper.GetChild(border, 0) as Decorator;
                if (decorator == null) return;

                _historyScrollViewer = decorator.Child as ScrollViewer;
            }

            if (_historyScrollViewer == null) return;
            // Both calls move the view to the last line of the document.
            _historyScrollViewer.ScrollToBottom();
            _historyScrollViewer.ScrollToEnd();
        }

        //Replaces < and > with &lt; and &gt; to prevent HTML or XAML injection
        static string StripHTML(string data)
        {
            // Used on names placed into header XAML. Message bodies are encoded directly in
            // AddMessage.
            return HttpUtility.HtmlEncode(data);
        }

        #endregion General

        #region Wall Posting

        /// <summary>
        /// Publish events are always re-posted to the UI thread. Success shows the wall box again,
        /// unless the user is invisible, and reloads the profile feed so the new post appears.
        /// </summary>
        void Contact_PublishSucceeded()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Client != null &&
                    Client.User.Status != UserStatus.Invisible)
                    WriteSomething.Visibility =
                        Visibility.Visible;

                UpdateContactProfile();
            }));
        }

        /// <summary>
        /// Failure shows the wall box again so the user can retry, and warns through the host.
        /// </summary>
        void Contact_PublishFailed()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Client != null &&
                    Client.User.Status != UserStatus.Invisible)
                    WriteSomething.Visibility =
                        Visibility.Visible;
                _host.ShowMessage(Translate.T("IMWindow", "WallFail"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }));
        }

        /// <summary>
        /// Enter without Shift asks for confirmation and then posts the trimmed text to the
        /// contact's wall. The box stays hidden until a publish result arrives.
        /// </summary>
        void WriteSomething_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return &&
                (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            {
                WriteSomething.Text = WriteSomething.Text.Trim();

                if (_host.ShowMessage(string.Format(Translate.T("IMWindow", "WallPost"), WriteSomething.Text, Contact.FirstName), MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                    MessageBoxResult.Yes)
                {
                    Contact.PublishMessageAsync(WriteSomething.Text);
                    WriteSomething.Visibility = Visibility.Hidden;
                    WriteSomething.Text = string.Empty;
                }
                // Enter is consumed even when the user answers No, so no line break goes into the
                // box.
                e.Handled = true;
            }
        }

        #endregion Wall Posting

        #region TextBox Commands

        /// <summary>
        /// Wraps a GDI bitmap handle in a BitmapSource with the default size options. The handle is
        /// not released here.
        /// </summary>
        internal BitmapSource CreateBitmap(IntPtr handle)
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    handle, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// Handles paste of images and files, sending with Enter, and Ctrl+Up/Down message recall.
        /// Every other key counts as typing.
        /// </summary>
        void MessageInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.V &&
                (e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // An image on the clipboard is saved as a PNG in the cache folder and then
                // uploaded. The event is handled, so the text box never pastes it.
                if (System.Windows.Clipboard.ContainsImage())
                {
                    e.Handled = true;
                    if (SendingFile)
                        _host.ShowMessage(Translate.T("IMWindow", "PleaseWaitImg"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    else
                    {
                        try
                        {
                            var bmp = System.Windows.Clipboard.GetImage();
                            string randomString = "";
                            // Eight random lowercase letters make the temporary name. If a file
                            // with that name exists, eight more letters are appended until the
                            // name is free.
                            for (int c = 0; c < 8; c++)
                            {
                                randomString += ((char)random.Next(97, 122));
                            }
                            while (File.Exists(Cache.Path + "\\" + Translate.T("IMWindow", "Temp") + randomString + ".png"))
                            {
                                // in the very unlikely event of the file already existing
                                for (int c = 0; c < 8; c++)
                                {
                                    randomString += ((char)random.Next(97, 122));
                                }
                            }
                            using (var fs = new FileStream(Cache.Path + "\\" + Translate.T("IMWindow", "Temp") + randomString + ".png", FileMode.Create))
                            {
                                var encoder = new PngBitmapEncoder
                                                  {
                                                      Interlace = PngInterlaceOption.On,
                                                      Frames = {BitmapFrame.Create(bmp)}
                                                  };
                                encoder.Save(fs);
                            }

                            // The file is closed by the using block before the upload reads it.
                            SendFile(Cache.Path + "\\" + Translate.T("IMWindow", "Temp") + randomString + ".png");

                        }
                        catch
                        {
                            _host.ShowMessage(Translate.T("IMWindow", "ClipError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                // Only the first existing file in the drop list is offered. After the prompt the
                // method returns, whatever the answer. Entries that don't exist are skipped.
                if (System.Windows.Clipboard.ContainsFileDropList())
                {
                    var files = System.Windows.Clipboard.GetFileDropList();
                    foreach (var file in files)
                    {
                        if (!File.Exists(file)) continue;
                        e.Handled = true;
                        if (SendingFile)
                            _host.ShowMessage(Translate.T("IMWindow", "PleaseWaitPaste"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        else if (_host.ShowMessage(string.Format(Translate.T("IMWindow", "SendQuestion"), file, Contact.Name), 
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            SendFile(file);
                        return;
                    }
                }
            }

            // Enter without Shift queues the trimmed text only while no earlier message is still
            // animating. An Enter pressed during the animation reaches the last branch and counts
            // as typing.
            if (e.Key == Key.Return &&
                (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift &&
                _toSend == null)
            {
                // With spell enforcement on, a spelling error at the start of the text leads to a
                // prompt. Answering No keeps the text in the box and sends nothing.
                if (Settings.Values.EnforceSpell && MessageInput.GetSpellingError(0) != null)
                {
                    if (_host.ShowMessage(Translate.T("IMWindow", "Spell"), MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.No)
                    {
                        e.Handled = true;
                        return;
                    }
                }

                // The pending message is shown in the overlay box while messageSendSB plays.
                // messageSendSB_Completed then draws it and sends it.
                _toSend = new SendMessage(_contact.ID, Client.User.ID, MessageInput.Text.Trim());
                this.MessageInputBehind.Text = _toSend.Text;
                this.MessageInputBehind.Visibility = System.Windows.Visibility.Visible;
                this.PlayStoryboard("messageSendSB");
                MessageInput.Clear();
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Down &&
                e.KeyboardDevice.Modifiers == ModifierKeys.Control && Settings.Values.MessageRecall)
            {
                // The recall index counts back from the newest message: 1 is the newest. Ctrl+Down
                // moves toward newer messages and stops at 1.
                messageRecallHistoryIndex--;
                if (messageRecallHistoryIndex < 1)
                    messageRecallHistoryIndex = 1;

                if (messageRecallHistory.Count == 0)
                    return;

                MessageInput.Text = messageRecallHistory[messageRecallHistory.Count - messageRecallHistoryIndex].Text;
                MessageInput.Select(0, MessageInput.Text.Length);

                e.Handled = true;
            }
            else if (e.Key == Key.Up &&
                e.KeyboardDevice.Modifiers == ModifierKeys.Control && Settings.Values.MessageRecall)
            {
                // Ctrl+Up moves to older messages, capped at the list size. Example: with 3 sent
                // messages, two presses give index 2 and show item 1, the second newest.
                messageRecallHistoryIndex++;
                if (messageRecallHistoryIndex > messageRecallHistory.Count)
                    messageRecallHistoryIndex = messageRecallHistory.Count;

                if (messageRecallHistory.Count == 0)
                    return;

                MessageInput.Text = messageRecallHistory[messageRecallHistory.Count - messageRecallHistoryIndex].Text;
                MessageInput.Select(0, MessageInput.Text.Length);

                e.Handled = true;
            }
            else
            {
                // Any other key, including a Ctrl+V that didn't paste a file or image, counts as
                // typing.
                StartTyping();
            }
        }
        /// <summary>
        /// Runs when the send animation ends. The pending message is drawn, registered in
        /// SentMessages so the confirmation doesn't draw it again, added to the recall list and
        /// sent. The method does nothing if Close already sent it.
        /// </summary>
        void messageSendSB_Completed(object sender, EventArgs e)
        {
            if (_toSend == null)
                return;
            
            AddMessage(_toSend, null);
            SentMessages.Add(_toSend.ID, _toSend);
            messageRecallHistory.Add(_toSend);
            _toSend.Send(Client);
            // Returns to the conversation tab so the sent message is visible. A user who is Idle
            // is set back to Online.
            ConversationTab.SelectedIndex = 0;
            if (Client.User.Status == UserStatus.Idle)
            {
                Client.User.Status = UserStatus.Online;
            }
            MessageInputBehind.Visibility = System.Windows.Visibility.Collapsed;
            _toSend = null;
            
        }

        SendMessage _toSend;

        /// <summary>
        /// Releasing Ctrl ends recall mode. The index goes back to 0 and the caret moves to the end
        /// of the recalled text.
        /// </summary>
        void MessageInput_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl ||
                e.Key == Key.RightCtrl)
            {
                if (messageRecallHistoryIndex > 0)
                {
                    messageRecallHistoryIndex = 0;
                    MessageInput.Select(MessageInput.Text.Length, 0);
                }
            }
        }

        /// <summary>
        /// Seconds of quiet left before typing=false is sent. StartTyping sets it back to 10.
        /// </summary>
        int _typingCountDown;
        int oldLineCount = 0;


        /// <summary>
        /// Every message sent from this window, oldest first. The Ctrl+Up/Down recall walks it.
        /// </summary>
        List<MessageBase> messageRecallHistory = new List<MessageBase>();
        int messageRecallHistoryIndex;
#pragma warning restore
        /// <summary>
        /// Any key pressed in the history without Ctrl or Alt moves focus to the input. Copy
        /// shortcuts and Alt combinations still work in the history.
        /// </summary>
        void History_RichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != ModifierKeys.Control &&
                ((e.KeyboardDevice.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt))
            {
                MessageInput.Focus();
            }
        }

        /// <summary>
        /// The selector hides itself again on LostFocus, so focusing it here makes it behave like a
        /// popup.
        /// </summary>
        void EmoticonButton_Click(object sender, RoutedEventArgs e)
        {
            EmoticonSelector.Visibility = Visibility.Visible;
            EmoticonSelector.Focus();
        }

        /// <summary>
        /// Appends the clicked emoticon's tag to the end of the input. A space goes before it if
        /// the character before the caret isn't one. Example: "hi" with the caret at 2 becomes "hi
        /// :) ".
        /// </summary>
        void Emoticon_Click(object sender, RoutedEventArgs e)
        {
            EmoticonSelector.Visibility = Visibility.Collapsed;

            var tag = (sender as Button).Tag as String;

            if (MessageInput.Text.Length > 0 && MessageInput.SelectionStart > 0 &&
                MessageInput.Text.Substring(MessageInput.SelectionStart - 1, 1) != " ")
            {
                MessageInput.AppendText(" ");
            }
            MessageInput.AppendText(tag);
            MessageInput.AppendText(" ");

            MessageInput.Select(MessageInput.Text.Length, 0);
            MessageInput.Focus();
        }

        /// <summary>
        /// MessageFormatting places the bold marker in the input. AddMessage turns it into Bold
        /// when the message is shown.
        /// </summary>
        void Bold_Click(object sender, RoutedEventArgs e)
        {
            MessageFormatting.InsertKey(MessageInput, "*");
        }

        void Underline_Click(object sender, RoutedEventArgs e)
        {
            MessageFormatting.InsertKey(MessageInput, "_");
        }

        void EmoticonSelector_LostFocus(object sender, RoutedEventArgs e)
        {
            EmoticonSelector.Visibility = Visibility.Collapsed;
        }

        #endregion TextBox Commands

        /// <summary>
        /// Runs when the tab is shown. If there are unread messages they are reset and
        /// acknowledged, and the view returns to the conversation with the input focused. The
        /// history is always scrolled to the bottom.
        /// </summary>
        internal void Show()
        {
            if (TabItem.UnreadCount > 0)
            {
                Contact.ResetUnreadMessages();

                Client.Messages.AcknowledgeAsync(Contact);

                ConversationTab.SelectedIndex = 0;
                FocusInput();
            }

            ScrollToBottom();
        }

        /// <summary>
        /// Waits 50 ms on a pool thread, then focuses the input on the UI thread. Errors are
        /// swallowed.
        /// </summary>
        public void FocusInput()
        {
            ThreadPool.QueueUserWorkItem(state =>
                                             {
                                                 try
                                                 {
                                                     Thread.Sleep(50);

                                                     Dispatcher.BeginInvoke(new Action(() =>
                                                         {
                                                             MessageInput.Focus();
                                                         }));
                                                 }
                                                 catch { }

                                             });
        }

        /// <summary>
        /// Runs on a timer thread each second. When the countdown reaches 0 the timer stops and
        /// typing=false is sent. The count then goes to -1 until StartTyping resets it.
        /// </summary>
        void typingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_typingCountDown == 0)
            {
                _typingTimer.Stop();
                Client.Messages.SendTypingAsync(Contact, false);
            }
            _typingCountDown--;
        }

        /// <summary>
        /// Each keystroke resets the countdown to 10. Only the first keystroke of a burst starts
        /// the timer and sends typing=true, so the client sees one notification per burst.
        /// </summary>
        void StartTyping()
        {
            if (_typingTimer == null)
                return;

            _typingCountDown = 10;

            if (!_typingTimer.Enabled)
            {
                _typingTimer.Start();
                Client.Messages.SendTypingAsync(Contact, true);
            }
        }

        /// <summary>
        /// The Win32 PlaySound function from winmm.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern int PlaySound(string lpszSoundName, int hModule, int dwFlags);

        private static void PlayWav(string fileFullPath)
        {
            try
            {
                // SND_ASYNC plus SND_NODEFAULT: the sound plays without blocking, and nothing
                // plays if the file is missing.
                PlaySound(fileFullPath, 0, 0x0002 | 0x0001);
            }
            catch { }
        }

        /// <summary>
        /// Enables the input, its buttons and the wall box only while the user is Online or Idle.
        /// Any other status disables or hides them.
        /// </summary>
        public void UpdateInputToUserStatus()
        {
            if (_client == null) return;
            if (_client.User.Status == UserStatus.Online ||
                _client.User.Status == UserStatus.Idle)
            {
                MessageInput.IsEnabled = true;
                MessageInputButtons.Visibility = Visibility.Visible;
                WriteSomething.Visibility =
                    Visibility.Visible;
            }
            else
            {
                MessageInput.IsEnabled = false;
                MessageInputButtons.Visibility = Visibility.Hidden;
                WriteSomething.Visibility =
                    Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Going online from this click re-enables the input through User_PropertyChanged, provided
        /// the user raises PropertyChanged for the change.
        /// </summary>
        void OfflineMessage_Click(object sender, MouseButtonEventArgs e)
        {
            Client.User.Status = UserStatus.Online;
        }

        /// <summary>
        /// SelectionChanged bubbles up from inner selectors such as the profile list, so only
        /// events from the TabControl itself are handled. Tab 1 is the profile view, and any other
        /// tab restores the chat input.
        /// </summary>
        void ConversationTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(e.OriginalSource is TabControl))
                return;
            if (ConversationTab.SelectedIndex == 1)
            {
                UpdateContactProfile();
            }
            else
            {
                ProfileLoading.Visibility = Visibility.Collapsed;
                ProfileListView.Visibility = Visibility.Collapsed;
                MessageInputGrid.Visibility = Visibility.Visible;
                WriteSomethingGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Starts an async profile fetch and shows the loading indicator. Contact_ProfileAvailable
        /// later fills the list. The chat input is swapped for the wall box here.
        /// </summary>
        void UpdateContactProfile()
        {
            Contact.GetProfileAsync();

            ProfileLoading.Visibility = Visibility.Visible;
            ProfileListView.Visibility = Visibility.Collapsed;
            MessageInputGrid.Visibility = Visibility.Collapsed;
            WriteSomethingGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The history is re-scrolled only when the input's line count changes, not on every
        /// keystroke.
        /// </summary>
        void MessageInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (oldLineCount != MessageInput.LineCount)
            {
                oldLineCount = MessageInput.LineCount;
                ScrollToBottom();
            }
        }

        /// <summary>
        /// Saves the whole document as RTF to a file the user picks. An empty document shows an
        /// error instead. If the content can't be saved as RTF, nothing is written and no message
        /// appears.
        /// </summary>
        internal void SaveConversation()
        {
            if (HistoryViewer.Document == null || HistoryViewer.Document.Blocks.Count == 0)
            {
                _host.ShowMessage(Translate.T("IMWindow", "SaveFailNC"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.DefaultExt = ".rtf";
            sfd.Filter = Translate.T("IMWindow", "RTF") + "|*.rtf";
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string fileName = sfd.FileName;
                try
                {
                    TextRange body =
                        new TextRange(HistoryViewer.Document.ContentStart, HistoryViewer.Document.ContentEnd);
                    if (body.CanSave(DataFormats.Rtf))
                    {
                        using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                        {
                            body.Save(fs, DataFormats.Rtf);
                        }
                    }
                }
                catch (Exception e)
                {
                    _host.ShowMessage(String.Format(Translate.T("IMWindow", "SaveFail"), e.Message), MessageBoxButton.OK,
                                     MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// True from the start of an upload until fsm_FileSent or fsm_FileFailed, so only one
        /// upload runs at a time.
        /// </summary>
        public bool SendingFile { get; private set; }

        /// <summary>
        /// Opens a file picker and uploads the chosen file if it exists.
        /// </summary>
        internal void SendFile()
        {
            var fd = new System.Windows.Forms.OpenFileDialog();
            fd.DefaultExt = "*.*";
            fd.Filter = Translate.T("IMWindow", "AllFiles") + " |*.*";
            if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var fileName = fd.FileName;
                if (File.Exists(fileName))
                    SendFile(fileName);
            }
        }

        /// <summary>
        /// Uploads one file through FileSendManager. Files over 1 MiB (1,048,576 bytes) are
        /// refused: a 1,048,577-byte file shows the too-big error. The result comes back through
        /// fsm_FileSent or fsm_FileFailed.
        /// </summary>
        private void SendFile(string filename)
        {
            if (SendingFile) return;

            var file = new FileInfo(filename);

            if (file.Exists && file.Length > 1024*1024)
            {
                _host.ShowMessage(Translate.T("IMWindow", "TooBig"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            sendingFileTo.Text = string.Format(Translate.T("IMWindow", "SendingFormat"), Contact.FirstName);

            var fsm = new FileSendManager();
            fsm.FileFailed += fsm_FileFailed;
            fsm.FileSent += fsm_FileSent;

            FileSendingGrid.Visibility = Visibility.Visible;
            // The flag is set before UploadAsync starts, so a paste during the upload gets the
            // please-wait warning.
            SendingFile = true;
            fsm.UploadAsync(filename, Settings.Values.PasswordFile, Client.User.Name);

            PlayStoryboard("fileSendingSB");

            ScrollToBottom();

            FocusInput();
        }

        /// <summary>
        /// Seeking to zero first makes a storyboard that already ran play again from the start. The
        /// method returns null if the resource isn't a Storyboard.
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

        /// <summary>
        /// Hides the sending panel, reports the failure and clears SendingFile so another upload
        /// can start.
        /// </summary>
        void fsm_FileFailed()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new FileSendManager.FileFailedHandler(fsm_FileFailed));
                return;
            }

            FileSendingGrid.Visibility = Visibility.Collapsed;
            _host.ShowMessage(Translate.T("IMWindow", "UploadFail"), MessageBoxButton.OK, MessageBoxImage.Error);
            SendingFile = false;
            ScrollToBottom();
        }

        /// <summary>
        /// Sends the uploaded file's URL as an ordinary message. It is registered in SentMessages
        /// first, so the confirmation doesn't draw it again. The file name passed in the event args
        /// gives the "you sent" title in AddMessage.
        /// </summary>
        void fsm_FileSent(FileSendManager sender, string url)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new FileSendManager.FileSentHandler(fsm_FileSent), sender, url);
                return;
            }

            var message = new SendMessage(Contact.ID, Client.User.ID, url);
            SentMessages.Add(message.ID, message);
            var mea = new MessageEventArgs(sender.FileName);
            AddMessage(message, mea);
            message.Send(Client);
            FileSendingGrid.Visibility = Visibility.Collapsed;
            SendingFile = false;

            PlayStoryboard("fileSentSB");

            ScrollToBottom();
        }

        /// <summary>
        /// Asks the client to clear and close the conversation on the service, then empties the
        /// local document. The header state is reset, so the next message starts a new group.
        /// </summary>
        internal void ClearConversation()
        {
            if (HistoryViewer.Document == null) return;
            if(Client != null && Contact != null)
            {
                Client.Messages.ClearConversationAsync(Contact);
                Client.Messages.CloseWindowAsync(Contact);
            }
            HistoryViewer.Document.Blocks.Clear();
            FocusInput();
            _lastMessage = null;
        }
    }
}
