using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace Congregation.Crypto;

/// <summary>
/// Argon2id-backed <see cref="IKeyDerivation"/>, backed by
/// <c>Konscious.Security.Cryptography.Argon2id</c>. See
/// docs/architecture/argon2id-interop.md.
/// </summary>
public sealed class Argon2idKeyDerivation : IKeyDerivation
{
    /// <summary>Per the doc: each derived key is 32 bytes (AES-256's key size).</summary>
    public const int OutputSizeBytes = 32;

    /// <inheritdoc />
    /// <remarks>
    /// <para>
    /// The encryption key and the auth key are two separate 32-byte Argon2id derivations from
    /// the same password, each with its own salt. If both came from the same salt, a
    /// compromised relay could use the stored auth-proof verifier as an offline oracle against
    /// the encryption key.
    /// </para>
    /// <para>
    /// Throws <see cref="ArgumentException"/> when both salts are byte-identical - a
    /// defense-in-depth guard against a caller accidentally reusing one salt for both secrets.
    /// </para>
    /// </remarks>
    public SharingSecrets DeriveSharingSecrets(
        ReadOnlySpan<char> sharingPassword,
        ReadOnlySpan<byte> encryptionSalt,
        ReadOnlySpan<byte> authSalt,
        Argon2idParameters parameters)
    {
        // An empty encryption salt and an empty auth salt also count as identical and are
        // rejected.
        if (encryptionSalt.SequenceEqual(authSalt))
        {
            throw new ArgumentException(
                "Encryption salt and auth salt must be distinct. Reusing one salt for both " +
                "derivations would let a compromised relay use the stored auth-proof verifier as " +
                "an offline oracle against the encryption key (see docs/architecture/sync-and-encryption.md §3.1).");
        }

        // Konscious' Argon2id takes the password as bytes, not chars - UTF-8-encode, and zero
        // the intermediate buffer immediately after use.
        var passwordBytes = new byte[Encoding.UTF8.GetByteCount(sharingPassword)];
        // The finally zeroes the password bytes even when a derivation throws.
        try
        {
            Encoding.UTF8.GetBytes(sharingPassword, passwordBytes);

            // Two independent derivations from the SAME password - different salts, so the
            // per-secret salting requirement above is met.
            var encryptionKey = Derive(passwordBytes, encryptionSalt, parameters);
            // Same password and parameters as the encryption key; only the salt differs, so the
            // two 32-byte outputs are independent.
            var authKey = Derive(passwordBytes, authSalt, parameters);

            // Both keys are 32 bytes, matching AesGcmCipher.KeySizeBytes, so either can be passed
            // straight to the cipher.
            return new SharingSecrets(encryptionKey, authKey);
        }
        finally
        {
            // CryptographicOperations.ZeroMemory is the framework's sanctioned API for this - it
            // resists the JIT's dead-store elimination that would silently skip a plain
            // `passwordBytes.AsSpan().Clear()`.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    /// <summary>
    /// Deterministic: the same password bytes, salt and parameters always give the same 32 bytes,
    /// which is what lets every device sharing the password derive identical keys.
    /// </summary>
    private static byte[] Derive(byte[] passwordBytes, ReadOnlySpan<byte> salt, Argon2idParameters parameters)
    {
        // Konscious' Salt property takes an array, so the salt span is copied into one.
        // GetBytes then produces the memory-hard hash output in one shot.
        var argon2 = new Argon2id(passwordBytes)
        {
            Salt = salt.ToArray(),
            DegreeOfParallelism = parameters.DegreeOfParallelism,
            Iterations = parameters.Iterations,
            MemorySize = parameters.MemorySizeKiB,
        };

        // Disposes the Argon2id instance once the output has been read.
        using (argon2)
        {
            return argon2.GetBytes(OutputSizeBytes);
        }
    }
}
