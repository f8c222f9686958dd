/*
 * Mirrors people who hold the local public-speaker duty into the speaker list as speakers of the
 * home congregation. SyncAsync finds that duty by name and collects the people assigned to it. It
 * then picks the congregation those speakers belong under: an external congregation whose name
 * matches the profile name, or else the fixed local entry. Next it saves speakers whose data
 * changed and deletes speakers for people who lost the duty. Finally it removes the fixed local
 * entry once no speaker points at it.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

public static class LocalSpeakerSync
{
    /// <summary>
    /// The fixed ID used for the "Saját gyülekezet" entry.
    /// </summary>
    public static readonly Guid LocalCongregationId = new("a1b2c3d4-0000-4000-8000-000000000001");

    /// <summary>
    /// The duty is matched by this name, case-insensitively under the current culture, so renaming
    /// the duty in the data stops the sync.
    /// </summary>
    internal const string LocalSpeakerDutyName = "Helyi nyilvános előadó";

    public static async Task SyncAsync(
        ICongregationRepository repo,
        Guid updatedBy,
        CancellationToken ct = default)
    {
        var duties = await repo.GetAllDutyTypesAsync(ct).ConfigureAwait(false);
        var speakerDuty = duties.FirstOrDefault(d =>
            string.Equals(d.Name, LocalSpeakerDutyName, StringComparison.CurrentCultureIgnoreCase));
        // Returning before any write leaves all existing speakers untouched when the duty does not
        // exist.
        if (speakerDuty is null) return;

        var people = await repo.GetAllPeopleAsync(ct).ConfigureAwait(false);
        var assignments = await repo.GetAllPersonDutyTypeAssignmentsAsync(ct).ConfigureAwait(false);
        var speakerDutyPeople = assignments
            .Where(a => a.DutyTypeId == speakerDuty.Id)
            .Select(a => a.PersonId)
            .ToHashSet();

        var qualifying = people.Where(p => speakerDutyPeople.Contains(p.Id)).ToList();
        var qualifyingIds = qualifying.Select(p => p.Id).ToHashSet();
        var allPersonIds = people.Select(p => p.Id).ToHashSet();

        var now = DateTimeOffset.UtcNow;
        var congregations = await repo.GetAllExternalCongregationsAsync(ct).ConfigureAwait(false);
        var speakers = await repo.GetAllSpeakersAsync(ct).ConfigureAwait(false);

        var congProfile = await repo.GetCongregationProfileAsync(ct).ConfigureAwait(false);
        // A missing or blank profile name falls back to the same default name as the fixed entry.
        var localName = string.IsNullOrWhiteSpace(congProfile?.Name) ? "Saját gyülekezet" : congProfile.Name.Trim();
        // A differently keyed congregation with the same trimmed, case-insensitive name takes
        // precedence, so local speakers join it instead of a duplicate. Ordering by Id keeps the
        // choice stable when several match.
        var foreign = congregations
            .Where(c => c.Id != LocalCongregationId
                && string.Equals((c.Name ?? string.Empty).Trim(), localName, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(c => c.Id)
            .FirstOrDefault();
        var targetCongId = foreign?.Id ?? LocalCongregationId;

        // The fixed entry is only written when there are speakers to attach and no matching
        // congregation exists. It is saved when it is missing, renamed or inactive.
        if (qualifying.Count > 0 && targetCongId == LocalCongregationId)
        {
            var existing = congregations.FirstOrDefault(c => c.Id == LocalCongregationId);
            if (existing is null || existing.Name != localName || !existing.IsActive)
            {
                await repo.SaveExternalCongregationAsync(new ExternalCongregation
                {
                    Id = LocalCongregationId,
                    Name = localName,
                    IsActive = true,
                    UpdatedAt = now,
                    UpdatedBy = updatedBy,
                }, ct).ConfigureAwait(false);
            }
        }

        var byId = speakers.ToDictionary(s => s.Id);

        foreach (var p in qualifying)
        {
            var isActive = p.Status == PersonStatus.Active;

            // Speaker Id equals person Id. When every mirrored field already matches, the save is
            // skipped, which avoids rewriting UpdatedAt.
            if (byId.TryGetValue(p.Id, out var existing) &&
                existing.CongregationId == targetCongId &&
                existing.Name == p.DisplayName &&
                existing.TalkNumbers == p.PublicTalkOutlineNumbers &&
                existing.Phone == p.PhoneNumber &&
                existing.Mobile == p.MobilePhone &&
                existing.Email == p.Email &&
                existing.Privilege == p.Privilege &&
                existing.IsActive == isActive)
            {
                continue;
            }

            await repo.SaveSpeakerAsync(new Speaker
            {
                Id = p.Id,
                Name = p.DisplayName,
                CongregationId = targetCongId,
                Phone = p.PhoneNumber,
                Mobile = p.MobilePhone,
                Email = p.Email,
                Privilege = p.Privilege,
                TalkNumbers = p.PublicTalkOutlineNumbers,
                IsActive = isActive,
                UpdatedAt = now,
                UpdatedBy = updatedBy,
            }, ct).ConfigureAwait(false);
        }

        // Both the target and the fixed congregation are scanned, so speakers left under the fixed
        // entry after the target switched are checked too. Only speakers matching a known person
        // who no longer qualifies are deleted. Speakers with no matching person stay.
        foreach (var local in speakers.Where(s => s.CongregationId == targetCongId || s.CongregationId == LocalCongregationId))
        {
            if (allPersonIds.Contains(local.Id) && !qualifyingIds.Contains(local.Id))
            {
                await repo.DeleteSpeakerAsync(local.Id, ct).ConfigureAwait(false);
            }
        }

        if (targetCongId != LocalCongregationId)
        {
            var localCongRecord = congregations.FirstOrDefault(c => c.Id == LocalCongregationId);
            if (localCongRecord is not null)
            {
                // The speakers are re-read because the earlier list predates the saves that moved
                // speakers to the matching congregation.
                var remainingLocal = await repo.GetAllSpeakersAsync(ct).ConfigureAwait(false);
                if (!remainingLocal.Any(s => s.CongregationId == LocalCongregationId))
                {
                    await repo.DeleteExternalCongregationAsync(LocalCongregationId, ct).ConfigureAwait(false);
                }
            }
        }
    }
}
