namespace LorveVo.Launcher.Core;

/// <summary>Raised for anything about a manifest that makes trusting it impossible.</summary>
public sealed class ManifestException : Exception
{
   /// <summary>Creates an exception describing why a manifest was rejected.</summary>
   public ManifestException(string message, Exception inner = null) : base(message, inner)
   {
   }
}
