/*
 * Drives the circuit overseer visit screen end to end. It enters names and dates, ticks program
 * items, adds field-service slots with a place and picks a lunch person, then saves, reopens after
 * a restart and deletes. Saving is refused while any slot lacks a place. Controls are found by a
 * nearby label's #N reference plus an offset, so the layout order matters to this test.
 */
using Congregation.Core.Entities;

namespace Congregation.Tests.FieldService;

public class CircuitOverseerTests
{
    [Fact]
    public async Task F11_VisitWithSlotsAndLunchIsSavedReopenedAndDeleted()
    {
        using var app = new FieldServiceApp();
        var host = FieldServiceApp.Person("Gazda Béla", canHost: true);
        host.Address = "Fő utca 1.";
        var cook = FieldServiceApp.Person("Szakács Ilona");
        await (await app.Repository()).SavePersonAsync(host);
        await (await app.Repository()).SavePersonAsync(cook);
        // The people are saved before the restart so the screens load them as choices.
        app.Restart();
        var repo = await app.Repository();
        // Turns a label's #N into #N plus by: with #12 and by 1 it gives #13, and with by -1 it
        // gives #11, the row before the label.
        string After(string label, int by = 1) => "#" + (int.Parse(app.Ref(label)[1..]) + by);

        app.Send("go circuitoverseer");
        app.Send("tap Add visit");
        app.Send($"type {app.Ref("Entry:")} Kovács Péter");
        app.Send($"type {After("Wife")} Kovács Anna");
        app.Send($"date {After("From")} 2027-03-02");
        app.Send($"date {After("To")} 2027-03-07");
        // These checkboxes sit one row above their labels.
        app.Send($"toggle {After("Full program", -1)}");
        app.Send($"toggle {After("Vének összejövetele", -1)}");
        app.Send("tap Add slot");
        app.Send("tap Helyszín: —");
        app.Send("answer Gazda Béla");
        // The second slot is left without a place for now.
        app.Send("tap Add slot");
        // A slot without a place is refused.
        Assert.Contains("Minden szolgálati alkalomhoz válassz helyszínt.", app.Send("tap Save"));
        Assert.Empty(await repo.GetAllCongregationEventsAsync());
        app.Send("tap Helyszín: —");
        app.Send("answer Királyságterem");
        app.Send("tap Ebéd: választás");
        app.Send("answer Szakács Ilona");
        Assert.Contains("Mentve.", app.Send("tap Save"));

        var visit = Assert.Single(await repo.GetAllCongregationEventsAsync());
        Assert.Equal((CongregationEventType.CircuitOverseerVisit, "Kovács Péter", "Kovács Anna"), (visit.Type, visit.CircuitOverseerName, visit.CircuitOverseerSpouseName));
        Assert.Equal((new DateOnly(2027, 3, 2), new DateOnly(2027, 3, 7)), (visit.StartDate, visit.EndDate!.Value));
        // The first slot stores the chosen person's id. The second slot, set to the hall, stores a
        // null person and the flag true. Both use the same weekday and time.
        Assert.Equal([new CoFieldServiceSlot(DayOfWeek.Tuesday, new TimeOnly(9, 30), host.Id), new CoFieldServiceSlot(DayOfWeek.Tuesday, new TimeOnly(9, 30), null, true)], visit.FieldServicePlan!);
        // The ticked elders meeting is stored without a person and with the flag set. The unticked
        // pioneer meeting stays null.
        Assert.Equal(new CoEldersMeetingSlot(DayOfWeek.Tuesday, new TimeOnly(19, 0), null, true), visit.EldersMeeting);
        Assert.Null(visit.PioneerMeeting);
        // Six entries, one for each day from start to end inclusive, and only the start day has
        // the chosen person.
        Assert.Equal(6, visit.LunchPlan!.Count);
        Assert.Equal(cook.Id, visit.LunchPlan.Single(l => l.Day == DayOfWeek.Tuesday).PersonId);

        app.Restart();
        app.Send("go circuitoverseer");
        // The visit is listed under its start date written with dots.
        var shown = app.Send("tap 2027.03.02.");
        Assert.Contains("Entry: \"Kovács Péter\"", shown);
        Assert.Matches(@"\[x\]\n#\d+ Full program", shown);
        // A person used as a place is shown with their address.
        Assert.Contains("[Helyszín: Gazda Béla (Fő utca 1.)]", shown);
        Assert.Contains("[Helyszín: Királyságterem]", shown);
        Assert.Contains("Szakács Ilona", shown);

        app.Send("tap Delete");
        // Deleting asks for confirmation and returns to a list with no visits.
        Assert.Contains("0 látogatás", app.Send("answer Törlés"));
        Assert.Empty(await (await app.Repository()).GetAllCongregationEventsAsync());
    }
}
