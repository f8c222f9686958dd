/*
 * Holds one congregation's sharing settings: region, an on/off switch, two salt byte arrays and
 * two format version numbers. CongregationId is fixed at creation. The rest can be replaced.
 */
using System;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Per-congregation sync and encryption configuration.
    /// </summary>
    public sealed class CongregationSharingConfig
    {
        private readonly Guid congregationId;
        private string region;
        private bool sharingEnabled;
        /// <summary>
        /// The array reference is kept as assigned. A caller that later changes its own array also
        /// changes the value held here.
        /// </summary>
        private byte[] encryptionSalt;
        private byte[] authSalt;
        /// <summary>
        /// The key derivation version is an int, while the envelope format version is a byte
        /// limited to 0–255.
        /// </summary>
        private int keyDerivationParametersVersion;
        private byte syncEnvelopeFormatVersion;

        public required Guid CongregationId { get => congregationId; init => congregationId = value; }
        public required string Region { get => region; set => region = value; }
        /// <summary>
        /// Defaults to false when not set in the initializer.
        /// </summary>
        public bool SharingEnabled { get => sharingEnabled; set => sharingEnabled = value; }
        public byte[] EncryptionSalt { get => encryptionSalt; set => encryptionSalt = value; }
        public byte[] AuthSalt { get => authSalt; set => authSalt = value; }
        public int KeyDerivationParametersVersion { get => keyDerivationParametersVersion; set => keyDerivationParametersVersion = value; }
        public byte SyncEnvelopeFormatVersion { get => syncEnvelopeFormatVersion; set => syncEnvelopeFormatVersion = value; }
    }
}
