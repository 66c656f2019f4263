namespace uLobby
{
    internal static class KeySizes
    {
        /// <summary>
        /// The AES key sizes in bits: 128, 192 and 256.
        /// </summary>
        public static bool IsValidSymmetricKeySize(int bits)
        {
            return bits == 128 || bits == 192 || bits == 256;
        }
    }
}
