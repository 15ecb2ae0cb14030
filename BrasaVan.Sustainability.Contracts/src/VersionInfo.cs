using System.Reflection;

namespace BrasaVan.Sustainability.Contracts
{
    /// <summary>
    /// Current is resolved once, when the class is first used, and does not change for the rest of
    /// the process.
    /// </summary>
    public static class VersionInfo
    {
        private static string Resolve()
        {
            var assembly = typeof(VersionInfo).Assembly;
            var info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                return info;
            }

            var version = assembly.GetName().Version;
            return version?.ToString(3) ?? "0.0.0";
        }

        /// <summary>The version resolved at runtime from the assembly's informational version, falling back to its assembly version.</summary>
        public static string Current { get; } = Resolve();
    }
}
