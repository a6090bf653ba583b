/*
 * Declares the enums and delegate types shared by the chat library and the program, along with
 * ErrorMessages, which carries the text and exception of a failed log in. The internal enums are
 * visible only inside the library.
 */
namespace FacebookChat
{
	public enum ELogInProgress { LoggingIn, Done, FailRetry, FailNotVerified, FailInvalidPassword, FailException, FailUnknown }

	public enum UserStatus { LoggedOut, LoggingIn, Online, Idle, Invisible, ForcedLogOut, Maintainence, Banned, ChatDisabled, Mobile }

	/// <summary>
	/// Contact.Status starts at Offline.
	/// </summary>
	public enum ContactStatus { Online, Idle, Offline }

	public enum EMessageFailedReason { Unknown, NotOnline, ContactOffline, Offensive }

	internal enum MessageReturn { KeepChecking, FindNewChannel, Cancel, LoggedOut, Maintenance }

	internal enum AuthenticateResult { LoginSucceeded, LogInExceeded, Maintenance, PasswordInvalid, PermissionsURLInvalid, Unknown }

	internal enum ApiPermissionsResult { PermissionsGranted, UnverifiedAccount, PermissionsFailed }

	/// <summary>
	/// Used for events with no arguments, such as Contact.PublishFailed and the program's idle and
	/// account-list events.
	/// </summary>
	public delegate void ParameterlessEventHandler();
	public delegate void MessageEventHandler(Messages.MessageBase message, MessageEventArgs e);
	public delegate void TypingMessageEventHandler(Contact contact, bool typing);
	public delegate void MessageHistoryReceivedHandler(Contact contact, System.Collections.Generic.List<Messages.HistoryMessage> messages, MessageEventArgs e);
	public delegate void NotificationsUpdatedHandler(System.Collections.Generic.List<NotificationItem> notifications);
	public delegate void NewNotificationReceivedHandler(NotificationItem notification);

	/// <summary>
	/// What went wrong during a log in, handed to the program with the progress.
	/// </summary>
	public class ErrorMessages
	{
		/// <summary>
		/// The setters are internal, so only the library fills these in.
		/// </summary>
		public string ErrorMessage { get; internal set; }
		public System.Exception Exception { get; internal set; }
	}
}
