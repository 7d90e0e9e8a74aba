// Stand-in for the CAD host's file archives and options (RhinoCommon).
using System.IO;

namespace Rhino.FileIO
{
    public class FileWriteOptions { }

    public class FileReadOptions { }

    /// <summary>Writes a plug-in's document data into memory.</summary>
    public class BinaryArchiveWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        internal BinaryArchiveWriter() { writer = new BinaryWriter(stream); }

        public void WriteString(string value) => writer.Write(value ?? "");

        internal byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    public class BinaryArchiveReader
    {
        readonly BinaryReader reader;

        internal BinaryArchiveReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }

        public string ReadString() => reader.ReadString();
    }
}
