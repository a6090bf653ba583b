/*
 * XML-serialized shape of the user's cookie cache; every field holds Encrypt output, cookies as
 * name;value entries.
 */
using System.Collections.Generic;

namespace FacebookChat {
    [System.Serializable]
    public class CookieStore {
        public List<string> cookies = new List<string>();
        public string pfid = string.Empty;
        public string secret = string.Empty;
        public string sessionkey = string.Empty;
    }
}
