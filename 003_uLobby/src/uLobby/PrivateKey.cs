using System;
using System.Linq;
using System.Security.Cryptography;

namespace uLobby
{
    /// <summary>
    /// An RSA private key. Its text is PEM (PKCS#8), so ToString reveals the key; keys are equal
    /// when their key bytes are.
    /// </summary>
    public class PrivateKey
    {
        #region Members

        private readonly byte[] _keyBytes;

        #endregion

        #region Constructors

        /// <summary>
        /// Takes PEM text holding an unencrypted RSA private key (PKCS#1 or PKCS#8).
        /// </summary>
        public PrivateKey(string keyText)
        {
            if (keyText == null)
            {
                throw new ArgumentNullException("keyText");
            }
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(keyText);
                _keyBytes = rsa.ExportPkcs8PrivateKey();
            }
        }

        private PrivateKey(byte[] keyBytes)
        {
            _keyBytes = keyBytes;
        }

        #endregion

        /// <summary>
        /// A new 2048-bit key.
        /// </summary>
        public static PrivateKey Generate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                return new PrivateKey(rsa.ExportPkcs8PrivateKey());
            }
        }

        internal RSA CreateRsa()
        {
            RSA rsa = RSA.Create();
            int bytesRead;
            rsa.ImportPkcs8PrivateKey(_keyBytes, out bytesRead);
            return rsa;
        }

        internal PublicKey GetPublicKey()
        {
            using (RSA rsa = CreateRsa())
            {
                return new PublicKey(rsa.ExportSubjectPublicKeyInfo());
            }
        }

        #region Operators

        public static bool operator ==(PrivateKey key1, PrivateKey key2)
        {
            return ReferenceEquals(key1, null) ? ReferenceEquals(key2, null) : key1.Equals(key2);
        }

        public static bool operator !=(PrivateKey key1, PrivateKey key2)
        {
            return !(key1 == key2);
        }

        #endregion

        #region Object explicit implementation

        public override bool Equals(object obj)
        {
            PrivateKey other = obj as PrivateKey;
            return !ReferenceEquals(other, null) && _keyBytes.SequenceEqual(other._keyBytes);
        }

        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            hash.AddBytes(_keyBytes);
            return hash.ToHashCode();
        }

        public override string ToString()
        {
            return PemEncoding.WriteString("PRIVATE KEY", _keyBytes);
        }

        #endregion
    }
}
