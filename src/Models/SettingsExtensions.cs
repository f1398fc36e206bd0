namespace EvveBex.IdentityBridge.Agent.Models;

/// <summary>
/// Checks on settings maps such as InitializationDetails.AuthParameters.
/// </summary>
public static class SettingsExtensions
{
    /// <summary>
    /// Throws, naming the setting, when it is missing or empty.
    /// </summary>
    public static void ValidateSetting(this Dictionary<string, string>? settings, string name)
    {
        if (settings == null || !settings.TryGetValue(name, out var value) || string.IsNullOrEmpty(value))
        {
            throw new ArgumentException($"The setting {name} is missing or empty", name);
        }
    }
}
