/*
 * Small static helpers: database values to text with a fallback, objects to and from Binary for
 * peer messages, copying like-named properties by reflection, and reading an image file into
 * bytes.
 */
using System;
using System.IO;
using System.Reflection;
using Software.Runtime.Serialization;

namespace Solredex.CC.DigitalHelper
{
    /// <summary>
    /// 数据转换
    /// </summary>
    public static class DigitalConvert
    {
        public static string ToString(object value, string fallback)
        {
            // DBNull counts as null, so ToString(DBNull.Value, "-") gives "-" while ToString(5,
            // "-") gives "5".
            return value == null || value is DBNull ? fallback : value.ToString();
        }
    }

    /// <summary>
    /// 点对点消息中的对象（二进制序列化）
    /// </summary>
    public static class P2PHelper
    {
        public static byte[] GetBinaryFormatData(object obj)
        {
            return Binary.Serialize(obj);
        }

        public static object RetrieveObject(byte[] data)
        {
            return Binary.Deserialize(data);
        }
    }

    /// <summary>
    /// 对象属性复制
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// 把 from 的同名属性复制到 to（类型相同，或 to 为其可空类型），返回 to
        /// </summary>
        public static object copyObject2Vo(object from, object to)
        {
            // Only public properties of the target are visited; a target with no readable source
            // property of the same name is left unchanged.
            foreach (PropertyInfo target in to.GetType().GetProperties())
            {
                PropertyInfo source = from.GetType().GetProperty(target.Name);
                if (source == null || !source.CanRead || !target.CanWrite)
                {
                    continue;
                }
                Type targetType = Nullable.GetUnderlyingType(target.PropertyType) ?? target.PropertyType;
                // Example: a long source fills a long? target, but a long? source is not copied
                // into a long target, and an int source is not copied into a long target.
                if (target.PropertyType.IsAssignableFrom(source.PropertyType) || targetType == source.PropertyType)
                {
                    target.SetValue(to, source.GetValue(from));
                }
            }
            return to;
        }
    }

    /// <summary>
    /// 图片
    /// </summary>
    public static class ImageConvert
    {
        /// <summary>
        /// 读取图片文件的字节，读不到时为空数组
        /// </summary>
        public static byte[] BindImageByte(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                // A missing file and an empty file both yield a zero-length array.
                return new byte[0];
            }
        }
    }
}
