/*
 * Turns a JsonRpcException into an error object of code, message and optional data, and back,
 * naming each property by what StringTable gives for its id; the attribute on JsonRpcException
 * makes JToken.FromObject and ToObject pass through here.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Strings;

namespace JsonRpcConverters
{
    internal class JsonRpcExceptionConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(scratch_link.JsonRpcException);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			scratch_link.JsonRpcException ex = (scratch_link.JsonRpcException)value;
			writer.WriteStartObject();
			writer.WritePropertyName(StringTable.FOOLzSYTZ7(15422));
			writer.WriteValue(ex.Code);
			writer.WritePropertyName(StringTable.FOOLzSYTZ7(1830));
			writer.WriteValue(ex.Message);
			if (ex.JsonRpcData != null)
			{
				writer.WritePropertyName(StringTable.FOOLzSYTZ7(15434));
				writer.WriteValue(ex.JsonRpcData);
			}
			writer.WriteEndObject();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			JObject error = JObject.Load(reader);
			int code = error[StringTable.FOOLzSYTZ7(15422)].ToObject<int>();
			string message = error[StringTable.FOOLzSYTZ7(1830)].ToString();
			// A missing code or message property throws; data is optional and comes back as its
			// token's text.
			return new scratch_link.JsonRpcException(code, message, error.TryGetValue(StringTable.FOOLzSYTZ7(15434), out JToken data) ? data.ToString() : null);
		}
	}
}
