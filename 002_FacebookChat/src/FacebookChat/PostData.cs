/*
 * Builds form-post fields, each a name with either a text value or a file, and joins an array of
 * them into one multipart/form-data body, writing the parts in array order.
 */
using System;
using System.IO;
using System.Text;

namespace FacebookChat
{
	/// <summary>
	/// One named value of a form post.
	/// </summary>
	public class PostData
	{
		/// <summary>
		/// Each part opens with two dashes and this string, and the body ends with it plus two more
		/// dashes, so it must not occur inside any value or file.
		/// </summary>
		internal const string Boundary = "----ChatFlowFormBoundary7MA4YWxkTrZu0gW";

		public string Name { get; private set; }
		public string Value { get; private set; }
		public FileInfo File { get; private set; }

		/// <summary>
		/// A null value is stored as empty, so GenerateMultiFormData can encode every text value.
		/// </summary>
		public PostData(string name, string value) { Name = name; Value = value ?? string.Empty; }
		public PostData(string name, bool value) : this(name, value ? "true" : "false") { }
		public PostData(string name, long value) : this(name, value.ToString()) { }
		public PostData(string name, FileInfo file) : this(name, file.Name) { File = file; }

		/// <summary>
		/// Builds a multipart/form-data body (as a Latin-1 string, so file bytes pass unchanged).
		/// </summary>
		public static string GenerateMultiFormData(PostData[] items)
		{
			Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
			StringBuilder sb = new StringBuilder();
			foreach (PostData item in items)
			{
				sb.Append("--" + Boundary + "\r\n");
				if (item.File == null)
				{
					sb.Append("Content-Disposition: form-data; name=\"" + item.Name + "\"\r\n\r\n");
					// Each UTF-8 byte becomes one Latin-1 char: é turns into the two chars for C3
					// A9, and encoding the string back as Latin-1 restores those exact bytes.
					sb.Append(latin1.GetString(Encoding.UTF8.GetBytes(item.Value)));
				}
				else
				{
					sb.Append("Content-Disposition: form-data; name=\"" + item.Name + "\"; filename=\"" + item.Value + "\"\r\n");
					sb.Append("Content-Type: image/jpeg\r\n\r\n");
					sb.Append(latin1.GetString(System.IO.File.ReadAllBytes(item.File.FullName)));
				}
				sb.Append("\r\n");
			}
			sb.Append("--" + Boundary + "--\r\n");
			return sb.ToString();
		}
	}
}
