/*
 * Builds the person view's duty section and saves its edits with a delayed auto-save.
 * LoadDutyTypesAsync reads the duty types and the person's assignments from the repository. It
 * groups the types into one bordered card per section in SectionOrder. BuildSection registers each
 * check box in _dutyTypeChecks, _sectionChecks and _dutyRows with the rule from RuleFor, and
 * ApplyDutyEligibility runs once all rows exist. The talk and task-scope fields are made once and
 * sit in the Weekend and Tasks cards, or below the cards if those are absent. A change saves only
 * if no newer change, FlushAsync or Discard has raised _autoSaveGeneration within 500 ms.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Congregation.App;

public partial class PersonDetailView : ContentView
{
    /// <summary>
    /// Rules match on both section and exact name, so "Elnöklő" differs between MidweekTreasures and
    /// Weekend. Every Tasks type needs a male, and any other unlisted pair is open to anyone.
    /// </summary>
    private static DutyEligibility RuleFor(DutySection section, string name)
    {
        // Arms are tried in order and names must match exactly, so a name with other spelling or
        // an extra space gets Anyone. For example (Cleaning, "Elnöklő") falls through to Anyone,
        // while (Tasks, "Elnöklő") gives Male.
        return (section, name) switch
        {
            (DutySection.MidweekTreasures, "Elnöklő") => DutyEligibility.ElderOnly,
            (DutySection.MidweekTreasures, "Tanácsadó kisteremben") => DutyEligibility.ElderOnly,
            (DutySection.MidweekTreasures, "Szellemi kincsek") => DutyEligibility.ElderOrServant,
            (DutySection.MidweekTreasures, "Gyöngyszemek előadás") => DutyEligibility.ElderOrServant,
            (DutySection.MidweekTreasures, "Imák") => DutyEligibility.BaptizedMale,
            (DutySection.MidweekTreasures, "Bibliaolvasás") => DutyEligibility.BaptizedMale,
            (DutySection.MidweekMinistry, "Előadás") => DutyEligibility.Male,
            (DutySection.MidweekLiving, "Gyülekezeti bibliatanulmányozás") => DutyEligibility.ElderOrServant,
            (DutySection.MidweekLiving, "Programrészek") => DutyEligibility.ElderOrServant,
            (DutySection.MidweekLiving, "Olvasó") => DutyEligibility.BaptizedMale,
            (DutySection.Weekend, "Elnöklő") => DutyEligibility.ElderOrServant,
            (DutySection.Weekend, "Helyi nyilvános előadó") => DutyEligibility.ElderOrServant,
            (DutySection.Weekend, "Olvasó") => DutyEligibility.BaptizedMale,
            (DutySection.Weekend, "Záró ima") => DutyEligibility.BaptizedMale,
            (DutySection.FieldService, "Szántóföldi ima") => DutyEligibility.BaptizedMale,
            (DutySection.FieldService, "Kulcsember") => DutyEligibility.Male,
            (DutySection.Tasks, _) => DutyEligibility.Male,
            _ => DutyEligibility.Anyone,
        };
    }

    /// <summary>
    /// A section missing from this switch still gets a card, titled with the enum name and given a
    /// fallback colour.
    /// </summary>
    private static (string Title, Color Accent) SectionMeta(DutySection section)
    {
        return section switch
        {
            DutySection.MidweekTreasures => ("Gyöngyszemek Isten Szavából", Color.FromArgb("#2A7B7B")),
            DutySection.MidweekMinistry => ("Fejlődjünk a szolgálatban", Color.FromArgb("#E0911E")),
            DutySection.MidweekLiving => ("Keresztényi életünk", Color.FromArgb("#B23A2E")),
            DutySection.Weekend => ("Hétvégi összejövetel", Color.FromArgb("#2E5C9E")),
            DutySection.FieldService => ("Szántóföldi szolgálat", Color.FromArgb("#7A2D7A")),
            DutySection.Tasks => ("Feladatok", Color.FromArgb("#1E7A45")),
            DutySection.Cleaning => ("Takarítás és Kertgondozás", Color.FromArgb("#2E9E5B")),
            _ => (section.ToString(), Color.FromArgb("#555")),
        };
    }

    private async Task LoadDutyTypesAsync()
    {
        // Clearing the registries first stops a reload from keeping check boxes of cards that are
        // no longer shown.
        _dutyTypeChecks.Clear();
        _sectionChecks.Clear();
        _dutyRows.Clear();
        DutyTypesPanel.Clear();

        try
        {
            ICongregationRepository repository = await _repositoryProvider.GetRepositoryAsync();
            IReadOnlyList<DutyType> allDutyTypes = await repository.GetAllDutyTypesAsync();
            // This type is dropped by exact name before grouping, so it gets no check box and no
            // entry in _dutyTypeChecks.
            List<DutyType> dutyTypes = allDutyTypes.Where(dt => dt.Name != "Mikrofon-kezelo").ToList();

            // A new person has no assignments, so the empty set leaves every box unchecked.
            HashSet<Guid> assignedIds = new();
            if (_existingPerson is not null)
            {
                var assignments = await repository.GetDutyTypeAssignmentsForPersonAsync(_existingPerson.Id);
                assignedIds = assignments.Select(a => a.DutyTypeId).ToHashSet();
            }

            // The label stays hidden only on success; the catch block shows it again with the
            // error text.
            DutyTypesLoadingLabel.IsVisible = false;

            if (dutyTypes.Count == 0)
            {
                DutyTypesPanel.Add(
                    new Label
                    {
                        Text = "Még nincs felvéve egyetlen megbízatástípus sem.\nA \"Gyülekezeti beosztások\" menüpontban lehet felvenni.",
                        FontAttributes = FontAttributes.Italic,
                        TextColor = Colors.Gray,
                    });
                // The fields are placed even with no types so their values can still be edited and
                // saved; eligibility is skipped because no rows exist.
                PlaceTalkAndTaskFields();
                return;
            }

            // Card order follows SectionOrder; a section with no types gets no card, and types of
            // a section missing from SectionOrder are never shown.
            foreach (DutySection section in SectionOrder)
            {
                List<DutyType> sectionTypes = dutyTypes.Where(dt => dt.Section == section).ToList();
                if (sectionTypes.Count != 0)
                {
                    DutyTypesPanel.Add(BuildSection(section, sectionTypes, assignedIds));
                }
            }

            PlaceTalkAndTaskFields();
            // Runs after every card is built so it sees all registered rows.
            ApplyDutyEligibility();
        }
        catch (Exception ex)
        {
            DutyTypesLoadingLabel.IsVisible = true;
            DutyTypesLoadingLabel.Text = "Hiba a megbízatástípusok betöltésekor: " + ex.Message;
        }
    }

    /// <summary>
    /// One section card: its title in the section's accent colour and a check box per duty type,
    /// registered for saving and for the eligibility rules. The weekend card also holds the public
    /// talk fields, the tasks card the meeting scope.
    /// </summary>
    private View BuildSection(DutySection section, List<DutyType> types, HashSet<Guid> assigned)
    {
        var (title, accent) = SectionMeta(section);
        var card = new VerticalStackLayout { Spacing = 2 };
        card.Add(new Label { Text = title, FontAttributes = FontAttributes.Bold, TextColor = accent, FontSize = FontScale.Get(14) });
        // The list is stored before it is filled, replacing any earlier list for this section.
        var checks = _sectionChecks[section] = new List<CheckBox>();
        foreach (var dt in types)
        {
            var check = new CheckBox { IsChecked = assigned.Contains(dt.Id), Color = accent };
            var label = new Label { Text = dt.Name, VerticalOptions = LayoutOptions.Center, FontSize = FontScale.Get(13) };
            check.CheckedChanged += OnFieldChanged;
            // Keyed by id, so a repeated id keeps only the last check box here while both stay in
            // _dutyRows.
            _dutyTypeChecks[dt.Id] = check;
            checks.Add(check);
            _dutyRows.Add(new DutyRow(check, label, RuleFor(section, dt.Name)));
            card.Add(new HorizontalStackLayout { Spacing = 6, Children = { check, label } });
        }
        // The shared fields must exist before the Weekend or Tasks card adds them.
        EnsureTalkAndTaskFields();
        if (section == DutySection.Weekend) AddTalkFields(card);
        if (section == DutySection.Tasks) AddTaskScope(card);
        return new Border { Stroke = accent, StrokeThickness = 1, Padding = new Thickness(10, 6), Content = card };
    }

    /// <summary>The public talk and task scope fields, filled from the person, made once.</summary>
    private void EnsureTalkAndTaskFields()
    {
        // Later loads reuse the existing fields and their current text instead of the person's
        // stored values.
        if (_talkNumbersEntry is not null) return;
        _talkNumbersEntry = new Entry { Placeholder = "Pl. 12, 45, 102", Text = _existingPerson?.PublicTalkOutlineNumbers ?? "" };
        _talkIntervalEntry = new Entry { Placeholder = "hét", WidthRequest = 80, HorizontalOptions = LayoutOptions.Start,
            Text = _existingPerson?.PublicTalkIntervalWeeks?.ToString() ?? "" };
        // The picker index is the MeetingScope value cast to int and SelectedTaskScope casts it
        // back, so the item order must follow the enum's numeric order; with no person
        // MeetingScope.All is selected.
        _taskScopePicker = new Picker { ItemsSource = new List<string> { "Mindkét összejövetel", "Csak hétközi", "Csak hétvégi" },
            SelectedIndex = (int)(_existingPerson?.TaskMeetingScope ?? MeetingScope.All) };
        // Handlers are attached after the initial values are set, so filling the fields schedules
        // no save.
        _talkNumbersEntry.TextChanged += OnFieldChanged;
        _talkIntervalEntry.TextChanged += OnFieldChanged;
        _taskScopePicker.SelectedIndexChanged += OnFieldChanged;
    }

    private void AddTalkFields(Layout card)
    {
        card.Add(new Label { Text = "Nyilvános előadások (vázlatszámok)", FontSize = FontScale.Get(12) });
        card.Add(_talkNumbersEntry);
        card.Add(new Label { Text = "Előadások közti idő (hét)", FontSize = FontScale.Get(12) });
        card.Add(_talkIntervalEntry);
    }

    private void AddTaskScope(Layout card)
    {
        card.Add(new Label { Text = "Feladatok ezeken az összejöveteleken", FontSize = FontScale.Get(12) });
        card.Add(_taskScopePicker);
    }

    /// <summary>Fields whose section has no card go below the cards, so their values still save.</summary>
    private void PlaceTalkAndTaskFields()
    {
        EnsureTalkAndTaskFields();
        // A null Parent means no Weekend or Tasks card took the field, so it goes below the cards.
        if (_talkNumbersEntry.Parent is null) AddTalkFields(DutyTypesPanel);
        if (_taskScopePicker.Parent is null) AddTaskScope(DutyTypesPanel);
    }

    private void ScheduleAutoSave()
    {
        // Changes before loading has finished schedule nothing.
        if (!_loaded)
        {
            return;
        }

        // Each change takes a new number: changes at 0 ms and 300 ms get 1 and 2, the first wakes
        // at 500 ms, sees 2 and stops, and only the second saves, at 800 ms.
        int generation = ++_autoSaveGeneration;
        // Not awaited, so the event handler returns at once.
        _ = AutoSaveAfterDelayAsync(generation);
    }

    private async Task AutoSaveAfterDelayAsync(int generation)
    {
        try
        {
            await Task.Delay(500);
        }
        catch
        {
            // Any failure during the delay ends the attempt without saving.
            return;
        }

        if (generation != _autoSaveGeneration)
        {
            return;
        }

        await DoSaveAsync();
    }

    public async Task FlushAsync()
    {
        // Raising the counter makes a pending delayed save stop, so the flush is not followed by a
        // second save.
        _autoSaveGeneration++;
        await DoSaveAsync();
    }

    public void Discard()
    {
        _discarded = true;
        // Raising the counter makes any pending delayed save return without saving.
        _autoSaveGeneration++;
    }

    private void OnFieldChanged(object? sender, EventArgs e)
    {
        ScheduleAutoSave();
    }

    private static string? NullIfEmpty(string? s)
    {
        // "  " gives null and " 12 " gives "12".
        string? trimmed = s?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private int? ParseIntervalWeeks()
    {
        // Empty text, "abc", "0" or "-3" give null; "4" gives 4.
        if (!int.TryParse(_talkIntervalEntry?.Text?.Trim() ?? string.Empty, out int weeks) || weeks <= 0)
        {
            return null;
        }

        return weeks;
    }

    private MeetingScope SelectedTaskScope()
    {
        // No selection (index -1) or no picker both give scope 0.
        return (MeetingScope)Math.Max(0, _taskScopePicker?.SelectedIndex ?? 0);
    }
}
