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
			Assert.Null(new JsonParser("for (;;);").Items);
		}
	}
}
