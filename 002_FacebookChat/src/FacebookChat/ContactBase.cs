/*
 * Holds what the user and the contacts share, with property setters that raise PropertyChanged.
 * UpdateInformation makes a users.getInfo call signed with the session secret, fills the name
 * fields, downloads both pictures into the cache folder, and raises InformationAvailable only when
 * all of that succeeded. ContactHandler also calls CachePicture while reloading the buddy list.
 * Events come on the thread that made the call, which is a pool thread for UpdateInformationAsync.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using FacebookChat.Internal;

namespace FacebookChat
{
	/// <summary>
	/// What the user and the contacts have in common: an ID, a name and pictures kept in the cache folder.
	/// </summary>
	public abstract class ContactBase : INotifyPropertyChanged
	{
		/// <summary>
		/// Internal so that ChatClient can set the user's ID from the c_user cookie.
		/// </summary>
		internal long _id;
		/// <summary>
		/// Supplies the session key, the secret and the shared cookies for every request this
		/// object makes.
		/// </summary>
		internal ChatClient _client;
		private string _name;
		private string _firstName;
		private string _picSquare;
		private string _picSmall;

		public delegate void ProfileAvailableEventHandler(string xml);

		public event PropertyChangedEventHandler PropertyChanged;
		public event ParameterlessEventHandler InformationAvailable;
		public event ParameterlessEventHandler PublishSucceeded;

		public long ID { get { return _id; } }
		public ChatClient Client { get { return _client; } }

		public string Name
		{
			get { return _name; }
			set { _name = value; OnPropertyChanged("Name"); }
		}

		public string FirstName
		{
			get { return _firstName; }
			set { _firstName = value; OnPropertyChanged("FirstName"); }
		}

		/// <summary>
		/// Path of the square picture in the cache folder.
		/// </summary>
		public string PicSquare
		{
			get { return _picSquare; }
			set { _picSquare = value; OnPropertyChanged("PicSquare"); }
		}

		/// <summary>
		/// Path of the small picture in the cache folder.
		/// </summary>
		public string PicSmall
		{
			get { return _picSmall; }
			set { _picSmall = value; OnPropertyChanged("PicSmall"); }
		}

		protected void OnPropertyChanged(string name)
		{
			OnPropertyChanged(new PropertyChangedEventArgs(name));
		}

		protected void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) { PropertyChanged(this, e); }
		}

		protected void OnPublishSucceeded()
		{
			if (PublishSucceeded != null) { PublishSucceeded(); }
		}

		/// <summary>
		/// Reads name, pictures and status message (users.getInfo) and raises InformationAvailable.
		/// </summary>
		public void UpdateInformation()
		{
			try
			{
				string postData = HttpExtensions.GenerateAPIPostData(_client.User.Secret, new PostData[] {
					new PostData("api_key", ChatClient.APIKey),
					new PostData("fields", "name,first_name,pic_square,pic_small,status"),
					new PostData("method", "users.getInfo"),
					new PostData("session_key", _client.User.SessionKey),
					new PostData("uids", ID),
					new PostData("v", "1.0") });
				HttpWebRequest request = HttpExtensions.CreateRequestWithPost(ChatClient.APIURL, postData, _client._cookies);
				// Matches on the local name, so the element is found whatever XML namespace the
				// answer uses. With no user element the method returns without raising
				// InformationAvailable.
				XElement user = XDocument.Parse(HttpExtensions.ResponseString(request, _client._cookies)).Descendants().FirstOrDefault(e => e.Name.LocalName == "user");
				if (user == null) { return; }
				// Child names are built in the user element's own namespace so that they match it.
				XNamespace ns = user.Name.Namespace;

				Name = Serialization.SafeGetElementValue(user, ns + "name");
				FirstName = Serialization.SafeGetElementValue(user, ns + "first_name");
				// replace is true here, so both pictures are downloaded again on every update.
				PicSquare = CachePicture(Serialization.SafeGetElementValue(user, ns + "pic_square"), "square", true);
				PicSmall = CachePicture(Serialization.SafeGetElementValue(user, ns + "pic_small"), "small", true);
				Contact contact = this as Contact;
				// Only contacts carry a status message, which is read from the message element
				// nested in status.
				if (contact != null) { contact.StatusMessage = Serialization.SafeGetElementValue(user, true, ns + "status", ns + "message"); }
			}
			catch { return; }

			// Reached only when the request and the parsing succeeded; any exception above returns
			// early.
			if (InformationAvailable != null) { InformationAvailable(); }
		}

		public void UpdateInformationAsync()
		{
			// Exceptions are discarded so that a failed update cannot end the pool thread.
			ThreadPool.QueueUserWorkItem(state => { try { UpdateInformation(); } catch { } });
		}

		/// <summary>
		/// Downloads a picture into the cache folder and returns its path, or null when the address answers with an error.
		/// </summary>
		internal string CachePicture(string url, string kind, bool replace)
		{
			// With no address the property becomes null and nothing is downloaded.
			if (string.IsNullOrEmpty(url)) { return null; }
			// For example, ID 42 and kind "square" give 42_square.jpg in the cache folder.
			string path = ChatFlowCache.GetPath(ID + "_" + kind + ".jpg");
			// With replace false, a file that already exists is reused without a request; Reload
			// depends on this for buddy thumbnails.
			if (replace || !File.Exists(path))
			{
				HttpWebRequest request = HttpExtensions.CreateRequest(url, _client._cookies);
				using (HttpWebResponse response = HttpExtensions.Response(request, _client._cookies))
				using (Stream stream = response.GetResponseStream())
				{
					// GetResponse returns error responses instead of throwing, and redirects are
					// not followed, so a 404 or a 302 ends here with null and no file is written.
					if (response.StatusCode != HttpStatusCode.OK) { return null; }
					using (FileStream file = File.Create(path))
					{
						stream.CopyTo(file);
					}
				}
			}
			return path;
		}
	}
}
