/*
 * Gives every derived window a ShowMessage that builds its own modal dialog instead of using
 * MessageBox, so the button captions come from Skin. The dialog records the pressed button in its
 * Tag, and ShowMessage reads it back after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace ChatFlowUI
{
	/// <summary>
	/// The base of the program's windows: a message dialog with the captions of Skin.MessageBoxButtons.
	/// </summary>
	public class ChatFlowWindow : Window
	{
		public MessageBoxResult ShowMessage(string text, MessageBoxButton buttons, MessageBoxImage image)
		{
			// While this window is shown, it owns the dialog and the dialog is centred on it;
			// otherwise the dialog is centred on the screen and gets its own taskbar button.
			Window dialog = new Window
			{
				Title = Title,
				SizeToContent = SizeToContent.WidthAndHeight,
				ResizeMode = ResizeMode.NoResize,
				WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
				ShowInTaskbar = !IsVisible
			};
			if (IsVisible) { dialog.Owner = this; }

			StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			switch (buttons)
			{
				case MessageBoxButton.OK:
					AddButton(dialog, buttonPanel, Skin.Ok, MessageBoxResult.OK);
					break;
				case MessageBoxButton.OKCancel:
					AddButton(dialog, buttonPanel, Skin.Ok, MessageBoxResult.OK);
					AddButton(dialog, buttonPanel, Skin.Cancel, MessageBoxResult.Cancel);
					break;
				case MessageBoxButton.YesNo:
					AddButton(dialog, buttonPanel, Skin.Yes, MessageBoxResult.Yes);
					AddButton(dialog, buttonPanel, Skin.No, MessageBoxResult.No);
					break;
				case MessageBoxButton.YesNoCancel:
					AddButton(dialog, buttonPanel, Skin.Yes, MessageBoxResult.Yes);
					AddButton(dialog, buttonPanel, Skin.No, MessageBoxResult.No);
					AddButton(dialog, buttonPanel, Skin.Cancel, MessageBoxResult.Cancel);
					break;
			}

			StackPanel content = new StackPanel { Margin = new Thickness(12), MaxWidth = 420 };
			content.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
			content.Children.Add(buttonPanel);
			dialog.Content = content;
			dialog.ShowDialog();

			// Closing the dialog without a button leaves Tag empty, so a default is returned: No
			// for YesNo, OK for OK and Cancel for every other choice.
			if (dialog.Tag is MessageBoxResult) { return (MessageBoxResult)dialog.Tag; }
			return buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
		}

		private static void AddButton(Window dialog, Panel panel, string caption, MessageBoxResult value)
		{
			// The first button added becomes the default, so Enter picks OK or Yes.
			Button button = new Button { Content = caption, MinWidth = 75, Margin = new Thickness(4, 0, 0, 0), IsDefault = panel.Children.Count == 0 };
			button.Click += (sender, e) => { dialog.Tag = value; dialog.Close(); };
			panel.Children.Add(button);
		}
	}
}
