using System;
using System.Security.Cryptography;

namespace uLobby
{
    /// <summary>
    /// An RSA private key. Its text is PEM (PKCS#8), so ToString reveals the key.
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
            rsa.ImportPkcs8PrivateKey(_keyBytes, out _);
            return rsa;
        }

        internal PublicKey GetPublicKey()
        {
            using (RSA rsa = CreateRsa())
            {
                return new PublicKey(rsa.ExportSubjectPublicKeyInfo());
            }
        }

        #region Object explicit implementation

        public override string ToString()
        {
            return PemEncoding.WriteString("PRIVATE KEY", _keyBytes);
        }

        #endregion
    }
}
