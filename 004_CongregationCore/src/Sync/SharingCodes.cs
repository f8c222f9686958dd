using System.Security.Cryptography;
using System.Text;

namespace Congregation.Core.Sync;

/// <summary>The congregation id every device derives from the shared code and region.</summary>
public static class SharingCodes
{
    /// <summary>
    /// Deterministic: the first 16 bytes of SHA-256 over the region and the code's letters and
    /// digits (dashes and spaces are dropped, letters upper-cased), so "697-255-891" and
    /// "697255891" give the same id.
    /// </summary>
    public static Guid CongregationId(string code, string region)
    {
        var digits = string.Concat(code.Where(char.IsLetterOrDigit)).ToUpperInvariant();
        var text = "congregation|" + region.Trim().Normalize(NormalizationForm.FormC) + "|" + digits;
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));
    }
}
