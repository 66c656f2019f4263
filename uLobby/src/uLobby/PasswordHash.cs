/*
 * Stores a password as its SHA-256 digest of the UTF-8 text, or as raw digest bytes that were
 * received. No password is kept as a zero-length hash. Hashes are compared in constant time.
 */
using System.Security.Cryptography;
using System.Text;

namespace uLobby
{
    /// <summary>
    /// SHA-256 of a connect password, sent by a client as hail data. No password gives the empty hash.
    /// </summary>
    internal class PasswordHash
    {
        public static readonly PasswordHash Empty = new PasswordHash(new byte[0]);

        public readonly byte[] bytes;

        public PasswordHash(string password)
        {
            // Null and "" both give the zero-length hash. Any other text gives 32 bytes.
            bytes = string.IsNullOrEmpty(password) ? new byte[0] : SHA256.HashData(Encoding.UTF8.GetBytes(password));
        }

        public PasswordHash(byte[] bytes)
        {
            // Turns null bytes into an empty array, so bytes is never null and IsEmpty and Equals
            // can read it directly.
            this.bytes = bytes ?? new byte[0];
        }

        public bool IsEmpty()
        {
            return bytes.Length == 0;
        }

        public override bool Equals(object obj)
        {
            PasswordHash other = obj as PasswordHash;
            // FixedTimeEquals returns false when the lengths differ. Otherwise its running time
            // does not depend on where the bytes first differ.
            return other != null && CryptographicOperations.FixedTimeEquals(bytes, other.bytes);
        }

        public override int GetHashCode()
        {
            // Takes the first four bytes as an int, or the length when there are fewer. Equal byte
            // arrays therefore always hash the same, and an empty hash gives 0.
            return bytes.Length >= 4 ? System.BitConverter.ToInt32(bytes, 0) : bytes.Length;
        }
    }
}
