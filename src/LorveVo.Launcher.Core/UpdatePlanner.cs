namespace LorveVo.Launcher.Core;

/// <summary>
/// Decides what needs fetching for an installed client when the manifest is as given.
///
/// Below the manifest's minimum a client cannot be patched and has to be reinstalled; when
/// the chain of patches is bigger than the full client, the full client is fetched instead.
/// </summary>
public static class UpdatePlanner
{
   /// <summary>
   /// The plan for a client at <paramref name="installed"/>; <paramref name="installed"/> is
   /// <c>null</c> if the client's version is not known, which makes it a fresh install.
   /// </summary>
   public static UpdatePlan Plan(int? installed, Manifest manifest)
   {
      ArgumentNullException.ThrowIfNull(manifest);

      if (installed is not { } version)
      {
         return FullClient(FullReason.NotInstalled);
      }

      if (version == manifest.Latest){
         return UpdatePlan.UpToDate;
      }
      if (version > manifest.Latest)
      {
         // a channel rolled back - the client is newer than what is being offered, and
         // patching it in that case is exactly what this stops
         return FullClient(FullReason.NewerThanServer);
      }
      if (version < manifest.Minimum)
      {
         return FullClient(FullReason.TooOld);
      }

      // the chain of patches that carries it from where it is to the latest release
      List<PatchInfo> chain = [];
      int current = version;
      while (current < manifest.Latest)
      {
         // Only patches that move forward qualify, so the loop always ends. Where several start at
         // one version, the first listed wins.
         PatchInfo step = manifest.Patches.FirstOrDefault(p => p.From == current && p.To > current);
         if (step is null)
         {
            return FullClient(FullReason.NoPatchPath);
         }

         chain.Add(step);
         current = step.To;
      }

      // A patch can overshoot: with 3→5 when the latest is 4, the chain ends at 5 and there is no
      // exact path.
      if (current != manifest.Latest)
      {
         return FullClient(FullReason.NoPatchPath);
      }

      long download = chain.Sum(p => p.Size);
      // Patches give way only to a full client of the latest version with a known size. For
      // example, 40+30+50=120 against a full size of 100 fetches the full client.
      return manifest.Full.Version == manifest.Latest
         && manifest.Full.Size > 0
         && download > manifest.Full.Size
            ? FullClient(FullReason.PatchesBiggerThanFull)
            : new UpdatePlan(UpdateKind.Patches, chain, FullReason.None, download);

      UpdatePlan FullClient(FullReason reason)
         => new(UpdateKind.FullClient, [], reason, manifest.Full.Size);
   }
}
