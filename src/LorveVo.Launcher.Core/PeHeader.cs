using System.Globalization;
using System.Linq;

namespace LorveVo.Launcher.Core;

/// <summary>
/// What a PE executable's headers say about how it was built: its bitness, whether
/// DEP (NX_COMPAT) and ASLR (DYNAMIC_BASE) are switched on, whether it carries base
/// relocations, and which of its sections hold code, are executable or writable.
/// </summary>
public sealed record PeHeader(
   bool Is32Bit,
   bool NxCompat,
   bool DynamicBase,
   bool HasRelocations,
   IReadOnlyList<PeSection> Sections)
{
   /// <summary>Bits of the optional header's <c>DllCharacteristics</c>.</summary>
   private const ushort
      DllCharDynamicBase = 0x0040,
      DllCharNxCompat = 0x0100;

   /// <summary>Bits of a section header's <c>Characteristics</c>.</summary>
   private const uint
      ScnCode = 0x00000020,
      ScnExecute = 0x20000000,
      ScnWrite = 0x80000000;

   /// <summary>
   /// Read from <paramref name="path"/>; <c>null</c> if it is not a usable PE.
   /// </summary>
   public static PeHeader Read(string path)
   {
      using var file = File.OpenRead(path);
      using var reader = new BinaryReader(file);

      // A DOS header is 64 bytes; anything shorter cannot hold the PE offset read from 0x3C.
      if (file.Length < 0x40 || reader.ReadUInt16() != 0x5A4D)  // "MZ"
      {
         return null;
      }

      file.Position = 0x3C;
      int peOffset = reader.ReadInt32();
      // The 4-byte PE signature and the 20-byte file header after it must both fit, hence 24.
      if (peOffset <= 0 || peOffset > file.Length - 24)
      {
         return null;
      }

      file.Position = peOffset;
      if (reader.ReadUInt32() != 0x00004550 /* "PE\0\0" */)
      {
         return null;
      }

      reader.ReadUInt16();                           // machine
      ushort sectionCount = reader.ReadUInt16();
      file.Position += 12;                           // timestamp, symbol offsets and count
      ushort optionalSize = reader.ReadUInt16();
      reader.ReadUInt16();                           // file characteristics

      long optional = file.Position;
      ushort magic = reader.ReadUInt16();
      bool is32 = magic == 0x10B;                    // 0x20B is the 64-bit optional header
      if (!is32 && magic != 0x20B)
      {
         return null;
      }

      // DllCharacteristics, and whether there is a base-relocation directory to read
      file.Position = optional + 70;
      // DllCharacteristics sits 70 bytes into the optional header in both the 32- and 64-bit
      // layouts.
      ushort characteristics = reader.ReadUInt16();
      // Data directories are 8-byte address/size pairs. Entry 5 is base relocations, so at least
      // six entries are needed, and +4 reads that entry's size.
      long dataDirectories = optional + (is32 ? 96 : 112);
      bool hasRelocations = ReadAt(reader, file, dataDirectories - 4) > 5   // NumberOfRvaAndSizes
         && ReadAt(reader, file, dataDirectories + (5 * 8) + 4) != 0;       // .reloc present

      // the section table that follows the optional header
      List<PeSection> sections = [];
      // The optional header's declared size varies, so it, not a fixed length, locates the section
      // table.
      file.Position = optional + optionalSize;
      // Each section header is 40 bytes. A truncated table yields fewer sections instead of a read
      // past the end.
      for (int i = 0; i < sectionCount && file.Position + 40 <= file.Length; i++)
      {
         // Names are 8 bytes padded with NULs, and a full 8-character name has no terminator.
         string name = new([.. reader.ReadBytes(8).TakeWhile(b => b != 0).Select(b => (char)b)]);

         // 8 name bytes plus these 28 leave the last 4 as Characteristics, ending exactly on the
         // next 40-byte header.
         file.Position += 28;                        // VirtualSize, VirtualAddress, raw sizes/offsets
         uint flags = reader.ReadUInt32();

         sections.Add(new PeSection(name,
            (flags & ScnCode) != 0,
            (flags & ScnExecute) != 0,
            (flags & ScnWrite) != 0));
      }

      return new PeHeader(is32,
         (characteristics & DllCharNxCompat) != 0,
         (characteristics & DllCharDynamicBase) != 0,
         hasRelocations,
         sections);
   }

   /// <summary>
   /// What the build has turned on and off, as one line of text.
   /// </summary>
   public string Describe()
   {
      // For example ".text(code,x) .data(w)"; a section with none of the flags shows as "name()".
      string sections = string.Join(' ', Sections.Select(s => $"{s.Name}({string.Join(",",
         new[] { s.Code ? "code" : null, s.Execute ? "x" : null, s.Write ? "w" : null }
            .Where(x => x is not null))})"));

      return string.Format(CultureInfo.InvariantCulture,
         "{0}-bit, NX_COMPAT {1}, DYNAMIC_BASE {2}, relocations {3}, sections {4}",
         Is32Bit ? 32 : 64,
         YesNo(NxCompat),
         YesNo(DynamicBase),
         YesNo(HasRelocations),
         sections);
   }

   private static string YesNo(bool value) => value ? "yes" : "no";

   /// <summary>
   /// The 32-bit value at <paramref name="position"/> in the file, or 0 if the file does
   /// not reach that far.
   /// </summary>
   private static uint ReadAt(BinaryReader reader, Stream file, long position)
   {
      // A directory lying past the end reads as 0, which counts as no relocations.
      if (position + 4 > file.Length)
      {
         return 0;
      }

      file.Position = position;
      return reader.ReadUInt32();
   }
}
