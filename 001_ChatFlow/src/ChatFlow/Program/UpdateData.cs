using System;
using System.IO;
using System.Reflection;

namespace ChatFlow
{
    /// <summary>
    /// The version and build date of this build.
    /// </summary>
    internal class UpdateData
    {
        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public DateTime BuildDate
        {
            get { return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location); }
        }
    }
}
