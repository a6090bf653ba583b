using System;
using System.Threading;

namespace FacebookChat.Messages
{
	/// <summary>
	/// A message that the user writes; its ID goes to Facebook as msg_id and comes back as msgID.
	/// </summary>
	public class SendMessage : MessageBase
	{
		private static long _lastID = Unix.Time.Now;

		public SendMessage(long to, long from, string text)
		{
			_to = to;
			_from = from;
			_text = text;
			_time = DateTime.Now;
			_id = Interlocked.Increment(ref _lastID);
		}

		public void Send(ChatClient client)
		{
			client.Messages.Send(this);
		}
	}
}
