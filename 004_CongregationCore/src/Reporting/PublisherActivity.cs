using Congregation.Core.Storage;

namespace Congregation.Core.Reporting;

/// <summary>Publisher activity for the service year.</summary>
public sealed record PublisherActivity(int Active, int Irregular, int Inactive,
    int NewlyInactive, int Reactivated);
