using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.FieldService.Storage;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;

namespace Congregation.Tests.FieldService;

/// <summary>The field-service app started through MauiHost (as `MauiHost fieldservice --data DIR` does) in a temp folder.</summary>
public sealed class FieldServiceApp : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "fs-" + Guid.NewGuid().ToString("N"));
    public HostSession Host { get; private set; } = null!;
    public string Screen { get; private set; } = "";

    public FieldServiceApp(bool updateCheck = false) => Start(updateCheck);

    public void Start(bool updateCheck = false)
    {
        Host = HostSession.Start("fieldservice", Dir, environment: new Dictionary<string, string?> { ["GF_DISABLE_UPDATE_CHECK"] = updateCheck ? null : "1" });
        Screen = Host.Output;
    }

    /// <summary>Quits and starts again on the same data (pages load what was stored meanwhile).</summary>
    public void Restart(bool updateCheck = false)
    {
        Host.Dispose();
        Start(updateCheck);
    }

    public string Send(string command) => Screen = Host.Send(command);

    public Task<ICongregationRepository> Repository() =>
        Host.Services.GetRequiredService<FieldServiceRepositoryProvider>().GetRepositoryAsync();

    /// <summary>The #N of the first printed line containing TEXT.</summary>
    public string Ref(string text) =>
        Screen.Split('\n').First(l => l.TrimStart().StartsWith('#') && l.Contains(text)).Trim().Split(' ')[0];

    public void Dispose()
    {
        Host.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }

    public static Person Person(string name, bool canHost = false) => new()
    {
        Id = Guid.NewGuid(), DisplayName = name, FullName = name, Gender = Gender.Male, CanHostFieldService = canHost,
        CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    /// <summary>People with the conductor / technician duties of these names, and a weekly meeting time.</summary>
    public static async Task SeedAsync(ICongregationRepository repo, DayOfWeek day, TimeOnly time,
        IEnumerable<Person> people, IEnumerable<Person> conductors, IEnumerable<Person> technicians)
    {
        var group = new ServiceGroup { Id = Guid.NewGuid(), Name = "1. csoport", CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
        await repo.SaveServiceGroupAsync(group);
        foreach (var p in people)
        {
            p.ServiceGroupId = group.Id;
            await repo.SavePersonAsync(p);
        }
        foreach (var (name, holders) in new[] { (FieldServiceEligibility.ConductorDutyName, conductors), (FieldServiceEligibility.TechnicianDutyName, technicians) })
        {
            // The main app's own duty types (it adds them at start), so the two never stand twice.
            var duty = (await Congregation.App.FeladatokPage.EnsureDutyTypesAsync(repo, DutySection.Tasks, DutyCategory.FieldService, [name]))[0];
            foreach (var p in holders)
                await repo.SavePersonDutyTypeAssignmentAsync(new PersonDutyTypeAssignment { PersonId = p.Id, DutyTypeId = duty.Id });
        }
        await repo.SaveFieldServiceMeetingTimeAsync(new FieldServiceMeetingTime
        {
            Id = Guid.NewGuid(), DayOfWeek = day, StartTime = time, GroupIds = [group.Id], UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });
    }
}
