/*
 * Finds the client assembly's version inside a single-file bundle by parsing the bundle layout
 * directly. It scans the start of the file for a fixed signature and follows the header offset
 * stored just before it to the manifest. It then walks the manifest entries to the client's file
 * name and reads the assembly definition from that entry's bytes with System.Reflection.Metadata.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace CylaVel
{
    /// <summary>
    /// Reads the private client assembly embedded in a framework-dependent apphost.
    /// The setup executable must not load that second copy merely to discover which
    /// build is already installed.
    /// </summary>
    internal static class BundledRuntimeVersion
    {
        internal static string ReadRuntime(string path)
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Only the first 16 MiB is searched, so a signature beyond that point is reported as
            // missing.
            var length = (int)Math.Min(file.Length, 16 * 1024 * 1024);
            var buffer = new byte[length];
            file.ReadExactly(buffer);
            var signature = Convert.FromHexString(
                "8b1202b96a612038727b930214d7a03213f5b9e6efae3318ee3b2dce24b36aae");
            var position = buffer.AsSpan().IndexOf(signature);
            // The header offset occupies the 8 bytes just before the signature, so a match at
            // positions 0 to 7 cannot have one.
            if (position < 8) throw new InvalidDataException("Missing .NET bundle signature");
            var header = BitConverter.ToInt64(buffer, position - 8);
            if (header < 0 || header >= file.Length) throw new InvalidDataException(
                "Invalid bundle header offset");
            file.Position = header;
            using var reader = new BinaryReader(file);
            // The manifest's first field must equal 6; the second field and the string after the
            // file count are read only to move past them.
            var major = reader.ReadUInt32();
            _ = reader.ReadUInt32();
            var files = reader.ReadInt32();
            _ = reader.ReadString();
            if (major != 6 || files < 1 || files > 10_000) throw new InvalidDataException(
                "Unsupported bundle manifest");
            // Five 64-bit values between the header and the entry list are skipped.
            for (var read = 0; read < 5; read++) _ = reader.ReadInt64();
            for (var item = 0; item < files; item++)
            {
                var offset = reader.ReadInt64();
                var size = reader.ReadInt64();
                var uncompressed = reader.ReadInt64();
                // Each entry holds an offset, a size, an uncompressed size, one byte and a
                // length-prefixed name.
                _ = reader.ReadByte();
                var name = reader.ReadString();
                // Either file name is accepted, but the assembly name must still be
                // CylaVel-Setup.
                if (name is "CylaVel.dll" or "CylaVel-Setup.dll")
                {
                    // Only uncompressed entries of at most 64 MiB that lie wholly inside the file
                    // are read; comparing offset with file.Length - size avoids overflowing offset
                    // + size.
                    if (uncompressed != 0 || offset < 0 || size < 1 || size > 64L * 1024 * 1024 ||
                        offset > file.Length - size)
                        throw new InvalidDataException("Unsupported or invalid client assembly bounds");
                    file.Position = offset;
                    var image = reader.ReadBytes((int)size);
                    if (image.Length != size) throw new EndOfStreamException();
                    using var extracted = new MemoryStream(image, false);
                    using var readerPe = new PEReader(extracted);
                    var metadata = readerPe.GetMetadataReader();
                    var assemblyDefinition = metadata.GetAssemblyDefinition();
                    if (metadata.GetString(assemblyDefinition.Name) != "CylaVel-Setup")
                        throw new InvalidDataException("Unexpected bundled assembly");
                    return Format(assemblyDefinition.Version);
                }
            }
            throw new InvalidDataException("Client assembly absent from bundle");
        }

        internal static string Format(Version value) =>
            value.Revision > 0 ? value.ToString(4) : value.ToString(3);
    }
}
