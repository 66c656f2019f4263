using System;
using System.Security.Cryptography;

/// <summary>
/// AES-GCM under the session key. A packet is [64][nonce][tag][ciphertext]; the bytes before the
/// nonce are authenticated too.
/// </summary>
internal sealed class SecuritySession {
    internal const byte Header = 64;
    const int NonceSize = 12;
    const int TagSize = 16;

    readonly SymmetricKey key;

    public SecuritySession(SymmetricKey key) {
        if(key == null) {
            throw new ArgumentNullException("key");
        }
        this.key = key;
    }

    public SymmetricKey GetKey() {
        return key;
    }

    public NetworkBuffer Encrypt(NetworkBuffer buffer) {
        return NetworkBuffer.FromBytes(Seal(key.GetBytes(), new byte[] { Header }, buffer.Data));
    }

    /// <summary>
    /// Returns null when the packet is too short, lacks the header or fails authentication.
    /// </summary>
    public NetworkBuffer Decrypt(NetworkBuffer buffer) {
        if(buffer.Data.Length < 1 || buffer.Data[0] != Header) {
            return null;
        }
        byte[] plaintext = Open(key.GetBytes(), buffer.Data, 1);
        return plaintext != null ? NetworkBuffer.FromBytes(plaintext) : null;
    }

    public static byte[] CreateNonce() {
        return RandomNumberGenerator.GetBytes(NonceSize);
    }

    /// <summary>
    /// Returns prefix, nonce, tag and ciphertext, with the prefix as associated data.
    /// </summary>
    internal static byte[] Seal(byte[] key, byte[] prefix, byte[] plaintext) {
        byte[] result = new byte[prefix.Length + NonceSize + TagSize + plaintext.Length];
        byte[] nonce = CreateNonce();
        prefix.CopyTo(result, 0);
        nonce.CopyTo(result, prefix.Length);
        using(AesGcm aes = new AesGcm(key, TagSize)) {
            aes.Encrypt(nonce, plaintext,
                result.AsSpan(prefix.Length + NonceSize + TagSize),
                result.AsSpan(prefix.Length + NonceSize, TagSize),
                prefix);
        }
        return result;
    }

    /// <summary>
    /// Reverses Seal for the data whose first prefixLength bytes are the prefix; null on failure.
    /// </summary>
    internal static byte[] Open(byte[] key, byte[] data, int prefixLength) {
        int ciphertextLength = data.Length - prefixLength - NonceSize - TagSize;
        if(ciphertextLength < 0) {
            return null;
        }
        byte[] plaintext = new byte[ciphertextLength];
        try {
            using(AesGcm aes = new AesGcm(key, TagSize)) {
                aes.Decrypt(data.AsSpan(prefixLength, NonceSize),
                    data.AsSpan(prefixLength + NonceSize + TagSize),
                    data.AsSpan(prefixLength + NonceSize, TagSize),
                    plaintext,
                    data.AsSpan(0, prefixLength));
            }
        } catch(CryptographicException) {
            return null;
        }
        return plaintext;
    }
}
