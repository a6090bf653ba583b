using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ChatFlow
{
    /// <summary>
    /// This is a hidden window used to receive commands from other processes of ChatFlow.
    /// </summary>
    public partial class HiddenWindow
    {
        private readonly ContactList _contactList;

        /// <summary>
        /// Window message id that other ChatFlow processes send to this window. wParam carries one
        /// of the FDMSG_ codes below.
        /// </summary>
        public const int FD_MESSAGE = 0x8810;
        public const int FDMSG_SHOWCONTACTLIST = 0x01;
        public const int FDMSG_EXIT = 0x02;

        public HiddenWindow(ContactList contactList)
        {
            InitializeComponent();
            _contactList = contactList;
            this.SourceInitialized += HiddenWindow_SourceInitialized;
            this.Activated += HiddenWindow_Activated;
            this.Title = "ChatFlowHiddenWindow";
            Activate();
        }

        void HiddenWindow_Activated(object sender, EventArgs e)
        {
            // The window hides itself the first time it is activated. It exists only to own a
            // window handle that WindowProc can hook.
            Hide();
            this.Opacity = 0;
        }
        
        private void HiddenWindow_SourceInitialized(object sender, System.EventArgs e)
        {
            // Register our window procedure to receive callbacks from other ChatFlow
            // instances.
            HwndSource hwndSource = PresentationSource.FromVisual((Visual)sender) as HwndSource;
            hwndSource.AddHook(WindowProc);
        }

        /// <summary>
        /// Processes messages sent by other instances of ChatFlow.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages pass through untouched. handled is never set, so WPF still processes
            // everything.
            if(msg == FD_MESSAGE) // Command message from another process
            {
				try
				{
					switch(wParam.ToInt32())
					{
						case FDMSG_SHOWCONTACTLIST:
							// Restore first, because Show and Activate alone leave a minimized
							// window minimized.
							if(_contactList.WindowState == WindowState.Minimized)
							{
								_contactList.WindowState = WindowState.Normal;
							}
							_contactList.Show();
							_contactList.BringIntoView();
							_contactList.Activate();
							break;
						
						case FDMSG_EXIT:
							_contactList.ExitProperly();
							break;
					}
				}
				catch{}
            }

            return IntPtr.Zero;
        }
    }
}
