/*
 * Holds Argon2id cost settings: memory in KiB, iteration count and degree of parallelism.
 */
namespace Congregation.Crypto;

public sealed record Argon2idParameters(
    int MemorySizeKiB,
    int Iterations,
    int DegreeOfParallelism)
{
    /// <summary>
    /// Shared preset of 19,456 KiB (19 MiB), two iterations, one lane.
    /// </summary>
    public static readonly Argon2idParameters MobileCompatibleDefault =
        new(MemorySizeKiB: 19_456, Iterations: 2, DegreeOfParallelism: 1);
}
