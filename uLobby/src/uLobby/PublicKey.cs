/*
 * Holds an RSA public key as SubjectPublicKeyInfo bytes. It can be built from PEM text or from
 * received bytes, and either way the bytes are imported and exported again before they are stored.
 * It registers a bit-stream codec, gives a new RSA object on request, and compares keys byte for
 * byte. Because every way in goes through the same import and export, a key read from PEM and the
 * same key received from the network compare equal.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace uLobby
{
    /// <summary>
    /// An RSA public key. Its text is PEM (SubjectPublicKeyInfo); keys are equal when their key
    /// bytes are.
    /// </summary>
    public class PublicKey
    {
        #region Members

        /// <summary>
        /// Always holds bytes produced by ExportSubjectPublicKeyInfo, which Equals and GetHashCode
        /// depend on.
        /// </summary>
        private readonly byte[] _keyBytes;

        #endregion

        #region Constructors

        /// <summary>
        /// Registers the codec for single keys and for arrays of keys when the type is first used.
        /// </summary>
        static PublicKey()
        {
            uLink.BitStreamCodec.AddAndMakeArray<PublicKey>(Deserialize, Serialize);
        }

        /// <summary>
        /// Takes PEM text. The text of a private key gives its public part.
        /// </summary>
        public PublicKey(string keyText)
        {
            if (keyText == null)
            {
                throw new ArgumentNullException("keyText");
            }
            using (RSA rsa = RSA.Create())
            {
                // ImportFromPem fails on text that holds no RSA key. If the text holds a private
                // key, only the public part is exported on the next line.
                rsa.ImportFromPem(keyText);
                _keyBytes = rsa.ExportSubjectPublicKeyInfo();
            }
        }

        internal PublicKey(byte[] keyBytes)
        {
            using (RSA rsa = RSA.Create())
            {
                // Malformed bytes throw here, so a bad key is rejected when it is built. Exporting
                // again stores the bytes in the same form the PEM constructor produces.
                rsa.ImportSubjectPublicKeyInfo(keyBytes, out _);
                _keyBytes = rsa.ExportSubjectPublicKeyInfo();
            }
        }

        #endregion

        internal RSA CreateRsa()
        {
            // Each call returns a new RSA object, which the caller owns and must dispose.
            RSA rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(_keyBytes, out _);
            return rsa;
        }

        #region (De)Serialization

        private static object Deserialize(uLink.BitStream stream, params object[] codecOptions)
        {
            // Received bytes go through the checking constructor, so an invalid key fails while it
            // is being read.
            return new PublicKey(stream.Read<byte[]>());
        }

        private static void Serialize(uLink.BitStream stream, object value, params object[] codecOptions)
        {
            stream.Write<byte[]>(((PublicKey)value)._keyBytes);
        }

        #endregion

        #region Operators

        public static bool operator ==(PublicKey key1, PublicKey key2)
        {
            return ReferenceEquals(key1, null) ? ReferenceEquals(key2, null) : key1.Equals(key2);
        }

        public static bool operator !=(PublicKey key1, PublicKey key2)
        {
            return !(key1 == key2);
        }

        #endregion

        #region Object explicit implementation

        public override bool Equals(object obj)
        {
            PublicKey other = obj as PublicKey;
            // Compares the whole byte sequence, which makes keys with the same RSA parameters
            // equal.
            return !ReferenceEquals(other, null) && _keyBytes.SequenceEqual(other._keyBytes);
        }

        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            // Hashes every byte, so keys that are equal under Equals always hash the same.
            hash.AddBytes(_keyBytes);
            return hash.ToHashCode();
        }

        public override string ToString()
        {
            return PemEncoding.WriteString("PUBLIC KEY", _keyBytes);
        }

        #endregion
    }
}
