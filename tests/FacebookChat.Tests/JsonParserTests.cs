/*
 * Checks JsonParser on answers from Facebook's chat. The for (;;); prefix is skipped; nested
 * objects, arrays, escapes, numbers and single-quoted strings are read; and error answers set
 * HasErrors with their code and description.
 */
using FacebookChat.Json;
using Xunit;

namespace FacebookChat.Tests
{
	public class JsonParserTests
	{
		[Fact]
		public void ReadsPrefixedNestedObjectsWithEscapes()
		{
			JsonParser json = new JsonParser("for (;;);{\"t\":\"msg\",\"ms\":[{\"type\":\"msg\",\"from\":12,\"msg\":{\"text\":\"a \\\"b\\\"\\u00e9\\/\\n\",\"msgID\":\"77\"}}],\"ok\":true}");

			Assert.False(json.HasErrors);
			Assert.Equal("msg", JsonParser.GetString(json.Items, "t"));
			Assert.True(JsonParser.GetBool(json.Items, "ok"));
			var message = JsonParser.GetObject(JsonParser.GetArray(json.Items, "ms")[0]);
			Assert.Equal(12, JsonParser.GetLong(message, "from"));
			var msg = JsonParser.GetJsonObject(message, "msg");
			Assert.Equal("a \"b\"\u00e9/\r\n", JsonParser.GetString(msg, "text"));
			Assert.Equal(77, JsonParser.GetLong(msg, "msgID"));
		}

		[Fact]
		public void ReadsFractionsExponentsAndSingleQuotedStrings()
		{
			JsonParser json = new JsonParser("{\"time\":1262304000.75,\"size\":1.5e3,'text':'it\\'s','list':['a','b']}");

			// GetLong drops the fraction: 1262304000.75 gives 1262304000, and 1.5e3 gives 1500.
			Assert.Equal(1262304000, JsonParser.GetLong(json.Items, "time"));
			Assert.Equal(1500, JsonParser.GetLong(json.Items, "size"));
			Assert.Equal("it's", JsonParser.GetString(json.Items, "text"));
			Assert.Equal(new object[] { "a", "b" }, JsonParser.GetArray(json.Items, "list"));
		}

		[Fact]
		public void ReportsFacebookErrorCodes()
		{
			JsonParser json = new JsonParser("for (;;);{\"error\":1356003,\"errorSummary\":\"Offline\",\"errorDescription\":\"The user is offline.\",\"payload\":null}");

			Assert.True(json.HasErrors);
			Assert.Equal(1356003, json.ErrorCode);
			Assert.Contains("The user is offline.", json.ErrorMessage);
		}

		[Fact]
		public void PrefixWithoutObjectHasNoItems()
		{
			// With nothing after the prefix there is no object, so Items is null.
			Assert.Null(new JsonParser("for (;;);").Items);
		}
	}
}
