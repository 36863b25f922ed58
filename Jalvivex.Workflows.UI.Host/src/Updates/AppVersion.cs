using System.Reflection;

namespace Jalvivex.Workflows.UI.Host.Updates;

/// <summary>Single source of truth for the running application version, derived from the assembly's
/// informational version metadata.</summary>
public static class AppVersion
{
    /// <summary>Version string such as <c>0.7.0.1227</c>. Falls back to the assembly version when a binary was not
    /// stamped with an informational version.</summary>
    public static string Version { get; } = Resolve();

    private static string Resolve()
    {
        // The entry assembly is preferred so the host's version is reported. The fallback covers
        // contexts with no entry assembly, such as some test runners.
        Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;

        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (string.IsNullOrWhiteSpace(informational) is false)
        {
            // Informational versions may carry a "+<sha>" suffix; only the part before it is kept.
            string version = informational!;
            int metadataStart = version.IndexOf('+');
            // Example: "0.7.0+abc" becomes "0.7.0", and a string without '+' is returned
            // unchanged.
            return metadataStart < 0 ? version : version[..metadataStart];
        }

        Version? assemblyVersion = assembly.GetName().Version;
        return assemblyVersion?.ToString() ?? "0.0.0.0";
    }
}
