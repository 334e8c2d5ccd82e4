namespace LorveVo.Pk2;

/// <summary>The kind of an entry in a `.pk2` directory.</summary>
public enum Pk2EntryType : byte
{
    /// <summary>An unused slot.</summary>
    Empty = 0,

    /// <summary>A directory.</summary>
    Folder = 1,

    /// <summary>A file.</summary>
    File = 2,
}
