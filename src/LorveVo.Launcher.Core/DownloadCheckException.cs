using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace LorveVo.Launcher.Core;

/// <summary>
/// Un error de descarga con un mensaje para el user.
/// </summary>
public sealed class DownloadCheckException : Exception
{
    /// <summary>
    /// The message is passed on unchanged, because it is the text the user sees.
    /// </summary>
    public DownloadCheckException(string message) : base(message)
    {
    }
}
