/*
 * Runs one chat session. The constructor builds the user, contact, message and notification
 * handlers around this client, and all of them send requests with its shared cookie handler. Login
 * runs on a background thread. It first tries the cookies stored for the user; if those fail to
 * load the buddy list, it authenticates afresh and stores the new cookies. It then starts the
 * message thread and the timed buddy-list reloads, and sets chat visibility. LogOut raises
 * _logOutFlag, which stops a login in progress and the reload timer. Events are raised on worker
 * threads.
 */
using System;
using System.Net;
using System.Threading;

namespace FacebookChat
{
	public class ChatClient
	{
		public const string APIKey = "1b742798001cd8b9f5f371d01aab9e4a";
		/// <summary>
		/// Endpoint of the signed REST calls built with HttpExtensions.GenerateAPIPostData, such as
		/// stream.get here and users.getInfo in ContactBase.
		/// </summary>
		public const string APIURL = "http://api.facebook.com/restserver.php";
		internal const string lsdVal = "Xk2Lp";
		internal const string CharsetTest = "%E2%82%AC%2C%C2%B4%2C%E2%82%AC%2C%C2%B4%2C%E6%B0%B4%2C%D0%94%2C%D0%84";

		public delegate void LogInProgressHandler(ELogInProgress progress, ErrorMessages errors);
		public delegate void NewsAvailableEventHandler(string xml);

		public event LogInProgressHandler LogInProgress;
		public event NewsAvailableEventHandler NewsAvailable;
		public event ParameterlessEventHandler LoggedOut;

		/// <summary>
		/// Replaced as a whole during login. Every request of the session, including those of the
		/// handlers, reads it through this field.
		/// </summary>
		internal CookieHandler _cookies = new CookieHandler();
		/// <summary>
		/// Volatile because LogOut writes it on the caller's thread while the login thread and the
		/// contact timer read it.
		/// </summary>
		internal volatile bool _logOutFlag;

		public ChatClient(string email, string password, ContactStatus initialStatus)
		{
			User = new User(email, password, initialStatus, this);
			Contacts = new ContactHandler(this);
			Messages = new MessageHandler(this);
			Notifications = new NotificationHandler(this);
			// Sixty seconds. The reload timer reads it on every tick, so a change takes effect
			// after the next reload.
			ContactLoadingInterval = 60;
		}

		public User User { get; private set; }
		public ContactHandler Contacts { get; private set; }
		public MessageHandler Messages { get; private set; }
		public NotificationHandler Notifications { get; private set; }
		public string ErrorMessage { get; internal set; }

		/// <summary>
		/// Seconds between two loads of the buddy list.
		/// </summary>
		public int ContactLoadingInterval { get; set; }

		public bool LogOutFlag
		{
			get { return _logOutFlag; }
		}

		internal CookieHandler Cookies
		{
			get { return _cookies; }
		}

		internal void FireLoggedOut()
		{
			if (LoggedOut != null) { LoggedOut(); }
		}

		private void OnLogInProgress(ELogInProgress progress, ErrorMessages errors)
		{
			if (LogInProgress != null) { LogInProgress(progress, errors); }
		}

		#region Log in and out
		/// <summary>
		/// Logs in on a worker thread, reporting through LogInProgress.
		/// </summary>
		public void Login()
		{
			new Thread(LoginThread) { IsBackground = true, Name = "Log in thread." }.Start();
		}

