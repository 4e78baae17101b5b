/*
 * Null-tolerant reading of JSON answers: parse gives null for text that is not JSON, get walks a
 * path of property names and array indexes, and the typed readers fall back when a token is
 * missing or of another kind.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support {
public static class SOLNOTECJson {
	public static JToken parse(string text) {
		if (string.IsNullOrWhiteSpace(text))
			return null;
		try {
			return JToken.Parse(text);
		} catch (JsonReaderException) {
			return null;
		}
	}

	public static JObject obj(JToken token) => token as JObject;

	public static JArray array(JToken token) => token as JArray;

	/// <summary>Each step is a property of an object or, on an array, a decimal index.</summary>
	public static JToken get(JToken token, params string[] path) {
		foreach (string step in path) {
			if (token is JObject o)
				token = o[step];
			else if (token is JArray a && int.TryParse(step, NumberStyles.None, CultureInfo.InvariantCulture, out int i) && i < a.Count)
				token = a[i];
			else
				return null;
		}
		return token;
	}

	/// <summary>A string, number or boolean as text; fallback for a missing, null or structured
	/// token, and, when emptyIsMissing, for an empty one.</summary>
	public static string text(JToken token, string fallback, bool emptyIsMissing = false) {
		if (token is JValue v && v.Type != JTokenType.Null) {
			string s = v.Type == JTokenType.String ? (string) v : v.ToString(Formatting.None).Trim('"');
			if (!(emptyIsMissing && s.Length == 0))
				return s;
		}
		return fallback;
	}

	/// <summary>A number, or when fromText is set a numeric string; null otherwise.</summary>
	public static double? number(JToken token, bool fromText) {
		if (token == null)
			return null;
		if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
			return token.Value<double>();
		if (fromText && token.Type == JTokenType.String && double.TryParse((string) token, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
			return d;
		return null;
	}

	/// <summary>An integer, or when fromText is set an integer string; null otherwise.</summary>
	public static long? whole(JToken token, bool fromText) {
		if (token == null)
			return null;
		if (token.Type == JTokenType.Integer)
			return token.Value<long>();
		if (fromText && token.Type == JTokenType.String && long.TryParse((string) token, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
			return l;
		return null;
	}

	/// <summary>A boolean token's value; null for anything else.</summary>
	public static bool? flag(JToken token) => token != null && token.Type == JTokenType.Boolean ? token.Value<bool>() : (bool?) null;
}
}
