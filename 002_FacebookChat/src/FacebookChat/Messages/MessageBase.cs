/*
 * The base of chat messages: subclasses set the protected fields, and the properties expose them
 * read-only.
 */
using System;

namespace FacebookChat.Messages
{
	public abstract class MessageBase
	{
		protected long _from;
		protected long _to;
		protected string _text;
		/// <summary>
		/// Defaults to the local time of creation.
		/// </summary>
		protected DateTime _time = DateTime.Now;
		protected long _id;

		public long From { get { return _from; } }
		public long To { get { return _to; } }
		public string Text { get { return _text; } }
		public DateTime Time { get { return _time; } }
		public long ID { get { return _id; } }
	}
}
