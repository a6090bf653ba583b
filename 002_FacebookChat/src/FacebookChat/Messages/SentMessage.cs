/*
 * Builds a message record by storing recipient, sender, text and id into MessageBase fields.
 */
namespace FacebookChat.Messages
{
    public class SentMessage : MessageBase
    {
        internal SentMessage(long to, long from, string messageText, long id)
        {
            _text = messageText;
            _to = to;
            _from = from;
            _id = id;
        }
    }
}
