namespace LorveVo.Launcher.Core;

/// <summary>
/// One step of an update, as far as the caller is concerned: what is happening, how far
/// through a run that has several steps it is, and how far this one step's download is.
/// </summary>
/// <param name="Step">What is being done.</param>
/// <param name="Current">Which of <paramref name="Count"/> this is, from 1; 0 where that does not apply.</param>
/// <param name="Count">How many of that are being fetched; 0 where that does not apply.</param>
/// <param name="Received">How much of this step's download has arrived.</param>
/// <param name="Total">How big this step's download is; 0 where there is none.</param>
public sealed record UpdateStatus(
   UpdateStep Step,
   int Current,
   int Count,
   long Received,
   long Total);
