/*
 * Turns an object graph into a byte array with BinaryFormatter and back again; every object in the
 * graph must be of a serializable type, and Deserialize reads one graph from the start of the
 * array.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Software.Runtime.Serialization
{
    /// <summary>
    /// 对象二进制序列化
    /// </summary>
    public static class Binary
    {
        public static byte[] Serialize(object obj)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, obj);
            return stream.ToArray();
        }

        public static object Deserialize(byte[] data)
        {
            return new BinaryFormatter().Deserialize(new MemoryStream(data));
        }
    }
}
