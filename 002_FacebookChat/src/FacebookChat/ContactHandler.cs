/*
 * Keeps one Contact per ID and the list of contacts seen online, both guarded by a lock on
 * _contacts. Reload posts to the buddy_list page and updates names, pictures and statuses. It then
 * replaces the online list and raises StatusChange for each changed contact, followed by
 * ListUpdated, outside the lock. BeginReloading runs Reload on a one-shot timer that re-arms
 * itself, so reloads never overlap.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using FacebookChat.Json;

namespace FacebookChat
{
	/// <summary>
	/// The buddy list: every contact met so far, the ones online, reloaded every ContactLoadingInterval seconds.
	/// </summary>
	public class ContactHandler
	{
		public delegate void StatusChangeEventHandler(Contact contact);

		public event StatusChangeEventHandler StatusChange;
		public event ParameterlessEventHandler ListUpdated;

		private readonly ChatClient _client;
		private readonly Dictionary<long, Contact> _contacts = new Dictionary<long, Contact>();
		private readonly List<Contact> _onlineList = new List<Contact>();
		private Timer _timer;

		internal ContactHandler(ChatClient client)
		{
			_client = client;
		}

		public List<Contact> OnlineList
		{
			// Returns a copy made under the lock, so callers can enumerate it while Reload
			// replaces the list.
			get { lock (_contacts) { return new List<Contact>(_onlineList); } }
		}

		/// <summary>
		/// The contact with this ID; a new one is made and kept when none is known yet.
		/// </summary>
		public Contact Find(long id)
		{
			lock (_contacts)
			{
				Contact contact;
				// The same instance is always returned for an ID, so status changes reach every
				// holder of that contact.
				if (!_contacts.TryGetValue(id, out contact))
				{
					contact = new Contact(id, _client);
					_contacts.Add(id, contact);
				}
				return contact;
			}
		}

		/// <summary>
		/// Adds the contact without changing its Status and raises no events when it is already
		/// listed. The next Reload keeps it only if the server lists it.
		/// </summary>
		public void ForceOnline(Contact contact)
		{
			lock (_contacts)
			{
				if (_onlineList.Contains(contact)) { return; }
				_onlineList.Add(contact);
			}
			OnStatusChange(contact);
			OnListUpdated();
		}

		public void ReloadAsync()
		{
			ThreadPool.QueueUserWorkItem(state => { try { Reload(); } catch { } });
		}

		internal void BeginReloading()
		{
			// The period is Infinite, so each tick runs once and the next one is scheduled with
			// Change only after Reload has finished. An interval of 60 gives 60000 ms.
			_timer = new Timer(state =>
			{
				// Returning without calling Change stops reloading for good; the forced-logout
				// branch below does the same.
				if (_client._logOutFlag) { return; }
				_client.User.EnsureOnline();
				if (_client.User.Status == UserStatus.ForcedLogOut)
				{
					_client.FireLoggedOut();
					return;
				}
				if (_client.User.IsLoggedIn) { Reload(); }
				// Re-armed even when the user was not logged in, so reloading resumes once the
				// user is.
				_timer.Change(_client.ContactLoadingInterval * 1000, Timeout.Infinite);
			}, null, _client.ContactLoadingInterval * 1000, Timeout.Infinite);
		}

		/// <summary>
		/// Loads the buddy list; false when the server refuses the session.
		/// </summary>
		internal bool Reload()
		{
			try
			{
				// For user 123 this gives
				// "buddy_list=1&notifications=1&force_render=true&popped_out=false&user=123&post_form_id=…&__a=1".
				string postData = string.Format("buddy_list=1&notifications=1&force_render=true&popped_out=false&user={0}&post_form_id={1}&__a=1", _client.User.ID, _client.User.PostFormId);
				HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/chat/buddy_list.php", postData, _client._cookies);
				JsonParser response = HttpExtensions.ResponseJson(request, _client._cookies);
				// LoginThread takes false to mean the cached session is not usable.
				if (response.HasErrors || response.Items == null) { return false; }

				Dictionary<string, object> buddyList = JsonParser.GetJsonObject(JsonParser.GetJsonObject(response.Items, "payload"), "buddy_list");
				// A missing nowAvailableList counts as nobody online, so every previously online
				// contact becomes Offline.
				Dictionary<string, object> available = JsonParser.GetJsonObject(buddyList, "nowAvailableList") ?? new Dictionary<string, object>();
				Dictionary<string, object> infos = JsonParser.GetJsonObject(buddyList, "userInfos");

				List<Contact> changed = new List<Contact>();
				List<Contact> online = new List<Contact>();
				foreach (KeyValuePair<string, object> pair in available)
				{
					// The keys are user IDs as text; a key that is not a number makes long.Parse
					// throw, and Reload returns false.
					Contact contact = Find(long.Parse(pair.Key));
					Dictionary<string, object> info = JsonParser.GetJsonObject(infos, pair.Key);
					if (info != null)
					{
						contact.Name = JsonParser.GetString(info, "name");
						contact.FirstName = JsonParser.GetString(info, "firstName");
						contact.StatusMessage = JsonParser.GetString(info, "status");
						// replace is false, so a thumbnail already in the cache is kept.
						contact.PicSquare = contact.CachePicture(JsonParser.GetString(info, "thumbSrc"), "square", false);
					}
					// A true "i" flag means Idle; anything else in the list counts as Online.
					ContactStatus status = JsonParser.GetBool(JsonParser.GetObject(pair.Value), "i") ? ContactStatus.Idle : ContactStatus.Online;
					if (contact.Status != status)
					{
						contact.Status = status;
						changed.Add(contact);
					}
					online.Add(contact);
				}

				// A contact that was online before and is absent now becomes Offline and is
				// reported once. One that was already Offline is not reported again.
				lock (_contacts)
				{
					foreach (Contact contact in _onlineList)
					{
						if (!online.Contains(contact) && contact.Status != ContactStatus.Offline)
						{
							contact.Status = ContactStatus.Offline;
							changed.Add(contact);
						}
					}
					_onlineList.Clear();
					_onlineList.AddRange(online);
				}

				// Raised after the lock is released, so handlers running on other threads can call
				// Find or OnlineList without waiting.
				foreach (Contact contact in changed) { OnStatusChange(contact); }
				OnListUpdated();
				return true;
			}
			catch
			{
				return false;
			}
		}

		private void OnStatusChange(Contact contact)
		{
			if (StatusChange != null) { StatusChange(contact); }
		}

		private void OnListUpdated()
		{
			if (ListUpdated != null) { ListUpdated(); }
		}
	}
}
