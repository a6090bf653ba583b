/*
 * Builds HttpWebRequests that send the client's cookies, use a fixed browser user agent and
 * 30-second timeouts, and leave redirects to the caller. Every response, including error statuses,
 * passes through CookieHandler.Parse, so cookies set by the server are kept for the next request.
 * The remaining helpers sign REST calls with MD5 and pull a redirect address, a session, a
 * post_form_id or plain text out of a page.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using FacebookChat.Json;

namespace FacebookChat
{
	/// <summary>
	/// Requests that carry the client's cookies, do not follow redirects, and hand every response to the cookies.
	/// </summary>
	internal static class HttpExtensions
	{
		private const string UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 6.1; en-US) AppleWebKit/533.4 (KHTML, like Gecko) Chrome/5.0.375.99 Safari/533.4";

		public static HttpWebRequest CreateRequest(string uri, CookieHandler cookies)
		{
			return CreateRequest(uri, cookies, 30000);
		}

		public static HttpWebRequest CreateRequest(string uri, CookieHandler cookies, int timeout)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			// With redirects off, the caller sees each 3xx response, and the cookies it sets go
			// through Parse.
			request.AllowAutoRedirect = false;
			// The single value covers both waiting for the response and reading or writing the
			// streams; the default is 30000 ms.
			request.Timeout = timeout;
			request.ReadWriteTimeout = timeout;
			request.UserAgent = UserAgent;
			request.Headers["Cookie"] = cookies.ToString();
			return request;
		}

		/// <summary>
		/// A POST of form data; a body made by PostData.GenerateMultiFormData goes as multipart.
		/// </summary>
		public static HttpWebRequest CreateRequestWithPost(string uri, string data, CookieHandler cookies)
		{
			HttpWebRequest request = CreateRequest(uri, cookies);
			request.Method = "POST";
			byte[] body;
			// A body is treated as multipart only when it starts with "--" and the boundary.
			// ISO-8859-1 turns each character into one byte.
			if (data.StartsWith("--" + PostData.Boundary))
			{
				request.ContentType = "multipart/form-data; boundary=" + PostData.Boundary;
				body = Encoding.GetEncoding("ISO-8859-1").GetBytes(data);
			}
			else
			{
				request.ContentType = "application/x-www-form-urlencoded";
				body = Encoding.UTF8.GetBytes(data);
			}
			// Set from the encoded byte count, not the string length; "€" is three UTF-8 bytes.
			request.ContentLength = body.Length;
			using (Stream stream = request.GetRequestStream())
			{
				stream.Write(body, 0, body.Length);
			}
			return request;
		}

		public static HttpWebResponse Response(HttpWebRequest request, CookieHandler cookies)
		{
			// The response is returned open, and the caller must dispose it, as CachePicture does.
			HttpWebResponse response = GetResponse(request);
			cookies.Parse(response);
			return response;
		}

		public static string ResponseString(HttpWebRequest request, CookieHandler cookies)
		{
			return ResponseString(GetResponse(request), cookies);
		}

		/// <summary>
		/// The response, also for an HTTP error status.
		/// </summary>
		private static HttpWebResponse GetResponse(HttpWebRequest request)
		{
			try
			{
				return (HttpWebResponse)request.GetResponse();
			}
			catch (WebException ex)
			{
				// An HTTP error such as 404 or 500 is returned like a normal response. A failure
				// with no response, such as a timeout or a DNS error, is rethrown.
				HttpWebResponse response = ex.Response as HttpWebResponse;
				if (response == null) { throw; }
				return response;
			}
		}

		public static string ResponseString(HttpWebResponse response, CookieHandler cookies)
		{
			cookies.Parse(response);
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				string text = reader.ReadToEnd();
				// Closes the response, which frees the connection for later requests.
				response.Close();
				return text;
			}
		}

		public static JsonParser ResponseJson(HttpWebRequest request, CookieHandler cookies)
		{
			return new JsonParser(ResponseString(request, cookies));
		}

		/// <summary>
		/// The form data of a REST call, signed with the session secret.
		/// </summary>
		public static string GenerateAPIPostData(string secret, PostData[] items)
		{
			// Parameters are sorted ordinally. The signature joins name=value pairs unencoded, in
			// that order, and appends the secret; its MD5 in lowercase hex goes last as sig. For
			// example, method=stream.get and v=1.0 sign "method=stream.getv=1.0" followed by the
			// secret and send "method=stream.get&v=1.0&sig=…", with values URL-encoded in the
			// body.
			PostData[] sorted = items.OrderBy(item => item.Name, StringComparer.Ordinal).ToArray();
			StringBuilder signature = new StringBuilder();
			StringBuilder data = new StringBuilder();
			foreach (PostData item in sorted)
			{
				signature.Append(item.Name + "=" + item.Value);
				data.Append(item.Name + "=" + HttpUtility.UrlEncode(item.Value) + "&");
			}
			signature.Append(secret);

			using (MD5 md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(signature.ToString()));
				data.Append("sig=" + string.Concat(hash.Select(b => b.ToString("x2")).ToArray()));
			}
			return data.ToString();
		}

		/// <summary>
		/// The address of a page's meta refresh, or null.
		/// </summary>
		public static string MetaRedirectURL(string html)
		{
			// Takes the text after url= up to a quote or a '>'; content="0;
			// url=/home.php?a=1&amp;b=2" gives "/home.php?a=1&b=2" after decoding.
			Match match = Regex.Match(html ?? string.Empty, "<meta[^>]+http-equiv=[\"']?refresh[\"']?[^>]*content=[\"']?\\d*;\\s*url=([^\"'>]+)", RegexOptions.IgnoreCase);
			return match.Success ? HttpUtility.HtmlDecode(match.Groups[1].Value) : null;
		}

		/// <summary>
		/// Reads the session key and secret from the session that a login URL carries.
		/// </summary>
		public static bool TryLoadKeyAndSecretFromURL(string url, User user)
		{
			// Decodes the URL, takes the text from "session=" through the first '}', and parses it
			// as JSON. When session_key or secret is missing, it returns false and leaves the user
			// unchanged.
			if (string.IsNullOrEmpty(url)) { return false; }
			string decoded = HttpUtility.UrlDecode(url);
			int index = decoded.IndexOf("session=", StringComparison.Ordinal);
			if (index == -1) { return false; }
			string session = decoded.Substring(index + "session=".Length);
			if (session.IndexOf('}') == -1) { return false; }
			session = session.Substring(0, session.IndexOf('}') + 1);

			JsonParser json = new JsonParser(session);
			string key = JsonParser.GetString(json.Items, "session_key");
			string secret = JsonParser.GetString(json.Items, "secret");
			if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret)) { return false; }
			user.SessionKey = key;
			user.Secret = secret;
			return true;
		}

		public static string ExtractPostFormID(string html)
		{
			// Only a value made of word characters matches; otherwise the result is null.
			Match match = Regex.Match(html ?? string.Empty, "name=\"post_form_id\" value=\"(\\w+)\"");
			return match.Success ? match.Groups[1].Value : null;
		}

		/// <summary>
		/// Plain text of a piece of HTML.
		/// </summary>
		public static string CleanHtml(string html)
		{
			// Removes tags without crossing '>' and then decodes entities, so "<b>a &amp; b</b>"
			// gives "a & b".
			return HttpUtility.HtmlDecode(Regex.Replace(html ?? string.Empty, "<.*?>", string.Empty));
		}
	}
}
