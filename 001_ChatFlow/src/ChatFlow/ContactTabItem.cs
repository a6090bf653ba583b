/*
 * Turns one contact into a tab whose header shows the header text, a bold unread count in
 * parentheses and an "x" button. The header template is parsed from XAML when the tab is built,
 * and it binds to UnreadCount on the enclosing TabItem, so setting that property is all it takes
 * to update or hide the count. A press anywhere in the tab is reported as Clicked. A click on the
 * "x" is caught as it bubbles up and is reported as CloseClicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using FacebookChat;

namespace ChatFlow
{
    /// <summary>
    /// The tab of one contact's chat: its name, the unread messages and a close button.
    /// </summary>
    public class ContactTabItem : TabItem
    {
        /// <summary>
        /// The trigger collapses the count TextBlock while UnreadCount is 0, so a count such as
        /// "(3)" appears only once there is something unread.
        /// </summary>
        private const string HeaderXaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><StackPanel Orientation=\"Horizontal\">" +
            "<TextBlock Text=\"{Binding}\"/>" +
            "<TextBlock x:Name=\"Unread\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" Margin=\"4,0,0,0\" FontWeight=\"Bold\" Text=\"{Binding UnreadCount, StringFormat=({0}), RelativeSource={RelativeSource AncestorType=TabItem}}\"/>" +
            "<Button Tag=\"close\" Content=\"x\" Margin=\"6,0,0,0\" Padding=\"3,0\" BorderThickness=\"0\" Background=\"Transparent\"/></StackPanel>" +
            "<DataTemplate.Triggers><DataTrigger Binding=\"{Binding UnreadCount, RelativeSource={RelativeSource AncestorType=TabItem}}\" Value=\"0\">" +
            "<Setter TargetName=\"Unread\" Property=\"Visibility\" Value=\"Collapsed\"/></DataTrigger></DataTemplate.Triggers></DataTemplate>";

        public static readonly DependencyProperty UnreadCountProperty =
            DependencyProperty.Register("UnreadCount", typeof(int), typeof(ContactTabItem), new PropertyMetadata(0));

        public event RoutedEventHandler Clicked;
        public event RoutedEventHandler CloseClicked;

        public ContactTabItem(Contact contact)
        {
            Contact = contact;
            HeaderTemplate = (DataTemplate)XamlReader.Parse(HeaderXaml);
            // Handles Click as it bubbles up from any button in the header, but only the button
            // tagged "close" is acted on.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(HeaderButton_Click));
            // This event tunnels before the press reaches the close button, so pressing "x" raises
            // Clicked first and CloseClicked only on release.
            PreviewMouseLeftButtonDown += (sender, e) =>
            {
                if (Clicked != null)
                    Clicked(this, e);
            };
        }

        public Contact Contact { get; set; }

        public int UnreadCount
        {
            get { return (int)GetValue(UnreadCountProperty); }
            set { SetValue(UnreadCountProperty, value); }
        }

        private void HeaderButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            if (button == null || !"close".Equals(button.Tag))
                return;

            // Marks the click handled so it stops bubbling past this tab.
            e.Handled = true;
            if (CloseClicked != null)
                CloseClicked(this, e);
        }
    }
}
