/*
 * Turns a news feed XML document into display items. Parse reads the posts and profiles children
 * of the first node using the root's default namespace, builds one NewsFeedItem per stream_post
 * and one NewsFeedProfile per profile, and then links them by matching ids. The display properties
 * (visibility flags, count texts, actor image and name) are computed from LikeCount, CommentCount
 * and these links, so linking must finish before they are read. Any exception in Parse makes it
 * return null instead of a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows;

namespace FacebookChat
{
	public class NewsFeedItem
	{
		public NewsFeedProfile TargetProfile { get; set; }
		public NewsFeedProfile ActorProfile;
		public NewsFeedProfile Profile;

		public Visibility TargetVisibility
		{
			// Visible only when FillPostsWithProfile found a profile whose ID equals TargetID.
			get { return TargetProfile != null ? Visibility.Visible : Visibility.Collapsed; }
		}

		public Visibility LikesVisibility
		{
			get { return LikeCount != 0 ? Visibility.Visible : Visibility.Collapsed; }
		}

		public string LikesText
		{
			get
			{
				// For example, 1 gives "1 person likes this" and 3 gives "3 people like this"; 0
				// would read "0 people like this", but LikesVisibility hides it then.
				if (LikeCount == 1)
					return "1 person likes this";
				return LikeCount + " people like this";
			}
		}

		public Visibility CommentsVisibility
		{
			get { return CommentCount != 0 ? Visibility.Visible : Visibility.Collapsed; }
		}

		public string CommentsText
		{
			get
			{
				if (CommentCount == 1)
					return "1 comment";
				return CommentCount + " comments";

			}
		}

		public string ActorImage
		{
			// Prefers the actor's profile and falls back to the profile matched by source_id; if
			// neither was linked, reading this throws.
			get { return (ActorProfile ?? Profile).PicSquare; }
		}

		public string ActorName
		{
			get { return (ActorProfile ?? Profile).Name; }
		}

		public string TargetName
		{
			// Empty when no target profile was linked, so bindings never get null.
			get { return TargetProfile != null? TargetProfile.Name : string.Empty; }
		}

		public Visibility AttachmentVisibility { get; set; }

		public string AttachmentName { get; set; }

		public string AttachmentCaption { get; set; }

		public string AttachmentImage1 { get; set; }

		public string AttachmentImage2 { get; set; }

		public string AttachmentImage3 { get; set; }

		public string Text { get; set; }
		public string PermaLink { get; set; }
		public int LikeCount { get; set; }
		public int CommentCount { get; set; }
		public long ActorID { get; set; }
		public long TargetID { get; set; }
		public long ID { get; set; }

		public static List<NewsFeedItem> Parse(string xml)
		{
			try
			{
				XDocument doc = XDocument.Parse(xml);
				XNamespace ns = doc.Root.GetDefaultNamespace();

				// A missing posts or profiles element yields null here, and each deserializer
				// turns that into an empty list.
				List<NewsFeedItem> list = DeserializePostItems(ns, ((XElement)doc.FirstNode).Element(ns + "posts"));
				List<NewsFeedProfile> profiles = DeserializeProfileList(ns, ((XElement)doc.FirstNode).Element(ns + "profiles"));

				FillPostsWithProfile(list, profiles);

				return list;
			}
			catch
			{
				return null;
			}
		}

		private static List<NewsFeedItem> DeserializePostItems(XNamespace ns, XContainer root)
		{
			List<NewsFeedItem> list = new List<NewsFeedItem>();

			if (ns == null || root == null)
				return list;

			try
			{
				// The query runs inside AddRange, so an exception from one post is swallowed and
				// ends the loop, and later posts are dropped.
				list.AddRange(from child in root.Elements(ns + "stream_post")
							  select DeserializePostData(ns, child));
			}
			catch
			{
			}

			return list;
		}

		private static NewsFeedItem DeserializePostData(XNamespace ns, XElement elt)
		{
			NewsFeedItem post = new NewsFeedItem();

			post.Text = Serialization.SafeGetElementValue(elt, ns + "message");
			// source_id is required; a missing or non-numeric value throws, which
			// DeserializePostItems catches.
			post.ID = long.Parse(Serialization.SafeGetElementValue(elt, ns + "source_id"));

			XElement attachment = elt.Element(ns + "attachment");
			post.AttachmentVisibility = Visibility.Collapsed;

			if (attachment != null)
			{
				// Only attachments with more than one child element are read; otherwise the
				// attachment stays collapsed.
				if (attachment.Elements().Count() > 1)
				{
        			post.AttachmentName = Serialization.SafeGetElementValue(attachment, true, ns + "name");

					if (!string.IsNullOrEmpty(post.AttachmentName))
						post.AttachmentCaption = Serialization.SafeGetElementValue(attachment, true, ns + "caption");

					XElement media = attachment.Element(ns + "media");

					if (media != null)
					{
						// Counts media items so the first three stream_media entries fill image
						// slots 1, 2 and 3; any further entries are ignored.
						int item = 1;

						foreach (XElement mediaItem in media.Elements(ns + "stream_media"))
						{
							if (item == 1)
							{
								post.AttachmentImage1 = Serialization.SafeGetElementValue(mediaItem, true, ns + "src");
							}
							else if (item == 2)
							{
								post.AttachmentImage2 = Serialization.SafeGetElementValue(mediaItem, true, ns + "src");
							}
							else if (item == 3)
							{
								post.AttachmentImage3 = Serialization.SafeGetElementValue(mediaItem, true, ns + "src");
							}
							item++;
						}
					}

					// The attachment is shown only if it has a name or at least a first image.
					if (!string.IsNullOrEmpty(post.AttachmentName) || !string.IsNullOrEmpty(post.AttachmentImage1) )
					{
						post.AttachmentVisibility = Visibility.Visible;
					}
				}
			}

			// target_id and actor_id are optional; when absent, the ids stay 0.
			if (!string.IsNullOrEmpty(Serialization.SafeGetElementValue(elt, ns + "target_id")))
			{
				post.TargetID = long.Parse(Serialization.SafeGetElementValue(elt, ns + "target_id"));
			}

			if (!string.IsNullOrEmpty(Serialization.SafeGetElementValue(elt, ns + "actor_id")))
			{
				post.ActorID = long.Parse(Serialization.SafeGetElementValue(elt, ns + "actor_id"));
			}

			XElement likes = elt.Element(ns + "likes");

			if (likes != null)
			{
				// The count is read only when a likes element exists; a null result becomes 0.
				post.LikeCount = Serialization.SafeGetElementInt32(likes, ns + "count") ?? 0;
			}

			XElement comments = elt.Element(ns + "comments");

			post.CommentCount = Serialization.SafeGetElementInt32(comments, ns + "count") ?? 0;

			post.PermaLink = Serialization.SafeGetElementValue(elt, true, ns + "permalink");

			return post;
		}

		private static NewsFeedProfile DeserializeProfile(XNamespace ns, XElement elt)
		{
			return new NewsFeedProfile
			{
				ID = long.Parse(Serialization.SafeGetElementValue(elt, ns + "id")),
				Url = Serialization.SafeGetElementValue(elt, ns + "url"),
				Name = Serialization.SafeGetElementValue(elt, ns + "name"),
				PicSquare = Serialization.SafeGetElementValue(elt, ns + "pic_square"),
				Type = Serialization.SafeGetElementValue(elt, ns + "user")
			};
		}

		private static List<NewsFeedProfile> DeserializeProfileList(XNamespace ns, XElement elt)
		{
			if (ns == null || elt == null)
				return new List<NewsFeedProfile>();

			try
			{
				// The List constructor enumerates inside the try, so one profile with a bad id
				// discards every profile.
				return new List<NewsFeedProfile>(elt.Elements(ns + "profile")
					.Select(profile => DeserializeProfile(ns, profile)));
			}
			catch
			{
				return new List<NewsFeedProfile>();
			}
		}

		private static void FillPostsWithProfile(List<NewsFeedItem> newsFeedItems, List<NewsFeedProfile> newsFeedProfiles)
		{
			// Compares every post with every profile; the three checks are independent, so one
			// profile can fill several slots, and a later match overwrites an earlier one.
			foreach (NewsFeedItem post in newsFeedItems)
			{
				foreach (NewsFeedProfile profile in newsFeedProfiles)
				{
					if (post.ID == profile.ID)
						post.Profile = profile;

					if (post.ActorID == profile.ID)
						post.ActorProfile = profile;

					if (post.TargetID == profile.ID)
						post.TargetProfile = profile;
				}
			}
		}
	}
}
