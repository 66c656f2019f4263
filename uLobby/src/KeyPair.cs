using System;
using System.Security.Cryptography;

/// <summary>
/// Hybrid encryption under an RSA public key: a fresh AES-256 key wrapped with RSA-OAEP-SHA256,
/// then the data sealed as in SecuritySession. A packet is [64][wrapped key][nonce][tag][ciphertext].
/// Decrypting needs the private key.
/// </summary>
internal sealed class KeyPair {
    const int DataKeySize = 32;

    readonly uLobby.PublicKey publicKey;
    readonly uLobby.PrivateKey privateKey;

    public KeyPair(uLobby.PublicKey publicKey) {
        if(publicKey == null) {
            throw new ArgumentNullException("publicKey");
        }
        this.publicKey = publicKey;
    }

    public KeyPair(uLobby.PrivateKey privateKey) {
        if(privateKey == null) {
            throw new ArgumentNullException("privateKey");
        }
        this.privateKey = privateKey;
        publicKey = privateKey.GetPublicKey();
    }

    public uLobby.PublicKey GetPublicKey() {
        return publicKey;
    }

    public NetworkBuffer Encrypt(NetworkBuffer buffer) {
        byte[] dataKey = RandomNumberGenerator.GetBytes(DataKeySize);
        byte[] wrappedKey;
        using(RSA rsa = publicKey.CreateRsa()) {
            wrappedKey = rsa.Encrypt(dataKey, RSAEncryptionPadding.OaepSHA256);
        }
        byte[] prefix = new byte[1 + wrappedKey.Length];
        prefix[0] = SecuritySession.Header;
        wrappedKey.CopyTo(prefix, 1);
        return NetworkBuffer.FromBytes(SecuritySession.Seal(dataKey, prefix, buffer.Data));
    }

    /// <summary>
    /// Returns null without a private key, or when the packet is malformed or fails authentication.
    /// </summary>
    public NetworkBuffer Decrypt(NetworkBuffer buffer) {
        if(privateKey == null) {
            return null;
        }
        byte[] data = buffer.Data;
        byte[] dataKey;
        int prefixLength;
        try {
            using(RSA rsa = privateKey.CreateRsa()) {
                prefixLength = 1 + rsa.KeySize / 8;
                if(data.Length < prefixLength || data[0] != SecuritySession.Header) {
                    return null;
                }
                dataKey = rsa.Decrypt(data.AsSpan(1, prefixLength - 1), RSAEncryptionPadding.OaepSHA256);
            }
        } catch(CryptographicException) {
            return null;
        }
        if(dataKey.Length != DataKeySize) {
            return null;
        }
        byte[] plaintext = SecuritySession.Open(dataKey, data, prefixLength);
        return plaintext != null ? NetworkBuffer.FromBytes(plaintext) : null;
    }
}
