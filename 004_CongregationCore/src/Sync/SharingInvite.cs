using System.Runtime.CompilerServices;

namespace Congregation.Core.Sync;

// Shared-key invite carrying what a recipient needs to sync one specific congregation:
// salts and proof for key derivation and authentication, plus the format versions in use.
public sealed record SharingInvite(
    Guid CongregationId,
    string Region,
    byte[] EncryptionSalt,
    byte[] AuthSalt,
    byte[] AuthProof,
    int KeyDerivationParametersVersion,
    byte SyncEnvelopeFormatVersion
);
