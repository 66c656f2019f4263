/// <summary>
/// Holds the encryption state for one lobby connection. That state is an asymmetric KeyPair, built
/// from a public key or from a private key (one is generated when none is given), plus an optional
/// SecuritySession created by EnableWithKey. Status moves through Enabling, Enabled, Disabling and
/// Disabled via the public methods. The Try methods use the session when one exists and the key
/// pair otherwise, return false on failure, and replace the caller's buffer only on success.
/// </summary>
internal sealed class SecurityController {
    uLobby.LobbySecurityStatus status;
    readonly KeyPair keyPair;
    SecuritySession session;

    public SecurityController(uLobby.PublicKey publicKey) {
        status = uLobby.LobbySecurityStatus.Enabling;
        keyPair = new KeyPair(publicKey);
        session = null;
    }

    public SecurityController(uLobby.PrivateKey privateKey) {
        status = uLobby.LobbySecurityStatus.Enabling;
        keyPair = new KeyPair(privateKey ?? uLobby.PrivateKey.Generate());
        session = null;
    }

    public uLobby.LobbySecurityStatus GetStatus() {
        return status;
    }

    public void EnableWithKey(SymmetricKey key) {
        status = uLobby.LobbySecurityStatus.Enabled;
        session = new SecuritySession(key);
    }

    public void BeginDisabling() {
        status = uLobby.LobbySecurityStatus.Disabling;
    }

    public void Disable() {
        status = uLobby.LobbySecurityStatus.Disabled;
        session = null;
    }

    public uLobby.PublicKey GetPublicKey() {
        return keyPair.GetPublicKey();
    }

    /// <summary>
    /// Needs a session, meaning EnableWithKey must have been called with no Disable since;
    /// otherwise session is null.
    /// </summary>
    public SymmetricKey GetSessionKey() {
        return session.GetKey();
    }

    public bool TryEncryptPacket(ref NetworkBuffer packet) {
        NetworkBuffer result = session != null ? session.Encrypt(packet) : keyPair.Encrypt(packet);
        if(result == null) {
            return false;
        }
        packet = result;
        return true;
    }

    public bool TryDecryptWithSession(ref NetworkBuffer packet) {
        if(session == null) {
            return false;
        }
        NetworkBuffer result = session.Decrypt(packet);
        if(result == null) {
            return false;
        }
        packet = result;
        return true;
    }

    public bool TryEncryptIfEnabled(ref NetworkBuffer packet) {
        // Without a session, or whenever status is not Enabled (Disabling included), the packet
        // passes through unencrypted and the call still succeeds.
        if(session == null || status != uLobby.LobbySecurityStatus.Enabled) {
            return true;
        }
        NetworkBuffer result = session.Encrypt(packet);
        if(result == null) {
            return false;
        }
        packet = result;
        return true;
    }

    public bool TryDecryptPacket(ref NetworkBuffer packet) {
        NetworkBuffer result = session != null ? session.Decrypt(packet) : keyPair.Decrypt(packet);
        if(result == null) {
            return false;
        }
        packet = result;
        return true;
    }

    public static byte[] CreateNonce() {
        return SecuritySession.CreateNonce();
    }

    public static bool HasSecurityHeader(NetworkBuffer packet) {
        // An empty buffer has no header and returns false.
        return packet.Data.Length >= 1 && packet.Data[0] == SecuritySession.Header;
    }
}
