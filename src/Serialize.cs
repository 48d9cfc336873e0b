namespace Lib.Serialize
{
using System;
using System.Text.Json;

	public static class Serialize
	{
		public static string ToJson(object value, bool indented)
		{
			// The runtime type is written, so a derived entity keeps its own properties.
			return JsonSerializer.Serialize(value, value.GetType(), new JsonSerializerOptions { WriteIndented = indented });
		}

		public static T ToObject<T>(string json)
		{
			return JsonSerializer.Deserialize<T>(json);
		}

		public static object ToObject(string json, Type type)
		{
			return JsonSerializer.Deserialize(json, type);
		}
	}
}
