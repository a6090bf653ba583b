/*
 * Checks the ChatFlow program apart from the chat connection. The source tree is scanned so that
 * translation calls and emoticon names can be matched against the English file and the built-in
 * resources. The translation, contact, account and picture caches, the update check and the file
 * upload are each driven through their public calls. Several tests change shared static state such
 * as Settings.Values and the cache folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ChatFlow.Translation;
using FacebookChat;
using Xunit;

namespace ChatFlow.Tests
{
	public class ProgramTests
	{
		private static string Source
		{
			// Climbs five folders from the test output folder, for example from
			// tests/ChatFlow.Tests/bin/Debug/net48/ to the repository root, then goes into
			// 001_ChatFlow/src.
			get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../001_ChatFlow/src")); }
		}

		[Fact]
		public void EveryTranslationTheCodeAsksForIsInTheEnglishFile()
		{
			TranslationFile english;
			using (StreamReader reader = new StreamReader(Path.Combine(Source, "Languages", "English.xml")))
			{
				english = (TranslationFile)new XmlSerializer(typeof(TranslationFile)).Deserialize(reader);
			}
			// Group 1 is the first string argument, and group 2 is the second when there is one.
			// Calls whose first argument is not a string literal are not found.
			var calls = Directory.GetFiles(Source, "*.cs", SearchOption.AllDirectories)
				.SelectMany(file => Regex.Matches(File.ReadAllText(file), "Translate\\.T\\(\"(\\w+)\"(?:\\)|, *\"(\\w+)\")").Cast<Match>())
				.ToList();

			// With no matches, Assert.All would pass on an empty list.
			Assert.NotEmpty(calls);
			// A two-argument call needs an entry with that section and key. A one-argument call
			// needs the key in any section.
			Assert.All(calls, call => Assert.Contains(english.Strings, entry => call.Groups[2].Success
				? entry[0] == call.Groups[1].Value && entry[1] == call.Groups[2].Value
				: entry[1] == call.Groups[1].Value));
		}

		[Fact]
		public void EveryEmoticonIsBuiltIntoTheProgram()
		{
			List<string> resources = new List<string>();
			// WPF stores compiled resources under lowercase paths, so the names taken from the
			// source are lowercased before the lookup.
			using (ResourceReader reader = new ResourceReader(typeof(Settings).Assembly.GetManifestResourceStream("ChatFlow.g.resources")))
			{
				foreach (DictionaryEntry entry in reader) { resources.Add((string)entry.Key); }
			}
			var names = Regex.Matches(File.ReadAllText(Path.Combine(Source, "ChatFlow", "MessageFormatting.cs")), "\"(\\w+\\.(?:png|gif))\"").Cast<Match>().ToList();

			Assert.NotEmpty(names);
			Assert.All(names, name => Assert.Contains("emoticons/" + name.Groups[1].Value.ToLowerInvariant(), resources));
		}

		[Fact]
		public void TranslationsFallBackAndFormat()
		{
			// A language with no file makes every lookup fall back to the English text.
			TranslationManager.Language = "Missing language";

			Assert.Equal("Welcome back!", Translate.T("Main", "WB"));
			Assert.Equal("Clear conversation", Translate.T("ClearConv"));
			// An unknown key comes back as the key itself.
			Assert.Equal("NoSuchKey", Translate.T("Main", "NoSuchKey"));
			Assert.Equal("Welcome back, Ann!", string.Format(Translate.T("Main", "WBFormat"), "Ann"));
			// With true, the two characters backslash and n become a real line break. Without it,
			// they stay as they are.
			Assert.Contains(Environment.NewLine, Translate.T("Main", "ChangePPFailed", true));
			Assert.Contains("\\n", Translate.T("Main", "ChangePPFailed"));
			Assert.Equal("English (US)", TranslationManager.GetName(Path.Combine(TranslationManager.Path, "English.xml")));
		}

		[Fact]
		public void ContactCacheKeepsStarsAndCountsPerUser()
		{
			// A random user ID keeps this run's contacts file apart from other runs.
			long user = new Random().Next(1000000, 2000000);
			ContactCache cache = new ContactCache(user);
			cache.Find(42).Star = true;
			cache.Find(42).RecvMessages = 3;
			cache.Save();

			ContactCacheData again = new ContactCache(user).Find(42);
			File.Delete(Path.Combine(Cache.Path, user + ".contacts.xml"));

			Assert.True(again.Star);
			Assert.Equal(3, again.RecvMessages);
			// Stars are kept per user: the next ID has its own file and no star.
			Assert.False(new ContactCache(user + 1).Find(42).Star);
		}

		[Fact]
		public void RememberedAccountsAreFoundCreatedAndForgotten()
		{
			int changes = 0;
			ParameterlessEventHandler changed = () => changes++;
			UserDataCache.UserDataCacheChanged += changed;
			try
			{
				Assert.Null(UserDataCache.Find("new@example.com", false));
				UserDataCache created = UserDataCache.Find("new@example.com", true);
				Assert.Same(created, UserDataCache.Find("NEW@example.com", false));
				Assert.True(created.HasPostInstall);

				UserDataCache.Remove(created);
				Assert.Null(UserDataCache.Find("new@example.com", false));
				// Two changes in all are expected across the create, the lookups and the remove.
				Assert.Equal(2, changes);
			}
			finally { UserDataCache.UserDataCacheChanged -= changed; }
		}

		[Fact]
		public void PictureCacheIsClearedOnlyWhenDue()
		{
			string picture = Path.Combine(Cache.Path, "cache-test.jpg");
			File.WriteAllText(picture, "x");
			// CacheClear counts days. One day since the last clear is under 5, so the picture
			// stays. Six days is over 5, so the folder is cleared and LastCacheClear moves to now.
			Settings.Values.CacheClear = 5;
			Settings.Values.LastCacheClear = DateTime.Now.AddDays(-1);
			Cache.ClearIfDue();
			Assert.True(File.Exists(picture));

			Settings.Values.LastCacheClear = DateTime.Now.AddDays(-6);
			Cache.ClearIfDue();
			Assert.False(File.Exists(picture));
			Assert.True(Settings.Values.LastCacheClear > DateTime.Now.AddMinutes(-1));
		}

		[Fact]
		public void UpdateCheckFindsTheNewerVersion()
		{
			// TrySetResult ignores a second event instead of throwing, and Wait allows 15 seconds.
			TaskCompletionSource<string> update = new TaskCompletionSource<string>();
			Updates.UpdateAvailableHandler found = url => update.TrySetResult(url);
			Updates.UpdateAvailable += found;
			try
			{
				Settings.Values.CheckForUpdates = true;
				Updates.Check();
				Assert.True(update.Task.Wait(15000));
				Assert.Equal("http://product.example/download", update.Task.Result);
			}
			finally { Updates.UpdateAvailable -= found; }
		}

		[Fact]
		public void FileUploadGivesAProtectedLink()
		{
			// A space and non-ASCII characters in the name check that FileName keeps the name
			// unchanged through the upload.
			string file = Path.Combine(Path.GetTempPath(), "holiday notes 日本.txt");
			File.WriteAllText(file, "sun and sea\r\n");
			FileSendManager manager = new FileSendManager();
			TaskCompletionSource<string> sent = new TaskCompletionSource<string>();
			manager.FileSent += (sender, url) => sent.TrySetResult(url);
			manager.FileFailed += () => sent.TrySetResult(null);
			manager.UploadAsync(file, true, "Ann Example");

			Assert.True(sent.Task.Wait(15000));
			string link = sent.Task.Result;
			Assert.StartsWith("http://file.uploads.example/", link);
			Assert.Contains("?key=", link);
			Assert.Equal("holiday notes 日本.txt", manager.FileName);
			// Downloading the link must return the exact file text, line break included.
			Assert.Equal("sun and sea\r\n", new System.Net.WebClient().DownloadString(link));
		}
	}
}
