using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ChatFlowUI
{
	/// <summary>
	/// The favourite star of a contact (its DataContext): filled when Starred, shown as Skin.StarVisibility says.
	/// </summary>
	public class StarButton : ContentControl
	{
		public StarButton()
		{
			TextBlock star = new TextBlock { Foreground = Brushes.Goldenrod, Cursor = System.Windows.Input.Cursors.Hand };
			// Binds against the DataContext, the contact, so every contact needs a Starred
			// property.
			star.SetBinding(TextBlock.TextProperty, new Binding("Starred") { Converter = new StarConverter() });
			// ContactList_PreviewMouseDown finds the StarButton 4 visual levels above the clicked star: Border, Border, ContentPresenter.
			Content = new Border { Child = new Border { Child = star } };
			// The "(0)" path, given a PropertyInfo, binds to the static Skin.StarVisibility.
			// Skin.StaticPropertyChanged updates every star at once.
			SetBinding(VisibilityProperty, new Binding { Path = new PropertyPath("(0)", typeof(Skin).GetProperty("StarVisibility")) });
		}

		private class StarConverter : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				// Anything but a true bool shows the empty star, including null and a missing
				// property.
				return value is bool && (bool)value ? "\u2605" : "\u2606";
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}
	}
}
