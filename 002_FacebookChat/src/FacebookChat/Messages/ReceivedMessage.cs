/*
 * Wraps an incoming chat message, taking the recipient before the sender and keeping its message
 * ID and converted time.
 */
using FacebookChat.Unix;

namespace FacebookChat.Messages
{
	public class ReceivedMessage : MessageBase
	{
		internal ReceivedMessage(long to, long from, string messageText, long lngUnixTime, long messageID)
		{
			_text = messageText;
			_from = from;
			_to = to;
			_id = messageID;
			_time = Unix.Time.FromUnixTimestamp(lngUnixTime, true);
		}
	}
}
