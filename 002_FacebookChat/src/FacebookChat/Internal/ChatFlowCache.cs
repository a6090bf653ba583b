using System;
using System.IO;

namespace FacebookChat.Internal
{
	/// <summary>
	/// The ChatFlow cache folder (the program's Cache.Path): stored sessions and pictures.
	/// </summary>
	public static class ChatFlowCache
	{
		public static string GetPath(string fileName)
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ChatFlow");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, fileName);
		}
	}
}
