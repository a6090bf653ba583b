/*
 * Pops up small alert windows for chat messages and notifications, stacked upward from the
 * bottom-right corner of the work area. A static list tracks open alerts, and a 30-slot array
 * records which stacking positions are taken. Each alert claims the lowest free slot in SetupAlert
 * and releases it from its Closed handler. An alert closes itself after 15 seconds unless the
 * mouse is over it, and a click opens the related conversation or the contact list. Closing is
 * deferred once so a close animation can play first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FacebookChat;
using ChatFlowUI;

namespace ChatFlow {
    public partial class Alert {
        #region Fields(8)

        /// <summary>
        /// Alerts that have passed SetupAlert and not yet closed; Show searches it to reuse a
        /// contact's existing popup.
        /// </summary>
        private static readonly List<Alert> OpenAlerts = new List<Alert>();

        /// <summary>
        /// Occupancy of the stacking positions, indexed by slot number; true means at least one
        /// open alert sits there.
        /// </summary>
        private static readonly bool[] AlertRegions = new bool[30];

        private int _uniqueNumber;

        private readonly ContactList _contactList;

        private DispatcherTimer closeTimer;

        public static DependencyProperty AlertTextProperty =
            DependencyProperty.Register("AlertText", typeof(string), typeof(Alert));

        public static DependencyProperty ContactInformationVisibilityProperty =
            DependencyProperty.Register("ContactInformationVisibility", typeof(Visibility), typeof(Alert),
                                        new PropertyMetadata(Visibility.Visible));

        public static DependencyProperty NotificationVisibilityProperty =
            DependencyProperty.Register("NotificationVisibility", typeof(Visibility), typeof(Alert),
                                        new PropertyMetadata(Visibility.Hidden));

        public readonly Contact contact;

        #endregion Fields

        #region Properties(3)

        /// <summary>
        /// Gets or sets the AlertText for this instance. This is the text shown in the Alert popup.
        /// </summary>
        public string AlertText {
            get { return (string)GetValue(AlertTextProperty); }
            set { SetValue(AlertTextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ContactInformation visibility for this instance.
        /// </summary>
        public Visibility ContactInformationVisibility {
            get { return (Visibility)GetValue(ContactInformationVisibilityProperty); }
            set { SetValue(ContactInformationVisibilityProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Notification visibility for this instance.
        /// </summary>
        public Visibility NotificationVisibility {
            get { return (Visibility)GetValue(NotificationVisibilityProperty); }
            set { SetValue(NotificationVisibilityProperty, value); }
        }

        #endregion Properties

        #region Methods(14)

        // Public Methods (3) 

        /// <summary>
        /// Closes all open alerts.
        /// </summary>
        public static void CloseAll() {
            // Iterate over a copy because closing can run the Closed handler, which removes
            // entries from OpenAlerts. The first close is cancelled for the animation, so windows
            // stay up briefly after the list is cleared, and each slot is released when its window
            // really closes.
            var all = new List<Alert>(OpenAlerts);
            foreach (var alert in all) {
                alert.Close();
            }
            OpenAlerts.Clear();
        }

        /// <summary>
        /// Pops up an Alert dialog for the specified friend with the specified text.
        /// </summary>
        /// <param name="list">The ContactList.</param>
        /// <param name="contact">The Contact to use as the Alert friend.</param>
        /// <param name="message">The text, if any, to show in the Alert text area.</param>
        public static void Show(ContactList list, Contact contact, string message) {
            // An alert needs a named contact and a non-empty message; otherwise nothing is shown.
            if (contact == null || string.IsNullOrEmpty(contact.Name)) {
                return;
            }

            if (string.IsNullOrEmpty(message)) {
                return;
            }

            // Reuse the open alert for the same contact object so repeated messages update one
            // popup; the new message replaces the old text.
            Alert a = OpenAlerts.FirstOrDefault(wAlert => wAlert.contact == contact);
            if (a == null) {
                a = new Alert(list, contact);
                // The constructor catches failures and closes before SetupAlert registers it, so
                // an alert missing from OpenAlerts failed to build and is not shown.
                if (!OpenAlerts.Contains(a)) {
                    return;
                }
            }
            a.AlertText = message;
            a.Title = contact.Name;
            a.Show();
        }

        /// <summary>
        /// Shows the Alert dialog with the specified Notification.
        /// </summary>
        /// <param name="list">The ContactList.</param>
        /// <param name="notification">The Notification.</param>
        public static void Show(ContactList list, NotificationItem notification) {
            if (notification == null) {
                throw new NullReferenceException();
            }

            if (string.IsNullOrEmpty(notification.title_text)) {
                throw new NullReferenceException();
            }

            var a = new Alert(list, notification);
            a.Show();
        }

        // Private Methods (11) 

        private void Alert_MouseLeave(object sender, MouseEventArgs e) {
            closeTimer.Start();
        }

        private void Alert_MouseEnter(object sender, MouseEventArgs e) {
            closeTimer.Stop();
        }

        /// <summary>
        /// Initializes a new instance of the Alert class.
        /// </summary>
        /// <param name="contactList">The ContactList.</param>
        /// <param name="contact">The Contact.</param>
        public Alert(ContactList contactList, Contact contact) {
            if (contact == null) {
                return;
            }
            try {
                InitializeComponent();
                _contactList = contactList;
                this.contact = contact;
                UserPicture.ImageSource = contact.PicSquare;
                // The two visibility properties switch the window between the contact layout and
                // the notification layout.
                ContactInformationVisibility = Visibility.Visible;
                NotificationVisibility = Visibility.Hidden;
                SetupAlert();
            } catch {
                Close();
            }
        }

        /// <summary>
        /// Initializes a new instance of the Alert class.
        /// </summary>
        /// <param name="contactList">The ContactList.</param>
        /// <param name="notification">The Notification.</param>
        public Alert(ContactList contactList, NotificationItem notification) {
            InitializeComponent();
            _contactList = contactList;
            ContactInformationVisibility = Visibility.Hidden;
            NotificationVisibility = Visibility.Visible;
            Title = notification.title_text;
            NotificationIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(notification.app_icon_url));
            SetupAlert();
        }

        /// <summary>
        /// Sets up this instance of the Alert class.
        /// </summary>
        private void SetupAlert() {
            OpenAlerts.Add(this);
            Closed += (sender, e) => {
                          if (OpenAlerts.Contains(this)) {
                              OpenAlerts.Remove(this);
                          }
                          // After removal, the slot stays marked only if another open alert still
                          // has the same number, which happens when alerts share slot 0 because
                          // all slots were full.
                          AlertRegions[_uniqueNumber] = OpenAlerts.Any(alert => alert._uniqueNumber == _uniqueNumber);
                      };
            Closing += Alert_Closing;
            MouseEnter += Alert_MouseEnter;
            MouseLeave += Alert_MouseLeave;
            // Keeps the popup out of the taskbar and stops it from taking focus from the window
            // the user is working in.
            ShowInTaskbar = false;
            ShowActivated = false;
            MouseDown += Alert_MouseDown;

            // Claim the lowest free slot. If all 30 are taken, _uniqueNumber keeps its default of
            // 0 and the alert overlaps the bottom one.
            for (int i = 0; i < AlertRegions.Length; i++) {
                if (!AlertRegions[i]) {
                    _uniqueNumber = i;
                    AlertRegions[_uniqueNumber] = true;
                    break;
                }
            }

            // The right edge sits 6 pixels inside the work area, and each slot is one alert height
            // higher. For a work area 1040 high and alerts 100 high, slot 0 gets Top 940 and slot
            // 2 gets Top 740.
            Left = SystemParameters.WorkArea.Width - Width - 6;
            Top = SystemParameters.WorkArea.Height - (Height * (_uniqueNumber + 1));

            // Auto-close after 15 seconds; the mouse handlers stop the timer while the pointer is
            // over the alert and start it again when the pointer leaves.
            closeTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = new TimeSpan(0, 0, 15) };
            closeTimer.Tick += closeTimer_Tick;
            closeTimer.Start();
        }

        private void closeTimer_Tick(object sender, EventArgs e) {
            // Stop first so the timer does not tick again while closing is in progress.
            closeTimer.Stop();
            Close();
        }

        private void Alert_MouseDown(object sender, MouseButtonEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                // Notification alerts have no contact, so a left click opens the contact list on
                // tab index 3; a contact alert shows that contact's conversation window through
                // IMWindowHost.
                if (contact == null) {
                    _contactList.ShowContactList();
                    _contactList.ContactListTab.SelectedIndex = 3;
                } else {
                    var win = _contactList.IMWindowHost.Find(_contactList.Client, contact, true);
                    _contactList.IMWindowHost.Show(win);
                }
            }
            Close();
        }

        private bool closeStoryBoardCompleted;

        private void Alert_Closing(object sender, CancelEventArgs e) {
            if (closeStoryBoardCompleted) {
                return;
            }
            // The first close request is cancelled and the storyboard is started;
            // CloseAnimation_Completed then sets the flag and calls Close again, and that call
            // goes through.
            e.Cancel = true;
            var storyBoard = FindResource("CloseAnimation") as Storyboard;
            // If the resource is not a Storyboard, close at once without animation.
            if (storyBoard == null) {
                closeStoryBoardCompleted = true;
                Close();
                return;
            }
            storyBoard.Begin();
        }

        private void CloseAnimation_Completed(object sender, EventArgs e) {
            closeStoryBoardCompleted = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }
        #endregion Methods
    }
}
