// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): typed JSON reading with Newtonsoft.Json.
using Newtonsoft.Json;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// Reads objects of type <typeparamref name="T"/> from JSON text.
    /// </summary>
    public static class JsonSerializer<T>
    {
        /// <summary>
        /// Deserializes <paramref name="json"/> with the given converters.
        /// </summary>
        public static T CreateFromString(string json, params JsonConverter[] converters)
        {
            return JsonConvert.DeserializeObject<T>(json, converters);
        }
    }
}
