/*
 * Tests the sharing crypto chain. Argon2idKeyDerivation derives an encryption key and an auth
 * proof from a password and two salts. AesGcmCipher seals data bound to associated data, and
 * SyncEnvelopeCodecV1 turns the sealed envelope into bytes and back. Another device with the same
 * password and salts must get the same secrets, and any change of key, bytes or associated data
 * must make decryption throw. The second test covers input checks on salts, key size, and envelope
 * length and version.
 */
using System.Security.Cryptography;
using System.Text;
using Congregation.Crypto;

namespace Congregation.Tests.Crypto;

public class SharingCryptoTests
{
    /// <summary>
    /// A low Argon2id cost keeps the test fast. The secrets depend on these parameters, so writer
    /// and reader must use the same ones.
    /// </summary>
    private static readonly Argon2idParameters Fast = new(MemorySizeKiB: 1024, Iterations: 1, DegreeOfParallelism: 1);
    private static readonly byte[] EncSalt = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
    /// <summary>
    /// The two salts differ because the derivation refuses equal ones.
    /// </summary>
    private static readonly byte[] AuthSalt = Enumerable.Range(101, 16).Select(i => (byte)i).ToArray();

    [Fact]
    public void Envelope_sealed_with_the_password_opens_only_with_it_and_unchanged()
    {
        var kdf = new Argon2idKeyDerivation();
        var cipher = new AesGcmCipher();
        var codec = new SyncEnvelopeCodecV1();
        // The associated data ties the ciphertext to one entity type and id, and Decrypt must be
        // given the same bytes.
        var aad = Encoding.UTF8.GetBytes("Person|42");

        var writer = kdf.DeriveSharingSecrets("titkos jelszó", EncSalt, AuthSalt, Fast);
        // Key and proof must differ because the proof is sent to the relay.
        Assert.NotEqual(writer.EncryptionKey, writer.AuthProof);
        var blob = codec.Encode(cipher.Encrypt(writer.EncryptionKey, Encoding.UTF8.GetBytes("{\"name\":\"Kovács\"}"), aad));

        var reader = kdf.DeriveSharingSecrets("titkos jelszó", EncSalt, AuthSalt, Fast);
        Assert.Equal(writer.AuthProof, reader.AuthProof);
        var plain = cipher.Decrypt(reader.EncryptionKey, codec.Decode(blob), aad);
        Assert.Equal("{\"name\":\"Kovács\"}", Encoding.UTF8.GetString(plain));

        var wrong = kdf.DeriveSharingSecrets("rossz jelszó", EncSalt, AuthSalt, Fast);
        Assert.ThrowsAny<CryptographicException>(() => cipher.Decrypt(wrong.EncryptionKey, codec.Decode(blob), aad));

        var tampered = (byte[])blob.Clone();
        // Flipping one bit in the last byte must fail authentication.
        tampered[^1] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => cipher.Decrypt(reader.EncryptionKey, codec.Decode(tampered), aad));
        Assert.ThrowsAny<CryptographicException>(() => cipher.Decrypt(reader.EncryptionKey, codec.Decode(blob), Encoding.UTF8.GetBytes("Person|43")));
    }

    [Fact]
    public void Crypto_rejects_reused_salt_wrong_key_size_and_malformed_envelopes()
    {
        // Using the same salt for both outputs is refused.
        Assert.Throws<ArgumentException>(() => new Argon2idKeyDerivation().DeriveSharingSecrets("pw", EncSalt, EncSalt, Fast));
        // A 16-byte key is refused.
        Assert.Throws<ArgumentException>(() => new AesGcmCipher().Encrypt(new byte[16], new byte[1], default));

        var codec = new SyncEnvelopeCodecV1();
        // An 8-byte nonce is refused when encoding.
        Assert.Throws<ArgumentException>(() => codec.Encode(new AeadEnvelope(new byte[8], new byte[16], new byte[1])));
        Assert.Throws<FormatException>(() => codec.Decode(new byte[28]));
        // A three-byte input is too short to read a format version from.
        Assert.Throws<FormatException>(() => SyncEnvelopeCodecV1.ReadFormatVersion(new byte[3]));
        var v3 = new byte[40];
        v3[0] = 3;
        // A leading byte of 3 is taken as an unknown version, which gives NotSupportedException
        // rather than FormatException.
        Assert.Throws<NotSupportedException>(() => codec.Decode(v3));
        // Input just over 16 MiB is refused by its size alone.
        Assert.Throws<FormatException>(() => codec.Decode(new byte[16 * 1024 * 1024 + 64]));
    }
}
