/*
 * Holds one profile's id, link, name, picture and type for feed display.
 */
using System;

namespace FacebookChat
{
    public class NewsFeedProfile
    {
		public string PicSquare { get; set; }

		internal long ID;
		public string Url;
		public string Name;
		public string Type;
    }
}
