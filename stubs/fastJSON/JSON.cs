// Stand-in for the fastJSON library (not served by any package registry): only the members this
// project calls, handing the work to Newtonsoft.Json. Objects are written with their public fields
// and properties ([DataMember] ones for a [DataContract] class, as WCF writes them); type
// extensions ($type) are never written; a reference cycle is cut rather than followed.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace fastJSON
{
    public sealed class JSONParameters
    {
        /// <summary>false leaves members whose value is null out of the output.</summary>
        public bool SerializeNullValues = true;
        /// <summary>true writes every non-ASCII character as \uXXXX.</summary>
        public bool UseEscapedUnicode = true;
        /// <summary>true writes dates in UTC, false in local time.</summary>
        public bool UseUTCDateTime = true;
        /// <summary>Anonymous types are always written; kept for the callers that set it.</summary>
        public bool EnableAnonymousTypes;
        /// <summary>A cycle is always cut; kept for the callers that set it.</summary>
        public bool InlineCircularReferences;
        /// <summary>Type extensions are never written; kept for the callers that set it.</summary>
        public bool UseExtensions;
    }

    public static class JSON
    {
        static readonly Resolver Contracts = new Resolver();

        public static string ToJSON(object obj, JSONParameters param)
        {
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
            {
                NullValueHandling = param.SerializeNullValues ? NullValueHandling.Include : NullValueHandling.Ignore,
                StringEscapeHandling = param.UseEscapedUnicode ? StringEscapeHandling.EscapeNonAscii : StringEscapeHandling.Default,
                DateTimeZoneHandling = param.UseUTCDateTime ? DateTimeZoneHandling.Utc : DateTimeZoneHandling.Local,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = Contracts,
            });
        }

        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { ContractResolver = Contracts, Converters = { new PlainObjects() } });
        }

        /// <summary>With no type given, the JSON is read as by Parse.</summary>
        public static object ToObject(string json)
        {
            return Parse(json);
        }

        /// <summary>
        /// Reads JSON into plain values: an object becomes a Dictionary&lt;string, object&gt; (in the
        /// order of its members), an array a List&lt;object&gt;, a string stays a string (dates too).
        /// </summary>
        public static object Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return Plain(JToken.ReadFrom(reader));
        }

        static object Plain(JToken token)
        {
            if (token is JObject obj)
                return obj.Properties().ToDictionary(p => p.Name, p => Plain(p.Value));
            if (token is JArray arr)
                return arr.Select(Plain).ToList();
            return ((JValue)token).Value;
        }

        /// <summary>A member typed object is read as by Parse, as fastJSON gives it.</summary>
        class PlainObjects : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(object); }
            public override bool CanWrite { get { return false; } }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return Plain(JToken.ReadFrom(reader));
            }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A class is written and read by its members even when it carries a [TypeConverter] (the
        /// contracts' converters turn them into JSON through this very class). One with no default
        /// constructor (and no single one Newtonsoft could call) is created uninitialized and then
        /// filled, as WCF's serializers do.
        /// </summary>
        class Resolver : DefaultContractResolver
        {
            protected override JsonContract CreateContract(Type objectType)
            {
                var contract = base.CreateContract(objectType);
                if (contract is JsonStringContract && objectType.IsClass && objectType.IsDefined(typeof(TypeConverterAttribute), true))
                    return CreateObjectContract(objectType);
                return contract;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null && contract.OverrideCreator == null && contract.CreatorParameters.Count == 0 && !objectType.IsAbstract)
                    contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                return contract;
            }
        }
    }
}
