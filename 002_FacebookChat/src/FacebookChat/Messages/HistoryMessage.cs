/*
 * Builds a message from an archived history entry, turning its Unix timestamp into a time through
 * Unix.Time.
 */
using FacebookChat.Unix;

namespace FacebookChat.Messages
{
	public class HistoryMessage : MessageBase
	{
		internal HistoryMessage(long from, long to, string MessageText, long UnixTime)
		{
			_from = from;
			_to = to;
			_text = MessageText;
			_time = Unix.Time.FromUnixTimestamp(UnixTime, true);
		}
	}
}
