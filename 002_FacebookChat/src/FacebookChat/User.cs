/*
 * Represents the logged-in account: it holds the credentials, session values and status, and sends
 * account-level requests through the owning ChatClient's cookies. Login runs in a fixed order.
 * Authenticate posts the email and password, reads the user ID from the c_user cookie and finds a
 * permission URL. GetApiPermissions then follows that URL, scrapes the post form ID and the
 * permission names, posts them back and loads the session key and secret from the redirect.
 * Publishing, the profile picture, fan pages and EnsureOnline all rely on the values from that
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.ComponentModel;
using System.IO;
using System.Web;
using FacebookChat;

namespace FacebookChat
{
	public sealed class User : ContactBase
	{
		private string _permissionURL;
		/// <summary>
		/// The status asked for at construction, exposed read-only to the client through
		/// InitialStatus.
		/// </summary>
		private readonly ContactStatus _initialStatus;

		internal User(string email, string password, ContactStatus initialStatus, ChatClient client)
		{
			this.Email = email;
			this.Password = password;
			this._client = client;
			_initialStatus = initialStatus;
		}

		internal ContactStatus InitialStatus
		{
			get { return _initialStatus; }
		}

		/// <summary>
		/// Volatile, so a status written on a thread-pool thread is seen by reads on other threads.
		/// </summary>
		private volatile UserStatus CurrentStatus = UserStatus.LoggedOut;
		private volatile UserStatus PreviousStatus = UserStatus.LoggedOut;
		public UserStatus Status
		{
			get { return CurrentStatus; }
			// Acts only on a real change. Moving to Invisible calls OpenChatAsync(false), and
			// moving to Online or Idle calls OpenChatAsync(true), but neither call is made when
			// the previous status was LoggingIn. For example, LoggingIn to Online opens nothing
			// but still raises PropertyChanged. With no Client the new status is stored but
			// PropertyChanged is not raised.
			set
			{
				if (CurrentStatus != value)
				{
					PreviousStatus = CurrentStatus;
					CurrentStatus = value;

					if (Client == null) { return; }
					if (CurrentStatus == UserStatus.Invisible && PreviousStatus != UserStatus.LoggingIn) { Client.OpenChatAsync(false); }
					else if (CurrentStatus == UserStatus.Online || CurrentStatus == UserStatus.Idle)
					{ if (PreviousStatus != UserStatus.LoggingIn) { Client.OpenChatAsync(true); } }
					
					OnPropertyChanged(new PropertyChangedEventArgs("Status"));
				}
			}
		}
		public bool IsLoggedIn
		{
			get
			{
				// Only Idle, Invisible and Online count as logged in; LoggingIn, LoggedOut,
				// ForcedLogOut and any other value do not.
				if (Status == UserStatus.Idle || Status == UserStatus.Invisible || Status == UserStatus.Online) { return true; }
				else { return false; }
			}
		}

		public string Email { get; internal set; }
		internal string Password { get; set; }
		internal string PostFormId { get; set; }
		internal string Channel { get; set; }
		internal string SessionKey { get; set; }
		internal string Secret { get; set; }
		internal long Sequence = -1;

		public void PublishMessage(string message)
		{
			try
			{
				// An empty message sends nothing. Success means the reply text lacks
				// "error_response"; only then is OnPublishSucceeded raised, and any failure stays
				// silent.
				if (string.IsNullOrEmpty(message)) { return; }

				string postData = HttpExtensions.GenerateAPIPostData(Client.User.Secret, new PostData[] {
					new PostData("api_key", ChatClient.APIKey),
					new PostData("session_key", Client.User.SessionKey),
					new PostData("message", message), new PostData("method", "stream.publish"),
					new PostData("ss", "1"),
					new PostData("v", "1.0") });

				HttpWebRequest request = HttpExtensions.CreateRequestWithPost(ChatClient.APIURL, postData, Client._cookies);
				if (!HttpExtensions.ResponseString(request, Client._cookies).Contains("error_response")) { OnPublishSucceeded(); }
			}
			catch { }
		}
		public void PublishActionAsync(string message, string action, string action_url)
		{
			// QueueUserWorkItem passes a single state object, so the three arguments are packed
			// into a StreamAction and unpacked in the callback.
			StreamAction streamAction = new StreamAction();
			streamAction.text = message;
			streamAction.action = action;
			streamAction.action_url = action_url;
			ThreadPool.QueueUserWorkItem(new WaitCallback(state => { try { PublishAction(((StreamAction)state).text, ((StreamAction)state).action, ((StreamAction)state).action_url); } catch { } }), streamAction);
		}
		public void PublishAction(string message, string action, string actionURL)
		{
			try
			{
				if (string.IsNullOrEmpty(message)) { return; }

				// The action text and URL are JavaScript-string-encoded into a one-element JSON
				// array, so quotes or backslashes in them cannot break the JSON.
				string postData = HttpExtensions.GenerateAPIPostData(Client.User.Secret, new PostData[] {
					new PostData("action_links", "[{\"text\":\"" + HttpUtility.JavaScriptStringEncode(action) + "\",\"href\":\"" + HttpUtility.JavaScriptStringEncode(actionURL) + "\"}]"),
					new PostData("api_key", ChatClient.APIKey),
					new PostData("session_key", Client.User.SessionKey), new PostData("message", message),
					new PostData("method", "stream.publish"),
					new PostData("ss", "1"),
					new PostData("v", "1.0") });

				HttpWebRequest request = HttpExtensions.CreateRequestWithPost(ChatClient.APIURL, postData, Client._cookies);
				if (!HttpExtensions.ResponseString(request, Client._cookies).Contains("error_response")) { OnPublishSucceeded(); }
			}
			catch { }
		}
		public void PublishMessageAsync(string message)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(state => { try { PublishMessage((string)state); } catch { } }), message);
		}

		public delegate void ChangeProfilePictureFailedHandler(string reason);

		public event ParameterlessEventHandler ChangeProfilePictureSucceeded;
		public event ChangeProfilePictureFailedHandler ChangeProfilePictureFailed;
		/// <summary>
		/// Uploads the file as multipart form data, which needs PostFormId and ID from login.
		/// Success is detected by a Location header containing "success=1"; the user information is
		/// then refreshed and ChangeProfilePictureSucceeded raised. Otherwise
		/// ChangeProfilePictureFailed gets a fixed reason or the exception's message.
		/// </summary>
		public void ChangeProfilePicture(string filePath)
		{
			string reason;
			try
			{
				HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://upload.facebook.com/pic_upload.php", PostData.GenerateMultiFormData(new PostData[] {
					new PostData("charset_test", "€,´,€,´,水,Д,Є"),
					new PostData("post_form_id", PostFormId),
					new PostData("id", ID),
					new PostData("type", "profile"),
					new PostData("return", "/ajax/profile/picture/upload_iframe.php?pic_type=1&id=" + ID.ToString()),
					new PostData("pic", new FileInfo(filePath)) }), Client._cookies);
				HttpWebResponse response = HttpExtensions.Response(request, _client.Cookies);
				string location = response.Headers["Location"];
				// The response is closed as soon as the header is read, before any handler runs.
				response.Close();
				if (location != null && location.Contains("success=1"))
				{
					_client.User.UpdateInformation();
					if (ChangeProfilePictureSucceeded != null)
					{
						ChangeProfilePictureSucceeded();
					}
					return;
				}
				reason = "Facebook did not accept the image.";
			}
			catch (Exception ex)
			{
				reason = ex.Message;
			}
			// Fires only with a non-empty reason, which rules out an exception whose message is
			// empty.
			if (!string.IsNullOrEmpty(reason))
			{
				if (ChangeProfilePictureFailed != null) { ChangeProfilePictureFailed(reason); }
			}
		}
		public void ChangeProfilePictureAsync(string filePath)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(state => { try { ChangeProfilePicture((string)state); } catch { } }), filePath);
		}
		#region Authentication
		/// <summary>
		/// Must run first: it fills the user ID, possibly the session key and secret, and
		/// _permissionURL, which GetApiPermissions reads. Every exception maps to Unknown.
		/// </summary>
		internal AuthenticateResult Authenticate()
		{
			try
			{
				if (Client == null) { return AuthenticateResult.Unknown; }

				// Both cookies are set before the login post; the lsd value is also repeated in
				// the body.
				Client.Cookies.Add("test_cookie", "1");
				Client.Cookies.Add("lsd", ChatClient.lsdVal);
				// The email and password are URL-encoded so characters such as & or + cannot split
				// or corrupt the form fields.
				string postData = string.Format("charset_test={0}&next=http://www.facebook.com/login_success.php&persistent=1&session_key_only=0&version=1.0&api_key={1}&return_session=1&cancel_url=http://www.facebook.com/connect/login_failure.html&req_perms=read_stream,publish_stream,offline_access&trynum=1&lsd={2}&fbconnect=1&email={3}&pass={4}&login=true&version=1.0",
					ChatClient.CharsetTest, ChatClient.APIKey, ChatClient.lsdVal, HttpUtility.UrlEncode(Email), HttpUtility.UrlEncode(Password));
				HttpWebRequest request = HttpExtensions.CreateRequestWithPost("https://login.facebook.com/login.php?login_attempt=1&popup=1&fbconnect=1&display=popup&next=http%3A%2F%2Fwww.facebook.com%2Fconnect%2Flogin_success.html&req_perms=read_stream%2Cpublish_stream%2Coffline_access", postData, _client._cookies);
				request.Timeout = 10000;
				HttpWebResponse prePermissionsResponse = HttpExtensions.Response(request, _client._cookies);
				string prePermissionsData = HttpExtensions.ResponseString(prePermissionsResponse, _client._cookies);

				// Checked case-insensitively in this order, and the first match decides. A page
				// mentioning both captcha and password reports LogInExceeded, while any other page
				// containing "password" is treated as a rejected password.
				if (prePermissionsData.ToLower().Contains("captcha")) { return AuthenticateResult.LogInExceeded; }
				if (prePermissionsData.ToLower().Contains("maintenance")) { return AuthenticateResult.Maintenance; }
				if (prePermissionsData.ToLower().Contains("password")) { return AuthenticateResult.PasswordInvalid; }

				// A missing or non-numeric c_user cookie makes long.Parse throw, and the catch
				// returns Unknown.
				_id = long.Parse(_client.Cookies["c_user"]);
				string permissionURL = prePermissionsResponse.Headers["Location"];

				// Falls back to a meta-refresh redirect in the body when no Location header came
				// back.
				if (string.IsNullOrEmpty(permissionURL))
				{
					permissionURL = HttpExtensions.MetaRedirectURL(prePermissionsData);
				}

				if (string.IsNullOrEmpty(permissionURL)) { return AuthenticateResult.Unknown; }
				
				// If the URL already carries a session key and secret, they are stored on this
				// user now.
				HttpExtensions.TryLoadKeyAndSecretFromURL(permissionURL, this);
				_permissionURL = permissionURL;

				if (string.IsNullOrEmpty(_permissionURL)) { return AuthenticateResult.PermissionsURLInvalid; }
				return AuthenticateResult.LoginSucceeded;
			}
			catch { return AuthenticateResult.Unknown; }
		}
		/// <summary>
		/// Uses _permissionURL, so it depends on a successful Authenticate. Every exception maps to
		/// PermissionsFailed.
		/// </summary>
		internal ApiPermissionsResult GetApiPermissions()
		{
			try
			{
				if (Client == null) { return ApiPermissionsResult.PermissionsFailed; }

				HttpWebRequest permissionsRequest = HttpExtensions.CreateRequest(_permissionURL, _client.Cookies);
				// Redirects are followed so that Address below is the final URL, which may carry
				// the key and secret.
				permissionsRequest.AllowAutoRedirect = true;
				permissionsRequest.Timeout = 15000;
				string permissionsResult = HttpExtensions.ResponseString(permissionsRequest, Client.Cookies);

				if (permissionsResult.Contains("confirmemail.php"))
				{
					return ApiPermissionsResult.UnverifiedAccount;
				}

				//Store the key and secret from the URL we were redirected to after giving permissions
				HttpExtensions.TryLoadKeyAndSecretFromURL(permissionsRequest.Address.AbsoluteUri, this);
				PostFormId = HttpExtensions.ExtractPostFormID(permissionsResult);
				// The throw lands in the catch below and yields PermissionsFailed.
				if (string.IsNullOrEmpty(PostFormId)) { throw new Exception("Post form ID is null."); }

				List<string> permissions = new List<string>();
				// For each occurrence of the onAllowPermission marker, collects the text up to the
				// next ")" and resumes the search past the marker; for example, the marker
				// followed by "x)" yields "x".
				int index = permissionsResult.IndexOf("onclick=\"UIPermissions.onAllowPermission(");
				while (index > -1)
				{
					string temp = permissionsResult.Substring(index + "onclick=\"UIPermissions.onAllowPermission(".Length);
					temp = temp.Substring(0, temp.IndexOf(")"));
					permissions.Add(temp);
					index = permissionsResult.IndexOf("onclick=\"UIPermissions.onAllowPermission(", index + "onclick=\"UIPermissions.onAllowPermission(".Length);
				}
				if (permissions.Count <= 0) { return ApiPermissionsResult.PermissionsFailed; }

				string postURL = string.Format("http://www.facebook.com/connect/prompt_permissions.php?api_key={0}&v=1.0&next={1}&cancel={2}&ext_perm=offline_access,publish_stream,read_stream&display=popup&canvas=0&return_session=true&source=login&extern=1&fbconnect=true&offline_access=1&required=1", ChatClient.APIKey, "http://www.facebook.com/", "http://www.facebook.com/login_failed.php");
				// The permissions are sent twice: comma-joined in perms, and as a JSON object
				// mapping each one to an array holding the user ID. For example, a, b and ID 42
				// give {"a":["42"],"b":["42"]}. Trimming the last comma is only reached when at
				// least one permission was found, so it never runs on an empty string.
				string perms = string.Join(",", permissions.ToArray());
				string perms_granted = string.Empty;
				perms_granted = permissions.Aggregate(perms_granted, (current, item) => current + string.Format("\"{0}\":[\"{1}\"],", item, ID));
				perms_granted = perms_granted.Substring(0, perms_granted.Length - 1);
				perms_granted = "{" + perms_granted + "}";

				string postData = string.Format("charset_test={0}&fb_dtsg=TL1_b&post_form_id={1}&ext_perm={2}&perms_granted={3}&session_version=&data_perms_user=0&data_perms_friends=0",
					ChatClient.CharsetTest, PostFormId, perms, perms_granted);
				permissionsRequest = HttpExtensions.CreateRequestWithPost(postURL, postData, _client.Cookies);
				permissionsRequest.Timeout = 15000;
				HttpWebResponse permissionsResponse = (HttpWebResponse)permissionsRequest.GetResponse();
				permissionsResult = HttpExtensions.ResponseString(permissionsResponse, Client.Cookies);

				//Store the permission key and secret from the
				//URL we were redirected to after giving permissions
				string permissionsURL = permissionsResponse.Headers["Location"];
				// Same redirect lookup as in Authenticate: the Location header first, then a meta
				// refresh.
				if (string.IsNullOrEmpty(permissionsURL))
				{
					permissionsURL = HttpExtensions.MetaRedirectURL(permissionsResult);
				}
				HttpExtensions.TryLoadKeyAndSecretFromURL(permissionsURL, this);

				// Either of the two earlier loads may have supplied the values, but success needs
				// both the secret and the session key to be present.
				if (!string.IsNullOrEmpty(Client.User.Secret) && !string.IsNullOrEmpty(Client.User.SessionKey))
				{ return ApiPermissionsResult.PermissionsGranted; }
				else { return ApiPermissionsResult.PermissionsFailed; }
			}
			catch { return ApiPermissionsResult.PermissionsFailed; }
		}
		#endregion

		/// <summary>
		/// Returns false at once unless the status is exactly Online, so Idle and Invisible also
		/// return false. It posts a typing notice addressed to the user's own ID to probe the
		/// session. Error 1356002 sets ForcedLogOut through the Status setter, which raises
		/// PropertyChanged. Any other error still counts as online, and exceptions return false.
		/// </summary>
		internal bool EnsureOnline()
		{
			if (Status != UserStatus.Online) { return false; }//If we're not online, run away!
			try
			{
				string postData = string.Format("typ=0&to={0}&post_form_id={1}&__a=1", ID, PostFormId);
				HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/chat/typ.php", postData, Client.Cookies);
				FacebookChat.Json.JsonParser response = HttpExtensions.ResponseJson(request, Client.Cookies);
				if (response.HasErrors && response.ErrorCode == 1356002)
				{
					Status = UserStatus.ForcedLogOut;
					return false;
				}
				return true;
			}
			catch { return false; }
		}
		#region BecomeFan
		public void BecomeFan(long ID)
		{
			// The parameter hides the inherited ID, so fbpage_id is the page passed in. Zero is
			// ignored, the reply is discarded and failures are silent.
			if (ID == 0) { return; }
			try
			{
				string postData = string.Format("fbpage_id={0}&add=1&reload=1&preserve_tab=1&use_primer=1&post_form_id={1}&post_form_id_source=AsyncRequest&__a=1",
					ID, PostFormId);

				HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/pages/fan_status.php", postData, Client.Cookies);
				HttpExtensions.ResponseString(request, Client.Cookies);
			}
			catch { }
		}
		public void BecomeFanAsync(long ID)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(state => { try { BecomeFan((long)state); } catch { } }), ID);
		}
		#endregion
	}
	/// <summary>
	/// State object carrying PublishActionAsync's three arguments to the thread-pool callback.
	/// </summary>
	internal class StreamAction
	{
		public string text;
		public string action;
		public string action_url;
	}
}
