/*
 * Pairs an encryption key with an authentication proof, both held as raw byte arrays.
 */
namespace Congregation.Crypto;

public sealed record SharingSecrets(
    byte[] EncryptionKey,
    byte[] AuthProof);
