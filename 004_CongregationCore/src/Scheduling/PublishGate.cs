using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Scheduling;

/// <summary>Which weeks of which schedule areas are published (<see cref="WeekPublishState"/>).</summary>
public static class PublishGate
{
    /// <summary>The published (Monday, module) pairs.</summary>
    public static async Task<HashSet<(DateOnly Date, ScheduleModule Module)>> LoadPublishedAsync(
        ICongregationRepository repo, CancellationToken cancellationToken = default) =>
        (await repo.GetAllWeekPublishStatesAsync(cancellationToken).ConfigureAwait(false))
            .Where(s => s.Published).Select(s => (WeekPublishState.MondayOf(s.WeekStart), s.Module)).ToHashSet();

    /// <summary>Whether the week holding <paramref name="date"/> is published for the module.</summary>
    public static bool IsPublished(HashSet<(DateOnly Date, ScheduleModule Module)> published, DateOnly date, ScheduleModule module) =>
        published.Contains((WeekPublishState.MondayOf(date), module));
}
