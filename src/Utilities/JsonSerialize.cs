/*
 * Base class that gives subclasses JSON round-tripping with Newtonsoft.Json. ToJson serializes the
 * instance, and the static FromJson parses a string into T, returning null for JSON null.
 */
namespace EvveBex.IdentityBridge.Agent.Utilities;

using Newtonsoft.Json;

public abstract class JsonSerialize<T> where T : class
{
    public virtual string ToJson(JsonSerializerSettings? options = default)
    {
        return JsonConvert.SerializeObject(this, options);
    }

    public static T? FromJson(string value, JsonSerializerSettings? options = default)
    {
        return JsonConvert.DeserializeObject<T>(value, options);
    }
}
