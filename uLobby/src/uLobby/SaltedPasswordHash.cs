/*
 * Stores a password as a PBKDF2-SHA256 hash under a random per-instance salt, and checks a
 * candidate password by deriving it again with the stored salt and comparing the results in
 * constant time. The static constructor registers Deserialize and Serialize with
 * uGameDB.BitStreamCodec once, guarded by a lock and flag, so that instances travel as two byte
 * arrays: salt, then hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace uLobby
{
    /// <summary>
    /// An account password as PBKDF2-SHA256 with a random 16-byte salt. Stored through its uGameDB codec.
    /// </summary>
    public class SaltedPasswordHash
    {
        #region Members

        private const int SaltSize = 16;
        private const int HashSize = 32;
        /// <summary>
        /// Every derivation runs 10000 rounds, so Verify costs about as much as construction.
        /// </summary>
        private const int Iterations = 10000;

        private static readonly object _initializeLock = new object();
        private static bool _isInitialized;

        private readonly byte[] _salt;
        private readonly byte[] _hash;

        #endregion

        #region Constructors

        static SaltedPasswordHash()
        {
            EnsureInitialized();
        }

        public SaltedPasswordHash(string password)
        {
            // A fresh salt per instance gives two instances of the same password different hashes.
            _salt = RandomNumberGenerator.GetBytes(SaltSize);
            _hash = Derive(password, _salt);
        }

        private SaltedPasswordHash(byte[] salt, byte[] hash)
        {
            // Null arrays become empty; Verify then compares a 32-byte derivation with an empty
            // hash and returns false.
            _salt = salt ?? new byte[0];
            _hash = hash ?? new byte[0];
        }

        #endregion

        public static void EnsureInitialized()
        {
            lock (_initializeLock)
            {
                // Repeated calls, from the static constructor or from outside, register the codec
                // only once.
                if (_isInitialized)
                {
                    return;
                }
                uGameDB.BitStreamCodec.AddAndMakeArray<SaltedPasswordHash>(Deserialize, Serialize);
                _isInitialized = true;
            }
        }

        /// <summary>
        /// A null password counts as the empty one.
        /// </summary>
        public bool Verify(string password)
        {
            // The comparison time does not depend on where the bytes differ, and differing lengths
            // return false.
            return CryptographicOperations.FixedTimeEquals(_hash, Derive(password, _salt));
        }

        private static byte[] Derive(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        }

        #region (De)Serialization

        private static object Deserialize(uGameDB.BitStream stream, params object[] codecOptions)
        {
            // This read order must match Serialize's write order.
            byte[] salt = stream.Read<byte[]>();
            byte[] hash = stream.Read<byte[]>();
            return new SaltedPasswordHash(salt, hash);
        }

        private static void Serialize(uGameDB.BitStream stream, object value, params object[] codecOptions)
        {
            SaltedPasswordHash passwordHash = (SaltedPasswordHash)value;
            stream.Write<byte[]>(passwordHash._salt);
            stream.Write<byte[]>(passwordHash._hash);
        }

        #endregion

        #region Object explicit implementation

        /// <summary>
        /// Salt and hash in hex.
        /// </summary>
        public override string ToString()
        {
            // A 16-byte salt gives 32 hex characters, then the colon, then 64 for the hash.
            return Convert.ToHexString(_salt) + ":" + Convert.ToHexString(_hash);
        }

        #endregion
    }
}
