// Stand-in for the game's Vintagestory.API.Datastructures.JsonObject: only what the mod calls.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    // Wraps a JSON token; a missing key gives a JsonObject whose Token is null, so reads fall back to their defaults.
    public partial class JsonObject
    {
        public readonly JToken Token;

        // Asset codes are written in JSON as "domain:path" strings.
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new AssetLocationConverter() } });

        class AssetLocationConverter : JsonConverter<AssetLocation>
        {
            public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existingValue, bool hasExistingValue, JsonSerializer serializer)
                => reader.Value is string code ? new AssetLocation(code) : null;
            public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
        }

        public JsonObject(JToken token) { Token = token; }

        public static JsonObject FromJson(string json) => new JsonObject(JToken.Parse(json));

        public JsonObject this[string key] => new JsonObject((Token as JObject)?[key]);

        public bool Exists => Token != null && Token.Type != JTokenType.Null;
        public bool IsArray() => Token is JArray;

        T Value<T>(T defaultValue)
        {
            if (Token is not JValue v || v.Type == JTokenType.Null) return defaultValue;
            try { return v.ToObject<T>(); }
            catch { return defaultValue; }
        }

        public bool AsBool(bool defaultValue = false) => Value(defaultValue);
        public int AsInt(int defaultValue = 0) => Value(defaultValue);
        public float AsFloat(float defaultValue = 0) => Value(defaultValue);
        public string AsString(string defaultValue = null) => Value(defaultValue);

        public JsonObject[] AsArray() => (Token as JArray)?.Select(t => new JsonObject(t)).ToArray();

        /// <summary>
        /// The defaultDomain argument is ignored in this stub. The game's JsonObject uses it as the
        /// domain for asset codes that are written without one.
        /// </summary>
        public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = null)
        {
            if (Token is not JArray array) return defaultValue;
            try { return array.Select(t => t.ToObject<T>(serializer)).ToArray(); }
            catch { return defaultValue; }
        }

        public T AsObject<T>(T defaultValue = default)
        {
            if (!Exists) return defaultValue;
            try { return Token.ToObject<T>(serializer); }
            catch { return defaultValue; }
        }

        public override string ToString() => Token?.ToString();
    }
}
