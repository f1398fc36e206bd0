/*
 * Reports the running agent's operating system, architecture, runtime, version, machine name and
 * executable folder through static read-only properties. Each property is evaluated again on every
 * access.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EvveBex.IdentityBridge.Agent.Utilities;

internal static class AgentEnvironment
{
    public static string OperatingSystem => RuntimeInformation.OSDescription;

    public static bool IsWindowsOS => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// FreeBSD is reported as Linux.
    /// </summary>
    public static bool IsLinuxOS => RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD);

    public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Checks run in order and the first match wins; any other platform gives "Unknown".
    /// </summary>
    public static string OSName => IsWindowsOS
        ? "Windows"
        : IsLinuxOS
            ? "Linux"
            : IsMacOS
                ? "OSX"
                : "Unknown";
    
    public static string OSArchitecture => RuntimeInformation.OSArchitecture.ToString();

    public static string Framework => RuntimeInformation.FrameworkDescription;

    public static string InfoVersion => System.Reflection.Assembly.GetEntryAssembly().GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>().InformationalVersion;

    public static string Version => System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

    /// <summary>
    /// Returns the executable's directory with a trailing "/", so callers can append a file name
    /// directly.
    /// </summary>
    public static string ContentRootDirectory => Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/";

    public static string MachineName => Environment.MachineName;
}
