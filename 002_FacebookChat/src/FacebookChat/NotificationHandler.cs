/*
 * Fetches notifications and marks them read through the client's REST API endpoint. Each call is
 * signed with the logged-in user's secret, carries the session key and shares the client's cookie
 * container, so it only works after login has filled those values. Update pulls the full list,
 * read items included, parses it and passes it to NotificationsUpdated. MarkAllAsRead keeps the
 * items still flagged unread and hands their IDs to MarkAsRead. The Async variants queue the same
 * work on the thread pool and swallow every exception, so results reach callers only through
 * events or the client's ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;

namespace FacebookChat
{
	public class NotificationHandler
	{
		private ChatClient _client;

		internal NotificationHandler(ChatClient client)
		{
			this._client = client;
		}
		public event NotificationsUpdatedHandler NotificationsUpdated;

		public event NewNotificationReceivedHandler NewNotificationReceived;
		internal void OnNewNotificationReceived(NotificationItem notification)
		{
			// With no subscribers nothing is raised, and a subscriber's exception is swallowed so
			// it cannot reach the code that raised the event.
			if (this.NewNotificationReceived == null) { return; }
			try { NewNotificationReceived(notification); }
			catch { }
		}

		public event ParameterlessEventHandler NotificationRead;
		internal void OnNotificationRead()
		{
			if (this.NotificationRead == null) { return; }
			try { NotificationRead(); }
			catch { }
		}

		/// <summary>
		/// Any failure, whether in the request or in parsing, only sets the client's ErrorMessage,
		/// and NotificationsUpdated is not raised.
		/// </summary>
		public void Update()
		{
			try
			{
				string postData = HttpExtensions.GenerateAPIPostData(_client.User.Secret, new PostData[] {
					new PostData("api_key", ChatClient.APIKey),
					new PostData("method", "Notifications.getList"),
					new PostData("include_read", true),
					new PostData("session_key", _client.User.SessionKey),
					new PostData("ss", "1"),
					new PostData("v", "1.0") });

				HttpWebRequest request = HttpExtensions.CreateRequestWithPost(ChatClient.APIURL, postData, _client._cookies);
				string responseString = HttpExtensions.ResponseString(request, _client._cookies);
				List<NotificationItem> notifications = NotificationItem.Parse(responseString);

				if (NotificationsUpdated != null)
				{
					NotificationsUpdated(notifications);
				}
			}
			catch { _client.ErrorMessage = "Notifications Update Exception"; }
		}
		public void UpdateAsync(int delay)
		{
			// The delay is in milliseconds; it travels as the boxed state object and is converted
			// back before sleeping.
			ThreadPool.QueueUserWorkItem(new WaitCallback(state => { try { Thread.Sleep(Convert.ToInt32(state)); Update(); } catch { } }), delay);
		}
		public void UpdateAsync()
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(state => { try { Update(); } catch { } }));
		}

		public void MarkAllAsReadAsync(NotificationItem[] items)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(state => { try { MarkAllAsRead((NotificationItem[])state); } catch { } }), items);
		}
		public void MarkAllAsRead(NotificationItem[] items)
		{
			if (items == null) { return; }

			List<long> ids = new List<long>();
			foreach (NotificationItem item in items)
			{
				// Only items whose is_unread text is exactly "1" are sent, so already-read items
				// cause no extra request.
				if (item.is_unread == "1") { ids.Add(item.notification_id); }
			}
			MarkAsRead(ids.ToArray());
		}

		public void MarkAsReadAsync(long[] items)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(state => { try { MarkAsRead((long[])state); } catch { } }), items);
		}
		public void MarkAsRead(long[] items)
		{
			if (items == null) { return; }
			try
			{
				if (items.Length == 0) { return; }

				StringBuilder idsSB = new StringBuilder();
				foreach (long id in items)
				{
					// Zero IDs are skipped, so {5, 0, 7} builds "5,7,".
					if (id != 0)
					{
						idsSB.Append(id);
						idsSB.Append(",");
					}
				}
				// Drops the trailing comma, so "5,7," becomes "5,7". If every ID is zero the
				// builder is empty, Remove throws, and the catch below ends the call silently.
				idsSB.Remove(idsSB.Length - 1, 1);
				if (string.IsNullOrEmpty(idsSB.ToString())) { return; }

				{
					string postData = HttpExtensions.GenerateAPIPostData(_client.User.Secret, new PostData[] {
						new PostData("api_key", ChatClient.APIKey),
						new PostData("method", "Notifications.markRead"),
						new PostData("notification_ids", idsSB.ToString()),
						new PostData("session_key", _client.User.SessionKey),
						new PostData("ss", "1"),
						new PostData("v", "1.0") });

					{
						HttpWebRequest request = HttpExtensions.CreateRequestWithPost(ChatClient.APIURL, postData, _client._cookies);
						// The reply is read only to complete the request; its content is ignored.
						HttpExtensions.ResponseString(request, _client._cookies);
					}
				}
			}
			catch { }
		}
	}
}
