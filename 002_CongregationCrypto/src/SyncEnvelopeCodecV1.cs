using System.Buffers.Binary;

namespace Congregation.Crypto;

/// <summary>
/// <see cref="ISyncEnvelopeCodec"/> for VaultSync format version 1, exactly as specified in
/// docs/architecture/sync-and-encryption.md §3.4:
/// <c>[1 byte: formatVersion=1][12 bytes: nonce][16 bytes: tag][N bytes: ciphertext]</c>.
/// <para>
/// <b>BREAKING-CHANGE GATE:</b> a change to this layout (new field, changed lengths, changed
/// ordering) isn't a refactor - it invalidates existing relay blobs and requires a coordinated
/// rollout per the doc's "schema versioning" section.
/// </para>
/// </summary>
public sealed class SyncEnvelopeCodecV1 : ISyncEnvelopeCodec
{
    /// <summary>The format version byte this codec reads and writes.</summary>
    public const byte FormatVersion = 1;

    /// <summary>
    /// Format version 2, which <see cref="Decode"/> also accepts and reads with the same
    /// layout as version 1.
    /// </summary>
    public const byte FormatVersionV2 = 2;

    /// <summary>Standard GCM nonce size, per §3.4.</summary>
    public const int NonceSizeBytes = AesGcmCipher.NonceSizeBytes;

    /// <summary>Standard GCM authentication-tag size, per §3.4.</summary>
    public const int TagSizeBytes = AesGcmCipher.TagSizeBytes;

    /// <summary>1 (version) + 12 (nonce) + 16 (tag), per §3.4.</summary>
    private const int HeaderSizeBytes = 1 + NonceSizeBytes + TagSizeBytes;

    /// <summary>
    /// 16 MiB. A <b>sanity ceiling, not a feature limit</b>: it bounds how much a decode of
    /// untrusted input can allocate.
    /// </summary>
    private const int MaxEncodedSizeBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Produces 29 + N bytes; for example a 100-byte ciphertext encodes to 129 bytes.
    /// </summary>
    public byte[] Encode(AeadEnvelope envelope)
    {
        // Per the AeadEnvelope contract, Nonce/Tag lengths are cipher-defined - but V1's fixed
        // header requires exactly these sizes, so validate rather than silently writing a
        // malformed (non-decodable) envelope.
        if (envelope.Nonce.Length != NonceSizeBytes)
        {
            throw new ArgumentException(
                $"V1 envelopes require a {NonceSizeBytes}-byte nonce; got {envelope.Nonce.Length}.",
                nameof(envelope));
        }

        if (envelope.Tag.Length != TagSizeBytes)
        {
            throw new ArgumentException(
                $"V1 envelopes require a {TagSizeBytes}-byte tag; got {envelope.Tag.Length}.",
                nameof(envelope));
        }

        // No size ceiling is applied here; only Decode enforces the 16 MiB limit.
        var encoded = new byte[HeaderSizeBytes + envelope.Ciphertext.Length];
        Span<byte> output = encoded;

        // Always writes version 1, even though Decode also accepts version 2.
        output[0] = FormatVersion;
        output = output[1..];

        envelope.Nonce.CopyTo(output);
        output = output[NonceSizeBytes..];

        envelope.Tag.CopyTo(output);
        output = output[TagSizeBytes..];

        envelope.Ciphertext.CopyTo(output);

        return encoded;
    }

    /// <summary>
    /// Reads an encoded envelope's format version byte WITHOUT choosing a codec, for callers
    /// that need to know a blob's version before they can decode it. Throws
    /// <see cref="FormatException"/> when the input is too short to even hold a header.
    /// </summary>
    public static byte ReadFormatVersion(ReadOnlySpan<byte> encoded)
    {
        // Uses the same 29-byte minimum as Decode, so a blob this accepts is never rejected by
        // Decode for being too short.
        if (encoded.Length < HeaderSizeBytes)
        {
            throw new FormatException(
                $"Encoded envelope is {encoded.Length} bytes; a header alone needs {HeaderSizeBytes}.");
        }

        return encoded[0];
    }

    public AeadEnvelope Decode(ReadOnlySpan<byte> encoded)
    {
        // A 29-byte input is valid and decodes to an empty ciphertext; anything shorter cannot
        // hold nonce and tag.
        if (encoded.Length < HeaderSizeBytes)
        {
            throw new FormatException(
                $"Encoded envelope is {encoded.Length} bytes; a V1 header alone needs {HeaderSizeBytes}.");
        }

        // Runs before any copy, so an oversized untrusted blob allocates nothing.
        if (encoded.Length > MaxEncodedSizeBytes)
        {
            // Untrusted input larger than the ceiling is rejected before anything is copied.
            throw new FormatException(
                $"Encoded envelope is {encoded.Length} bytes, exceeding the {MaxEncodedSizeBytes}-byte " +
                "sanity ceiling for a single V1 envelope.");
        }

        var formatVersion = encoded[0];
        // Version 2 is read with exactly the version 1 layout; a version 2 blob re-encoded by
        // Encode comes back as version 1.
        if (formatVersion != FormatVersion && formatVersion != FormatVersionV2)
        {
            throw new NotSupportedException(
                $"This codec decodes format versions {FormatVersion} and {FormatVersionV2}; " +
                $"encountered version {formatVersion}. A version mismatch must be handled by " +
                "selecting the matching codec, never by guessing at the layout.");
        }

        ReadOnlySpan<byte> remaining = encoded[1..];
        // Fixed offsets: nonce at 1..12, tag at 13..28, ciphertext from 29 to the end; the length
        // check above guarantees these slices are in range.
        var nonce = remaining[..NonceSizeBytes].ToArray();
        remaining = remaining[NonceSizeBytes..];

        var tag = remaining[..TagSizeBytes].ToArray();
        remaining = remaining[TagSizeBytes..];

        // Copies rather than aliasing, so the returned envelope stays valid after the caller
        // reuses or frees the input buffer.
        var ciphertext = remaining.ToArray();

        return new AeadEnvelope(nonce, ciphertext, tag);
    }
}
