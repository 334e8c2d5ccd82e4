namespace LorveVo.Launcher.Core;

/// <summary>What would be fetched next, and how far along the client is.</summary>
public sealed record UpdatePlan(
   UpdateKind Kind,
   IReadOnlyList<PatchInfo> Patches,
   FullReason Reason,
   long DownloadSize)
{
   /// <summary>The client needs nothing and the launcher will start the game.</summary>
   public static UpdatePlan UpToDate { get; } = new(UpdateKind.UpToDate, [], FullReason.None, 0);

   /// <summary>
   /// Whether the plan carries on by itself: always for patches, and for a full client
   /// unless none was installed.
   /// </summary>
   public bool StartsByItself => Kind switch
   {
      UpdateKind.Patches => true,
      UpdateKind.FullClient => Reason is not FullReason.NotInstalled,
      _ => false
   };
}
