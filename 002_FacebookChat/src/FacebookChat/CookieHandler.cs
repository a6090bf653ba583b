/*
 * Keeps a table of cookie names and values for one chat session, and renders it back as a single
 * Cookie header string. The table is filled from Set-Cookie response headers, from manual adds, or
 * from an encrypted cache file for each user. The user constructor reads that cache in a fixed
 * order. It first decrypts the form id, secret and session key with the user's password, then
 * decrypts each stored cookie with that form id. So the form id must be restored before any cookie
 * can be read back. Store writes the same layout using Encrypt for each field and CookieStore as
 * the XML shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using FacebookChat.Internal;

namespace FacebookChat {
    internal sealed class CookieHandler {
        /// <summary>
        /// Set only when at least one cookie entry from the cache file was added. It stays false
        /// when the file is missing or unreadable, or holds no entry with a separator.
        /// </summary>
        private bool _fromCache;

        public bool FromCache {
            get {
                return _fromCache;
            }
        }

        /// <summary>
        /// Names are unique keys. Add and Parse overwrite an existing value, while cache loading
        /// keeps the first occurrence of a name.
        /// </summary>
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();

        /// <summary>
        /// Starts with an empty table and FromCache false.
        /// </summary>
        internal CookieHandler() {
        }

        /// <summary>
        /// Reads the cache file named after the user's email. Any exception while reading or
        /// decrypting is swallowed, leaving whatever user fields and cookies were set before the
        /// failure.
        /// </summary>
        internal CookieHandler(User user) {
            string path = ChatFlowCache.GetPath(user.Email + ".cookies");
            
            if(File.Exists(path)) {
                StreamReader sr = null;

                try {
                    sr = new StreamReader(path);
                    XmlSerializer sz = new XmlSerializer(typeof(CookieStore));

                    CookieStore storage = (CookieStore)sz.Deserialize(sr);

                    // The password is the passphrase for these three fields. Encrypt returns the
                    // stored text unchanged when it or the password is empty.
                    user.PostFormId = Encrypt.DecryptString(storage.pfid, user.Password);
                    user.Secret = Encrypt.DecryptString(storage.secret, user.Password);
                    user.SessionKey = Encrypt.DecryptString(storage.sessionkey, user.Password);

                    if(storage != null) {
                        foreach(string s in storage.cookies) {
                            // Each cookie was encrypted with the form id, so this depends on
                            // PostFormId having been decrypted just above.
                            string decrypted = Encrypt.DecryptString(s, user.PostFormId);

                            // Entries are stored as name;value and split at the first semicolon,
                            // so a;b;c gives key a and value b;c. Entries without a semicolon are
                            // skipped.
                            int separator = decrypted.IndexOf(';');

                            if(separator != -1) {
                                string key = decrypted.Substring(0, separator);
                                string value = decrypted.Substring(separator + 1);

                                if(!_cookies.ContainsKey(key)) {
                                    _cookies.Add(key, value);
                                    _fromCache = true;
                                }
                            }
                        }
                    }
                } catch {
                }

                // Closed after the try so that a failed deserialization still releases the file.
                if(sr != null)
                    sr.Close();
            }
        }

        /// <summary>
        /// Stores the cookies and session values of this user in the cache.
        /// </summary>
        public void Store(User user) {
            // Writes to the same path the constructor reads. Failures such as an unwritable path
            // are swallowed and nothing is reported.
            StreamWriter sw = null;
            string path = ChatFlowCache.GetPath(user.Email + ".cookies");

            try {
                CookieStore cookieStore = new CookieStore();

                // Cookies are encrypted with the form id, so they are written only when one
                // exists. Otherwise the file holds just the three session fields.
                if(!string.IsNullOrEmpty(user.PostFormId))
                    foreach(KeyValuePair<string, string> pair in _cookies)
                        cookieStore.cookies.Add(Encrypt.EncryptString(pair.Key + ";" + pair.Value, user.PostFormId));

                // These three fields use the password. A value stays plain text if either it or
                // the password is empty.
                cookieStore.pfid = Encrypt.EncryptString(user.PostFormId, user.Password);
                cookieStore.secret = Encrypt.EncryptString(user.Secret, user.Password);
                cookieStore.sessionkey = Encrypt.EncryptString(user.SessionKey, user.Password);

                sw = new StreamWriter(path);

                XmlSerializer sz = new XmlSerializer(typeof(CookieStore));
                sz.Serialize(sw, cookieStore);
            } catch {
            }

            if(sw != null)
                sw.Close();
        }

        /// <summary>
        /// Clears all the cookies from this storage.
        /// </summary>
        public void Clear() {
            _cookies.Clear();
        }

        /// <summary>
        /// Parse this web response for cookies to save.
        /// </summary>
        /// <param name="response">The web response.</param>
        public void Parse(HttpWebResponse response) {
            // Walks the headers by index and handles only those whose name equals Set-Cookie
            // exactly, compared case-sensitively.
            for(int i = 0; i < response.Headers.Count; i++) {
                if(response.Headers.Keys[i] == "Set-Cookie") {
                    try {
                        string cookies = response.Headers[i];
                        // An empty Set-Cookie value stops the scan of all remaining headers, not
                        // just this one.
                        if(string.IsNullOrEmpty(cookies))
                            break;

                        // Several cookies can share one header value joined by commas. An expires
                        // date also contains a comma, so this split cuts such a cookie in two.
                        string[] split = cookies.Split(',');
                        List<string> asCookies = new List<string>();
                        string overOne = null;

                        foreach(string part in split) {
                            // expires= contains a ,
                            if(part.IndexOf("; expires", StringComparison.OrdinalIgnoreCase) != -1) {
                                // The piece holding the expires attribute is kept back and joined
                                // with the next piece, which holds the rest of the date,
                                // rebuilding one cookie.
                                overOne = part;
                            } else if(overOne != null) {
                                asCookies.Add(overOne + part);
                                overOne = null;
                            } else {
                                asCookies.Add(part);
                            }
                        }

                        foreach(string cookie in asCookies) {
                            // Only the first space-separated token is used, and attributes such as
                            // path are dropped. For a=1; path=/ the token is a=1;, giving key a
                            // and, after the trailing semicolon is trimmed, value 1.
                            string[] subSplit = cookie.Split(' ');

                            string key = subSplit[0].Split('=')[0];
                            string value = subSplit[0].Substring(key.Length + 1);

                            if(value.EndsWith(";"))
                                value = value.Substring(0, value.Length - 1);

                            // A value of deleted removes the cookie rather than storing it; any
                            // other value inserts or overwrites.
                            if(value == "deleted") {
                                if(_cookies.ContainsKey(key))
                                    _cookies.Remove(key);
                            } else {
                                if(_cookies.ContainsKey(key)) {
                                    _cookies[key] = value;
                                } else {
                                    _cookies.Add(key, value);
                                }
                            }
                        }
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Adds a cookie or replaces its value.
        /// </summary>
        public void Add(string name, string value) {
            if(_cookies.ContainsKey(name)) {
                _cookies[name] = value;
            } else {
                _cookies.Add(name, value);
            }
        }

        /// <summary>
        /// Returns an empty string for an unknown name instead of throwing.
        /// </summary>
        public string this[string name] {
            get {
                if(_cookies.ContainsKey(name))
                    return _cookies[name];
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns 0 when the cookie is missing or its value does not parse as a long.
        /// </summary>
        public long GetLong(string name) {
            long val = 0;

            if(_cookies.ContainsKey(name))
                long.TryParse(_cookies[name], out val);
            return val;
        }

        /// <summary>
        /// Joins name=value pairs with "; " in dictionary enumeration order. It then always appends
        /// a fixed x-referer pair, even when the table is empty.
        /// </summary>
        public override string ToString() {
            StringBuilder cookie = new StringBuilder();

            foreach(KeyValuePair<string, string> pair in _cookies) {
                if(cookie.Length > 0)
                    cookie.Append("; ");

                cookie.Append(pair.Key + "=" + pair.Value);
            }

            string s = cookie.ToString() + "; x-referer=http%3A%2F%2Fwww.facebook.com%2Fpresence%2Fpopout.php";

            return s;
        }
    }
}
