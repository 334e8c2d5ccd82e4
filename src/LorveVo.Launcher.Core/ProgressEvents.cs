namespace LorveVo.Launcher.Core;

/// <summary>Cuánto se lleva recibido de una descarga y cuánto es el total.</summary>
public sealed record DownloadProgress(long Received, long Total);
