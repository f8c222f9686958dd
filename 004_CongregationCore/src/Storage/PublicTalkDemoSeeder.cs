using System.Security.Cryptography;
using System.Text;
using Congregation.Core.Entities;

namespace Congregation.Core.Storage;

/// <summary>
/// Demo congregations and speakers for the public-talk schedule, with
/// deterministic ids.
/// </summary>
public static class PublicTalkDemoSeeder
{
    // Deterministic ids are derived from this namespace and the demo names.
    private static readonly Guid DemoNamespace = Guid.Parse("c0de1d11-9d83-4f6e-a0c2-51d00f1e0000");

    /// <summary>
    /// Renaming or reordering these entries changes the matching ids in DemoCongregationIds.
    /// </summary>
    private static readonly string[] DemoCongregations = new[]
    {
        "Lakeside Covenant",
        "Hill Country",
        "Riverbend Grove",
    };

    /// <summary>
    /// Each name hashes to a fixed id, so editing a name gives that speaker a new id.
    /// </summary>
    private static readonly string[] DemoSpeakers = new[]
    {
        "M. Alvarez",
        "J. Okafor",
        "S. Haruno",
        "D. Bennett",
        "K. Petrov",
        "R. Singh",
        "T. Nakamura",
        "L. Rivera",
    };

    /// <summary>
    /// Ids of the demo congregations.
    /// </summary>
    public static Guid[] DemoCongregationIds { get; } =
        DemoCongregations.Select(name => DemoId(name)).ToArray();

    /// <summary>
    /// These ids follow the same order as DemoSpeakers.
    /// </summary>
    public static Guid[] DemoSpeakerIds { get; } =
        DemoSpeakers.Select(name => DemoId(name)).ToArray();

    /// <summary>
    /// Every id this seeder owns.
    /// </summary>
    public static IReadOnlyCollection<Guid> AllDemoIds { get; } = DemoCongregationIds
        .Concat(DemoSpeakerIds)
        .ToArray();

    private const int YearsBack = 4;

    /// <summary>
    /// Builds a name-based version 5 UUID: SHA-1 over the namespace bytes followed by the UTF-8
    /// name. The same name always yields the same Guid.
    /// </summary>
    private static Guid DemoId(string name)
    {
        // Big-endian order puts the namespace bytes in their standard UUID order before hashing.
        var namespaceBytes = DemoNamespace.ToByteArray(bigEndian: true);
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var hash = SHA1.HashData(namespaceBytes.Concat(nameBytes).ToArray());
        // Of the 20-byte SHA-1 digest, only the first 16 bytes are kept.
        var bytes = hash.AsSpan(0, 16).ToArray();
        // Sets the version nibble to 5. For example, 0xAB becomes 0x5B.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        // Sets the two top variant bits to 10. For example, 0xFF becomes 0xBF.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // Reads the bytes back as big-endian so the text form matches the hashed byte order.
        return new Guid(bytes, bigEndian: true);
    }
}
