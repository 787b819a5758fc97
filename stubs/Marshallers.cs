// Stand-in for the maker's Ixvera.Proglibs.Ipc2 library, which no registry serves: the message
// buffer and the marshallers of plain values that jdfencoderi calls.
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
  /// <summary>
  /// One message: a reader and a writer over one memory buffer.
  /// </summary>
  public class ByteStream
  {
    private readonly MemoryStream mBuffer;

    internal ByteStream(MemoryStream buffer)
    {
      this.mBuffer = buffer;
      this.Reader = new BinaryReader(buffer);
      this.Writer = new BinaryWriter(buffer);
    }

    public BinaryReader Reader { get; }

    public BinaryWriter Writer { get; }

    internal byte[] ToArray()
    {
      return this.mBuffer.ToArray();
    }
  }

  public static class IntMarshaller
  {
    public static void Encode(BinaryWriter writer, int value, ConnectionHandler ch)
    {
      writer.Write(value);
    }

    public static int Decode(BinaryReader reader, ConnectionHandler ch)
    {
      return reader.ReadInt32();
    }
  }

  public static class ByteMarshaller
  {
    public static void Encode(BinaryWriter writer, byte value, ConnectionHandler ch)
    {
      writer.Write(value);
    }

    public static byte Decode(BinaryReader reader, ConnectionHandler ch)
    {
      return reader.ReadByte();
    }
  }

  public static class BoolMarshaller
  {
    public static int SizeOf(bool value)
    {
      return 1;
    }

    public static void Encode(BinaryWriter writer, bool value, ConnectionHandler ch)
    {
      writer.Write(value);
    }

    public static bool Decode(BinaryReader reader, ConnectionHandler ch)
    {
      return reader.ReadBoolean();
    }
  }

  /// <summary>
  /// A string goes as its UTF-8 byte count, then the bytes; null goes as the count -1.
  /// </summary>
  public static class StringMarshaller
  {
    public static int SizeOf(string value)
    {
      return 4 + (value == null ? 0 : Encoding.UTF8.GetByteCount(value));
    }

    public static void Encode(BinaryWriter writer, string value, ConnectionHandler ch)
    {
      if (value == null)
      {
        writer.Write(-1);
        return;
      }
      var bytes = Encoding.UTF8.GetBytes(value);
      writer.Write(bytes.Length);
      writer.Write(bytes);
    }

    public static string Decode(BinaryReader reader, ConnectionHandler ch)
    {
      int length = reader.ReadInt32();
      return length < 0 ? null : Encoding.UTF8.GetString(reader.ReadBytes(length));
    }
  }
}
