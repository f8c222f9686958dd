namespace Congregation.Core.Sync;

/// <summary>
/// An envelope received from a remote peer. The fields needed to order and dispatch
/// the record are in the clear; the payload itself is carried as ciphertext.
/// </summary>
public sealed record RemoteRecord(
    string EntityType,
    string EntityId,
    long HlcTimestamp,
    Guid UpdatedBy,
    byte[] Ciphertext);
