/*
 * Seeds three default message templates into the shared repository, at most once per device. A
 * device-local preference flag guards the seeding. The brace placeholders are stored in the bodies
 * unchanged.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>The ready-made message templates an organiser starts with (MessageComposePage).</summary>
public static class MessageTemplatePresets
{
    private const string SeededKey = "message-templates-seeded";

    private static readonly (string Name, string Subject, string Body)[] Presets =
    [
        ("Emlékeztető", "Emlékeztető",
            "Kedves {keresztnev}!\n\nSzeretnénk emlékeztetni a közelgő feladatodra.\n\nÜdvözlettel:\n{felado}\n{gyulekezet}"),
        ("Visszajelzést kérünk", "Kérjük, jelezz vissza",
            "Kedves {keresztnev}!\n\nKérjük, jelezd vissza a gombokkal, hogy számíthatunk-e rád.\n\nKöszönjük:\n{felado}"),
        ("App letöltése", "A gyülekezet mobil appja",
            "Kedves {keresztnev}!\n\nItt töltheted le a gyülekezet mobil appját: {app_link}\nGyülekezeti azonosító: {gyulekezet_id} ({regio})\n\n{felado}"),
    ];

    /// <summary>Adds the presets once per device, and only while the (shared) list is empty.</summary>
    public static async Task SeedIfNeededAsync(ICongregationRepository repo, Guid by)
    {
        // The flag is set after the check even when the list already had templates. After that, a
        // device never seeds again, even if the list later becomes empty.
        if (Preferences.Default.Get(SeededKey, false)) return;
        if ((await repo.GetAllMessageTemplatesAsync()).Count == 0)
        {
            var now = DateTimeOffset.UtcNow;
            // SortOrder follows the array order (0, 1, 2), and all three templates share one
            // timestamp and author.
            for (var i = 0; i < Presets.Length; i++)
                await repo.SaveMessageTemplateAsync(new MessageTemplate
                {
                    Id = Guid.NewGuid(), Name = Presets[i].Name, Subject = Presets[i].Subject, Body = Presets[i].Body,
                    SortOrder = i, UpdatedAt = now, UpdatedBy = by,
                });
        }
        Preferences.Default.Set(SeededKey, true);
    }
}
