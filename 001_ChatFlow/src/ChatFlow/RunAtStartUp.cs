/*
 * Controls whether the application starts with Windows through a named value under the current
 * user's Run registry key, whose data is the quoted executable path.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace ChatFlow {
    internal static class RunAtStartUp {
        #region Properties(1)

        /// <summary>
        /// Gets or sets a value indicitaing whether ChatFlow should run on Startup.
        /// </summary>
        public static bool Enabled {
            get {
                // Any failure, such as the key not opening, reads as disabled, and a value of a
                // non-string type also counts as disabled.
                bool enabled = false;
                try {
                    var rk =
                        Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    if (rk.GetValue("ChatFlow") is string) {
                        enabled = true;
                    }
                    rk.Close();
                } catch {
                }
                return enabled;
            }
            // Adds the value only when it is missing and deletes it only when it is present.
            // Unlike the getter, failures here propagate to the caller, while finally still closes
            // the key.
            set {
                RegistryKey rk = null;
                try {
                    rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    if (value) {
                        if (rk.GetValue("ChatFlow") == null) {
                            // The quotes keep a path that contains spaces together as one command.
                            rk.SetValue("ChatFlow", "\"" + Application.ExecutablePath + "\"");
                        }
                    } else {
                        if (rk.GetValue("ChatFlow") != null) {
                            rk.DeleteValue("ChatFlow", false);
                        }
                    }
                } finally {
                    if (rk != null) {
                        rk.Close();
                    }
                }
            }
        }

        #endregion Properties

        #region Methods(1)

        // Public Methods (1) 

        /// <summary>
        /// Runs on startup, ensures the reg key is still right.
        /// </summary>
        public static void Ensure() {
            // Rewrites an existing entry with the current executable path so that it follows a
            // moved executable; it never creates an entry, and errors are ignored.
            try {
                using (var rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
                    if (rk.GetValue("ChatFlow") != null) {
                        rk.SetValue("ChatFlow", "\"" + Application.ExecutablePath + "\"");
                    }
                }
            } catch {
            }
        }

        #endregion Methods
    }
}
