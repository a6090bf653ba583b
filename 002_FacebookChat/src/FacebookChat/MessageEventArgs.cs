using System;

namespace FacebookChat
{
    /// <summary>
    /// Used in events to supply event relevant information.
    /// </summary>
    public class MessageEventArgs : EventArgs {
        /// <summary>
        /// Gets if the message was a failure or not.
        /// </summary>
        public bool Failed { get; internal set; }

        /// <summary>
        /// Stays Unknown unless the internal constructor supplies a reason.
        /// </summary>
        private readonly EMessageFailedReason _reason = EMessageFailedReason.Unknown;

        /// <summary>
        /// Sets only the reason; Failed is left false here.
        /// </summary>
        internal MessageEventArgs(EMessageFailedReason reason) {
            Failed = false;
            _reason = reason;
        }

        /// <summary>
        /// Gets the file name associated with an emoticon.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Constructor for emoticon.
        /// </summary>
        public MessageEventArgs(string fileName) {
            Failed = false;
            FileName = fileName;
        }

        /// <summary>
        /// Backs Empty: FileName stays null and FailedReason stays Unknown.
        /// </summary>
        private MessageEventArgs() {
            Failed = false;
        }

        /// <summary>
        /// Gets the reason the message failed.
        /// </summary>
        public EMessageFailedReason FailedReason {
            get {
                return _reason;
            }
        }

        /// <summary>
        /// Same as calling MessageEventArgs(); used for events.
        /// </summary>
        public static MessageEventArgs Empty => new MessageEventArgs();
    }
}
