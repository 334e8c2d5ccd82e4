namespace LorveVo.Launcher.Core;

/// <summary>One PE section's name and characteristics.</summary>
public sealed record PeSection(string Name, bool Code, bool Execute, bool Write);
