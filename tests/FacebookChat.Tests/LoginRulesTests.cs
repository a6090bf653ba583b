/*
 * Checks the login helpers without Facebook. A local HttpListener sends Set-Cookie headers for
 * CookieHandler to read, and a stored session is written and read back. The parsers for the login
 * URL, page HTML, signed REST data and notification XML are fed fixed text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FacebookChat.Internal;
using Xunit;

namespace FacebookChat.Tests
{
	public class LoginRulesTests
	{
		[Fact]
		public void CookiesKeepExpiresWithItsCommaAndDropDeleted()
		{
			CookieHandler cookies = new CookieHandler();
			// datr starts as old so that the deleting header below can be seen to replace it.
			cookies.Add("datr", "old");
			using (HttpListener listener = new HttpListener())
			{
				int port = new Random().Next(20000, 40000);
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				// The listener answers one request with six Set-Cookie headers and then closes.
				Task serve = Task.Run(() =>
				{
					HttpListenerContext context = listener.GetContext();
					// The date in expires holds a comma, which must not split this cookie in two.
					context.Response.Headers.Add("Set-Cookie", "c_user=100001; expires=Thu, 01-Jan-2037 00:00:01 GMT; path=/; domain=.facebook.com");
					// An expiry in the past leaves datr as an empty string rather than old.
					context.Response.Headers.Add("Set-Cookie", "datr=deleted; expires=Thu, 01-Jan-1970 00:00:01 GMT; path=/");
					context.Response.Headers.Add("Set-Cookie", "locale=en_GB; Expires=Thu, 01-Jan-2037 00:00:01 GMT; path=/");
					context.Response.Headers.Add("Set-Cookie", "presence=");
					context.Response.Headers.Add("Set-Cookie", "lu=Tg7; path=/");
					// The value holds = signs, so only the first = separates the name from the
					// value.
					context.Response.Headers.Add("Set-Cookie", "sb=YWJjZA==; path=/");
					context.Response.Close();
				});
				HttpWebRequest request = HttpExtensions.CreateRequest("http://127.0.0.1:" + port + "/", cookies);
				// With no proxy, the request goes straight to the loopback listener.
				request.Proxy = null;
				HttpExtensions.Response(request, cookies).Close();
				serve.Wait();
			}

			Assert.Equal(100001, cookies.GetLong("c_user"));
			Assert.Equal("en_GB", cookies["locale"]);
			Assert.Equal("Tg7", cookies["lu"]);
			Assert.Equal("YWJjZA==", cookies["sb"]);
			Assert.Equal(string.Empty, cookies["datr"]);
		}

		[Fact]
		public void StoredSessionReadsBackOnlyUnderThePassword()
		{
			// A unique address gives this test its own session file, which is deleted after the
			// reads.
			string email = "store" + Guid.NewGuid().ToString("N") + "@example.com";
			User user = new ChatClient(email, "secret pw", ContactStatus.Online).User;
			user.PostFormId = "a1b2c3";
			user.SessionKey = "2.key-100001";
			user.Secret = "s3cr3t";
			CookieHandler cookies = new CookieHandler();
			cookies.Add("c_user", "100001");
			cookies.Store(user);

			User again = new ChatClient(email, "secret pw", ContactStatus.Online).User;
			// Building a CookieHandler from a User reads the stored file back and fills that
			// user's PostFormId, SessionKey and Secret.
			CookieHandler restored = new CookieHandler(again);
			User wrong = new ChatClient(email, "other pw", ContactStatus.Online).User;
			// The same address with another password must not read the store, so FromCache is
			// false.
			CookieHandler refused = new CookieHandler(wrong);
			File.Delete(ChatFlowCache.GetPath(email + ".cookies"));

			Assert.True(restored.FromCache);
			Assert.Equal("100001", restored["c_user"]);
			Assert.Equal("a1b2c3", again.PostFormId);
			Assert.Equal("2.key-100001", again.SessionKey);
			Assert.Equal("s3cr3t", again.Secret);
			Assert.False(refused.FromCache);
		}

		[Fact]
		public void SessionKeyAndSecretComeFromTheLoginURL()
		{
			User user = new ChatClient("a@example.com", "pw", ContactStatus.Online).User;
			// The session JSON is escaped as one query value of the login-success address.
			string session = Uri.EscapeDataString("{\"session_key\":\"2.abc-100001\",\"uid\":100001,\"secret\":\"f00d\",\"expires\":0}");

			// An address without a session value returns false.
			Assert.False(HttpExtensions.TryLoadKeyAndSecretFromURL("http://www.facebook.com/connect/prompt_permissions.php?api_key=1", user));
			Assert.True(HttpExtensions.TryLoadKeyAndSecretFromURL("http://www.facebook.com/connect/login_success.html?session=" + session, user));
			Assert.Equal("2.abc-100001", user.SessionKey);
			Assert.Equal("f00d", user.Secret);
		}

		[Fact]
		public void PagesGivePostFormIdAndMetaRefresh()
		{
			string page = "<html><head><meta http-equiv=\"refresh\" content=\"0; URL=http://www.facebook.com/next.php?a=1&amp;b=2\" /></head>"
				+ "<form><input type=\"hidden\" name=\"post_form_id\" value=\"9f8e7d\" autocomplete=\"off\" /></form></html>";

			Assert.Equal("9f8e7d", HttpExtensions.ExtractPostFormID(page));
			// The &amp; in the refresh address is decoded to &.
			Assert.Equal("http://www.facebook.com/next.php?a=1&b=2", HttpExtensions.MetaRedirectURL(page));
			// Pages without the meta tag or the form field give null.
			Assert.Null(HttpExtensions.MetaRedirectURL("<html></html>"));
			Assert.Null(HttpExtensions.ExtractPostFormID("<html></html>"));
		}

		[Fact]
		public void RestCallsAreSignedOverSortedParameters()
		{
			// Parameters are sorted by name. sig is the lowercase hex MD5 of each unescaped
			// name=value joined with nothing, followed by the secret. The body escapes values
			// (space as +, & as %26) and adds sig last. Here the order is include_read, message,
			// method, v, and true becomes the text true.
			string data = HttpExtensions.GenerateAPIPostData("sec", new PostData[] {
				new PostData("v", "1.0"), new PostData("method", "stream.publish"), new PostData("message", "hi & bye"), new PostData("include_read", true) });

			string expected;
			using (MD5 md5 = MD5.Create())
			{
				expected = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes("include_read=truemessage=hi & byemethod=stream.publishv=1.0sec")).Select(b => b.ToString("x2")));
			}
			Assert.Equal("include_read=true&message=hi+%26+bye&method=stream.publish&v=1.0&sig=" + expected, data);
		}

		[Fact]
		public void NotificationsAreReadFromTheGetListAnswer()
		{
			// The title holds an escaped link that Parse strips to plain text. The second item has
			// no href or app_icon_url, and the items keep document order.
			string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><notifications_getList_response xmlns=\"http://api.facebook.com/1.0/\"><notifications list=\"true\">"
				+ "<notification><notification_id>41</notification_id><title_text>&lt;a href=\"x\"&gt;Ann&lt;/a&gt; wrote on your wall.</title_text><is_unread>1</is_unread><href>http://www.facebook.com/profile.php?id=1</href><app_icon_url>http://static/icon.gif</app_icon_url></notification>"
				+ "<notification><notification_id>40</notification_id><title_text>Old</title_text><is_unread>0</is_unread></notification>"
				+ "</notifications></notifications_getList_response>";

			var items = NotificationItem.Parse(xml);

			Assert.Equal(2, items.Count);
			Assert.Equal(41, items[0].notification_id);
			Assert.Equal("Ann wrote on your wall.", items[0].title_text);
			Assert.Equal("1", items[0].is_unread);
			Assert.Equal("http://static/icon.gif", items[0].app_icon_url);
			Assert.Equal("0", items[1].is_unread);
		}
	}
}
