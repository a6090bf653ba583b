/*
 * Helpers that walk a chain of child elements by name from a starting XML element and read the
 * text of the last one. When the start or any step is missing they return a default instead of
 * throwing: an empty string, 0 or null, depending on the helper. Passing no names reads the
 * starting element itself.
 */
using System.Xml.Linq;

namespace FacebookChat {
    internal class Serialization {
        public static string SafeGetElementValue(XElement elt, params XName[] names) {
            if(elt == null)
                return "";
            foreach(XName name in names) {
                elt = elt.Element(name);
                if(elt == null) return "";
            }
            return elt.Value;
        }

        /// <summary>
        /// Returns 0 both for a missing element and for text that does not parse as a long.
        /// </summary>
        public static long SafeGetElementValueLong(XElement elt, params XName[] names) {
            long val = 0;
            if(elt == null) return val;
            foreach(XName name in names) {
                elt = elt.Element(name);
                if(elt == null) return val;
            }
            long.TryParse(elt.Value, out val);
            return val;
        }

        /// <summary>
        /// Walks and reads like the plain overload, then optionally passes the text through
        /// HttpExtensions.CleanHtml.
        /// </summary>
        public static string SafeGetElementValue(XElement elt, bool htmlDecode, params XName[] names) {
            string val = SafeGetElementValue(elt, names);
            if(htmlDecode) val = HttpExtensions.CleanHtml(val);
            return val;
        }

        /// <summary>
        /// The nullable result lets callers tell a missing or unparsable value from a real 0.
        /// </summary>
        public static int? SafeGetElementInt32(XElement elt, params XName[] names) {
            if(elt == null)
                return null;
            foreach(XName name in names) {
                elt = elt.Element(name);
                if(elt == null) return null;
            }
            int val;
            if(int.TryParse(elt.Value, out val))
                return val;
            return null;
        }
    }
}
