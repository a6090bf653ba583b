// STAND-IN: a plain replacement for Microsoft.WindowsAPICodePack.Taskbar (Windows 7 taskbar overlay icons,
// progress and thumbnail toolbar buttons). It keeps what the program gives it and draws nothing on a taskbar.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
	public enum TaskbarProgressBarState { NoProgress = 0, Indeterminate = 1, Normal = 2, Error = 4, Paused = 8 }

	public class TaskbarManager
	{
		private static readonly TaskbarManager _instance = new TaskbarManager();
		private readonly Dictionary<Window, Icon> _overlayIcons = new Dictionary<Window, Icon>();
		private readonly Dictionary<Window, TaskbarProgressBarState> _progressStates = new Dictionary<Window, TaskbarProgressBarState>();

		public static TaskbarManager Instance { get { return _instance; } }

		public ThumbnailToolbarManager ThumbnailToolbars { get; } = new ThumbnailToolbarManager();

		/// <summary>
		/// Only stores the icon for each window, whereas the Code Pack shows it as an overlay on
		/// the window's taskbar button.
		/// </summary>
		public void SetOverlayIcon(Window window, Icon icon, string accessibilityText)
		{
			_overlayIcons[window] = icon;
		}

		public void SetProgressState(TaskbarProgressBarState state, Window window)
		{
			_progressStates[window] = state;
		}
	}

	public class ThumbnailToolbarManager
	{
		private readonly Dictionary<IntPtr, ThumbnailToolbarButton[]> _buttons = new Dictionary<IntPtr, ThumbnailToolbarButton[]>();

		public void AddButtons(IntPtr windowHandle, params ThumbnailToolbarButton[] buttons)
		{
			_buttons[windowHandle] = buttons;
		}
	}

	public class ThumbnailToolbarButton
	{
		public ThumbnailToolbarButton(Icon icon, string tooltip)
		{
			Icon = icon;
			Tooltip = tooltip;
			Enabled = true;
			Visible = true;
		}

		/// <summary>
		/// Never raised here, since nothing is drawn to click.
		/// </summary>
		public event EventHandler<ThumbnailButtonClickedEventArgs> Click;

		public Icon Icon { get; set; }
		public string Tooltip { get; set; }
		public bool Enabled { get; set; }
		public bool Visible { get; set; }
	}

	public class ThumbnailButtonClickedEventArgs : EventArgs
	{
	}
}
