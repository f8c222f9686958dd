/*
 * Carries an AEAD-encrypted message as separate nonce, ciphertext and authentication-tag byte
 * arrays.
 */
namespace Congregation.Crypto;

public sealed record AeadEnvelope(
    byte[] Nonce,
    byte[] Ciphertext,
    byte[] Tag);
