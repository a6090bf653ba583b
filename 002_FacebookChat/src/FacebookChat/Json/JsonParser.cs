using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace FacebookChat.Json
{
    /// <summary>
    /// A small JSON reader: objects become Dictionary&lt;string, object&gt;, arrays
    /// List&lt;object&gt;, numbers long, true and false bool, null null.
    /// </summary>
    public class JsonParser
    {
		private readonly string _code;
        private long _errorCode;
		public string _errorMessage;
		private readonly Dictionary<string, object> _items = new Dictionary<string, object>();
		private readonly List<object> _arrayItems = new List<object>();

		public Dictionary<string, object> Items
		{
			get { return _items; }
		}

		public List<object> ArrayItems
		{
			get { return _arrayItems; }
		}

        internal JsonParser(string code)
        {
            _code = code.Trim();

            // Responses may begin with "for (;;);"; parsing then starts at the first '{'. With no
            // '{' at all Items is null, not empty.
            if (_code.StartsWith("for (;;);"))
            {
                if (_code.IndexOf('{') == -1)
                {
                    _items = null;
                    return;
                }
                _code = _code.Substring(_code.IndexOf('{'));
            }

			// Empty text leaves Items and ArrayItems empty.
			if (_code.Length == 0)
				return;

			int i = 0;

			// Only '{' or '[' starts parsing; any other first character leaves both empty. A
			// top-level array fills ArrayItems and leaves Items empty.
			switch (_code.Substring(i, 1))
			{
				case "{":
					_items = ParseObject(ref i);
					return;
				case "[":
					_arrayItems = ParseArray(ref i);
					break;
			}
		}

        /// <summary>
        /// Parses Json objects from a string.
        /// </summary>
        /// <param name="index">On return, index will be just past the closing bracket of the parsed object.</param>
        /// <returns>Parsed Dictionary of Json Object</returns>
        private Dictionary<string, object> ParseObject(ref int index)
        {
            Dictionary<string, object> retObj = new Dictionary<string, object>();

            SkipUnimportantChars(ref index);
            // Not at '{': returns an empty object without moving the index.
            if (_code[index] != '{')
            {
                return retObj;
            }

            index++;
            while (true)
            {
                SkipUnimportantChars(ref index);

                // Text ending before '}' ends the object with the members read so far.
                if (index >= _code.Length)
                    break;

                if (_code[index] == '}')
                {
                    index++;
                    break;
                }

                // Commas between members are optional; one is skipped when present.
                if (_code[index] == ',')
                {
                    index++;
                    SkipUnimportantChars(ref index);
                }

                // Keys must be quoted with '"' or '\''; anything else shows a message box and
                // returns the members read so far.
                if (_code[index] != '"' && _code[index] != '\'')
                {
                    MessageBox.Show("Invalid key name at: " + index + "\r\n"
                                    + _code.Substring(index));
                    return retObj;
                }

                string key = KeyName(ref index);


                SkipUnimportantChars(ref index);

                if (_code[index] != ':')
                {
                    MessageBox.Show("Invalid key value at: " + index + "\r\n"
                                    + _code.Substring(index));
                    return retObj;
                }

                index++;

                // Dictionary.Add throws on a duplicate key.
                retObj.Add(key, ParseValue(ref index));
            }

            return retObj;
        }

        /// <summary>
        /// Parses Json arrays from a string.
        /// </summary>
        /// <param name="index">On return, index will be just past the closing bracket of the parsed array.</param>
        /// <returns>Parsed List of Json Array/Object</returns>
        private List<object> ParseArray(ref int index)
        {
            List<object> retObj = new List<object>();

            if (_code[index] != '[')
            {
                MessageBox.Show("Invalid array at: " + index + "\r\n"
                                + _code.Substring(index));
						return retObj;
					}

            index++;

            while (true)
            {
                SkipUnimportantChars(ref index);

                if (index >= _code.Length)
                    break;

                if (_code[index] == ']')
                {
                    index++;
                    break;
                }

                // Commas between elements are optional.
                if (_code[index] == ',')
                    index++;

                SkipUnimportantChars(ref index);
                char elemtype = _code[index];
                if (elemtype == '{')
                {
                    retObj.Add(ParseObject(ref index));
                }
                else
                {
                    retObj.Add(ParseValue(ref index));
                }
            }

            return retObj;
        }

        private object ParseValue(ref int index)
        {
            SkipUnimportantChars(ref index);

            switch (_code[index])
            {
				case ':':
					MessageBox.Show("Invalid value parse at: " + index + "\r\n"
						+ _code.Substring(index));
					break;
                case '{':
                    return ParseObject(ref index);
                case '[':
                    return ParseArray(ref index);
                case '"':
                case '\'':
                    return ParseString(ref index);
                case 'F': // false
                case 'T': // true
                case 'f':
                case 't':
                    return ParseTrueFalse(ref index);
                case 'N': // null
                case 'n':
                    ParseNull(ref index);
                    return null;
                // Anything not matched above is read as a number.
                default:
                    return ParseNumber(ref index);
            }

            return null;
        }

        /// <summary>
        /// Fetches a Json number value from the code string.
        /// </summary>
        /// <param name="i">index in code string. On return, i will be the end of the number that was parsed.</param>
        /// <returns></returns>
        private long ParseNumber(ref int i)
        {
            StringBuilder sb = new StringBuilder();
            while (IsJSONNumberValueChar(_code[i]))
            {
                sb.Append(_code[i]);
                i++; 
            }

            string number = sb.ToString();
            long parsednumber;
            double fraction;
            // Every number becomes a long: "42" stays 42, "2.75" is cut to 2, "1e3" gives 1000;
            // text that parses as neither gives 0.
            if (!long.TryParse(number, out parsednumber) && double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out fraction))
                parsednumber = (long)fraction;

            return parsednumber;
        }

        /// <summary>
        /// Parse True or False from json value
        /// </summary>
        /// <param name="i">index in code string. On return, i will be the end of the value that was parsed.</param>
        /// <returns></returns>
        private bool ParseTrueFalse(ref int i)
        {
            SkipUnimportantChars(ref i);
            if (_code[i] == 't' || _code[i] == 'T')
            {
                // Only the first letter decides; the index then moves past the literal, 4 chars
                // for true and 5 for false.
                i += 4;
                return true;
            }
            if (_code[i] == 'f' || _code[i] == 'F')
            {
                i += 5;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Parses null from json value
        /// </summary>
        /// <param name="i">index in code string. On return, i will be the end of the Null.</param>
        private void ParseNull(ref int i)
        {
            SkipUnimportantChars(ref i);
            // Moves past the four letters of null.
            i += 4;
        }

        /// <summary>
        /// Fetches a json string from the code string.
        /// </summary>
        /// <param name="i">index in code string, on return will be the end of the string.</param>
        /// <returns></returns>
        private string ParseString(ref int i)
        {
            SkipUnimportantChars(ref i);
            StringBuilder retstring = new StringBuilder();
            // Strings may be quoted with '"' or '\'' and end at the same character.
            char startchar = _code[i];

            if (startchar != '"' && startchar != '\'')
            {
                return retstring.ToString();
            }

            while (true)
            {
                i++;
                // An unterminated string returns what was read up to the end of the text.
                if (i >= _code.Length)
                    break;

                if (_code[i] == startchar)
                {
                    i++;
                    break;
                }

                if (_code[i] == '\\')
                {
                    i++;

                    switch (_code[i])
                    {
                        case '\"':
                        case '\'':
                        case '\\':
                        case '/':
                            retstring.Append(_code[i]);
                            break;
                        // \b, \f and \r are dropped, and \n becomes "\r\n".
                        case 'b':
                            break;
                        case 'f':
                            break;
                        case 'n':
                            retstring.Append("\r\n");
                            break;
                        case 'r':
                            break;
                        case 't':
                            retstring.Append("\t");
                            break;
                        case 'u':
                            i++;
                            string hex = _code[i] + _code[i + 1].ToString() + _code[i + 2] + _code[i + 3];
                            i += 3;
                            char c = Convert.ToChar(int.Parse(hex, System.Globalization.NumberStyles.HexNumber));
                            retstring.Append(c);
                            break;
                    }
                }
                else
                    retstring.Append(_code[i]);
            }
            return retstring.ToString();
        }

        /// <summary>
        /// Returns true if character is 0-9 or any of .+-eE
        /// </summary>
        /// <param name="c">Character</param>
        /// <returns></returns>
        private static bool IsJSONNumberValueChar(char c)
        {
            switch (c)
            {
                case '+':
                case '-':
                case '.':
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                case 'e':
                case 'E':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keys have no escape handling: a key ends at the next matching quote, and CR and LF
        /// inside it are dropped.
        /// </summary>
        private string KeyName(ref int i)
        {
            StringBuilder retname = new StringBuilder();
            char startchar = _code[i];
            i++;
            while (_code[i] != startchar)
            {
                if (_code[i] != '\r' && _code[i] != '\n') retname.Append(_code[i]);
                i++;
            }
            i++;
            return retname.ToString();
        }

        private void SkipUnimportantChars(ref int o)
        {
            // Only space, CR, LF and tab count as whitespace.
            while (o < _code.Length && (_code[o] == ' ' || _code[o] == '\r' || _code[o] == '\n' || _code[o] == '\t'))
            {
                o++;
            }
        }

        /// <summary>
        /// Returns last json parse error message. Empty string means no error.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public long ErrorCode
        {
            get
            {
                return _errorCode;
            }
        }

        /// <summary>
        /// Returns true if there are Json parsing errors
        /// </summary>
        public bool HasErrors
        {
            get
            {
                try
                {
                    // A code stored by an earlier call counts as an error again without reading
                    // Items.
                    if (ErrorCode > 0)
                        return true;

                    // Only a positive "error" member counts; 0 or a missing member clears the
                    // stored code and message.
                    long errorCode = GetLong(_items, "error");

                    if (errorCode > 0)
                    {
                        _errorMessage = "Facebook JSON error (" + errorCode + "), Description: " + 
                            (string)_items["errorDescription"] + "\r\n Summary: " + GetString(_items, "errorSummary");
                        _errorCode = errorCode;
                        return true;
                    }

                    _errorCode = 0;
                    _errorMessage = string.Empty;

                    return false;
                }
                catch (Exception e)
                {
                    // Any exception while reading the error members, e.g. a missing
                    // errorDescription, still counts as an error, with the exception text as
                    // message.
                    _errorMessage = e.Message + e.StackTrace;
                    return true;
                }
            }
        }

        /// <summary>
        /// Tests if Json object is a Json Object and not null.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static bool IsJsonObject(Object obj)
        {
            if (obj == null)
                return false;

            return obj is Dictionary<string, object>;
        }

        /// <summary>
        /// Tests if Json object is a Json Array and not null.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static bool IsJsonArray(Object obj)
        {
            if (obj == null)
                return false;

            // Matches the List<object> that ParseArray builds.
            return obj is List<Object>;
        }

        /// <summary>
        /// Retrieves a string from Json object contained in string. Safe to use even if objects are null.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="stringName"></param>
        /// <returns></returns>
        public static string GetString(Dictionary<string, object> obj, string stringName)
        {
            // A null object, a missing key and a non-string value (numbers are longs) all give an
            // empty string.
            if (obj == null)
                return string.Empty;

            Object retObject;

            if (obj.TryGetValue(stringName, out retObject) && retObject is string)
            {
                return retObject as string;
            }

            return string.Empty;
        }

        /// <summary>
        /// Retrieves a bool from Json object contained in string. Safe to use even if objects are null.
        /// Returns False if bool doesn't exist.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="boolName"></param>
        /// <returns></returns>
        public static bool GetBool(Dictionary<string, object> obj, string boolName)
        {
            if (obj == null)
                return false;

            Object retObject = null;
            // Only a real bool true counts; the string "true" or the number 1 give false.
            return obj.TryGetValue(boolName, out retObject) && retObject is bool && (bool)retObject;
        }

        /// <summary>
        /// Fetches a long from json object.
        /// Returns 0 if there are any errors.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="objname"></param>
        /// <returns></returns>
        public static long GetLong(Dictionary<string, object> obj, string objname)
        {
            if (obj == null)
                return 0L;

            if (!obj.ContainsKey(objname))
                return 0L;

            // Numbers come out of the parser as long; numeric strings are parsed too, e.g. "42"
            // gives 42.
            if (obj[objname] is long)
                return (long)obj[objname];

            if (obj[objname] is string)
            {
                long val = 0L;
                long.TryParse((string) obj[objname], out val);
                return val;
            }

            return 0L;
        }

        /// <summary>
        /// Tries to fetch a long from json object.
        /// If value is a string then long.TryParse will be used to convert to long.
        /// Returns true if successfull otherwise 0 will be returned in value.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="objname"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool TryGetLong(Dictionary<string, object> obj, string objname, out long value)
        {
            value = 0;

            if (obj == null)
                return false;

            if (!obj.ContainsKey(objname))
                return false;

            if (obj[objname] is long)
            {
                value = (long)obj[objname];
                return true;
            }

            // value stays 0 whenever false is returned.
            return obj[objname] is string && long.TryParse((string) obj[objname], out value);
        }

        /// <summary>
        /// Retrieves a Json Object if they exist, otherwise null.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetObject(object obj)
        {
            if (!IsJsonObject(obj))
            {
                return null;
            }

            return (Dictionary<string, object>)obj;
        }

        /// <summary>
        /// Retrieves a named Json Object if they exist, otherwise null.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="objname"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetJsonObject(Dictionary<string, object> obj, string objname)
        {
            if (obj == null)
                return null;

            if (!obj.ContainsKey(objname))
                return null;

            if (!IsJsonObject(obj[objname]))
            {
                return null;
            }

            return (Dictionary<string, object>)obj[objname];
        }

        /// <summary>
        /// Retrieves a named Json Object inside an object if they exist, otherwise null
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="objname"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetJsonObject(object obj, string objname)
        {
            // Takes any object so lookups can chain on untyped results; anything but a dictionary
            // gives null.
            if (obj == null)
                return null;

            Dictionary<string, object> jsObj = obj as Dictionary<string, object>;

            if (jsObj == null)
                return null;

            return GetJsonObject(jsObj, objname);
        }

        /// <summary>
        /// Retrieves a named Json Array inside json object if it exists, otherwise an empty list
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="objname"></param>
        /// <returns></returns>
        public static List<object> GetArray(Dictionary<string, object> obj, string objname)
        {
            // A missing or non-array member gives a new empty list, not null; adding to it does
            // not change obj.
            if (!obj.ContainsKey(objname))
                return new List<object>();

            if (!IsJsonArray(obj[objname]))
            {
                return new List<object>();
            }

            return (List<object>)obj[objname];
        }
	}

}
