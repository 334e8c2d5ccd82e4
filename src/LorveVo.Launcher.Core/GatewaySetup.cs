namespace LorveVo.Launcher.Core;

/// <summary>The gateway the client's data names: the locale, the division, its hosts and the port.</summary>
public sealed record GatewaySetup(Byte Locale, String DivisionName, IReadOnlyList<String> Hosts, Int32 Port);
