/*
 * Extension methods that turn an object graph into bytes with BinaryFormatter and back. Serialize
 * needs serializable types. Deserialize returns null, rather than throwing, when the result is not
 * a T.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace WPFExtensionLibrary.General
{
  public static class SerializationHelp
  {
    public static byte[] Serialize(this object src)
    {
      using (var memoryStream = new MemoryStream())
      {
        var formatter = new BinaryFormatter();
        formatter.Serialize(memoryStream, src);
        return memoryStream.ToArray();
      }
    }
    public static T Deserialize<T>(this byte[] src) where T : class
    {
      using (var ms = new MemoryStream(src))
      {
        BinaryFormatter formatter = new BinaryFormatter();
        return formatter.Deserialize(ms) as T;
      }
    }
  }
}
