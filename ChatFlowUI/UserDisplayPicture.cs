using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ChatFlowUI
{
	/// <summary>
	/// A contact's or the user's picture, read from the file at ImageSource; clickable for the user's own picture.
	/// </summary>
	public class UserDisplayPicture : Border
	{
		private readonly Image _image = new Image { Stretch = Stretch.UniformToFill };
		private string _imageSource;

		public event MouseButtonEventHandler Click;

		public UserDisplayPicture()
		{
			BorderBrush = Brushes.Gray;
			BorderThickness = new Thickness(1);
			Child = _image;
			MouseLeftButtonUp += (sender, e) => { if (IsClickable && Click != null) { Click(this, e); } };
		}

		/// <summary>
		/// Path of the picture file; null or a missing file shows nothing.
		/// </summary>
		public string ImageSource
		{
			get { return _imageSource; }
			set
			{
				_imageSource = value;
				_image.Source = null;
				if (string.IsNullOrEmpty(value) || !File.Exists(value)) { return; }

				BitmapImage bitmap = new BitmapImage();
				bitmap.BeginInit();
				bitmap.CacheOption = BitmapCacheOption.OnLoad;
				bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
				bitmap.UriSource = new Uri(Path.GetFullPath(value));
				bitmap.EndInit();
				_image.Source = bitmap;
			}
		}

		public bool IsClickable
		{
			get { return Cursor == Cursors.Hand; }
			set { Cursor = value ? Cursors.Hand : null; }
		}
	}
}
