using System.Reflection;

namespace LorveVo.Launcher;

/// <summary>
/// What the launcher was built with: the MSBuild properties of the same names, carried into the
/// assembly as AssemblyMetadata (see BelviRix.csproj).
/// </summary>
public static class BuildInfo
{
    public static string ManifestBaseUrl { get; } = Metadata(nameof(ManifestBaseUrl));

    /// Empty unless the build was given one: the launcher then says so and checks nothing.
    public static string ManifestPublicKey { get; } = Metadata(nameof(ManifestPublicKey));

    public static string NewsUrl { get; } = Metadata(nameof(NewsUrl));

    public static string WebsiteUrl { get; } = Metadata(nameof(WebsiteUrl));

    public static Version Version { get; } = typeof(BuildInfo).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// The first attribute with the key wins. A key the build didn't set gives an empty string,
    /// never null.
    /// </summary>
    private static string Metadata(string key) =>
        typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? "";
}