		private void LoginThread()
		{
			User.Status = UserStatus.LoggingIn;
			OnLogInProgress(ELogInProgress.LoggingIn, null);
			try
			{
				// When these cookies came from the cache and the buddy list still loads with them,
				// the stored session is reused and Authenticate is skipped.
				_cookies = new CookieHandler(User);
				// Read before the check because Reload puts User.ID into its post data.
				User._id = _cookies.GetLong("c_user");
				if (!_cookies.FromCache || !Contacts.Reload())
				{
					// Starts the password login with an empty cookie jar rather than the cookies
					// that just failed.
					_cookies = new CookieHandler();
					ELogInProgress result = Authenticate();
					if (result != ELogInProgress.Done)
					{
						User.Status = UserStatus.LoggedOut;
						OnLogInProgress(result, new ErrorMessages { ErrorMessage = result.ToString() });
						return;
					}
					// Keeps the new cookies for the next start, then loads the buddy list with the
					// now valid session.
					_cookies.Store(User);
					Contacts.Reload();
				}
				// A LogOut that arrived during login ends here, before any background work is
				// started.
				if (_logOutFlag) { return; }

				User.UpdateInformation();
				Notifications.Update();
				Messages.BeginMessageThread();
				Contacts.BeginReloading();

				// Idle maps to Idle, Offline maps to Invisible, and any other status maps to
				// Online; only Invisible leads to OpenChat(false).
				switch (User.InitialStatus)
				{
					case ContactStatus.Idle: User.Status = UserStatus.Idle; break;
					case ContactStatus.Offline: User.Status = UserStatus.Invisible; break;
					default: User.Status = UserStatus.Online; break;
				}
				OpenChat(User.Status != UserStatus.Invisible);
				OnLogInProgress(ELogInProgress.Done, null);
			}
			catch (Exception ex)
			{
				// Any exception in the steps above leaves the user LoggedOut and reports
				// FailException with the exception attached.
				User.Status = UserStatus.LoggedOut;
				OnLogInProgress(ELogInProgress.FailException, new ErrorMessages { ErrorMessage = ex.Message, Exception = ex });
			}
		}

		private ELogInProgress Authenticate()
		{
			// LogInExceeded and Maintenance both become FailRetry; API permissions are asked for
			// only after a successful login.
			switch (User.Authenticate())
			{
				case AuthenticateResult.LoginSucceeded: break;
				case AuthenticateResult.PasswordInvalid: return ELogInProgress.FailInvalidPassword;
				case AuthenticateResult.LogInExceeded:
				case AuthenticateResult.Maintenance: return ELogInProgress.FailRetry;
				default: return ELogInProgress.FailUnknown;
			}
			switch (User.GetApiPermissions())
			{
				case ApiPermissionsResult.PermissionsGranted: return ELogInProgress.Done;
				case ApiPermissionsResult.UnverifiedAccount: return ELogInProgress.FailNotVerified;
				default: return ELogInProgress.FailUnknown;
			}
		}

		/// <summary>
		/// Ends the session; the server is told on a worker thread.
		/// </summary>
		public void LogOut()
		{
			// Set before anything else so the login thread and the next timer tick stop. The
			// status changes at once, while the server request runs later and its failures are
			// ignored.
			_logOutFlag = true;
			User.Status = UserStatus.LoggedOut;
			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/logout.php", "confirm=1&post_form_id=" + User.PostFormId, _cookies);
					HttpExtensions.ResponseString(request, _cookies);
				}
				catch { }
			});
		}
		#endregion

		/// <summary>
		/// Goes visible or invisible on chat.
		/// </summary>
		public void OpenChatAsync(bool visible)
		{
			ThreadPool.QueueUserWorkItem(state => OpenChat(visible));
		}

		private void OpenChat(bool visible)
		{
			try
			{
				// For example, visible false gives "visibility=false&post_form_id=…&__a=1";
				// bool.ToString gives "False", hence the ToLower.
				string postData = string.Format("visibility={0}&post_form_id={1}&__a=1", visible.ToString().ToLower(), User.PostFormId);
				HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/chat/settings.php", postData, _cookies);
				HttpExtensions.ResponseString(request, _cookies);
			}
			catch { }
		}

		/// <summary>
		/// Reads the news feed (stream.get) and hands its XML to NewsAvailable, or null when it can't be read.
		/// </summary>
		public void GetNewsAsync()
		{
			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					string xml = GetStream(null);
					if (NewsAvailable != null) { NewsAvailable(xml); }
				}
				catch { if (NewsAvailable != null) { NewsAvailable(null); } }
			});
		}

		internal string GetStream(long? sourceID)
		{
			// A null sourceID sends source_ids as an empty value.
			string postData = HttpExtensions.GenerateAPIPostData(User.Secret, new PostData[] {
				new PostData("api_key", APIKey),
				new PostData("method", "stream.get"),
				new PostData("session_key", User.SessionKey),
				new PostData("source_ids", sourceID.HasValue ? sourceID.Value.ToString() : string.Empty),
				new PostData("v", "1.0") });
			HttpWebRequest request = HttpExtensions.CreateRequestWithPost(APIURL, postData, _cookies);
			return HttpExtensions.ResponseString(request, _cookies);
		}
	}
}
