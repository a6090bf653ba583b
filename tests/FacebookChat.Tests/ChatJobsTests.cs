/*
 * Drives ChatClient end to end through the statically imported helpers, which supply LogIn,
 * TryLogIn, Until, Wait and the Ann, Bob and Cy accounts with their IDs. Each test logs its
 * clients in and watches events through TaskCompletionSource objects. Every client is logged out
 * in finally, so no session stays open for the next test. The tests cover login and stored
 * sessions, the buddy list, messages with typing and history, presence, wall posts, notifications,
 * status updates, profile pictures and pages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using FacebookChat.Messages;
using Xunit;
using static FacebookChat.Tests.StandIn;

namespace FacebookChat.Tests
{
	/// <summary>
	/// xUnit runs the classes of one collection one after another, so tests that share these
	/// accounts don't overlap.
	/// </summary>
	[Collection("stand-in")]
	public class ChatJobsTests
	{
		[Fact]
		public void LogInLoadsTheUserWithPicture()
		{
			ChatClient ann = LogIn(Ann, "ann-pass");
			try
			{
				Assert.Equal(AnnID, ann.User.ID);
				Assert.Equal(UserStatus.Online, ann.User.Status);
				Assert.Equal("Ann Example", ann.User.Name);
				// Login saves the user's picture to a local file, and PicSquare holds its path.
				Assert.True(File.Exists(ann.User.PicSquare));
				// A picture address that answers "not found" gives no picture, not its error page.
				Assert.Null(ann.User.CachePicture("http://profile.ak.fbcdn.net/pics/1_q.jpg", "missing", true));
			}
			finally { ann.LogOut(); }
		}

		[Fact]
		public void LogInFailsOnWrongPasswordAndUnverifiedAccount()
		{
			ELogInProgress progress;
			TryLogIn(Ann, "wrong", false, out progress);
			Assert.Equal(ELogInProgress.FailInvalidPassword, progress);

			// Cy fails even with the right password, as an account that is not verified.
			TryLogIn(Cy, "cy-pass", false, out progress);
			Assert.Equal(ELogInProgress.FailNotVerified, progress);
		}

		[Fact]
		public void LogInAgainUsesTheStoredSessionUntilTheServerRefusesIt()
		{
			ChatClient first = LogIn(Bob, "bob-pass");
			// fromStore: true reuses the saved session, so the key is the same as the first
			// login's.
			ChatClient again = LogIn(Bob, "bob-pass", fromStore: true);
			Assert.Equal(first.User.SessionKey, again.User.SessionKey);

			again.LogOut();
			// Logging out ends the session on the server. The condition turns true once Reload is
			// refused.
			Until(() => !again.Contacts.Reload());
			// The refused stored session makes this login obtain a new key.
			ChatClient fresh = LogIn(Bob, "bob-pass", fromStore: true);
			Assert.NotEqual(first.User.SessionKey, fresh.User.SessionKey);
			fresh.LogOut();
		}

		[Fact]
		public void BuddyListShowsFriendsAndTheirLogOut()
		{
			ChatClient ann = LogIn(Ann, "ann-pass");
			ChatClient bob = LogIn(Bob, "bob-pass");
			try
			{
				Assert.True(ann.Contacts.Reload());
				Contact bobContact = ann.Contacts.OnlineList.Single(c => c.ID == BobID);
				Assert.Equal("Bob Sample", bobContact.Name);
				Assert.Equal(ContactStatus.Online, bobContact.Status);
				// Cy is not logged in during this test, so Ann's online list leaves Cy out.
				Assert.DoesNotContain(ann.Contacts.OnlineList, c => c.ID == CyID);

				TaskCompletionSource<bool> loggedOut = new TaskCompletionSource<bool>();
				bob.LoggedOut += () => loggedOut.TrySetResult(true);
				TaskCompletionSource<Contact> change = new TaskCompletionSource<Contact>();
				ann.Contacts.StatusChange += c => change.TrySetResult(c);
				bob.LogOut();
				// The condition reloads Ann's list until Bob's entry reads Offline.
				Until(() => ann.Contacts.Reload() && bobContact.Status == ContactStatus.Offline);

				// The Contact taken before the logout is updated in place and is the one
				// StatusChange reports. Its PreviousStatus keeps Online.
				Assert.Same(bobContact, Wait(change));
				Assert.Equal(ContactStatus.Offline, bobContact.Status);
				Assert.Equal(ContactStatus.Online, bobContact.PreviousStatus);
				Assert.True(Wait(loggedOut));
			}
			finally { ann.LogOut(); bob.LogOut(); }
		}

		[Fact]
		public void MessagesGoBothWaysWithTypingAndHistory()
		{
			ChatClient ann = LogIn(Ann, "ann-pass");
			ChatClient bob = LogIn(Bob, "bob-pass");
			try
			{
				TaskCompletionSource<bool> typing = new TaskCompletionSource<bool>();
				bob.Messages.TypingMessage += (contact, isTyping) => { if (contact.ID == AnnID) { typing.TrySetResult(isTyping); } };
				// Ann's typing flag must reach Bob as a TypingMessage for Ann with true.
				ann.Messages.SendTypingAsync(ann.Contacts.Find(BobID), true);
				Assert.True(Wait(typing));

				TaskCompletionSource<MessageBase> received = new TaskCompletionSource<MessageBase>();
				bob.Messages.MessageReceived += (message, e) => received.TrySetResult(message);
				TaskCompletionSource<MessageBase> sent = new TaskCompletionSource<MessageBase>();
				ann.Messages.MessageSent += (message, e) => sent.TrySetResult(message);
				// The ampersand checks that the text survives the transport unchanged. The ID
				// comes from SendMessage's counter, which is seeded with the current Unix
				// milliseconds.
				SendMessage hello = new SendMessage(BobID, AnnID, "Hello Bob & co");
				hello.Send(ann);

				MessageBase got = Wait(received);
				Assert.IsType<ReceivedMessage>(got);
				Assert.Equal(AnnID, got.From);
				Assert.Equal("Hello Bob & co", got.Text);
				// MessageSent must report the same ID the message was built with.
				Assert.Equal(hello.ID, Wait(sent).ID);

				TaskCompletionSource<List<HistoryMessage>> history = new TaskCompletionSource<List<HistoryMessage>>();
				bob.Messages.MessageHistoryReceived += (contact, messages, e) => history.TrySetResult(messages);
				bob.Messages.GetMessageHistory(bob.Contacts.Find(AnnID));
				// The newest history entry on Bob's side is Ann's message, addressed to Bob.
				HistoryMessage last = Wait(history).Last();
				Assert.Equal("Hello Bob & co", last.Text);
				Assert.Equal(BobID, last.To);
			}
			finally { ann.LogOut(); bob.LogOut(); }
		}

		[Fact]
		public void ClearedConversationHoldsOnlyTheNextMessage()
		{
			ChatClient ann = LogIn(Ann, "ann-pass");
			ChatClient bob = LogIn(Bob, "bob-pass");
			try
			{
				Contact bobContact = ann.Contacts.Find(BobID);
				TaskCompletionSource<string> received = null;
				// The handler reads received when the event fires, so each round's new
				// TaskCompletionSource gets that round's text.
				bob.Messages.MessageReceived += (message, e) => received.TrySetResult(message.Text);
				List<HistoryMessage> history = null;
				ann.Messages.MessageHistoryReceived += (contact, messages, e) => history = messages;
				// Messages 0 to 2 are each followed by a clear. Message 3 is sent and the loop
				// stops before clearing, so only message 3 should remain.
				for (int i = 0; i <= 3; i++)
				{
					received = new TaskCompletionSource<string>();
					new SendMessage(BobID, AnnID, "message " + i).Send(ann);
					Assert.Equal("message " + i, Wait(received));
					if (i == 3) { break; }

					ann.Messages.ClearConversationAsync(bobContact);
					// Each try empties history, asks again, and succeeds once the answer holds no
					// messages. This makes sure the clear has taken effect before the next send.
					Until(() => { history = new List<HistoryMessage>(); ann.Messages.GetMessageHistory(bobContact); return history.Count == 0; });
				}
				ann.Messages.GetMessageHistory(bobContact);
				// history is read right after the call, so the event must be raised before
				// GetMessageHistory returns.
				Assert.Equal(new[] { "message 3" }, history.Select(m => m.Text));
			}
			finally { ann.LogOut(); bob.LogOut(); }
		}

		[Fact]
		public void MessageToOfflineFriendFails()
		{
			ChatClient ann = LogIn(Ann, "ann-pass");
			try
			{
				TaskCompletionSource<MessageEventArgs> failed = new TaskCompletionSource<MessageEventArgs>();
				ann.Messages.MessageFailed += (message, e) => failed.TrySetResult(e);
				// Cy is not logged in, so the send fails with ContactOffline and Ann's copy of Cy
				// turns Offline.
				new SendMessage(CyID, AnnID, "are you there?").Send(ann);

				MessageEventArgs args = Wait(failed);
				Assert.True(args.Failed);
				Assert.Equal(EMessageFailedReason.ContactOffline, args.FailedReason);
				Assert.Equal(ContactStatus.Offline, ann.Contacts.Find(CyID).Status);
			}
			finally { ann.LogOut(); }
		}

		[Fact]
		public void GoingInvisibleAndBackShowsToFriends()
		{
			ChatClient bob = LogIn(Bob, "bob-pass");
			// Logging in with ContactStatus.Offline makes the user Invisible rather than logged
			// out.
			ChatClient ann = LogIn(Ann, "ann-pass", status: ContactStatus.Offline);
			try
			{
				Assert.Equal(UserStatus.Invisible, ann.User.Status);
				Until(() => bob.Contacts.Reload() && !bob.Contacts.OnlineList.Any(c => c.ID == AnnID));

				// Setting Status is enough for Bob's next reloads to show Ann online.
				ann.User.Status = UserStatus.Online;
				Until(() => bob.Contacts.Reload() && bob.Contacts.OnlineList.Any(c => c.ID == AnnID));

				ann.User.Status = UserStatus.Invisible;
				Until(() => bob.Contacts.Reload() && !bob.Contacts.OnlineList.Any(c => c.ID == AnnID));

				ann.LogOut();
				// A fresh login with the default status shows Ann online again.
				ann = LogIn(Ann, "ann-pass");
				Until(() => bob.Contacts.Reload() && bob.Contacts.OnlineList.Any(c => c.ID == AnnID));
			}
			finally { ann.LogOut(); bob.LogOut(); }
		}

		[Fact]
		public void WallPostNotifiesTheFriendAndShowsOnTheirProfile()
		{
			ChatClient ann = LogIn(Ann, "ann-pass");
			ChatClient bob = LogIn(Bob, "bob-pass");
			try
			{
				TaskCompletionSource<NotificationItem> notified = new TaskCompletionSource<NotificationItem>();
				ann.Notifications.NewNotificationReceived += item => notified.TrySetResult(item);
				// annOfBob is Bob's Contact for Ann, so publishing on it writes on Ann's wall as
				// Bob.
				Contact annOfBob = bob.Contacts.Find(AnnID);
				TaskCompletionSource<bool> published = new TaskCompletionSource<bool>();
				annOfBob.PublishSucceeded += () => published.TrySetResult(true);
				annOfBob.PublishMessageAsync("Nice wall, Ann");

				Assert.True(Wait(published));
				// Ann's notification names the writer by Bob's display name.
				Assert.Equal("Bob Sample wrote on your wall.", Wait(notified).title_text);

				TaskCompletionSource<string> profile = new TaskCompletionSource<string>();
				annOfBob.ProfileAvailable += xml => profile.TrySetResult(xml);
				annOfBob.GetProfileAsync();
				// Elements are matched by local name, so the profile's XML namespace doesn't
				// matter.
				XElement post = XDocument.Parse(Wait(profile)).Descendants().First(e => e.Name.LocalName == "stream_post");
				Assert.Equal("Nice wall, Ann", post.Elements().First(e => e.Name.LocalName == "message").Value);
				// actor_id holds the poster, Bob, not the owner of the wall.
				Assert.Equal(BobID.ToString(), post.Elements().First(e => e.Name.LocalName == "actor_id").Value);

				TaskCompletionSource<bool> failed = new TaskCompletionSource<bool>();
				Contact stranger = bob.Contacts.Find(CyID);
				stranger.PublishFailed += () => failed.TrySetResult(true);
				stranger.PublishMessageAsync("Hi stranger");
				// Publishing on Cy's wall from Bob's client must raise PublishFailed.
				Assert.True(Wait(failed));
			}
			finally { ann.LogOut(); bob.LogOut(); }
		}

		[Fact]
		public void NotificationsListAndMarkAsRead()
		{
			ChatClient bob = LogIn(Bob, "bob-pass");
			ChatClient ann = LogIn(Ann, "ann-pass");
			try
			{
				TaskCompletionSource<bool> published = new TaskCompletionSource<bool>();
				Contact bobOfAnn = ann.Contacts.Find(BobID);
				bobOfAnn.PublishSucceeded += () => published.TrySetResult(true);
				bobOfAnn.PublishMessageAsync("Hello from Ann");
				Wait(published);

				List<NotificationItem> list = null;
				bob.Notifications.NotificationsUpdated += items => list = items;
				// NotificationsUpdated sets list, which is read at once, so Update must raise it
				// before returning.
				bob.Notifications.Update();
				NotificationItem newest = list.First();
				Assert.Equal("Ann Example wrote on your wall.", newest.title_text);
				// is_unread is a string: 1 for unread and 0 for read.
				Assert.Equal("1", newest.is_unread);

				bob.Notifications.MarkAllAsRead(list.ToArray());
				// The second Update replaces list, and every item of the fresh list must read 0.
				bob.Notifications.Update();
				Assert.All(list, item => Assert.Equal("0", item.is_unread));
			}
			finally { ann.LogOut(); bob.LogOut(); }
		}

		[Fact]
		public void StatusUpdateReachesFriendsAndTheNewsFeed()
		{
			ChatClient ann = LogIn(Ann, "ann-pass");
			ChatClient bob = LogIn(Bob, "bob-pass");
			try
			{
				// A GUID keeps the status unique, so an older post in the feed can't satisfy the
				// check.
				string status = "Testing ChatFlow " + System.Guid.NewGuid().ToString("N");
				TaskCompletionSource<bool> published = new TaskCompletionSource<bool>();
				ann.User.PublishSucceeded += () => published.TrySetResult(true);
				ann.User.PublishMessage(status);
				Assert.True(Wait(published));

				// An ended session refuses the post, and no success is shown.
				bool shown = false;
				// shown is read right after the call, so only a success raised before
				// PublishMessage returns would count.
				ann.User.PublishSucceeded += () => shown = true;
				string sessionKey = ann.User.SessionKey;
				// The real key is put back before the asserts so the logout in finally uses a
				// valid session.
				ann.User.SessionKey = "ended";
				ann.User.PublishMessage("Not posted");
				ann.User.SessionKey = sessionKey;
				Assert.False(shown);

				Contact annOfBob = bob.Contacts.Find(AnnID);
				// StatusMessage is read at once, so UpdateInformation fetches Ann's status before
				// returning.
				annOfBob.UpdateInformation();
				Assert.Equal(status, annOfBob.StatusMessage);

				// An action link keeps its quotes, and its post is reported like any other.
				bool posted = false;
				ann.User.PublishSucceeded += () => posted = true;
				ann.User.PublishAction("Try it", "Get \"ChatFlow\"", "http://product.example/download");
				Assert.True(posted);

				TaskCompletionSource<string> news = new TaskCompletionSource<string>();
				bob.NewsAvailable += xml => news.TrySetResult(xml);
				bob.GetNewsAsync();
				XDocument feed = XDocument.Parse(Wait(news));
				Assert.Contains(feed.Descendants().Where(e => e.Name.LocalName == "message"), e => e.Value == status);
				Assert.Contains(feed.Descendants().Where(e => e.Name.LocalName == "name"), e => e.Value == "Ann Example");
				Assert.Contains(feed.Descendants().Where(e => e.Name.LocalName == "text"), e => e.Value == "Get \"ChatFlow\"");
			}
			finally { ann.LogOut(); bob.LogOut(); }
		}

		[Fact]
		public void ChangedProfilePictureLandsInTheCache()
		{
			ChatClient ann = LogIn(Ann, "ann-pass");
			string file = Path.GetTempFileName();
			try
			{
				TaskCompletionSource<bool> changed = null;
				ann.User.ChangeProfilePictureSucceeded += () => changed.TrySetResult(true);
				for (byte width = 1; width <= 3; width++)
				{
					// Only the width byte changes from round to round, so each upload differs from
					// the last, and PicSquare must hold the newest bytes exactly.
					byte[] picture = new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a', width, 0, 1, 0, 0xFF, 0x3B };
					File.WriteAllBytes(file, picture);
					changed = new TaskCompletionSource<bool>();
					ann.User.ChangeProfilePictureAsync(file);

					Assert.True(Wait(changed));
					Assert.Equal(picture, File.ReadAllBytes(ann.User.PicSquare));
				}
			}
			finally { ann.LogOut(); File.Delete(file); }
		}

		[Fact]
		public void BecomingAFanBringsThePageIntoTheNewsFeed()
		{
			ChatClient bob = LogIn(Bob, "bob-pass");
			try
			{
				// Becoming a fan of the page with this ID must put a name element reading ChatFlow
				// into Bob's news feed.
				bob.User.BecomeFan(200001);
				TaskCompletionSource<string> news = new TaskCompletionSource<string>();
				bob.NewsAvailable += xml => news.TrySetResult(xml);
				bob.GetNewsAsync();
				Assert.Contains(XDocument.Parse(Wait(news)).Descendants().Where(e => e.Name.LocalName == "name"), e => e.Value == "ChatFlow");
			}
			finally { bob.LogOut(); }
		}
	}
}
