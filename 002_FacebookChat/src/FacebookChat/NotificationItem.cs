/*
 * Turns a Notifications.getList XML answer into a list of NotificationItem objects, one for each
 * notification element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FacebookChat
{
	public class NotificationItem
	{
		public long notification_id { get; set; }
		public string title_text { get; set; }
		public string is_unread { get; set; }
		public string href { get; set; }
		public string app_icon_url { get; set; }

		/// <summary>
		/// Reads the notifications of a Notifications.getList answer.
		/// </summary>
		public static List<NotificationItem> Parse(string xml)
		{
			XDocument doc = XDocument.Parse(xml);
			// Element names are qualified with the root's default namespace, so the lookups match
			// whether or not the answer declares one.
			XNamespace ns = doc.Root.GetDefaultNamespace();
			// Descendants finds notification elements at any depth, and an answer with none gives
			// an empty list.
			return doc.Descendants(ns + "notification").Select(elt => new NotificationItem
			{
				notification_id = Serialization.SafeGetElementValueLong(elt, ns + "notification_id"),
				title_text = Serialization.SafeGetElementValue(elt, true, ns + "title_text"),
				is_unread = Serialization.SafeGetElementValue(elt, ns + "is_unread"),
				href = Serialization.SafeGetElementValue(elt, ns + "href"),
				app_icon_url = Serialization.SafeGetElementValue(elt, ns + "app_icon_url")
			}).ToList();
		}
	}
}
