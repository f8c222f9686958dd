using System.Security.Cryptography;

namespace Congregation.Crypto;

/// <summary>
/// The app's AEAD primitive: AES-256-GCM, 32-byte (AES-256) key. See
/// docs/architecture/sync-and-encryption.md §3.1.
/// <para>
/// Nonces are fresh random bytes per call (<see cref="AeadEnvelope.Nonce"/> is generated
/// here, never accepted by the caller) - the caller supplies the key and plaintext and gets
/// back a complete <see cref="AeadEnvelope"/> to persist or encode.
/// </para>
/// <para>
/// AEAD overhead is 28 bytes beyond the plaintext itself (12-byte nonce + 16-byte tag).
/// </para>
/// </summary>
public sealed class AesGcmCipher : IAeadCipher
{
    /// <summary>AES-256 key size: 32 bytes.</summary>
    public const int KeySizeBytes = 32;

    /// <summary>Standard GCM nonce size.</summary>
    public const int NonceSizeBytes = 12;

    /// <summary>Standard GCM authentication-tag size.</summary>
    public const int TagSizeBytes = 16;

    /// <summary>
    /// Encrypts with a fresh random nonce; the caller never supplies one, so a nonce cannot be
    /// reused under the same key by caller error.
    /// </summary>
    public AeadEnvelope Encrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        // Checked before any allocation so a wrong-length key fails with a message naming the
        // expected 32 bytes.
        RequireKeySize(key);

        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        // GCM is a stream mode, so ciphertext length equals plaintext length; an empty plaintext
        // yields an empty ciphertext plus a 16-byte tag.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSizeBytes];

        using var aesGcm = new AesGcm(key, TagSizeBytes);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);

        return new AeadEnvelope(nonce, ciphertext, tag);
    }

    /// <summary>
    /// The associated data must match byte-for-byte what was passed to Encrypt, or authentication
    /// fails.
    /// </summary>
    public byte[] Decrypt(ReadOnlySpan<byte> key, AeadEnvelope envelope, ReadOnlySpan<byte> associatedData)
    {
        RequireKeySize(key);

        // Plaintext is only returned after the tag verifies; on failure the exception propagates
        // before this buffer is returned.
        var plaintext = new byte[envelope.Ciphertext.Length];

        using var aesGcm = new AesGcm(key, TagSizeBytes);
        // AesGcm.Decrypt throws AuthenticationTagMismatchException on any tampering (ciphertext,
        // tag, nonce, AAD mismatch, or wrong key).
        aesGcm.Decrypt(envelope.Nonce, envelope.Ciphertext, envelope.Tag, plaintext, associatedData);

        return plaintext;
    }

    private static void RequireKeySize(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeySizeBytes)
        {
            throw new ArgumentException(
                $"AES-256-GCM requires a {KeySizeBytes}-byte key; got {key.Length}.",
                nameof(key));
        }
    }
}
