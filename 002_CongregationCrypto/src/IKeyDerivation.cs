namespace Congregation.Crypto;

/// <summary>
/// Derives the sync keys from a sharing password, per docs/architecture/sync-and-encryption.md
/// §3.1. The only implementation is <see cref="Argon2idKeyDerivation"/>.
/// </summary>
/// <remarks>
/// The Encryption and Auth keys come from two independent salts (see
/// <see cref="DeriveSharingSecrets"/>), so the auth verifier cannot serve as an oracle
/// against the encryption key.
/// </remarks>
public interface IKeyDerivation
{
    /// <summary>
    /// Derives both keys from <paramref name="sharingPassword"/>. <paramref name="encryptionSalt"/>
    /// and <paramref name="authSalt"/> are independent Argon2id salts. The stored auth-proof
    /// verifier is derived from the Auth key; if it came from the SAME salt the Encryption key
    /// came from, a compromised relay could use its copy of the verifier as an offline oracle
    /// against the Encryption key.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Thrown if <paramref name="encryptionSalt"/> and <paramref name="authSalt"/> are
    /// byte-identical - defense in depth against a caller accidentally reusing one salt for both.
    /// </exception>
    SharingSecrets DeriveSharingSecrets(
        ReadOnlySpan<char> sharingPassword,
        ReadOnlySpan<byte> encryptionSalt,
        ReadOnlySpan<byte> authSalt,
        Argon2idParameters parameters);
}
