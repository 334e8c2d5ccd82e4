namespace LorveVo.Launcher.Core;

/// <summary>
/// Updating the launcher itself.
///
/// The server offers a launcher with a version, a URL and a SHA-256 checksum; the download
/// is checked against that checksum.
///
/// The replacement itself is the usual Windows trick: a running .exe may be renamed but not
/// overwritten. The running copy is moved aside to <c>.ps-old</c>, the downloaded copy takes
/// its place, and the new one is what the next launch runs. The leftovers are removed when
/// they can be, quietly.
/// </summary>
public static class SelfUpdater
{
   /// <summary>Whether <paramref name="offered"/> names a newer launcher than <paramref name="running"/>.</summary>
   public static bool IsNewer(LauncherInfo offered, System.Version running)
   {
      ArgumentNullException.ThrowIfNull(offered);

      // An offer without a link or hash, or with an unreadable version, is never newer.
      return !string.IsNullOrEmpty(offered.Url)
         && !string.IsNullOrEmpty(offered.Sha256)
         && System.Version.TryParse(offered.Version, out var version)
         && version > running;
   }

   /// <summary>
   /// Replaces <paramref name="runningExe"/> with what <paramref name="offered"/> points
   /// at, checked against its SHA-256, and returns the path of the executable that will
   /// run next time. The old copy is left beside it as <c>*.ps-old</c>, for
   /// <see cref="CleanUp"/> to remove once nothing is using it.
   /// </summary>
   public static async Task<string> ReplaceAsync(Downloader downloader, LauncherInfo offered,
      string runningExe, IProgress<DownloadProgress> progress = null, CancellationToken ct = default)
   {
      ArgumentNullException.ThrowIfNull(downloader);
      ArgumentNullException.ThrowIfNull(offered);

      string downloaded = runningExe + ".ps-new";
      // Size 0, as the offer gives none, so only the hash checks it; the running copy stays
      // untouched until the download passes.
      await downloader.DownloadAsync([offered.Url], 0, offered.Sha256, downloaded, progress, ct).ConfigureAwait(false);

      string old = runningExe + ".ps-old";
      // Overwriting replaces a .ps-old that an earlier CleanUp couldn't remove.
      File.Move(runningExe, old, true);
      try
      {
         File.Move(downloaded, runningExe);
      }
      catch
      {
         // no second executable to put in its place, and the launcher would not start
         // at all next time - put the one just taken aside back where it was
         File.Move(old, runningExe, true);
         throw;
      }

      return runningExe;
   }

   /// <summary>Removes the previous launcher and a half-finished replacement, if any are left – quietly, since they may be in use.</summary>
   public static void CleanUp(string runningExe)
   {
      try
      {
         // Missing files don't throw, but one that can't be removed skips those after it.
         File.Delete(runningExe + ".ps-old");
         File.Delete(runningExe + ".ps-new");
         File.Delete(runningExe + ".ps-new.part");
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
      }
   }
}
