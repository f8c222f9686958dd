/*
 * Describes one device running the mobile app, keyed by an init-only DeviceId, while PersonId
 * stays settable so the device can move to another person.
 */
namespace Congregation.Core.Entities;

/// <summary>
/// Telefon, na kterem byla prihlasena mobilni aplikace.
/// </summary>
public sealed class MobileAppInstall
{
    public required string DeviceId { get; init; }
    public required Guid PersonId { get; set; }
    public string? AppVersion { get; set; }
    public string? Platform { get; set; }
    public string? DeviceModel { get; set; }
    public string? Manufacturer { get; set; }
    public string? OsVersion { get; set; }
    /// <summary>
    /// Non-nullable, so it holds the default value until set.
    /// </summary>
    public DateTimeOffset LastSeenUtc { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
