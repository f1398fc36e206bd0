/*
 * Base class that stores a subclass instance as AES-encrypted JSON in a file named after T beside
 * the executable, and reads it back with the same key. Load is static and returns a new T when no
 * file exists. Save serializes the instance itself. Destroy deletes the file and stops that
 * instance from saving again.
 */
using EvveBex.IdentityBridge.Agent.Utilities;
using Newtonsoft.Json;

namespace EvveBex.IdentityBridge.Agent.Security;

public abstract class SecureJsonFile<T> where T : class, new()
{
    private bool _destroyed;

    private static string Filename
    {
        // For a T named AgentState this gives "<executable dir>/AgentState.bin".
        get { return AgentEnvironment.ContentRootDirectory + typeof(T).Name + ".bin"; }
    }

    public static T Load(string key, string? filename = null)
    {
        filename ??= Filename;

        if (File.Exists(filename))
        {
            var encryptedData = File.ReadAllBytes(filename);
            var unencryptedValue = Cryptography.Decrypt(encryptedData, key);

            // A different key from the one used to save normally fails inside Decrypt before any
            // JSON is parsed.
            return JsonConvert.DeserializeObject<T>(unencryptedValue);
        }

        return new T();
    }

    public virtual void Save(string key, string? filename = default)
    {
        if (_destroyed) return;

        if (string.IsNullOrEmpty(filename)) filename = Filename;

        // Serializes this, so the runtime subclass's properties are written, not only those of the
        // base class.
        var serialized = JsonConvert.SerializeObject(this);
        var encryptedData = Cryptography.Encrypt(serialized, key);

        File.WriteAllBytes(filename, encryptedData);
    }

    public virtual void Destroy(string? filename = default)
    {
        // Without a filename, the default file that Save writes is deleted. Later saves do nothing.
        if (string.IsNullOrEmpty(filename)) filename = Filename;

        if (File.Exists(filename))
        {
            File.Delete(filename);
        }

        _destroyed = true;
    }
}
