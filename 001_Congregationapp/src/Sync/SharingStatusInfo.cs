/*
 * Holds a sharing status snapshot as one immutable value.
 */
namespace Congregation.App.Sync;

/// <summary>
/// Records compare equal when all four values match.
/// </summary>
public sealed record SharingStatusInfo(bool Enabled, string Region, string RelayUrl, string Code);
