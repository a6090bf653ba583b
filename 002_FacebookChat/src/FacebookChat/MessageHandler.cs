/*
 * Runs the long-polling receive loop and the chat requests of a ChatClient, turning the server's
 * JSON into typed events. BeginMessageThread starts one background thread. That thread calls
 * ReconnectMessageCheck to get a channel host and sequence number, then calls MessageCheck
 * repeatedly. Each return value picks the next step in MessageThread's state machine. Poll events
 * go through ParseMessage to the message, typing and notification events on that thread. Send and
 * the Async methods queue work on the thread pool, where errors are swallowed or reported through
 * MessageFailed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using FacebookChat.Json;
using FacebookChat.Messages;
using FacebookChat.Unix;

namespace FacebookChat {
    public class MessageHandler {
        private static readonly Random Random = new Random();
        /// <summary>
        /// Chosen once per process and used as the host prefix of every poll URL; MessageCheck adds
        /// a fresh random path segment for each request.
        /// </summary>
        private static readonly string RandomSubdomain = Random.Next(1111111, 9999999).ToString();
        /// <summary>
        /// Null until BeginMessageThread runs. It is only ever assigned there, so later calls do
        /// nothing and the loop cannot be restarted on this handler.
        /// </summary>
        private Thread _messageThread;
        private readonly ChatClient _client;

        internal MessageHandler(ChatClient client) {
            this._client = client;
        }

        #region Event Handler Code =====================================================

        #region TypingMessage ==========================================================

        /// <summary>
        /// Triggers when someone is typing on Facebook Chat.
        /// </summary>
        public event TypingMessageEventHandler TypingMessage;

        /// <summary>
        /// Each On method returns when no handler is subscribed, and otherwise invokes the handlers
        /// on the calling thread.
        /// </summary>
        internal virtual void OnTypingMessage(Contact contact, bool typing) {
            if(TypingMessage == null)
                return;

            TypingMessage(contact, typing);
        }

        #endregion TypingMessage

        #region MessageFailed ==========================================================

        /// <summary>
        /// Triggers when a message cannot be sent to Facebook Chat.
        /// </summary>
        public event MessageEventHandler MessageFailed;

        internal virtual void OnMessageFailed(SendMessage message, EMessageFailedReason reason) {
            if(MessageFailed == null)
                return;

            // Failed is set true here, overriding the false set by the reason constructor.
            MessageEventArgs args = new MessageEventArgs(reason) {Failed = true};

            MessageFailed(message, args);
        }

        #endregion MessageFailed

        #region MessageReceived ========================================================

        /// <summary>
        /// Triggers when a message is received from Facebook Chat.
        /// </summary>
        public event MessageEventHandler MessageReceived;

        internal virtual void OnMessageReceived(ReceivedMessage message) {
            if(MessageReceived == null)
                return;

            MessageReceived(message, MessageEventArgs.Empty);
        }

        #endregion MessageReceived

        #region MessageSent ============================================================

        /// <summary>
        /// Triggers when a message is sent to Facebook Chat.
        /// </summary>
        public event MessageEventHandler MessageSent;

        internal virtual void OnMessageSent(SentMessage message) {
            if(MessageSent == null)
                return;

            MessageSent(message, MessageEventArgs.Empty);
        }

        #endregion MessageSent

        #region MessageHistoryReceived =================================================

        /// <summary>
        /// Triggers when a message history is received from Facebook Chat.
        /// </summary>
        public event MessageHistoryReceivedHandler MessageHistoryReceived;

        internal virtual void OnMessageHistoryReceived(Contact contact, List<HistoryMessage> messages) {
            if(MessageHistoryReceived == null)
                return;

            MessageHistoryReceived(contact, messages, MessageEventArgs.Empty);
        }

        #endregion MessageHistoryReceived

        #endregion Event Handler Code ================================================

        internal void BeginMessageThread() {
            if(_messageThread != null)
                return;

            _messageThread = new Thread(MessageThread) {IsBackground = true, Name = "Message checking thread."};
            _messageThread.Start();
        }

        /// <summary>
        /// A user already marked ForcedLogOut ends the thread at once without firing LoggedOut.
        /// </summary>
        private void MessageThread() {
            if(_client.User.Status == UserStatus.ForcedLogOut)
                return;

            MessageReturn messageReturn = ReconnectMessageCheck();

            // Counts failures since the last poll. LoggedOut and Cancel share the count, so mixed
            // failures add up.
            int failCount = 0;

            // Each pass sets messageReturn for the next one. The three limit branches fire
            // LoggedOut themselves and return, skipping the code after the loop.
            while(!_client._logOutFlag) {
                switch(messageReturn) {
                    case MessageReturn.Maintenance:
                        _client.User.Status = UserStatus.Maintainence;
                        _client.FireLoggedOut();
                        return;
                    case MessageReturn.LoggedOut:
                        // Post-increment compares the old value, so the fourth failure in a row
                        // (count 3) forces the log-out. For Cancel below it is the seventh (count
                        // 6).
                        if(failCount++ > 2) {
                            _client.User.Status = UserStatus.ForcedLogOut;
                            _client.FireLoggedOut();
                            return;
                        }

                        messageReturn = ReconnectMessageCheck();
                        break;
                    case MessageReturn.Cancel:
                        if(failCount++ > 5) {
                            _client.User.Status = UserStatus.LoggedOut;
                            _client.FireLoggedOut();
                            return;
                        }

                        messageReturn = ReconnectMessageCheck();
                        break;
                    // Reconnects without counting as a failure.
                    case MessageReturn.FindNewChannel:
                        messageReturn = ReconnectMessageCheck();
                        break;
                    // Reached only after a step returned KeepChecking, so the count is cleared
                    // after each poll, whatever the poll itself returned.
                    case MessageReturn.KeepChecking:
                        messageReturn = MessageCheck();
                        failCount = 0;
                        break;
                }
            }

            // Reached only when the client's log-out flag ended the loop, so a requested log-out
            // also fires LoggedOut.
            _client.User.Status = UserStatus.LoggedOut;
            _client.FireLoggedOut();
        }

        /// <summary>
        /// One long poll against the channel host. The URL carries the random prefix, the channel,
        /// a new random segment, the idle flag as lowercase true or false, the user id and the
        /// current sequence. It waits up to two minutes.
        /// </summary>
        internal MessageReturn MessageCheck() {
            try {
                bool idleness = _client.User.Status == UserStatus.Idle;
                int random = Random.Next(1111111, 9999999);
                string randomString = random.ToString();

                string uri = string.Format("http://{0}.{1}.facebook.com/x/{2}/{3}/p_{4}={5}", RandomSubdomain, _client.User.Channel, randomString, idleness.ToString().ToLower(), _client.User.ID, _client.User.Sequence);
                HttpWebRequest request = HttpExtensions.CreateRequest(uri, _client._cookies, 120000); // 2 mins
                JsonParser response = HttpExtensions.ResponseJson(request, _client._cookies);

                // Errors, a log-out requested during the wait, or a body without items all give
                // Cancel, which MessageThread counts as a failure and follows with a reconnect.
                if(response.HasErrors || _client.LogOutFlag || response.Items == null)
                    return MessageReturn.Cancel;

                string type = JsonParser.GetString(response.Items, "t");

                if(string.IsNullOrEmpty(type))
                    return MessageReturn.Cancel;

                type = type.ToLower();

                switch(type) {
                    // Both refresh and continue store the server's seq when it is present. Since
                    // each case fixes type, refresh always yields FindNewChannel and continue
                    // always yields KeepChecking.
                    case "refresh":
                        {
                            long seq;

                            if(JsonParser.TryGetLong(response.Items, "seq", out seq))
                                _client.User.Sequence = seq;

                            return type == "continue" ? MessageReturn.KeepChecking : MessageReturn.FindNewChannel;
                        }
                    case "continue":
                        {
                            long seq;

                            if(JsonParser.TryGetLong(response.Items, "seq", out seq))
                                _client.User.Sequence = seq;

                            return type == "continue" ? MessageReturn.KeepChecking : MessageReturn.FindNewChannel;
                        }
                    // Each non-null message raises the local sequence by one before parsing. So
                    // the next poll asks for later events; for example, sequence 10 with three
                    // messages becomes 13.
                    case "msg": {
                        List<object> messages = JsonParser.GetArray(response.Items, "ms");

                        foreach(Dictionary<string, object> jsonMsg in messages) {
                            if(jsonMsg == null)
                                continue;

                            _client.User.Sequence++;

                            ParseMessage(jsonMsg);
                        }
                        return MessageReturn.KeepChecking;
                    } 
                }
            } catch {
                _client.ErrorMessage = "Message Check Response Exception";
            }
            // Reached for any unlisted t value and after a caught exception.
            return MessageReturn.Cancel;
        }

        /// <summary>
        /// Dispatches one poll event by its type field. Unknown types are ignored, and exceptions
        /// only set ErrorMessage, so one bad event does not stop the loop.
        /// </summary>
        private void ParseMessage(Dictionary<string, object> msgObject) {
            if(msgObject == null)
                return;

            try {
                string msgType = JsonParser.GetString(msgObject, "type");
                long from = JsonParser.GetLong(msgObject, "from");
                long to = JsonParser.GetLong(msgObject, "to");

                switch(msgType) {
                    case "msg": {
                        // Drops events without a sender or recipient id, and below, messages
                        // without msgID or text.
                        if(from == 0 || to == 0)
                            return;

                        Dictionary<string, object> dictionary = JsonParser.GetJsonObject(msgObject, "msg");

                        string text = JsonParser.GetString(dictionary, "text");
                        long sequence = JsonParser.GetLong(dictionary, "msgID");

                        if(sequence == 0 || string.IsNullOrEmpty(text))
                            return;

                        // The user's own messages raise MessageSent, with the recipient as target,
                        // instead of MessageReceived.
                        if(from == _client.User.ID) {
                            SentMessage sentMessage = new SentMessage(to, _client.User.ID, text, sequence);

                            OnMessageSent(sentMessage);
                        } else {
                            Contact contact = _client.Contacts.Find(from);
                            long time = JsonParser.GetLong(dictionary, "time");

                            ReceivedMessage message = new ReceivedMessage(_client.User.ID, from, text, time, sequence);

                            // A contact with no name is refreshed synchronously before the event,
                            // whereas the typing case uses the async update.
                            if(string.IsNullOrEmpty(contact.Name))
                                contact.UpdateInformation();

                            // A message from an offline or idle contact marks them online and
                            // tells the contact list before the message event fires.
                            if(contact.Status == ContactStatus.Offline || contact.Status == ContactStatus.Idle) {
                                contact.Status = ContactStatus.Online;
                                _client.Contacts.ForceOnline(contact);
                            }

                            OnMessageReceived(message);

                            // Change back to online automatically. 
                            if(_client.User.Status == UserStatus.Invisible)
                                _client.User.Status = UserStatus.Online;
                        }
                        break;
                    }
                    case "typ": {
                        if(from == 0 || to == 0 || from == _client.User.ID) // Dont trigger for yourself
                            return;

                        Contact contact = _client.Contacts.Find(from);

                        if(string.IsNullOrEmpty(contact.Name))
                            contact.UpdateInformationAsync();

                        if(contact.Status == ContactStatus.Offline || contact.Status == ContactStatus.Idle) {
                            contact.Status = ContactStatus.Online;
                            _client.Contacts.ForceOnline(contact);
                        }

                        // An st value of 1 reports typing started; any other value reports
                        // stopped.
                        OnTypingMessage(contact, JsonParser.GetLong(msgObject, "st") == 1);
                        break;
                    }
                    case "notifications_read": {
                        // Notifications has been updated / read.
                        _client.Notifications.UpdateAsync(5000);
                        break;
                    } 
                    case "app_msg": {
                        // Notifications...
                        _client.Notifications.Update();

                        // The notification list is refreshed before these checks, so it is updated
                        // even when the event is dropped for lacking a payload or title.
                        NotificationItem newNotification = new NotificationItem();
                        Dictionary<string, object> response = JsonParser.GetJsonObject(msgObject, "response");
                        Dictionary<string, object> payload = JsonParser.GetJsonObject(response, "payload");

                        if(payload == null)
                            return;

                        newNotification.app_icon_url = JsonParser.GetString(payload, "icon");
                        newNotification.title_text = JsonParser.GetString(payload, "title");

                        if(string.IsNullOrEmpty(newNotification.title_text))
                            return;

                        // Clean Html
                        newNotification.title_text = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(newNotification.title_text, "<.*?>", string.Empty));

                        // The title passed on has had tags stripped and then entities decoded, so
                        // <b>Ann</b> &amp; Bo becomes Ann & Bo.
                        _client.Notifications.OnNewNotificationReceived(newNotification);
                        break;
                    }
                }
            } catch {
                _client.ErrorMessage = "Message Parse Exception";
            }
        }

        /// <summary>
        /// Requests a channel assignment using the form id. On success it overwrites the user's
        /// Channel and Sequence, from which the next MessageCheck builds its URL.
        /// </summary>
        internal MessageReturn ReconnectMessageCheck() {
            try {
                string uri = string.Format("http://www.facebook.com/ajax/presence/reconnect.php?post_form_id={0}&__a=1", _client.User.PostFormId);
                HttpWebRequest request = HttpExtensions.CreateRequest(uri, _client._cookies);

                JsonParser response = HttpExtensions.ResponseJson(request, _client._cookies);

                // A log-out requested during the request wins over any response.
                if(_client.LogOutFlag)
                    return MessageReturn.Cancel;

                if(response.HasErrors) {
                    // Two server error codes are told apart: one maps to Maintenance, which ends
                    // the thread, the other to LoggedOut, which is retried up to the limit. All
                    // other codes give Cancel.
                    switch(response.ErrorCode) {
                        case 1356007:
                            return MessageReturn.Maintenance;
                        case 1357001:
                            return MessageReturn.LoggedOut;
                        default:
                            return MessageReturn.Cancel;
                    }
                }

                Dictionary<string, object> dictionary = JsonParser.GetJsonObject(response.Items, "payload");

                long port = JsonParser.GetLong(dictionary, "port");
                _client.User.Channel = JsonParser.GetString(dictionary, "host");
                _client.User.Sequence = JsonParser.GetLong(dictionary, "seq");

                // Channel and sequence are stored before this check, so a port other than 80 still
                // leaves them updated though the result is Cancel.
                if(port != 80)
                    return MessageReturn.Cancel;

                return MessageReturn.KeepChecking;
            } catch {
            }
            return MessageReturn.Cancel;
        }

        /// <summary>
        /// Thread-pool body for Send. A non-SendMessage argument is ignored, and empty text sends
        /// nothing and raises no event.
        /// </summary>
        internal void SendPool(object Message) {
            if(Message is SendMessage) {
                SendMessage message = (SendMessage)Message;

                try {
                    if(message.Text.Length == 0)
                        return;

                    // Only the text is URL-encoded; the other values are placed into the form body
                    // as they are.
                    string encodeText = HttpUtility.UrlEncode(message.Text);

                    string postVariables = string.Format("msg_text={0}&msg_id={1}&to={2}&client_time={3}&post_form_id={4}&__a=1", encodeText, message.ID, message.To, Time.Now, _client.User.PostFormId);
                    HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/chat/send.php", postVariables, _client._cookies);
                    JsonParser response = HttpExtensions.ResponseJson(request, _client._cookies);

                    // Each listed error code maps to a failure reason. One also sets the user
                    // invisible, and another marks the recipient offline before MessageFailed
                    // fires. A successful send raises no event here.
                    if(response.HasErrors) {
                        switch(response.ErrorCode) {
                            case 1356002:
                                OnMessageFailed(message, EMessageFailedReason.NotOnline);
                                if(_client.User.Status != UserStatus.Invisible)
                                    _client.User.Status = UserStatus.Invisible;
                                break;
                            case 1356003:
                                Contact contact = _client.Contacts.Find(message.To);
                                contact.Status = ContactStatus.Offline;
                                OnMessageFailed(message, EMessageFailedReason.ContactOffline);
                                break;
                            case 1404009:
                                OnMessageFailed(message, EMessageFailedReason.Offensive);
                                break;
                            default:
                                OnMessageFailed(message, EMessageFailedReason.Unknown);
                                break;
                        }
                    }
                } catch {
                    // Network or parse exceptions are reported as Unknown failures.
                    OnMessageFailed(message, EMessageFailedReason.Unknown);
                }
            }
        }

        internal void Send(SendMessage Message) {
            // Returns at once; failures come back only through MessageFailed on a pool thread.
            ThreadPool.QueueUserWorkItem(SendPool, Message);
        }

        #region Helping Methods ========================================================

        /// <summary>
        /// Packs both values into the single state object that QueueUserWorkItem passes on.
        /// </summary>
        private struct TypingObject {
            public Contact Contact;
            public bool Typing;
        }

        /// <summary>
        /// Does nothing for a null contact, a zero id or the user's own id. The response body is
        /// discarded, and errors are swallowed.
        /// </summary>
        private void SendTypingPool(object typingObj) {
            TypingObject TypingObject = (TypingObject)typingObj;

            if(TypingObject.Contact == null)
                return;

            try {
                if(TypingObject.Contact.ID == 0)
                    return;

                // If we're typing to ourselves, ignore it.
                if(TypingObject.Contact.ID == _client.User.ID)
                    return;

                string postVariables = string.Format("typ={0}&to={1}&post_form_id={2}&__a=1", TypingObject.Typing ? 1 : 0, TypingObject.Contact.ID, _client.User.PostFormId);
                HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/chat/typ.php", postVariables, _client._cookies);
                HttpExtensions.ResponseString(request, _client._cookies);
            } catch {
            }
        }

        public void SendTypingAsync(Contact Contact, bool Typing) {
            TypingObject TypingObject = new TypingObject {
                Contact = Contact, Typing = Typing
            };

            ThreadPool.QueueUserWorkItem(SendTypingPool, TypingObject);
        }

        /// <summary>
        /// Posts focus_chat for the contact with a fixed window_id. The response body is discarded,
        /// and errors are swallowed.
        /// </summary>
        private void AcknowledgePool(object contact) {
            Contact Contact = (Contact)contact;
            if(contact == null)
                return;
            
            try {
                string postVariables = string.Format("focus_chat={0}&window_id=1726354&post_form_id={1}&__a=1", Contact.ID, _client.User.PostFormId);
                HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/chat/settings.php", postVariables, _client._cookies);
                HttpExtensions.ResponseString(request, _client._cookies);
            } catch {
            }
        }

        public void AcknowledgeAsync(Contact contact) {
            ThreadPool.QueueUserWorkItem(AcknowledgePool, contact);
        }

        /// <summary>
        /// Posts close_chat for the contact. Unlike the other settings posts, it sends no __a=1
        /// field and adds _ecdc=false to the URL.
        /// </summary>
        private void CloseWindow(object contact) {
            Contact Contact = (Contact)contact;

            if(Contact == null)
                return;

            try {
                string postVariables = string.Format("close_chat={0}&post_form_id={1}", Contact.ID, _client.User.PostFormId);
                HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/chat/settings.php?_ecdc=false", postVariables, _client._cookies);
                HttpExtensions.ResponseString(request, _client._cookies);
            } catch {
            }
        }

        public void CloseWindowAsync(Contact contact) {
            ThreadPool.QueueUserWorkItem(CloseWindow, contact);
        }

        public void ClearConversationAsync(Contact contact) {
            // The lambda captures contact directly, so the state argument goes unused.
            ThreadPool.QueueUserWorkItem(state => { ClearConversation(contact); }, contact);
        }

        /// <summary>
        /// Posts clear_history_id for the contact; the response is closed unread and any failure is
        /// swallowed.
        /// </summary>
        private void ClearConversation(object contact) {
            Contact Contact = (Contact)contact;

            if(Contact == null)
                return;

            try {
                string postVariables = string.Format("clear_history_id={0}&post_form_id={1}&post_form_id_source=AsyncRequest", Contact.ID, _client.User.PostFormId);
                HttpWebRequest request = HttpExtensions.CreateRequestWithPost("http://www.facebook.com/ajax/chat/settings.php", postVariables, _client._cookies);
                request.GetResponse().Close();
            } catch {
            }
        }

        /// <summary>
        /// Turns the payload's history array into HistoryMessage items and raises
        /// MessageHistoryReceived once with all of them. A missing parser, items, payload or
        /// history ends quietly with no event.
        /// </summary>
        private void ParseHistory(JsonParser j, Contact contact) {
            if(j == null)
                return;

            if(j.Items == null)
                return;

            List<HistoryMessage> messages = new List<HistoryMessage>();

            Dictionary<string, object> payload = JsonParser.GetJsonObject(j.Items, "payload");

            if(payload == null)
                return;

            List<object> historyObjects = JsonParser.GetArray(payload, "history");

            if(historyObjects == null)
                return;

            foreach(object t in historyObjects) {
                Dictionary<string, object> historyObject = JsonParser.GetObject(t);

                if(historyObject == null)
                    continue;

                // Stays null for any entry type other than msg. Such entries are still added when
                // they have both from and to ids.
                string text = null;
                string msgType = JsonParser.GetString(historyObject, "type");

                if(string.IsNullOrEmpty(msgType))
                    continue;

                long from = JsonParser.GetLong(historyObject, "from");
                long to = JsonParser.GetLong(historyObject, "to");
                long time = JsonParser.GetLong(historyObject, "time");

                switch(msgType) {
                    // A msg entry without a msg object, or with empty text, is skipped entirely.
                    case "msg": {
                        Dictionary<string, object> dictionary = JsonParser.GetJsonObject(historyObject, "msg");

                        if(dictionary == null)
                            continue;

                        text = JsonParser.GetString(dictionary, "text");

                        if(string.IsNullOrEmpty(text))
                            continue;

                        break;
                    }
                }

                if(from == 0)
                    continue;
                if(to == 0)
                    continue;

                messages.Add(new HistoryMessage(from, to, text, time));
            }

            // No event when no entry survived the filters.
            if(messages.Count > 0)
                OnMessageHistoryReceived(contact, messages);

        }

        public void GetMessageHistoryAsync(Contact contact) {
            ThreadPool.QueueUserWorkItem(state => { GetMessageHistory(contact); }, contact);
        }

        /// <summary>
        /// Blocks on the request and raises the history event on the calling thread. A null contact
        /// or any error ends without an event.
        /// </summary>
        public void GetMessageHistory(Contact contact) {
            if(contact == null)
                return;

            try {
                // The id goes into the query string of the request URL.
                string postVariables = string.Format("?id={0}&__a=1", contact.ID);
                HttpWebRequest request = HttpExtensions.CreateRequest("http://www.facebook.com/ajax/chat/history.php" + postVariables, _client._cookies);
                JsonParser json = HttpExtensions.ResponseJson(request, _client._cookies);

                ParseHistory(json, contact);
            } catch {
            }
        }

        #endregion Helping Methods
    }
}
