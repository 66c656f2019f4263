/*
 * Packs a list of values into one byte array and unpacks it again, and formats collections and
 * counts as text for log lines.
 */
using System.Collections;
using System.Collections.Generic;
using uLink;

namespace uLobby
{
    /// <summary>
    /// Value lists as stored in accounts and server entries, and the text helpers for logs.
    /// </summary>
    internal static class Common
    {
        public static byte[] SerializeAccountData(object[] values)
        {
            BitStream stream = new BitStream(true);
            foreach (object value in values)
            {
                // Writes each value with no count in front, so the reader below must rely on
                // reaching the end of the data.
                stream.WriteObject(value);
            }
            return stream.data;
        }

        public static object[] DeserializeAccountData(byte[] data)
        {
            BitStream stream = new BitStream(data, true);
            List<object> values = new List<object>();
            // Reads until no bytes remain. ReadObject gets no type, so the stream alone decides
            // each value. Empty data gives an empty array.
            while (stream.bytesRemaining > 0)
            {
                values.Add(stream.ReadObject());
            }
            return values.ToArray();
        }

        public static string FormatEnumeration(this IEnumerable values)
        {
            List<string> parts = new List<string>();
            foreach (object value in values)
            {
                // A null item prints as "null". For example, 1, null, "a" gives "[1, null, a]".
                parts.Add(value == null ? "null" : value.ToString());
            }
            return "[" + string.Join(", ", parts) + "]";
        }

        public static string FormatUnit(this int count, string unit)
        {
            // Only exactly 1 stays singular: 1 gives "1 file", while 0 or -1 gives "0 files" or
            // "-1 files".
            return count + " " + unit + (count == 1 ? "" : "s");
        }
    }
}
