namespace LorveVo.Launcher.Core;

/// <summary>
/// The rule for turning a path read out of a server's manifest into a path on this machine:
/// it must stay inside the client folder.
/// </summary>
internal static class SafePath
{
   /// <summary>
   /// The full path of <paramref name="relative"/> beneath <paramref name="root"/>,
   /// refusing anything that leads out of it.
   /// </summary>
   /// <exception cref="InvalidDataException">The path leaves <paramref name="root"/>.</exception>
   public static string Under(string root, string relative)
   {
      // An empty path would resolve to the root itself.
      ArgumentException.ThrowIfNullOrEmpty(relative);

      // Backslashes become slashes so that "a\..\b" is caught by the segment check as well.
      string normalised = relative.Replace('\\', '/');
      // The colon test rules out drive-qualified paths on every platform.
      if (Path.IsPathRooted(normalised)
         || normalised.StartsWith('/')
         || normalised.Contains(':', StringComparison.Ordinal)
         || normalised.Split('/').Any(p => p == ".." || p == "."))
      {
         throw new InvalidDataException($"Path \"{relative}\" leaves the client folder.");
      }

      string full = Path.GetFullPath(Path.Combine(root, normalised));
      // The trailing separator keeps a sibling such as "client2" from passing as inside "client".
      string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))
         + Path.DirectorySeparatorChar;

      // by now ".." and rooted paths are out, so what would be left would be the root's own
      // neighbours – sitting next to it, but not in it
      if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
      {
         throw new InvalidDataException($"Path \"{relative}\" leaves the client folder.");
      }

      return full;
   }

   /// <summary>The path beneath <paramref name="root"/> in the manifest's own form, with forward slashes.</summary>
   public static string Relative(string root, string full) => Path.GetRelativePath(root, full).Replace('\\', '/');
}
