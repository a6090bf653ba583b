/*
 * Gathers error details into plain-text reports and posts them over HTTP. The ErrorMessages
 * overload builds a short report and hands it to a thread-pool worker, so the caller does not wait
 * on the network. The Exception overload builds a longer report with build and machine details and
 * the whole inner-exception chain. It asks the user whether to send it, posts it on the calling
 * thread if they agree, and then restarts the application. Both paths end in Submit, which
 * swallows any failure so that reporting cannot raise a further error.
 */
using System;
using FacebookChat;
using System.Windows;
using System.Net;
using System.Threading;
using System.IO;
using System.Text;
using System.Web;

namespace ChatFlow
{
	class ErrorLog
	{
        static ErrorLog _log = new ErrorLog();

        public static void Log(ErrorMessages errors)
        {
            string errorLog = string.Empty;
            // Any failure while formatting or queueing is swallowed, so logging a recoverable
            // error never throws back into the caller.
            try
            {
                errorLog += "----Error---Recorded at:" + System.DateTime.Now.ToShortTimeString() + "\r\n";
                errorLog += string.Format("Error message: \"{0}\" \r\n", errors.ErrorMessage);
                errorLog += string.Format("Error message extended: ----\r\n{0}\r\n----\r\n", errors.ErrorMessage);

                if (errors.Exception != null)
                {
                    errorLog += string.Format("\r\nException: \"{0}\"\r\n", errors.Exception.Message);
                    errorLog += string.Format("Exception stack trace: ----\r\n{0}\r\n----\r\n", errors.Exception.StackTrace);
                }

                SubmitError(errorLog);
            }
            catch
            { }
        }

        public static void Log(Exception error)
        {
            try
            {
                // Switches the thread to en-US before the report is built, so text formatted from
                // here on does not follow the user's culture; if this fails, the report is still
                // built.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            }
            catch
            {
            }
            
            // A null exception, or one without a message, is neither reported nor followed by a
            // restart.
            if (error == null || string.IsNullOrEmpty(error.Message))
            {
                return;
            }
            
            // An exception whose message contains this text gets App.ShowFrameWorkError instead of
            // a report, and the method returns before the restart.
            if (error.Message.Contains("NearestNeighbor"))
            {
                App.ShowFrameWorkError();
                return;
            }

            string errorLog = string.Empty;

            UpdateData build = new UpdateData();
            errorLog += string.Format("ChatFlow encountered an exception. Build date: {0}, Build version: {1}\r\n", build.BuildDate, build.Version);
            errorLog += string.Format("PC information: OS: {0}\r\n Processor count: {1} Current Directory: {2}\r\n\r\n",
                Environment.OSVersion.VersionString,
                Environment.ProcessorCount,
                Environment.CurrentDirectory);

            errorLog += string.Format("Exception:\"{0}\"\r\n", error.Message);
            errorLog += string.Format("TargetSite: {0}\r\n", error.TargetSite);
            errorLog += string.Format("Source: {0}\r\n", error.Source);
            errorLog += string.Format("Exception stack trace:\r\n----\r\n{0}\r\n----\r\n", error.StackTrace);
            // GetBaseException returns the innermost exception of the chain, or error itself when
            // there is no inner exception, so this block can repeat the top entry.
            Exception e = error.GetBaseException();
            errorLog += string.Format("Base exception: {0}\r\n", e.Message);
            errorLog += string.Format("TargetSite: {0}\r\n", e.TargetSite);
            errorLog += string.Format("Source: {0}\r\n", e.Source);
            errorLog += string.Format("Inner exception stack trace:\r\n{0}\r\n----\r\n", e.StackTrace);

            Exception innerException = error.InnerException;
            // Walks the chain from the first inner exception downward; for A wrapping B wrapping
            // C, the loop logs B then C, and C also appeared above as the base exception.
            while (innerException != null)
            {
                errorLog += string.Format("Inner exception: {0}\r\n", innerException.Message);
                errorLog += string.Format("TargetSite: {0}\r\n", innerException.TargetSite);
                errorLog += string.Format("Source: {0}\r\n", innerException.Source);
                errorLog += string.Format("Inner exception stack trace:\r\n{0}\r\n----\r\n", innerException.StackTrace);

                innerException = innerException.InnerException;
            }

            if (MessageBox.Show("Whoops! ChatFlow seems to have encountered an unexpected error and will have to restart.\r\n\r\nSend the error report will be sent to ChatFlow develoeprs?", "ChatFlow", MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                // Called directly rather than through SubmitError, so the post finishes, or fails
                // silently, before the restart below.
                Submit(errorLog);
            }
            else
            {
                MessageBox.Show("Here's the error report anyway:\r\n" + errorLog);
            }

            // Reached on both branches, so every reported exception ends in a restart.
            App.Restart();
        }

        private static void SubmitError(string errorData)
        {
            if (string.IsNullOrEmpty(errorData))
            {
                return;
            }

            // Submit takes an object because it must match the WaitCallback signature that the
            // thread pool calls.
            ThreadPool.QueueUserWorkItem(Submit, errorData);
        }

        private static void Submit(object sdata)
        {
            try
            {
                string errorData = sdata as string;
                if (string.IsNullOrEmpty(errorData))
                {
                    return;
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://reports.example/errorreport/");
                // With write buffering off, ContentLength must be set before the request stream is
                // opened, which the order below keeps.
                request.AllowWriteStreamBuffering = false;
                request.AllowAutoRedirect = false;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                // Only the report body is URL-encoded; it goes in the data field after a fixed
                // version field.
                errorData = "&version=3&data=" + HttpUtility.UrlEncode(errorData);
                ASCIIEncoding ascii = new ASCIIEncoding();
                // URL encoding leaves only ASCII characters, so ASCII bytes carry the body without
                // loss and their count is the content length.
                byte[] postBytes = ascii.GetBytes(errorData);
                request.ContentLength = postBytes.Length;

                Stream postStream = request.GetRequestStream();
                postStream.Write(postBytes, 0, postBytes.Length);
                postStream.Close();

                // The response body is read and discarded; fetching it completes the request.
                StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream());
                reader.ReadToEnd();
                reader.Close();
            }
            catch
            {
            }
        }
	}
}
