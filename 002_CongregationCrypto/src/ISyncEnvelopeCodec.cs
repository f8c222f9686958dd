namespace Congregation.Crypto;

/// <summary>
/// Serializes <see cref="AeadEnvelope"/>s to/from bytes. The only implementation for now is
/// <see cref="SyncEnvelopeCodecV1"/>; see its breaking-change gate.
/// </summary>
public interface ISyncEnvelopeCodec
{
    /// <summary>
    /// Encodes an envelope whose nonce and tag match the codec's fixed sizes, throwing
    /// ArgumentException otherwise; the output begins with the format version byte.
    /// </summary>
    byte[] Encode(AeadEnvelope envelope);

    /// <summary>
    /// Decodes bytes into an <see cref="AeadEnvelope"/>. Throws
    /// <see cref="FormatException"/> (with an actionable message - never an
    /// index-out-of-range) on malformed/truncated input, and
    /// <see cref="NotSupportedException"/> when the encoded format version doesn't match this
    /// codec's supported version.
    /// </summary>
    AeadEnvelope Decode(ReadOnlySpan<byte> encoded);
}
