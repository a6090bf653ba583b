/*
 * Serializable container for a translation: its name, author, two version numbers and its strings
 * held as a list of string lists.
 */
using System.Collections.Generic;

namespace ChatFlow.Translation
{
	[System.SerializableAttribute()]
	public class TranslationFile
	{
		#region serialization logic

		public string TranslationName = "English (US)";
		public string TranslationAuthor = "Alex Sample";

		public int TranslationVersion = 1;
		public int PersonalVersion = 1;

		public List<List<string>> Strings = new List<List<string>>();

		#endregion
	}
}
