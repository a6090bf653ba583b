using System;
using System.ComponentModel;
using System.Windows;

namespace ChatFlowUI
{
	/// <summary>
	/// Settings of the look that the program changes at run time.
	/// </summary>
	public static class Skin
	{
		private static Visibility _starVisibility = Visibility.Visible;
		private static double _userImageSize = 35;

		/// <summary>
		/// WPF rebinds static properties through an event with exactly this name and signature.
		/// Renaming it stops the bindings from refreshing.
		/// </summary>
		public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

		public static readonly Uri available8x8 = new Uri("pack://application:,,,/ChatFlowUI;component/Images/available8x8.png");
		public static readonly Uri idle8x8 = new Uri("pack://application:,,,/ChatFlowUI;component/Images/idle8x8.png");
		public static readonly Uri offline8x8 = new Uri("pack://application:,,,/ChatFlowUI;component/Images/offline8x8.png");

		/// <summary>
		/// Read by ShowMessage each time a box opens. Setting them raises no notification, so a box
		/// already showing keeps its captions.
		/// </summary>
		internal static string Ok = "OK", Cancel = "Cancel", Yes = "Yes", No = "No";

		/// <summary>
		/// The captions of the buttons of ChatFlowWindow.ShowMessage.
		/// </summary>
		public static void MessageBoxButtons(string ok, string cancel, string yes, string no)
		{
			Ok = ok;
			Cancel = cancel;
			Yes = yes;
			No = no;
		}

		/// <summary>
		/// Whether the favourite stars of the contact list show.
		/// </summary>
		public static Visibility StarVisibility
		{
			get { return _starVisibility; }
			// The name must match the property name exactly, or bindings to it won't refresh.
			set { _starVisibility = value; OnStaticPropertyChanged("StarVisibility"); }
		}

		/// <summary>
		/// Width and height of the contacts' pictures.
		/// </summary>
		public static double UserImageSize
		{
			get { return _userImageSize; }
			set { _userImageSize = value; OnStaticPropertyChanged("UserImageSize"); }
		}

		private static void OnStaticPropertyChanged(string name)
		{
			// Sender is null because the properties are static.
			if (StaticPropertyChanged != null) { StaticPropertyChanged(null, new PropertyChangedEventArgs(name)); }
		}
	}
}
