/*
 * Test helpers that log a ChatClient in and block on asynchronous outcomes with timeouts. LogIn
 * wraps TryLogIn and asserts the final progress is Done. TryLogIn subscribes to LogInProgress
 * before calling Login, so the first final report completes a TaskCompletionSource. Wait and Until
 * give up after 15 seconds and fail the test.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FacebookChat.Internal;
using Xunit;

namespace FacebookChat.Tests
{
	/// <summary>
	/// Logs in through the stand-in servers (stubs/server.py, reached through http_proxy) as the program does.
	/// </summary>
	internal static class StandIn
	{
		public const string Ann = "ann@example.com", Bob = "bob@example.com", Cy = "cy@example.com";
		public const long AnnID = 100001, BobID = 100002, CyID = 100003;

		public static ChatClient LogIn(string email, string password, bool fromStore = false, ContactStatus status = ContactStatus.Online)
		{
			ELogInProgress progress;
			ChatClient client = TryLogIn(email, password, fromStore, out progress, status);
			Assert.Equal(ELogInProgress.Done, progress);
			return client;
		}

		public static ChatClient TryLogIn(string email, string password, bool fromStore, out ELogInProgress progress, ContactStatus status = ContactStatus.Online)
		{
			// Unless a stored session is wanted, removes this email's cookie file so login starts
			// fresh.
			if (!fromStore) { File.Delete(ChatFlowCache.GetPath(email + ".cookies")); }
			ChatClient client = new ChatClient(email, password, status);
			TaskCompletionSource<ELogInProgress> result = new TaskCompletionSource<ELogInProgress>();
			// Interim LoggingIn reports are ignored; TrySetResult keeps only the first final
			// report, so later reports don't throw.
			client.LogInProgress += (p, errors) => { if (p != ELogInProgress.LoggingIn) { result.TrySetResult(p); } };
			client.Login();
			// Fails the test if no final report arrives within 30 seconds.
			Assert.True(result.Task.Wait(30000), "log in did not finish");
			progress = result.Task.Result;
			return client;
		}

		/// <summary>
		/// Waits until an event handler sets the result.
		/// </summary>
		public static T Wait<T>(TaskCompletionSource<T> result)
		{
			Assert.True(result.Task.Wait(15000), "the event did not come");
			return result.Task.Result;
		}

		public static void Until(Func<bool> condition)
		{
			// Polls every 100 ms, checking the condition before the deadline, so a condition that
			// comes true at the last poll still passes.
			DateTime end = DateTime.Now.AddSeconds(15);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "the condition did not come true");
				Thread.Sleep(100);
			}
		}
	}
}
