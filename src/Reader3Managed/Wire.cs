using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Reader3Managed
{
    /// <summary>
    /// Builds request payloads: scalars little-endian, enums as their underlying type, wire
    /// structs through Marshal, lists item by item.
    /// </summary>
    internal static class Wire
    {
        internal static byte[] Pack(params object[] parts)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                foreach (object part in parts)
                {
                    Write(writer, part);
                }
            }
            return stream.ToArray();
        }

        private static void Write(BinaryWriter writer, object part)
        {
            switch (part)
            {
                case byte value: writer.Write(value); break;
                case bool value: writer.Write(value); break;
                case ushort value: writer.Write(value); break;
                case int value: writer.Write(value); break;
                case uint value: writer.Write(value); break;
                case float value: writer.Write(value); break;
                case byte[] value: writer.Write(value); break;
                case Enum value: Write(writer, Convert.ChangeType(value, value.GetTypeCode())); break;
                case IEnumerable list:
                    foreach (object item in list)
                    {
                        Write(writer, item);
                    }
                    break;
                default:
                    byte[] bytes = new byte[Marshal.SizeOf(part)];
                    GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    Marshal.StructureToPtr(part, pin.AddrOfPinnedObject(), false);
                    pin.Free();
                    writer.Write(bytes);
                    break;
            }
        }
    }

    /// <summary>
    /// Reads a reply: scalars little-endian, wire structs through Marshal.
    /// </summary>
    internal sealed class Reply : BinaryReader
    {
        internal Reply(byte[] data, int length)
            : base(new MemoryStream(data, 0, length))
        {
        }

        internal T Read<T>() where T : struct
        {
            byte[] bytes = ReadBytes(Marshal.SizeOf<T>());
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            T value = Marshal.PtrToStructure<T>(pin.AddrOfPinnedObject());
            pin.Free();
            return value;
        }

        /// <summary>
        /// Reads up to count records, or all that are left.
        /// </summary>
        internal T[] ReadAll<T>(int count = int.MaxValue) where T : struct
        {
            var list = new List<T>();
            while (list.Count < count && BaseStream.Position < BaseStream.Length)
            {
                list.Add(Read<T>());
            }
            return list.ToArray();
        }

        internal byte[] ReadRest()
        {
            return ReadBytes((int)(BaseStream.Length - BaseStream.Position));
        }

        /// <summary>
        /// A time as the device reports it: its epoch in seconds since 1970, the seconds since
        /// that epoch, and the untrusted flag.
        /// </summary>
        internal EpdTime ReadTime()
        {
            return new EpdTime(EpdTime.FromUnix(ReadUInt32()), ReadUInt32(), ReadBoolean());
        }
    }
}
