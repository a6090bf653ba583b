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

		public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(string), typeof(UserDisplayPicture),
			new PropertyMetadata(null, (picture, e) => ((UserDisplayPicture)picture).Load((string)e.NewValue)));

		public event MouseButtonEventHandler Click;

		public UserDisplayPicture()
		{
			BorderBrush = Brushes.Gray;
			BorderThickness = new Thickness(1);
			Child = _image;
			MouseLeftButtonUp += (sender, e) => { if (IsClickable && Click != null) { Click(this, e); } };
		}

		/// <summary>
		/// Path of the picture file; null or a missing file shows nothing. Setting the same path reads the file again.
		/// </summary>
		public string ImageSource
		{
			get { return (string)GetValue(ImageSourceProperty); }
			set
			{
				ClearValue(ImageSourceProperty);
				SetValue(ImageSourceProperty, value);
			}
		}

		private void Load(string path)
		{
			_image.Source = null;
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) { return; }

			BitmapImage bitmap = new BitmapImage();
			bitmap.BeginInit();
			bitmap.CacheOption = BitmapCacheOption.OnLoad;
			bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
			bitmap.UriSource = new Uri(Path.GetFullPath(path));
			bitmap.EndInit();
			_image.Source = bitmap;
		}

		public bool IsClickable
		{
			get { return Cursor == Cursors.Hand; }
			set { Cursor = value ? Cursors.Hand : null; }
		}
	}
}
