/*
 * Holds a chat contact's status, status message, star and unread count, and reports changes
 * through OnPropertyChanged. It also runs two background requests through the owning ChatClient's
 * user session and cookies: one posts on the contact's wall and one reads the contact's stream.
 * The results arrive as events raised on a thread-pool thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace FacebookChat
{
	public class Contact : ContactBase
	{
		private ContactStatus _status = ContactStatus.Offline;
		private string _statusMessage;
		private bool _starred;

		internal Contact(long id, ChatClient client)
		{
			_id = id;
			_client = client;
		}

		public event ParameterlessEventHandler PublishFailed;
		public event ProfileAvailableEventHandler ProfileAvailable;

		public ContactStatus PreviousStatus { get; private set; }

		public ContactStatus Status
		{
			get { return _status; }
			set
			{
				// Setting the same status again is ignored, so PreviousStatus keeps the status
				// from before the last real change.
				if (_status == value) { return; }
				PreviousStatus = _status;
				_status = value;
				OnPropertyChanged("Status");
			}
		}

		public string StatusMessage
		{
			get { return _statusMessage; }
			// Unlike Status, these setters notify even when the value is unchanged.
			set { _statusMessage = value; OnPropertyChanged("StatusMessage"); }
		}

		public bool Starred
		{
			get { return _starred; }
			set { _starred = value; OnPropertyChanged("Starred"); }
		}

		public int NUnreadMessages { get; private set; }

		public void IncrementUnreadMessages()
		{
			NUnreadMessages++;
			// Reported under the name "UnreadMessages".
			OnPropertyChanged("UnreadMessages");
		}

		public void ResetUnreadMessages()
		{
			NUnreadMessages = 0;
			OnPropertyChanged("UnreadMessages");
		}

		/// <summary>
		/// Posts a message on this contact's wall.
		/// </summary>
		public void PublishMessageAsync(string text)
		{
			ThreadPool.QueueUserWorkItem(state =>
			{
				bool published = false;
				try
				{
					string postData = HttpExtensions.GenerateAPIPostData(_client.User.Secret, new PostData[] {
						new PostData("api_key", ChatClient.APIKey),
						new PostData("message", text),
						new PostData("method", "stream.publish"),
						new PostData("session_key", _client.User.SessionKey),
						new PostData("target_id", ID),
						new PostData("v", "1.0") });
					HttpWebRequest request = HttpExtensions.CreateRequestWithPost(ChatClient.APIURL, postData, _client._cookies);
					// Success means the response text has no "error_response"; any exception
					// counts as a failure and leads to PublishFailed.
					published = !HttpExtensions.ResponseString(request, _client._cookies).Contains("error_response");
				}
				catch { }

				if (published) { OnPublishSucceeded(); }
				else if (PublishFailed != null) { PublishFailed(); }
			});
		}

		/// <summary>
		/// Reads this contact's wall (stream.get) and hands its XML to ProfileAvailable.
		/// </summary>
		public void GetProfileAsync()
		{
			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					string xml = _client.GetStream(ID);
					// Exceptions are swallowed, so a failed read raises nothing.
					if (ProfileAvailable != null) { ProfileAvailable(xml); }
				}
				catch { }
			});
		}
	}
}
