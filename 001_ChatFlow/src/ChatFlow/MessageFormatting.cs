/*
 * Turns chat text into XAML markup fragments: emoticon codes become 16-pixel Image elements, and
 * spans delimited by underscores or asterisks become Underline or Bold elements. Another helper
 * wraps the text box selection in a formatting key. The static constructor rewrites the Emoticons
 * table once, so every lookup compares against HTML-encoded codes and returns ready-made markup.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Controls;

namespace ChatFlow {
    internal static class MessageFormatting {
        #region Fields(1)

        /// <summary>
        /// A flat table of pairs: each even index holds an emoticon code, and the following odd
        /// index holds its image file name. Lookups compare whole strings, so order matters only
        /// for duplicate codes, where the first pair wins.
        /// </summary>
        private static readonly string[] Emoticons = new[]
                                                         {
                                                             ":putnam:", "putnam.gif", "(^^^)", "shark.gif", ">:-(",
                                                             "grumpy.png", 
                                                             ">:-O",
                                                             "upset.png", ">:-o", "upset.png", "3:-)",
                                                             "devil.png", "O:-)", "angel.png", "<(\")",
                                                             "penguin.gif", 
                                                             ":42:", "42.png", "^_^", "kiki.png", "O:)",
                                                             "angel.png", ":|]",
                                                             "robot.gif", ":'(", "cry.png", ":-(",
                                                             "frown.png",
                                                             ":-\\",
                                                             "unsure.png", ":-/", "unsure.png", "3:)", "devil.png",
                                                             "-_-",
                                                             "squint.png", ":-o", "gasp.png", ":-O", "gasp.png",
                                                             "O.o",
                                                             "confused.png", "o.O", "confused.png", ">:o", "upset.png",
                                                             ">:O",
                                                             "upset.png", "B-|", "sunglasses.png", "8-|",
                                                             "sunglasses.png",
                                                             "B-)", "glasses.png", "8-)", "glasses.png", ">:(",
                                                             "grumpy.png",
                                                             ":-*", "kiss.png", ":-D", "grin.png", ";-)", "wink.png",
                                                             ":-)",
                                                             "smile.png", ":-P", "tongue.png", ":-p", "tongue.png",
                                                             "=)",
                                                             "smile.png", ":]", "smile.png", ":)", "smile.png", ":D",
                                                             "grin.png",
                                                             "=D", "grin.png", ":P", "tongue.png", ":p", "tongue.png",
                                                             "=P",
                                                             "tongue.png", ";)", "wink.png", ":3", "curlylips.png",
                                                             ":*",
                                                             "kiss.png", "8)",
                                                             "glasses.png", "B)", "glasses.png", "8|", "sunglasses.png",
                                                             "B|", "sunglasses.png", ":O", "gasp.png", ":o", "gasp.png",
                                                             ":v",
                                                             "pacman.png", ":/", "unsure.png", ":\\", "unsure.png", ":(",
                                                             "frown.png",
                                                             ":[", "frown.png", "=(", "frown.png", "<3", "heart.png"
                                                         };

        #endregion Fields

        #region Constructors(1)

        /// <summary>
        /// Walks the pairs by index, skipping odd entries. Each code is HTML-encoded in place, and
        /// its file name is replaced by an Image element pointing into the Emoticons folder. For
        /// example, &gt;:( becomes &amp;gt;:( and grumpy.png becomes an Image with Source
        /// Emoticons\grumpy.png.
        /// </summary>
        static MessageFormatting() {
            int part = 0;
            foreach (var s in Emoticons) {
                if (part % 2 == 1) {
                    part++;
                    continue;
                }
                Emoticons[part] = HttpUtility.HtmlEncode(Emoticons[part]);
                Emoticons[part + 1] =
                    string.Format(
                        "<Image Source=\"Emoticons\\{0}\" Width=\"16\" Height=\"16\" RenderOptions.BitmapScalingMode=\"NearestNeighbor\" />",
                        Emoticons[part + 1]);
                part++;
            }
        }

        #endregion Constructors

        #region Methods(5)

        // Public Methods (1) 

        public static string InsertEmoticons(string emoticonText) {
            // Expects a single token that is already HTML-encoded, to match the encoded codes. It
            // returns the Image markup for an exact match and otherwise returns the token
            // unchanged; for example, &lt;3 gives the heart markup while <3 finds nothing.
            int part = 0;
            foreach (string s in Emoticons) {
                if (part % 2 == 1) {
                    part++;
                    continue;
                }
                if (emoticonText == s) {
                    return Emoticons[part + 1];
                }
                part++;
            }
            return emoticonText;
        }

        // Text Helper Methods (4) 

        internal static int NewlineCount(string text) {
            int ret = 0;
            if (string.IsNullOrEmpty(text)) {
                return ret;
            }

            // Each match moves the search two characters past the CRLF pair, so \r\n\r\n counts as
            // 2; a lone \n or \r is not counted.
            for (int i = text.IndexOf("\r\n"); i != -1; i += 2, i = text.IndexOf("\r\n", i)) {
                ret++;
            }

            return ret;
        }

        public static void ParseUnderline(ref string underlineText) {
            // The lazy match pairs underscores from left to right, so _a_ and _b_ yields two
            // separate Underline elements; an unmatched trailing underscore stays as text.
            underlineText = Regex.Replace(underlineText, "_(.*?)_", "<Underline>$1</Underline>");
        }

        public static void ParseBold(ref string boldText) {
            // Asterisks pair the same way: *x* becomes <Bold>x</Bold>.
            boldText = Regex.Replace(boldText, @"\*(.*?)\*", "<Bold>$1</Bold>");
        }

        internal static void InsertKey(TextBox txtInput, string key) {
            try {
                // A selection that already begins or ends with the key is not wrapped again.
                if (txtInput.SelectedText.StartsWith(key) || txtInput.SelectedText.EndsWith(key)) {
                    return;
                }
                // Also skip when the character just before the selection, or the last selected
                // character, is the key; this check applies only when the selection starts after
                // position 0 and before the end of the text.
                if (txtInput.Text.Length > 0 && txtInput.Text.Length > txtInput.SelectionStart &&
                    txtInput.SelectionStart > 0 && (txtInput.Text.Substring(txtInput.SelectionStart - 1, 1) == key ||
                    txtInput.Text.Substring(txtInput.SelectionStart + txtInput.SelectionLength - 1, 1) == key)) {
                    return;
                }
                string text = txtInput.Text;
                // The closing key is inserted first so that the opening insert at SelectionStart
                // does not shift the end position. For text abc with b selected (start 1, length
                // 1) and key *, the result is a*b*c.
                text = text.Insert(txtInput.SelectionStart + txtInput.SelectionLength, key);
                text = text.Insert(txtInput.SelectionStart, key);
                int select = txtInput.SelectionStart;
                int length = txtInput.SelectionLength;
                txtInput.Text = text;
                // An empty selection leaves the caret between the two keys; otherwise the caret
                // goes after the closing key, at 1 + 1 + 2 = 4 in the example above.
                if (length == 0) {
                    txtInput.Select(select + 1, 0);
                } else {
                    txtInput.Select(select + length + 2, 0);
                }
                txtInput.Focus();
            } catch {
            }
        }

        #endregion Methods
    }
}
