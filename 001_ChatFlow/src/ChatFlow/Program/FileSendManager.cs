/*
 * Uploads one file on a thread-pool thread and reports the link or a failure through events. Both
 * events are raised on that thread, so WPF handlers must marshal to the dispatcher. FileName is
 * set before the upload starts and can be read back through the sender of FileSent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ChatFlow
{
    /// <summary>
    /// Uploads a file to the file host; its link is then sent in the chat.
    /// </summary>
    internal class FileSendManager
    {
        public delegate void FileSentHandler(FileSendManager sender, string url);
        public delegate void FileFailedHandler();

        public event FileSentHandler FileSent;
        public event FileFailedHandler FileFailed;

        public string FileName { get; private set; }

        public void UploadAsync(string path, bool passwordProtect, string userName)
        {
            FileName = Path.GetFileName(path);
            ThreadPool.QueueUserWorkItem(state =>
            {
                string url = null;
                try
                {
                    WebClient client = new WebClient();
                    client.QueryString["password"] = passwordProtect ? "1" : "0";
                    client.QueryString["user"] = userName;
                    // The response body, decoded as UTF-8 and trimmed, is taken as the link, and
                    // any exception leaves url null.
                    url = Encoding.UTF8.GetString(client.UploadFile("http://file.uploads.example/upload", path)).Trim();
                }
                catch
                {
                }

                // Only an answer that starts with the host's address counts as success; anything
                // else, including an error page, raises FileFailed.
                if (url != null && url.StartsWith("http://file.uploads.example/"))
                {
                    if (FileSent != null)
                        FileSent(this, url);
                }
                else if (FileFailed != null)
                {
                    FileFailed();
                }
            });
        }
    }
}
