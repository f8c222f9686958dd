using Congregation.Crypto;

namespace Congregation.App.Storage;

/// <summary>
/// SecureStorage-backed key store. SecureStorage uses the platform keystore
/// (Android Keystore / iOS Keychain) where available. When SecureStorage is
/// unavailable or returns nothing, the key is read from a Preferences copy
/// (plain file, still app-scoped).
/// </summary>
/// <remarks>
/// A plain Preferences cache is written alongside SecureStorage so the key
/// survives restarts even when SecureStorage silently returns null on a
/// later launch. StoreAsync writes both stores; RetrieveAsync tries
/// SecureStorage first and refreshes the Preferences copy from it, and only
/// if SecureStorage returns nothing reads the Preferences copy instead.
/// </remarks>
public sealed class SecureStorageKeyStore : ISecureKeyStore
{
    /// <summary>
    /// The prefix keeps fallback copies apart from other Preferences keys.
    /// </summary>
    private const string FallbackPrefix = "fallback-keystore::";

    public async Task StoreAsync(string keyName, ReadOnlyMemory<byte> keyMaterial)
    {
        // Both stores hold Base64 text; a 32-byte key becomes 44 characters.
        var encoded = Convert.ToBase64String(keyMaterial.Span);

        try
        {
            await SecureStorage.Default.SetAsync(keyName, encoded).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // SecureStorage unavailable (e.g. missing Windows credential
            // manager or keystore). The Preferences fallback below is still
            // written so the key remains usable.
        }

        // Always write the durable fallback copy too. Even when SecureStorage
        // succeeds, this guards against SecureStorage later reporting null on
        // a fresh launch, which would otherwise lock the user out of their
        // database.
        Preferences.Default.Set(FallbackPrefix + keyName, encoded);
    }

    public async Task<byte[]?> RetrieveAsync(string keyName)
    {
        string? stored = null;

        try
        {
            stored = await SecureStorage.Default.GetAsync(keyName).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Treat an unavailable SecureStorage as "not stored".
        }

        // A SecureStorage hit overwrites the fallback, so both stores hold the same value.
        if (!string.IsNullOrEmpty(stored))
        {
            // Keep the fallback in sync so a later SecureStorage miss is recoverable.
            Preferences.Default.Set(FallbackPrefix + keyName, stored!);
        }
        else
        {
            // Reached when SecureStorage failed or returned nothing.
            stored = Preferences.Default.Get<string?>(FallbackPrefix + keyName, null);
        }

        if (string.IsNullOrEmpty(stored))
        {
            return null;
        }

        try
        {
            // Unreadable Base64 is reported as no key, which makes ImportPlaintextAsync generate
            // and store a new one.
            return Convert.FromBase64String(stored);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public Task RemoveAsync(string keyName)
    {
        try
        {
            // Both copies must go; otherwise RetrieveAsync would still find the fallback.
            SecureStorage.Default.Remove(keyName);
        }
        catch (Exception)
        {
            // Ignore; the fallback copy below still has to be removed.
        }

        Preferences.Default.Remove(FallbackPrefix + keyName);
        return Task.CompletedTask;
    }
}
