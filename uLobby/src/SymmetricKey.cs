/*
 * Wraps the raw bytes of an AES-sized session key, made either from given bytes or from fresh
 * random ones. A static constructor registers a codec, so the key can be read from and written to
 * a uLink bit stream as a plain byte array.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// The session key a client generates and sends to the lobby under the lobby's public key.
/// </summary>
internal sealed class SymmetricKey {
    readonly byte[] bytes;

    /// <summary>
    /// Runs once, on the type's first use, and registers the codec for both single keys and arrays
    /// of keys.
    /// </summary>
    static SymmetricKey() {
        uLink.BitStreamCodec.AddAndMakeArray<SymmetricKey>(Deserialize, Serialize);
    }

    public SymmetricKey(byte[] bytes) {
        // Length is checked in bits, so 16 bytes gives 128 and passes, while 20 bytes gives 160
        // and throws.
        if(bytes == null || !uLobby.KeySizes.IsValidSymmetricKeySize(bytes.Length * 8)) {
            throw new ArgumentException("Invalid symmetric key size", "bytes");
        }
        this.bytes = bytes;
    }

    public static SymmetricKey Generate(int bits) {
        if(!uLobby.KeySizes.IsValidSymmetricKeySize(bits)) {
            throw new ArgumentException("Invalid symmetric key size " + bits, "bits");
        }
        // The bit count has already passed validation, so dividing by 8 is exact. For example, 256
        // bits asks the cryptographic generator for 32 bytes.
        return new SymmetricKey(RandomNumberGenerator.GetBytes(bits / 8));
    }

    public byte[] GetBytes() {
        return bytes;
    }

    static object Deserialize(uLink.BitStream stream, params object[] codecOptions) {
        // Received bytes go through the checking constructor, so a payload of the wrong length
        // throws while it is being read.
        return new SymmetricKey(stream.Read<byte[]>());
    }

    static void Serialize(uLink.BitStream stream, object value, params object[] codecOptions) {
        stream.Write<byte[]>(((SymmetricKey)value).bytes);
    }
}
