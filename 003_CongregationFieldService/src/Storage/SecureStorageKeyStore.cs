/*
 * Keeps 32-byte keys in MAUI SecureStorage as base64 text behind a fixed prefix. Writes always add
 * the prefix; reads accept values with or without it and reject anything that does not decode to
 * exactly 32 bytes.
 */
using System.Security.Cryptography;
using Congregation.Crypto;
using Microsoft.Maui.Storage;

namespace Congregation.FieldService.Storage;

/// <summary>
/// Reads / writes raw 32-byte keys against <see cref="SecureStorage"/>.
/// </summary>
public sealed class SecureStorageKeyStore : ISecureKeyStore
{
    /// <summary>
    /// Every write puts this prefix before the base64 text.
    /// </summary>
    private const string FallbackPrefix = "fallback-keystore::";

    public async Task<byte[]> GetOrCreateKeyAsync(string keyName)
    {
        // Only this method checks the name; RetrieveAsync, StoreAsync and RemoveAsync pass it
        // straight on.
        if (string.IsNullOrWhiteSpace(keyName))
        {
            throw new ArgumentException(
                "Keystore key name cannot be null or empty.",
                nameof(keyName));
        }

        var encoded = await SecureStorage.Default
            .GetAsync(keyName)
            .ConfigureAwait(false);

        // A stored value that fails to parse, such as bad base64 or the wrong length, is not
        // returned; a new key is made and overwrites it.
        if (!string.IsNullOrWhiteSpace(encoded))
        {
            try
            {
                return ParseKeyStoreMaterial(encoded!);
            }
            catch (Exception)
            {
                // Falls through to regenerate.
            }
        }

        // A fresh key is 32 random bytes, matching the length the parser demands.
        var keyMaterial = RandomNumberGenerator.GetBytes(32);

        await WriteKeyMaterialAsync(keyName, keyMaterial)
            .ConfigureAwait(false);

        return keyMaterial;
    }

    public Task StoreKeyMaterialAsync(string keyName, ReadOnlyMemory<byte> keyMaterial)
        => WriteKeyMaterialAsync(keyName, keyMaterial);

    public Task StoreAsync(string keyName, ReadOnlyMemory<byte> keyMaterial)
        => WriteKeyMaterialAsync(keyName, keyMaterial);

    /// <summary>Null when nothing (or nothing readable) is stored under the name.</summary>
    public async Task<byte[]?> RetrieveAsync(string keyName)
    {
        var encoded = await SecureStorage.Default.GetAsync(keyName).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(encoded))
            return null;
        try
        {
            return ParseKeyStoreMaterial(encoded);
        }
        catch (Exception)
        {
            // Unreadable stored text gives null, just as an empty slot does.
            return null;
        }
    }

    public Task RemoveAsync(string keyName)
    {
        SecureStorage.Default.Remove(keyName);
        return Task.CompletedTask;
    }

    /// <summary>Strips the prefix and decodes the base64; anything but 32 bytes is rejected.</summary>
    private static byte[] ParseKeyStoreMaterial(string encoded)
    {
        // Text without the prefix is decoded whole.
        var text = encoded.StartsWith(FallbackPrefix, StringComparison.Ordinal) ? encoded[FallbackPrefix.Length..] : encoded;
        var key = Convert.FromBase64String(text);
        // For example, a value decoding to 16 bytes throws FormatException, which both callers
        // catch.
        return key.Length == 32 ? key : throw new FormatException("The stored key is not 32 bytes.");
    }

    private static Task WriteKeyMaterialAsync(string keyName, ReadOnlyMemory<byte> keyMaterial)
        => SecureStorage.Default.SetAsync(
            keyName,
            FallbackPrefix + Convert.ToBase64String(keyMaterial.Span));
}
