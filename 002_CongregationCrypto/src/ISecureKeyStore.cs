namespace Congregation.Crypto;

/// <summary>
/// Platform secure-storage boundary for key material. Implementations MUST NEVER
/// log, trace, or otherwise surface key bytes.
/// </summary>
public interface ISecureKeyStore
{
    /// <summary>Stores <paramref name="keyMaterial"/> under <paramref name="keyName"/>, overwriting any existing value.</summary>
    Task StoreAsync(string keyName, ReadOnlyMemory<byte> keyMaterial);

    /// <summary>
    /// Retrieves the value stored under <paramref name="keyName"/>, or <see langword="null"/>
    /// when nothing is stored for that name (a non-error case - callers treat this as
    /// "no key yet", not a failure).
    /// </summary>
    Task<byte[]?> RetrieveAsync(string keyName);

    /// <summary>
    /// Removes the value stored under <paramref name="keyName"/>. A no-op (not an error) when
    /// nothing is stored for that name.
    /// </summary>
    Task RemoveAsync(string keyName);
}
