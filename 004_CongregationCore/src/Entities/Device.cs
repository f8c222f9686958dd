/*
 * Records one person's use of a device: the device and person ids, an optional refresh token hash,
 * when it was last seen, platform, display name, and when it was revoked.
 */
using System;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Tracks a specific Person's instance on a device.
    /// </summary>
    public sealed class Device
    {
        /// <summary>
        /// Backs the DeviceId property and is set once through its init accessor.
        /// </summary>
        private readonly Guid id;
        /// <summary>
        /// Unlike the device id, the owning person can be reassigned after creation.
        /// </summary>
        private Guid personId;
        private string? refreshTokenHash;
        private DateTimeOffset? lastSeenAt;
        private string? platform;
        private string? friendlyName;
        private DateTimeOffset? revokedAt;

        public required Guid DeviceId { get => id; init => id = value; }
        public required Guid PersonId { get => personId; set => personId = value; }
        /// <summary>
        /// Stored as given. This class never hashes or compares tokens.
        /// </summary>
        public string? RefreshTokenHash { get => refreshTokenHash; set => refreshTokenHash = value; }
        public DateTimeOffset? LastSeenAt { get => lastSeenAt; set => lastSeenAt = value; }
        public string? Platform { get => platform; set => platform = value; }
        public string? FriendlyName { get => friendlyName; set => friendlyName = value; }
        /// <summary>
        /// Null until assigned. Nothing here reads it or clears RefreshTokenHash.
        /// </summary>
        public DateTimeOffset? RevokedAt { get => revokedAt; set => revokedAt = value; }
    }
}
