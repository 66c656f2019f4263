// BitStream, BitStreamCodec and BitStreamTypeCode: replacement for the value streams of the outside
// networking library (uLink) and database client (uGameDB). This one file is compiled into both stub
// projects: into uGameDB under namespace uGameDB (UGAMEDB defined), into uLink under namespace uLink;
// each build has its own codec registry. Numbers are little-endian, fixed width.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

#if UGAMEDB
namespace uGameDB
#else
namespace uLink
#endif
{
    /// <summary>One-byte tags written before each value of a type-safe stream.</summary>
    public enum BitStreamTypeCode : byte {
        Undefined = 0,
        Boolean,
        Byte,
        SByte,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Single,
        Double,
        String,
        Bytes,
        Array
    }

    /// <summary>
    /// Values written one after the other. A type-safe stream puts a type tag before each value (an array
    /// also gets its element tag) and checks it on read; other streams hold the values alone. Strings,
    /// byte[] and arrays carry their length (-1 for null); values of reference-type codec types a
    /// presence byte.
    /// </summary>
    public class BitStream {
        readonly List<byte> buffer;
        int readPosition;

        public BitStream(bool isTypeSafe) {
            buffer = new List<byte>();
            this.isTypeSafe = isTypeSafe;
        }

        public BitStream(byte[] data, bool isTypeSafe) {
            if(data == null) {
                throw new ArgumentNullException("data");
            }
            buffer = new List<byte>(data);
            this.isTypeSafe = isTypeSafe;
        }

        public bool isTypeSafe { get; set; }

        /// <summary>A copy of all bytes held, read or not.</summary>
        public byte[] data {
            get { return buffer.ToArray(); }
        }

        public int bytesRemaining {
            get { return buffer.Count - readPosition; }
        }

        #region Public reads and writes

        /// <summary>Writes by typeof(T); by the value's runtime type when typeof(T) has no encoding (object, interfaces, bases).</summary>
        public void Write<T>(T value, params object[] codecOptions) {
            Type type = typeof(T);
            if(value != null && !IsSupported(type)) {
                type = value.GetType();
            }
            WriteValue(type, value, codecOptions);
        }

        public T Read<T>(params object[] codecOptions) {
            return (T)ReadObject(typeof(T), codecOptions);
        }

        public void WriteObject(object value, params object[] codecOptions) {
            if(value == null) {
                throw new ArgumentNullException("value", "A null value has no runtime type; write it with Write<T>");
            }
            WriteValue(value.GetType(), value, codecOptions);
        }

        /// <summary>Reads by the given type; object on a type-safe stream reads by the tag.</summary>
        public object ReadObject(Type type, params object[] codecOptions) {
            if(type == null) {
                throw new ArgumentNullException("type");
            }
            if(type == typeof(object) && isTypeSafe) {
                return ReadObject();
            }
            return ReadValue(type, codecOptions);
        }

        /// <summary>Type-safe streams only: reads the next value of a built-in type (or array of one) by its tag.</summary>
        public object ReadObject() {
            if(!isTypeSafe) {
                throw new InvalidOperationException("ReadObject() needs a type-safe stream");
            }
            BitStreamTypeCode code = (BitStreamTypeCode)ReadRawByte();
            if(code == BitStreamTypeCode.Array) {
                BitStreamTypeCode elementCode = (BitStreamTypeCode)ReadRawByte();
                Type elementType = BuiltInType(elementCode);
                if(elementType == null) {
                    throw new InvalidOperationException("Cannot read an array of tag " + elementCode + " without its type");
                }
                return ReadArrayBody(elementType, null);
            }
            if(BuiltInType(code) == null) {
                throw new InvalidOperationException("Cannot read a value of tag " + code + " without its type");
            }
            return ReadBuiltIn(code);
        }

        public bool ReadBoolean() {
            return Read<bool>();
        }

        public byte ReadByte() {
            return Read<byte>();
        }

        public int ReadInt32() {
            return Read<int>();
        }

        public uint ReadUInt32() {
            return Read<uint>();
        }

        public string ReadString() {
            return Read<string>();
        }

        #endregion

        #region Encoding

        static bool IsSupported(Type type) {
            if(type.IsEnum || BuiltInCode(type) != BitStreamTypeCode.Undefined) {
                return true;
            }
            if(type.IsArray) {
                return type.GetArrayRank() == 1 && IsSupported(type.GetElementType());
            }
            return BitStreamCodec.Find(type) != null;
        }

        /// <summary>The tag a value of this type is written with.</summary>
        static BitStreamTypeCode TagOf(Type type) {
            if(type.IsEnum) {
                type = Enum.GetUnderlyingType(type);
            }
            BitStreamTypeCode code = BuiltInCode(type);
            if(code != BitStreamTypeCode.Undefined) {
                return code;
            }
            if(type.IsArray) {
                return BitStreamTypeCode.Array;
            }
            return GetCodec(type).typeCode;
        }

        static BitStreamTypeCode BuiltInCode(Type type) {
            switch(Type.GetTypeCode(type)) {
                case TypeCode.Boolean: return BitStreamTypeCode.Boolean;
                case TypeCode.Byte: return BitStreamTypeCode.Byte;
                case TypeCode.SByte: return BitStreamTypeCode.SByte;
                case TypeCode.Int16: return BitStreamTypeCode.Int16;
                case TypeCode.UInt16: return BitStreamTypeCode.UInt16;
                case TypeCode.Int32: return BitStreamTypeCode.Int32;
                case TypeCode.UInt32: return BitStreamTypeCode.UInt32;
                case TypeCode.Int64: return BitStreamTypeCode.Int64;
                case TypeCode.UInt64: return BitStreamTypeCode.UInt64;
                case TypeCode.Single: return BitStreamTypeCode.Single;
                case TypeCode.Double: return BitStreamTypeCode.Double;
                case TypeCode.String: return BitStreamTypeCode.String;
            }
            return type == typeof(byte[]) ? BitStreamTypeCode.Bytes : BitStreamTypeCode.Undefined;
        }

        static Type BuiltInType(BitStreamTypeCode code) {
            switch(code) {
                case BitStreamTypeCode.Boolean: return typeof(bool);
                case BitStreamTypeCode.Byte: return typeof(byte);
                case BitStreamTypeCode.SByte: return typeof(sbyte);
                case BitStreamTypeCode.Int16: return typeof(short);
                case BitStreamTypeCode.UInt16: return typeof(ushort);
                case BitStreamTypeCode.Int32: return typeof(int);
                case BitStreamTypeCode.UInt32: return typeof(uint);
                case BitStreamTypeCode.Int64: return typeof(long);
                case BitStreamTypeCode.UInt64: return typeof(ulong);
                case BitStreamTypeCode.Single: return typeof(float);
                case BitStreamTypeCode.Double: return typeof(double);
                case BitStreamTypeCode.String: return typeof(string);
                case BitStreamTypeCode.Bytes: return typeof(byte[]);
            }
            return null;
        }

        static BitStreamCodec.Entry GetCodec(Type type) {
            BitStreamCodec.Entry codec = BitStreamCodec.Find(type);
            if(codec == null) {
                throw new InvalidOperationException("No BitStream codec for type " + type.FullName);
            }
            return codec;
        }

        void WriteValue(Type type, object value, object[] codecOptions) {
            if(type.IsEnum) {
                type = Enum.GetUnderlyingType(type);
                value = value == null ? null : Convert.ChangeType(value, type);
            }
            BitStreamTypeCode code = BuiltInCode(type);
            if(code != BitStreamTypeCode.Undefined) {
                WriteTag(code);
                WriteBuiltIn(code, value);
            } else if(type.IsArray) {
                if(type.GetArrayRank() != 1) {
                    throw new InvalidOperationException("Only one-dimensional arrays can be written: " + type.FullName);
                }
                Type elementType = type.GetElementType();
                WriteTag(BitStreamTypeCode.Array);
                WriteTag(TagOf(elementType));
                Array array = (Array)value;
                WriteRaw(array == null ? -1 : array.Length);
                if(array != null) {
                    for(int i = 0; i < array.Length; i++) {
                        WriteValue(elementType, array.GetValue(i), codecOptions);
                    }
                }
            } else {
                BitStreamCodec.Entry codec = GetCodec(type);
                WriteTag(codec.typeCode);
                if(!type.IsValueType) {
                    WriteRawByte(value == null ? (byte)0 : (byte)1);
                    if(value == null) {
                        return;
                    }
                }
                codec.serializer(this, value, codecOptions);
            }
        }

        object ReadValue(Type type, object[] codecOptions) {
            if(type.IsEnum) {
                return Enum.ToObject(type, ReadValue(Enum.GetUnderlyingType(type), codecOptions));
            }
            BitStreamTypeCode code = BuiltInCode(type);
            if(code != BitStreamTypeCode.Undefined) {
                CheckTag(code, type);
                return ReadBuiltIn(code);
            }
            if(type.IsArray) {
                if(type.GetArrayRank() != 1) {
                    throw new InvalidOperationException("Only one-dimensional arrays can be read: " + type.FullName);
                }
                Type elementType = type.GetElementType();
                CheckTag(BitStreamTypeCode.Array, type);
                CheckTag(TagOf(elementType), elementType);
                return ReadArrayBody(elementType, codecOptions);
            }
            BitStreamCodec.Entry codec = GetCodec(type);
            CheckTag(codec.typeCode, type);
            if(!type.IsValueType && ReadRawByte() == 0) {
                return null;
            }
            return codec.deserializer(this, codecOptions);
        }

        Array ReadArrayBody(Type elementType, object[] codecOptions) {
            int length = ReadRawInt32();
            if(length < 0) {
                return null;
            }
            // Each element takes a byte or more, except a value type's codec output on a stream that is not type-safe.
            bool sized = isTypeSafe || !elementType.IsValueType || elementType.IsEnum || BuiltInCode(elementType) != BitStreamTypeCode.Undefined;
            if(sized && length > buffer.Count - readPosition) {
                throw new EndOfStreamException("Array length " + length + " is past the end of the BitStream");
            }
            Array array = Array.CreateInstance(elementType, length);
            for(int i = 0; i < length; i++) {
                array.SetValue(ReadValue(elementType, codecOptions), i);
            }
            return array;
        }

        void WriteTag(BitStreamTypeCode code) {
            if(isTypeSafe) {
                WriteRawByte((byte)code);
            }
        }

        void CheckTag(BitStreamTypeCode expected, Type type) {
            if(!isTypeSafe) {
                return;
            }
            BitStreamTypeCode found = (BitStreamTypeCode)ReadRawByte();
            if(found != expected) {
                throw new InvalidOperationException("BitStream holds a value of tag " + found + " where " + type.FullName + " (tag " + expected + ") was read");
            }
        }

        void WriteBuiltIn(BitStreamTypeCode code, object value) {
            switch(code) {
                case BitStreamTypeCode.Boolean: WriteRawByte((bool)value ? (byte)1 : (byte)0); break;
                case BitStreamTypeCode.Byte: WriteRawByte((byte)value); break;
                case BitStreamTypeCode.SByte: WriteRawByte((byte)(sbyte)value); break;
                case BitStreamTypeCode.Int16: WriteRaw(BitConverter.GetBytes((short)value)); break;
                case BitStreamTypeCode.UInt16: WriteRaw(BitConverter.GetBytes((ushort)value)); break;
                case BitStreamTypeCode.Int32: WriteRaw((int)value); break;
                case BitStreamTypeCode.UInt32: WriteRaw(BitConverter.GetBytes((uint)value)); break;
                case BitStreamTypeCode.Int64: WriteRaw(BitConverter.GetBytes((long)value)); break;
                case BitStreamTypeCode.UInt64: WriteRaw(BitConverter.GetBytes((ulong)value)); break;
                case BitStreamTypeCode.Single: WriteRaw(BitConverter.GetBytes((float)value)); break;
                case BitStreamTypeCode.Double: WriteRaw(BitConverter.GetBytes((double)value)); break;
                case BitStreamTypeCode.String: WriteSized(value == null ? null : Encoding.UTF8.GetBytes((string)value)); break;
                case BitStreamTypeCode.Bytes: WriteSized((byte[])value); break;
            }
        }

        object ReadBuiltIn(BitStreamTypeCode code) {
            switch(code) {
                case BitStreamTypeCode.Boolean: return ReadRawByte() != 0;
                case BitStreamTypeCode.Byte: return ReadRawByte();
                case BitStreamTypeCode.SByte: return (sbyte)ReadRawByte();
                case BitStreamTypeCode.Int16: return BitConverter.ToInt16(ReadRaw(2), 0);
                case BitStreamTypeCode.UInt16: return BitConverter.ToUInt16(ReadRaw(2), 0);
                case BitStreamTypeCode.Int32: return ReadRawInt32();
                case BitStreamTypeCode.UInt32: return BitConverter.ToUInt32(ReadRaw(4), 0);
                case BitStreamTypeCode.Int64: return BitConverter.ToInt64(ReadRaw(8), 0);
                case BitStreamTypeCode.UInt64: return BitConverter.ToUInt64(ReadRaw(8), 0);
                case BitStreamTypeCode.Single: return BitConverter.ToSingle(ReadRaw(4), 0);
                case BitStreamTypeCode.Double: return BitConverter.ToDouble(ReadRaw(8), 0);
                case BitStreamTypeCode.String: {
                    byte[] bytes = ReadSized();
                    return bytes == null ? null : Encoding.UTF8.GetString(bytes);
                }
                case BitStreamTypeCode.Bytes: return ReadSized();
            }
            throw new InvalidOperationException("Not a built-in tag: " + code);
        }

        #endregion

        #region Raw bytes

        void WriteRawByte(byte value) {
            buffer.Add(value);
        }

        void WriteRaw(byte[] bytes) {
            if(!BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }
            buffer.AddRange(bytes);
        }

        void WriteRaw(int value) {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            buffer.AddRange(bytes);
        }

        void WriteSized(byte[] bytes) {
            WriteRaw(bytes == null ? -1 : bytes.Length);
            if(bytes != null) {
                buffer.AddRange(bytes);
            }
        }

        byte ReadRawByte() {
            return ReadBytes(1)[0];
        }

        /// <summary>Reads a little-endian number's bytes, in machine order.</summary>
        byte[] ReadRaw(int count) {
            byte[] bytes = ReadBytes(count);
            if(!BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        int ReadRawInt32() {
            return BinaryPrimitives.ReadInt32LittleEndian(ReadBytes(4));
        }

        byte[] ReadSized() {
            int length = ReadRawInt32();
            return length < 0 ? null : ReadBytes(length);
        }

        byte[] ReadBytes(int count) {
            if(count > buffer.Count - readPosition) {
                throw new EndOfStreamException("Read past the end of the BitStream (" + count + " bytes wanted, " + (buffer.Count - readPosition) + " left)");
            }
            byte[] bytes = new byte[count];
            buffer.CopyTo(readPosition, bytes, 0, count);
            readPosition += count;
            return bytes;
        }

        #endregion
    }

    /// <summary>
    /// Codecs for types that are not built in. A registered type's arrays work too. On a miss the type's
    /// static constructor is run once (types register their own codecs there) and the registry looked at again.
    /// </summary>
    public static class BitStreamCodec {
        public delegate object Deserializer(BitStream stream, params object[] codecOptions);
        public delegate void Serializer(BitStream stream, object value, params object[] codecOptions);

        internal sealed class Entry {
            internal Deserializer deserializer;
            internal Serializer serializer;
            internal BitStreamTypeCode typeCode;
        }

        static readonly object sync = new object();
        static readonly Dictionary<Type, Entry> codecs = new Dictionary<Type, Entry>();

        public static void AddAndMakeArray<T>(Deserializer deserializer, Serializer serializer) {
            AddAndMakeArray<T>(deserializer, serializer, BitStreamTypeCode.Undefined, true);
        }

        /// <summary>typeCode is the tag type-safe streams put before a T. Null values of reference types
        /// always round-trip (presence byte), so isNullable changes nothing here.</summary>
        public static void AddAndMakeArray<T>(Deserializer deserializer, Serializer serializer, BitStreamTypeCode typeCode, bool isNullable) {
            if(deserializer == null) {
                throw new ArgumentNullException("deserializer");
            }
            if(serializer == null) {
                throw new ArgumentNullException("serializer");
            }
            Entry entry = new Entry { deserializer = deserializer, serializer = serializer, typeCode = typeCode };
            lock(sync) {
                codecs[typeof(T)] = entry;
            }
        }

        internal static Entry Find(Type type) {
            Entry entry;
            lock(sync) {
                if(codecs.TryGetValue(type, out entry)) {
                    return entry;
                }
            }
            if(type.ContainsGenericParameters) {
                return null;
            }
            // Runs the static constructor only if it has not run yet.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            lock(sync) {
                return codecs.TryGetValue(type, out entry) ? entry : null;
            }
        }
    }
}
