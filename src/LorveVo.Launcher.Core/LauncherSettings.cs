namespace LorveVo.Launcher.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>The launcher's settings: the client folder, the language and the channel.</summary>
public sealed record LauncherSettings : IEquatable<LauncherSettings>
{
    /// <remarks>The first is the default.</remarks>
    public static readonly String[] Channels = ["live", "test"];

    /// <remarks>English first - the fallback.</remarks>
    public static readonly String[] Languages = ["en", "tr", "ar", "ru"];

    public LauncherSettings(String ClientDir, String Language, String Channel)
    {
        this.ClientDir = ClientDir;
        this.Language = Language;
        this.Channel = Channel;
    }

    public String ClientDir { get; init; }

    public String Language { get; init; }

    public String Channel { get; init; }

    /// <summary>Settings for a first start: the UI language when it's offered, else English, and the first channel.</summary>
    public static LauncherSettings Defaults(String clientDir, String uiLanguage) =>
        new(clientDir, Languages.Contains(uiLanguage) ? uiLanguage : "en", Channels[0]);

    /// <summary>
    ///     Where the game goes by default - a Client folder in the app data when a client is
    ///     installed there, or a LorveVo folder in the program files.
    /// </summary>
    public static String DefaultClientDir(String programFilesDir, String appDataDir)
    {
        // The app-data folder counts only when ClientInstall.Read finds a client in it; otherwise
        // the program-files folder is used.
        var programData = Path.Combine(appDataDir, "Client");
        return ClientInstall.Read(programData) is not null ? programData : Path.Combine(programFilesDir, "LorveVo");
    }

    /// <summary>A hand-made file may be valid JSON with nulls where the values belong, so every member is checked, not just those that may be missing.</summary>
    public static LauncherSettings Load(String path, LauncherSettings defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);

        try
        {
            // A missing file throws FileNotFoundException, an IOException, and a file holding just
            // null deserializes to null; both end at the defaults.
            var stored = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), Json);
            // Each member falls back on its own, so one bad value keeps the rest of the file.
            return stored is null
                ? defaults
                : new(
                    String.IsNullOrWhiteSpace(stored.ClientDir) ? defaults.ClientDir : stored.ClientDir,
                    Languages.Contains(stored.Language) ? stored.Language : defaults.Language,
                    Channels.Contains(stored.Channel) ? stored.Channel : defaults.Channel);
        } catch (Exception ex) when(ex is IOException or JsonException or UnauthorizedAccessException) { }

        return defaults;
    }

    public void Save(String path)
    {
        // GetFullPath gives a bare file name its directory, so there is a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// A copy of the manifest options, so indenting here leaves them unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(ManifestVerifier.Json) { WriteIndented = true };
}
