namespace LorveVo.Launcher.Core;

/// <summary>
/// Values the server wants the launcher to have been built with.
/// </summary>
/// <param name="ManifestBaseUrl">Where the update channel lives.</param>
/// <param name="PublicKey">The key the channel's manifests verify under.</param>
/// <param name="Channel">The server's rollout channel.</param>
/// <param name="ClientDir">Where the client is.</param>
/// <param name="DownloadDir">Where downloads land.</param>
public sealed record LauncherOptions(
   string ManifestBaseUrl,
   string PublicKey,
   string Channel,
   string ClientDir,
   string DownloadDir);
