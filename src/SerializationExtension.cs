/*
 * Protobuf helpers that turn a message into a byte array and back, using a fresh in-memory stream
 * for each call.
 */
using System;
using System.IO;
using ProtoBuf;

namespace Pegasus.Common.MessagingExtensions.NetMQ
{
    internal static class SerializationExtension
    {
        public static byte[] SerializeToBytesByProtoBuf<T>(this T message)
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, message);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Takes the Type at run time because the receiver only learns it from the topic frame.
        /// </summary>
        public static object DeserializeFromBytesByProtoBuf(this byte[] bytes, Type type)
        {
            using (var ms = new MemoryStream(bytes))
            {
                return Serializer.Deserialize(type, ms);
            }
        }
    }
}
