using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ChatFlow
{
    /// <summary>
    /// A sent or received file in the conversation, with a button that opens its link.
    /// </summary>
    public class FileTransfer : StackPanel
    {
        public FileTransfer(string title, string buttonText, string url)
        {
            Orientation = Orientation.Horizontal;
            Margin = new Thickness(0, 4, 0, 4);
            Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });

            Button download = new Button { Content = buttonText, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(6, 1, 6, 1), ToolTip = url };
            download.Click += (sender, e) => Process.Start(url);
            Children.Add(download);
        }
    }
}
